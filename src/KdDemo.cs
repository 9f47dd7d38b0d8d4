/*
 * Fills an application with a coherent demo data set for a cold-storage business, writing every
 * record through the `Uygulama` instance passed to `Yukle`. Settings, users, products, rooms,
 * tariffs and customers come first, and their ids are kept in lists whose positions later steps
 * depend on. Entry slips are saved next, and every later step reads lots back from the store with
 * `Listele` rather than creating them itself. Those lots drive exit slips, pallet placement,
 * planned exits, an approved accrual and a cold-chain proof. Dates are built relative to
 * `Saat.Bugun`, so the data always looks recent.
 */
using System.Globalization;
using CY.Veri;

namespace FenriFen;

/// <summary>Eğirdir Soğuk Hava Deposu — gerçekçi demo verisi.</summary>
public static class KdDemo
{
    /// <summary>
    /// Invariant culture keeps dates and numbers in a fixed `yyyy-MM-dd` style with ASCII digits on
    /// any machine; several string comparisons below depend on that layout.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns the calendar day `fark` days away from `Saat.Bugun` as `yyyy-MM-dd`; a negative
    /// `fark` gives a past day, so `Gun(-4)` is four days ago and `Gun(1)` is tomorrow.
    /// </summary>
    private static string Gun(int fark) =>
        Saat.Bugun.AddDays(fark).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Runs once per data set, and its steps must keep this order: lot queries only find data after
    /// entry slips are saved, and the planned exits exclude the customer of the lot moved earlier.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Company settings written as key/value pairs; the tax number is generated by `Demo.Vkn()`
        // rather than fixed.
        app.AyarYaz("firma_adi", "Eğirdir Soğuk Hava Deposu");
        app.AyarYaz("firma_adres", "Organize Sanayi Bölgesi 3. Cad. No:12 Eğirdir/Isparta");
        app.AyarYaz("firma_telefon", "02463124567");
        app.AyarYaz("firma_vergi_dairesi", "Eğirdir");
        app.AyarYaz("firma_vergi_no", Demo.Vkn());

        // One demo user for each of the three roles `kantar`, `ofis` and `depo`.
        app.KullaniciOlustur("Ayşe Kantar", "kantar@demo.local", "Demo1234", "kantar");
        app.KullaniciOlustur("Mehmet Ofis", "ofis@demo.local", "Demo1234", "ofis");
        app.KullaniciOlustur("Hasan Depo", "depo@demo.local", "Demo1234", "depo");

        // Ürünler
        var urunler = new List<long>();
        // The nested tuple `(fire, paletBasi)` is deconstructed in place. Positions matter later:
        // index 0 is tied to the crate-month tariff, index 3 is the product of the pre-cooling
        // entry and the moved lot, and index 4 forces its entry lines into room index 2.
        foreach (var (ad, cesit, ort, min, max, etilen, maxGun, (fire, paletBasi)) in new[]
        {
            ("Elma", "Starking", 19.5m, -1m, 1.0m, "uretici", 240, (1.2m, 56)),
            ("Elma", "Golden", 18.5m, -1m, 1.0m, "uretici", 210, (1.4m, 56)),
            ("Armut", "Deveci", 20.0m, -1m, 0.5m, "uretici", 150, (1.8m, 56)),
            ("Kiraz", "0900 Ziraat", 5.0m, -0.5m, 0.5m, "hassas", 25, (3.0m, 120)),
            ("Patates", "Agria", 25.0m, 4.0m, 6.0m, "notr", 180, (1.0m, 40)),
            ("Limon", "Enterdonat", 17.0m, 10.0m, 12.0m, "hassas", 120, (1.5m, 60))
        })
        {
            // `Kaydet` returns the new record id, so `urunler` holds ids in the same order as the
            // array above.
            urunler.Add(app.Kaydet("urun", new Kayit
            {
                ["ad"] = ad,
                ["cesit"] = cesit,
                ["birim"] = "kasa",
                ["ort_kasa_kg"] = ort,
                ["kasa_dara_kg"] = 1.8m,
                ["palet_basi_kasa"] = paletBasi,
                ["hedef_sicaklik_min"] = min,
                ["hedef_sicaklik_max"] = max,
                ["etilen_sinifi"] = etilen,
                ["onerilen_max_gun"] = maxGun,
                ["beklenen_aylik_fire"] = fire,
                ["aktif"] = 1
            }));
        }

        // Odalar
        var odalar = new List<long>();
        // Room order is also relied on: index 1 receives the moved lot, index 2 receives all
        // index-4 product lines, and index 3 is the pre-cooling room of the last entry.
        foreach (var (kod, ad, tip, kap) in new[]
        {
            ("O-01", "Elma odası 1", "kontrollu_atmosfer", 420),
            ("O-02", "Elma odası 2", "normal_soguk", 380),
            ("O-03", "Sebze odası", "normal_soguk", 300),
            ("O-04", "Ön soğutma", "on_sogutma", 80)
        })
        {
            // Only `O-03` gets a 3..7 °C target; every other room gets -1..2 °C.
            odalar.Add(app.Kaydet("oda", new Kayit
            {
                ["kod"] = kod,
                ["ad"] = ad,
                ["tip"] = tip,
                ["kapasite_ton"] = kap,
                ["durum"] = "dolduruluyor",
                ["hedef_sicaklik_min"] = kod == "O-03" ? 3 : -1,
                ["hedef_sicaklik_max"] = kod == "O-03" ? 7 : 2
            }));
        }

        // Tarifeler
        var yil = Saat.Bugun.Year.ToString(Inv);
        // The validity range covers the whole current year, built from `Saat.Bugun.Year`, e.g.
        // `yil-01-01` to `yil-12-31`.
        app.Kaydet("tarife", new Kayit
        {
            ["ad"] = "Genel ton-gün tarifesi",
            ["birim"] = "ton_gun",
            ["birim_fiyat"] = 14,
            ["asgari_gun"] = 30,
            ["gecerlilik_bas"] = yil + "-01-01",
            ["gecerlilik_bit"] = yil + "-12-31",
            ["kdv_orani"] = 20,
            ["aktif"] = 1
        });
        // This tariff has no validity dates and is bound only to the first product id.
        app.Kaydet("tarife", new Kayit
        {
            ["ad"] = "Elma kasa-ay tarifesi",
            ["birim"] = "kasa_ay",
            ["birim_fiyat"] = 0.95m,
            ["urun_id"] = urunler[0],
            ["asgari_gun"] = 30,
            ["kdv_orani"] = 20,
            ["aktif"] = 1
        });

        // Müşteriler
        var musteriler = new List<long>();
        // Provinces are assigned round-robin by `i % 3`: customers 0, 3 and 6 get the first
        // province, 1, 4 and 7 the second, and 2 and 5 the third.
        var ililceler = new[]
        {
            ("Isparta", new[] { "Eğirdir", "Gelendost", "Senirkent" }),
            ("Niğde", new[] { "Merkez", "Bor" }),
            ("Karaman", new[] { "Merkez" })
        };
        var isimler = new[]
        {
            "Yılmaz Tarım (Hasan Yılmaz)", "Gelendost Meyve Üreticileri Koop.", "Akdeniz İhracat A.Ş.",
            "Mehmet Kaya", "Ali Rıza Çelik", "Toros Sebze Tic. Ltd.", "Fatma Demir", "Eğirdir Gıda San."
        };
        // `turler` and `limitler` are parallel to `isimler` and are indexed by the same `i`, so
        // all three arrays must keep the same length (8) and order.
        var turler = new[] { "uretici", "kooperatif", "ihracatci", "uretici", "uretici", "tuccar", "uretici", "sanayici" };
        var limitler = new[] { 0, 50000, 150000, 0, 0, 80000, 0, 60000 };
        for (var i = 0; i < isimler.Length; i++)
        {
            var (il, ilceler) = ililceler[i % ililceler.Length];
            // Legal entity is decided by substring match. Index 1 contains "Koop", so it gets a
            // tax number from `Demo.Vkn()`, while a name without any of the four markers gets
            // `Demo.Tckn()`.
            var tuzel = isimler[i].Contains("Ltd") || isimler[i].Contains("A.Ş") || isimler[i].Contains("Koop") || isimler[i].Contains("San.");
            // `i % 2` gives the messaging permission to odd-indexed customers only.
            musteriler.Add(app.Kaydet("musteri", new Kayit
            {
                ["unvan"] = isimler[i],
                ["tur"] = turler[i],
                ["tckn_vkn"] = tuzel ? Demo.Vkn() : Demo.Tckn(),
                ["telefon"] = Demo.Telefon(),
                ["il"] = il,
                ["ilce"] = Demo.Sec(ilceler),
                ["kredi_limiti"] = limitler[i],
                ["kvkk_onay"] = 1,
                ["whatsapp_izin"] = i % 2,
                ["aktif"] = 1
            }, null, null, KaydetSecenek.SessizSecenek));
        }

        // Giriş fişleri — son 120 gün, 8 günde bir
        for (var i = 0; i < 14; i++)
        {
            // Spaces the 14 entries 8 days apart: i = 0 gives -120 days and i = 13 gives -(120 -
            // 104) = -16 days.
            var gunFark = -(120 - i * 8);
            // Hour and minute are zero-padded with `:00`, so a time such as 7:15 is written
            // `07:15:00`.
            var saat = $"{Demo.Sayi(7, 17):00}:{Demo.Sec(new[] { 0, 15, 30, 45 }):00}:00";
            var satirlar = new List<Kayit>();
            var toplamBrut = 0m;
            var sayi = Demo.Sayi(1, 2);
            for (var s = 0; s < sayi; s++)
            {
                // The upper bound of 4 keeps the last product (index 5) out of random entry lines.
                var urunId = urunler[(int)Demo.Sayi(0, 4)];
                var adet = Demo.Sayi(180, 900);
                // Gross weight counts the net crate weight plus the 1.8 kg tare per crate, e.g.
                // 500 × (19.0 + 1.8) = 10400.0, rounded to one decimal.
                var brut = Kd.Yuvarla(adet * (Demo.Ondalik(17m, 21m) + 1.8m), 1);
                toplamBrut += brut;
                satirlar.Add(new Kayit
                {
                    ["urun_id"] = urunId,
                    ["kalite"] = Demo.Sec(new[] { "ekstra", "birinci", "birinci", "ikinci" }),
                    ["kasa_adedi"] = adet,
                    ["brut_kg"] = brut,
                    ["kasa_dara_kg"] = 1.8m,
                    ["oda_id"] = odalar[urunId == urunler[4] ? 2 : (int)Demo.Sayi(0, 1)]
                });
            }
            // The full weighing is the empty weighing plus all line gross weights plus 80..260 kg
            // extra, rounded away from zero to a whole number, e.g. 11000 + 10400.0 + 150 = 21550.
            var bosTarti = Demo.Sayi(9000, 14000);
            app.Kaydet("giris_fisi", new Kayit
            {
                ["tarih_saat"] = Gun(gunFark) + " " + saat,
                ["musteri_id"] = Demo.Sec(musteriler),
                ["plaka"] = Demo.Plaka("32"),
                ["sofor_ad"] = Demo.AdSoyad(),
                ["sofor_tel"] = Demo.Telefon(),
                ["dolu_tarti_kg"] = (long)Math.Round(bosTarti + toplamBrut + Demo.Sayi(80, 260), MidpointRounding.AwayFromZero),
                ["bos_tarti_kg"] = bosTarti,
                ["hks_durum"] = i < 11 ? "bildirildi" : "bekliyor",
                ["hks_kunye_no"] = i < 11 ? Demo.Sayi(100_000_000, 999_999_999).ToString(Inv) : null,
                ["durum"] = "tamamlandi"
            }, null, satirlar);
        }

        // Ayıklanmış lotlar: ilk lotlardan tam ya da kısmi çıkış
        var lotlar = app.Listele("lot", new Kosul(), "giris_tarihi ASC");
        for (var i = 0; i < Math.Min(7, lotlar.Count); i++)
        {
            var lot = lotlar[i];
            // Lots at i = 0, 3 and 6 leave completely; the others lose a floored 30–60 % share,
            // e.g. 600 × 0.45 = 270 crates.
            var cikisAdet = i % 3 == 0 ? lot.Tam("kalan_kasa") : (long)Math.Floor(lot.Tam("kalan_kasa") * Demo.Ondalik(0.3m, 0.6m));
            // A lot with 0 crates left, or one so small that the floor gives 0, gets no exit slip.
            if (cikisAdet <= 0)
            {
                continue;
            }
            // A full exit takes 96–99 % of the remaining kg. A partial exit estimates the weight
            // from crate count × average crate weight × 96–99.5 %, e.g. 270 × 20 × 0.98 = 5292.0.
            var net = cikisAdet == lot.Tam("kalan_kasa")
                ? Kd.Yuvarla(lot.Ondalik("kalan_kg") * Demo.Ondalik(0.96m, 0.99m), 1)
                : Kd.Yuvarla(cikisAdet * lot.Ondalik("ort_kasa_kg") * Demo.Ondalik(0.96m, 0.995m), 1);
            // `ParseExact` throws if `giris_tarihi` is not exactly `yyyy-MM-dd`; the exit is
            // placed 25–70 days after entry, at 10:00.
            var cikisTarih = DateTime.ParseExact(lot.Metin("giris_tarihi"), "yyyy-MM-dd", Inv).AddDays(Demo.Sayi(25, 70));
            var cikisZamani = cikisTarih.AddHours(10).ToString("yyyy-MM-dd HH:mm:ss", Inv);
            // The ordinal string comparison works as a time comparison only because both sides use
            // the same fixed-width `yyyy-MM-dd HH:mm:ss` layout. An exit that would fall in the
            // future is moved back to one day before `Saat.Simdi`.
            if (string.CompareOrdinal(cikisZamani, Tr.Simdi()) > 0)
            {
                cikisZamani = Saat.Simdi.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss", Inv);
            }
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["tarih_saat"] = cikisZamani,
                ["musteri_id"] = lot.Tam("musteri_id"),
                ["teslim_alan"] = Demo.AdSoyad(),
                ["alici_unvan"] = Demo.Sec(new[] { "Akdeniz İhracat A.Ş.", "Ankara Hal Komisyon", "Mersin Meyve Tic." }),
                ["gidecegi_yer"] = Demo.Sec(new[] { "Mersin Limanı", "Ankara Hali", "İstanbul Bayrampaşa Hali" }),
                ["plaka"] = Demo.Plaka("07"),
                ["hks_durum"] = "bildirildi",
                ["hks_kunye_no"] = Demo.Sayi(100_000_000, 999_999_999).ToString(Inv),
                ["durum"] = "tamamlandi"
            }, null, new[]
            {
                new Kayit
                {
                    // Each exit slip has a single line, which takes the lot's average crate weight
                    // unchanged so the line's kg and crate count stay consistent with the lot.
                    ["lot_id"] = lot.Id,
                    ["kasa_adedi"] = cikisAdet,
                    ["ort_kasa_kg"] = lot["ort_kasa_kg"],
                    ["kg"] = net
                }
            });
        }

        // Henüz işlenmemiş son giriş (ön depoda)
        app.Kaydet("giris_fisi", new Kayit
        {
            ["tarih_saat"] = Gun(-4) + " 06:30:00",
            ["musteri_id"] = musteriler[2],
            ["plaka"] = Demo.Plaka("32"),
            ["sofor_ad"] = Demo.AdSoyad(),
            ["dolu_tarti_kg"] = 15350,
            ["bos_tarti_kg"] = 11200,
            ["hks_durum"] = "bekliyor",
            ["durum"] = "tamamlandi",
            ["aciklama"] = "Hasattan aynı gün geldi; ön soğutmaya alındı."
        }, null, new[]
        {
            new Kayit
            {
                // This line is for the product at index 3 in the pre-cooling room, with a 1.6 kg
                // tare instead of the 1.8 kg used elsewhere. The weighings differ by 4150 kg
                // against a 4100 kg gross line.
                ["urun_id"] = urunler[3], ["kalite"] = "ekstra", ["kasa_adedi"] = 600,
                ["brut_kg"] = 4100, ["kasa_dara_kg"] = 1.6m, ["oda_id"] = odalar[3]
            }
        });

        // Ön soğutmadaki son kiraz lotu başka odaya taşındı
        var tasinanLot = app.Listele("lot", new Kosul { ["urun_id"] = urunler[3], ["oda_id"] = odalar[3] }, "id DESC", 1).FirstOrDefault();
        // The newest lot (`id DESC`, limit 1) of that product in the pre-cooling room is moved to
        // room index 1. The raw UPDATE then redates only rows that already exist for that lot to
        // two days ago at 08:00, and its positional `?` values follow the order of the array.
        if (tasinanLot != null)
        {
            app.Kaydet("lot", new Kayit { ["oda_id"] = odalar[1] }, tasinanLot.Id);
            app.Db.Sorgu("UPDATE `oda_transfer` SET `tarih_saat` = ? WHERE `lot_id` = ?",
                [Gun(-2) + " 08:00:00", tasinanLot.Id]);
        }

        // Depolanmış lotlara palet konumu
        var depodakiLotlar = app.Listele("lot", new Kosul { ["durum"] = new[] { "depoda", "kismi_cikis" } }, "giris_tarihi ASC");
        for (var i = 0; i < depodakiLotlar.Count; i++)
        {
            var lot = depodakiLotlar[i];
            // A lot whose room cannot be found is skipped and gets no pallets.
            var oda = app.Bul("oda", lot.Tam("oda_id"));
            if (oda == null)
            {
                continue;
            }
            // Eldeki kasaları kat/sıra/sütuna yaz (dağınık)
            var urun = app.Bul("urun", lot.Tam("urun_id"));
            // The per-pallet count falls back to 56 when the product or its value is missing.
            // `Math.Max` keeps it at least 1, because an `adet` of 0 would never reduce `kalan`
            // and the loop would not end.
            var paletBasi = Math.Max(1L, urun?.TamVeyaNull("palet_basi_kasa") ?? 56);
            // The newest lot gets only half its crates placed through integer division (301 →
            // 150), so some stock stays without a position.
            var kalan = (i == depodakiLotlar.Count - 1) ? lot.Tam("kalan_kasa") / 2 : lot.Tam("kalan_kasa");
            while (kalan > 0)
            {
                // When `Kd.BosGozOner` finds no free slot, the loop stops and the remaining crates
                // of this lot stay unplaced.
                var poz = Kd.BosGozOner(app, oda, lot);
                if (poz == null)
                {
                    break;
                }
                // Crates fill pallets up to the per-pallet count, e.g. 130 crates at 56 per pallet
                // become pallets of 56, 56 and 18.
                var adet = Math.Min(paletBasi, kalan);
                app.Kaydet("palet", new Kayit
                {
                    ["lot_id"] = lot.Id,
                    ["satir"] = poz.Satir,
                    ["sutun"] = poz.Sutun,
                    ["kat"] = poz.Kat,
                    ["kasa_adedi"] = adet,
                    ["durum"] = "yerinde"
                }, null, null, KaydetSecenek.DenetimsizSecenek);
                kalan -= adet;
            }
        }

        // Planlanan çıkışlar için farklı müşterilere ait en fazla iki lot
        var adayLotlar = app.Listele("lot", new Kosul { ["durum"] = new[] { "depoda", "kismi_cikis" }, ["kalan_kasa >"] = 150 }, "giris_tarihi ASC");
        // Candidates are open lots with more than 150 crates. The loop takes at most two, each
        // from a different customer, and skips the customer of the moved lot; when nothing was
        // moved the comparison is against 0.
        var planLotlari = new List<Kayit>();
        foreach (var lot in adayLotlar)
        {
            if (!planLotlari.Any(p => p.Tam("musteri_id") == lot.Tam("musteri_id")) && lot.Tam("musteri_id") != (tasinanLot?.Tam("musteri_id") ?? 0L))
            {
                planLotlari.Add(lot);
            }
            if (planLotlari.Count >= 2)
            {
                break;
            }
        }

        // İkinci müşteriye düşük kredi limiti ve devreden borç: limit aşımı örneği
        if (planLotlari.Count > 1)
        {
            // The second plan lot's customer gets a 25 000 limit and a 27 500 carried-over debt,
            // so its balance is over the limit by 2 500.
            var musteriId = planLotlari[1].Tam("musteri_id");
            app.Kaydet("musteri", new Kayit { ["kredi_limiti"] = 25000 }, musteriId, null, KaydetSecenek.SessizSecenek);
            app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Gun(-100), ["musteri_id"] = musteriId, ["tur"] = "devir_borc",
                ["tutar"] = 27500, ["aciklama"] = "Geçen sezondan devreden kira borcu"
            }, null, null, KaydetSecenek.SessizSecenek);
        }

        for (var i = 0; i < planLotlari.Count; i++)
        {
            var lot = planLotlari[i];
            // With the `> 150` filter, this normally comes to 120 crates. The planned exits are
            // dated tomorrow (i = 0) and the day after (i = 1), at 09:00.
            var adet = Math.Min(120L, lot.Tam("kalan_kasa"));
            app.Kaydet("cikis_fisi", new Kayit
            {
                ["tarih_saat"] = Gun(i + 1) + " 09:00:00",
                ["musteri_id"] = lot.Tam("musteri_id"),
                ["alici_unvan"] = Demo.Sec(new[] { "Ankara Hal Komisyon", "Mersin Meyve Tic." }),
                ["gidecegi_yer"] = Demo.Sec(new[] { "Ankara Hali", "Mersin Limanı" }),
                ["hks_durum"] = "bekliyor",
                ["durum"] = "planlandi",
                ["aciklama"] = "Emanetçi telefonla bildirdi."
            }, null, new[]
            { new Kayit { ["lot_id"] = lot.Id, ["kasa_adedi"] = adet, ["ort_kasa_kg"] = lot["ort_kasa_kg"], ["kg"] = Kd.Yuvarla(adet * lot.Ondalik("ort_kasa_kg"), 1) } });
        }

        // En çok açık lotu olan müşteri için geçen ayın sonuna kadar onaylı tahakkuk
        var ornekMusteri = app.Db.DegerTam("SELECT `musteri_id` FROM `lot` WHERE `durum` <> 'kapandi' GROUP BY `musteri_id` ORDER BY COUNT(*) DESC LIMIT 1");
        // A result of 0, such as when no lot is open, falls back to the first customer.
        if (ornekMusteri == 0)
        {
            ornekMusteri = musteriler[0];
        }
        // The range is the whole previous month: for a day in month M, `aralikBas` is day 1 of M−1
        // and `bit` is the last day of M−1.
        var aralikBas = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-1);
        var donemBas = aralikBas.ToString("yyyy-MM-dd", Inv);
        var bit = aralikBas.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Inv);
        var kalemler = new List<Kayit>();
        // `giris_tarihi <=` `bit` limits the listing to lots that had entered by the end of the
        // range.
        foreach (var lot in app.Listele("lot", new Kosul { ["musteri_id"] = ornekMusteri, ["giris_tarihi <="] = bit }))
        {
            var girisTarihi = lot.Metin("giris_tarihi");
            // Rent lines are computed from the lot's own entry date up to `bit`, not from the
            // start of the month.
            foreach (var kalem in Kd.LotKiraKalemleri(app, lot, girisTarihi, bit))
            {
                kalemler.Add(kalem);
                // Only lots that produce lines can widen the period start, so `donemBas` becomes
                // the earliest such entry date; the ordinal comparison is valid for `yyyy-MM-dd`
                // strings.
                if (string.CompareOrdinal(girisTarihi, donemBas) < 0)
                {
                    donemBas = girisTarihi;
                }
            }
        }
        if (kalemler.Count > 0)
        {
            // The accrual is saved as a draft together with its lines, then switched to approved
            // by a second `Kaydet` on the returned id.
            var tahakkukId = app.Kaydet("tahakkuk", new Kayit { ["musteri_id"] = ornekMusteri, ["donem_bas"] = donemBas, ["donem_bit"] = bit, ["duzenleme_tarihi"] = Saat.Bugun.ToString("yyyy-MM-01", Inv), ["durum"] = "taslak" }, null, kalemler);
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, tahakkukId);
        }

        // İlk beş müşteri: kasa bedeli borcu ve tahsilat
        foreach (var m in musteriler.Take(5))
        {
            // Crate deposits are multiples of 120, e.g. 10 × 120 = 1200.
            app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Demo.Tarih(-60, -5), ["musteri_id"] = m, ["tur"] = "kasa_bedeli",
                ["tutar"] = Demo.Sayi(2, 30) * 120, ["aciklama"] = "Geçen sezondan kalan kasa bedeli"
            }, null, null, KaydetSecenek.SessizSecenek);
            // Payments are whole thousands (1000–12000); a due date 5–40 days ahead is set
            // whatever payment method is chosen.
            app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Demo.Tarih(-30, 0), ["musteri_id"] = m, ["tur"] = "tahsilat",
                ["tutar"] = Demo.Sayi(1, 12) * 1000, ["odeme_sekli"] = Demo.Sec(new[] { "nakit", "havale_eft", "havale_eft", "cek" }),
                ["cek_senet_vade"] = Gun((int)Demo.Sayi(5, 40)), ["aciklama"] = "Kira ödemesi"
            }, null, null, KaydetSecenek.SessizSecenek);
        }

        // Ambalaj hareketleri (boş verilip az geri dönmüş müşteriler var)
        var v = 0;
        foreach (var m in musteriler.Take(4))
        {
            var adet = Demo.Sayi(200, 800);
            // Each customer first receives 200–800 empty crates, dated 90–130 days ago.
            app.Kaydet("ambalaj_hareket", new Kayit { ["tarih"] = Demo.Tarih(-130, -90), ["musteri_id"] = m, ["ambalaj_tipi"] = "plastik_kasa", ["yon"] = "bos_verildi", ["adet"] = adet });
            // Only a floored 40–90 % comes back, e.g. 500 × 0.6 = 300, which leaves an open crate
            // balance.
            app.Kaydet("ambalaj_hareket", new Kayit { ["tarih"] = Demo.Tarih(-60, -1), ["musteri_id"] = m, ["ambalaj_tipi"] = "plastik_kasa", ["yon"] = "bos_iade", ["adet"] = (long)Math.Floor(adet * Demo.Ondalik(0.4m, 0.9m)) });
            // The post-increment makes this true only on the first pass, so only the first
            // customer has 12 damaged crates returned.
            if (v++ == 0)
            {
                app.Kaydet("ambalaj_hareket", new Kayit { ["tarih"] = Demo.Tarih(-20, -1), ["musteri_id"] = m, ["ambalaj_tipi"] = "plastik_kasa", ["yon"] = "hasarli_iade", ["adet"] = 12, ["aciklama"] = "Kırık kasalar" });
            }
        }

        // Ölçüm kayıtları: her oda için son 11 gün, 08:30 ve 17:30 manuel tur,
        // ara sıra hedefin üstüne çıkan sıcaklık
        for (var oi = 0; oi < odalar.Count; oi++)
        {
            // Eleven days (10 back to today) × two rounds × four rooms gives at most 88 readings.
            for (var gun = 10; gun >= 0; gun--)
            {
                foreach (var saat in new[] { "08:30", "17:30" })
                {
                    var zaman = Gun(-gun) + " " + saat + ":00";
                    // Today's rounds that are still ahead of the current time are skipped.
                    if (string.CompareOrdinal(zaman, Tr.Simdi()) > 0)
                    {
                        continue;
                    }
                    // Room index 2 is centred on 5.0 °C and the others on 0.5 °C.
                    var taban = oi == 2 ? 5.0m : 0.5m; // sebze odası daha sıcak
                    // When `Demo.Olasilik(6)` is true, the noise of 2.5–4 °C pushes the reading
                    // over target, e.g. 0.5 + 3.0 = 3.5 against a 2 °C maximum; otherwise it stays
                    // within ±0.8.
                    var gurultu = Demo.Olasilik(6) ? Demo.Ondalik(2.5m, 4m) : Demo.Ondalik(-0.8m, 0.8m);
                    app.Kaydet("olcum", new Kayit
                    {
                        ["oda_id"] = odalar[oi],
                        ["tarih_saat"] = zaman,
                        ["sicaklik_c"] = Kd.Yuvarla(taban + gurultu, 1),
                        ["nem_yuzde"] = Demo.Ondalik(86m, 94m, 1),
                        ["kaynak"] = "manuel_tur"
                    }, null, null, KaydetSecenek.DenetimsizSecenek);
                }
            }
        }

        // Taşınan lot için örnek soğuk zincir kanıtı
        if (tasinanLot != null)
        {
            // The lot is read again so that the proof data reflects its room change and pallets;
            // `KanitVerisiHesapla` produces what `KanitKaydet` stores.
            var lot = app.Bul("lot", tasinanLot.Id);
            if (lot != null)
            {
                Kd.KanitKaydet(app, Kd.KanitVerisiHesapla(app, lot));
            }
        }

        // Tesis / bakım takibi: süresi yaklaşan muayene, bakım, sigorta ve kalibrasyon kayıtları
        app.Kaydet("tesis_takip", new Kayit { ["konu"] = "kantar_muayene", ["yapilma_tarihi"] = Gun(-700), ["periyot_gun"] = 730, ["firma"] = "Isparta Ölçü Aletleri", ["belge_no"] = "KM-2024-118" });
        // Each record sets the last done date and a period in days, so the gap gives time to the
        // next due date: the weighbridge check is due in 30 days (730 − 700) and this maintenance
        // in 10 (180 − 170).
        app.Kaydet("tesis_takip", new Kayit { ["konu"] = "sogutma_bakimi", ["oda_id"] = odalar[0], ["yapilma_tarihi"] = Gun(-170), ["periyot_gun"] = 180, ["firma"] = "Soğutma Teknik Ltd.", ["tutar"] = 14500 });
        // Due in 25 days (365 − 340).
        app.Kaydet("tesis_takip", new Kayit { ["konu"] = "sigorta", ["yapilma_tarihi"] = Gun(-340), ["periyot_gun"] = 365, ["firma"] = "Anadolu Sigorta", ["belge_no"] = "POL-778812" });
        // Due in 275 days (365 − 90), so not every record is close to its due date.
        app.Kaydet("tesis_takip", new Kayit { ["konu"] = "sensor_kalibrasyon", ["oda_id"] = odalar[1], ["yapilma_tarihi"] = Gun(-90), ["periyot_gun"] = 365, ["firma"] = "Akdeniz Kalibrasyon Lab.", ["belge_no"] = "KAL-2026-0412" });
    }
}
