/*
 * Registers document tests that save records, render them with BelgeServisi.Yazdir, the path the
 * print button uses, and search the returned HTML for exact fragments. Each test makes its own
 * customer, room and lot through the KdEkTestleri helpers, so the assertions depend on the literal
 * markup the templates emit, such as "<td>" cells and "<b>" values. The receipt, accrual notice,
 * pick list and evidence report are covered. The last test also checks the printed code with
 * Kd.KanitDogrula.
 */
using System;
using System.Globalization;
using CY.Belge;
using CY.Veri;

namespace FenriFen;

/// <summary>Prints each registered document for records the test makes, through the print button's path.</summary>
public static class KdBelgeTestleri
{
    /// <summary>
    /// Date-time text a given number of days before Saat.Bugun at the given time, so the lots and
    /// readings sit in the recent past relative to the run day.
    /// </summary>
    private static string GunOnce(int gun, string saat) =>
        Saat.Bugun.AddDays(-gun).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + saat;

    public static void Kaydet(Davranis d)
    {
        d.Test("Belge: tahsilat makbuzu başlığı, tutarı ve yazıyla tutarı gösterir", app =>
        {
            var id = app.Kaydet("cari_hareket", new Kayit
            {
                ["musteri_id"] = KdEkTestleri.Musteri(app), ["tarih"] = "2026-03-02", ["tur"] = "tahsilat", ["tutar"] = 1250.50m, ["odeme_sekli"] = "nakit",
            }, null, null, KaydetSecenek.SessizSecenek);
            var html = BelgeServisi.Yazdir(app, "cari_hareket", id, "makbuz");
            // The receipt number is read back from the stored row; an empty number fails the first
            // check.
            var no = app.Bul("cari_hareket", id)!.Metin("makbuz_no");
            app.Dogrula(no.Length > 0 && html.Contains("No: <b>" + no + "</b>") && html.Contains("<b>" + app.Ayar("firma_adi") + "</b>"),
                "Başlıkta firma adı ve makbuz numarası olmalı.");
            app.Dogrula(html.Contains("<b>" + Tr.ParaBicim(1250.50m) + "</b> (yalnız " + Tr.Yaziyla(1250.50m) + ")"),
                "Makbuz tutarı ve yazıyla tutarı göstermeli.");
        });

        d.Test("Belge: tahakkuk bildirimi kalemi, KDV'yi, toplamı ve dörtlü IBAN'ı gösterir", app =>
        {
            // Lot in the lowest-id room with 100 crates and 2000 kg.
            var lot = KdEkTestleri.Parti(app, KdEkTestleri.Musteri(app), app.Db.DegerTam("SELECT `id` FROM `oda` ORDER BY `id` LIMIT 1"), "2026-01-01 09:00:00", 100, 2000);
            // Draft with one line of 40 units at 10 each, which is 400. VAT at 20 % adds 80, for a
            // total of 480: the figures checked below.
            var id = app.Kaydet("tahakkuk", new Kayit
            {
                ["musteri_id"] = lot["musteri_id"], ["donem_bas"] = "2026-01-01", ["donem_bit"] = "2026-01-31", ["kdv_orani"] = 20,
            }, null, [new Kayit { ["lot_id"] = lot.Id, ["aciklama"] = "Ocak kirası", ["bas_tarih"] = "2026-01-01",
                ["bit_tarih"] = "2026-01-31", ["miktar"] = 40, ["birim"] = "Ton-gün", ["birim_fiyat"] = 10 }]);
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, id);
            // The company IBAN setting is replaced by a known 26-character value for the print and
            // then put back, so the grouping check has a fixed input.
            var iban = app.Ayar("firma_iban");
            app.AyarYaz("firma_iban", "TR120006400000112345678901");
            var html = BelgeServisi.Yazdir(app, "tahakkuk", id, "tahakkuk-bildirimi");
            app.AyarYaz("firma_iban", iban);
            app.Dogrula(html.Contains("<td>Ocak kirası</td>") && html.Contains("<td class=\"sag\">" + Tr.ParaBicim(400m) + "</td></tr>"),
                "Kira kalemi 400 TL tutarıyla yazılmalı.");
            app.Dogrula(html.Contains("<td>KDV (%20)</td><td>" + Tr.ParaBicim(80m) + "</td>")
                        && html.Contains("<td>Genel toplam</td><td>" + Tr.ParaBicim(480m) + "</td>"), "KDV 80, genel toplam 480 TL olmalı.");
            // 26 characters in groups of four leave a last group of two.
            app.Dogrula(html.Contains("<b>TR12 0006 4000 0011 2345 6789 01</b>"), "IBAN dörtlü gruplarla yazılmalı.");
        });

        d.Test("Belge: toplama listesi paletleri toplama sırasıyla verir, tamamlanan çıkışa basılmaz", app =>
        {
            // A 2 × 2 × 2 grid, so both pallets can stand at row A, column 1 on levels 1 and 2.
            var oda = app.Kaydet("oda", new Kayit
            {
                ["kod"] = "T-BTL", ["ad"] = "Belge toplama", ["kapasite_ton"] = 50, ["satir_sayisi"] = 2, ["sutun_sayisi"] = 2, ["kat_sayisi"] = 2,
            });
            var lot = KdEkTestleri.Parti(app, KdEkTestleri.Musteri(app), oda, GunOnce(5, "08:00:00"), 100, 2000);
            // Saves a 50-crate pallet at A/1 on the given level and returns its generated
            // palet_no.
            string Palet(long kat) => app.Bul("palet", app.Kaydet("palet", new Kayit
            {
                ["lot_id"] = lot.Id, ["satir"] = "A", ["sutun"] = 1, ["kat"] = kat, ["kasa_adedi"] = 50,
            }))!.Metin("palet_no");
            var alt = Palet(1);
            var ust = Palet(2);
            // Planned exit of 70 crates: the list must take all 50 from the upper pallet first,
            // then 20 of the lower pallet's 50, leaving 30.
            var plan = app.Kaydet("cikis_fisi", new Kayit { ["musteri_id"] = lot["musteri_id"], ["durum"] = "planlandi" }, null,
                [new Kayit { ["lot_id"] = lot.Id, ["kasa_adedi"] = 70, ["kg"] = 1400 }]);
            var html = BelgeServisi.Yazdir(app, "cikis_fisi", plan, "toplama-listesi");
            var u = html.IndexOf("<td>" + ust + "</td>", StringComparison.Ordinal);
            // The lower pallet's cell must appear after the upper one's in the HTML.
            app.Dogrula(u > 0 && html.IndexOf("<td>" + alt + "</td>", StringComparison.Ordinal) > u, "Üst kattaki palet önce gelmeli.");
            app.Dogrula(html.Contains("<b>50</b></td>") && html.Contains("<b>20</b><br>paletten 30 kasa kalır"),
                "Üstten 50, alttan 20 kasa alınmalı; altta 30 kasa kalmalı.");
            app.Dogrula(html.Contains("<td>" + lot.Metin("no") + "</td>"), "Parti özeti partiyi göstermeli.");

            app.Kaydet("cikis_fisi", new Kayit { ["durum"] = "tamamlandi" }, plan);
            string? ret = null;
            // Any Hata thrown while printing the completed exit counts as the refusal.
            try { BelgeServisi.Yazdir(app, "cikis_fisi", plan, "toplama-listesi"); }
            catch (Hata h) { ret = h.Message; }
            app.Dogrula(ret != null, "Tamamlanan çıkışa toplama listesi basılmamalı.");
        });

        d.Test("Belge: kanıt raporu iki oda dönemini, grafiği ve geçerli kodu gösterir", app =>
        {
            // Rooms with a target range of 0 to 2 °C.
            long Oda(string kod) => app.Kaydet("oda", new Kayit
            {
                ["kod"] = kod, ["ad"] = "Belge kanıt", ["kapasite_ton"] = 20, ["hedef_sicaklik_min"] = 0, ["hedef_sicaklik_max"] = 2,
            });
            var oda1 = Oda("T-BK1");
            var oda2 = Oda("T-BK2");
            // The lot starts four days back in the first room, and the reading three days back
            // falls in that stay. Saving a new oda_id then moves the lot and writes the
            // oda_transfer row read below.
            var lot = KdEkTestleri.Parti(app, KdEkTestleri.Musteri(app), oda1, GunOnce(4, "08:00:00"), 100, 2000);
            app.Kaydet("olcum", new Kayit { ["oda_id"] = oda1, ["tarih_saat"] = GunOnce(3, "12:00:00"), ["sicaklik_c"] = 1.2m });
            app.Kaydet("lot", new Kayit { ["oda_id"] = oda2 }, lot.Id);
            // The transfer is moved back, so that the reading below falls in the second stay.
            app.Db.Guncelle("oda_transfer", new Kayit { ["tarih_saat"] = GunOnce(2, "08:00:00") },
                app.Listele("oda_transfer", new Kosul { ["lot_id"] = lot.Id })[0].Id);
            // 4.5 °C is above the second room's 0 to 2 range.
            app.Kaydet("olcum", new Kayit { ["oda_id"] = oda2, ["tarih_saat"] = GunOnce(1, "12:00:00"), ["sicaklik_c"] = 4.5m });

            var html = BelgeServisi.Yazdir(app, "lot", lot.Id, "kanit-raporu");
            // The code is read from the lot after printing. The report must show it, and it must
            // verify as gecerli.
            var kod = app.Bul("lot", lot.Id)!.Metin("kanit_rapor_kodu");
            app.Dogrula(html.Contains("T-BK1 → T-BK2") && html.Contains("<b>T-BK1</b> Belge kanıt") && html.Contains("<b>T-BK2</b> Belge kanıt"),
                "Rapor iki oda dönemini göstermeli.");
            app.Dogrula(html.Contains("<svg"), "Sıcaklık grafiği gömülmeli.");
            app.Dogrula(kod.Length > 0 && html.Contains("<b>" + kod + "</b>") && Kd.KanitDogrula(app, kod).Durum == "gecerli",
                "Rapordaki kod partiye yazılmalı ve geçerli bulunmalı.");
        });
    }
}
