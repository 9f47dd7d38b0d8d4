/*
 * Number, text and date helpers used across the class, the hooks that guard customer ledger rows
 * and crate movements, and the result records that other members return. CariOnce and CariSilOnce
 * refuse edits and deletes of ledger rows that carry an accrual or crate-movement link, and
 * normalise hand-entered rows to a single debit or credit amount. AmbalajSonra runs after a crate
 * movement is saved and creates or updates the linked ledger debit for lost crates. AmbalajSilOnce
 * deletes that debit before the movement itself goes.
 */
using System.Globalization;
using CY.Veri;

namespace FenriFen;

/// <summary>The cold-storage warehouse rules: utilities, the customer account and crates.</summary>
public static partial class Kd
{
    /// <summary>
    /// Used wherever dates and decimals are parsed or formatted here, so results do not depend on
    /// the thread's current culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------------------------------------------------------------- utilities

    public static string Metin(object? deger) => deger == null ? "" : Cevir.Metin(deger).Trim();

    /// <summary>
    /// Rounds half away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where Math.Round's
    /// default banker's rounding would give 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal deger, int basamak = 2) => Math.Round(deger, basamak, MidpointRounding.AwayFromZero);

    /// <summary>The calendar day "yyyy-MM-dd" of a date or date-time text; "" when there is none.</summary>
    public static string Gun(string? zaman)
    {
        var s = (zaman ?? "").Trim();
        // Fast path: text that starts with a valid yyyy-MM-dd, such as a date-time with a time
        // part, keeps its first ten characters and is not parsed further.
        if (s.Length >= 10 && DateTime.TryParseExact(s[..10], "yyyy-MM-dd", Inv, DateTimeStyles.None, out _)) return s[..10];
        // Otherwise any invariant-culture date form is accepted and reformatted; empty or
        // unparseable text yields "".
        return DateTime.TryParse(s, Inv, DateTimeStyles.None, out var t) ? t.ToString("yyyy-MM-dd", Inv) : "";
    }

    /// <summary>Row letter to 1-based row number: A → 1, B → 2, AA → 27; 0 when it is not letters.</summary>
    public static int SiraNo(string? harf)
    {
        // Trimmed and upper-cased first, so " ab " is read as "AB".
        var s = (harf ?? "").Trim().ToUpperInvariant();
        var n = 0;
        foreach (var c in s)
        {
            // A single character outside A-Z, such as a digit or an inner space, makes the whole
            // result 0. Empty input also gives 0 because the loop never runs.
            if (c < 'A' || c > 'Z') return 0;
            // Bijective base 26 with no zero digit: "AB" gives 1 × 26 + 2 = 28.
            n = n * 26 + (c - 'A' + 1);
        }
        return n;
    }

    static string Harf(int no)
    {
        var s = "";
        // Inverse of SiraNo. Subtracting 1 before each step handles the missing zero digit: 28
        // gives 'A' + 27 % 26 = 'B', then 27 / 26 = 1 gives 'A', so "AB". A value of 0 or below
        // gives "".
        for (; no > 0; no = (no - 1) / 26) s = (char)('A' + (no - 1) % 26) + s;
        return s;
    }

    /// <summary>
    /// Indexed by customer id modulo the array length (12), so ids 1 and 13 share a colour.
    /// </summary>
    static readonly string[] Renkler =
    [
        "#2563eb", "#16a34a", "#dc2626", "#d97706", "#7c3aed", "#0891b2",
        "#db2777", "#65a30d", "#ea580c", "#4f46e5", "#0d9488", "#a16207",
    ];

    /// <summary>A stable colour per customer for the pallet map; grey when there is no customer.</summary>
    public static string MusteriRengi(Kayit? musteri, long musteriId) =>
        musteriId <= 0 ? "#9ca3af" : Renkler[(int)(musteriId % Renkler.Length)];

    /// <summary>Money (balances, rent) is shown to the manager and the office only.</summary>
    public static bool ParaGorur(Uygulama app) => app.Kimlik.RolIzinli("ofis");

    /// <summary>
    /// Maps the numeric types a field may hold to decimal, and parses text with invariant culture,
    /// so "1.5" is read but "1,5" is not. Anything else gives null, and Degisti then compares as
    /// text.
    /// </summary>
    static decimal? Sayi(object? v) => v switch
    {
        decimal d => d,
        double d => (decimal)d,
        float f => (decimal)f,
        long l => l,
        int i => i,
        string s when decimal.TryParse(s, NumberStyles.Float, Inv, out var d) => d,
        _ => null,
    };

    /// <summary>True when an update changes the field (numbers compared as numbers, text trimmed, null = "").</summary>
    static bool Degisti(Kayit yeni, Kayit? eski, string alan)
    {
        // With no previous record there is nothing to compare, so a field on a new record never
        // counts as changed.
        if (eski == null) return false;
        object? a = yeni[alan], b = eski[alan];
        // If either side is empty, the field changed only when exactly one side is empty.
        if (Cevir.Bos(a) || Cevir.Bos(b)) return Cevir.Bos(a) != Cevir.Bos(b);
        // When both sides read as numbers, 5 and "5.00" count as equal.
        if (Sayi(a) is { } x && Sayi(b) is { } y) return x != y;
        // Fallback: trimmed text compared ordinally, so a difference in case counts as a change.
        return Metin(a) != Metin(b);
    }

    /// <summary>
    /// ParseExact throws FormatException when Gun returns "", so callers must pass a recognisable
    /// date.
    /// </summary>
    static DateTime Tarih(string gun) => DateTime.ParseExact(Gun(gun), "yyyy-MM-dd", Inv);

    static string GunMetni(DateTime t) => t.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Ordinal order of fixed-width yyyy-MM-dd strings matches date order, so this returns the
    /// later day. On a tie, a is returned.
    /// </summary>
    static string EnBuyuk(string a, string b) => string.CompareOrdinal(a, b) >= 0 ? a : b;

    // ---------------------------------------------------------------- customer account

    /// <summary>Σ debit − Σ credit of the customer's ledger; positive means the customer owes.</summary>
    public static decimal MusteriBakiye(Uygulama app, long musteriId) => app.Db.DegerOndalik(
        "SELECT COALESCE(SUM(COALESCE(`borc`,0) - COALESCE(`alacak`,0)),0) FROM `cari_hareket` WHERE `musteri_id` = ?", musteriId);

    /// <summary>
    /// Ledger types that post on the debit side. CariOnce rejects a type that is in neither list.
    /// </summary>
    static readonly string[] BorcTurleri = ["devir_borc", "kasa_bedeli", "tahakkuk_borc"];
    static readonly string[] AlacakTurleri = ["tahsilat", "avans", "devir"];

    public static void CariOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // Rows made from an accrual or a crate movement belong to that record and cannot be edited
        // by hand. The message names the source record.
        if (eski != null && (!Cevir.Bos(eski["tahakkuk_id"]) || !Cevir.Bos(eski["ambalaj_hareket_id"])))
            throw new Hata("Bu hareket " + (Cevir.Bos(eski["tahakkuk_id"]) ? "kasa hareketinden" : "kira tahakkukundan")
                           + " gelir; elle değiştirilemez.");
        var tur = h.Metin("tur");
        var borcMu = BorcTurleri.Contains(tur);
        if (!borcMu && !AlacakTurleri.Contains(tur)) throw new Hata("Cari hareket türü seçilmeli.");
        var tutar = h.Ondalik("tutar");
        // The amount may arrive only as borc or alacak; the larger of the two is taken. For
        // example, borc 0 and alacak 150 gives 150.
        if (tutar <= 0) tutar = Math.Max(h.Ondalik("borc"), h.Ondalik("alacak"));
        if (tutar <= 0) throw new Hata("Tutar sıfırdan büyük olmalı.");
        tutar = Yuvarla(tutar);
        h["tutar"] = tutar;
        // The rounded amount goes to exactly one side, so for a row saved here MusteriBakiye's
        // borc minus alacak equals the signed amount.
        h["borc"] = borcMu ? tutar : 0m;
        h["alacak"] = borcMu ? 0m : tutar;
        if (Cevir.Bos(h["tarih"])) h["tarih"] = Tr.Bugun();
    }

    public static void CariSilOnce(Kayit h, Uygulama app)
    {
        // Deletion is refused for the same linked rows, and the message points the user to the
        // source record.
        if (!Cevir.Bos(h["tahakkuk_id"])) throw new Hata("Bu hareket kira tahakkukundan gelir; tahakkuku iptal edin.");
        if (!Cevir.Bos(h["ambalaj_hareket_id"])) throw new Hata("Bu hareket kasa hareketinden gelir; kasa hareketini silin.");
    }

    // ---------------------------------------------------------------- crates

    /// <summary>Warehouse crates held by the customer; <paramref name="tip"/> null = every type, "" = untyped.</summary>
    public static long AmbalajBakiye(Uygulama app, long musteriId, string? tip)
    {
        // Signed crate count: crates handed out add; empty returns, damaged returns and lost-crate
        // charges subtract; any other direction counts 0. For example, 40 handed out and 15
        // returned gives 25.
        var sql = "SELECT COALESCE(SUM(CASE `yon` WHEN 'bos_verildi' THEN `adet` WHEN 'bos_iade' THEN -`adet` "
                  + "WHEN 'hasarli_iade' THEN -`adet` WHEN 'kayip_bedel' THEN -`adet` ELSE 0 END),0) "
                  + "FROM `ambalaj_hareket` WHERE `musteri_id` = ?";
        if (tip == null) return app.Db.DegerTam(sql, musteriId);
        // An empty type selects rows whose type is NULL or ''. COALESCE is needed because a plain
        // = '' does not match NULL. A null tip applies no type filter at all.
        if (tip.Length == 0) return app.Db.DegerTam(sql + " AND COALESCE(`ambalaj_tipi`,'') = ''", musteriId);
        return app.Db.DegerTam(sql + " AND `ambalaj_tipi` = ?", musteriId, tip);
    }

    /// <summary>Keeps one ledger debit per lost-crate movement, at count × unit charge.</summary>
    public static void AmbalajSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        // Reads the stored row rather than h, so fields that h does not carry are still used.
        var r = app.Bul("ambalaj_hareket", h.Id)!;
        var bagli = app.Db.Satir("SELECT `id` FROM `cari_hareket` WHERE `ambalaj_hareket_id` = ?", r.Id);
        var adet = r.Tam("adet");
        // A movement that is not a lost-crate charge, or has no positive count, must have no
        // debit. Changing the direction of a lost-crate movement therefore removes the debit it
        // had.
        if (r.Metin("yon") != "kayip_bedel" || adet <= 0)
        {
            if (bagli != null) app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `ambalaj_hareket_id` = ?", r.Id);
            return;
        }
        var birim = r.Ondalik("birim_bedel");
        // Without a unit charge of its own, the sector setting kasa_kayip_bedeli is used,
        // defaulting to 120. For example, 3 crates × 120 gives a debit of 360.00.
        if (birim <= 0) birim = app.SektorAyarOndalik("kasa_kayip_bedeli", 120);
        var tutar = Yuvarla(adet * birim);
        var tarih = Cevir.Bos(r["tarih"]) ? Tr.Bugun() : r.Metin("tarih");
        // The "0.##" format drops trailing zeros, so a unit charge of 120.00 reads as 120.
        var aciklama = "Kayıp kasa bedeli: " + adet.ToString(Inv) + " × " + birim.ToString("0.##", Inv);
        // An existing linked row is written through the database layer with borc and alacak set
        // explicitly. CariOnce would refuse it as a hand edit, because the row carries
        // ambalaj_hareket_id. A new row goes through Kaydet as type kasa_bedeli, so CariOnce puts
        // the amount on the debit side.
        if (bagli != null)
            app.Db.Guncelle("cari_hareket", new Kayit
            {
                ["musteri_id"] = r.Tam("musteri_id"), ["tarih"] = tarih, ["tutar"] = tutar,
                ["borc"] = tutar, ["alacak"] = 0m, ["aciklama"] = aciklama,
            }, bagli.Id);
        else
            app.Kaydet("cari_hareket", new Kayit
            {
                ["musteri_id"] = r.Tam("musteri_id"), ["tarih"] = tarih, ["tur"] = "kasa_bedeli",
                ["tutar"] = tutar, ["ambalaj_hareket_id"] = r.Id, ["aciklama"] = aciklama,
            }, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Runs before a crate movement is deleted, so the linked debit, which CariSilOnce would refuse
    /// to delete on its own, goes first.
    /// </summary>
    public static void AmbalajSilOnce(Kayit h, Uygulama app) =>
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE `ambalaj_hareket_id` = ?", h.Id);

    // ---------------------------------------------------------------- result types

    public sealed record Kira
    {
        /// <summary>
        /// The tests expect null when a lot has no tariff; Gun is still counted and Tutar stays 0.
        /// </summary>
        public Kayit? Tarife { get; init; }
        public int Gun { get; init; }
        public decimal Miktar { get; init; }
        public decimal AsgariMiktar { get; init; }
        public decimal Tutar { get; init; }
        public decimal BirimFiyat { get; init; }
        public string Birim { get; init; } = "";
        public decimal KdvOrani { get; init; }
    }
    public sealed record StokGunSonucu(decimal KgGun, decimal KasaGun, int Gun, decimal AsgariKgGun, decimal AsgariKasaGun);
    public sealed record GozOnerisi(string Satir, int Sutun, int Kat)
    {
        /// <summary>
        /// Computed on each read from the three positional parts through Kd.Konum.
        /// </summary>
        public string Konum => Kd.Konum(Satir, Sutun, Kat);
    }
    public sealed record ToplamaSatiri(Kayit Palet, Kayit? Oda, Kayit Lot, long Al);
    public sealed record ToplamaOzeti(Kayit Lot, Kayit? Oda, long Istenen, long Haritadan)
    {
        /// <summary>
        /// Crates still to find beyond those on the pallet map, for example 70 requested and 50
        /// mapped gives 20. The value is negative when the map holds more than was requested.
        /// </summary>
        public long Eksik => Istenen - Haritadan;
    }
    public sealed record DegerOzeti(decimal Min, decimal Max, decimal Ort);
    public sealed record KanitDonemi(long OdaId, string OdaKodu, Kayit? Oda, string Bas, string Bit)
    {
        /// <summary>
        /// Settable, unlike the positional fields, so the counts can be filled in after the period
        /// record is created.
        /// </summary>
        public int Olcum { get; set; }
        public int Disari { get; set; }
    }
    public sealed class KanitVerisi
    {
        public required Kayit Lot { get; init; }
        public string Bas { get; init; } = "";
        public string Bit { get; init; } = "";
        public List<KanitDonemi> Donemler { get; init; } = new();
        public List<Kayit> Olcumler { get; init; } = new();   // each with ["_donem"]
        public int Sayi { get; init; }
        public int Disari { get; init; }
        public DegerOzeti? Sic { get; init; }
        public DegerOzeti? Nem { get; init; }
        public decimal? EtilenMax { get; init; }
        public decimal? Uyum { get; init; }
        public decimal EnUzunSaat { get; init; }
        public int UzunBosluk { get; init; }
        public string Kod { get; init; } = "";
    }
    public sealed record KanitDogrulama(string Durum, string Kod, Kayit? Kayit = null, Kayit? Lot = null, KanitVerisi? Veri = null);
}
