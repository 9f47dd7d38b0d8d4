// Stand-in for the CY framework (CY.Veri): Turkish formats, conversions, the clock and demo data.
using System.Globalization;

namespace CY.Veri;

/// <summary>tr-TR formats. Every formatter gives "" for null or a value it cannot read.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static CultureInfo Kultur => CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>"1.250,50 ₺"; a null symbol prints ₺, an empty one prints none.</summary>
    public static string ParaBicim(object? deger, string? simge = null) =>
        Sayi(deger) is not { } d ? "" : (d.ToString("N2", Kultur) + " " + (simge ?? "₺")).TrimEnd();

    /// <summary>Thousands dots and exactly <paramref name="ondalik"/> decimals.</summary>
    public static string SayiBicim(object? deger, int ondalik = 0) =>
        Sayi(deger) is not { } d ? "" : d.ToString("N" + ondalik, Kultur);

    /// <summary>Thousands dots and at most <paramref name="enFazlaOndalik"/> decimals, trailing zeros dropped.</summary>
    public static string SayiKisa(object? deger, int enFazlaOndalik = 2) =>
        Sayi(deger) is not { } d ? "" : Math.Round(d, enFazlaOndalik, MidpointRounding.AwayFromZero)
            .ToString("#,##0." + new string('#', enFazlaOndalik), Kultur).TrimEnd(',');

    public static string TarihBicim(object? tarih) => Tarih(tarih) is { } t ? t.ToString("dd.MM.yyyy", Inv) : "";

    /// <summary>"dd.MM.yyyy HH:mm"; a date without a time gives "dd.MM.yyyy".</summary>
    public static string TarihSaatBicim(object? tarihSaat) => Tarih(tarihSaat) is not { } t ? ""
        : tarihSaat is string s && s.Trim().Length <= 10 ? t.ToString("dd.MM.yyyy", Inv) : t.ToString("dd.MM.yyyy HH:mm", Inv);

    /// <summary>Adds days ("day"/"gun"), weeks ("week"/"hafta"), months ("month"/"ay") or years ("year"/"yil"); gives "yyyy-MM-dd".</summary>
    public static string TarihEkle(object? tarih, int miktar, string birim)
    {
        if (Tarih(tarih) is not { } t) return "";
        t = birim.ToLowerInvariant() switch
        {
            "day" or "days" or "gun" => t.AddDays(miktar),
            "week" or "weeks" or "hafta" => t.AddDays(7 * miktar),
            "month" or "months" or "ay" => t.AddMonths(miktar),
            "year" or "years" or "yil" => t.AddYears(miktar),
            _ => throw new ArgumentException("Bilinmeyen birim: " + birim),
        };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>bit − bas in whole days (times are ignored); 0 when either cannot be read.</summary>
    public static int GunFarki(object? bas, object? bit) =>
        Tarih(bas) is { } b && Tarih(bit) is { } s ? (s.Date - b.Date).Days : 0;

    /// <summary>Monday = 1 … Sunday = 7.</summary>
    public static int IsoGun(DateTime tarih) => ((int)tarih.DayOfWeek + 6) % 7 + 1;

    /// <summary>"0532 123 45 67" for a Turkish number; other input comes back unchanged.</summary>
    public static string TelefonBicim(string? telefon)
    {
        var r = Rakamlar(telefon);
        if (r.Length == 12 && r.StartsWith("90")) r = r[2..];
        else if (r.Length == 11 && r[0] == '0') r = r[1..];
        return r.Length == 10 ? $"0{r[..3]} {r[3..6]} {r[6..8]} {r[8..]}" : telefon ?? "";
    }

    /// <summary>Digits only, with the country code 90 (as wa.me wants them).</summary>
    public static string TelefonUluslararasi(string? telefon)
    {
        var r = Rakamlar(telefon);
        if (r.Length == 11 && r[0] == '0') return "9" + r;
        return r.Length == 10 ? "90" + r : r;
    }

    static string Rakamlar(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    static readonly string[] Binler = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon"];

    /// <summary>An amount in Turkish words: 1250,50 gives "bin iki yüz elli Türk lirası elli kuruş".</summary>
    public static string Yaziyla(object? tutar)
    {
        if (Sayi(tutar) is not { } d) return "";
        var eksi = d < 0;
        d = Math.Round(Math.Abs(d), 2, MidpointRounding.AwayFromZero);
        var lira = (long)Math.Truncate(d);
        var kurus = (int)((d - lira) * 100);
        var metin = Kelimeler(lira) + " Türk lirası" + (kurus > 0 ? " " + Kelimeler(kurus) + " kuruş" : "");
        return eksi ? "eksi " + metin : metin;
    }

    static string Kelimeler(long n)
    {
        if (n == 0) return "sıfır";
        var parcalar = new List<string>();
        for (var i = 0; n > 0; i++, n /= 1000)
        {
            var uc = (int)(n % 1000);
            if (uc == 0) continue;
            var p = new List<string>();
            if (uc / 100 > 0) { if (uc / 100 > 1) p.Add(Birler[uc / 100]); p.Add("yüz"); }
            if (uc / 10 % 10 > 0) p.Add(Onlar[uc / 10 % 10]);
            // "bin", not "bir bin".
            if (uc % 10 > 0 && !(i == 1 && uc == 1)) p.Add(Birler[uc % 10]);
            if (i > 0) p.Add(Binler[i]);
            parcalar.Insert(0, string.Join(" ", p));
        }
        return string.Join(" ", parcalar);
    }

    public static string TrKucuk(string metin) => metin.ToLower(Kultur);

    internal static decimal? Sayi(object? deger)
    {
        if (Cevir.Bos(deger)) return null;
        if (deger is string s && !Cevir.SayisalMi(s)) return null;
        try { return Cevir.Ondalik(deger); } catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    static readonly string[] TarihBicimleri =
        ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy"];

    /// <summary>A DateTime, DateOnly or a date text in one of the stored or Turkish forms; null otherwise.</summary>
    internal static DateTime? Tarih(object? deger) => deger switch
    {
        DateTime t => t,
        DateOnly g => g.ToDateTime(TimeOnly.MinValue),
        string s when DateTime.TryParseExact(s.Trim(), TarihBicimleri, Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };
}

/// <summary>Conversions. Strings are read in invariant form ("1250.5") and in Turkish form ("1.250,5"):
/// a text with a comma is read as Turkish.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => "",
        string s => s,
        decimal d => d.ToString("0.############################", Inv),
        double d => Math.Abs(d) < 7.9e27 ? Metin(Math.Round((decimal)d, 6)) : d.ToString(Inv),
        float f => Metin((double)f),
        bool b => b ? "1" : "0",
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? "",
    };

    /// <summary>A whole number (fractions rounded half away from zero); 0 for null, empty or unreadable text.</summary>
    public static long Tam(object? deger) => deger switch
    {
        null or DBNull => 0,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) => l,
        string s => OndalikOku(s) is { } d ? (long)Math.Round(d, MidpointRounding.AwayFromZero) : 0,
        _ => (long)Math.Round(Ondalik(deger), MidpointRounding.AwayFromZero),
    };

    /// <summary>A decimal (a double rounded to 6 places); 0 for null, empty or unreadable text.</summary>
    public static decimal Ondalik(object? deger) => deger switch
    {
        null or DBNull => 0,
        decimal d => d,
        double d => Math.Round((decimal)d, 6),
        float f => Math.Round((decimal)f, 6),
        bool b => b ? 1 : 0,
        string s => OndalikOku(s) ?? 0,
        IConvertible c => c.ToDecimal(Inv),
        _ => 0,
    };

    public static bool Bos(object? deger) => deger is null or DBNull || deger is string s && string.IsNullOrWhiteSpace(s);
    public static bool SayisalMi(string? metin) => metin != null && OndalikOku(metin) != null;

    static decimal? OndalikOku(string s)
    {
        s = s.Trim();
        var kultur = s.Contains(',') ? Tr.Kultur : Inv;
        return decimal.TryParse(s, NumberStyles.Number, kultur, out var d) ? d : null;
    }
}

/// <summary>The framework clock.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>Demo data from one Random with a fixed seed, so runs repeat.</summary>
public static class Demo
{
    static readonly Random R = new(1907);
    static readonly string[] Adlar = ["Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Hasan", "İbrahim", "Osman", "Yusuf", "Murat", "Ayşe", "Fatma", "Emine", "Hatice", "Zeynep", "Elif", "Meryem", "Şerife"];
    static readonly string[] Soyadlar = ["Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Kara", "Koç", "Kurt"];
    const string PlakaHarfleri = "ABCDEFGHIJKLMNOPRSTUVYZ";

    /// <summary>A 10-digit tax number with a valid check digit.</summary>
    public static string Vkn()
    {
        var r = Enumerable.Range(0, 9).Select(_ => R.Next(10)).ToArray();
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            var t = (r[i] + 9 - i) % 10;
            toplam += t == 9 ? 9 : t * (1 << (9 - i)) % 9;
        }
        return string.Concat(r) + (10 - toplam % 10) % 10;
    }

    /// <summary>An 11-digit personal number with valid check digits.</summary>
    public static string Tckn()
    {
        var r = new int[11];
        r[0] = R.Next(1, 10);
        for (var i = 1; i < 9; i++) r[i] = R.Next(10);
        var tek = r[0] + r[2] + r[4] + r[6] + r[8];
        var cift = r[1] + r[3] + r[5] + r[7];
        r[9] = ((tek * 7 - cift) % 10 + 10) % 10;
        r[10] = r.Take(10).Sum() % 10;
        return string.Concat(r);
    }

    public static string Telefon() => "05" + R.Next(30, 56) + R.Next(0, 10_000_000).ToString("0000000", CultureInfo.InvariantCulture);
    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    /// <summary>A plate such as "32 AB 123".</summary>
    public static string Plaka(string ilKodu) =>
        ilKodu + " " + new string(Enumerable.Range(0, R.Next(1, 4)).Select(_ => PlakaHarfleri[R.Next(PlakaHarfleri.Length)]).ToArray())
        + " " + R.Next(10, 10000).ToString(CultureInfo.InvariantCulture);

    public static T Sec<T>(IReadOnlyList<T> secenekler) => secenekler[R.Next(secenekler.Count)];

    /// <summary>A whole number from enAz to enCok, both included.</summary>
    public static long Sayi(long enAz, long enCok) => R.NextInt64(enAz, enCok + 1);

    public static decimal Ondalik(decimal enAz, decimal enCok, int ondalik = 2) =>
        Math.Round(enAz + (enCok - enAz) * (decimal)R.NextDouble(), ondalik, MidpointRounding.AwayFromZero);

    /// <summary>A day between enAzGun and enCokGun days from today, as "yyyy-MM-dd".</summary>
    public static string Tarih(int enAzGun, int enCokGun) =>
        Saat.Bugun.AddDays(Sayi(enAzGun, enCokGun)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>True once in <paramref name="birBolu"/> times.</summary>
    public static bool Olasilik(int birBolu) => R.Next(birBolu) == 0;
}
