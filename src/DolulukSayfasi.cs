/*
 * Builds a dashboard with one card per "oda" record, ordered by kod. Each card shows the room's
 * fill bar and figures, its latest "olcum" reading and up to 12 open lots. With no rooms, it
 * returns a single empty-state card instead. The add and measurement buttons open a new-record
 * dialog through Gezgin and call b.Yenile() only when a record comes back, so the whole page is
 * rebuilt with fresh queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace FenriFen;

public static class DolulukSayfasi
{
    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        var odalar = app.Listele("oda", new Kosul(), "kod ASC");
        if (odalar.Count == 0) return Ui.Kart(Ui.Bos("Henüz oda tanımlanmadı.", "depo",
            Ui.Buton("Oda ekle", "ana", "ekle", () => { if (Gezgin.YeniKayit("oda") != null) b.Yenile(); })));

        // The permission is read once before the loop and decides for every card whether the
        // "Ölçüm gir" button is added.
        var yaz = app.Kimlik.Izin("olcum", "yaz");
        var kartlar = new List<UIElement>();
        foreach (var o in odalar)
        {
            long odaId = o.Id;
            // Sorting by time descending with a limit of 1 gives the newest reading;
            // FirstOrDefault yields null when the room has none, which the climate row handles.
            var son = app.Listele("olcum", new Kosul { ["oda_id"] = odaId }, "tarih_saat DESC", 1).FirstOrDefault();
            // Only lots whose durum is one of the two listed values are shown, oldest entry first,
            // capped at 12.
            var lotlar = app.Listele("lot", new Kosul { ["oda_id"] = odaId, ["durum"] = new[] { "depoda", "kismi_cikis" } }, "giris_tarihi ASC", 12);
            // Clamping keeps the bar and the text in range, e.g. a stored 112.5 shows as 100 and
            // -3 as 0.
            decimal dol = Math.Min(100, Math.Max(0, o.Ondalik("doluluk")));

            // Room compatibility warnings are placed first, above the fill bar.
            var icerik = Ui.Dikey(12,
                Kd.OdaUyumUyarilari(app, o).Select(x => (UIElement)Ui.Uyari(x, "uyari")).ToArray());
            icerik.Children.Add(Ui.IlerlemeCubugu((double)dol / 100.0, KdArayuz.DolulukRengi(dol), 14));

            var ust = new WrapPanel();
            var yuzde = Ui.Yazi("%" + Tr.SayiKisa(dol, 1), false, 13, true);
            yuzde.Margin = new Thickness(0, 0, 4, 0);
            ust.Children.Add(yuzde);
            // dolu_kg is divided by 1000 so it reads in the same unit as kapasite_ton, e.g. 45300
            // kg shows as 45.3.
            var dolu = Ui.Yazi("dolu · " + Tr.SayiBicim(o.Ondalik("dolu_kg") / 1000m, 1) + " / " + Tr.SayiKisa(o["kapasite_ton"]) + " ton · "
                + Tr.SayiBicim(o["dolu_goz"]) + " / " + Tr.SayiBicim(o["toplam_goz"]) + " göz", false, 13);
            dolu.Margin = new Thickness(0, 0, 10, 0);
            ust.Children.Add(dolu);
            ust.Children.Add(KdArayuz.SecimRozeti(app, "oda", "durum", o["durum"]));
            icerik.Children.Add(ust);

            var iklim = new WrapPanel();
            if (son != null)
            {
                iklim.Children.Add(son.Bool("aralik_disi")
                    ? Ui.Rozet("Aralık dışı", "kirmizi", true)
                    : Ui.Rozet("Uygun", "yesil", true));
                // The humidity part is left out entirely when nem_yuzde is null.
                var deger = Ui.Yazi(Tr.SayiKisa(son["sicaklik_c"]) + " °C" +
                    (son["nem_yuzde"] == null ? "" : " · %" + Tr.SayiKisa(son["nem_yuzde"]) + " nem"), false, 13, true);
                deger.Margin = new Thickness(10, 0, 10, 0);
                deger.VerticalAlignment = VerticalAlignment.Center;
                iklim.Children.Add(deger);
                var e = Ui.Ipucu(Tr.TarihSaatBicim(son["tarih_saat"]));
                e.VerticalAlignment = VerticalAlignment.Center;
                iklim.Children.Add(e);
            }
            else iklim.Children.Add(Ui.Yazi("Ölçüm yok", true, 13, false, true));
            icerik.Children.Add(iklim);

            var tablo = Ui.Tablo(new TabloSutunu[] { "Parti", "Emanetçi", "Ürün", "Kalan:sag" },
                lotlar.Select(l => (IEnumerable<object?>)new object?[]
                {
                    l.Metin("no"), app.GorunumAdi("musteri", l.Tam("musteri_id")), app.GorunumAdi("urun", l.Tam("urun_id")),
                    Tr.SayiBicim(l["kalan_kg"]) + " kg"
                }).ToList(),
                onSatir: i => Gezgin.Ac("lot", lotlar[i].Id), bosMetin: "Odada açık parti yok.", sinirli: true);
            icerik.Children.Add(tablo);

            var alt = Ui.Yatay(6, Ui.Buton("Yerleşim", "hayalet", "izgara", () => Gezgin.Sayfa("yerlesim", new { oda = odaId })));
            if (yaz) alt.Children.Add(Ui.Buton("Ölçüm gir", "hayalet", "sicaklik",
                () => { if (Gezgin.YeniKayit("olcum", new { oda_id = odaId }) != null) b.Yenile(); }));
            kartlar.Add(Ui.Kart(icerik, o.Metin("kod") + " — " + o.Metin("ad"), alt));
        }
        return Ui.Izgara(kartlar, 2, 16, 420);
    }
}
