/*
 * Keeps lots in step with the receipts that create them and the exit slips that draw on them.
 * Receipt, lot and exit methods each compare the record being saved with its saved version (eski)
 * before the write, and related lots and pallets are reworked after it. LotYenile is the shared
 * step: it rebuilds a lot's out, remaining and status fields from completed exits and moves
 * pallets off the map. Most writes go straight through app.Db rather than app.Kaydet, and receipt
 * and exit rules both depend on CikisiVar and OnayliTahakkukVar to decide when a lot is frozen.
 */
using CY.Veri;

namespace FenriFen;

/// <summary>Receipts, lots and exits.</summary>
public static partial class Kd
{
    /// <summary>
    /// Planned and completed slips both count; only cancelled slips are ignored, so a merely
    /// planned exit already freezes the lot.
    /// </summary>
    static bool CikisiVar(Uygulama app, long lotId) => app.Db.DegerTam(
        "SELECT COUNT(*) FROM `cikis_fisi_kalem` k JOIN `cikis_fisi` f ON f.`id` = k.`cikis_fisi_id` WHERE k.`lot_id` = ? AND f.`durum` <> 'iptal'", lotId) > 0;

    /// <summary>
    /// Only accruals in status onaylandi count; accrual lines on other accruals do not block
    /// anything.
    /// </summary>
    static bool OnayliTahakkukVar(Uygulama app, long lotId) => app.Db.DegerTam(
        "SELECT COUNT(*) FROM `tahakkuk_kalem` k JOIN `tahakkuk` t ON t.`id` = k.`tahakkuk_id` WHERE k.`lot_id` = ? AND t.`durum` = 'onaylandi'", lotId) > 0;

    /// <summary>Deletes a lot's pallets and room transfers (no hooks).</summary>
    static void LotEkleriniSil(Uygulama app, long lotId)
    {
        // Pallets and transfers are removed before the lot row in LotuSil, so no child row
        // outlives its lot.
        app.Db.Sorgu("DELETE FROM `palet` WHERE `lot_id` = ?", lotId);
        app.Db.Sorgu("DELETE FROM `oda_transfer` WHERE `lot_id` = ?", lotId);
    }

    /// <summary>Deletes a lot with its pallets and room transfers (no hooks).</summary>
    static void LotuSil(Uygulama app, long lotId)
    {
        LotEkleriniSil(app, lotId);
        app.Db.Sorgu("DELETE FROM `lot` WHERE `id` = ?", lotId);
    }

    /// <summary>
    /// Recomputes a lot's exits, remainder and status from its completed exits (one slip may be left
    /// out). A lot whose crates have all left is closed and holds no stock: cikan_kg = giris_kg, and
    /// its pallets leave the map; an open lot never counts more out than in, so no figure goes below zero.
    /// The lot's pallets carry its customer (a receipt may change it); those outside its room leave the map.
    /// </summary>
    static void LotYenile(Uygulama app, long lotId, long haricFisId = 0)
    {
        // Returns quietly when the lot no longer exists, so callers may pass ids of deleted lots.
        var lot = app.Db.Satir("SELECT `giris_kasa`, `giris_kg`, `musteri_id`, `oda_id` FROM `lot` WHERE `id` = ?", lotId);
        if (lot == null) return;
        // haricFisId lets CikisSilOnce compute totals as if the slip being deleted were already
        // gone.
        var cikislar = TamamlananCikislar(app, lotId, haricFisId);
        var cKasa = cikislar.Sum(c => c.Tam("kasa_adedi"));
        var cKg = cikislar.Sum(c => c.Ondalik("kg"));
        var gKasa = lot.Tam("giris_kasa");
        var gKg = lot.Ondalik("giris_kg");
        // Needs at least one crate out, so a lot with no exits stays open even if giris_kasa is 0.
        // Example: 10 crates and 500 kg in, 4 crates and 210 kg out gives kalan 6 crates, 290 kg,
        // kismi_cikis; 10 crates out closes it with cikan_kg 500 whatever the exits weighed.
        var kapandi = cKasa > 0 && cKasa >= gKasa;
        app.Db.Guncelle("lot", new Kayit
        {
            ["cikan_kasa"] = cKasa, ["cikan_kg"] = kapandi ? gKg : Math.Min(cKg, gKg),
            ["kalan_kasa"] = kapandi ? 0 : gKasa - cKasa, ["kalan_kg"] = kapandi ? 0m : Math.Max(0, gKg - cKg),
            ["durum"] = kapandi ? "kapandi" : cKasa > 0 ? "kismi_cikis" : "depoda",
        }, lotId);
        // Runs on every recompute, so a customer changed on the receipt reaches pallets in any
        // status.
        app.Db.Sorgu("UPDATE `palet` SET `musteri_id` = ? WHERE `lot_id` = ?", lot["musteri_id"], lotId);
        // Runs before the closing step, so pallets left in a former room become kaldirildi rather
        // than cikti.
        app.Db.Sorgu("UPDATE `palet` SET `durum` = 'kaldirildi' WHERE `lot_id` = ? AND `durum` = 'yerinde' AND `oda_id` <> ?", lotId, lot["oda_id"]);
        if (kapandi) app.Db.Sorgu("UPDATE `palet` SET `durum` = 'cikti' WHERE `lot_id` = ? AND `durum` = 'yerinde'", lotId);
    }

    // ---------------------------------------------------------------- receipts

    public static void GirisOnce(Kayit f, Kayit? eski, Uygulama app)
    {
        // An empty timestamp is filled with the current time before any check reads it.
        if (Cevir.Bos(f["tarih_saat"])) f["tarih_saat"] = Tr.Simdi();
        if (f.Tam("musteri_id") == 0) throw new Hata("Giriş fişinde emanetçi seçilmeli.");
        // Checked only on completed receipts with both weighings above zero; a missing weighing
        // skips it.
        if (f.Metin("durum") == "tamamlandi" && f.Ondalik("dolu_tarti_kg") > 0 && f.Ondalik("bos_tarti_kg") > 0
            && f.Ondalik("dolu_tarti_kg") < f.Ondalik("bos_tarti_kg"))
            throw new Hata("Dolu tartım boş tartımdan küçük olamaz.");
        // A new receipt has no lots yet, so the freeze rules below cannot apply.
        if (eski == null) return;
        var lotlar = app.Listele("lot", new Kosul { ["giris_fisi_id"] = eski.Id });
        var cikisli = lotlar.Any(l => CikisiVar(app, l.Id));
        var tahakkuklu = lotlar.Any(l => OnayliTahakkukVar(app, l.Id));
        // Customer, cancel and day rules apply only once some lot has a live exit or an approved
        // accrual.
        if (!cikisli && !tahakkuklu) return;
        if (Degisti(f, eski, "musteri_id"))
            throw new Hata("Çıkışı ya da onaylı tahakkuku olan partinin emanetçisi değiştirilemez.");
        if (f.Metin("durum") == "iptal" && eski.Metin("durum") != "iptal")
            throw new Hata(cikisli ? "Çıkışı olan fiş iptal edilemez." : "Onaylı tahakkuku olan partinin giriş fişi iptal edilemez.");
        // Compared by day, so changing just the time of day stays allowed.
        if (Gun(f.Metin("tarih_saat")) != Gun(eski.Metin("tarih_saat")))
            throw new Hata("Çıkışı ya da onaylı tahakkuku olan fişin tarihi değiştirilemez.");
    }

    /// <summary>
    /// One lot per line of a completed receipt (net kg = gross − crates × tare); an edited line
    /// updates its own lot. Lots whose line is gone, or of a receipt no longer completed, are removed.
    /// </summary>
    public static void GirisLotlari(Uygulama app, Kayit f)
    {
        var fis = app.Bul("giris_fisi", f.Id)!;
        var tamam = fis.Metin("durum") == "tamamlandi";
        var lotlar = app.Listele("lot", new Kosul { ["giris_fisi_id"] = fis.Id });
        // Totals cover every line, completed or not, and are written at the end in either case.
        long toplamKasa = 0;
        var toplamNet = 0m;
        foreach (var s in app.Kalemler("giris_fisi", fis.Id))
        {
            var kasa = s.Tam("kasa_adedi");
            // Tare comes from the line, else from the product, else 0.
            var dara = Cevir.Bos(s["kasa_dara_kg"]) ? app.Bul("urun", s.Tam("urun_id"))?.Ondalik("kasa_dara_kg") ?? 0 : s.Ondalik("kasa_dara_kg");
            // Example: 520 kg gross, 40 crates, 0.5 kg tare gives 500.000 kg net.
            var net = Yuvarla(s.Ondalik("brut_kg") - kasa * dara, 3);
            toplamKasa += kasa;
            toplamNet += net;
            // When the receipt is not completed no line claims a lot, so every existing lot falls
            // through to the removal loop.
            if (!tamam) continue;
            if (s.Tam("urun_id") == 0 || s.Tam("oda_id") == 0) throw new Hata("Fiş kaleminde ürün ve oda seçilmeli.");
            if (kasa <= 0 || net <= 0) throw new Hata("Fiş kaleminde kasa adedi ve net ağırlık sıfırdan büyük olmalı.");
            var degerler = new Kayit
            {
                ["musteri_id"] = fis.Tam("musteri_id"), ["urun_id"] = s.Tam("urun_id"), ["kalite"] = s["kalite"],
                ["kunye_no"] = fis["hks_kunye_no"], ["giris_tarihi"] = Gun(fis.Metin("tarih_saat")),
                ["giris_kasa"] = kasa, ["giris_kg"] = net, ["ort_kasa_kg"] = Yuvarla(net / kasa, 3),
            };
            // A tariff chosen on the lot stays unless the line names one.
            if (!Cevir.Bos(s["tarife_id"])) degerler["tarife_id"] = s.Tam("tarife_id");
            // Lots are matched by receipt line id, so an edited line updates its own lot instead
            // of making a new one.
            var lot = lotlar.FirstOrDefault(l => l.Tam("giris_fisi_kalem_id") == s.Id);
            if (lot == null)
            {
                degerler["giris_fisi_id"] = fis.Id;
                degerler["giris_fisi_kalem_id"] = s.Id;
                degerler["oda_id"] = s.Tam("oda_id");
                // A new lot takes its room from the line.
                app.Kaydet("lot", degerler, null, null, KaydetSecenek.SessizSecenek);
                continue;
            }
            // Taking the lot out of lotlar marks it as kept; whatever remains after the loop has
            // lost its line.
            lotlar.Remove(lot);
            // A line cannot drop below the crates already out of its lot.
            if (kasa < lot.Tam("cikan_kasa"))
                throw new Hata(lot.Metin("no") + ": kasa adedi çıkmış kasadan (" + lot.Tam("cikan_kasa") + ") az olamaz.");
            // A lot moved to another room keeps its room.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `oda_transfer` WHERE `lot_id` = ?", lot.Id) == 0)
                degerler["oda_id"] = s.Tam("oda_id");
            // The lot is updated first so LotYenile works from the new entry figures.
            app.Db.Guncelle("lot", degerler, lot.Id);
            LotYenile(app, lot.Id);
        }
        foreach (var lot in lotlar)
        {
            // Stops with an error on the first leftover lot that has a live exit or approved
            // accrual.
            if (CikisiVar(app, lot.Id) || OnayliTahakkukVar(app, lot.Id))
                throw new Hata(lot.Metin("no") + " partisinin çıkışı ya da onaylı tahakkuku var; fiş kalemi kaldırılamaz.");
            LotuSil(app, lot.Id);
        }
        // Written last, after every line has been checked.
        app.Db.Guncelle("giris_fisi", new Kayit { ["toplam_kasa"] = toplamKasa, ["toplam_net_kg"] = toplamNet }, fis.Id);
    }

    /// <summary>
    /// Refuses deletion if any lot of the receipt is frozen, otherwise removes every lot with its
    /// pallets and transfers.
    /// </summary>
    public static void GirisSilOnce(Kayit f, Uygulama app)
    {
        var lotlar = app.Listele("lot", new Kosul { ["giris_fisi_id"] = f.Id });
        if (lotlar.Any(l => CikisiVar(app, l.Id) || OnayliTahakkukVar(app, l.Id)))
            throw new Hata("Çıkışı ya da onaylı tahakkuku olan partinin giriş fişi silinemez.");
        foreach (var l in lotlar) LotuSil(app, l.Id);
    }

    // ---------------------------------------------------------------- lots

    static readonly string[] LotSistemAlanlari = ["cikan_kasa", "cikan_kg", "kalan_kasa", "kalan_kg", "durum", "son_tahakkuk_bitis", "kanit_rapor_kodu"];
    /// <summary>
    /// Fields that follow from the receipt line; a receipt-born lot may not change them here.
    /// </summary>
    static readonly string[] LotFisAlanlari = ["giris_fisi_id", "giris_fisi_kalem_id", "musteri_id", "urun_id", "giris_tarihi", "giris_kasa", "giris_kg", "ort_kasa_kg"];

    public static void LotOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (eski == null)
        {
            if (k.Tam("musteri_id") == 0 || k.Tam("urun_id") == 0 || k.Tam("oda_id") == 0)
                throw new Hata("Partide emanetçi, ürün ve oda seçilmeli.");
            if (k.Tam("giris_kasa") <= 0) throw new Hata("Giriş kasa adedi sıfırdan büyük olmalı.");
            if (Cevir.Bos(k["giris_tarihi"])) k["giris_tarihi"] = Tr.Bugun();
            // Example: 500 kg over 40 crates gives 12.5.
            if (Cevir.Bos(k["ort_kasa_kg"])) k["ort_kasa_kg"] = Yuvarla(k.Ondalik("giris_kg") / k.Tam("giris_kasa"), 3);
            // Every system field is cleared first, then seeded: nothing out yet and the remainder
            // equals the entry.
            foreach (var a in LotSistemAlanlari) k[a] = null;
            k["cikan_kasa"] = 0L;
            k["cikan_kg"] = 0m;
            k["kalan_kasa"] = k.Tam("giris_kasa");
            k["kalan_kg"] = k.Ondalik("giris_kg");
            k["durum"] = "depoda";
            return;
        }
        // System fields are written only through LotYenile and Db updates, never by a user edit.
        if (LotSistemAlanlari.Any(a => Degisti(k, eski, a)))
            throw new Hata("Partinin çıkan, kalan, durum, tahakkuk ve kanıt alanları elle değiştirilemez.");
        // The lock applies only to lots that came from a receipt; hand-made lots may edit these
        // fields.
        if (!Cevir.Bos(eski["giris_fisi_id"]) && LotFisAlanlari.Any(a => Degisti(k, eski, a)))
            throw new Hata("Giriş fişinden doğan partinin miktarı fiş kaleminden değiştirilir.");
        if (k.Tam("giris_kasa") < eski.Tam("cikan_kasa")) throw new Hata("Giriş kasa adedi çıkmış kasadan az olamaz.");
        // A closed lot cannot move, and the target room must exist.
        if (Degisti(k, eski, "oda_id"))
        {
            if (eski.Metin("durum") == "kapandi") throw new Hata("Kapanmış partinin odası değiştirilemez.");
            if (app.Bul("oda", k.Tam("oda_id")) == null) throw new Hata("Oda bulunamadı.");
        }
    }

    /// <summary>Recomputes the lot's balance; a room change is recorded as a transfer and takes the lot off the old room's map.</summary>
    public static void LotSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Recompute comes first; with a new oda_id it marks pallets in the old room as kaldirildi.
        LotYenile(app, k.Id);
        if (eski == null || !Degisti(k, eski, "oda_id")) return;
        // GirisLotlari looks for such a transfer row and then keeps the lot's room when its line
        // is edited.
        app.Kaydet("oda_transfer", new Kayit
        {
            ["lot_id"] = k.Id, ["kaynak_oda_id"] = eski.Tam("oda_id"), ["hedef_oda_id"] = k.Tam("oda_id"), ["tarih_saat"] = Tr.Simdi(),
        }, null, null, KaydetSecenek.SessizSecenek);
    }

    public static void LotSilOnce(Kayit k, Uygulama app)
    {
        // Receipt-born lots are removed only through their receipt.
        if (!Cevir.Bos(k["giris_fisi_id"])) throw new Hata("Giriş fişinden doğan parti fişinden kaldırılır ya da fiş iptal edilir.");
        // Any exit line counts here, even on a cancelled slip, which is stricter than CikisiVar.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `cikis_fisi_kalem` WHERE `lot_id` = ?", k.Id) > 0
            || app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk_kalem` WHERE `lot_id` = ?", k.Id) > 0)
            throw new Hata("Çıkışı ya da tahakkuku olan parti silinemez.");
        LotEkleriniSil(app, k.Id);
    }

    // ---------------------------------------------------------------- exits

    /// <summary>Crates and kg per lot on a set of exit lines.</summary>
    static Dictionary<long, (long Kasa, decimal Kg)> LotBasina(IEnumerable<Kayit> satirlar)
    {
        // Lines are summed per lot_id; lines without a lot land under key 0. Example: two lines on
        // lot 7 with 3 crates/36 kg and 2 crates/24 kg give (5, 60).
        var d = new Dictionary<long, (long Kasa, decimal Kg)>();
        foreach (var s in satirlar)
        {
            var o = d.GetValueOrDefault(s.Tam("lot_id"));
            d[s.Tam("lot_id")] = (o.Kasa + s.Tam("kasa_adedi"), o.Kg + s.Ondalik("kg"));
        }
        return d;
    }

    /// <summary>No exit may fall inside a period whose rent is accrued, except for season pricing.</summary>
    static void DonemKilidi(Uygulama app, IEnumerable<long> lotIdleri, string tarihSaat)
    {
        // Day strings are compared ordinally: an exit after the accrued end day passes, the end
        // day itself and earlier are blocked.
        var gun = Gun(tarihSaat);
        foreach (var id in lotIdleri)
        {
            var lot = app.Bul("lot", id);
            var son = Gun(lot?.Metin("son_tahakkuk_bitis"));
            // Missing lots and lots never accrued are skipped.
            if (lot == null || son.Length == 0 || string.CompareOrdinal(gun, son) > 0) continue;
            if (LotTarifesi(app, lot, gun, gun)?.Metin("birim") == "kasa_sezon") continue;
            throw new Hata(lot.Metin("no") + ": " + Tr.TarihBicim(son) + " tarihine kadar kirası tahakkuk edilmiş döneme çıkış yazılamaz.");
        }
    }

    public static void CikisOnce(Kayit f, Kayit? eski, Uygulama app, IEnumerable<Kayit>? kalemler)
    {
        // Lines passed in by the caller win; otherwise the saved lines are checked.
        var kayitli = eski != null ? app.Kalemler("cikis_fisi", eski.Id) : [];
        var satirlar = (kalemler ?? kayitli).ToList();
        var lotBul = Onbellek(app, "lot");
        if (Cevir.Bos(f["tarih_saat"])) f["tarih_saat"] = Tr.Simdi();
        var durum = f.Metin("durum");
        var eskiDurum = eski?.Metin("durum") ?? "";
        // A cancelled slip stays cancelled, and a completed one cannot go back to planned.
        if (eskiDurum == "iptal" && durum != "iptal") throw new Hata("İptal edilmiş çıkış fişi yeniden açılamaz.");
        if (eskiDurum == "tamamlandi" && durum == "planlandi") throw new Hata("Tamamlanmış çıkış planlanana döndürülemez.");

        foreach (var s in satirlar)
            if (lotBul(s.Tam("lot_id")) is { } l)
            {
                // Missing average and kg are filled from the lot. Example: 5 crates at 12.5 kg
                // gives 62.5 kg.
                if (Cevir.Bos(s["ort_kasa_kg"])) s["ort_kasa_kg"] = l.Ondalik("ort_kasa_kg");
                if (Cevir.Bos(s["kg"])) s["kg"] = Yuvarla(s.Tam("kasa_adedi") * s.Ondalik("ort_kasa_kg"), 1);
            }
        var yeni = LotBasina(satirlar);
        var onceki = LotBasina(kayitli);
        // True for a new slip, a customer change, a different day, or any lot whose crate and kg
        // totals differ.
        var degisti = eski == null || Degisti(f, eski, "musteri_id") || Gun(f.Metin("tarih_saat")) != Gun(eski.Metin("tarih_saat"))
                      || yeni.Count != onceki.Count || yeni.Any(x => !onceki.TryGetValue(x.Key, out var o) || o != x.Value);
        var tamamlaniyor = durum == "tamamlandi" && eskiDurum != "tamamlandi";

        // The new lines are checked at the new date; a completed slip being cancelled or changed
        // is also checked on its old lines at the old date.
        if (durum == "tamamlandi" && (tamamlaniyor || degisti)) DonemKilidi(app, yeni.Keys, f.Metin("tarih_saat"));
        if (eskiDurum == "tamamlandi" && (durum == "iptal" || degisti)) DonemKilidi(app, onceki.Keys, eski!.Metin("tarih_saat"));

        // Cancelled slips skip line, stock and credit checks.
        if (durum is "planlandi" or "tamamlandi")
        {
            if (satirlar.Count == 0) throw new Hata("Çıkış fişinde en az bir kalem olmalı.");
            foreach (var s in satirlar)
            {
                var lot = lotBul(s.Tam("lot_id")) ?? throw new Hata("Çıkış kaleminde parti seçilmeli.");
                if (lot.Tam("musteri_id") != f.Tam("musteri_id")) throw new Hata(lot.Metin("no") + " partisi bu emanetçiye ait değil.");
                if (s.Tam("kasa_adedi") <= 0) throw new Hata("Çıkış kasa adedi sıfırdan büyük olmalı.");
            }
            // Crates reserved by other planned exits are not free; a completed slip's own crates are already deducted.
            if (durum == "planlandi" || tamamlaniyor || degisti)
                foreach (var (lotId, istenen) in yeni)
                {
                    var lot = lotBul(lotId)!;
                    // Excluding this slip's id keeps its own planned lines from reserving against
                    // itself.
                    var ayrilan = app.Db.DegerTam("SELECT COALESCE(SUM(k.`kasa_adedi`),0) FROM `cikis_fisi_kalem` k JOIN `cikis_fisi` f "
                        + "ON f.`id` = k.`cikis_fisi_id` WHERE k.`lot_id` = ? AND f.`durum` = 'planlandi' AND f.`id` <> ?", lotId, eski?.Id ?? 0);
                    var mevcut = lot.Tam("kalan_kasa") - ayrilan
                                 + (eskiDurum == "tamamlandi" ? onceki.GetValueOrDefault(lotId).Kasa : 0);
                    if (istenen.Kasa > mevcut)
                        throw new Hata(lot.Metin("no") + ": en fazla " + Math.Max(0, mevcut) + " kasa çıkabilir ("
                                       + ayrilan + " kasa planlanan çıkışlara ayrıldı).");
                }
            // Credit limit (0 = none): a planned exit is flagged; only a manager completes one over the limit.
            if (durum == "planlandi" || tamamlaniyor)
            {
                // A limit of 0 disables the check; only a balance strictly above the limit counts
                // as over it.
                var limit = app.Db.DegerOndalik("SELECT COALESCE(`kredi_limiti`,0) FROM `musteri` WHERE `id` = ?", f.Tam("musteri_id"));
                var asim = limit > 0 && MusteriBakiye(app, f.Tam("musteri_id")) > limit;
                // Planned: only flagged. Completing: flag cleared when under the limit, otherwise
                // only the yonetici role may finish, and the approving user is stored.
                if (durum == "planlandi") f["borc_kontrol"] = asim ? "limit_asimi" : null;
                else if (!asim) f["borc_kontrol"] = null;
                else if (!app.Kimlik.RolIzinli("yonetici")) throw new Hata("Borç limiti aşıldı; çıkış yalnız yönetici onayıyla tamamlanabilir.");
                else
                {
                    f["borc_kontrol"] = "onaylandi";
                    f["onaylayan"] = app.Kimlik.Kullanici!.Id;
                }
            }
        }
        // Totals come from the checked lines and are set in every status, cancelled included.
        f["toplam_kasa"] = yeni.Values.Sum(x => x.Kasa);
        f["toplam_kg"] = yeni.Values.Sum(x => x.Kg);
    }

    /// <summary>
    /// After an exit is saved: on completion the crates are taken off the map in picking order; the
    /// customer's lots are recomputed and a closed lot's remaining pallets leave the map.
    /// </summary>
    public static void CikisLotlari(Uygulama app, Kayit f, Kayit? eski)
    {
        var fis = app.Bul("cikis_fisi", f.Id)!;
        // Only the step into completed trims pallets, so re-saving a completed slip does not take
        // crates twice.
        if (fis.Metin("durum") == "tamamlandi" && eski?.Metin("durum") != "tamamlandi")
            foreach (var s in ToplamaListesi(app, fis).Satirlar)
            {
                // Example: 12 crates on the pallet, 5 taken leaves 7; taking all 12 marks it
                // cikti.
                var kalan = s.Palet.Tam("kasa_adedi") - s.Al;
                app.Db.Guncelle("palet", kalan > 0 ? new Kayit { ["kasa_adedi"] = kalan } : new Kayit { ["durum"] = "cikti" }, s.Palet.Id);
            }
        // Every lot of the new and old customer is recomputed, which covers a customer change; 0
        // stands for no old slip.
        foreach (var lotId in app.Db.KolonTam("SELECT `id` FROM `lot` WHERE `musteri_id` IN (?, ?)", fis.Tam("musteri_id"), eski?.Tam("musteri_id") ?? 0))
            LotYenile(app, lotId);
    }

    /// <summary>Deleting an exit gives its crates back to the lots (its pallets are not put back on the map).</summary>
    public static void CikisSilOnce(Kayit f, Uygulama app)
    {
        var lotlar = app.Kalemler("cikis_fisi", f.Id).Select(s => s.Tam("lot_id")).Where(x => x > 0).Distinct().ToList();
        // Only a completed slip drew crates, so only then is the accrual period checked.
        if (f.Metin("durum") == "tamamlandi") DonemKilidi(app, lotlar, f.Metin("tarih_saat"));
        // The slip is still stored, so it is excluded from the totals.
        foreach (var lotId in lotlar) LotYenile(app, lotId, f.Id);
    }
}
