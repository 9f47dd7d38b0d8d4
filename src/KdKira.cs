using CY.Veri;

namespace FenriFen;

/// <summary>Stock-days, rent and accruals.</summary>
public static partial class Kd
{
    /// <summary>Completed exit lines of a lot (slip time, crates, kg), oldest first; a slip may be left out.</summary>
    static List<Kayit> TamamlananCikislar(Uygulama app, long lotId, long haricFisId = 0) => app.Db.Satirlar(
        "SELECT f.`tarih_saat` AS tarih_saat, k.`kasa_adedi` AS kasa_adedi, k.`kg` AS kg FROM `cikis_fisi_kalem` k "
        + "JOIN `cikis_fisi` f ON f.`id` = k.`cikis_fisi_id` WHERE k.`lot_id` = ? AND f.`durum` = 'tamamlandi' AND f.`id` <> ? "
        + "ORDER BY f.`tarih_saat`, f.`id`", [lotId, haricFisId]);

    /// <summary>
    /// Sum of daily balances over [bas, bit], both days included. The entry day counts in full; a
    /// completed exit lowers the balance from its own day on; planned exits do not count. Once every
    /// crate has left the balance is 0. With a tariff that has a minimum period, each quantity that
    /// left inside [bas, bit] before the minimum adds its missing days as the shortfall.
    /// </summary>
    public static StokGunSonucu StokGunHesapla(Uygulama app, Kayit lot, string bas, string bit, Kayit? tarife = null)
    {
        string giris = Gun(lot.Metin("giris_tarihi")), basGun = Gun(bas), bitGun = Gun(bit);
        if (giris.Length == 0 || basGun.Length == 0 || bitGun.Length == 0) return new(0, 0, 0, 0, 0);
        var cikislar = TamamlananCikislar(app, lot.Id)
            .Select(c => (Gun: Gun(c.Metin("tarih_saat")), Kasa: c.Tam("kasa_adedi"), Kg: c.Ondalik("kg"))).ToList();
        decimal kgGun = 0, kasaGun = 0, asgariKg = 0, asgariKasa = 0;
        var gun = 0;
        for (DateTime t = Tarih(EnBuyuk(basGun, giris)), son = Tarih(bitGun); t <= son; t = t.AddDays(1))
        {
            var g = GunMetni(t);
            var cikan = cikislar.Where(c => string.CompareOrdinal(c.Gun, g) <= 0).ToList();
            var kasa = lot.Tam("giris_kasa") - cikan.Sum(c => c.Kasa);
            if (kasa <= 0) break;
            kasaGun += kasa;
            kgGun += Math.Max(0, lot.Ondalik("giris_kg") - cikan.Sum(c => c.Kg));
            gun++;
        }
        var asgari = tarife?.Tam("asgari_gun") ?? 0;
        if (tarife != null && tarife.Metin("birim") != "kasa_sezon" && asgari > 0)
            foreach (var c in cikislar)
            {
                if (string.CompareOrdinal(c.Gun, basGun) < 0 || string.CompareOrdinal(c.Gun, bitGun) > 0) continue;
                var eksik = asgari - Tr.GunFarki(giris, c.Gun);
                if (eksik <= 0) continue;
                asgariKg += c.Kg * eksik;
                asgariKasa += c.Kasa * eksik;
            }
        return new(kgGun, kasaGun, gun, asgariKg, asgariKasa);
    }

    /// <summary>The lot's own tariff, else the active one valid in the period: the product's before the general one.</summary>
    static Kayit? LotTarifesi(Uygulama app, Kayit lot, string bas, string bit) =>
        lot.Tam("tarife_id") > 0 ? app.Bul("tarife", lot.Tam("tarife_id")) : app.Db.Satir(
            "SELECT * FROM `tarife` WHERE `aktif` = 1 AND (`urun_id` = ? OR `urun_id` IS NULL) "
            + "AND (COALESCE(`gecerlilik_bas`,'') = '' OR `gecerlilik_bas` <= ?) AND (COALESCE(`gecerlilik_bit`,'') = '' OR `gecerlilik_bit` >= ?) "
            + "ORDER BY `urun_id` IS NULL, `gecerlilik_bas` DESC, `id` DESC LIMIT 1", lot.Tam("urun_id"), Gun(bit), Gun(bas));

    /// <summary>Rent of a lot over [bas, bit] before VAT; the minimum-period shortfall is kept apart.</summary>
    public static Kira LotKira(Uygulama app, Kayit lot, string bas, string bit)
    {
        var tarife = LotTarifesi(app, lot, bas, bit);
        var sg = StokGunHesapla(app, lot, bas, bit, tarife);
        if (tarife == null) return new Kira { Gun = sg.Gun };
        var (miktar, asgari) = tarife.Metin("birim") switch
        {
            "ton_gun" => (sg.KgGun / 1000m, sg.AsgariKgGun / 1000m),
            "kasa_ay" => (sg.KasaGun / 30m, sg.AsgariKasaGun / 30m),
            // Charged once, at the lot's first accrual.
            "kasa_sezon" => (Cevir.Bos(lot["son_tahakkuk_bitis"]) && string.CompareOrdinal(Gun(lot.Metin("giris_tarihi")), Gun(bit)) <= 0
                ? lot.Tam("giris_kasa") : 0m, 0m),
            var b => throw new Hata("Tarife birimi tanınmıyor: " + b),
        };
        miktar = Yuvarla(miktar, 3);
        asgari = Yuvarla(asgari, 3);
        var fiyat = tarife.Ondalik("birim_fiyat");
        return new Kira
        {
            Tarife = tarife, Gun = sg.Gun, Miktar = miktar, AsgariMiktar = asgari, BirimFiyat = fiyat,
            Tutar = Yuvarla(miktar * fiyat) + Yuvarla(asgari * fiyat),
            Birim = app.Goster("tarife", "birim", tarife["birim"]),
            KdvOrani = Cevir.Bos(tarife["kdv_orani"]) ? app.SektorAyarOndalik("kdv_orani", 20) : tarife.Ondalik("kdv_orani"),
        };
    }

    /// <summary>Accrual lines for a lot: the rent, and the minimum-period shortfall as its own line.</summary>
    public static List<Kayit> LotKiraKalemleri(Uygulama app, Kayit lot, string bas, string bit, Kira? kira = null)
    {
        kira ??= LotKira(app, lot, bas, bit);
        var satirlar = new List<Kayit>();
        if (kira.Tarife == null || kira.Tutar <= 0) return satirlar;
        var basGun = EnBuyuk(Gun(bas), Gun(lot.Metin("giris_tarihi")));
        Kayit Satir(string aciklama, decimal miktar) => new()
        {
            ["lot_id"] = lot.Id, ["aciklama"] = aciklama, ["bas_tarih"] = basGun, ["bit_tarih"] = Gun(bit),
            ["miktar"] = miktar, ["birim"] = kira.Birim, ["birim_fiyat"] = kira.BirimFiyat,
            ["tutar"] = Yuvarla(miktar * kira.BirimFiyat),
        };
        if (kira.Miktar > 0)
            satirlar.Add(Satir(lot.Metin("no") + " kira (" + Tr.TarihBicim(basGun) + " – " + Tr.TarihBicim(Gun(bit)) + ")", kira.Miktar));
        if (kira.AsgariMiktar > 0)
            satirlar.Add(Satir(lot.Metin("no") + " asgari süre farkı (" + kira.Tarife.Tam("asgari_gun") + " gün)", kira.AsgariMiktar));
        return satirlar;
    }

    /// <summary>Rent not yet accrued, from the charge start to today (a closed lot: to its last exit); null when nothing is open.</summary>
    public static Kira? LotBirikmis(Uygulama app, Kayit lot)
    {
        var bas = Cevir.Bos(lot["son_tahakkuk_bitis"]) ? Gun(lot.Metin("giris_tarihi"))
            : Tr.TarihEkle(lot["son_tahakkuk_bitis"], 1, "day");
        var bit = Tr.Bugun();
        if (lot.Metin("durum") == "kapandi" && LotSonCikis(app, lot.Id) is { } cikis) bit = Gun(cikis);
        if (bas.Length == 0 || string.CompareOrdinal(bas, bit) > 0) return null;
        return LotKira(app, lot, bas, bit);
    }

    /// <summary>Estimated unaccrued rent of all the customer's lots.</summary>
    public static decimal BirikmisKira(Uygulama app, long musteriId, bool kdvDahil)
    {
        var toplam = 0m;
        foreach (var lot in app.Listele("lot", new Kosul { ["musteri_id"] = musteriId }))
            if (LotBirikmis(app, lot) is { } k)
                toplam += k.Tutar + (kdvDahil ? Yuvarla(k.Tutar * k.KdvOrani / 100m) : 0);
        return Yuvarla(toplam);
    }

    /// <summary>Days in store: the entry day counts; a closed lot counts up to its last exit day, not including it.</summary>
    public static long? LotDepodaGun(Uygulama app, Kayit lot)
    {
        var giris = Gun(lot.Metin("giris_tarihi"));
        if (giris.Length == 0) return null;
        if (lot.Metin("durum") != "kapandi") return Tr.GunFarki(giris, Tr.Bugun()) + 1;
        return LotSonCikis(app, lot.Id) is { } cikis ? Tr.GunFarki(giris, cikis) : null;
    }

    /// <summary>Time of the lot's latest completed exit; null when it has none.</summary>
    public static string? LotSonCikis(Uygulama app, long lotId)
    {
        var son = TamamlananCikislar(app, lotId).LastOrDefault()?.Metin("tarih_saat");
        return string.IsNullOrEmpty(son) ? null : son;
    }

    // ---------------------------------------------------------------- accruals

    static readonly string[] KalemAlanlari = ["lot_id", "bas_tarih", "bit_tarih", "miktar", "birim_fiyat"];

    public static void TahakkukOnce(Kayit t, Kayit? eski, Uygulama app, IEnumerable<Kayit>? kalemler)
    {
        var satirlar = (kalemler ?? (eski != null ? app.Kalemler("tahakkuk", eski.Id) : [])).ToList();
        var durum = t.Metin("durum");
        var eskiDurum = eski?.Metin("durum") ?? "";
        if (eskiDurum == "iptal" && durum != "iptal") throw new Hata("İptal edilmiş tahakkuk yeniden açılamaz.");
        if (eskiDurum == "onaylandi")
        {
            if (durum == "taslak") throw new Hata("Onaylı tahakkuk taslağa döndürülemez; önce iptal edin.");
            var kayitli = app.Kalemler("tahakkuk", eski!.Id);
            var ayni = satirlar.Count == kayitli.Count && satirlar.All(s =>
                kayitli.FirstOrDefault(k => k.Id == s.Id) is { } k && !KalemAlanlari.Any(a => Degisti(s, k, a)));
            if (!ayni || new[] { "musteri_id", "donem_bas", "donem_bit", "kdv_orani" }.Any(a => Degisti(t, eski, a)))
                throw new Hata("Onaylı tahakkukun kalemleri ve tutarı değiştirilemez; önce iptal edin.");
        }
        if (Cevir.Bos(t["duzenleme_tarihi"])) t["duzenleme_tarihi"] = Tr.Bugun();
        var matrah = 0m;
        foreach (var s in satirlar)
        {
            s["tutar"] = Yuvarla(s.Ondalik("miktar") * s.Ondalik("birim_fiyat"));
            matrah += s.Ondalik("tutar");
        }
        var kdv = Yuvarla(matrah * t.Ondalik("kdv_orani") / 100m);
        t["matrah"] = matrah;
        t["kdv_tutar"] = kdv;
        t["toplam"] = matrah + kdv;

        if (durum != "onaylandi" || eskiDurum == "onaylandi") return;
        if (satirlar.Count == 0) throw new Hata("Kalemi olmayan tahakkuk onaylanamaz.");
        foreach (var s in satirlar.Where(s => s.Tam("lot_id") > 0))
        {
            var lot = app.Bul("lot", s.Tam("lot_id")) ?? throw new Hata("Tahakkuk kalemindeki parti bulunamadı.");
            if (lot.Tam("musteri_id") != t.Tam("musteri_id"))
                throw new Hata(lot.Metin("no") + " partisi bu emanetçiye ait değil.");
            var son = Gun(lot.Metin("son_tahakkuk_bitis"));
            if (son.Length > 0 && string.CompareOrdinal(Gun(s.Metin("bas_tarih")), son) <= 0)
                throw new Hata(lot.Metin("no") + " partisinin " + Tr.TarihBicim(son) + " tarihine kadar kirası zaten tahakkuk edildi.");
        }
    }

    /// <summary>An approved accrual owes its total on the ledger and moves its lots' last accrued day; otherwise neither.</summary>
    public static void TahakkukCari(Uygulama app, Kayit t)
    {
        var r = app.Bul("tahakkuk", t.Id)!;
        var satirlar = app.Kalemler("tahakkuk", r.Id);
        var onayli = r.Metin("durum") == "onaylandi" && r.Ondalik("toplam") > 0;
        var cari = app.Db.Satir("SELECT `id` FROM `cari_hareket` WHERE `tahakkuk_id` = ?", r.Id);
        if (!onayli && cari != null) app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `tahakkuk_id` = ?", r.Id);
        if (onayli && cari == null)
            app.Kaydet("cari_hareket", new Kayit
            {
                ["musteri_id"] = r.Tam("musteri_id"), ["tarih"] = r.Metin("duzenleme_tarihi"), ["tur"] = "tahakkuk_borc",
                ["tutar"] = r.Ondalik("toplam"), ["tahakkuk_id"] = r.Id,
                ["aciklama"] = "Kira tahakkuku " + r.Metin("no") + " (" + Tr.TarihBicim(r["donem_bas"]) + " – " + Tr.TarihBicim(r["donem_bit"]) + ")",
            }, null, null, KaydetSecenek.SessizSecenek);
        foreach (var lotId in satirlar.Select(s => s.Tam("lot_id")).Where(x => x > 0).Distinct())
        {
            var son = app.Db.Satir("SELECT MAX(k.`bit_tarih`) AS son FROM `tahakkuk_kalem` k JOIN `tahakkuk` t ON t.`id` = k.`tahakkuk_id` "
                                   + "WHERE k.`lot_id` = ? AND t.`durum` = 'onaylandi'", lotId)?.Metin("son");
            app.Db.Guncelle("lot", new Kayit { ["son_tahakkuk_bitis"] = string.IsNullOrEmpty(son) ? null : Gun(son) }, lotId);
        }
    }

    public static void TahakkukSilOnce(Kayit t, Uygulama app)
    {
        if (t.Metin("durum") == "onaylandi") throw new Hata("Onaylı tahakkuk silinemez; önce iptal edin.");
    }
}
