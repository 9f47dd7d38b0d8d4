// Stand-in for the CY framework (CY.Veri): the SQLite database behind app.Db.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// One SQLite connection. SQL uses backticks and <c>?</c> placeholders; each <c>?</c> outside a quoted
/// literal is rewritten to <c>?1, ?2, …</c> before binding. Decimals are bound as REAL, bools as 0/1;
/// REAL values read back as decimal (rounded to 6 places), integers as long.
/// </summary>
public sealed class Veritabani
{
    readonly SqliteConnection baglanti;
    readonly Dictionary<string, HashSet<string>> kolonlar = new();
    readonly List<Action> islemSonrasi = new();
    int derinlik;

    internal Veritabani(string dosya)
    {
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        baglanti.Open();
        Sorgu("PRAGMA synchronous = NORMAL");
    }

    internal void Kapat() => baglanti.Dispose();

    public decimal DegerOndalik(string sql, params object?[] parametreler) => Cevir.Ondalik(Deger(sql, parametreler));
    public long DegerTam(string sql, params object?[] parametreler) => Cevir.Tam(Deger(sql, parametreler));

    public List<Kayit> Satirlar(string sql, IEnumerable<object?>? parametreler = null)
    {
        using var komut = Komut(sql, parametreler);
        using var okuyucu = komut.ExecuteReader();
        var satirlar = new List<Kayit>();
        while (okuyucu.Read())
        {
            var k = new Kayit();
            for (var i = 0; i < okuyucu.FieldCount; i++)
                k[okuyucu.GetName(i)] = Oku(okuyucu.GetValue(i));
            satirlar.Add(k);
        }
        return satirlar;
    }

    public Kayit? Satir(string sql, params object?[] parametreler) => Satirlar(sql, parametreler).FirstOrDefault();

    public int Sorgu(string sql, params object?[] parametreler)
    {
        using var komut = Komut(sql, parametreler);
        return komut.ExecuteNonQuery();
    }

    public List<long> KolonTam(string sql, params object?[] parametreler) =>
        Satirlar(sql, parametreler).Select(k => Cevir.Tam(k[k.Alanlar.First()])).ToList();

    /// <summary>Runs the action in one transaction: all or nothing; the exception is rethrown. An Islem
    /// inside another joins the outer transaction (as a savepoint: a failing inner part rolls back only itself).</summary>
    public void Islem(Action islem)
    {
        var ad = "cy" + derinlik;
        Sorgu("SAVEPOINT " + ad);
        derinlik++;
        try
        {
            islem();
            derinlik--;
            Sorgu("RELEASE " + ad);
        }
        catch
        {
            derinlik--;
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            if (derinlik == 0) islemSonrasi.Clear();
            throw;
        }
        if (derinlik == 0)
        {
            var bekleyen = islemSonrasi.ToList();
            islemSonrasi.Clear();
            foreach (var a in bekleyen) a();
        }
    }

    /// <summary>Runs the action after the outermost transaction commits (now when none is open); dropped on rollback.</summary>
    internal void IslemSonrasi(Action a)
    {
        if (derinlik == 0) a(); else islemSonrasi.Add(a);
    }

    /// <summary>A raw update of the given columns (unknown keys and id are skipped); no hooks run.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var alanlar = degerler.Alanlar.Where(a => a != "id" && Kolonlar(tablo).Contains(a)).ToList();
        if (alanlar.Count == 0) return;
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => $"`{a}` = ?"))} WHERE `id` = ?",
            alanlar.Select(a => degerler[a]).Append(id).ToArray());
    }

    /// <summary>Inserts the given columns (unknown keys and id are skipped) and returns the new id.</summary>
    internal long Ekle(string tablo, Kayit degerler)
    {
        var alanlar = degerler.Alanlar.Where(a => a != "id" && Kolonlar(tablo).Contains(a)).ToList();
        var sql = alanlar.Count == 0
            ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` ({string.Join(", ", alanlar.Select(a => $"`{a}`"))}) VALUES ({string.Join(", ", alanlar.Select(_ => "?"))})";
        Sorgu(sql, alanlar.Select(a => degerler[a]).ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>The writable columns of a table (generated columns left out); empty when the table does not exist.</summary>
    internal HashSet<string> Kolonlar(string tablo)
    {
        if (kolonlar.TryGetValue(tablo, out var k)) return k;
        // table_xinfo lists generated columns with hidden = 2 (virtual) or 3 (stored).
        k = Satirlar("SELECT `name`, `hidden` FROM pragma_table_xinfo(?)", [tablo])
            .Where(s => s.Tam("hidden") == 0).Select(s => s.Metin("name")).ToHashSet();
        if (k.Count > 0) kolonlar[tablo] = k;
        return k;
    }

    internal void KolonlariUnut() => kolonlar.Clear();

    object? Deger(string sql, IEnumerable<object?> parametreler)
    {
        using var komut = Komut(sql, parametreler);
        return Oku(komut.ExecuteScalar());
    }

    SqliteCommand Komut(string sql, IEnumerable<object?>? parametreler)
    {
        var komut = baglanti.CreateCommand();
        komut.CommandText = Numarala(sql);
        var i = 0;
        foreach (var p in parametreler ?? [])
            komut.Parameters.AddWithValue("?" + ++i, Yaz(p));
        return komut;
    }

    static object Yaz(object? deger) => deger switch
    {
        null => DBNull.Value,
        decimal d => (double)d,
        bool b => b ? 1L : 0L,
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => deger,
    };

    static object? Oku(object? deger) => deger switch
    {
        null or DBNull => null,
        double d when Math.Abs(d) < 7.9e27 => Math.Round((decimal)d, 6),
        _ => deger,
    };

    /// <summary>Rewrites each <c>?</c> outside '…', "…" and `…` to <c>?1, ?2, …</c>.</summary>
    static string Numarala(string sql)
    {
        var sb = new StringBuilder(sql.Length + 8);
        char tirnak = '\0';
        var n = 0;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; sb.Append(c); }
            else if (c is '\'' or '"' or '`') { tirnak = c; sb.Append(c); }
            else if (c == '?' && !(i + 1 < sql.Length && char.IsDigit(sql[i + 1]))) sb.Append('?').Append(++n);
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
