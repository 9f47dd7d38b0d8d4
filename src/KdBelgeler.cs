/*
 * Renders four printed documents by writing into a BelgeYazici: a collection receipt, a rent
 * accrual notice, a forklift picking list and a product evidence report. Each method takes the
 * writer, the record being printed and the application, looks up related records and display
 * labels through the application, formats values with the Tr helpers and emits boxes, definition
 * tables, data tables, notes and signature lines in page order. KanitRaporu computes its evidence
 * data and stores it before rendering anything, so every figure and the printed verification code
 * come from that one computed object. The culture field is the only state the methods share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace FenriFen;

public static class KdBelgeler
{
    /// <summary>
    /// Row numbers and counts are formatted with the invariant culture so their digits do not
    /// depend on the current thread culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A null value prints as an em dash; any other value goes through Tr.SayiKisa with one decimal
    /// place.
    /// </summary>
    internal static string TekOndalik(object? x) => x == null ? "—" : Tr.SayiKisa(x, 1);
    /// <summary>
    /// The dash stands in for the whole range only when both ends are null; with just one end
    /// missing, that side prints its own dash, e.g. min set and max null gives the min text, " / —
    /// " and the unit.
    /// </summary>
    internal static string HedefAralik(object? min, object? max, string birim) =>
        min == null && max == null ? "—" : TekOndalik(min) + " / " + TekOndalik(max) + " " + birim;

    // ---- Tahsilat makbuzu (cari hareket türü=tahsilat kaydı) ---------------
    public static void Makbuz(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // A missing customer leaves the title empty, so the greeting still prints with nothing
        // after it.
        var cari = app.Bul("musteri", kayit.Tam("musteri_id"))?.Metin("unvan") ?? "";
        // The received amount is taken from the credit column of the account movement.
        var tutar = kayit.Ondalik("alacak");
        var sekil = app.Goster("cari_hareket", "odeme_sekli", kayit["odeme_sekli"]);
        // A blank payment method falls back to "nakit", which TrKucuk then lowercases like any
        // other label.
        if (string.IsNullOrWhiteSpace(sekil)) sekil = "nakit";
        // The amount is printed both as currency and in words; the description line becomes null
        // when the description is blank.
        b.Kutu("Sayın " + cari, [
            Tr.TarihBicim(kayit["tarih"]) + " tarihinde **" + Tr.ParaBicim(tutar) + "** (yalnız " + Tr.Yaziyla(tutar) + ") " + Tr.TrKucuk(sekil) + " olarak tahsil edilmiştir.",
            Cevir.Bos(kayit["aciklama"]) ? null : "Açıklama: " + kayit.Metin("aciklama")]);
        // The balance is recomputed from the customer's movements at print time, so a reprint
        // shows the balance on that day, not the one at collection.
        b.TanimTablosu([
            ("Belge no", kayit.Metin("makbuz_no")),
            ("Hareket türü", app.Goster("cari_hareket", "tur", kayit["tur"])),
            ("Güncel cari bakiye", Tr.ParaBicim(Kd.MusteriBakiye(app, kayit.Tam("musteri_id"))))]);
        // The collector's name comes from the creator id; TamVeyaNull passes null when that column
        // is not set.
        b.Imzalar(new Imza("Ödeyen", cari), new Imza("Tahsil eden", app.KullaniciAdi(kayit.TamVeyaNull("olusturan_id"))));
    }

    // ---- Tahakkuk (kira faturası) bildirimi --------------------------------
    public static void TahakkukBildirimi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var cari = app.Bul("musteri", kayit.Tam("musteri_id"));
        // Null parts are filtered out before joining, so a missing tax id or tax office leaves no
        // stray separator, and with both missing the line is empty.
        var alt = string.Join(" · ", new[] {
            cari != null && !Cevir.Bos(cari["tckn_vkn"]) ? "TCKN/VKN: " + cari.Metin("tckn_vkn") : null,
            cari != null && !Cevir.Bos(cari["vergi_dairesi"]) ? cari.Metin("vergi_dairesi") + " V.D." : null}.Where(x => x != null));
        b.Kutular(
            new KutuIcerigi("Emanetçi", new[] { ("**" + (cari?.Metin("unvan") ?? "") + "**"), alt, cari?.Metin("adres") ?? "" }.Where(x => x.Length > 0).ToArray()),
            new KutuIcerigi("Dönem", [
                Tr.TarihBicim(kayit["donem_bas"]) + " – " + Tr.TarihBicim(kayit["donem_bit"]),
                "Vade: **" + Tr.TarihBicim(kayit["vade_tarihi"]) + "**",
                "Durum: " + app.Goster("tahakkuk", "durum", kayit["durum"])]));
        // The lambda captures this counter and increments it as each row is enumerated, so the
        // numbers follow the order in which the lines are read.
        int i = 1;
        // The final array lists column indexes given to TabloYaz: the number, quantity, unit price
        // and amount columns.
        BelgeServisi.TabloYaz(b, ["#", "Açıklama", "Dönem", "Miktar", "Birim fiyat", "Tutar"],
            app.Kalemler("tahakkuk", kayit.Id).Select(k => new[] {
                (i++).ToString(Inv), k.Metin("aciklama"),
                Tr.TarihBicim(k["bas_tarih"]) + " – " + Tr.TarihBicim(k["bit_tarih"]),
                Tr.SayiKisa(k["miktar"], 3) + " " + k.Metin("birim"),
                Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["tutar"])}), [0, 3, 4, 5]);
        b.Toplamlar([
            ("Matrah", Tr.ParaBicim(kayit["matrah"])),
            ("KDV (%" + Tr.SayiKisa(kayit["kdv_orani"], 4) + ")", Tr.ParaBicim(kayit["kdv_tutar"])),
            ("Genel toplam", Tr.ParaBicim(kayit["toplam"]))]);
        b.Not("Yalnız " + Tr.Yaziyla(kayit["toplam"]) + ". Kira, günlük stok bakiyelerinin toplamı (stok-gün) üzerinden hesaplanmıştır. Bu belge bilgilendirme amaçlıdır; resmi fatura e-Fatura / e-Arşiv olarak ayrıca düzenlenir.");
        var iban = app.Ayar("firma_iban");
        if (!string.IsNullOrWhiteSpace(iban))
        {
            // Spaces are stripped so the grouping below starts from raw characters.
            var temiz = iban.Replace(" ", "", StringComparison.Ordinal);
            // The count (length + 3) / 4 rounds up, so the last group may be shorter; a
            // 26-character IBAN gives seven groups, six of four characters and one of two.
            var parca = string.Join(" ", Enumerable.Range(0, (temiz.Length + 3) / 4).Select(n => temiz.Substring(n * 4, Math.Min(4, temiz.Length - n * 4))));
            b.Not("Ödeme için IBAN: **" + parca + "**");
        }
    }

    // ---- Toplama listesi (forkliftçi fişi) ---------------------------------
    public static void ToplamaListesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var musteri = app.Bul("musteri", kayit.Tam("musteri_id"));
        // Kd.ToplamaListesi returns both the pallet-level pick rows and the per-lot summary that
        // feeds the second table.
        var (satirlar, ozet) = Kd.ToplamaListesi(app, kayit);
        b.IkiSutun(
            s => s.TanimTablosu([("Fiş no", "**" + kayit.Metin("no") + "**"), ("Emanetçi", musteri?.Metin("unvan")),
                ("Yükleme tarihi", Tr.TarihSaatBicim(kayit["tarih_saat"]))]),
            s => s.TanimTablosu([("Plaka", kayit.Metin("plaka")), ("Malı alan / gideceği yer", (kayit.Metin("alici_unvan") + " · " + kayit.Metin("gidecegi_yer")).Trim(' ', '·')),
                ("Toplam kasa", Tr.SayiBicim(kayit["toplam_kasa"]))]));
        // Any status other than "planlandi" adds a warning that the list reflects the pallets
        // currently on the map.
        if (kayit.Metin("durum") != "planlandi")
            b.Not("**Not:** Fiş durumu \"" + app.Goster("cikis_fisi", "durum", kayit["durum"]) + "\"; liste haritadaki güncel paletlere göre hazırlanmıştır.");
        int i = 1;
        var satirlarTablo = satirlar.Select(s =>
        {
            var palet = s.Palet;
            // Remaining cases are the pallet's count minus the cases to take; a pallet of 40 with
            // 15 to take prints "paletten 25 kasa kalır", and nothing is printed at zero or below.
            var kalan = palet.Tam("kasa_adedi") - s.Al;
            return new[] {
                (i++).ToString(Inv), "**" + (s.Oda?.Metin("kod") ?? "") + "**",
                "**" + palet.Metin("satir") + "-" + palet.Tam("sutun").ToString("00", Inv) + "**",
                palet.Tam("kat").ToString(Inv), palet.Metin("palet_no"),
                s.Lot.Metin("no") + "\n" + app.GorunumAdi("urun", s.Lot.Tam("urun_id")),
                Tr.SayiBicim(palet["kasa_adedi"]),
                "**" + Tr.SayiBicim(s.Al) + "**" + (kalan > 0 ? "\npaletten " + Tr.SayiBicim(kalan) + " kasa kalır" : ""), "□"};
        }).ToList();
        // With no pallets found, a two-cell message row keeps the table from being printed empty.
        if (satirlarTablo.Count == 0)
            satirlarTablo.Add([string.Empty, "Haritada bu fişin partilerine ait palet bulunamadı; paletleri yerleşim haritasından yerleştirin ya da odadan elle toplayın."]);
        BelgeServisi.TabloYaz(b, ["#", "Oda", "Göz", "Kat", "Palet", "Parti / ürün", "Paletteki kasa", "Alınacak kasa", "Alındı"],
            satirlarTablo, [0, 3, 6, 7]);
        b.Bolum("Parti özeti");
        BelgeServisi.TabloYaz(b, ["Parti", "Ürün", "Oda", "İstenen kasa", "Haritadan", "Haritada eksik"],
            ozet.Select(o => new[] { o.Lot.Metin("no"), app.GorunumAdi("urun", o.Lot.Tam("urun_id")), o.Oda?.Metin("kod") ?? "",
                Tr.SayiBicim(o.Istenen), Tr.SayiBicim(o.Haritadan), o.Eksik > 0 ? "**" + Tr.SayiBicim(o.Eksik) + "**" : "0" }), [3, 4, 5]);
        b.Not("Sıra: oda, sıra, sütun; aynı gözde üst kattan alta. \"Haritada eksik\" sütunu, haritaya yerleştirilmemiş kasaları gösterir.");
        b.Imzalar(new Imza("Toplayan (forklift)"), new Imza("Depo sorumlusu"));
    }

    // ---- Ürün kanıt raporu -------------------------------------------------
    public static void KanitRaporu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // The evidence data is saved before any output, so the verification code printed below
        // matches the stored record.
        var veri = Kd.KanitVerisiHesapla(app, kayit);          // önce hesapla, sonra rapor
        Kd.KanitKaydet(app, veri);
        var musteri = app.Bul("musteri", kayit.Tam("musteri_id"));
        var urun = app.Bul("urun", kayit.Tam("urun_id"));
        var durum = app.Goster("lot", "durum", kayit["durum"]);
        // Name and variety are joined and trimmed so a missing part leaves no leading or trailing
        // space; quality is appended only when set.
        var urunMetni = ((urun?.Metin("ad") ?? "") + " " + (urun?.Metin("cesit") ?? "")).Trim()
                        + (Cevir.Bos(kayit["kalite"]) ? "" : " · " + app.Goster("lot", "kalite", kayit["kalite"]));
        b.IkiSutun(
            sol => sol.Kutu("Parti", k => k.TanimTablosu([
                ("Parti no", "**" + kayit.Metin("no") + "**"), ("Emanetçi", musteri?.Metin("unvan")),
                ("Ürün / kalite", urunMetni),
                ("Giren / kalan", Tr.SayiBicim(kayit["giris_kasa"]) + " kasa, " + Tr.SayiBicim(kayit["giris_kg"]) + " kg / " + Tr.SayiBicim(kayit["kalan_kasa"]) + " kasa, " + Tr.SayiBicim(kayit["kalan_kg"]) + " kg"),
                ("Durum", durum + (Cevir.Bos(kayit["kunye_no"]) ? "" : " · Künye " + kayit.Metin("kunye_no")))])),
            sag => sag.Kutu("Rapor", k => k.TanimTablosu([
                ("Dönem", Tr.TarihSaatBicim(veri.Bas) + " – " + Tr.TarihSaatBicim(veri.Bit)),
                ("Oda(lar)", string.Join(" → ", veri.Donemler.Select(d => d.OdaKodu))),
                ("Doğrulama kodu", "**" + veri.Kod + "**")])));

        b.Bolum("Odalar ve hedef aralıklar");
        BelgeServisi.TabloYaz(b, ["Oda", "Bulunduğu dönem", "Hedef sıcaklık / nem", "Ölçüm", "Sıcaklık en düşük / en yüksek / ort.", "Aralık dışı"],
            veri.Donemler.Select((d, i) =>
            {
                // Only measurements with a temperature are used; the average is sum over count,
                // and a period with none shows a dash.
                var sicakliklar = veri.Olcumler.Where(o => o.Tam("_donem") == i && o["sicaklik_c"] != null).Select(o => o.Ondalik("sicaklik_c")).ToList();
                return new[] {
                    "**" + d.OdaKodu + "** " + (d.Oda?.Metin("ad") ?? ""),
                    Tr.TarihSaatBicim(d.Bas) + " – " + Tr.TarihSaatBicim(d.Bit),
                    HedefAralik(d.Oda?["hedef_sicaklik_min"], d.Oda?["hedef_sicaklik_max"], "°C") + "\nNem " + HedefAralik(d.Oda?["hedef_nem_min"], d.Oda?["hedef_nem_max"], "%"),
                    d.Olcum.ToString(Inv),
                    sicakliklar.Count > 0 ? TekOndalik(sicakliklar.Min()) + " / " + TekOndalik(sicakliklar.Max()) + " / " + TekOndalik(sicakliklar.Sum() / sicakliklar.Count) : "—",
                    d.Disari > 0 ? "**" + d.Disari.ToString(Inv) + "**" : "0"};
            }), [3, 4, 5]);

        b.Bolum("Özet");
        var ozet = new List<(string, string)>
        {
            ("Ölçüm sayısı", "**" + Tr.SayiBicim(veri.Sayi) + "**"),
            ("Sıcaklık (en düşük / en yüksek / ortalama)", veri.Sic != null ? TekOndalik(veri.Sic.Min) + " / " + TekOndalik(veri.Sic.Max) + " / " + TekOndalik(veri.Sic.Ort) + " °C" : "—"),
            ("Nem (en düşük / en yüksek / ortalama)", veri.Nem != null ? "%" + TekOndalik(veri.Nem.Min) + " / %" + TekOndalik(veri.Nem.Max) + " / %" + TekOndalik(veri.Nem.Ort) : "—")};
        // The ethylene row appears only when a maximum exists.
        if (veri.EtilenMax is { } etil) ozet.Add(("Etilen (en yüksek)", Tr.SayiKisa(etil, 2) + " ppm"));
        ozet.Add(("Hedef aralık dışı ölçüm", veri.Disari > 0 ? "**" + veri.Disari.ToString(Inv) + "**" : "0"));
        ozet.Add(("Hedefte ölçüm oranı", "**" + (veri.Uyum is { } u ? "%" + Tr.SayiKisa(u, 1) : "—") + "**"));
        // The longest gap between measurements is shown in hours, with the number of gaps over 12
        // hours appended only when there is at least one.
        ozet.Add(("En uzun ölçüm aralığı", Tr.SayiKisa(veri.EnUzunSaat, 1) + " saat" + (veri.UzunBosluk > 0 ? " · 12 saati aşan " + veri.UzunBosluk.ToString() + " boşluk" : "")));
        b.TanimTablosu(ozet);

        b.Bolum("Sıcaklık seyri");
        var svg = Kd.SicaklikGrafigi(veri);
        // An empty SVG string from Kd.SicaklikGrafigi means there were no temperature readings to
        // plot.
        if (svg.Length > 0) b.Svg(svg); else b.Not("Dönemde sıcaklık ölçümü yok.");
        b.Not("Yeşil bant: oda hedef sıcaklık aralığı · kesikli çizgi: oda transferi · kırmızı nokta: aralık dışı ölçüm.");

        // Günlük/haftalık özet
        var gun = Math.Max(1, Tr.GunFarki(veri.Bas, veri.Bit) + 1);
        // Periods longer than 62 days are summarised by week instead of by day.
        var haftalik = gun > 62;
        // When a room appears in several periods, the code from its first period is used.
        var odaKod = veri.Donemler.GroupBy(d => d.OdaId).ToDictionary(g => g.Key, g => g.First().OdaKodu);
        var gruplar = veri.Olcumler.GroupBy(o =>
        {
            // The measurement's day text is parsed as yyyy-MM-dd, the same form used for the group
            // key.
            var t = DateTime.ParseExact(Kd.Gun(o.Metin("tarih_saat")), "yyyy-MM-dd", Inv);
            // In weekly mode the date moves back IsoGun(t) - 1 days, so a day numbered 3 is keyed
            // two days earlier, on the day numbered 1.
            if (haftalik) t = t.AddDays(-(Tr.IsoGun(t) - 1));
            // The key combines day and room id; the ordinal sort orders by date first, then by
            // room id as text, so room 10 sorts before room 2 on the same date.
            return t.ToString("yyyy-MM-dd", Inv) + "|" + o.Tam("oda_id").ToString(Inv);
        }).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        if (gruplar.Count > 0)
        {
            b.Bolum((haftalik ? "Haftalık" : "Günlük") + " ölçüm özeti");
            BelgeServisi.TabloYaz(b, [haftalik ? "Hafta" : "Gün", "Oda", "Ölçüm", "En düşük °C", "En yüksek °C", "Ort. °C", "Ort. nem", "Aralık dışı"],
                gruplar.Select(g =>
                {
                    // The key is split back into its date part and its room id part.
                    var p = g.Key.Split('|');
                    var olcumler = g.ToList();
                    var sicakliklar = olcumler.Where(o => o["sicaklik_c"] != null).Select(o => o.Ondalik("sicaklik_c")).ToList();
                    var nem = olcumler.Where(o => o["nem_yuzde"] != null).Select(o => o.Ondalik("nem_yuzde")).ToList();
                    // The out-of-range figure is the sum of the flag column over the group.
                    var disari = olcumler.Sum(o => o.Tam("aralik_disi"));
                    return new[] {
                        Tr.TarihBicim(p[0]) + (haftalik ? " haftası" : ""),
                        odaKod.TryGetValue(Cevir.Tam(p[1]), out var kod) ? kod : "",
                        olcumler.Count.ToString(Inv),
                        sicakliklar.Count > 0 ? TekOndalik(sicakliklar.Min()) : "—",
                        sicakliklar.Count > 0 ? TekOndalik(sicakliklar.Max()) : "—",
                        sicakliklar.Count > 0 ? TekOndalik(sicakliklar.Sum() / sicakliklar.Count) : "—",
                        nem.Count > 0 ? "%" + TekOndalik(nem.Sum() / nem.Count) : "—",
                        disari > 0 ? "**" + disari.ToString(Inv) + "**" : "0"};
                }), [2, 3, 4, 5, 6, 7]);
        }
        else b.Not("**Bu dönemde partinin bulunduğu odalarda ölçüm kaydı yok.**");

        // Only the first 40 flagged measurements are listed; the heading mentions the limit only
        // when the report's total exceeds 40.
        var disListe = veri.Olcumler.Where(o => o.Tam("aralik_disi") != 0).Take(40).ToList();
        if (disListe.Count > 0)
        {
            b.Bolum("Hedef aralık dışındaki ölçümler" + (veri.Disari > 40 ? " (ilk 40)" : ""));
            BelgeServisi.TabloYaz(b, ["Zaman", "Oda", "Sıcaklık", "Nem", "Kaynak", "Not / müdahale"],
                disListe.Select(o => new[] {
                    Tr.TarihSaatBicim(o["tarih_saat"]), odaKod.TryGetValue(o.Tam("oda_id"), out var kd) ? kd : "",
                    TekOndalik(o["sicaklik_c"]) + " °C", o["nem_yuzde"] != null ? "%" + TekOndalik(o["nem_yuzde"]) : "—",
                    app.Goster("olcum", "kaynak", o["kaynak"]), o.Metin("not")}), [2, 3]);
        }

        b.Bolum("Sensör kalibrasyonu");
        var odaIdleri = veri.Donemler.Select(d => d.OdaId).ToList();
        var bitGun = Kd.Gun(veri.Bit);
        // One placeholder is generated per room id; the parameters are the topic, the end day and
        // then the room ids in the same order, and facility-wide rows with a null room are matched
        // as well.
        var takip = app.Db.Satirlar("SELECT * FROM `tesis_takip` WHERE `konu` = ? AND `yapilma_tarihi` <= ? AND (`oda_id` IS NULL OR `oda_id` IN ("
            + string.Join(",", odaIdleri.Select(_ => "?")) + ")) ORDER BY `yapilma_tarihi` DESC LIMIT 5",
            new List<object?> { "sensor_kalibrasyon", bitGun }.Concat(odaIdleri.Cast<object?>()).ToList());
        if (takip.Count > 0)
            BelgeServisi.TabloYaz(b, ["Kapsam", "Kalibrasyon", "Sonraki", "Firma / belge"],
                takip.Select(t =>
                {
                    // Dates are compared as ordinal text, which orders correctly because both
                    // sides are yyyy-MM-dd strings; a next-due date before the report's end day is
                    // marked as expired.
                    var gecikmis = !Cevir.Bos(t["sonraki_tarih"]) && string.CompareOrdinal(t.Metin("sonraki_tarih"), bitGun) < 0;
                    return new[] {
                        Cevir.Bos(t["oda_id"]) ? "Tüm tesis" : odaKod.TryGetValue(t.Tam("oda_id"), out var kd) ? kd : "",
                        Tr.TarihBicim(t["yapilma_tarihi"]), Tr.TarihBicim(t["sonraki_tarih"]) + (gecikmis ? " **(süresi geçmiş)**" : ""),
                        (t.Metin("firma") + " " + t.Metin("belge_no")).Trim()};
                }), []);
        else b.Not("Bu odalar için kayıtlı sensör kalibrasyonu bulunamadı (Bakım ve belge takibi).");

        b.Kutu("Doğrulama", ["Doğrulama kodu **" + veri.Kod + "**; rapor dönemindeki oda geçmişi ile ölçüm kayıtlarının (kayıt numarası, zaman ve değerler) SHA-256 özetinden üretilmiştir. Programda ölçüm değerleri sonradan değiştirilemez; kod, " + app.Tanim.Ad + " › Depo › Kanıt raporu doğrulama ekranında aynı kayıtlarla yeniden hesaplanarak denetlenebilir."]);
        b.Not("Ölçümler depo personelinin ölçüm turlarından ve veri kaydedici aktarımlarından alınmıştır. Bu rapor ortam koşullarının kaydını özetler; ürünün kalitesi ve fire nedenleri hakkında tek başına kesin hüküm niteliği taşımaz.");
        b.Imzalar(new Imza("Depo / oda sorumlusu"), new Imza("Emanetçi", musteri?.Metin("unvan")));
    }
}
