/*
 * Builds shared WPF view pieces: a customer summary card, a lot's pallet placement block, a room
 * occupancy list, a top-debtors table, coloured badges, small text helpers, and a wrapper that
 * turns business-rule exceptions into notifications. The builders read records through Uygulama
 * and its database, lay them out with the statically imported layout helpers, and attach click
 * handlers that navigate through Gezgin. Those handlers use ids copied into locals beforehand.
 * DolulukOzeti takes its bar colours from DolulukRengi, and Borclular uses Kalin for its balance
 * cells.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;
using CY.Belge;
using static CY.Arayuz.Ui;

namespace FenriFen;

/// <summary>
/// Modüller arası ortak görünüm parçaları — özet kartı, isim rozetleri, komut sarmalı.
/// </summary>
public static class KdArayuz
{
    /// <summary>Müşteri özeti: cari, stok, kasa ve birikmiş kira istatistikleri.</summary>
    public static UIElement MusteriOzeti(Kayit k, Uygulama app)
    {
        // The goster flag gates both money statistics, the balance and the estimated rent. Without
        // it, only the stock and crate cards appear.
        var goster = Kd.ParaGorur(app);
        var st = new List<UIElement>();
        if (goster)
        {
            var bakiye = k.Ondalik("bakiye");
            var limit = k.Ondalik("kredi_limiti");
            // A positive balance is shown red, and zero or negative is shown green. The limit
            // subtitle appears only when the limit is above zero: a limit of 5000 shows the
            // formatted limit, and a limit of 0 shows no subtitle.
            st.Add(Istatistik("Cari bakiye", Tr.ParaBicim(bakiye, "₺"),
                "para", bakiye > 0 ? "kirmizi" : "yesil",
                limit > 0 ? "Limit: " + Tr.ParaBicim(limit, "₺") : null));
        }
        st.Add(Istatistik("Depodaki ürün", Tr.SayiBicim(k["kalan_kg"], 0) + " kg",
            "depo", "mavi"));
        st.Add(Istatistik("Emanetçideki depo kasası", Tr.SayiBicim(k["ambalaj_bakiye"], 0),
            "arsiv", "mor"));
        if (goster)
        {
            st.Add(Istatistik("Tahakkuk edilmemiş kira (tahmini)",
                Tr.ParaBicim(Kd.BirikmisKira(app, k.Id, false), "₺"),
                "hesap", "turuncu", "KDV hariç"));
        }
        // Cards are laid out two per row: one row when money is hidden, two rows when it is shown.
        var kutu = Dikey(10, Izgara(st, 2));
        if (app.Kimlik.RolIzinli("ofis"))
        {
            // The id is copied into a local so the click lambda captures a plain value instead of
            // the record.
            long id = k.Id;
            kutu.Children.Add(Buton("Stok ve cari ekstresi", "ikincil", "belge",
                () => Gezgin.Sayfa("ekstre", new { musteri = id })));
        }
        return Bolum("Özet", kutu);
    }

    /// <summary>Bir lotun palet yerleşimi özeti: kasa dağılımı, palet sayısı ve haritaya gidiş.</summary>
    public static UIElement LotYerlesimi(Kayit lot, Uygulama app)
    {
        var paletler = Kd.LotPaletleri(app, lot.Id);
        long yerlesen = paletler.Sum(p => p.Tam("kasa_adedi"));
        // Unplaced crates are the lot's remaining crates minus those already on pallets, clamped
        // at zero. For example, 120 remaining with 100 placed gives 20, while 90 remaining with
        // 100 placed gives 0 rather than -10.
        long kalan = Math.Max(0, lot.Tam("kalan_kasa") - yerlesen);
        bool kapali = lot.Metin("durum") == "kapandi";
        long lotId = lot.Id;

        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        // A resource reference is used instead of a fixed brush, so the text follows later theme
        // brush changes.
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        if (paletler.Count > 0)
        {
            tb.Inlines.Add(new Run(paletler.Count.ToString(Tr.Kultur))
            { FontWeight = FontWeights.SemiBold });
            tb.Inlines.Add(new Run(" palet haritada (" + Tr.SayiBicim(yerlesen, 0) + " kasa)"));
        }
        else tb.Inlines.Add(new Run("Haritada palet yok"));
        // The unplaced-crates warning is shown only for lots that are not closed.
        if (kalan > 0 && !kapali)
        {
            var uyari = new Run(" · " + Tr.SayiBicim(kalan, 0) + " kasa yerleştirilmedi")
            { FontWeight = FontWeights.SemiBold };
            uyari.SetResourceReference(Run.ForegroundProperty, "WarnBrush");
            tb.Inlines.Add(uyari);
        }

        var dugmeler = Yatay(8);
        // Closed lots get no map button, but the evidence report button is added in every case.
        if (!kapali)
            dugmeler.Children.Add(Buton("Haritada göster", "ikincil", "izgara",
                () => Gezgin.Sayfa("yerlesim", new { lot = lotId })));
        dugmeler.Children.Add(Buton("Kanıt raporu", "hayalet", "kalkan",
            () => Gezgin.Yazdir("lot", lotId, "kanit-raporu")));

        var kutu = Dikey(10, tb, dugmeler);
        if (paletler.Count > 0)
        {
            var satirlar = paletler.Select(p => new object[]
            {
                p.Metin("palet_no"), p.Metin("konum"),
                Tr.SayiBicim(p["kasa_adedi"], 0),
            }).ToList();
            // Rows were built from paletler in the same order, so the clicked row index i selects
            // the matching pallet.
            kutu.Children.Add(Tablo(new TabloSutunu[] { "Palet", "Konum",
                "Kasa:sag" }, satirlar, onSatir: i => Gezgin.Ac("palet", paletler[i].Id)));
        }
        return Bolum("Yerleşim", kutu);
    }

    /// <summary>Oda doluluk özeti: her oda için kapasite çubuğu — tıklayınca yerleşim haritası.</summary>
    public static UIElement DolulukOzeti(Uygulama app)
    {
        var odalar = app.Listele("oda", new Kosul(), "kod ASC");
        // When no rooms exist, an empty-state message with an add button is returned in place of
        // the list.
        if (odalar.Count == 0)
            return Bos("Henüz oda tanımlanmadı.", "depo",
                Buton("Oda ekle", "ana", "ekle", () => Gezgin.YeniKayit("oda")));
        var kutu = Dikey(4);
        foreach (var odaK in odalar)
        {
            // Occupancy is clamped to 0–100 so the bar fraction stays between 0 and 1. For
            // example, 112.5 becomes 100, which gives a full, red bar.
            decimal yuzde = Math.Min(100, Math.Max(0, odaK.Ondalik("doluluk")));
            // The transparent background makes empty parts of the row hit-testable, so a click
            // anywhere on the row opens the map.
            var satir = new Grid { Margin = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent };
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            // The bar takes the space left between the fixed 150-wide name column and the
            // auto-sized value column, but never less than 60.
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var ad = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
            ad.Inlines.Add(new Run(odaK.Metin("kod") + " ") { FontWeight = FontWeights.SemiBold });
            var a = new Run(odaK.Metin("ad")) { FontSize = 12 };
            a.SetResourceReference(Run.ForegroundProperty, "MutedBrush");
            ad.Inlines.Add(a);
            ad.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            satir.Children.Add(ad);

            var cubuk = IlerlemeCubugu((double)yuzde / 100, DolulukRengi(yuzde));
            cubuk.VerticalAlignment = VerticalAlignment.Center;
            cubuk.Margin = new Thickness(12, 0, 12, 0);
            Grid.SetColumn(cubuk, 1);
            satir.Children.Add(cubuk);

            // Filled kilograms are divided by 1000 so they sit beside capacity in tons. For
            // example, 45600 kg shows as 45.6 / capacity ton.
            var deger = Yazi("%" + Tr.SayiKisa(yuzde, 1) + " · " +
                Tr.SayiBicim(odaK.Ondalik("dolu_kg") / 1000, 1) + " / " +
                Tr.SayiKisa(odaK["kapasite_ton"], 1) + " ton", true, 12.5, false, false);
            deger.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(deger, 2);
            satir.Children.Add(deger);

            long odaId = odaK.Id;
            satir.Cursor = Cursors.Hand;
            satir.ToolTip = odaK.Metin("kod") + " yerleşim haritasını aç";
            satir.MouseLeftButtonUp += (_, _) =>
                Gezgin.Sayfa("yerlesim", new { oda = odaId });
            kutu.Children.Add(satir);
        }
        return kutu;
    }

    /// <summary>Borçlu emanetçiler panosu — bakiyeye göre azalan ilk sekizde; tıklayınca ekstre.</summary>
    public static UIElement Borclular(Uygulama app)
    {
        // Each customer's balance is the sum of debits minus credits, with nulls counted as zero.
        // HAVING drops balances at or below 0.009, so zero and rounding leftovers are not listed.
        // The eight largest balances come first.
        var satirlar = app.Db.Satirlar(
            "SELECT `musteri_id`, SUM(COALESCE(`borc`,0) - COALESCE(`alacak`,0)) AS bakiye " +
            "FROM `cari_hareket` GROUP BY `musteri_id` " +
            "HAVING SUM(COALESCE(`borc`,0) - COALESCE(`alacak`,0)) > 0.009 ORDER BY bakiye DESC LIMIT 8");
        var satir = satirlar.Select(s => new object[]
        {
            app.GorunumAdi("musteri", s.Tam("musteri_id")),
            Kalin(Tr.ParaBicim(s["bakiye"], "₺")),
        }).ToList();
        // The display rows follow satirlar's order, so the clicked index looks up the customer id
        // in the raw rows.
        return Tablo(new TabloSutunu[] { "Emanetçi", "Bakiye:sag" }, satir,
            onSatir: i => Gezgin.Ac("musteri", satirlar[i].Tam("musteri_id")), bosMetin: "Borçlu emanetçi yok.");
    }

    /// <summary>Doluluk yüzdesinin renk anahtarı (≥%90 kırmızı, ≥%70 turuncu).</summary>
    public static string DolulukRengi(decimal yuzde)
    {
        // Thresholds are inclusive: 90 gives red, 89.9 gives orange, 70 gives orange and 69.9
        // gives green.
        if (yuzde >= 90) return "kirmizi";
        if (yuzde >= 70) return "turuncu";
        return "yesil";
    }

    /// <summary>Sınıflandırma/durum değerinin renkli rozeti (seçenek etiketine göre).</summary>
    public static UIElement SecimRozeti(Uygulama app, string v, string alan, object deger)
    {
        var af = app.Varlik(v).Alan(alan);
        string anahtar = Cevir.Metin(deger);
        string goster = app.Goster(v, alan, deger);
        // An empty key yields a dash placeholder instead of a badge. The display text computed
        // above is not used in that case.
        if (anahtar.Length == 0) return Yazi("—", true, 13, false, true);
        // The colour is looked up by the raw key, not the display label. A missing field, a
        // missing colour map or an unknown key falls back to gri.
        string rengi = af?.Renkler is { } r && r.TryGetValue(anahtar, out var c) ? c : "gri";
        return Rozet(goster, rengi, true);
    }

    /// <summary>Tablo hücresinde önemli değer (kalın).</summary>
    public static TextBlock Kalin(string metin)
    {
        return Yazi(metin, false, 12.8, true, false);
    }

    /// <summary>İki satır: üstte ad (kalın), altta ikincil bilgi — tablo hücrelerinde.</summary>
    public static StackPanel IkiSatir(string ust, string alt, bool kalin = false, string altRengi = null)
    {
        var kutu = new StackPanel();
        kutu.Children.Add(Yazi(ust, false, 12.8, kalin, false));
        if (!string.IsNullOrWhiteSpace(alt))
        {
            // Without altRengi, the text keeps Yazi's muted styling. With it, the foreground is
            // bound to the named brush resource.
            var y = Yazi(alt, altRengi == null, 11.5, false, true);
            if (altRengi != null) y.SetResourceReference(TextBlock.ForegroundProperty, altRengi);
            kutu.Children.Add(y);
        }
        return kutu;
    }

    /// <summary>Renk karesi + ad (tip/çeşit tablolarında).</summary>
    public static StackPanel RenkliAd(string renkHex, string ad, double boyut = 11)
    {
        var satir = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        satir.Children.Add(RenkKaresi(renkHex, boyut));
        var y = Yazi(ad, false, 12.5, false, false);
        y.VerticalAlignment = VerticalAlignment.Center;
        satir.Children.Add(y);
        return satir;
    }

    /// <summary>Basit renk karesi.</summary>
    public static Border RenkKaresi(string renkHex, double boyut = 11)
    {
        return new Border
        {
            Width = boyut, Height = boyut, CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(RenkAraclari.Coz(renkHex)),
        };
    }

    /// <summary>İşlemde iş kuralı hatası olursa durumu bildirip sessizce false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        // Only DogrulamaHatasi and Hata are caught. A validation error's messages are joined with
        // spaces into one notification. Any other exception propagates to the caller.
        try { islem(); return true; }
        catch (DogrulamaHatasi h) { app.Bildir("hata", string.Join(" ", h.Hatalar.Values)); }
        catch (Hata h) { app.Bildir("hata", h.Message); }
        return false;
    }
}
