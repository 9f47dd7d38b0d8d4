/*
 * Checks a proof report's code against the current records and shows the result above a list of
 * recent reports. The code comes from the `kod` page parameter, or is looked up from a report id.
 * The input box, Enter key, Verify button and table rows all rewrite the parameters and re-render,
 * so each check is a fresh `Ciz` call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;

namespace FenriFen;

public static class KanitDogrulaSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // When opened from a report record (`v` is `kanit_rapor`), the stored code is read via
        // `id`. An id of 0 or a missing report leaves the code empty, so nothing is verified.
        string kod = Kd.Metin(b.Al("kod", null));
        if (kod.Length == 0 && Kd.Metin(b.Al("v", null)) == "kanit_rapor")
        {
            long rid = Cevir.Tam(Kd.Metin(b.Al("id", null)));
            kod = rid != 0 ? app.Bul("kanit_rapor", rid)?.Metin("kod") ?? "" : "";
        }

        var icerik = Ui.Dikey(16);
        var kutu = Ui.Metin(null, kod, "ör. 3FA9-0C1B-77D2", false, null, null, 20);
        kutu.Kutu.CharacterCasing = CharacterCasing.Upper;
        kutu.Width = 260;
        // Clears all parameters first so the `v`/`id` route is not applied again. With a blank box
        // the page re-renders with no code and shows only the input and the list.
        void Goster() { b.Parametreler.Clear(); if (kutu.Deger.Trim().Length > 0) b.Parametreler["kod"] = kutu.Deger.Trim(); b.Yenile(); }
        // Marked handled so Enter only triggers the check.
        kutu.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Goster(); } };
        var baslik = Ui.Yazi("Doğrulama kodu", false, 13, true, false);
        baslik.VerticalAlignment = VerticalAlignment.Center;
        icerik.Children.Add(Ui.Kart(Ui.Yatay(12, baslik,
            kutu, Ui.Buton("Doğrula", "ana", "kalkan", Goster))));

        if (kod.Length > 0)
        {
            var d = Kd.KanitDogrula(app, kod);
            // Any state other than `gecersiz` and `yok` falls to the default branch. Only
            // `gecerli` shows success, and every other state shows the mismatch message with the
            // recomputed code.
            switch (d.Durum)
            {
                case "gecersiz":
                    icerik.Children.Add(Ui.Uyari("Kod 12 karakter olmalı (ör. 3FA9-0C1B-77D2).", "uyari"));
                    break;
                case "yok":
                    icerik.Children.Add(Ui.Uyari(d.Kod + " koduyla üretilmiş bir kanıt raporu bu programda kayıtlı değil.", "hata"));
                    break;
                default:
                {
                    // This branch relies on the report record, its lot and the recomputed data all
                    // being present.
                    var r = d.Kayit; var l = d.Lot; var v = d.Veri;
                    icerik.Children.Add(d.Durum == "gecerli"
                        ? Ui.Uyari("Kod geçerli: rapor dönemindeki ölçüm kayıtları ve oda geçmişi rapor üretildiği andaki ile aynı.", "basari")
                        : Ui.Uyari("Kod uyuşmuyor: rapor üretildikten sonra bu döneme ait ölçüm ya da oda geçmişi kayıtlarında değişiklik var (şu anki kod " + v.Kod + ").", "hata"));
                    long lotId = l.Id;
                    // The lot number is a link only for users allowed to read lots, otherwise
                    // plain text.
                    object lotRef = app.Kimlik.Izin("lot", "oku") ? Ui.Baglanti(l.Metin("no"), () => Gezgin.Ac("lot", lotId)) : l.Metin("no");
                    // The count rows set the values stored at report time against the values
                    // recomputed now, so a difference shows what changed.
                    var ozet = Ui.TanimListesi(
                        ("Doğrulama kodu", KdArayuz.Kalin(r.Metin("kod"))),
                        ("Parti", lotRef),
                        ("Emanetçi", app.GorunumAdi("musteri", l.Tam("musteri_id"))),
                        ("Ürün", app.GorunumAdi("urun", l.Tam("urun_id"))),
                        ("Rapor dönemi", Tr.TarihSaatBicim(r["bas"]) + " – " + Tr.TarihSaatBicim(r["bit"])),
                        ("Odalar", r.Metin("oda_kodlari")),
                        ("Ölçüm sayısı (rapor / şimdi)", Tr.SayiBicim(r["olcum_sayisi"], 0) + " / " + Tr.SayiBicim(v.Sayi, 0)),
                        ("Aralık dışı ölçüm (rapor / şimdi)", Tr.SayiBicim(r["aralik_disi"], 0) + " / " + Tr.SayiBicim(v.Disari, 0)),
                        ("Rapor üretimi", Tr.TarihSaatBicim(r["olusturma"]) + (Cevir.Bos(r["olusturan_id"]) ? "" : " · " + app.KullaniciAdi(r.Tam("olusturan_id")))));
                    icerik.Children.Add(Ui.Kart(ozet, "Rapor bilgileri",
                        Ui.Buton("Raporu yeniden aç", "hayalet", "yazdir", () => Gezgin.Yazdir("lot", lotId, "kanit-raporu"))));
                    break;
                }
            }
        }

        // The ten newest reports by id.
        var son = app.Listele("kanit_rapor", new Kosul(), "id DESC", 10);
        var satirlar = son.Select(r => new object[]
        {
            KdArayuz.Kalin(r.Metin("kod")),
            app.GorunumAdi("lot", r.Tam("lot_id")),
            Tr.TarihSaatBicim(r["bas"]) + " – " + Tr.TarihSaatBicim(r["bit"]),
            Tr.SayiBicim(r["olcum_sayisi"], 0)
        }).ToList();
        // A row click uses the index into `son`, which matches because the rows are built from
        // `son` in the same order.
        icerik.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Kod", "Parti", "Dönem", "Ölçüm:sag" }, satirlar, null,
            i => { b.Parametreler.Clear(); b.Parametreler["kod"] = son[i].Metin("kod"); b.Yenile(); },
            "Henüz kanıt raporu üretilmedi. Parti kartında Yazdır › Ortam kanıt raporu ile üretilir."), "Son üretilen raporlar"));
        icerik.Children.Add(Ui.Ipucu("Rapor kodu; dönem, oda geçmişi ve ölçüm kayıtlarının özetidir. Ölçüm değerleri programda değiştirilemediği için kodun uyuşmaması, rapordan sonra o döneme yeni ölçüm eklendiğini ya da kaydın silindiğini gösterir."));
        return icerik;
    }
}
