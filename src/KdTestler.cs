/*
 * Registers behaviour tests for the depot's business rules: entry slips that open lots, exits that
 * reduce remaining boxes, stock-day rent and accruals posted to a customer's current account,
 * pallet placement, measurement evidence reports and crate charges. Each test receives an app,
 * builds its own records through app.Kaydet, reads them back with Bul, Listele or Kalemler, and
 * checks expectations with app.Dogrula. Shared helpers build a standard lot (YeniParti), exit
 * lines (Cikis) and relative timestamps (GunOnce), and turn a thrown Hata into a boolean
 * (Engellendi) so that rejected saves can be asserted. Several tests need the lowest-id product
 * and room to exist already.
 */
using System;
using System.Globalization;
using CY.Veri;

namespace FenriFen;

public static class KdTestler
{
    // ------------------------------------------------------------ ortak kurgu

    private sealed record PartiAyar(
        long Kasa = 100, decimal Brut = 2000, decimal Dara = 0,
        string Tarih = "2026-01-01 09:00:00", decimal Fiyat = 10, long Asgari = 0,
        long? Oda = null, decimal Limit = 0, string Birim = "ton_gun");

    /// <summary>
    /// Holds the ids YeniParti created, plus the lot record as it was read right after the entry
    /// slip was saved. Lot is therefore a snapshot, so tests re-read it with app.Bul after any
    /// later change.
    /// </summary>
    private sealed record Parti(long Musteri, long Tarife, long Fis, Kayit Lot, long Oda, long Urun);

    /// <summary>Test müşterisi, tarife ve tek kalemli giriş fişiyle yeni bir parti açar; oda verilebilir.</summary>
    private static Parti YeniParti(Uygulama app, PartiAyar s = null)
    {
        // A null argument falls back to all the default settings.
        s ??= new PartiAyar();
        // The six-character GUID suffix gives every call its own customer title, so repeated calls
        // within one run create separate customers.
        var musteri = app.Kaydet("musteri", new Kayit
        {
            ["unvan"] = "Test emanetçi " + Guid.NewGuid().ToString("N")[..6],
            ["aktif"] = 1,
            ["kredi_limiti"] = s.Limit,
        }, null, null, KaydetSecenek.SessizSecenek);
        // Takes the lowest-id product, so the database must already contain at least one.
        var urun = app.Db.DegerTam("SELECT `id` FROM `urun` ORDER BY `id` LIMIT 1");
        var oda = s.Oda ?? app.Db.DegerTam("SELECT `id` FROM `oda` ORDER BY `id` LIMIT 1");
        // A fresh tariff is created for every lot, so each lot carries its own unit, price and
        // minimum-day values taken from the settings.
        var tarife = app.Kaydet("tarife", new Kayit
        {
            ["ad"] = "Test tarifesi", ["birim"] = s.Birim, ["birim_fiyat"] = s.Fiyat,
            ["asgari_gun"] = s.Asgari, ["urun_id"] = urun,
            ["gecerlilik_bas"] = "2000-01-01", ["gecerlilik_bit"] = "2000-01-02", ["aktif"] = 1,
        });
        // Saves one completed slip with a single line. The first test expects one lot per line, so
        // this slip should produce exactly one lot.
        var fis = app.Kaydet("giris_fisi", new Kayit
        {
            ["musteri_id"] = musteri, ["tarih_saat"] = s.Tarih, ["durum"] = "tamamlandi",
        }, null, new[]
        {
            new Kayit { ["urun_id"] = urun, ["kasa_adedi"] = s.Kasa, ["brut_kg"] = s.Brut,
                ["kasa_dara_kg"] = s.Dara, ["oda_id"] = oda, ["tarife_id"] = tarife },
        });
        // Indexing [0] relies on that single line having produced its lot during the save above.
        var lot = app.Listele("lot", new Kosul { ["giris_fisi_id"] = fis })[0];
        return new Parti(musteri, tarife, fis, lot, oda, urun);
    }

    /// <summary>İşlem bir Hata fırlatırsa true, sessizce geçerse false döner.</summary>
    private static bool Engellendi(Action fn)
    {
        // Only Hata counts as a rejection. Any other exception type escapes and fails the test
        // instead of being read as "blocked".
        try
        {
            fn();
            return false;
        }
        catch (Hata)
        {
            return true;
        }
    }

    /// <summary>
    /// Parti başına çıkış satırı: kasa adedi ve kg; <paramref name="ortKasaKg"/> verilirse satıra eklenir.
    /// </summary>
    private static Kayit Cikis(long lotId, long kasa, decimal kg, object? ortKasaKg = null)
    {
        // ort_kasa_kg is added only when a value is passed; otherwise the line leaves that field
        // unset.
        var k = new Kayit { ["lot_id"] = lotId, ["kasa_adedi"] = kasa, ["kg"] = kg };
        if (ortKasaKg != null)
            k["ort_kasa_kg"] = ortKasaKg;
        return k;
    }

    /// <summary>Bugünden <paramref name="gun"/> gün önce, verilen saatle ("yyyy-MM-dd HH:mm:ss").</summary>
    private static string GunOnce(int gun, string saat) =>
        Saat.Bugun.AddDays(-gun).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + saat;

    // ------------------------------------------------------------------ testler

    /// <summary>Depo iş kurallarının davranış testlerini kaydeder.</summary>
    public static void Kaydet(Davranis d)
    {
        // Two lines with a tare of 1.8 kg per box: 2180 − 100×1.8 = 2000 kg and 1090 − 50×1.8 =
        // 1000 kg. Together they give the 3000 kg net checked below, and 100 + 50 = 150 boxes on
        // the slip.
        d.Test("Giriş fişi her kalem için parti açar", app =>
        {
            var musteri = app.Kaydet("musteri", new Kayit { ["unvan"] = "Test Emanetçi", ["aktif"] = 1 },
                null, null, KaydetSecenek.SessizSecenek);
            var urun = app.Db.DegerTam("SELECT id FROM urun ORDER BY id LIMIT 1");
            var oda = app.Db.DegerTam("SELECT id FROM oda ORDER BY id LIMIT 1");
            var fis = app.Kaydet("giris_fisi", new Kayit
            {
                ["musteri_id"] = musteri, ["tarih_saat"] = GunOnce(40, "10:00:00"), ["durum"] = "tamamlandi",
            }, null, new[]
            {
                new Kayit { ["urun_id"] = urun, ["kasa_adedi"] = 100, ["brut_kg"] = 2180,
                    ["kasa_dara_kg"] = 1.8m, ["oda_id"] = oda },
                new Kayit { ["urun_id"] = urun, ["kasa_adedi"] = 50, ["brut_kg"] = 1090,
                    ["kasa_dara_kg"] = 1.8m, ["oda_id"] = oda },
            });
            // Listele's order is not fixed, so the net weights of both lots are summed to keep the
            // check independent of row order.
            var lotlar = app.Listele("lot", new Kosul { ["giris_fisi_id"] = fis });
            app.Dogrula(lotlar.Count == 2, "İki parti bekleniyordu, " + lotlar.Count + " oluştu.");
            app.Dogrula(Math.Abs(lotlar[0].Ondalik("giris_kg") + lotlar[1].Ondalik("giris_kg") - 3000) < 0.01m,
                "Net kg = brüt − kasa × dara olmalı.");
            var fisKaydi = app.Bul("giris_fisi", fis);
            app.Dogrula(fisKaydi.Tam("toplam_kasa") == 150, "Fiş toplam kasası 150 olmalı.");
        });

        d.Test("Giriş fişi düzenleme: miktar fişten değişir, partiden değişmez; tartı tutarlılığı", app =>
        {
            var p = YeniParti(app, new PartiAyar(Tarih: "2026-02-01 09:00:00"));
            var lot = p.Lot;
            // Changing giris_kasa directly on a lot born from an entry slip must raise Hata;
            // quantities may only change through the slip.
            app.Dogrula(Engellendi(() => app.Kaydet("lot", new Kayit { ["giris_kasa"] = 80 }, lot.Id)),
                "Giriş fişinden doğan partinin miktarı partiden değiştirilememeli.");

            var kalem = app.Kalemler("giris_fisi", p.Fis)[0];
            // The existing line's id is passed with new values (90 boxes, 1800 kg, zero tare). The
            // same lot is expected to change, and the count check that follows confirms no second
            // lot appears.
            app.Kaydet("giris_fisi", new Kayit(), p.Fis, new[]
            {
                new Kayit { ["id"] = kalem.Id, ["urun_id"] = kalem["urun_id"], ["kasa_adedi"] = 90,
                    ["brut_kg"] = 1800, ["kasa_dara_kg"] = 0, ["oda_id"] = kalem["oda_id"],
                    ["tarife_id"] = kalem["tarife_id"] },
            });
            lot = app.Bul("lot", lot.Id);
            app.Dogrula(lot.Tam("giris_kasa") == 90 && Math.Abs(lot.Ondalik("giris_kg") - 1800) < 0.01m,
                "Fiş kalemindeki düzeltme aynı partiye yansımalı.");
            app.Dogrula(app.Listele("lot", new Kosul { ["giris_fisi_id"] = p.Fis }).Count == 1,
                "Düzeltmede yeni parti açılmamalı.");

            // A full weighing of 9000 kg below an empty weighing of 12000 kg must reject the save
            // of the completed slip.
            app.Dogrula(Engellendi(() => app.Kaydet("giris_fisi",
                    new Kayit { ["dolu_tarti_kg"] = 9000, ["bos_tarti_kg"] = 12000 }, p.Fis)),
                "Dolu tartım boş tartımdan küçükse tamamlanan fiş kaydedilmemeli.");

            // A 10-box exit gives the lot an exit. That is the precondition for both rejections
            // that follow: a change of customer and cancelling the slip.
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["tarih_saat"] = "2026-02-10 10:00:00", ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(lot.Id, 10, 200) });
            var baska = app.Kaydet("musteri", new Kayit { ["unvan"] = "Başka emanetçi", ["aktif"] = 1 },
                null, null, KaydetSecenek.SessizSecenek);
            app.Dogrula(Engellendi(() => app.Kaydet("giris_fisi", new Kayit { ["musteri_id"] = baska }, p.Fis)),
                "Çıkışı olan partinin emanetçisi değiştirilememeli.");
            app.Dogrula(Engellendi(() => app.Kaydet("giris_fisi", new Kayit { ["durum"] = "iptal" }, p.Fis)),
                "Çıkışı olan fiş iptal edilememeli.");
        });

        d.Test("Çıkış kalanı düşürür, fazla çıkış engellenir", app =>
        {
            // Picks the newest lot still in "depoda" with more than 20 boxes entered. The [0]
            // requires such a lot to exist in the database, because this test creates none.
            var lot = app.Listele("lot", new Kosul { ["durum"] = "depoda", ["giris_kasa >"] = 20 }, "id DESC", 1)[0];
            var kalan = lot.Tam("kalan_kasa");
            // The kg value is 10 × the lot's ort_kasa_kg, so the line weight matches the lot's
            // average box weight; for example, an average of 20 kg gives 200 kg.
            var fis = app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = lot["musteri_id"], ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(lot.Id, 10, 10 * lot.Ondalik("ort_kasa_kg"), lot["ort_kasa_kg"]) });
            var sonra = app.Bul("lot", lot.Id);
            app.Dogrula(sonra.Tam("kalan_kasa") == kalan - 10, "Kalan kasa 10 azalmalı.");
            app.Dogrula(sonra.Metin("durum") == "kismi_cikis", "Parti durumu kısmi çıkış olmalı.");

            // After the first exit the remainder is kalan − 10, so asking for kalan + 50 boxes
            // exceeds it by 60.
            var engel = Engellendi(() => app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = lot["musteri_id"], ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(lot.Id, kalan + 50, 1) }));
            app.Dogrula(engel, "Kalandan fazla çıkış engellenmeliydi.");

            // Deleting the exit slip is expected to put kalan_kasa back to its value before the
            // exit.
            app.Sil("cikis_fisi", fis);
            var geri = app.Bul("lot", lot.Id);
            app.Dogrula(geri.Tam("kalan_kasa") == kalan, "Çıkış silinince kalan geri gelmeli.");
        });

        d.Test("Planlanan çıkış kirayı düşürmez ama kalanı ayırır", app =>
        {
            var p = YeniParti(app, new PartiAyar(Tarih: "2026-03-01 08:00:00"));
            var lot = p.Lot;
            // Plans a 60-box, 1200 kg exit for March 11 while leaving the slip in "planlandi"
            // status.
            var plan = app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["tarih_saat"] = "2026-03-11 09:00:00", ["durum"] = "planlandi",
            }, null, new[] { Cikis(lot.Id, 60, 1200) });
            lot = app.Bul("lot", lot.Id);
            app.Dogrula(lot.Tam("kalan_kasa") == 100 && lot.Metin("durum") == "depoda",
                "Planlanan çıkış partinin kalanını düşürmemeli.");
            // While the exit is only planned, March stock is 2000 kg × 31 days = 62000 kg-days,
            // the same as with no exit at all.
            var stok = Kd.StokGunHesapla(app, lot, "2026-03-01", "2026-03-31", null);
            app.Dogrula(Math.Abs(stok.KgGun - 62000) < 0.01m,
                "Planlanan çıkış stok-günü düşürmemeli (2 ton × 31 gün), bulunan: " + stok.KgGun);

            // With 100 boxes and 60 reserved, only 40 are free, so a 50-box exit must be rejected
            // even though kalan_kasa still reads 100.
            app.Dogrula(Engellendi(() => app.Kaydet("cikis_fisi", new Kayit
                {
                    ["musteri_id"] = p.Musteri, ["tarih_saat"] = "2026-03-12 09:00:00", ["durum"] = "tamamlandi",
                }, null, new[] { Cikis(lot.Id, 50, 1000) })),
                "Planlanmış 60 kasa ayrıldığı için 50 kasalık ikinci çıkış engellenmeli.");

            // Only durum changes on the existing plan. Completing it is expected to take the 60
            // boxes off, leaving 40 and the status "kismi_cikis".
            app.Kaydet("cikis_fisi", new Kayit { ["durum"] = "tamamlandi" }, plan);
            lot = app.Bul("lot", lot.Id);
            app.Dogrula(lot.Tam("kalan_kasa") == 40 && lot.Metin("durum") == "kismi_cikis",
                "Planlanan çıkış tamamlanınca kalan 40 kasa olmalı.");
            // Expected stock is 2000 kg × 10 days (Mar 1–10) + 800 kg × 21 days (Mar 11–31) =
            // 20000 + 16800 = 36800. The exit day itself counts at the reduced weight.
            stok = Kd.StokGunHesapla(app, lot, "2026-03-01", "2026-03-31", null);
            app.Dogrula(Math.Abs(stok.KgGun - 36800) < 0.01m,
                "Tamamlanan çıkış 11 Mart'tan itibaren stok-günü düşürmeli, bulunan: " + stok.KgGun);
        });

        d.Test("Stok-gün hesabı ve tahakkuk → cari borç", app =>
        {
            var musteri = app.Kaydet("musteri", new Kayit { ["unvan"] = "Tahakkuk Test", ["aktif"] = 1 },
                null, null, KaydetSecenek.SessizSecenek);
            var urun = app.Db.DegerTam("SELECT id FROM urun ORDER BY id LIMIT 1");
            var oda = app.Db.DegerTam("SELECT id FROM oda ORDER BY id LIMIT 1");
            // Unlike YeniParti's tariff, this one sets no urun_id and no validity dates.
            var tarife = app.Kaydet("tarife", new Kayit
            {
                ["ad"] = "Test ton-gün", ["birim"] = "ton_gun", ["birim_fiyat"] = 10, ["asgari_gun"] = 1, ["aktif"] = 1,
            });
            app.Kaydet("giris_fisi", new Kayit
            {
                ["musteri_id"] = musteri, ["tarih_saat"] = "2026-01-01 09:00:00", ["durum"] = "tamamlandi",
            }, null, new[]
            {
                new Kayit { ["urun_id"] = urun, ["kasa_adedi"] = 100, ["brut_kg"] = 2000,
                    ["kasa_dara_kg"] = 0, ["oda_id"] = oda, ["tarife_id"] = tarife },
            });
            var lot = app.Listele("lot", new Kosul { ["musteri_id"] = musteri })[0];
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = musteri, ["tarih_saat"] = "2026-01-10 12:00:00", ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(lot.Id, 50, 1000) });
            lot = app.Bul("lot", lot.Id);

            // Expected stock is 2000 kg × 9 days (Jan 1–9) + 1000 kg × 22 days (Jan 10–31) = 18000
            // + 22000 = 40000 kg-days, with the exit day already at 1000 kg.
            var stok = Kd.StokGunHesapla(app, lot, "2026-01-01", "2026-01-31", null);
            app.Dogrula(Math.Abs(stok.KgGun - 40000) < 0.01m, "Stok-gün 40.000 kg-gün olmalı, bulunan: " + stok.KgGun);
            // 40 ton-days × 10 gives 400. kira.Miktar is then carried into the accrual line as its
            // quantity.
            var kira = Kd.LotKira(app, lot, "2026-01-01", "2026-01-31");
            app.Dogrula(Math.Abs(kira.Tutar - 400) < 0.01m, "Kira 40 ton-gün × 10 = 400 TL olmalı, bulunan: " + kira.Tutar);

            var tahakkuk = app.Kaydet("tahakkuk", new Kayit
            {
                ["musteri_id"] = musteri, ["donem_bas"] = "2026-01-01", ["donem_bit"] = "2026-01-31",
                ["kdv_orani"] = 20, ["durum"] = "taslak",
            }, null, new[]
            {
                new Kayit { ["lot_id"] = lot.Id, ["aciklama"] = "Ocak kirası", ["bas_tarih"] = "2026-01-01",
                    ["bit_tarih"] = "2026-01-31", ["miktar"] = kira.Miktar, ["birim"] = "Ton-gün", ["birim_fiyat"] = 10 },
            });
            // A draft accrual must leave the customer's balance at zero.
            app.Dogrula(Kd.MusteriBakiye(app, musteri) == 0, "Taslak tahakkuk cariye işlenmemeli.");

            // Approval is expected to post 400 plus 20% VAT = 480 as debt, shown as a positive
            // balance, and to set the lot's son_tahakkuk_bitis to the period end.
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, tahakkuk);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, musteri) - 480) < 0.01m,
                "Onaylanınca 400 + %20 KDV = 480 TL borç oluşmalı.");
            app.Dogrula(app.Bul("lot", lot.Id).Metin("son_tahakkuk_bitis") == "2026-01-31",
                "Partinin son tahakkuk tarihi güncellenmeli.");

            // A 480 cash payment is expected to cancel the 480 debt, bringing the balance back to
            // zero.
            app.Kaydet("cari_hareket", new Kayit
            {
                ["musteri_id"] = musteri, ["tur"] = "tahsilat", ["tutar"] = 480, ["odeme_sekli"] = "nakit",
            }, null, null, KaydetSecenek.SessizSecenek);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, musteri)) < 0.01m, "Tahsilattan sonra bakiye sıfırlanmalı.");
        });

        d.Test("Asgari süre kısmi çıkışta da uygulanır", app =>
        {
            // Sets a 30-day minimum on the tariff; the lot enters on February 1.
            var asgarili = YeniParti(app, new PartiAyar(Tarih: "2026-02-01 08:00:00", Asgari: 30));
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = asgarili.Musteri, ["tarih_saat"] = "2026-02-11 10:00:00", ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(asgarili.Lot.Id, 50, 1000) });
            var lot = app.Bul("lot", asgarili.Lot.Id);
            // February 2026 has 28 days, so 2000 kg × 10 days (Feb 1–10) + 1000 kg × 18 days (Feb
            // 11–28) = 38 ton-days. The ton that left stayed 10 of its 30 minimum days, a 20
            // ton-day shortfall. Together (38 + 20) × 10 = 580.
            var kira = Kd.LotKira(app, lot, "2026-02-01", "2026-02-28");
            app.Dogrula(Math.Abs(kira.Miktar - 38) < 0.001m && Math.Abs(kira.AsgariMiktar - 20) < 0.001m,
                "Kira 38 + asgari farkı 20 ton-gün olmalı, bulunan: " + kira.Miktar + " + " + kira.AsgariMiktar);
            app.Dogrula(Math.Abs(kira.Tutar - 580) < 0.01m, "Toplam 580 TL olmalı, bulunan: " + kira.Tutar);
            // Passing the computed kira should give two accrual lines, one for rent and one for
            // the minimum-day shortfall.
            var kalemler = Kd.LotKiraKalemleri(app, lot, "2026-02-01", "2026-02-28", kira);
            app.Dogrula(kalemler.Count == 2, "Kira ve asgari süre farkı ayrı tahakkuk satırı olmalı.");

            // The same scenario with Asgari left at its default of 0 must produce no shortfall.
            var asgarisiz = YeniParti(app, new PartiAyar(Tarih: "2026-02-01 08:00:00"));
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = asgarisiz.Musteri, ["tarih_saat"] = "2026-02-11 10:00:00", ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(asgarisiz.Lot.Id, 50, 1000) });
            var kira2 = Kd.LotKira(app, app.Bul("lot", asgarisiz.Lot.Id), "2026-02-01", "2026-02-28");
            app.Dogrula(kira2.AsgariMiktar == 0, "Tarifede asgari gün 0 ise asgari süre farkı çıkmamalı.");
        });

        d.Test("Tahakkuk: çift tahakkuk engeli, iptal ve tahakkuk edilmiş dönemin korunması", app =>
        {
            var p = YeniParti(app, new PartiAyar(Tarih: "2026-04-01 08:00:00"));
            var lot = p.Lot;
            // The lines are computed once and reused, so the two drafts below are identical
            // accruals for the same lot and period.
            var kalemler = Kd.LotKiraKalemleri(app, lot, "2026-04-01", "2026-04-30", null);
            var ilk = app.Kaydet("tahakkuk", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["donem_bas"] = "2026-04-01", ["donem_bit"] = "2026-04-30",
                ["kdv_orani"] = 20, ["durum"] = "taslak",
            }, null, kalemler);
            // Creating a second draft for the same lot and period is accepted; only approving it
            // is expected to fail.
            var ikinci = app.Kaydet("tahakkuk", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["donem_bas"] = "2026-04-01", ["donem_bit"] = "2026-04-30",
                ["kdv_orani"] = 20, ["durum"] = "taslak",
            }, null, kalemler);
            // Approving the first accrual should post 2 tons × 30 days × 10 = 600, plus 20% VAT =
            // 720.
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, ilk);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, p.Musteri) - 720) < 0.01m,
                "Nisan kirası 2 ton × 30 gün × 10 = 600 + KDV = 720 TL olmalı.");
            app.Dogrula(Engellendi(() => app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, ikinci)),
                "Aynı parti ve dönem ikinci kez onaylanamamalı.");

            var ilkKalem = app.Kalemler("tahakkuk", ilk)[0];
            // Rewriting the approved accrual's line (quantity 1) must be rejected.
            app.Dogrula(Engellendi(() => app.Kaydet("tahakkuk", new Kayit(), ilk, new[]
                {
                    new Kayit { ["id"] = ilkKalem.Id, ["lot_id"] = lot.Id, ["aciklama"] = "x",
                        ["bas_tarih"] = "2026-04-01", ["bit_tarih"] = "2026-04-30", ["miktar"] = 1,
                        ["birim"] = "Ton-gün", ["birim_fiyat"] = 10 },
                })),
                "Onaylı tahakkukun tutarı değiştirilememeli.");

            // Looks up the debt row created by the approval, with tur "tahakkuk_borc", and expects
            // a manual edit of its amount to fail.
            var cari = app.Db.Satir("SELECT * FROM cari_hareket WHERE tahakkuk_id = ? AND tur = 'tahakkuk_borc'", ilk);
            app.Dogrula(Engellendi(() => app.Kaydet("cari_hareket", new Kayit { ["tutar"] = 1 }, cari.Id)),
                "Tahakkuktan gelen cari borç elle değiştirilememeli.");

            // April 20 falls inside the accrued April 1–30 period, so this exit must be rejected.
            // The May 5 exit below lies after the period and is accepted.
            app.Dogrula(Engellendi(() => app.Kaydet("cikis_fisi", new Kayit
                {
                    ["musteri_id"] = p.Musteri, ["tarih_saat"] = "2026-04-20 10:00:00", ["durum"] = "tamamlandi",
                }, null, new[] { Cikis(lot.Id, 10, 200) })),
                "Kirası tahakkuk edilmiş döneme çıkış yazılamamalı.");
            var sonrakiCikis = app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["tarih_saat"] = "2026-05-05 10:00:00", ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(lot.Id, 10, 200) });

            // A second lot with its own customer, so its accrual leaves p.Musteri's balance
            // untouched. No kdv_orani is given here.
            var p2 = YeniParti(app, new PartiAyar(Tarih: "2026-04-01 08:00:00"));
            var p2Tahakkuk = app.Kaydet("tahakkuk", new Kayit
            {
                ["musteri_id"] = p2.Musteri, ["donem_bas"] = "2026-04-01", ["donem_bit"] = "2026-04-30",
                ["durum"] = "taslak",
            }, null, Kd.LotKiraKalemleri(app, p2.Lot, "2026-04-01", "2026-04-30", null));
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, p2Tahakkuk);
            app.Dogrula(Engellendi(() => app.Kaydet("giris_fisi", new Kayit { ["durum"] = "iptal" }, p2.Fis)),
                "Onaylı tahakkuku olan partinin giriş fişi iptal edilememeli.");

            // Cancelling the first accrual should remove its debt and clear son_tahakkuk_bitis.
            // After that, approving the second draft is expected to succeed and bring the balance
            // back to 720.
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, ilk);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, p.Musteri)) < 0.01m, "İptal edilen tahakkukun cari borcu kalkmalı.");
            app.Dogrula(Cevir.Bos(app.Bul("lot", lot.Id)["son_tahakkuk_bitis"]),
                "İptalde partinin son tahakkuk tarihi geri dönmeli.");

            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, ikinci);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, p.Musteri) - 720) < 0.01m,
                "İptalden sonra aynı dönem tek kez onaylanabilmeli.");
            // Removes the May exit written earlier; nothing is asserted after it.
            app.Sil("cikis_fisi", sonrakiCikis);
        });

        d.Test("Kasa-sezon kirası ilk tahakkukta bir kez uygulanır", app =>
        {
            // A kasa_sezon tariff charging 30 per box, with a 30-day minimum also set.
            var p = YeniParti(app, new PartiAyar(Tarih: "2026-07-01 08:00:00", Fiyat: 30, Asgari: 30, Birim: "kasa_sezon"));
            var lot = p.Lot;
            // 100 boxes × 30 = 3000, and no minimum-day shortfall is expected even though Asgari
            // is 30.
            var kira = Kd.LotKira(app, lot, "2026-07-01", "2026-07-31");
            app.Dogrula(Math.Abs(kira.Tutar - 3000) < 0.01m && kira.AsgariMiktar == 0,
                "100 kasa × 30 TL = 3.000 TL olmalı, bulunan: " + kira.Tutar);
            var tahakkuk = app.Kaydet("tahakkuk", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["donem_bas"] = "2026-07-01", ["donem_bit"] = "2026-07-31",
                ["durum"] = "taslak",
            }, null, Kd.LotKiraKalemleri(app, lot, "2026-07-01", "2026-07-31", kira));
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, tahakkuk);
            // The lot is re-read so the August calculation sees the son_tahakkuk_bitis written by
            // the approval; August rent must come out as 0.
            lot = app.Bul("lot", lot.Id);
            app.Dogrula(Kd.LotKira(app, lot, "2026-08-01", "2026-08-31").Tutar == 0,
                "Kasa-sezon kirası ikinci kez tahakkuk edilmemeli.");
            // Unlike the ton-day test, an exit dated inside the accrued July period is expected to
            // succeed here, leaving 90 boxes.
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["tarih_saat"] = "2026-07-20 10:00:00", ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(lot.Id, 10, 200) });
            app.Dogrula(app.Bul("lot", lot.Id).Tam("kalan_kasa") == 90, "Çıkış yazılabilmeli.");
        });

        d.Test("Borç limiti aşan çıkışı yalnız yönetici tamamlar", app =>
        {
            // Finds the first user of each role. The finally block below switches the session back
            // to the manager user.
            var yonetici = app.Db.Satir("SELECT * FROM sistem_kullanici WHERE rol = 'yonetici' ORDER BY id LIMIT 1");
            var kantar = app.Db.Satir("SELECT * FROM sistem_kullanici WHERE rol = 'kantar' ORDER BY id LIMIT 1");
            app.Dogrula(kantar != null, "Demo kantar kullanıcısı bulunamadı.");

            var p = YeniParti(app, new PartiAyar(Tarih: "2026-06-01 08:00:00", Limit: 1000));
            // A 5000 carried-over debt against a 1000 credit limit puts the customer over its
            // limit.
            app.Kaydet("cari_hareket", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["tur"] = "devir_borc", ["tutar"] = 5000, ["tarih"] = "2026-06-01",
            }, null, null, KaydetSecenek.SessizSecenek);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, p.Musteri) - 5000) < 0.01m, "Devir (borç) cariyi borçlandırmalı.");

            // The checks until the finally block run under the kantar user's session.
            app.Kimlik.OturumAc(kantar);
            long planli;
            // The finally restores the manager session even if a call inside throws, so the
            // remaining steps never run as kantar.
            try
            {
                app.Dogrula(Engellendi(() => app.Kaydet("cikis_fisi", new Kayit
                    {
                        ["musteri_id"] = p.Musteri, ["durum"] = "tamamlandi",
                    }, null, new[] { Cikis(p.Lot.Id, 10, 200) })),
                    "Limit aşımında kantar operatörü çıkışı tamamlayamamalı.");
                // A planned exit is accepted for the kantar user but should be marked
                // "limit_asimi" in borc_kontrol.
                planli = app.Kaydet("cikis_fisi", new Kayit
                {
                    ["musteri_id"] = p.Musteri, ["durum"] = "planlandi",
                }, null, new[] { Cikis(p.Lot.Id, 10, 200) });
                app.Dogrula(app.Bul("cikis_fisi", planli).Metin("borc_kontrol") == "limit_asimi",
                    "Planlanan çıkış \"limit aşımı\" olarak işaretlenmeli.");
            }
            finally
            {
                app.Kimlik.OturumAc(yonetici);
            }

            // Now as manager, completing with a stated reason should set borc_kontrol to
            // "onaylandi", record the manager's id in onaylayan, and reduce the lot to 90 boxes.
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["durum"] = "tamamlandi", ["onay_gerekcesi"] = "Teminat çeki alındı",
            }, planli);
            var fis = app.Bul("cikis_fisi", planli);
            app.Dogrula(fis.Metin("durum") == "tamamlandi" && fis.Metin("borc_kontrol") == "onaylandi"
                        && fis.Tam("onaylayan") == yonetici.Id,
                "Yönetici onayıyla tamamlanmalı ve onaylayan yazılmalı.");
            app.Dogrula(app.Bul("lot", p.Lot.Id).Tam("kalan_kasa") == 90, "Onaylı çıkış kalanı düşürmeli.");
        });

        d.Test("Palet yerleşimi: dolu göz engellenir, toplama sırası, çıkışta paletler düşer", app =>
        {
            // The room has 2 rows, 2 columns and 2 levels, so 8 cells in all.
            var oda = app.Kaydet("oda", new Kayit
            {
                ["kod"] = "T-PAL", ["ad"] = "Test yerleşim", ["kapasite_ton"] = 50,
                ["satir_sayisi"] = 2, ["sutun_sayisi"] = 2, ["kat_sayisi"] = 2,
            });
            var p = YeniParti(app, new PartiAyar(Tarih: GunOnce(10, "08:00:00"), Oda: oda));
            var lotId = p.Lot.Id;

            // A local helper that builds a pallet record for one cell of this lot.
            Kayit Yer(string satir, long sutun, long kat, long kasa) => new()
            {
                ["lot_id"] = lotId, ["satir"] = satir, ["sutun"] = sutun, ["kat"] = kat, ["kasa_adedi"] = kasa,
            };

            // Puts 50 boxes at A-1-1. A second pallet in the same cell must fail, and so must row
            // "C" in a room configured with two rows.
            var altPalet = app.Kaydet("palet", Yer("A", 1, 1, 50));
            app.Dogrula(Engellendi(() => app.Kaydet("palet", Yer("A", 1, 1, 10))), "Dolu göze ikinci palet konamamalı.");
            app.Dogrula(Engellendi(() => app.Kaydet("palet", Yer("C", 1, 1, 10))), "Odada olmayan sıraya palet konamamalı.");
            // Puts 50 more boxes at A-1-2, on the upper level. 50 + 50 fills the lot's 100 boxes,
            // so another 10 at A-2-1 must be rejected.
            var ustPalet = app.Kaydet("palet", Yer("A", 1, 2, 50));
            app.Dogrula(Engellendi(() => app.Kaydet("palet", Yer("A", 2, 1, 10))),
                "Partideki kasadan fazlası haritaya yerleştirilememeli.");

            // The expected free-cell suggestion is A-2-1, beside the cells the lot already uses.
            var oneri = Kd.BosGozOner(app, app.Bul("oda", oda), app.Bul("lot", lotId));
            app.Dogrula(oneri != null && oneri.Satir == "A" && oneri.Sutun == 2 && oneri.Kat == 1,
                "Boş göz önerisi partinin yanındaki A-02-1 olmalı.");

            var plan = app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["durum"] = "planlandi",
            }, null, new[] { Cikis(lotId, 70, 1400) });
            // For 70 boxes, the picking list should take all 50 from the upper pallet first, then
            // 20 from the lower one. The second tuple element is discarded.
            var (satirlar, _) = Kd.ToplamaListesi(app, app.Bul("cikis_fisi", plan));
            app.Dogrula(satirlar.Count == 2 && satirlar[0].Palet.Id == ustPalet && satirlar[0].Al == 50 && satirlar[1].Al == 20,
                "Toplama listesi üst kattaki 50 kasayı, sonra alttan 20 kasayı göstermeli.");

            // Completing the plan should mark the upper pallet "cikti" and leave 50 − 20 = 30
            // boxes on the lower one.
            app.Kaydet("cikis_fisi", new Kayit { ["durum"] = "tamamlandi" }, plan);
            app.Dogrula(app.Bul("palet", ustPalet).Metin("durum") == "cikti" && app.Bul("palet", altPalet).Tam("kasa_adedi") == 30,
                "Çıkışta üst palet çıkmalı, alt palette 30 kasa kalmalı.");

            // Taking out the last 30 boxes is expected to close the lot and mark the lower pallet
            // "cikti" as well.
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["musteri_id"] = p.Musteri, ["durum"] = "tamamlandi",
            }, null, new[] { Cikis(lotId, 30, 600) });
            app.Dogrula(app.Bul("lot", lotId).Metin("durum") == "kapandi" && app.Bul("palet", altPalet).Metin("durum") == "cikti",
                "Parti kapanınca tüm paletler çıkmış olmalı.");
        });

        d.Test("Kanıt raporu: oda transferi, doğrulama kodu ve ölçüm bütünlüğü", app =>
        {
            var oda1 = app.Kaydet("oda", new Kayit
            {
                ["kod"] = "T-KN1", ["ad"] = "Kanıt ön soğutma", ["kapasite_ton"] = 20,
                ["hedef_sicaklik_min"] = 0, ["hedef_sicaklik_max"] = 2,
            });
            var oda2 = app.Kaydet("oda", new Kayit
            {
                ["kod"] = "T-KN2", ["ad"] = "Kanıt oda", ["kapasite_ton"] = 20,
                ["hedef_sicaklik_min"] = 0, ["hedef_sicaklik_max"] = 2,
            });
            // The lot enters oda1 four days ago at 08:00.
            var p = YeniParti(app, new PartiAyar(Tarih: GunOnce(4, "08:00:00"), Oda: oda1));

            // Two oda1 readings: 1.0 lies inside the 0–2 range and 4.2 lies outside it.
            app.Kaydet("olcum", new Kayit
            {
                ["oda_id"] = oda1, ["tarih_saat"] = GunOnce(4, "12:00:00"), ["sicaklik_c"] = 1.0m, ["nem_yuzde"] = 90,
            });
            app.Kaydet("olcum", new Kayit
            {
                ["oda_id"] = oda1, ["tarih_saat"] = GunOnce(3, "12:00:00"), ["sicaklik_c"] = 4.2m, ["nem_yuzde"] = 90,
            });
            // This oda2 reading of 9.9, three days ago at 18:00, comes before the transfer time
            // set below, so the report should leave it out.
            app.Kaydet("olcum", new Kayit
            {
                ["oda_id"] = oda2, ["tarih_saat"] = GunOnce(3, "18:00:00"), ["sicaklik_c"] = 9.9m,
            });

            // Changing the lot's oda_id is expected to write one oda_transfer row from oda1 to
            // oda2.
            app.Kaydet("lot", new Kayit { ["oda_id"] = oda2 }, p.Lot.Id);
            var transferler = app.Listele("oda_transfer", new Kosul { ["lot_id"] = p.Lot.Id });
            app.Dogrula(transferler.Count == 1 && transferler[0].Tam("kaynak_oda_id") == oda1
                        && transferler[0].Tam("hedef_oda_id") == oda2,
                "Oda değişikliği transfer olarak kaydedilmeli.");
            // Writes straight through app.Db rather than app.Kaydet to move the transfer to two
            // days ago at 08:00. The lot then counts as in oda1 until that time and in oda2 after
            // it, which puts the 9.9 reading outside the lot's oda2 period.
            app.Db.Guncelle("oda_transfer", new Kayit { ["tarih_saat"] = GunOnce(2, "08:00:00") }, transferler[0].Id);

            // This 1.5 reading lies inside the lot's oda2 period and is kept in o2Olcum for the
            // edit checks later.
            var o2Olcum = app.Kaydet("olcum", new Kayit
            {
                ["oda_id"] = oda2, ["tarih_saat"] = GunOnce(1, "12:00:00"), ["sicaklik_c"] = 1.5m, ["nem_yuzde"] = 91,
            });

            var lot = app.Bul("lot", p.Lot.Id);
            // Expected readings are 1.0, 4.2 and 1.5: three in total, one out of range. The
            // maximum is 4.2 and the minimum is 1.0.
            var kanit = Kd.KanitVerisiHesapla(app, lot, null, null);
            app.Dogrula(kanit.Donemler.Count == 2 && kanit.Donemler[0].OdaId == oda1 && kanit.Donemler[1].OdaId == oda2,
                "Rapor iki oda dönemi içermeli.");
            app.Dogrula(kanit.Sayi == 3 && kanit.Disari == 1,
                "Partinin bulunduğu oda ve dönemdeki 3 ölçüm (1 aralık dışı) alınmalı; bulunan " + kanit.Sayi + "/" + kanit.Disari);
            app.Dogrula(kanit.Sic != null && Math.Abs(kanit.Sic.Max - 4.2m) < 0.001m && Math.Abs(kanit.Sic.Min - 1.0m) < 0.001m,
                "En yüksek 4,2 / en düşük 1,0 °C olmalı.");

            // After saving the report, its code with dashes removed and in lower case must still
            // verify as "gecerli", and the code must also be written onto the lot.
            Kd.KanitKaydet(app, kanit);
            app.Dogrula(Kd.KanitDogrula(app, kanit.Kod.Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant()).Durum == "gecerli",
                "Yeni üretilen raporun kodu geçerli olmalı.");
            app.Dogrula(app.Bul("lot", lot.Id).Metin("kanit_rapor_kodu") == kanit.Kod, "Kod partiye yazılmalı.");

            // Changing a stored reading's temperature must fail, while the note-only change on the
            // next call is accepted.
            app.Dogrula(Engellendi(() => app.Kaydet("olcum", new Kayit { ["sicaklik_c"] = 1.0m }, o2Olcum)),
                "Ölçüm değeri sonradan değiştirilememeli.");
            app.Kaydet("olcum", new Kayit { ["not"] = "Kapı açık kalmış, kapatıldı." }, o2Olcum);

            // A new oda2 reading inside the reported period should make verification return
            // "degismis"; a code that was never stored returns "yok".
            app.Kaydet("olcum", new Kayit
            {
                ["oda_id"] = oda2, ["tarih_saat"] = GunOnce(1, "18:00:00"), ["sicaklik_c"] = 1.1m,
            });
            app.Dogrula(Kd.KanitDogrula(app, kanit.Kod).Durum == "degismis",
                "Rapordan sonra döneme ölçüm eklenince doğrulama uyuşmazlık göstermeli.");
            app.Dogrula(Kd.KanitDogrula(app, "ABCD-EFGH-1234").Durum == "yok", "Kayıtlı olmayan kod bulunmamalı.");
        });

        d.Test("Kasa bedeli cariye yazılır, düzenlenince güncellenir, silinince kalkar", app =>
        {
            var musteri = app.Kaydet("musteri", new Kayit { ["unvan"] = "Kasa Test", ["aktif"] = 1 },
                null, null, KaydetSecenek.SessizSecenek);
            // Crates: 100 handed out, 5 returned damaged, and 10 lost at 120 each. That gives a
            // debt of 10 × 120 = 1200 and 100 − 5 − 10 = 85 crates still with the customer.
            app.Kaydet("ambalaj_hareket", new Kayit { ["musteri_id"] = musteri, ["yon"] = "bos_verildi", ["adet"] = 100 });
            app.Kaydet("ambalaj_hareket", new Kayit { ["musteri_id"] = musteri, ["yon"] = "hasarli_iade", ["adet"] = 5 });
            var kayip = app.Kaydet("ambalaj_hareket", new Kayit
            {
                ["musteri_id"] = musteri, ["yon"] = "kayip_bedel", ["adet"] = 10, ["birim_bedel"] = 120,
            });
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, musteri) - 1200) < 0.01m && Kd.AmbalajBakiye(app, musteri, null) == 85,
                "Kayıp bedeli 1.200 TL borç, emanetçide 85 kasa kalmalı.");

            // Finds the current-account row linked to the lost-crate movement; editing its amount
            // by hand must fail.
            var cari = app.Db.Satir("SELECT * FROM cari_hareket WHERE ambalaj_hareket_id = ?", kayip);
            app.Dogrula(Engellendi(() => app.Kaydet("cari_hareket", new Kayit { ["tutar"] = 10 }, cari.Id)),
                "Kasa hareketinden gelen bedel elle değiştirilememeli.");

            // Correcting the count to 12 should re-post the debt as 12 × 120 = 1440.
            app.Kaydet("ambalaj_hareket", new Kayit { ["adet"] = 12 }, kayip);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, musteri) - 1440) < 0.01m, "Adet düzeltilince cari borç 1.440 TL olmalı.");

            // Deleting the movement should remove its charge, bringing the balance back to zero.
            app.Sil("ambalaj_hareket", kayip);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, musteri)) < 0.01m, "Kasa hareketi silinince bedel cariden kalkmalı.");

            // A "devir" of 200, unlike the "devir_borc" used in the limit test, should move the
            // balance to −200, on the credit side.
            app.Kaydet("cari_hareket", new Kayit
            {
                ["musteri_id"] = musteri, ["tur"] = "devir", ["tutar"] = 200,
            }, null, null, KaydetSecenek.SessizSecenek);
            app.Dogrula(Math.Abs(Kd.MusteriBakiye(app, musteri) + 200) < 0.01m, "Devir (alacak) bakiyeyi alacak yönüne yazmalı.");
        });

        d.Test("Aralık dışı ölçüm işaretlenir", app =>
        {
            var oda = app.Kaydet("oda", new Kayit
            {
                ["kod"] = "T-99", ["ad"] = "Test odası", ["kapasite_ton"] = 10,
                ["hedef_sicaklik_min"] = 0, ["hedef_sicaklik_max"] = 2,
            });
            // The room's range is 0–2, so 1.2 should be stored with aralik_disi 0 and 5.4 with
            // aralik_disi 1.
            var uygun = app.Kaydet("olcum", new Kayit { ["oda_id"] = oda, ["sicaklik_c"] = 1.2m });
            var disari = app.Kaydet("olcum", new Kayit { ["oda_id"] = oda, ["sicaklik_c"] = 5.4m });
            app.Dogrula(app.Bul("olcum", uygun).Tam("aralik_disi") == 0, "Uygun ölçüm işaretlenmemeli.");
            app.Dogrula(app.Bul("olcum", disari).Tam("aralik_disi") == 1, "Hedef dışı ölçüm işaretlenmeli.");
        });
    }
}
