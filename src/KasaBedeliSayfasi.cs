/*
 * Builds a page that lists, for each customer and packaging type, the packaging still held by the
 * customer, and lets the user bill checked rows as lost packaging. A grouped query nets the
 * movement quantities, keeps only positive balances and sorts them by display name in the Turkish
 * culture, then by type code. Each row gets a checkbox and an editable unit-fee field, and both
 * are kept in a list that the button handler reads later. The handler checks two permissions and
 * asks for confirmation. It then writes one loss movement per checked row inside a single database
 * transaction, announces the change and refreshes the page.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using Gui = System.Windows.Controls;
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;

namespace FenriFen;

/// <summary>Sezon sonu iade edilmeyen ambalajı saptayıp cariye borç yazma ekranı.</summary>
public static class KasaBedeliSayfasi {
    /// <summary>
    /// Adet is the net count still held by the customer. Anahtar joins the customer id and the type
    /// with "|", for example "42|plastik".
    /// </summary>
    sealed record Bakiye(string Anahtar, long MusteriId, string Tip, long Adet, string Musteri);

    public static object Ciz(Uygulama app, SayfaBaglami b) {
        var tipler = app.Varlik("ambalaj_hareket").Alan("ambalaj_tipi")?.Secenekler;
        decimal varsayilanBedel = app.SektorAyarOndalik("kasa_kayip_bedeli", 120m);
        // Handing out empty crates adds to the count, while the three return or billed directions
        // subtract from it, and any other direction counts zero. For example, 10 handed out, 3
        // returned and 2 damaged leaves 5, so the row is shown. A net count of zero or less is
        // dropped.
        var liste = app.Db.Satirlar("SELECT `musteri_id`, `ambalaj_tipi`, SUM(CASE `yon` WHEN 'bos_verildi' THEN `adet` WHEN 'bos_iade' THEN -`adet` WHEN 'hasarli_iade' THEN -`adet` WHEN 'kayip_bedel' THEN -`adet` ELSE 0 END) AS bakiye FROM `ambalaj_hareket` GROUP BY `musteri_id`, `ambalaj_tipi`")
            .Where(r => r.Tam("bakiye") > 0)
            .Select(r => new Bakiye(r.Tam("musteri_id").ToString(CultureInfo.InvariantCulture) + "|" + r.Metin("ambalaj_tipi"), r.Tam("musteri_id"), r.Metin("ambalaj_tipi"), r.Tam("bakiye"), app.GorunumAdi("musteri", r.Tam("musteri_id"))))
            .OrderBy(x => x.Musteri, StringComparer.Create(Tr.Kultur, false)).ThenBy(x => x.Tip, StringComparer.Ordinal).ToList();
        // With no positive balance, only an empty-state card with a link to the movement list is
        // returned.
        if (liste.Count == 0)
            return Ui.Kart(Ui.Bos("Emanetçilerde iade edilmemiş depo kasası yok.", "arsiv",
                Ui.Buton("Kasa hareketleri", "ikincil", "liste", () => Gezgin.Liste("ambalaj_hareket", null))));

        var tarih = Ui.Tarih("Bedel tarihi", Saat.Bugun, goreceli: false);
        tarih.Width = 220; tarih.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        var secimler = new List<(Bakiye Bakiye, Gui.CheckBox Sec, ParaAlani Bedel)>();
        long toplamAdet = 0; decimal toplamTutar = 0;
        var tabloSatirlar = new List<object[]>();
        foreach (var bakiye in liste) {
            // The footer totals always use the default fee, so edits in a row's fee field do not
            // change them. For example, 5 units at the fallback of 120 adds 600.
            toplamAdet += bakiye.Adet; toplamTutar += bakiye.Adet * varsayilanBedel;
            var secimKutusu = new Gui.CheckBox { IsChecked = true, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Seç" };
            var bedel = Ui.Para(null, varsayilanBedel, goreceli: false); bedel.Width = 130; bedel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            secimler.Add((bakiye, secimKutusu, bedel));
            // Copied to a local so that each link's lambda opens its own row's customer.
            var musteriId = bakiye.MusteriId;
            // The type's option label is shown when the field defines one, and the raw code is
            // shown otherwise.
            tabloSatirlar.Add(new object[] { secimKutusu, Ui.Baglanti(bakiye.Musteri, () => Gezgin.Ac("musteri", musteriId)),
                tipler != null && tipler.TryGetValue(bakiye.Tip, out var tipAdi) ? tipAdi : bakiye.Tip, KdArayuz.Kalin(Tr.SayiBicim(bakiye.Adet)), bedel, Tr.ParaBicim(bakiye.Adet * varsayilanBedel) });
        }
        var tablo = Ui.Tablo(
            new[] { new TabloSutunu("", false, "46", 0d, false), new TabloSutunu("Emanetçi", false, "2*", 0d, false), new TabloSutunu("Ambalaj", false, "*", 0d, false), new TabloSutunu("Emanetçide", true, "Auto", 0d, false),
                new TabloSutunu("Adet bedeli", true, "Auto", 0d, false), new TabloSutunu("Tutar (varsayılan bedelle)", true, "Auto", 0d, false) },
            tabloSatirlar, new object[] { null, "Toplam", null, Tr.SayiBicim(toplamAdet), null, Tr.ParaBicim(toplamTutar) });
        var yaz = Ui.Buton("Seçilenler için bedeli cariye yaz", "ana", "onay", () => {
            if (!app.Kimlik.Izin("ambalaj_hareket", "yaz") || !app.Kimlik.Izin("cari_hareket", "yaz")) { app.Bildir("hata", "Kasa bedeli yazmak için kasa hareketi ve cari hareket yetkisi gerekir."); return; }
            if (!Ileti.Sor("Seçilen satırlar için kasa bedeli cariye borç yazılacak. Devam edilsin mi?", "Kasa bedeli", "Bedeli yaz", "Vazgeç")) return;
            // An empty date picker falls back to today's date.
            var gun = tarih.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? Tr.Bugun();
            int yazilan = 0; decimal toplam = 0;
            if (KdArayuz.Dene(app, () => app.Db.Islem(() => {
                foreach (var satir in secimler) {
                    if (satir.Sec.IsChecked != true) continue;
                    // The balance is read again at write time, so movements saved after the page
                    // was drawn are taken into account. A row whose balance is now zero, or whose
                    // fee is not positive, is skipped.
                    var kalan = Kd.AmbalajBakiye(app, satir.Bakiye.MusteriId, satir.Bakiye.Tip);
                    // A blank fee field falls back to the default fee.
                    var birimBedel = satir.Bedel.Deger ?? varsayilanBedel;
                    if (kalan <= 0 || birimBedel <= 0) continue;
                    app.Kaydet("ambalaj_hareket", new Kayit {
                        ["tarih"] = gun, ["musteri_id"] = satir.Bakiye.MusteriId, ["ambalaj_tipi"] = satir.Bakiye.Tip,
                        ["yon"] = "kayip_bedel", ["adet"] = kalan, ["birim_bedel"] = Kd.Yuvarla(birimBedel, 2),
                        ["aciklama"] = "Sezon sonu iade edilmeyen ambalaj"
                    }, null, null, KaydetSecenek.SessizSecenek);
                    // The summed total uses the same two-place rounded fee that is stored on the
                    // movement.
                    yazilan++; toplam += kalan * Kd.Yuvarla(birimBedel, 2);
                }
            }))) {
                // Runs only when the transaction succeeds. If no row was written, a warning is
                // shown instead of a success message.
                app.Bildir(yazilan > 0 ? "basari" : "uyari",
                    yazilan > 0 ? $"{yazilan} emanetçi/ambalaj için toplam {Tr.ParaBicim(toplam)} kasa bedeli cariye borç yazıldı." : "Bedel yazılacak satır seçilmedi.");
                // Both tables are announced because a loss movement is described as also producing
                // a debit on the customer's account.
                KayitIslemleri.Duyur("ambalaj_hareket"); KayitIslemleri.Duyur("cari_hareket");
            }
            // The page refresh runs after the confirmation whether the write succeeded or failed.
            b.Yenile();
        });
        var notUyari = Ui.Uyari("Listede, verilen boş kasadan iade ve hasarlı iade düşüldükten sonra emanetçide kalan depo ambalajları görünür. Seçtiğiniz satırlar için \"Kayıp (bedel yazıldı)\" kasa hareketi oluşturulur ve tutar emanetçinin cari hesabına borç yazılır. Tutar adet bedeline göre yeniden hesaplanır.", "bilgi");
        var icerik = Ui.Kart(Ui.Dikey(14, tarih, tablo), "İade edilmemiş ambalaj (" + liste.Count + ")", yaz);
        return Ui.Dikey(16, notUyari, icerik);
    }
}
