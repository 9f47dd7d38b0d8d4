/*
 * Builds the room map page for a cold store: it picks a room and an optional lot, customer and
 * cell from the page parameters, draws each cell as a stack of pallet levels coloured by customer,
 * and adds side panels for the opened cell, the highlighted lot and the lots with crates not yet
 * on pallets. Every action, whether a room tab, cell click, legend chip, move, removal or
 * placement, ends in YenidenYukle, which rewrites the parameters and rebuilds the whole page
 * instead of patching controls in place. Write actions go through Isle, which checks the palet
 * write permission, runs the change and reloads with a return cell and lot. Two local caches, one
 * for customers and one for lot info, are shared by the grid, the detail panels and the
 * waiting-lot table during a single draw.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CY.Arayuz;
using CY.Veri;

namespace FenriFen;

/// <summary>Oda haritası: açık stoklu partiler, palet istifleri, taşıma/çıkarma ve yerleştirme.</summary>
public static class YerlesimSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        const int enAz = 1;
        const int varsayilanKasa = 56;
        const double gozGenislik = 38;
        const double gozYukseklik = 52;
        // Rooms come back sorted by code, so odalar[0] is the lowest-coded room and is the final
        // fallback when no room can be chosen.
        var odalar = app.Listele("oda", new Kosul(), "kod ASC");
        if (odalar.Count == 0)
        {
            return Ui.Kart(Ui.Bos("Henüz oda tanımlanmadı.", "depo",
                Ui.Buton("Oda ekle", "ana", "ekle", () => { if (Gezgin.YeniKayit("oda") is not null) b.Yenile(); })));
        }
        var vSecim = Kd.Metin(b.Al("v"));
        // Vurgulanacak parti ya "lot" parametresiyle ya da v=lot ile gelen kimlikle seçilir.
        var vurguIstenen = Tam(b.Al("lot"));
        // The id parameter is reused for both lot and room selection, so v tells which one it
        // means; a v=oda request never sets the lot.
        if (vurguIstenen == 0 && vSecim == "lot") vurguIstenen = Tam(b.Al("id"));
        var vurguLot = vurguIstenen != 0 ? app.Bul("lot", vurguIstenen) : null;
        // A closed lot is never highlighted, even when it is asked for explicitly.
        if (vurguLot?.Metin("durum") == "kapandi") vurguLot = null;
        // Room choice runs in this order: explicit oda, then id with v=oda, then the highlighted
        // lot's room, then the busiest room, then the first room.
        var odaId = Tam(b.Al("oda"));
        if (odaId == 0 && vSecim == "oda") odaId = Tam(b.Al("id"));
        if (odaId == 0 && vurguLot is not null) odaId = vurguLot.Tam("oda_id");
        var oda = odalar.FirstOrDefault(o => o.Id == odaId);
        if (oda is null)
        {
            // İlk açılışta en çok açık partisi olan oda gösterilir.
            var doluOda = app.Db.DegerTam("SELECT `oda_id` FROM `lot` WHERE `durum` <> 'kapandi' GROUP BY `oda_id` ORDER BY COUNT(*) DESC LIMIT 1");
            // The query counts non-closed lots per room; when its result matches no listed room,
            // the first room by code is used.
            oda = odalar.FirstOrDefault(o => o.Id == doluOda) ?? odalar[0];
        }
        // A highlight for a lot in another room is dropped, e.g. oda=2 with a lot stored in room 5
        // shows room 2 with no highlight.
        if (vurguLot is not null && vurguLot.Tam("oda_id") != oda.Id) vurguLot = null;
        var vurguMusteri = Tam(b.Al("musteri"));
        var acikGoz = Kd.Metin(b.Al("goz")).ToUpperInvariant();
        // Only one letter, a dash and one or two digits are accepted, such as B-7 or C-12;
        // anything else clears the opened cell.
        if (!Regex.IsMatch(acikGoz, @"^[A-Z]-\d{1,2}$")) acikGoz = string.Empty;
        var musteriler = new Dictionary<long, Kayit>();
        Kayit? Musteri(long id)
        {
            // The result is stored even when the lookup returns null, so a missing customer is
            // fetched once per draw.
            if (!musteriler.TryGetValue(id, out var m)) musteriler[id] = m = app.Bul("musteri", id);
            return m;
        }
        var lotBilgi = new Dictionary<long, LotBilgi>();
        string LotOzeti(long id)
        {
            // Shares lotBilgi with the open-lot loop below, so open lots are never fetched twice;
            // entries added here keep Bosta at 0 and therefore never appear in the waiting lists.
            if (!lotBilgi.TryGetValue(id, out var lb))
            {
                var kayit = app.Bul("lot", id);
                lotBilgi[id] = lb = kayit is null
                    ? new LotBilgi { Lot = new Kayit { ["no"] = "#" + id.ToString(CultureInfo.InvariantCulture) } }
                    : new LotBilgi { Lot = kayit, Urun = app.GorunumAdi("urun", kayit.Tam("urun_id")) };
            }
            return lb.Lot.Metin("no") + " · " + lb.Urun;
        }
        var yazabilir = app.Kimlik.Izin("palet", "yaz");
        void YenidenYukle(params (string, object?)[] ek)
        {
            // All parameters are cleared first, so anything not passed in ek is lost;
            // YenidenYukle() with no arguments keeps only the room and so drops the cell and all
            // highlights.
            b.Parametreler.Clear();
            b.Parametreler["oda"] = oda.Id.ToString(CultureInfo.InvariantCulture);
            foreach (var (k, v) in ek)
            {
                var s = v is null ? string.Empty : Cevir.Metin(v);
                // Empty values and "0" are skipped, which lets callers pass vurguLot?.Id or a zero
                // customer id without writing an empty filter.
                if (s.Length > 0 && s != "0") b.Parametreler[k] = s;
            }
            b.Yenile();
        }
        // İşlem yetki denetiminden geçer; sonuçtan sonra ekran ilgili göz ve parti seçiliyken yenilenir.
        void Isle(Action islem, Func<string?> donusGoz, long donusLot)
        {
            // Without permission the action never runs, and the page reloads with only the room,
            // closing the cell.
            if (!yazabilir) { app.Bildir("hata", "Palet yerleştirme ve taşıma yetkiniz yok."); YenidenYukle(); return; }
            // The change is announced only when Dene reports success; the reload below happens
            // either way.
            if (KdArayuz.Dene(app, islem)) KayitIslemleri.Duyur("palet", 0);
            // The return cell is read after the action, so a move that sets yeniGoz inside the
            // action sends the page to the destination cell.
            var donus = donusGoz();
            YenidenYukle(("goz", donus is not null && Regex.IsMatch(donus, @"^[A-Z]-\d{1,2}$") ? donus : null), ("lot", donusLot));
        }
        // Each dimension is at least 1, so a room with zero or missing sizes still draws a 1×1×1
        // grid and the percentage below never divides by zero.
        int satirSayisi = (int)Math.Max(1, oda.Tam("satir_sayisi")), sutunSayisi = (int)Math.Max(1, oda.Tam("sutun_sayisi")),
            katSayisi = (int)Math.Max(1, oda.Tam("kat_sayisi"));
        // This code reads the map as cell label such as "A-3", then level number, then pallet
        // record.
        var gozler = Kd.OdaGozleri(app, oda.Id);
        int dolu = gozler.Values.Sum(x => x.Count);
        // Capacity in pallet slots, e.g. 6 rows × 10 columns × 4 levels = 240.
        int toplam = satirSayisi * sutunSayisi * katSayisi;
        var acikLotlar = app.Listele("lot", new Kosul { ["oda_id"] = oda.Id, ["durum"] = new[] { "depoda", "kismi_cikis" } }, "giris_tarihi ASC");
        // Sums the crates of pallets with status yerinde per lot across all rooms; removed pallets
        // are not counted, so their crates become waiting again.
        var yerindeKasa = app.Db.Satirlar("SELECT `lot_id`, SUM(`kasa_adedi`) AS kasa FROM `palet` WHERE `durum` = 'yerinde' GROUP BY `lot_id`")
            .ToDictionary(x => x.Tam("lot_id"), x => x.Tam("kasa"));
        long bosta = 0;
        foreach (var acik in acikLotlar)
        {
            // Waiting crates are remaining crates minus crates on pallets, clamped at zero, e.g.
            // 120 remaining and 112 placed gives 8 waiting.
            var kalan = Math.Max(0L, acik.Tam("kalan_kasa") - (yerindeKasa.TryGetValue(acik.Id, out var yerinde) ? yerinde : 0L));
            // Open lots are cached with their waiting count here, before any LotOzeti call, so
            // later lookups reuse these entries.
            lotBilgi[acik.Id] = new LotBilgi { Lot = acik, Bosta = kalan, Urun = app.GorunumAdi("urun", acik.Tam("urun_id")) };
            bosta += kalan;
        }
        var son = app.Listele("olcum", new Kosul { ["oda_id"] = oda.Id }, "tarih_saat DESC", 1).FirstOrDefault();
        var icerik = Ui.Dikey(16);
        icerik.Children.Add(OdaSekmeleri(odalar, oda.Id, id => YenidenYukle(("oda", id))));
        icerik.Children.Add(Ui.Izgara(new[]
        {
            Ui.Istatistik("Dolu göz", Tr.SayiBicim(dolu, 0) + " / " + Tr.SayiBicim(toplam, 0), "izgara", "mavi",
                "%" + Tr.SayiKisa(toplam > 0 ? dolu * 100m / toplam : 0, 1) + " · " + satirSayisi + " sıra × " + sutunSayisi + " sütun × " + katSayisi + " kat"),
            Ui.Istatistik("Odadaki ürün", Tr.SayiBicim(oda.Ondalik("dolu_kg") / 1000, 1) + " ton", "depo", "turkuaz",
                "%" + Tr.SayiKisa(oda["doluluk"], 1) + " / " + Tr.SayiKisa(oda["kapasite_ton"], 1) + " ton kapasite"),
            Ui.Istatistik("Yerleştirilmemiş kasa", Tr.SayiBicim(bosta, 0), "kutu", bosta > 0 ? "turuncu" : "yesil",
                acikLotlar.Count + " açık parti"),
            Ui.Istatistik("Son ölçüm",
                son is null ? "—" : Tr.SayiKisa(son["sicaklik_c"], 1) + " °C",
                "sicaklik", son is not null && son.Bool("aralik_disi") ? "kirmizi" : "yesil",
                son is null ? "Ölçüm yok" : Tr.TarihSaatBicim(son["tarih_saat"]))
        }, 4, 16, 190));
        foreach (var uyari in Kd.OdaUyumUyarilari(app, oda))
            icerik.Children.Add(Ui.Uyari(uyari, "uyari"));
        var kapaliMuhafaza = oda.Metin("durum") == "kapali_muhafaza"
            && oda.Metin("tip") is "kontrollu_atmosfer" or "ulo";
        if (kapaliMuhafaza)
            icerik.Children.Add(Ui.Uyari("Oda kapalı muhafazada (kontrollü atmosfer). Palet taşıma ve çıkış için odanın açılması gerekir.", "bilgi"));
        // When true, cells without a pallet of the highlighted lot or customer are dimmed.
        bool yerlesimVurgusuVar = vurguLot is not null || vurguMusteri != 0;
        var izgara = new Grid { HorizontalAlignment = HorizontalAlignment.Left, SnapsToDevicePixels = true };
        // Column 0 and row 0 hold the row letters and column numbers; each cell track is 42×56
        // around a 38×52 card.
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        for (int i = 1; i <= sutunSayisi; i++) izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        izgara.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
        for (int i = 1; i <= satirSayisi; i++) izgara.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
        for (int sutun = 1; sutun <= sutunSayisi; sutun++) izgara.Children.Add(Hucre(Etiket(sutun.ToString(CultureInfo.InvariantCulture)), 0, sutun));
        for (int satir = 1; satir <= satirSayisi; satir++)
        {
            // Row numbers map to letters, so row 1 is A and row 3 is C.
            var harf = ((char)('A' + satir - 1)).ToString();
            izgara.Children.Add(Hucre(Etiket(harf), satir, 0));
            for (int sutun = 1; sutun <= sutunSayisi; sutun++)
            {
                var goz = harf + "-" + sutun.ToString(CultureInfo.InvariantCulture);
                gozler.TryGetValue(goz, out var icindekiPaletler);
                bool vurgulu = false;
                var ipuclari = new List<string>();
                // Göz, kat sayısı kadar satırlı bir Grid olarak çizilir; üst kat en üstte durur.
                var yigin = new Grid();
                for (int katSayac = katSayisi; katSayac >= 1; katSayac--)
                {
                    yigin.RowDefinitions.Add(new RowDefinition());
                    // Levels are added top-down, so with 4 levels, level 4 lands in grid row 0 and
                    // level 1 in grid row 3.
                    int gridSatir = katSayisi - katSayac;
                    UIElement palet;
                    // A level without a pallet is drawn as a dashed outline.
                    if (icindekiPaletler is null || !icindekiPaletler.TryGetValue(katSayac, out var p))
                    {
                        var bosYer = new Rectangle
                        {
                            RadiusX = 2, RadiusY = 2, StrokeThickness = 1,
                            StrokeDashArray = new DoubleCollection { 2, 2 }
                        };
                        bosYer.SetResourceReference(Shape.StrokeProperty, "LineStrongBrush");
                        palet = bosYer;
                    }
                    else
                    {
                        var m = Musteri(p.Tam("musteri_id"));
                        // The cell is marked when any of its pallets matches the highlighted lot
                        // or customer.
                        if (vurguLot is not null && p.Tam("lot_id") == vurguLot.Id
                         || vurguMusteri != 0 && p.Tam("musteri_id") == vurguMusteri) vurgulu = true;
                        ipuclari.Add(katSayac + ". kat: " + p.Metin("palet_no") + " · " + (m?.Metin("unvan") ?? string.Empty)
                                     + " · " + LotOzeti(p.Tam("lot_id")) + " · " + p.Tam("kasa_adedi") + " kasa");
                        palet = new Rectangle { RadiusX = 2, RadiusY = 2, Fill = new SolidColorBrush(RenkAraclari.Coz(Kd.MusteriRengi(m, p.Tam("musteri_id")))) };
                    }
                    // Only inner edges get a 1-pixel margin, giving 2-pixel gaps between stacked
                    // levels and none at the card edges.
                    if (palet is FrameworkElement pf) pf.Margin = new Thickness(0, gridSatir == 0 ? 0 : 1, 0, gridSatir == katSayisi - 1 ? 0 : 1);
                    Grid.SetRow(palet, gridSatir);
                    yigin.Children.Add(palet);
                }
                var seciliGoz = goz == acikGoz;
                var hucreKart = new Border
                {
                    Width = gozGenislik, Height = gozYukseklik, Padding = new Thickness(3),
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(seciliGoz ? 2 : 1),
                    Child = yigin,
                    Cursor = Cursors.Hand, Opacity = yerlesimVurgusuVar && !vurgulu ? 0.28 : 1,
                    ToolTip = goz + " (" + (icindekiPaletler?.Count ?? 0) + "/" + katSayisi + " dolu)"
                        + (ipuclari.Count > 0 ? "\n" + string.Join("\n", ipuclari) : string.Empty)
                };
                hucreKart.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
                // The opened cell keeps an accent border with double thickness, and the
                // mouse-leave handler restores accent rather than the plain line for it.
                hucreKart.SetResourceReference(Border.BorderBrushProperty, seciliGoz ? "AccentBrush" : "LineStrongBrush");
                void HedefGoster(object _, MouseEventArgs _2) => hucreKart.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                void HedefGizle(object _, MouseEventArgs _2) => hucreKart.SetResourceReference(Border.BorderBrushProperty, seciliGoz ? "AccentBrush" : "LineStrongBrush");
                // The click is marked handled and reopens the page on this cell while keeping the
                // current lot and customer highlight.
                void GozeDokun(object _, MouseButtonEventArgs e) { e.Handled = true; YenidenYukle(("goz", goz), ("lot", vurguLot?.Id), ("musteri", vurguMusteri)); }
                hucreKart.MouseEnter += HedefGoster; hucreKart.MouseLeave += HedefGizle; hucreKart.MouseLeftButtonUp += GozeDokun;
                izgara.Children.Add(Hucre(hucreKart, satir, sutun));
            }
        }
        var gozKaydirma = new ScrollViewer
        {
            Content = izgara, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
            Padding = new Thickness(0, 0, 0, 4)
        };
        var anlatim = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // One legend chip is shown for each distinct customer among the pallets on the map, in
        // first-seen order.
        foreach (var musteriId in gozler.Values.SelectMany(x => x.Values).Select(p => p.Tam("musteri_id")).Distinct())
        {
            var musteri = Musteri(musteriId);
            var chip = KdArayuz.RenkliAd(Kd.MusteriRengi(musteri, musteriId), musteri?.Metin("unvan") ?? "#" + musteriId, 11);
            chip.Margin = new Thickness(0, 3, 16, 3);
            chip.Cursor = Cursors.Hand;
            chip.ToolTip = "Bu emanetçinin paletlerini vurgula";
            if (vurguMusteri == musteriId) chip.Opacity = 1;
            // A chip click keeps only the room and customer, so any opened cell and lot highlight
            // are dropped.
            void ChipeDokun(object _, MouseButtonEventArgs _2) => YenidenYukle(("musteri", musteriId));
            chip.MouseLeftButtonUp += ChipeDokun;
            anlatim.Children.Add(chip);
        }
        // The clear link appears only while a highlight is active and the legend has at least one
        // chip.
        if (yerlesimVurgusuVar && anlatim.Children.Count > 0)
        {
            var temizle = Ui.Baglanti("Vurguyu kaldır", () => YenidenYukle());
            temizle.Margin = new Thickness(0, 1, 0, 1);
            anlatim.Children.Add(temizle);
        }
        var gozPanosu = Ui.Dikey(0, gozKaydirma);
        if (anlatim.Children.Count > 0) gozPanosu.Children.Add(anlatim);
        var ipucu = Ui.Ipucu("Her göz alttan üste kat istifini gösterir. Göze tıklayınca paletler, taşıma ve yerleştirme seçenekleri açılır.");
        ipucu.Margin = new Thickness(0, 12, 0, 0);
        gozPanosu.Children.Add(ipucu);
        var harita = Ui.Kart(gozPanosu, oda.Metin("kod") + " — " + oda.Metin("ad"));
        var detay = Ui.Dikey(16);
        // Row letters A up to the room's row count are the choices for the move target row.
        var sira = Enumerable.Range(1, satirSayisi).Select(i => ((char)('A' + i - 1)).ToString()).Select(h => new SecimOgesi(h, h)).ToList();
        if (acikGoz.Length > 0)
        {
            var parca = acikGoz.Split('-');
            var gHarf = parca[0];
            // The regex above guarantees two parts and a one- or two-digit column, so this parse
            // cannot fail.
            var gSutun = int.Parse(parca[1], CultureInfo.InvariantCulture);
            // Seçili göz odanın ölçülerinin dışındaysa haritada karşılığı yoktur.
            var gozGecerli = Kd.SiraNo(gHarf) <= satirSayisi && gSutun >= 1 && gSutun <= sutunSayisi;
            gozler.TryGetValue(acikGoz, out var katlar);
            var panel = Ui.Dikey(0);
            if (!gozGecerli) panel.Children.Add(Ui.Uyari("Bu göz odada yok.", "uyari"));
            else
            {
            // Levels are listed from top to bottom to match the stacked drawing on the map.
            for (int kat = katSayisi; kat >= 1; kat--)
            {
                var satir = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
                if (katlar is null || !katlar.TryGetValue(kat, out var p))
                {
                    var bosRun = new Run("boş");
                    bosRun.SetResourceReference(TextElement.ForegroundProperty, "MutedBrush");
                    var bosYazi = new TextBlock { Inlines = { new Run(kat + ". kat ") { FontWeight = FontWeights.SemiBold }, bosRun } };
                    bosYazi.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    satir.Children.Add(bosYazi);
                }
                else
                {
                    var m = Musteri(p.Tam("musteri_id"));
                    // These ids are copied out so the button handlers work on record ids rather
                    // than on the pallet record read during drawing.
                    var paletId = p.Id; var paletLot = p.Tam("lot_id");
                    var satir1 = Ui.Yatay(6);
                    satir1.Children.Add(Ui.Yazi(kat + ". kat", false, 13, true));
                    satir1.Children.Add(Ui.Baglanti(p.Metin("palet_no"), () => Gezgin.Ac("palet", paletId)));
                    satir1.Children.Add(Ui.Yazi("· " + Tr.SayiBicim(p["kasa_adedi"], 0) + " kasa", false, 13));
                    satir.Children.Add(satir1);
                    var satir2 = Ui.Yatay(4);
                    satir2.Children.Add(KdArayuz.RenkliAd(Kd.MusteriRengi(m, p.Tam("musteri_id")), (m?.Metin("unvan") ?? string.Empty) + " ·", 11));
                    satir2.Children.Add(Ui.Baglanti(LotOzeti(paletLot), () => Gezgin.Ac("lot", paletLot)));
                    satir2.Margin = new Thickness(0, 2, 0, 0);
                    satir.Children.Add(satir2);
                    if (yazabilir)
                    {
                        var siraSecim = Ui.Secim(null, sira, p.Metin("satir"), null, false);
                        siraSecim.Width = 60;
                        var sutunGirdi = Ui.Sayi(null, p.Tam("sutun"), 0, null, false, null, null, enAz, sutunSayisi);
                        sutunGirdi.Width = 58; sutunGirdi.ToolTip = "Sütun";
                        var katGirdi = Ui.Sayi(null, p.Tam("kat"), 0, null, false, null, null, enAz, katSayisi);
                        katGirdi.Width = 52; katGirdi.ToolTip = "Kat";
                        var tasi = Ui.Buton("Taşı", "ikincil", "ileri", () =>
                        {
                            // Starts as the current cell and is replaced only after a successful
                            // save; if the action throws, the page returns to the cell that was
                            // open.
                            string? yeniGoz = acikGoz;
                            Isle(() =>
                            {
                                // Palet işlem anında yeniden okunur; başka yerden taşındıysa işlem yapılmaz.
                                var palet = app.Bul("palet", paletId);
                                if (palet is null || palet.Metin("durum") != "yerinde" || palet.Tam("oda_id") != oda.Id) throw new Hata("Palet bulunamadı ya da artık bu odada değil.");
                                // Only row, column and level are saved; the row is upper-cased and
                                // an empty number becomes 0.
                                app.Kaydet("palet", new Kayit
                                    { ["satir"] = (siraSecim.SeciliDeger ?? string.Empty).ToUpperInvariant(), ["sutun"] = (long)sutunGirdi.Deger.GetValueOrDefault(), ["kat"] = (long)katGirdi.Deger.GetValueOrDefault() }, paletId);
                                // The pallet is read again after saving so the message and the
                                // return cell use the stored location.
                                var tasinan = app.Bul("palet", paletId);
                                app.Bildir("basari", tasinan.Metin("palet_no") + " paleti " + tasinan.Metin("konum") + " gözüne taşındı.");
                                // E.g. a pallet saved to row C, column 7 reopens the page on cell
                                // C-7.
                                yeniGoz = tasinan.Metin("satir") + "-" + tasinan.Tam("sutun").ToString(CultureInfo.InvariantCulture);
                            }, () => yeniGoz, vurguLot?.Id ?? 0);
                        });
                        var cikar = Ui.SimgeButon("cikis", "Gözden al (paleti gözden çıkar)", () =>
                        {
                            // Declining the confirmation returns without running the action or
                            // reloading.
                            if (!Ileti.Sor(p.Metin("palet_no") + " paletini gözden almak istiyor musunuz?", "Paleti gözden al", "Gözden al", "Vazgeç")) return;
                            Isle(() =>
                            {
                                var palet = app.Bul("palet", paletId);
                                if (palet is null || palet.Metin("durum") != "yerinde" || palet.Tam("oda_id") != oda.Id)
                                    throw new Hata("Palet bulunamadı ya da artık bu odada değil.");
                                // With status kaldirildi the pallet no longer counts in the
                                // in-place sum above, so its crates show as waiting for its lot
                                // again.
                                app.Kaydet("palet", new Kayit { ["durum"] = "kaldirildi" }, paletId);
                                // The message uses the record read before the save, so it still
                                // shows the cell the pallet left.
                                app.Bildir("basari", palet.Metin("palet_no") + " paleti " + palet.Metin("konum") + " gözünden alındı.");
                            }, () => acikGoz, vurguLot?.Id ?? 0);
                        });
                        var islemler = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                        foreach (var oge in new UIElement[] { siraSecim, sutunGirdi, katGirdi, tasi, cikar })
                        {
                            if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 6, 4);
                            islemler.Children.Add(oge);
                        }
                        satir.Children.Add(islemler);
                    }
                }
                // A separator goes before every level row except the first.
                if (panel.Children.Count > 0) panel.Children.Add(Ui.Ayrac(0));
                panel.Children.Add(satir);
            }
            int? bosKat = null;
            // Finds the lowest free level, e.g. levels 1 and 2 filled out of 4 gives 3; it stays
            // null when every level is taken.
            for (int d = 1; d <= katSayisi; d++) if (katlar is null || !katlar.ContainsKey(d)) { bosKat = d; break; }
            // The Bosta > 0 test excludes lots added only by LotOzeti and lots already fully on
            // the map.
            var bekleyen = lotBilgi.Values.Where(x => x.Bosta > 0 && x.Lot.Tam("oda_id") == oda.Id
                && x.Lot.Metin("durum") is "depoda" or "kismi_cikis").ToList();
            // The placement form needs write permission, a free level and at least one waiting
            // lot; if the cell has space but one of the others is missing, nothing is shown.
            if (yazabilir && bosKat is not null && bekleyen.Count > 0)
            {
                var secenek = bekleyen.Select(x => new SecimOgesi(x.Lot.Id.ToString(CultureInfo.InvariantCulture),
                    x.Lot.Metin("no") + " · " + (Musteri(x.Lot.Tam("musteri_id"))?.Metin("unvan") ?? string.Empty) + " · " + x.Urun + " (" + Tr.SayiBicim(x.Bosta, 0) + " kasa bekliyor)"));
                // The highlighted lot is preselected only if it still has waiting crates;
                // otherwise the placeholder is shown.
                var lotSecim = Ui.Secim("Parti", secenek, vurguLot is not null && bekleyen.Any(x => x.Lot.Id == vurguLot.Id) ? vurguLot.Id.ToString(CultureInfo.InvariantCulture) : null, "Seçiniz…", true);
                // Only free levels are offered, and the lowest free level is preselected.
                var katSecim = Ui.Secim("Kat", Enumerable.Range(1, katSayisi).Where(kat => katlar is null || !katlar.ContainsKey(kat)).Select(kat => new SecimOgesi(kat.ToString(CultureInfo.InvariantCulture), kat + ". kat")), bosKat.Value.ToString(CultureInfo.InvariantCulture), null, false);
                var kasaGirdi = Ui.Sayi("Kasa adedi", varsayilanKasa, 0, null, true, null, null, enAz);
                var ekle = Ui.Buton("Yerleştir", "ana", "ekle", () => Isle(() =>
                {
                    // The new pallet goes into the opened cell at the chosen level; the lot id
                    // comes back from the selected option's string value.
                    var yeniId = app.Kaydet("palet", new Kayit
                        { ["lot_id"] = Cevir.Tam(lotSecim.SeciliDeger), ["satir"] = gHarf, ["sutun"] = (long)gSutun,
                            ["kat"] = Cevir.Tam(katSecim.SeciliDeger), ["kasa_adedi"] = (long)kasaGirdi.Deger.GetValueOrDefault(), ["durum"] = "yerinde" });
                    var y = app.Bul("palet", yeniId);
                    app.Bildir("basari", y.Metin("palet_no") + " paleti " + y.Metin("konum") + " gözüne yerleştirildi.");
                }, () => acikGoz, vurguLot?.Id ?? 0));
                ekle.HorizontalAlignment = HorizontalAlignment.Left;
                var form = Ui.Form((lotSecim, AlanGenisligi.Yari), (katSecim, AlanGenisligi.Ceyrek), (kasaGirdi, AlanGenisligi.Ceyrek));
                var baslik = Ui.UstBaslik("Bu göze yerleştir");
                baslik.Margin = new Thickness(0, 14, 0, 8);
                panel.Children.Add(baslik);
                panel.Children.Add(form);
                ekle.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(ekle);
            }
            else if (bosKat is null)
            {
                var doluYazi = Ui.Ipucu("Göz tamamen dolu.");
                doluYazi.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(doluYazi);
            }
            }
            // Closing the cell keeps the lot highlight but drops the customer highlight.
            var kapat = Ui.Buton("Kapat", "hayalet", "kapat", () => YenidenYukle(("lot", vurguLot?.Id)));
            detay.Children.Add(Ui.Kart(panel, "Göz " + oda.Metin("kod") + " / " + acikGoz, kapat));
        }
        // The panel needs a lotBilgi entry, which open lots of this room get in the loop above;
        // LotOzeti may also add one with zero waiting crates.
        if (vurguLot is not null && lotBilgi.TryGetValue(vurguLot.Id, out var bilgi))
        {
            var lot = bilgi.Lot;
            var mBilgi = Musteri(lot.Tam("musteri_id"));
            // Parti bilgisi tam okunur; haritadaki kasa ile yerleştirilmemiş kasa ayrı gösterilir.
            var lotYazisi = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
            lotYazisi.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            lotYazisi.Inlines.Add(new Run(lot.Metin("no")) { FontWeight = FontWeights.SemiBold });
            lotYazisi.Inlines.Add(new Run(" · " + (mBilgi?.Metin("unvan") ?? string.Empty) + " · " + bilgi.Urun));
            lotYazisi.Inlines.Add(new LineBreak());
            // Crates on the map are remaining minus waiting, e.g. 120 remaining with 8 waiting
            // shows 112 on the map.
            lotYazisi.Inlines.Add(new Run("Kalan " + Tr.SayiBicim(lot["kalan_kasa"], 0) +
                " kasa, haritada " + Tr.SayiBicim(lot.Tam("kalan_kasa") - bilgi.Bosta, 0) + " kasa, "));
            lotYazisi.Inlines.Add(new Run(Tr.SayiBicim(bilgi.Bosta, 0) + " kasa yerleştirilmedi") { FontWeight = FontWeights.SemiBold });
            lotYazisi.Inlines.Add(new Run("."));
            var ustPanel = Ui.Dikey(10, lotYazisi);
            // A suggested cell is looked for only while crates are still waiting.
            if (bilgi.Bosta > 0)
            {
                var oneri = Kd.BosGozOner(app, oda, lot);
                if (oneri is not null)
                {
                    var oneriYazi = new TextBlock { TextWrapping = TextWrapping.Wrap };
                    oneriYazi.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    oneriYazi.Inlines.Add(new Run("Önerilen göz: "));
                    oneriYazi.Inlines.Add(new Run(oneri.Konum) { FontWeight = FontWeights.SemiBold });
                    if (yazabilir) oneriYazi.Inlines.Add(new Run(" (partinin ya da emanetçinin paletlerine en yakın boş göz)"));
                    ustPanel.Children.Add(oneriYazi);
                    if (yazabilir)
                    {
                        // Varsayılan miktar ürünün palet başı kasa sayısıdır (yoksa 56); yerleşimsiz kasayı aşmaz.
                        var referansUrun = app.Bul("urun", lot.Tam("urun_id"));
                        // The product's per-pallet crate count is used when present, otherwise 56,
                        // and never less than 1.
                        long paletBasiVarsayilan = Math.Max(1, referansUrun?.TamVeyaNull("palet_basi_kasa") ?? varsayilanKasa);
                        // The starting amount is capped by the waiting crates, e.g. 8 waiting
                        // gives 8, while 200 waiting with a default of 56 gives 56.
                        var kasaGirdi = Ui.Sayi(null, Math.Min(bilgi.Bosta, paletBasiVarsayilan), 0, null, false, null, null, enAz, bilgi.Bosta);
                        kasaGirdi.Width = 90; kasaGirdi.ToolTip = "Kasa";
                        var onerilenBtn = Ui.Buton("Önerilen göze yerleştir", "ana", "ekle", () => Isle(() =>
                        {
                            var paletId = app.Kaydet("palet", new Kayit
                                { ["lot_id"] = lot.Id, ["satir"] = oneri.Satir, ["sutun"] = (long)oneri.Sutun, ["kat"] = (long)oneri.Kat,
                                    ["kasa_adedi"] = (long)kasaGirdi.Deger.GetValueOrDefault(), ["durum"] = "yerinde" });
                            var yeniPalet = app.Bul("palet", paletId);
                            app.Bildir("basari", yeniPalet.Metin("palet_no") + " paleti " + yeniPalet.Metin("konum") + " gözüne yerleştirildi.");
                        }, () => oneri.Satir + "-" + oneri.Sutun.ToString(CultureInfo.InvariantCulture), lot.Id));
                        onerilenBtn.Margin = new Thickness(8, 0, 0, 0);
                        var satir = Ui.Yatay(0, kasaGirdi, onerilenBtn);
                        ustPanel.Children.Add(satir);
                    }
                }
                else ustPanel.Children.Add(Ui.Uyari("Odada boş göz kalmadı.", "uyari"));
            }
            detay.Children.Add(Ui.Kart(ustPanel, "Parti yerleşimi", Ui.Buton("Parti kartı", "hayalet", "kutu", () => Gezgin.Ac("lot", lot.Id))));
        }
        // The same filter as the cell form is rebuilt here, and table row indexes point into this
        // list in the same order.
        var bekleyenSayfa = lotBilgi.Values.Where(x => x.Bosta > 0 && x.Lot.Tam("oda_id") == oda.Id
                            && x.Lot.Metin("durum") is "depoda" or "kismi_cikis").ToList();
        var satirlar = bekleyenSayfa.Select(lotBilgisi => { var musteri = Musteri(lotBilgisi.Lot.Tam("musteri_id")); var blok = new StackPanel();
            blok.Children.Add(Ui.Yazi(lotBilgisi.Lot.Metin("no"), false, 12.8, true));
            blok.Children.Add(KdArayuz.RenkliAd(Kd.MusteriRengi(musteri, lotBilgisi.Lot.Tam("musteri_id")), (musteri?.Metin("unvan") ?? string.Empty) + " · " + lotBilgisi.Urun, 11));
            return new object[] { blok, Tr.SayiBicim(lotBilgisi.Bosta, 0) }; }).ToList();
        var detayTablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Parti"),
            new TabloSutunu("Kasa", SagaYasla: true, Genislik: "Auto")
        }, satirlar, onSatir: i =>
        {
            // A row click highlights that lot and closes any opened cell, which brings up the lot
            // panel with its suggested cell.
            var secilen = bekleyenSayfa[i];
            YenidenYukle(("lot", secilen.Lot.Id));
        }, bosMetin: "Odadaki tüm partiler haritaya yerleştirilmiş.");
        UIElement altGovde = detayTablo;
        // The click hint is shown only when there are rows and the user may write.
        if (bekleyenSayfa.Count > 0 && yazabilir)
        {
            var yerlesimIpucu = Ui.Ipucu("Partiye tıklayın: boş göz önerilir ve tek düğmeyle yerleştirilir.");
            yerlesimIpucu.Margin = new Thickness(18, 10, 18, 14);
            altGovde = Ui.Dikey(0, detayTablo, yerlesimIpucu);
        }
        detay.Children.Add(Ui.Kart(altGovde, "Yerleştirilmemiş partiler"));
        var govde = new Grid();
        // The map column stretches with a 320 minimum, and the detail column stays fixed at 370
        // after a 16-unit gap.
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370) });
        harita.VerticalAlignment = VerticalAlignment.Top;
        detay.VerticalAlignment = VerticalAlignment.Top;
        govde.Children.Add(harita);
        Grid.SetColumn(detay, 2);
        govde.Children.Add(detay);
        icerik.Children.Add(govde);
        return new SayfaIcerigi(icerik, "Yerleşim haritası — " + oda.Metin("kod"))
        {
            // Oda kartı ve odanın yerindeki palet listesi gezinilebilir bağlantı olarak verilir.
            Aksiyonlar = { Ui.Buton("Oda kartı", "hayalet", "depo", () => Gezgin.Ac("oda", oda.Id)),
                           Ui.Buton("Palet listesi", "hayalet", "liste", () => Gezgin.Liste("palet", new { oda_id = oda.Id, durum = "yerinde" })) }
        };
    }

    /// <summary>Odalar aynı ekranda segment düğmeleriyle seçilir; seçim sayfa parametresine yazılıp yüklenir.</summary>
    internal static UIElement OdaSekmeleri(IEnumerable<Kayit> odalar, long secili, Action<long> sec)
    {
        var seritKabi = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(3),
            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left
        };
        seritKabi.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        seritKabi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var panel = new WrapPanel();
        // Her şerit için benzersiz grup adı kullanılır.
        var grupAdi = "Oda" + Guid.NewGuid().ToString("N");
        foreach (var o in odalar)
        {
            var id = o.Id;
            var dugme = new RadioButton
            {
                Content = o.Metin("kod"), GroupName = grupAdi, IsChecked = id == secili, ToolTip = o.Metin("ad")
            };
            dugme.SetResourceReference(FrameworkElement.StyleProperty, "SegmentToggle");
            // Choosing the tab that is already selected does nothing; any other choice passes the
            // room id to sec.
            dugme.Checked += (_, _) => { if (id != secili) sec(id); };
            panel.Children.Add(dugme);
        }
        seritKabi.Child = panel;
        return seritKabi;
    }

    /// <summary>
    /// Centers the element in its grid slot and returns the same element so it can go straight into
    /// Children.Add.
    /// </summary>
    private static UIElement Hucre(UIElement oge, int satir, int sutun)
    {
        if (oge is FrameworkElement fe) { fe.HorizontalAlignment = HorizontalAlignment.Center; fe.VerticalAlignment = VerticalAlignment.Center; }
        Grid.SetRow(oge, satir); Grid.SetColumn(oge, sutun);
        return oge;
    }

    private static TextBlock Etiket(string metin)
    {
        var tb = new TextBlock { Text = metin, FontSize = 11, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return tb;
    }

    /// <summary>
    /// A missing or non-numeric parameter becomes 0, which the page treats as not given.
    /// </summary>
    private static long Tam(string? deger)
    {
        var s = Kd.Metin(deger);
        return Cevir.SayisalMi(s) ? Cevir.Tam(s) : 0L;
    }

    /// <summary>Partinin kaydı, yerleştirilmemiş kasa sayısı ve ürün adı.</summary>
    private sealed class LotBilgi
    {
        public required Kayit Lot { get; init; }
        /// <summary>
        /// Crates of the lot not yet on pallets; it stays 0 for entries created by LotOzeti.
        /// </summary>
        public long Bosta { get; init; }
        public string Urun { get; init; } = string.Empty;
    }
}
