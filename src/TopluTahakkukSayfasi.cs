/*
 * Builds the period-end bulk accrual page. It resolves a period and an optional customer filter
 * from the page parameters, then scans the lots and keeps one preview row per lot that still has a
 * positive charge for the period. Lots that already sit in an unapproved draft are only counted,
 * and lots without a tariff are only named, so both can be shown as warnings. The preview's
 * checkboxes and the row list are captured together by the save button, which writes one draft
 * accrual per customer. A separate export writes approved accruals to a spreadsheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace FenriFen
{
    /// <summary>Dönem sonu toplu tahakkuk: dönemde kira doğan partiler için emanetçi bazında
    /// taslak tahakkuk üretir; onaylanan tahakkuklar fatura taslağı olarak dışa aktarılır.
    /// Hesap için <see cref="Kd.Kira"/>.</summary>
    public static class TopluTahakkukSayfasi
    {
        /// <summary>
        /// Reads the "bas", "bit" and "musteri" parameters and returns the whole page. Every button
        /// here works on the values computed in this call.
        /// </summary>
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // Dönem: belirtilmediyse önceki takvim ayı
            string bas = Alan.TarihCoz(Kd.Metin(b.Al("bas"))) ?? Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The default start is built by first stepping back to day 1 of the current month and
            // then one month further. For example, on the 15th, AddDays(1 - 15) lands on the 1st,
            // and AddMonths(-1) gives the 1st of the previous month.
            DateTime basT = DateTime.ParseExact(bas, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Without an end date the period runs to the last day of the start's month, so a start
            // given mid-month still ends at that month's end.
            string bit = Alan.TarihCoz(Kd.Metin(b.Al("bit"))) ?? new DateTime(basT.Year, basT.Month, DateTime.DaysInMonth(basT.Year, basT.Month)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A missing or non-numeric customer gives 0, which means all customers.
            long musteri = Cevir.SayisalMi(Kd.Metin(b.Al("musteri"))) ? Cevir.Tam(Kd.Metin(b.Al("musteri"))) : 0;
            // Ordinal comparison works because both strings are yyyy-MM-dd. A reversed range is
            // swapped rather than rejected.
            if (string.CompareOrdinal(bit, bas) < 0) { var g = bit; bit = bas; bas = g; }

            // Onaylanmamış taslak tahakkukta yer alan partiler (çift tahakkuk engeli)
            var taslaktaOlanlar = app.Db.KolonTam(@"SELECT DISTINCT tk.`lot_id` FROM `tahakkuk_kalem` tk
                JOIN `tahakkuk` t ON t.`id` = tk.`tahakkuk_id` WHERE t.`durum` = 'taslak' AND tk.`lot_id` IS NOT NULL").ToHashSet();

            // Lots are filtered only by entry date. A lot that entered long before the period can
            // still have unaccrued days. Ordering by customer keeps each customer's rows together
            // in the preview.
            var kosul = new Kosul { ["giris_tarihi <="] = bit };
            if (musteri != 0) kosul["musteri_id"] = musteri;
            var satirlar = new List<Satir>();
            int atlanan = 0;
            var tarifsiz = new List<string>();
            foreach (var l in app.Listele("lot", kosul, "musteri_id ASC"))
            {
                // Başlangıç: son tahakkuk bitişi varsa ertesi günden, yoksa giriş gününden
                string lBas = Cevir.Bos(l["son_tahakkuk_bitis"]) ? Kd.Gun(l.Metin("giris_tarihi")) : Tr.TarihEkle(l["son_tahakkuk_bitis"], 1, "day");
                // If the next unaccrued day falls after the period end, the lot is already accrued
                // through this period.
                if (string.CompareOrdinal(lBas, bit) > 0) continue;
                if (l.Metin("durum") == "kapandi")
                {
                    // A closed lot is dropped only when its last exit is known and falls before
                    // its unaccrued start. If no exit date is found, the lot is still evaluated.
                    var cikis = Kd.LotSonCikis(app, l.Id);
                    if (!string.IsNullOrEmpty(cikis) && string.CompareOrdinal(Kd.Gun(cikis), lBas) < 0) continue;
                }
                // This check runs after the date filters, so the warning count only includes lots
                // that would otherwise have been charged.
                if (taslaktaOlanlar.Contains(l.Id)) { atlanan++; continue; }
                var k = Kd.LotKira(app, l, lBas, bit);
                // A missing tariff is reported only when the lot has days in the range. With zero
                // days the lot is dropped quietly.
                if (k.Tarife == null) { if (k.Gun > 0) tarifsiz.Add(l.Metin("no")); continue; } // tarifesi olmayan parti sessizce atlanmaz
                if (k.Tutar <= 0) continue;
                satirlar.Add(new Satir(l, lBas, k));
            }

            // The date inputs show the resolved values, including any swap done above.
            var basGirdi = Ui.Tarih(deger: DateTime.ParseExact(bas, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            basGirdi.Width = 150;
            var bitGirdi = Ui.Tarih(deger: DateTime.ParseExact(bit, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            bitGirdi.Width = 150;
            // Option values are customer ids as invariant strings. A null value selects the "all
            // customers" entry.
            var musteriSecim = Ui.Secim(sec: app.Listele("musteri", new Kosul { ["aktif"] = 1 }, "unvan ASC")
                .Select(m => new SecimOgesi(m.Id.ToString(CultureInfo.InvariantCulture), m.Metin("unvan"))).ToList(),
                deger: musteri != 0 ? musteri.ToString(CultureInfo.InvariantCulture) : null, bosYazi: "Tüm emanetçiler");
            musteriSecim.Width = 260;
            var gosterBtn = Ui.Buton("Hesapla", renk: "ikincil", ikon: "hesap", tiklayinca: () =>
            {
                // An empty date input falls back to the period currently shown.
                var yeniBas = basGirdi.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? bas;
                var yeniBit = bitGirdi.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? bit;
                DonemAyarla(b, yeniBas, yeniBit, Cevir.Tam(musteriSecim.SeciliDeger));
            });
            var donemYazi = Ui.Yazi("Dönem", false, 13, true, false);
            donemYazi.VerticalAlignment = VerticalAlignment.Center;
            var ayracYazi = Ui.Yazi("–", true, 13, false, false);
            ayracYazi.VerticalAlignment = VerticalAlignment.Center;
            var filtre = new WrapPanel();
            // Only FrameworkElement children can take a margin. Every child is added to the panel
            // either way.
            foreach (var oge in new UIElement[] { donemYazi, basGirdi, ayracYazi, bitGirdi, musteriSecim, gosterBtn })
            {
                if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 10, 4);
                filtre.Children.Add(oge);
            }
            var ustBlok = Ui.Dikey(16, Ui.Kart(filtre));
            if (atlanan > 0)
                ustBlok.Children.Add(Ui.Uyari($"{atlanan} parti onaylanmamış bir taslak tahakkukta bekliyor; çift tahakkuk olmaması için hesaba katılmadı. Taslakları onaylayın ya da silin.", onem: "uyari"));
            // At most 12 lot numbers are listed, and an ellipsis marks any more.
            if (tarifsiz.Count > 0)
                ustBlok.Children.Add(Ui.Uyari("Geçerli kira tarifesi bulunamayan partiler: " + string.Join(", ", tarifsiz.Take(12)) + (tarifsiz.Count > 12 ? " …" : "") + ". Partiye tarife seçin ya da dönem için geçerli tarife tanımlayın.", onem: "uyari"));
            var excelBtn = Ui.Buton("Fatura taslağı (Excel)", renk: "hayalet", ikon: "indir", tiklayinca: () => FaturaTaslagi(app), ipucu: "Onaylanmış, henüz faturalanmamış tahakkuklar");
            // Even with nothing to preview, the export action stays available.
            if (satirlar.Count == 0)
            {
                ustBlok.Children.Add(Kart(Ui.Bos("Bu dönemde tahakkuk edilecek kira bulunamadı (partiler zaten tahakkuk edilmiş ya da tarife tanımlı değil).", ikon: "hesap")));
                var bosIcerik = new SayfaIcerigi(ustBlok);
                bosIcerik.Aksiyonlar.Add(excelBtn);
                return bosIcerik;
            }
            decimal toplam = satirlar.Sum(s => s.Kira.Tutar);
            // VAT is computed per row and passed through Kd.Yuvarla with 2 digits before summing.
            // The total can therefore differ slightly from the VAT of the summed net amount.
            decimal kdvToplam = satirlar.Sum(s => Kd.Yuvarla(s.Kira.Tutar * s.Kira.KdvOrani / 100m, 2));
            ustBlok.Children.Add(Izgara(new UIElement[]
            {
                Istatistik("Parti", satirlar.Count.ToString(CultureInfo.InvariantCulture), "kutu", "mavi"),
                Istatistik("Emanetçi", satirlar.Select(s => s.Lot.Tam("musteri_id")).Distinct().Count().ToString(CultureInfo.InvariantCulture), "kullanicilar", "mor"),
                Istatistik("Matrah", Tr.ParaBicim(toplam, "₺"), "hesap", "turuncu"),
                Istatistik("KDV dahil", Tr.ParaBicim(toplam + kdvToplam, "₺"), "para", "yesil", "Tarife KDV oranlarıyla"),
            }, 4, 16, 190));
            var secimler = new List<CheckBox>();
            // ToList runs the projection at once, so the checkboxes are filled in row order. Each
            // Tag holds the lot id that TaslakOlustur later matches.
            var satirVerisi = satirlar.Select(s =>
            {
                var l = s.Lot; var k = s.Kira;
                var onay = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", Tag = l.Id };
                secimler.Add(onay);
                // A row starting before the period start has carried-over days, so a second line
                // notes this.
                var donem = KdArayuz.IkiSatir(Tr.TarihBicim(s.Bas) + " – " + Tr.TarihBicim(bit), string.CompareOrdinal(s.Bas, bas) < 0 ? "önceki dönemden devreden günler dahil" : null);
                var miktar = KdArayuz.IkiSatir(Tr.SayiKisa(k.Miktar, 3) + " " + k.Birim, k.AsgariMiktar > 0 ? "+ " + Tr.SayiKisa(k.AsgariMiktar, 3) + " asgari süre farkı" : null);
                miktar.HorizontalAlignment = HorizontalAlignment.Right;
                // The cell order must match the nine columns defined for the table below.
                return new object[] { onay, l.Metin("no"), app.GorunumAdi("musteri", l.Tam("musteri_id")), app.GorunumAdi("urun", l.Tam("urun_id")), donem,
                    k.Gun.ToString(CultureInfo.InvariantCulture), miktar, Tr.ParaBicim(k.BirimFiyat, "₺"), KdArayuz.Kalin(Tr.ParaBicim(k.Tutar, "₺")) };
            }).ToList();
            // In the totals row, the label sits under the unit price column and the net total
            // under the amount column.
            var tablo = Ui.Tablo(new[] { new TabloSutunu("", false, "46"), new TabloSutunu("Parti"), new TabloSutunu("Emanetçi", false, "2*"), new TabloSutunu("Ürün", false, "1.4*"), new TabloSutunu("Dönem", false, "1.6*"), new TabloSutunu("Gün", true), new TabloSutunu("Miktar", true, "1.5*"), new TabloSutunu("Birim fiyat", true), new TabloSutunu("Tutar", true) },
                satirVerisi, toplamlar: new object?[] { null, null, null, null, null, null, null, "Toplam", Tr.ParaBicim(toplam, "₺") }, bosMetin: "Kayıt bulunamadı.");
            // The closure uses this render's rows and period. Changing the inputs without pressing
            // Hesapla does not change what gets saved.
            var kaydetBtn = Ui.Buton("Seçili partiler için taslak tahakkuk oluştur", renk: "ana", ikon: "onay", tiklayinca: () => TaslakOlustur(app, secimler, satirlar, bas, bit));
            ustBlok.Children.Add(Kart(tablo, "Önizleme", kaydetBtn));
            ustBlok.Children.Add(Ui.Ipucu("Hesap: günlük bakiyelerin toplamı (stok-gün); giriş günü dahil, çıkış günü hariç, yalnız tamamlanmış çıkışlar düşer. Her parti son tahakkuk gününden (hiç tahakkuk yoksa girişten) itibaren hesaplanır; önceki dönemlerde tahakkuk edilmemiş günler kaçmaz. Asgari günden önce çıkan her miktar için eksik günler \"asgari süre farkı\" satırı olarak eklenir. Kasa-sezon tarifesi partinin ilk tahakkukunda bir kez uygulanır."));
            var icerik = new SayfaIcerigi(ustBlok);
            icerik.Aksiyonlar.Add(excelBtn);
            return icerik;
        }

        /// <summary>
        /// One preview row holds the lot, its own unaccrued start date and its computed charge.
        /// Saving reuses the charge instead of recomputing it.
        /// </summary>
        private sealed record Satir(Kayit Lot, string Bas, Kd.Kira Kira);

        private static void DonemAyarla(SayfaBaglami b, string bas, string bit, long musteri)
        {
            // Clearing first ensures no stale parameter survives. A customer id of 0 is left out,
            // which means all customers after the refresh.
            b.Parametreler.Clear();
            b.Parametreler["bas"] = bas; b.Parametreler["bit"] = bit;
            if (musteri != 0) b.Parametreler["musteri"] = musteri.ToString(CultureInfo.InvariantCulture);
            b.Yenile();
        }

        /// <summary>Onaylanmış, henüz faturalanmamış tahakkuklar Excel'e aktarılır
        /// (fatura taslağı).</summary>
        public static void FaturaTaslagi(Uygulama app)
        {
            // The 15 headers must stay aligned with the order of each row array below.
            var basliklar = new[] { "Tahakkuk no", "Düzenleme tarihi", "Vade", "Emanetçi", "TCKN/VKN", "Vergi dairesi", "Adres", "İlçe", "İl", "E-posta", "Açıklama", "Matrah", "KDV oranı", "KDV", "Genel toplam" };
            var satirlar = new List<IReadOnlyList<object>>();
            // Exports accruals with status "onaylandi", ordered by issue date and then by id for a
            // stable order.
            foreach (var t in app.Listele("tahakkuk", new Kosul { ["durum"] = "onaylandi" }, "duzenleme_tarihi ASC, id ASC"))
            {
                // If the customer record is not found, its cells are written as null rather than
                // failing the export.
                var m = app.Bul("musteri", t.Tam("musteri_id"));
                satirlar.Add(new object[] { t.Metin("no"), Tr.TarihBicim(t["duzenleme_tarihi"]), Tr.TarihBicim(t["vade_tarihi"]), m?.Metin("unvan"), m?.Metin("tckn_vkn"), m?.Metin("vergi_dairesi"), m?.Metin("adres"), m?.Metin("ilce"), m?.Metin("il"), m?.Metin("eposta"), "Soğuk hava deposu kira bedeli " + Tr.TarihBicim(t["donem_bas"]) + " – " + Tr.TarihBicim(t["donem_bit"]), TutarMetni(t["matrah"]), Tr.SayiKisa(t["kdv_orani"], 4), TutarMetni(t["kdv_tutar"]), TutarMetni(t["toplam"]) });
            }
            // No file is produced when there is nothing to export.
            if (satirlar.Count == 0) { app.Bildir("bilgi", "Faturalanmayı bekleyen onaylı tahakkuk yok."); return; }
            DisaAktar.Tablo(app, "fatura-taslagi-" + Tr.Bugun(), "Fatura taslağı", basliklar, satirlar);
        }

        /// <summary>
        /// Writes the decimal with exactly two decimals in the Tr.Kultur culture.
        /// </summary>
        internal static string TutarMetni(object x) => Cevir.Ondalik(x).ToString("0.00", Tr.Kultur);

        /// <summary>Seçilen partileri emanetçi bazında taslak tahakkuk olarak kaydeder.</summary>
        private static void TaslakOlustur(Uygulama app, List<CheckBox> secimler, List<Satir> satirlar, string bas, string bit)
        {
            // The cast to long relies on the Tag set in the preview.
            var secili = secimler.Where(s => s.IsChecked == true).Select(s => (long)s.Tag!).ToHashSet();
            var gruplar = satirlar.Where(s => secili.Contains(s.Lot.Id)).GroupBy(s => s.Lot.Tam("musteri_id")).ToList();
            // If nothing is checked, no groups exist and nothing is written.
            if (gruplar.Count == 0) { app.Bildir("uyari", "Tahakkuk için en az bir parti seçin."); return; }
            int olusan = 0;
            // Every draft is written inside a single app.Db.Islem call. If KdArayuz.Dene reports
            // failure, the method returns before announcing or navigating.
            if (!KdArayuz.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var g in gruplar)
                {
                    var grupSatirlari = g.ToList();
                    // Line items for each lot cover its own start through the period end and reuse
                    // the charge already computed.
                    var kalemler = grupSatirlari.SelectMany(s => Kd.LotKiraKalemleri(app, s.Lot, s.Bas, bit, s.Kira)).ToList();
                    // The header takes the most frequent VAT rate among the customer's rows.
                    // OrderByDescending is stable, so a tie keeps the rate seen first: rates 10,
                    // 20 give 10, while 20, 20, 10 give 20.
                    var kdv = grupSatirlari.GroupBy(s => s.Kira.KdvOrani).OrderByDescending(x => x.Count()).First().Key;
                    // The period start is the earliest of the rows' starts and the page start. It
                    // is never later than the page start, and it is earlier when a lot carries
                    // days over.
                    app.Kaydet("tahakkuk", kalemler: kalemler, veri: new Kayit
                    {
                        ["musteri_id"] = g.Key,
                        ["donem_bas"] = grupSatirlari.Select(s => s.Bas).Append(bas).Min(StringComparer.Ordinal),
                        ["donem_bit"] = bit,
                        ["kdv_orani"] = kdv,
                        ["duzenleme_tarihi"] = Tr.Bugun(),
                        ["durum"] = "taslak",
                        ["aciklama"] = "Dönem sonu toplu tahakkuk",
                    });
                    olusan++;
                }
            }))) return;
            // Announcing the change comes before the success message and the navigation to the
            // draft list.
            KayitIslemleri.Duyur("tahakkuk");
            app.Bildir("basari", $"{olusan} emanetçi için taslak tahakkuk oluşturuldu. Kontrol edip onaylayın.");
            Gezgin.Liste("tahakkuk", new { durum = "taslak" });
        }
    }
}
