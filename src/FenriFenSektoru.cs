/*
 * Plugs the cold-storage deposit's rules into the generic UI framework. The properties supply
 * login texts, the company label and the branding record. Davranislar registers everything on the
 * Davranis object: per-table virtual columns, before/after save and before-delete hooks, row
 * colours and field defaults, then dashboard cards, document conditions and writers, custom pages,
 * demo data and test sets. EkranSenaryolari reads current data and yields up to three screen
 * scenarios that point at real records.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

#nullable disable

namespace FenriFen
{
    public sealed class FenriFenSektoru : ArayuzSektoru
    {
        public override string GirisBasligi { get { return "Emanet stok, kira tahakkuku ve oda ortamı tek ekranda."; } }
        public override string FirmaEtiketi { get { return "Depo"; } }
        public override string FirmaOrnegi { get { return "Örn. Eğirdir Soğuk Hava Deposu"; } }
        public override string DemoFirmaAdi { get { return "Eğirdir Soğuk Hava Deposu"; } }
        /// <summary>
        /// Each GirisMaddeleri entry pairs a short key before the pipe with the display text after
        /// it, so the pipe separator must stay in every line.
        /// </summary>
        public override Marka Marka { get; } = new Marka
        {
            Ad           = "KırağıDepo",
            AsciiAd      = "FenriFen",
            UrunKodu     = "KD",
            Sektor       = "Tarımsal Soğuk Hava Deposu",
            Slogan       = "Emanet stok, kira tahakkuku ve ortam takibi",
            Renk         = "#0e7490",
            Ikon         = "kar",
            Surum        = "1.1.0",
            GirisMaddeleri = new[]
            {
                "kamyon|Kantar fişinden otomatik parti (lot), kalan ve çıkış takibi",
                "izgara|Oda, sıra, sütun ve kat bazında palet yerleşim haritası",
                "hesap|Stok-gün esaslı kira, asgari süre farkı ve toplu tahakkuk",
                "kalkan|Sıcaklık–nem ölçümleri ve doğrulama kodlu kanıt raporu",
                "cuzdan|Emanetçi cari hesabı, borç limiti ve kasa emaneti",
            },
        };

        public override void Davranislar(Davranis d)
        {
            // ---------------------- MÜŞTERİ / ODA ----------------------
            d.Sanal("musteri", "bakiye", (k, app) => Kd.ParaGorur(app) ? (object)Kd.MusteriBakiye(app, k.Id) : null);
            // Remaining kilograms for the customer: each lot's giris_kg minus cikan_kg, where a
            // null cikan_kg counts as 0 and the outer COALESCE gives 0 when the customer has no
            // lots. For example, lots of 5000/2000 and 3000/null give 3000 + 3000 = 6000.
            d.Sanal("musteri", "kalan_kg", (k, app) => app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`giris_kg` - COALESCE(`cikan_kg`,0)),0) FROM `lot` WHERE `musteri_id` = ?", k.Id));
            // The third argument is passed as null here, unlike calls that narrow the balance
            // further.
            d.Sanal("musteri", "ambalaj_bakiye", (k, app) => Kd.AmbalajBakiye(app, k.Id, null));
            d.DetayEk("musteri", (k, app) => KdArayuz.MusteriOzeti(k, app));

            // Same remaining-kilogram formula as kalan_kg, but summed per room instead of per
            // customer.
            d.Sanal("oda", "dolu_kg", (k, app) => app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`giris_kg` - COALESCE(`cikan_kg`,0)),0) FROM `lot` WHERE `oda_id` = ?", k.Id));
            // Occupancy percentage compares kilograms with a capacity kept in tons. For example,
            // 12,500 kg in a 50-ton room gives 12.5 / 50 × 100 = 25, passed with 1 to Kd.Yuvarla.
            d.Sanal("oda", "doluluk", (k, app) =>
            {
                var kapa = k.Ondalik("kapasite_ton");
                // A zero or negative capacity returns 0 before the division, so a room without a
                // capacity never divides by zero.
                if (kapa <= 0) return 0m;
                var dolu = app.Db.DegerOndalik(
                    "SELECT COALESCE(SUM(`giris_kg` - COALESCE(`cikan_kg`,0)),0) FROM `lot` WHERE `oda_id` = ?", k.Id);
                return Kd.Yuvarla(dolu / 1000m / kapa * 100m, 1);
            });
            // Counts only pallets whose durum is exactly 'yerinde'; pallets in any other state do
            // not occupy a slot here.
            d.Sanal("oda", "dolu_goz", (k, app) => app.Db.DegerTam(
                "SELECT COUNT(*) FROM `palet` WHERE `oda_id` = ? AND `durum` = 'yerinde'", k.Id));
            // Only rooms in 'bakimda' state get a colour; every other state keeps the default row
            // style.
            d.SatirRengi("oda", (k, app) => k.Metin("durum") == "bakimda" ? "kirmizi" : null);

            // ------------------------------------------------------------------
            //  GİRİŞ FİŞİ
            // ------------------------------------------------------------------
            d.KaydetOnce("giris_fisi", (f, eski, app, kalemler) => Kd.GirisOnce(f, eski, app));
            // Runs after the slip is saved, so the saved record and its id are available to the
            // lot step.
            d.KaydetSonra("giris_fisi", (f, eski, app, kalemler) => Kd.GirisLotlari(app, f));
            d.SilOnce("giris_fisi", (f, app) => Kd.GirisSilOnce(f, app));
            // An HKS error takes precedence over cancellation: a cancelled slip with hks_durum
            // 'hata' is still shown red.
            d.SatirRengi("giris_fisi", (k, app) =>
                k.Metin("hks_durum") == "hata" ? "kirmizi" : (k.Metin("durum") == "iptal" ? "gri" : null));

            // ------------------------------------------------------------------
            //  PARTİ
            // ------------------------------------------------------------------
            d.Sanal("lot", "depoda_gun", (k, app) => Kd.LotDepodaGun(app, k));
            // Lots get all three hooks: a check before save, a follow-up after save with the
            // previous record, and a check before delete.
            d.KaydetOnce("lot", (k, eski, app, kalemler) => Kd.LotOnce(k, eski, app));
            d.KaydetSonra("lot", (k, eski, app, kalemler) => Kd.LotSonra(k, eski, app));
            d.SilOnce("lot", (k, app) => Kd.LotSilOnce(k, app));
            // Lot sayfası DetayEk — palet yerleşimi.
            d.DetayEk("lot", (k, app) => KdArayuz.LotYerlesimi(k, app));
            // Closed lots are greyed; open and partially shipped lots keep the default colour.
            d.SatirRengi("lot", (k, app) => k.Metin("durum") == "kapandi" ? "gri" : null);

            // ------------------------------------------------------------------
            //  PALET
            // ------------------------------------------------------------------
            d.KaydetOnce("palet", (p, eski, app, kalemler) => Kd.PaletOnce(p, eski, app));
            // Any pallet status other than 'yerinde' is greyed, including states added later.
            d.SatirRengi("palet", (k, app) => k.Metin("durum") != "yerinde" ? "gri" : null);

            // ------------------------------------------------------------------
            //  ÇIKIŞ FİŞİ
            // ------------------------------------------------------------------
            d.KaydetOnce("cikis_fisi", (f, eski, app, kalemler) => Kd.CikisOnce(f, eski, app, kalemler));
            // The previous record (eski) is passed along, so the after-save step can compare old
            // and new values of an edited slip.
            d.KaydetSonra("cikis_fisi", (f, eski, app, kalemler) => Kd.CikisLotlari(app, f, eski));
            d.SilOnce("cikis_fisi", (f, app) => Kd.CikisSilOnce(f, app));
            // The checks are ordered: a debt-limit breach shows red even on cancelled or planned
            // slips, and cancellation wins over planned.
            d.SatirRengi("cikis_fisi", (k, app) =>
            {
                if (k.Metin("borc_kontrol") == "limit_asimi") return "kirmizi";
                if (k.Metin("durum") == "iptal") return "gri";
                if (k.Metin("durum") == "planlandi") return "sari";
                return null;
            });

            // ------------------------------------------------------------------
            //  KİRA TAHAKKUKU
            // ------------------------------------------------------------------
            d.Varsayilan("tahakkuk", "kdv_orani",
                app => app.SektorAyar("kdv_orani", 20));
            // The VAT rate default comes from the sector setting kdv_orani, with 20 when it is not
            // set; the before-save hook also receives the line items.
            d.KaydetOnce("tahakkuk", (t, eski, app, kalemler) => Kd.TahakkukOnce(t, eski, app, kalemler));
            // Runs after the accrual is saved and passes only the accrual record, not the previous
            // version.
            d.KaydetSonra("tahakkuk", (t, eski, app, kalemler) => Kd.TahakkukCari(app, t));
            d.SilOnce("tahakkuk", (t, app) => Kd.TahakkukSilOnce(t, app));

            // ------------------------------------------------------------------
            //  CARİ HAREKET
            // ------------------------------------------------------------------
            d.KaydetOnce("cari_hareket", (h, eski, app, kalemler) => Kd.CariOnce(h, eski, app));
            d.SilOnce("cari_hareket", (h, app) => Kd.CariSilOnce(h, app));
            // Zero debt counts as green; only a positive borc turns the row yellow.
            d.SatirRengi("cari_hareket", (k, app) => k.Ondalik("borc") > 0 ? "sari" : "yesil");

            // ------------------------------------------------------------------
            //  AMBALAJ HAREKETİ
            // ------------------------------------------------------------------
            d.Varsayilan("ambalaj_hareket", "birim_bedel",
                app => app.SektorAyar("kasa_kayip_bedeli", 120));
            // Packaging movements have no before-save hook here, only the after-save and
            // before-delete steps. Their birim_bedel default comes from kasa_kayip_bedeli, with
            // 120 when it is not set.
            d.KaydetSonra("ambalaj_hareket", (h, eski, app, kalemler) => Kd.AmbalajSonra(h, eski, app));
            d.SilOnce("ambalaj_hareket", (h, app) => Kd.AmbalajSilOnce(h, app));

            // ------------------------------------------------------------------
            //  ÖLÇÜM
            // ------------------------------------------------------------------
            d.KaydetOnce("olcum", (o, eski, app, kalemler) => Kd.OlcumOnce(o, eski, app));
            d.SilOnce("olcum", (o, app) => Kd.OlcumSilOnce(o, app));
            // Only the boolean aralik_disi decides the colour; in-range measurements keep the
            // default style.
            d.SatirRengi("olcum", (k, app) => k.Bool("aralik_disi") ? "kirmizi" : null);

            // ------------------------------------------------------------------
            //  TESİS DEFTERİ
            // ------------------------------------------------------------------
            d.KaydetOnce("tesis_takip", (k, eski, app, kalemler) => Kd.TesisOnce(k, eski));

            // ------------------------------------------------------------------
            //  ARAYÜZ
            // ------------------------------------------------------------------
            // Görev panosu kartları: doluluk özeti ve borçlular.
            d.PanoOzel(6, app => KdArayuz.DolulukOzeti(app));
            d.PanoOzel(9, app => KdArayuz.Borclular(app));

            // Belge düğmeleri — yalnız koşul sağlanınca gösterilir.
            d.BelgeKosulu("makbuz",
                (k, app) => (k.Metin("tur") == "tahsilat" || k.Metin("tur") == "avans") && k.Ondalik("alacak") > 0);
            // The picking list button appears only for slips still in 'planlandi' state. The
            // receipt button above requires a tahsilat or avans row with a positive alacak.
            d.BelgeKosulu("toplama-listesi",
                (k, app) => k.Metin("durum") == "planlandi");

            // No condition is registered for tahakkuk-bildirimi or kanit-raporu, so their buttons
            // are not limited by this method.
            d.BelgeYaz("makbuz", KdBelgeler.Makbuz);
            d.BelgeYaz("tahakkuk-bildirimi", KdBelgeler.TahakkukBildirimi);
            d.BelgeYaz("toplama-listesi", KdBelgeler.ToplamaListesi);
            d.BelgeYaz("kanit-raporu", KdBelgeler.KanitRaporu);
            // Depo yerleşim haritası.
            d.Sayfa("yerlesim", (app, sayfa) => YerlesimSayfasi.Ciz(app, sayfa));
            // Doluluk haritası.
            d.Sayfa("doluluk", (app, sayfa) => DolulukSayfasi.Ciz(app, sayfa));
            // Kanıt raporu doğrulama sayfası.
            d.Sayfa("kanit-dogrula", (app, sayfa) => KanitDogrulaSayfasi.Ciz(app, sayfa));

            // Toplu kira tahakkuku.
            d.Sayfa("toplu-tahakkuk", (app, sayfa) => TopluTahakkukSayfasi.Ciz(app, sayfa));

            // Müşteri ekstresi / mutabakat.
            d.Sayfa("ekstre", (app, sayfa) => EkstreSayfasi.Ciz(app, sayfa));

            // Kasa bedeli.
            d.Sayfa("kasa-bedeli", (app, sayfa) => KasaBedeliSayfasi.Ciz(app, sayfa));

            // HKS bildirimi.
            d.Sayfa("hks", (app, sayfa) => HksSayfasi.Ciz(app, sayfa));

            // Demo verisi.
            d.Demo(app => KdDemo.Yukle(app));

            // The three test sets are registered last, after all hooks, pages and demo loading are
            // in place.
            KdTestler.Kaydet(d);
            KdBelgeTestleri.Kaydet(d);
            KdEkTestleri.Kaydet(d);
        }

        /// <summary>
        /// As an iterator, none of these queries runs until the sequence is enumerated. Each
        /// scenario is skipped when its data is missing, so an empty database yields nothing.
        /// </summary>
        public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
        {
            // Yerleşim: depodaki en son parti ve odasındaki ilk dolu göz.
            var sonLot = app.Listele("lot",
                new Kosul { ["durum"] = new[] { "depoda", "kismi_cikis" } },
                "giris_tarihi DESC", 1).FirstOrDefault();
            // Picks the lowest-id 'yerinde' pallet in the lot's room; that pallet is filtered by
            // room and state only, so it may belong to a different lot.
            var palet = sonLot == null ? null : app.Listele("palet",
                new Kosul { ["oda_id"] = sonLot.Tam("oda_id"), ["durum"] = "yerinde" },
                "id ASC", 1).FirstOrDefault();
            // The slot string is satir and sutun joined with a hyphen (row B, column 4 gives
            // "B-4"), with "A-1" when the room has no placed pallet.
            if (sonLot != null)
                yield return new EkranSenaryosu("sayfa-yerlesim-goz", "s:yerlesim",
                    new
                    {
                        oda = sonLot.Tam("oda_id"),
                        lot = sonLot.Id,
                        goz = palet == null ? "A-1" : palet.Metin("satir") + "-" + palet.Tam("sutun"),
                    });

            // Ekstre: en çok cari hareketi olan müşteri.
            var enCok = app.Db.DegerTam(
                @"SELECT `musteri_id` FROM `cari_hareket` GROUP BY `musteri_id` ORDER BY COUNT(*) DESC LIMIT 1");
            // A result of 0 is treated as "no customer found" and yields no statement scenario.
            if (enCok != 0)
                yield return new EkranSenaryosu("sayfa-ekstre-emanetci", "s:ekstre", new { musteri = enCok });

            // Kanıt doğrulama: son kanıt raporunun kodu.
            var kod = app.Listele("kanit_rapor", new Kosul(), "id DESC", 1).FirstOrDefault()?.Metin("kod");
            // With no kanit_rapor row, the null-conditional leaves kod null and the verification
            // scenario is skipped.
            if (kod != null)
                yield return new EkranSenaryosu("sayfa-kanit-dogrula-kod", "s:kanit-dogrula", new { kod });
        }
    }
}
