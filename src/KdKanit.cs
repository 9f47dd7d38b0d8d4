/*
 * Checks room readings when they are saved and flags any that fall outside the room's target, and
 * lists warnings about what a room holds. It builds a lot's evidence report, stores it, verifies a
 * code by recomputing it, draws a temperature chart and sets facility due dates. OlcumOnce fixes
 * each reading's aralik_disi flag at save time, and KanitVerisiHesapla later counts those stored
 * flags rather than re-checking targets. KanitVerisiHesapla splits the period into room stays
 * using transfers, collects each stay's readings and hashes a fixed text of both into the code.
 * KanitKaydet stores that code, KanitDogrula recomputes it over the stored bounds and compares,
 * and SicaklikGrafigi draws only from the resulting KanitVerisi.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using CY.Veri;

namespace FenriFen;

/// <summary>Room measurements and warnings, the evidence report and the facility register.</summary>
public static partial class Kd
{
    /// <summary>
    /// The room, the time and the three values are locked after saving; fields outside this list,
    /// such as a note, may still change.
    /// </summary>
    static readonly string[] OlcumDegerleri = ["oda_id", "tarih_saat", "sicaklik_c", "nem_yuzde", "etilen_ppm"];

    /// <summary>
    /// Tries the exact "yyyy-MM-dd HH:mm:ss" form first, then falls back to an invariant-culture
    /// parse, which throws on text it cannot read.
    /// </summary>
    static DateTime Zaman(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.None, out var t) ? t : DateTime.Parse(s, Inv);

    /// <summary>
    /// True only when the reading has a value and a bound is both set and crossed; an unset bound
    /// is skipped. With min 0 and max 4, a value of 5 is true; with only min 0 set, 5 is false.
    /// </summary>
    static bool Disarida(Kayit o, Kayit oda, string alan, string hedef) => !Cevir.Bos(o[alan])
        && (!Cevir.Bos(oda[hedef + "_min"]) && o.Ondalik(alan) < oda.Ondalik(hedef + "_min")
            || !Cevir.Bos(oda[hedef + "_max"]) && o.Ondalik(alan) > oda.Ondalik(hedef + "_max"));

    /// <summary>A reading is flagged when outside the room's target; its values are locked once saved (a note may change).</summary>
    public static void OlcumOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        if (eski != null)
        {
            // A change to any locked field rejects the whole update, even if the note changed too.
            if (OlcumDegerleri.Any(a => Degisti(o, eski, a))) throw new Hata("Ölçüm değeri sonradan değiştirilemez.");
            // Copies the stored flag rather than recomputing it, so a later change to the room's
            // targets never rewrites an old reading's verdict.
            o["aralik_disi"] = eski["aralik_disi"];
            return;
        }
        // A reading with no time takes the current time.
        if (Cevir.Bos(o["tarih_saat"])) o["tarih_saat"] = Tr.Simdi();
        var oda = app.Bul("oda", o.Tam("oda_id")) ?? throw new Hata("Ölçüm için oda seçilmeli.");
        // At least one value is required. A reading with only ethylene is accepted, but it is
        // never flagged, because the next line checks only temperature and humidity.
        if (Cevir.Bos(o["sicaklik_c"]) && Cevir.Bos(o["nem_yuzde"]) && Cevir.Bos(o["etilen_ppm"])) throw new Hata("Ölçüm değeri girilmeli.");
        o["aralik_disi"] = Disarida(o, oda, "sicaklik_c", "hedef_sicaklik") || Disarida(o, oda, "nem_yuzde", "hedef_nem") ? 1L : 0L;
    }

    public static void OlcumSilOnce(Kayit o, Uygulama app)
    {
        // Only the role is checked; the row's content plays no part in whether it may be deleted.
        if (!app.Kimlik.RolIzinli("yonetici")) throw new Hata("Ölçüm kaydını yalnız yönetici silebilir.");
    }

    /// <summary>Warnings about what the room holds: ethylene, temperature targets, storage time, maintenance.</summary>
    public static List<string> OdaUyumUyarilari(Uygulama app, Kayit oda)
    {
        var uyarilar = new List<string>();
        // Only lots in depoda or kismi_cikis count. An empty room returns no warnings at all, not
        // even the maintenance one.
        var lotlar = app.Listele("lot", new Kosul { ["oda_id"] = oda.Id, ["durum"] = new[] { "depoda", "kismi_cikis" } });
        if (lotlar.Count == 0) return uyarilar;
        // Each product is looked up once; ids that no longer resolve are dropped by OfType.
        var urunler = lotlar.Select(l => l.Tam("urun_id")).Distinct().Select(id => app.Bul("urun", id)).OfType<Kayit>().ToList();
        string Ad(Kayit u) => (u.Metin("ad") + " " + u.Metin("cesit")).Trim();
        string Aralik(Kayit k) => Tr.SayiKisa(k["hedef_sicaklik_min"]) + " – " + Tr.SayiKisa(k["hedef_sicaklik_max"]) + " °C";

        var ureten = urunler.Where(u => u.Metin("etilen_sinifi") == "uretici").Select(Ad).ToList();
        var hassas = urunler.Where(u => u.Metin("etilen_sinifi") == "hassas").Select(Ad).ToList();
        // Warns only when both an ethylene-producing and an ethylene-sensitive product share the
        // room.
        if (ureten.Count > 0 && hassas.Count > 0)
            uyarilar.Add("Etilen uyumsuzluğu: etilene hassas " + string.Join(", ", hassas) + ", etilen üreten "
                         + string.Join(", ", ureten) + " ile aynı odada.");
        var hedefli = new[] { "hedef_sicaklik_min", "hedef_sicaklik_max" };
        // Both room bounds and both product bounds must be set. The check warns only when the
        // ranges do not overlap at all: product 10–13 against room 0–4 warns, but ranges that
        // merely touch do not.
        if (hedefli.All(a => !Cevir.Bos(oda[a])))
            foreach (var u in urunler.Where(u => hedefli.All(a => !Cevir.Bos(u[a]))))
                if (u.Ondalik("hedef_sicaklik_max") < oda.Ondalik("hedef_sicaklik_min") || u.Ondalik("hedef_sicaklik_min") > oda.Ondalik("hedef_sicaklik_max"))
                    uyarilar.Add(Ad(u) + " için hedef sıcaklık (" + Aralik(u) + ") oda hedefiyle (" + Aralik(oda) + ") örtüşmüyor.");
        foreach (var l in lotlar)
        {
            var u = urunler.FirstOrDefault(x => x.Id == l.Tam("urun_id"));
            var enFazla = u?.Tam("onerilen_max_gun") ?? 0;
            // A missing product or an unset maximum gives 0 and skips the check, as does a lot
            // whose days in store are unknown.
            if (enFazla > 0 && LotDepodaGun(app, l) is { } gun && gun > enFazla)
                uyarilar.Add(l.Metin("no") + " (" + Ad(u!) + ") " + gun + " gündür depoda; önerilen en fazla " + enFazla + " gün.");
        }
        if (oda.Metin("durum") == "bakimda") uyarilar.Add("Oda bakımda, ancak içinde " + lotlar.Count + " açık parti var.");
        return uyarilar;
    }

    // ---------------------------------------------------------------- evidence report

    /// <summary>
    /// The lot's room stays in the period (from its entry, or the given bounds, to its last exit or
    /// now) with the readings of each room during the stay, their summary, and the verification code:
    /// a SHA-256 of the period's room history and readings (id, time, values; notes excluded).
    /// </summary>
    public static KanitVerisi KanitVerisiHesapla(Uygulama app, Kayit lot, string? bas = null, string? bit = null)
    {
        var fisZamani = lot.Tam("giris_fisi_id") > 0 ? app.Bul("giris_fisi", lot.Tam("giris_fisi_id"))?.Metin("tarih_saat") : null;
        // The start comes from the given bound, else the entry slip time, else midnight of the
        // entry day.
        var b = !string.IsNullOrEmpty(bas) ? bas
            : !string.IsNullOrEmpty(fisZamani) ? fisZamani : Gun(lot.Metin("giris_tarihi")) + " 00:00:00";
        // The end comes from the given bound, else the last completed exit of a closed lot, else
        // now.
        var e = !string.IsNullOrEmpty(bit) ? bit
            : lot.Metin("durum") == "kapandi" && LotSonCikis(app, lot.Id) is { } cikis ? cikis : Tr.Simdi();

        // Times are compared as strings here, which orders them correctly only while every value
        // shares one fixed-width format.
        var transferler = app.Listele("oda_transfer", new Kosul { ["lot_id"] = lot.Id }, "tarih_saat ASC, id ASC");
        // The starting room is the target of the last transfer at or before the start. Failing
        // that, it is the source of the first transfer, where the lot stood before any move, and
        // otherwise the lot's current room.
        var ilkOda = transferler.LastOrDefault(t => string.CompareOrdinal(t.Metin("tarih_saat"), b) <= 0)?.Tam("hedef_oda_id")
                     ?? transferler.FirstOrDefault()?.Tam("kaynak_oda_id") ?? lot.Tam("oda_id");
        var kalislar = new List<(long Oda, string Bas)> { (ilkOda, b) };
        // Each transfer strictly after the start and no later than the end opens a new stay.
        foreach (var t in transferler)
            if (string.CompareOrdinal(t.Metin("tarih_saat"), b) > 0 && string.CompareOrdinal(t.Metin("tarih_saat"), e) <= 0)
                kalislar.Add((t.Tam("hedef_oda_id"), t.Metin("tarih_saat")));
        var odaBul = Onbellek(app, "oda");
        var donemler = kalislar.Select((k, i) =>
        {
            var oda = odaBul(k.Oda);
            // Each stay ends where the next begins and the last ends at e. A room that cannot be
            // found is shown as "#" plus its id.
            return new KanitDonemi(k.Oda, oda?.Metin("kod") ?? "#" + k.Oda, oda, k.Bas, i + 1 < kalislar.Count ? kalislar[i + 1].Bas : e);
        }).ToList();

        var olcumler = new List<Kayit>();
        for (var i = 0; i < donemler.Count; i++)
        {
            var d = donemler[i];
            // Every stay is half-open except the last, so a reading at the exact moment of a
            // transfer counts once, in the new room, and a reading exactly at e is still included.
            foreach (var o in app.Db.Satirlar("SELECT * FROM `olcum` WHERE `oda_id` = ? AND `tarih_saat` >= ? AND `tarih_saat` "
                         + (i == donemler.Count - 1 ? "<=" : "<") + " ? ORDER BY `tarih_saat`, `id`", [d.OdaId, d.Bas, d.Bit]))
            {
                o["_donem"] = (long)i;
                olcumler.Add(o);
                d.Olcum++;
                if (o.Tam("aralik_disi") != 0) d.Disari++;
            }
        }

        // Returns null when no reading has the field, so an absent summary differs from a zero
        // one.
        DegerOzeti? Ozet(string alan)
        {
            var v = olcumler.Where(o => !Cevir.Bos(o[alan])).Select(o => o.Ondalik(alan)).ToList();
            return v.Count == 0 ? null : new DegerOzeti(v.Min(), v.Max(), Yuvarla(v.Average()));
        }
        var etilen = olcumler.Where(o => !Cevir.Bos(o["etilen_ppm"])).Select(o => o.Ondalik("etilen_ppm")).ToList();
        var zamanlar = olcumler.Select(o => Zaman(o.Metin("tarih_saat"))).OrderBy(t => t).ToList();
        // Gaps in hours between consecutive readings. Readings at 08:00 and 22:30 give 14.5, which
        // counts as a long gap because it exceeds 12.
        var bosluklar = zamanlar.Zip(zamanlar.Skip(1), (x, y) => (decimal)(y - x).TotalHours).ToList();
        var disari = olcumler.Count(o => o.Tam("aralik_disi") != 0);

        // Formats values invariantly with no trailing zeros, so 4.50 and 4.5 hash alike; an empty
        // value hashes as "".
        string N(Kayit o, string alan) => Cevir.Bos(o[alan]) ? "" : o.Ondalik(alan).ToString("0.##########", Inv);
        // Any change to this text's fields, order or layout changes every code, and all stored
        // reports would then verify as degismis.
        var metin = new StringBuilder();
        metin.Append("lot=").Append(lot.Id).Append("\nbas=").Append(b).Append("\nbit=").Append(e).Append('\n');
        for (var i = 0; i < donemler.Count; i++)
            metin.Append("d=").Append(i).Append(';').Append(donemler[i].OdaId).Append(';').Append(donemler[i].Bas).Append(';').Append(donemler[i].Bit).Append('\n');
        foreach (var o in olcumler)
            metin.Append("o=").Append(o.Id).Append(';').Append(o.Metin("tarih_saat")).Append(';').Append(o.Tam("oda_id")).Append(';')
                .Append(N(o, "sicaklik_c")).Append(';').Append(N(o, "nem_yuzde")).Append(';').Append(N(o, "etilen_ppm")).Append('\n');
        // The code keeps the first 12 uppercase hex digits of the hash, formatted XXXX-XXXX-XXXX.
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(metin.ToString())));

        return new KanitVerisi
        {
            Lot = lot, Bas = b, Bit = e, Donemler = donemler, Olcumler = olcumler,
            Sayi = olcumler.Count, Disari = disari, Sic = Ozet("sicaklik_c"), Nem = Ozet("nem_yuzde"),
            EtilenMax = etilen.Count > 0 ? etilen.Max() : null,
            Uyum = olcumler.Count > 0 ? Yuvarla((olcumler.Count - disari) * 100m / olcumler.Count, 1) : null,
            EnUzunSaat = bosluklar.Count > 0 ? Yuvarla(bosluklar.Max(), 1) : 0,
            UzunBosluk = bosluklar.Count(x => x > 12),
            Kod = hex[..4] + "-" + hex[4..8] + "-" + hex[8..12],
        };
    }

    /// <summary>Stores the report (once per code) and writes its code on the lot.</summary>
    public static void KanitKaydet(Uygulama app, KanitVerisi veri)
    {
        // A code already stored adds no second row, but the lot's code is still written below.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `kanit_rapor` WHERE `kod` = ?", veri.Kod) == 0)
            app.Kaydet("kanit_rapor", new Kayit
            {
                ["kod"] = veri.Kod, ["lot_id"] = veri.Lot.Id, ["bas"] = veri.Bas, ["bit"] = veri.Bit,
                ["oda_kodlari"] = string.Join(" → ", veri.Donemler.Select(d => d.OdaKodu)),
                ["olcum_sayisi"] = (long)veri.Sayi, ["aralik_disi"] = (long)veri.Disari,
            }, null, null, KaydetSecenek.SessizSecenek);
        app.Db.Guncelle("lot", new Kayit { ["kanit_rapor_kodu"] = veri.Kod }, veri.Lot.Id);
    }

    /// <summary>Recomputes a stored report from today's records: gecerli, degismis, yok or gecersiz (dashes and case ignored).</summary>
    public static KanitDogrulama KanitDogrula(Uygulama app, string kod)
    {
        // Dashes and whitespace are removed and the rest uppercased; exactly 12 letters or digits
        // must remain.
        var temiz = new string((kod ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        if (temiz.Length != 12 || !temiz.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9'))
            return new KanitDogrulama("gecersiz", (kod ?? "").Trim());
        var bicimli = temiz[..4] + "-" + temiz[4..8] + "-" + temiz[8..];
        // If several rows share the code, the earliest one is used.
        var rapor = app.Db.Satir("SELECT * FROM `kanit_rapor` WHERE `kod` = ? ORDER BY `id` LIMIT 1", bicimli);
        var lot = rapor == null ? null : app.Bul("lot", rapor.Tam("lot_id"));
        if (rapor == null || lot == null) return new KanitDogrulama("yok", bicimli);
        // Recomputes over the stored bounds. Any added, deleted or edited reading in the period,
        // or a changed room history, yields a different code and so degismis; edited notes do not.
        var veri = KanitVerisiHesapla(app, lot, rapor.Metin("bas"), rapor.Metin("bit"));
        return new KanitDogrulama(veri.Kod == bicimli ? "gecerli" : "degismis", bicimli, rapor, lot, veri);
    }

    /// <summary>Temperature over the report period as SVG: target bands per stay, dashed transfers, red out-of-range dots; "" without readings.</summary>
    public static string SicaklikGrafigi(KanitVerisi veri)
    {
        var noktalar = veri.Olcumler.Where(o => !Cevir.Bos(o["sicaklik_c"]))
            .Select(o => (T: Zaman(o.Metin("tarih_saat")), C: o.Ondalik("sicaklik_c"), Disari: o.Tam("aralik_disi") != 0))
            .OrderBy(n => n.T).ToList();
        if (noktalar.Count == 0) return "";
        var t0 = Zaman(veri.Bas);
        var t1 = Zaman(veri.Bit);
        // A zero or backward span is widened to one hour, so X never divides by zero.
        if (t1 <= t0) t1 = t0.AddHours(1);
        var hedefler = veri.Donemler.SelectMany(d => new[] { d.Oda?["hedef_sicaklik_min"], d.Oda?["hedef_sicaklik_max"] })
            .Where(x => !Cevir.Bos(x)).Select(x => Cevir.Ondalik(x));
        var degerler = noktalar.Select(n => n.C).Concat(hedefler).ToList();
        // Readings of 2.3–5.8 with targets 0 and 4 give yAlt -1 and yUst 7. The two are always at
        // least 2 apart, so Y never divides by zero.
        decimal yAlt = Math.Floor(degerler.Min()) - 1, yUst = Math.Ceiling(degerler.Max()) + 1;
        const double X0 = 50, X1 = 710, Y0 = 20, Y1 = 210;
        // Clamping pins any point outside the period to the left or right edge of the plot.
        double X(DateTime t) => X0 + (X1 - X0) * Math.Clamp((t - t0).TotalSeconds / (t1 - t0).TotalSeconds, 0, 1);
        // Flipped because SVG y grows downward, so higher temperatures sit nearer Y0.
        double Y(decimal c) => Y1 - (Y1 - Y0) * (double)((c - yAlt) / (yUst - yAlt));
        string F(double v) => v.ToString("0.#", Inv);

        var svg = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 720 240\" width=\"720\" height=\"240\" font-family=\"sans-serif\" font-size=\"10\">");
        svg.Append($"<rect x=\"{F(X0)}\" y=\"{F(Y0)}\" width=\"{F(X1 - X0)}\" height=\"{F(Y1 - Y0)}\" fill=\"none\" stroke=\"#d1d5db\"/>");
        for (var i = 0; i < veri.Donemler.Count; i++)
        {
            var d = veri.Donemler[i];
            double xa = X(Zaman(d.Bas)), xb = X(Zaman(d.Bit));
            var min = d.Oda?["hedef_sicaklik_min"];
            var max = d.Oda?["hedef_sicaklik_max"];
            if (!Cevir.Bos(min) || !Cevir.Bos(max))
            {
                // A missing max stretches the band to the top and a missing min to the bottom.
                double ya = Cevir.Bos(max) ? Y0 : Y(Cevir.Ondalik(max)), yb = Cevir.Bos(min) ? Y1 : Y(Cevir.Ondalik(min));
                svg.Append($"<rect x=\"{F(xa)}\" y=\"{F(ya)}\" width=\"{F(xb - xa)}\" height=\"{F(yb - ya)}\" fill=\"#22c55e\" fill-opacity=\"0.15\"/>");
            }
            // Every stay after the first starts at a transfer, marked by a dashed line.
            if (i > 0) svg.Append($"<line x1=\"{F(xa)}\" y1=\"{F(Y0)}\" x2=\"{F(xa)}\" y2=\"{F(Y1)}\" stroke=\"#6b7280\" stroke-dasharray=\"4 3\"/>");
            // The room code is escaped so that markup characters cannot break the SVG.
            svg.Append($"<text x=\"{F(xa + 3)}\" y=\"{F(Y0 - 6)}\" fill=\"#374151\">{SecurityElement.Escape(d.OdaKodu)}</text>");
        }
        svg.Append("<polyline fill=\"none\" stroke=\"#0e7490\" stroke-width=\"1.5\" points=\"")
            .Append(string.Join(" ", noktalar.Select(n => F(X(n.T)) + "," + F(Y(n.C))))).Append("\"/>");
        foreach (var n in noktalar)
            svg.Append($"<circle cx=\"{F(X(n.T))}\" cy=\"{F(Y(n.C))}\" r=\"2.5\" fill=\"{(n.Disari ? "#dc2626" : "#0e7490")}\"/>");
        svg.Append($"<text x=\"{F(X0 - 4)}\" y=\"{F(Y0 + 4)}\" text-anchor=\"end\">{yUst.ToString(Inv)} °C</text>");
        svg.Append($"<text x=\"{F(X0 - 4)}\" y=\"{F(Y1)}\" text-anchor=\"end\">{yAlt.ToString(Inv)} °C</text>");
        svg.Append($"<text x=\"{F(X0)}\" y=\"228\">{t0.ToString("dd.MM.yyyy HH:mm", Inv)}</text>");
        svg.Append($"<text x=\"{F(X1)}\" y=\"228\" text-anchor=\"end\">{t1.ToString("dd.MM.yyyy HH:mm", Inv)}</text>");
        return svg.Append("</svg>").ToString();
    }

    // ---------------------------------------------------------------- facility register

    /// <summary>The next due date is the last one plus the period.</summary>
    public static void TesisOnce(Kayit k, Kayit? eski)
    {
        var periyot = k.Tam("periyot_gun");
        // Negative periods are rejected. A zero period or a missing done date clears the next
        // date, while day D with a period of 30 gives D+30.
        if (periyot < 0) throw new Hata("Periyot negatif olamaz.");
        var yapilma = Gun(k.Metin("yapilma_tarihi"));
        k["sonraki_tarih"] = periyot > 0 && yapilma.Length > 0 ? GunMetni(Tarih(yapilma).AddDays(periyot)) : null;
    }
}
