/*
 * Builds a customer statement page that shows the selected customer's lots with quantities and
 * accrued rent, and their account movements with a running balance. Ciz reads the customer id from
 * the page parameters. When no customer is found it shows only a picker; otherwise it calls
 * Hazirla once, and that data fills the tables, the summary tiles and the note. The print button
 * calls Hazirla again and passes the fresh data to Belge, which writes the same two tables into a
 * document that is then exported as PDF. Changing the picker rewrites the page parameters and
 * calls Yenile on the page context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace FenriFen;

/// <summary>Seçili müşterinin stok ve cari ekstresi.</summary>
public static class EkstreSayfasi
{
    /// <summary>
    /// One stock row: the lot record, the display names of its product and room, the preformatted
    /// "count / kg" text for in, out and remaining, and the lot's accrued rent, which is 0 when
    /// none is returned.
    /// </summary>
    private sealed record LotSatiri(Kayit Lot, string Urun, string Oda, string Giren, string Cikan, string Kalan, decimal Birikmis);

    /// <summary>
    /// One account movement, paired with the running balance after that movement is applied.
    /// </summary>
    private sealed record CariSatiri(Kayit Hareket, decimal Bakiye);

    /// <summary>
    /// Everything Ciz and Belge render. Birikmis has been passed through Kd.Yuvarla, while
    /// ToplamKalan and Bakiye are raw sums.
    /// </summary>
    private sealed record EkstreVerisi(List<LotSatiri> Lotlar, List<CariSatiri> Cari, decimal ToplamKalan, decimal Birikmis, decimal Bakiye);

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A missing or non-numeric "musteri" parameter yields id 0, and 0 skips the lookup, so
        // musteri stays null.
        var musteriId = Cevir.SayisalMi(Kd.Metin(b.Al("musteri"))) ? Cevir.Tam(Kd.Metin(b.Al("musteri"))) : 0;
        var musteri = musteriId != 0 ? app.Bul("musteri", musteriId) : null;
        // Lists every customer sorted by unvan. A value is preselected only when the customer was
        // actually found; otherwise the placeholder shows.
        var secim = Ui.Secim(null, app.Listele("musteri", new Kosul(), "unvan ASC")
            .Select(m => new SecimOgesi(m.Id.ToString(CultureInfo.InvariantCulture), m.Metin("unvan"))),
            musteri != null ? musteriId.ToString(CultureInfo.InvariantCulture) : null, "Emanetçi seçin…");
        secim.Width = 360;
        // Compares against the musteriId captured when the page was built, so reselecting the
        // current customer does not reload.
        secim.Degisti += (_, _) =>
        {
            var yeni = Cevir.Tam(secim.SeciliDeger);
            if (yeni == musteriId) return;
            // Clearing the whole dictionary also drops any other page parameters. When the new id
            // is 0, no "musteri" key is written, and the next Ciz takes the empty-picker branch.
            b.Parametreler.Clear();
            if (yeni != 0) b.Parametreler["musteri"] = yeni.ToString(CultureInfo.InvariantCulture);
            b.Yenile();
        };
        var d = Ui.Yatay(10, secim);
        // With no customer, only the picker card and an empty-state card are returned, and Hazirla
        // is never called.
        if (musteri == null)
            return Ui.Dikey(16, Ui.Kart(d), Ui.Kart(Ui.Bos("Ekstresini görmek istediğiniz emanetçiyi seçin.", "kullanicilar")));

        var veri = Hazirla(app, musteri);
        // Printing calls Hazirla again instead of reusing veri, so the PDF reflects the data at
        // the moment of the click, not necessarily what is on screen.
        d.Children.Add(Ui.Buton("Yazdır", "hayalet", "yazdir", () =>
        {
            var y = Belge(app, musteri, Hazirla(app, musteri));
            DisaAktar.Pdf(app, y, "Ekstre - " + musteri.Metin("unvan") + " - " + Tr.Bugun());
        }));

        // Stok
        var stok = Ui.Tablo(new[]
            {
                new TabloSutunu("Parti", false, "Auto"), new TabloSutunu("Ürün", false, "1.3*"), new TabloSutunu("Giriş", false, "Auto"),
                new TabloSutunu("Oda", false, "1.2*"), new TabloSutunu("Giren", false, "1.3*"), new TabloSutunu("Çıkan", false, "1.3*"),
                new TabloSutunu("Kalan", false, "1.3*"),
                new TabloSutunu("Gün", true, "Auto"), new TabloSutunu("Son tahakkuk", false, "Auto"),
                new TabloSutunu("Birikmiş kira", true, "Auto"), new TabloSutunu("Durum", false, "Auto"),
            },
            veri.Lotlar.Select(l => (object[])[l.Lot.Metin("no"), l.Urun, Tr.TarihBicim(l.Lot["giris_tarihi"]), l.Oda, l.Giren, l.Cikan,
              KdArayuz.Kalin(l.Kalan), l.Lot.Metin("depoda_gun"), Tr.TarihBicim(l.Lot["son_tahakkuk_bitis"]),
              l.Birikmis > 0 ? Tr.ParaBicim(l.Birikmis) : (object?)null, KdArayuz.SecimRozeti(app, "lot", "durum", l.Lot["durum"])]).ToList(),
            null, i => Gezgin.Ac("lot", veri.Lotlar[i].Lot.Id), "Parti yok.");

        // Cari
        var cari = Ui.Tablo(new[]
            {
                new TabloSutunu("Tarih", false, "Auto"), new TabloSutunu("Belge", false, "Auto"),
                new TabloSutunu("Tür", false, "Auto"), new TabloSutunu("Açıklama", false, "3*"), new TabloSutunu("Borç", true, "Auto"),
                new TabloSutunu("Alacak", true, "Auto"), new TabloSutunu("Bakiye", true, "Auto"),
            },
            veri.Cari.Select(c => (object[])[Tr.TarihBicim(c.Hareket["tarih"]), c.Hareket.Metin("makbuz_no"),
              KdArayuz.SecimRozeti(app, "cari_hareket", "tur", c.Hareket["tur"]), c.Hareket.Metin("aciklama"),
              c.Hareket.Ondalik("borc") != 0 ? Tr.ParaBicim(c.Hareket["borc"]) : (object?)null,
              c.Hareket.Ondalik("alacak") != 0 ? Tr.ParaBicim(c.Hareket["alacak"]) : (object?)null,
              KdArayuz.Kalin(Tr.ParaBicim(c.Bakiye))]).ToList(),
            null, i => Gezgin.Ac("cari_hareket", veri.Cari[i].Hareket.Id), "Cari hareket yok.");

        // SetResourceReference keeps the foreground tied to MutedBrush, so later changes to that
        // resource apply to the note.
        var birikNot = new TextBlock { TextWrapping = TextWrapping.Wrap };
        birikNot.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        birikNot.Inlines.Add(new Run("Tahakkuk edilmemiş birikmiş kira (KDV hariç, tahmini): "));
        birikNot.Inlines.Add(new Run(Tr.ParaBicim(veri.Birikmis)) { FontWeight = FontWeights.SemiBold });

        // The open-lot count skips lots whose durum is "kapandi". The balance tile uses "kirmizi"
        // when Bakiye is above 0 and "yesil" at 0 or below.
        var ic = new SayfaIcerigi(Ui.Dikey(16,
            Ui.Kart(d),
            Ui.Izgara(new[]
            {
                Ui.Istatistik("Depodaki ürün", Tr.SayiBicim(veri.ToplamKalan, 0) + " kg",
                    "depo", "mavi", veri.Lotlar.Count(l => l.Lot.Metin("durum") != "kapandi") + " açık parti"),
                Ui.Istatistik("Cari bakiye", Tr.ParaBicim(veri.Bakiye), "para", veri.Bakiye > 0 ? "kirmizi" : "yesil", veri.Cari.Count + " hareket"),
                Ui.Istatistik("Birikmiş kira (tahmini)", Tr.ParaBicim(veri.Birikmis), "hesap", "turuncu", "KDV hariç, tahakkuk edilmemiş"),
            }, 3),
            Ui.Kart(stok, "Emanet stok (kalan " + Tr.SayiBicim(veri.ToplamKalan, 0) + " kg)"),
            Ui.Kart(cari, "Cari hesap (bakiye " + Tr.ParaBicim(veri.Bakiye) + ")"),
            birikNot), "Ekstre — " + musteri.Metin("unvan"));

        // The summary button is offered only when the customer has a phone and the whatsapp_izin
        // flag is set.
        if (!Cevir.Bos(musteri["telefon"]) && musteri.Bool("whatsapp_izin"))
        {
            // Falls back to "Depo" when the firma_adi setting is null; the parts are joined with
            // newlines.
            var metin = (app.Ayar("firma_adi") ?? "Depo") + " — " + musteri.Metin("unvan")
                + "\nDepodaki ürününüz: " + Tr.SayiBicim(veri.ToplamKalan, 0) + " kg"
                + "\nCari bakiye: " + Tr.ParaBicim(veri.Bakiye)
                + "\nTahakkuk edilmemiş kira (KDV hariç, tahmini): " + Tr.ParaBicim(veri.Birikmis);
            // Uri.EscapeDataString percent-encodes the text, so the newlines and non-ASCII letters
            // stay intact inside the query string.
            var adres = "https://wa.me/" + Tr.TelefonUluslararasi(musteri.Metin("telefon")) + "?text=" + Uri.EscapeDataString(metin);
            ic.Aksiyonlar.Add(Ui.Buton("WhatsApp ile özet gönder", "basari", "whatsapp", () => Ileti.Baglanti(adres)));
        }
        // Added in both cases, so it always follows the optional summary button.
        ic.Aksiyonlar.Add(Ui.Buton("Emanetçi kartı", "hayalet", "kullanici", () => Gezgin.Ac("musteri", musteriId)));
        return ic;
    }

    /// <summary>
    /// Queries the customer's lots, oldest entry first, and their movements, summing as it goes.
    /// Nothing is cached, so each call reads the data again.
    /// </summary>
    static EkstreVerisi Hazirla(Uygulama app, Kayit musteri)
    {
        var lotlar = new List<LotSatiri>();
        decimal toplamKalan = 0, toplamBirikmis = 0;
        foreach (var lot in app.Listele("lot", new Kosul { ["musteri_id"] = musteri.Id }, "giris_tarihi ASC"))
        {
            toplamKalan += lot.Ondalik("kalan_kg");
            // A null result counts as 0, both in the total and in the row's Birikmis.
            var kira = Kd.LotBirikmis(app, lot);
            toplamBirikmis += kira?.Tutar ?? 0;
            lotlar.Add(new LotSatiri(lot,
                app.GorunumAdi("urun", lot.Tam("urun_id")),
                app.GorunumAdi("oda", lot.Tam("oda_id")),
                Tr.SayiBicim(lot["giris_kasa"], 0) + " / " + Tr.SayiBicim(lot["giris_kg"], 0) + " kg",
                Tr.SayiBicim(lot["cikan_kasa"], 0) + " / " + Tr.SayiBicim(lot["cikan_kg"], 0) + " kg",
                Tr.SayiBicim(lot["kalan_kasa"], 0) + " / " + Tr.SayiBicim(lot["kalan_kg"], 0) + " kg",
                kira?.Tutar ?? 0));
        }

        var cari = new List<CariSatiri>();
        decimal bakiye = 0;
        // Sorting by id after date fixes the order of movements on the same day, and the running
        // balance shown on each row depends on that order.
        foreach (var h in app.Listele("cari_hareket", new Kosul { ["musteri_id"] = musteri.Id }, "tarih ASC, id ASC"))
        {
            // Debit raises the balance and credit lowers it. For example, borc 1000 followed by
            // alacak 400 gives rows with balances 1000 and 600.
            bakiye += h.Ondalik("borc") - h.Ondalik("alacak");
            cari.Add(new CariSatiri(h, bakiye));
        }
        // Only the rent total goes through Kd.Yuvarla; the per-row Birikmis values stay as
        // returned.
        return new EkstreVerisi(lotlar, cari, toplamKalan, Kd.Yuvarla(toplamBirikmis), bakiye);
    }

    /// <summary>
    /// Writes the screen's content into a BelgeYazici in this order: header box, stock section,
    /// account section, rent note. The caller does the export.
    /// </summary>
    static BelgeYazici Belge(Uygulama app, Kayit musteri, EkstreVerisi v)
    {
        var y = BelgeServisi.Yazici(app, "Stok ve cari ekstresi", musteri.Metin("unvan"), null, DateTime.Today);
        // Empty TCKN/VKN or phone entries are filtered out, so the box text is one part, both
        // parts joined by " · ", or an empty string.
        y.Kutu(musteri.Metin("unvan"), string.Join(" · ", new[]
        {
            Cevir.Bos(musteri["tckn_vkn"]) ? null : "TCKN/VKN: " + musteri.Metin("tckn_vkn"),
            Cevir.Bos(musteri["telefon"]) ? null : Tr.TelefonBicim(musteri.Metin("telefon")),
        }.Where(x => x != null)));
        y.Bolum("Emanet stok (kalan " + Tr.SayiBicim(v.ToplamKalan, 0) + " kg)");
        // The ** wrapping marks the same cell the screen passes through KdArayuz.Kalin. The
        // zero-based indices 7 and 9 are Gün and Birikmiş kira, the columns flagged true in the
        // screen table.
        BelgeServisi.TabloYaz(y, ["Parti", "Ürün", "Giriş", "Oda", "Giren", "Çıkan", "Kalan", "Gün", "Tahakkuk edildiği son gün", "Birikmiş kira", "Durum"],
            v.Lotlar.Select(l => (IReadOnlyList<string>)[l.Lot.Metin("no"), l.Urun, Tr.TarihBicim(l.Lot["giris_tarihi"]), l.Oda, l.Giren, l.Cikan,
                "**" + l.Kalan + "**", l.Lot.Metin("depoda_gun"), Tr.TarihBicim(l.Lot["son_tahakkuk_bitis"]),
                l.Birikmis > 0 ? Tr.ParaBicim(l.Birikmis) : "", app.Goster("lot", "durum", l.Lot["durum"])]),
            new[] { 7, 9 });
        y.Bolum("Cari hesap (bakiye " + Tr.ParaBicim(v.Bakiye) + ")");
        // Indices 4, 5 and 6 are Borç, Alacak and Bakiye, again matching the true-flagged screen
        // columns. Zero debit or credit gives an empty string here where the screen uses null.
        BelgeServisi.TabloYaz(y, ["Tarih", "Belge", "Tür", "Açıklama", "Borç", "Alacak", "Bakiye"],
            v.Cari.Select(c => (IReadOnlyList<string>)[Tr.TarihBicim(c.Hareket["tarih"]), c.Hareket.Metin("makbuz_no"),
                app.Goster("cari_hareket", "tur", c.Hareket["tur"]), c.Hareket.Metin("aciklama"),
                c.Hareket.Ondalik("borc") != 0 ? Tr.ParaBicim(c.Hareket["borc"]) : "",
                c.Hareket.Ondalik("alacak") != 0 ? Tr.ParaBicim(c.Hareket["alacak"]) : "",
                "**" + Tr.ParaBicim(c.Bakiye) + "**"]),
            new[] { 4, 5, 6 });
        // Repeats the on-screen note, using the same rounded Birikmis total.
        y.Not("Tahakkuk edilmemiş birikmiş kira (KDV hariç, tahmini): " + Tr.ParaBicim(v.Birikmis));
        return y;
    }
}
