/*
 * Behaviour tests registered with the Davranis runner. Each test drives the application through
 * app.Kaydet, app.Sil and listing calls and checks results with app.Dogrula. Helpers at the top
 * build a uniquely named customer, a room, a completed one-line receipt with its lot, completed
 * exits, draft accruals, pallets and a tariff. Tests read virtual fields such as bakiye, kalan_kg
 * or doluluk from fresh lookups after each step. Some tests sign in as another role's user and
 * then restore the original session, and one test switches tariffs off inside try/finally.
 * Refusals are asserted through Engellendi, which turns a thrown Hata into true.
 */
using System.Globalization;
using CY.Veri;

namespace FenriFen;

/// <summary>Tests for what KdTestler does not reach: the demo, virtual fields, delete hooks, pages' figures.</summary>
public static class KdEkTestleri
{
    /// <summary>
    /// Six hex characters of a new GUID keep customer names distinct between calls. The record is
    /// saved with the silent option.
    /// </summary>
    internal static long Musteri(Uygulama app) => app.Kaydet("musteri", new Kayit
    {
        ["unvan"] = "Ek test emanetçi " + Guid.NewGuid().ToString("N")[..6], ["aktif"] = 1,
    }, null, null, KaydetSecenek.SessizSecenek);

    /// <summary>
    /// Capacity is given in tons, default 20. The occupancy test checks doluluk against it.
    /// </summary>
    static long Oda(Uygulama app, string kod, decimal kapasite = 20) => app.Kaydet("oda", new Kayit
    {
        ["kod"] = kod, ["ad"] = "Ek test odası " + kod, ["kapasite_ton"] = kapasite,
        ["hedef_sicaklik_min"] = 0, ["hedef_sicaklik_max"] = 2,
    });

    /// <summary>A completed one-line receipt (tare 0, so net kg = <paramref name="kg"/>) and its lot.</summary>
    internal static Kayit Parti(Uygulama app, long musteri, long oda, string tarih, long kasa, decimal kg, long? tarife = null, long? urun = null)
    {
        // The receipt is saved already completed with one line. With a tare of 0, net kg equals
        // brut_kg. A null urun falls back to the lowest-id product, and tarife may stay null.
        var fis = app.Kaydet("giris_fisi", new Kayit
        {
            ["musteri_id"] = musteri, ["tarih_saat"] = tarih, ["durum"] = "tamamlandi",
        }, null, new[]
        {
            new Kayit { ["urun_id"] = urun ?? app.Db.DegerTam("SELECT `id` FROM `urun` ORDER BY `id` LIMIT 1"),
                ["kasa_adedi"] = kasa, ["brut_kg"] = kg, ["kasa_dara_kg"] = 0, ["oda_id"] = oda, ["tarife_id"] = tarife },
        });
        // Kaydet returns the receipt id, so the lot is found through giris_fisi_id. [0] requires
        // that the completed receipt produced a lot.
        return app.Listele("lot", new Kosul { ["giris_fisi_id"] = fis })[0];
    }

    /// <summary>
    /// Completed one-line exit for the lot; returns the exit's id.
    /// </summary>
    static long Cikis(Uygulama app, Kayit lot, long kasa, decimal kg, string tarih) => app.Kaydet("cikis_fisi", new Kayit
    {
        ["musteri_id"] = lot["musteri_id"], ["tarih_saat"] = tarih, ["durum"] = "tamamlandi",
    }, null, new[] { new Kayit { ["lot_id"] = lot.Id, ["kasa_adedi"] = kasa, ["kg"] = kg } });

    /// <summary>A ton-day tariff of 10 with no minimum, reached only through the lot's own tarife_id.</summary>
    static long Tarife(Uygulama app) => app.Kaydet("tarife", new Kayit
    {
        ["ad"] = "Ek test ton-gün", ["birim"] = "ton_gun", ["birim_fiyat"] = 10, ["asgari_gun"] = 0,
        ["gecerlilik_bas"] = "2000-01-01", ["gecerlilik_bit"] = "2000-01-02", ["aktif"] = 1,
    });

    /// <summary>
    /// Draft accrual at 20 % VAT with the given lines. Tests approve it with a later save that sets
    /// durum.
    /// </summary>
    static long Taslak(Uygulama app, long musteri, string bas, string bit, List<Kayit> kalemler) => app.Kaydet("tahakkuk", new Kayit
    {
        ["musteri_id"] = musteri, ["donem_bas"] = bas, ["donem_bit"] = bit, ["kdv_orani"] = 20, ["durum"] = "taslak",
    }, null, kalemler);

    /// <summary>
    /// Unsaved pallet record for app.Kaydet, placed by row letter, column and level, with a crate
    /// count.
    /// </summary>
    static Kayit Yer(long lot, string satir, long sutun, long kat, long kasa) => new()
    {
        ["lot_id"] = lot, ["satir"] = satir, ["sutun"] = sutun, ["kat"] = kat, ["kasa_adedi"] = kasa,
    };

    /// <summary>
    /// The lowest-id user with the given role, used to sign in as that role.
    /// </summary>
    static Kayit Kullanici(Uygulama app, string rol) =>
        app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `rol` = ? ORDER BY `id` LIMIT 1", rol)!;

    /// <summary>
    /// True only when the action throws Hata. A normal return gives false, and other exceptions
    /// propagate.
    /// </summary>
    static bool Engellendi(Action fn)
    {
        try { fn(); return false; }
        catch (Hata) { return true; }
    }

    /// <summary>
    /// The given number of days before Saat.Bugun, at 08:00.
    /// </summary>
    static string GunOnce(int gun) =>
        Saat.Bugun.AddDays(-gun).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 08:00:00";

    public static void Kaydet(Davranis d)
    {
        d.Test("Demo: partiler haritada, onaylı tahakkuk cariye işli, kanıt raporu geçerli", app =>
        {
            var paletler = app.Listele("palet", new Kosul { ["durum"] = "yerinde" });
            // Every pallet still in place must point to a lot that exists, is in the same room and
            // is not closed. An empty list fails too.
            app.Dogrula(paletler.Count > 0 && paletler.All(p => app.Bul("lot", p.Tam("lot_id")) is { } l
                    && l.Tam("oda_id") == p.Tam("oda_id") && l.Metin("durum") != "kapandi"),
                "Demo partileri kendi odalarının haritasında olmalı.");

            // The demo accrues last month for one customer and approves it.
            var ay = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The month end is the 1st of the current month minus one day. The lowest-id approved
            // accrual ending on that day is checked.
            var t = app.Listele("tahakkuk", new Kosul { ["durum"] = "onaylandi", ["donem_bit"] = ay }, "id ASC", 1).FirstOrDefault();
            app.Dogrula(t != null && t.Ondalik("toplam") > 0, "Demoda geçen ay için onaylı tahakkuk olmalı.");
            // The approved accrual's ledger row must carry its total as a debit for the same
            // customer.
            var cari = app.Db.Satir("SELECT * FROM `cari_hareket` WHERE `tahakkuk_id` = ?", t!.Id);
            app.Dogrula(cari != null && cari.Ondalik("borc") == t.Ondalik("toplam") && cari.Tam("musteri_id") == t.Tam("musteri_id"),
                "Onaylı demo tahakkuku emanetçiye borç olarak işlenmeli.");
            // Each lot on the accrual must have its last accrual end set to the period end.
            app.Dogrula(app.Kalemler("tahakkuk", t.Id).All(k => app.Bul("lot", k.Tam("lot_id"))?.Metin("son_tahakkuk_bitis") == ay),
                "Tahakkuk edilen demo partilerinin son tahakkuk tarihi dönem sonu olmalı.");

            var rapor = app.Listele("kanit_rapor", new Kosul(), "id ASC", 1).FirstOrDefault();
            // The first stored report must verify, and its code must equal the one stored on its
            // lot.
            app.Dogrula(rapor != null && Kd.KanitDogrula(app, rapor.Metin("kod")).Durum == "gecerli"
                        && app.Bul("lot", rapor.Tam("lot_id"))?.Metin("kanit_rapor_kodu") == rapor.Metin("kod"),
                "Demo kanıt raporu kayıtlı ve geçerli olmalı.");
            // Too short, or a character outside A-Z/0-9: invalid before any lookup.
            app.Dogrula(Kd.KanitDogrula(app, "3FA9-0C1B").Durum == "gecersiz" && Kd.KanitDogrula(app, "3FA9-0C1B-77D!").Durum == "gecersiz",
                "12 harf/rakam olmayan kod geçersiz sayılmalı.");
        });

        d.Test("Emanetçi sanal alanları: bakiye yalnız parayı görene, kalan kg, kasa bakiyesi", app =>
        {
            var m = Musteri(app);
            // 100 crates and 2000 kg in, then 30 crates and 600 kg out.
            var lot = Parti(app, m, Oda(app, "T-EK1"), "2026-05-04 08:00:00", 100, 2000);
            Cikis(app, lot, 30, 600, "2026-05-10 10:00:00");
            // An opening debit of 300 with no credits gives a balance of 300.
            app.Kaydet("cari_hareket", new Kayit
            {
                ["musteri_id"] = m, ["tur"] = "devir_borc", ["tutar"] = 300, ["tarih"] = "2026-05-01",
            }, null, null, KaydetSecenek.SessizSecenek);
            app.Kaydet("ambalaj_hareket", new Kayit { ["musteri_id"] = m, ["yon"] = "bos_verildi", ["adet"] = 40, ["tarih"] = "2026-05-01" });
            app.Kaydet("ambalaj_hareket", new Kayit { ["musteri_id"] = m, ["yon"] = "bos_iade", ["adet"] = 15, ["tarih"] = "2026-05-10" });

            var k = app.Bul("musteri", m)!;
            // 2000 − 600 kg left; 40 crates given, 15 back.
            app.Dogrula(k.Ondalik("bakiye") == 300 && k.Ondalik("kalan_kg") == 1400 && k.Tam("ambalaj_bakiye") == 25,
                "Bakiye 300, kalan 1.400 kg, kasa 25 olmalı; bulunan " + k["bakiye"] + " / " + k["kalan_kg"] + " / " + k["ambalaj_bakiye"]);

            // The list is read as the first kantar user, and the original user is signed back in
            // before the assertion. For that role bakiye must be null while kalan_kg stays
            // visible.
            var yonetici = app.Kimlik.Kullanici;
            app.Kimlik.OturumAc(Kullanici(app, "kantar"));
            var gizli = app.Listele("musteri", new Kosul { ["id"] = m })[0];
            app.Kimlik.OturumAc(yonetici);
            app.Dogrula(gizli["bakiye"] == null && gizli.Ondalik("kalan_kg") == 1400,
                "Kantar kullanıcısı bakiyeyi görmemeli, stoku görmeli.");
        });

        d.Test("Oda doluluğu ve depoda gün: çıkışlar düşer, kapanan parti stok tutmaz", app =>
        {
            // A 10 t room with a lot of 100 crates and 4000 kg on two 50-crate pallets.
            var oda = Oda(app, "T-EK2", 10);
            var m = Musteri(app);
            var lot = Parti(app, m, oda, "2026-05-04 08:00:00", 100, 4000);
            app.Kaydet("palet", Yer(lot.Id, "A", 1, 1, 50));
            app.Kaydet("palet", Yer(lot.Id, "A", 1, 2, 50));
            string Durum()
            {
                var o = app.Listele("oda", new Kosul { ["id"] = oda })[0];
                return o.Ondalik("dolu_kg").ToString("0.##", CultureInfo.InvariantCulture) + "/"
                       + o.Ondalik("doluluk").ToString("0.##", CultureInfo.InvariantCulture) + "/" + o.Tam("dolu_goz");
            }
            // 4 t in a 10 t room is 40 %, on two cells.
            app.Dogrula(Durum() == "4000/40/2", "Giriş sonrası 4000 kg / %40 / 2 göz olmalı, bulunan " + Durum());
            // Picking empties the upper pallet and takes 10 crates from the lower one.
            Cikis(app, lot, 60, 2400, "2026-05-14 10:00:00");
            // 4000 − 2400 = 1600 kg, which is 16 % of 10 000 kg, with only the lower pallet still
            // occupying a cell.
            app.Dogrula(Durum() == "1600/16/1", "Kısmi çıkış sonrası 1600 kg / %16 / 1 göz olmalı, bulunan " + Durum());
            // The last 40 crates leave with 50 kg shrink; the closed lot must hold nothing.
            Cikis(app, lot, 40, 1550, "2026-05-20 10:00:00");
            // Room and customer stock must both be zero once the lot closes.
            app.Dogrula(Durum() == "0/0/0" && app.Bul("musteri", m)!.Ondalik("kalan_kg") == 0,
                "Kapanan parti odada ve emanetçide stok bırakmamalı, bulunan " + Durum());
            // May 4 to the last exit on May 20, the exit day not counted.
            app.Dogrula(app.Bul("lot", lot.Id)!.Tam("depoda_gun") == 16,
                "Kapanan partinin depoda günü 16 olmalı, bulunan " + app.Bul("lot", lot.Id)!["depoda_gun"]);
            // An exit heavier than the kg left, with 10 crates staying, is refused or capped: never negative stock.
            var agir = Parti(app, m, oda, "2026-05-04 08:00:00", 100, 2000);
            Engellendi(() => Cikis(app, agir, 90, 2100, "2026-05-10 10:00:00"));
            // Checks that the room and customer figures stay non-negative after the heavy exit.
            app.Dogrula(!Durum().StartsWith('-') && app.Bul("musteri", m)!.Ondalik("kalan_kg") >= 0,
                "Kalandan ağır çıkış oda ve emanetçi stokunu eksiye düşürmemeli, bulunan " + Durum());
        });

        d.Test("Fiş düzeltmesi paletlere ulaşır: emanetçi değişir, eski odadaki ve kapanan partinin paleti haritadan düşer", app =>
        {
            var m2 = Musteri(app);
            var oda2 = Oda(app, "T-EK8");
            var lot = Parti(app, Musteri(app), Oda(app, "T-EK7"), "2026-05-04 08:00:00", 100, 2000);
            var fis = lot.Tam("giris_fisi_id");
            var eski = app.Kaydet("palet", Yer(lot.Id, "A", 1, 1, 40));
            // Changing the receipt's customer must carry over to the pallet's musteri_id.
            app.Kaydet("giris_fisi", new Kayit { ["musteri_id"] = m2 }, fis);
            app.Dogrula(app.Bul("palet", eski)!.Tam("musteri_id") == m2, "Emanetçi düzeltilince parti paleti yeni emanetçinin olmalı.");
            var satir = app.Kalemler("giris_fisi", fis)[0];
            satir["oda_id"] = oda2;
            // An empty header with the edited line list resaves the receipt line with its new
            // room.
            app.Kaydet("giris_fisi", new Kayit(), fis, new[] { satir });
            app.Dogrula(app.Bul("palet", eski)!.Metin("durum") != "yerinde", "Oda düzeltilince eski odadaki palet haritadan düşmeli.");
            // 30 crates leave from the first pallet; the receipt is then cut to those 30 and the lot closes.
            var p1 = app.Kaydet("palet", Yer(lot.Id, "A", 1, 1, 50));
            var p2 = app.Kaydet("palet", Yer(lot.Id, "A", 2, 1, 40));
            Cikis(app, app.Bul("lot", lot.Id)!, 30, 600, "2026-05-10 10:00:00");
            satir = app.Kalemler("giris_fisi", fis)[0];
            satir["kasa_adedi"] = 30;
            satir["brut_kg"] = 600;
            app.Kaydet("giris_fisi", new Kayit(), fis, new[] { satir });
            app.Dogrula(app.Bul("lot", lot.Id)!.Metin("durum") == "kapandi" && app.Listele("palet", new Kosul { ["id"] = new[] { p1, p2 }, ["durum"] = "yerinde" }).Count == 0,
                "Fişten kapanan partinin paletleri haritada kalmamalı.");
        });

        d.Test("Silme: hareketli fiş ve fiş partisi silinmez, hareketsiz fiş ve el partisi paletiyle silinir", app =>
        {
            var m = Musteri(app);
            var oda = Oda(app, "T-EK3");
            var bos = Parti(app, m, oda, "2026-06-01 08:00:00", 20, 400);
            var palet = app.Kaydet("palet", Yer(bos.Id, "A", 1, 1, 20));
            // The receipt has no exits, so deleting it must also remove its lot and pallet.
            app.Sil("giris_fisi", bos.Tam("giris_fisi_id"));
            app.Dogrula(app.Bul("lot", bos.Id) == null && app.Bul("palet", palet) == null,
                "Hareketsiz fiş silinince partisi ve paleti de silinmeli.");

            var dolu = Parti(app, m, oda, "2026-06-01 08:00:00", 20, 400);
            Cikis(app, dolu, 5, 100, "2026-06-05 10:00:00");
            // Once the lot has an exit, both the receipt and the receipt's lot must refuse
            // deletion.
            app.Dogrula(Engellendi(() => app.Sil("giris_fisi", dolu.Tam("giris_fisi_id"))) && app.Bul("lot", dolu.Id) != null,
                "Çıkışı olan partinin giriş fişi silinmemeli.");
            app.Dogrula(Engellendi(() => app.Sil("lot", dolu.Id)), "Fişten doğan parti tek başına silinmemeli.");

            // A lot saved directly, without a receipt, must be deletable along with its pallet.
            var el = app.Kaydet("lot", new Kayit
            {
                ["musteri_id"] = m, ["urun_id"] = dolu["urun_id"], ["oda_id"] = oda, ["giris_tarihi"] = "2026-06-01",
                ["giris_kasa"] = 10, ["giris_kg"] = 200,
            });
            var elPalet = app.Kaydet("palet", Yer(el, "A", 2, 1, 10));
            app.Sil("lot", el);
            app.Dogrula(app.Bul("lot", el) == null && app.Bul("palet", elPalet) == null,
                "Hareketsiz el partisi paletiyle birlikte silinmeli.");
        });

        d.Test("Silme: onaylı tahakkuk ve ondan gelen cari satır silinmez, iptal edilen silinir; ölçümü yalnız yönetici siler", app =>
        {
            var m = Musteri(app);
            // The lot uses the test tariff of 10 per ton-day, and the June lines come from
            // Kd.LotKiraKalemleri.
            var lot = Parti(app, m, Oda(app, "T-EK4"), "2026-06-01 08:00:00", 100, 2000, Tarife(app));
            var t = Taslak(app, m, "2026-06-01", "2026-06-30", Kd.LotKiraKalemleri(app, lot, "2026-06-01", "2026-06-30"));
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, t);
            app.Dogrula(Engellendi(() => app.Sil("tahakkuk", t)), "Onaylı tahakkuk silinmemeli.");
            // Approval wrote a ledger row linked by tahakkuk_id, which CariSilOnce refuses to
            // delete.
            var cari = app.Db.Satir("SELECT * FROM `cari_hareket` WHERE `tahakkuk_id` = ?", t)!;
            app.Dogrula(Engellendi(() => app.Sil("cari_hareket", cari.Id)), "Tahakkuktan gelen cari satır silinmemeli.");

            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, t);
            // After cancelling, the accrual can be deleted. With the hand-entered collection also
            // deleted, the balance of 0 shows that the accrual's ledger row is gone as well.
            app.Sil("tahakkuk", t);
            var tahsilat = app.Kaydet("cari_hareket", new Kayit
            {
                ["musteri_id"] = m, ["tur"] = "tahsilat", ["tutar"] = 100, ["tarih"] = "2026-07-01", ["odeme_sekli"] = "nakit",
            }, null, null, KaydetSecenek.SessizSecenek);
            app.Sil("cari_hareket", tahsilat);
            app.Dogrula(app.Bul("tahakkuk", t) == null && app.Kalemler("tahakkuk", t).Count == 0 && Kd.MusteriBakiye(app, m) == 0,
                "İptal edilen tahakkuk ve elle girilen tahsilat silinebilmeli; bakiye 0 kalmalı.");

            var olcum = app.Kaydet("olcum", new Kayit
            {
                ["oda_id"] = lot["oda_id"], ["tarih_saat"] = "2026-06-10 08:30:00", ["sicaklik_c"] = 1.0m,
            });
            var yonetici = app.Kimlik.Kullanici;
            app.Kimlik.OturumAc(Kullanici(app, "depo"));
            // A depo user's delete of the reading must throw and leave the reading in place. Back
            // as the original user, the delete succeeds.
            var engel = Engellendi(() => app.Sil("olcum", olcum));
            app.Kimlik.OturumAc(yonetici);
            app.Dogrula(engel && app.Bul("olcum", olcum) != null, "Depo kullanıcısı ölçüm silememeli.");
            app.Sil("olcum", olcum);
            app.Dogrula(app.Bul("olcum", olcum) == null, "Yönetici ölçümü silebilmeli.");
        });

        d.Test("Tesis takibi: sonraki tarih yapılma + periyottan, bakım yenilenince yeniden hesaplanır", app =>
        {
            var id = app.Kaydet("tesis_takip", new Kayit
            {
                ["konu"] = "sogutma_bakimi", ["yapilma_tarihi"] = "2026-03-10", ["periyot_gun"] = 180,
            });
            // The due date is the service date plus periyot_gun, here 180 days.
            app.Dogrula(app.Bul("tesis_takip", id)!.Metin("sonraki_tarih") == "2026-09-06",
                "10.03.2026 + 180 gün = 06.09.2026 olmalı, bulunan " + app.Bul("tesis_takip", id)!["sonraki_tarih"]);
            // The update carries the stored due date along; it must not survive a new service date.
            app.Kaydet("tesis_takip", new Kayit { ["yapilma_tarihi"] = "2026-09-01" }, id);
            // The saved record only carries the new service date, so the stored due date must be
            // recomputed from it: 180 days later again.
            app.Dogrula(app.Bul("tesis_takip", id)!.Metin("sonraki_tarih") == "2027-02-28",
                "Bakım yenilenince 01.09.2026 + 180 gün = 28.02.2027 olmalı, bulunan " + app.Bul("tesis_takip", id)!["sonraki_tarih"]);
        });

        d.Test("Oda uyum uyarıları: uygun ürün sessiz, elma yanında kiraz uyarılır, çıkan parti sayılmaz", app =>
        {
            var oda = Oda(app, "T-EK5");
            // Helpers: the warnings for the room as currently stored, and the lowest-id product
            // with a given name, which must exist in the data.
            List<string> Uyarilar() => Kd.OdaUyumUyarilari(app, app.Bul("oda", oda)!);
            long Urun(string ad) => app.Listele("urun", new Kosul { ["ad"] = ad }, "id ASC", 1)[0].Id;
            app.Dogrula(Uyarilar().Count == 0, "Boş odada uyarı olmamalı.");
            var m = Musteri(app);
            // Apple (−1…1 °C) and cherry (−0.5…0.5 °C) both fit the room's 0…2 °C; only ethylene clashes.
            Parti(app, m, oda, GunOnce(3), 50, 1000, null, Urun("Elma"));
            app.Dogrula(Uyarilar().Count == 0, "Odaya uygun elma partisi uyarı vermemeli: " + string.Join(" | ", Uyarilar()));
            var kiraz = Parti(app, m, oda, GunOnce(3), 50, 250, null, Urun("Kiraz"));
            app.Dogrula(Uyarilar().Count > 0, "Etilen üreten elmayla aynı odadaki kiraz için uyarı olmalı.");
            // Taking out all 50 crates and 250 kg closes the cherry lot, so it must stop counting
            // for the room.
            Cikis(app, kiraz, 50, 250, GunOnce(1));
            app.Dogrula(Uyarilar().Count == 0, "Çıkıp kapanan kiraz partisi uyarı vermemeli: " + string.Join(" | ", Uyarilar()));
        });

        d.Test("Toplu tahakkuk ve ekstre rakamları: son tahakkuktan sonraki kira, kapanan partinin son çıkışı, tarifesiz parti", app =>
        {
            var m = Musteri(app);
            var oda = Oda(app, "T-EK6");
            var lot = Parti(app, m, oda, "2026-09-01 08:00:00", 100, 2000, Tarife(app));
            // September is accrued and approved, which moves the lot's son_tahakkuk_bitis to the
            // end of September.
            var eylul = Taslak(app, m, "2026-09-01", "2026-09-30", Kd.LotKiraKalemleri(app, lot, "2026-09-01", "2026-09-30"));
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, eylul);
            Cikis(app, lot, 50, 1000, "2026-10-11 10:00:00");
            // The last 50 crates leave with 20 kg shrink and close the lot.
            Cikis(app, lot, 50, 980, "2026-10-21 10:00:00");
            lot = app.Bul("lot", lot.Id)!;

            // As the page does: from the day after the last accrual to the period end.
            var bas = Tr.TarihEkle(lot["son_tahakkuk_bitis"], 1, "day");
            // Rent from the day after the last accrual to the end of October.
            var kira = Kd.LotKira(app, lot, bas, "2026-10-31");
            // 10 days × 2 t + 10 days × 1 t = 30 ton-days × 10; nothing after the closing exit.
            app.Dogrula(bas == "2026-10-01" && kira.Gun == 20 && kira.Tutar == 300,
                "Ekim kirası 20 gün, 300 TL olmalı; bulunan " + bas + " / " + kira.Gun + " / " + kira.Tutar);
            // LotSonCikis returns a date-time; Kd.Gun keeps only the day.
            app.Dogrula(Kd.Gun(Kd.LotSonCikis(app, lot.Id)) == "2026-10-21", "Kapanan partinin son çıkışı 21.10.2026 olmalı.");

            // The statement's unaccrued rent runs to the closing exit; a draft does not accrue it.
            app.Dogrula(Kd.LotBirikmis(app, lot)?.Tutar == 300, "Ekstre: birikmiş kira 300 TL olmalı.");
            // The kira already computed is passed in to build the October lines.
            var ekim = Taslak(app, m, bas, "2026-10-31", Kd.LotKiraKalemleri(app, lot, bas, "2026-10-31", kira));
            // Unaccrued rent must stay 300 while October is only a draft, and must drop to 0 once
            // it is approved.
            app.Dogrula(Kd.LotBirikmis(app, app.Bul("lot", lot.Id)!)?.Tutar == 300, "Taslak tahakkuk birikmiş kirayı düşürmemeli.");
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, ekim);
            app.Dogrula((Kd.LotBirikmis(app, app.Bul("lot", lot.Id)!)?.Tutar ?? 0) == 0, "Tümü tahakkuk edilen partide birikmiş kira kalmamalı.");

            // With every tariff switched off the lot has none; the page warns about it when it has days.
            var aktifler = app.Db.KolonTam("SELECT `id` FROM `tarife` WHERE `aktif` = 1");
            Kd.Kira tarifsiz;
            // Tariffs are switched back on in finally, so a failure in between still leaves them
            // active for later tests.
            try
            {
                foreach (var id in aktifler) app.Db.Guncelle("tarife", new Kayit { ["aktif"] = 0 }, id);
                // A new lot with no tarife_id and no active tariff gets no tariff: 30 days for the
                // 30-day span and an amount of 0.
                tarifsiz = Kd.LotKira(app, Parti(app, m, oda, "2026-09-01 08:00:00", 10, 200), "2026-09-01", "2026-09-30");
            }
            finally
            {
                foreach (var id in aktifler) app.Db.Guncelle("tarife", new Kayit { ["aktif"] = 1 }, id);
            }
            app.Dogrula(tarifsiz.Tarife == null && tarifsiz.Gun == 30 && tarifsiz.Tutar == 0,
                "Tarifesiz parti: tarife yok, 30 gün, tutar 0 olmalı; bulunan " + tarifsiz.Gun + " / " + tarifsiz.Tutar);
        });

        d.Test("Ekran senaryoları: demo verisinde üç senaryo, sayfaları ve kayıtları var", app =>
        {
            var s = new FenriFenSektoru().EkranSenaryolari(app).ToList();
            // Reads a named property from a scenario's parameter object by reflection; null when
            // either the object or the property is missing.
            object? P(int i, string ad) => s[i].Parametreler?.GetType().GetProperty(ad)?.GetValue(s[i].Parametreler);
            app.Dogrula(s.Select(x => x.Ad).SequenceEqual(new[] { "sayfa-yerlesim-goz", "sayfa-ekstre-emanetci", "sayfa-kanit-dogrula-kod" }),
                "Üç senaryo bekleniyordu, bulunan: " + string.Join(", ", s.Select(x => x.Ad)));
            // Each Hedef must start with "s:", and the rest must be a registered page key.
            app.Dogrula(s.All(x => x.Hedef.StartsWith("s:", StringComparison.Ordinal) && app.Davranis.Sayfalar.ContainsKey(x.Hedef[2..])),
                "Her senaryonun sayfası kayıtlı olmalı.");
            var lot = app.Bul("lot", Cevir.Tam(P(0, "lot")));
            app.Dogrula(lot != null && lot.Metin("durum") != "kapandi" && lot.Tam("oda_id") == Cevir.Tam(P(0, "oda")),
                "Yerleşim senaryosu depodaki bir partiyi kendi odasında açmalı.");
            app.Dogrula(app.Bul("musteri", Cevir.Tam(P(1, "musteri"))) != null, "Ekstre senaryosunun emanetçisi bulunmalı.");
            // degismis is accepted as well, since the code only has to belong to a stored report.
            app.Dogrula(Kd.KanitDogrula(app, Cevir.Metin(P(2, "kod"))).Durum is "gecerli" or "degismis",
                "Kanıt senaryosunun kodu kayıtlı bir rapora ait olmalı.");
        });

        d.Test("Zorunlu alanlar Kd'nin kurallarını aşmaz: saatsiz fişe şimdiki saat yazılır, sıcaklıksız nem ölçümü kaydedilir", app =>
        {
            var fis = app.Kaydet("giris_fisi", new Kayit { ["musteri_id"] = Musteri(app), ["durum"] = "iptal" });
            // A receipt saved without tarih_saat must get one whose day matches Tr.Bugun().
            app.Dogrula(Kd.Gun(app.Bul("giris_fisi", fis)!.Metin("tarih_saat")) == Tr.Bugun(), "Saatsiz fişe bugünün saati yazılmalı.");
            // Humidity only, with no temperature value.
            var olcum = app.Kaydet("olcum", new Kayit { ["oda_id"] = Oda(app, "T-EK10"), ["nem_yuzde"] = 92 });
            app.Dogrula(app.Bul("olcum", olcum) != null, "Yalnız nem girilen ölçüm kaydedilmeli.");
        });

        d.Test("Parti formu: el partisi formun alanlarıyla açılır; fiş partisi formdan yeniden kaydedilince yalnız odası değişir", app =>
        {
            // What the record form sends: the fields it edits, decimals as shown (three places).
            var alanlar = app.Sema.Tablo("lot")!.Alanlar.Where(a => !a.SaltOkunur && a.Ifade == null).ToList();
            // Copies only the editable, non-computed fields of k and rounds decimals to three
            // places, so 1.23456 becomes 1.235.
            Kayit Form(Kayit k)
            {
                var f = new Kayit();
                foreach (var a in alanlar) f[a.Ad] = a.Tip == "ondalik" && k[a.Ad] != null ? Math.Round(k.Ondalik(a.Ad), 3) : k[a.Ad];
                return f;
            }
            var m = Musteri(app);
            var oda = Oda(app, "T-EK8");
            // A receipt lot of 7 crates and 1234.567 kg, which already has three decimal places.
            var lot = Parti(app, m, oda, "2026-06-01 08:00:00", 7, 1234.567m);
            // A lot saved in the form's shape; its 10 crates must count as still in the warehouse.
            var el = app.Kaydet("lot", Form(new Kayit
            {
                ["musteri_id"] = m, ["urun_id"] = lot["urun_id"], ["oda_id"] = oda, ["giris_kasa"] = 10L, ["giris_kg"] = 200.5m,
            }));
            app.Dogrula(app.Bul("lot", el)!.Tam("kalan_kasa") == 10, "Formdan açılan el partisinin 10 kasası depoda olmalı.");
            var f = Form(lot);
            f["oda_id"] = Oda(app, "T-EK9");
            // Only oda_id differs from the stored lot, so the room must change and exactly one
            // transfer must be written.
            app.Kaydet("lot", f, lot.Id);
            app.Dogrula(app.Bul("lot", lot.Id)!.Tam("oda_id") == f.Tam("oda_id") && app.Listele("oda_transfer", new Kosul { ["lot_id"] = lot.Id }).Count == 1,
                "Fiş partisinin odası formdan değişmeli ve bir transfer yazılmalı.");
        });
    }
}
