// Stand-in for the CY framework (CY.Veri): records, filters, save options and errors.
namespace CY.Veri;

/// <summary>One row: field name to value. A missing field or a NULL reads as null.</summary>
public class Kayit
{
    readonly Dictionary<string, object?> degerler = new();

    public object? this[string alan]
    {
        get => degerler.TryGetValue(alan, out var d) && d is not DBNull ? d : null;
        set => degerler[alan] = value;
    }
    /// <summary>The field names the record holds, in the order they were set.</summary>
    public IEnumerable<string> Alanlar => degerler.Keys;
    public long Id => Tam("id");
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.Bos(this[alan]) ? null : Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public bool Bool(string alan) => this[alan] is string s ? s is "1" or "true" or "True" : Cevir.Tam(this[alan]) != 0;

    internal void Kaldir(string alan) => degerler.Remove(alan);
    internal Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, d) in degerler) k.degerler[a] = d;
        return k;
    }
    internal void Ustune(Kayit diger)
    {
        foreach (var (a, d) in diger.degerler) degerler[a] = d;
    }
}

/// <summary>
/// A filter for Listele: keys are "column" (equality) or "column op" with op one of =, !=, &lt;&gt;, &gt;,
/// &lt;, &gt;=, &lt;=, LIKE; an array (any non-string sequence) means IN (NOT IN with != or &lt;&gt;);
/// null means IS NULL (IS NOT NULL with != or &lt;&gt;). Keys are joined with AND.
/// </summary>
public class Kosul
{
    internal readonly Dictionary<string, object?> Kosullar = new();
    public object? this[string anahtar]
    {
        get => Kosullar.TryGetValue(anahtar, out var d) ? d : null;
        set => Kosullar[anahtar] = value;
    }

    /// <summary>The WHERE clause (empty when there is no key) and its parameters.</summary>
    internal string Sql(List<object?> parametreler)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in Kosullar)
        {
            var bosluk = anahtar.Trim().IndexOf(' ');
            var kolon = bosluk < 0 ? anahtar.Trim() : anahtar.Trim()[..bosluk];
            var op = bosluk < 0 ? "=" : anahtar.Trim()[(bosluk + 1)..].Trim().ToUpperInvariant();
            if (op is not ("=" or "!=" or "<>" or ">" or "<" or ">=" or "<=" or "LIKE"))
                throw new ArgumentException("Bilinmeyen koşul işleci: " + anahtar);
            var degil = op is "!=" or "<>";
            if (deger is System.Collections.IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (ogeler.Count == 0) { parcalar.Add(degil ? "1 = 1" : "1 = 0"); continue; }
                parcalar.Add($"`{kolon}` {(degil ? "NOT IN" : "IN")} ({string.Join(", ", ogeler.Select(_ => "?"))})");
                parametreler.AddRange(ogeler);
            }
            else if (deger is null or DBNull)
                parcalar.Add($"`{kolon}` IS {(degil ? "NOT NULL" : "NULL")}");
            else
            {
                parcalar.Add($"`{kolon}` {op} ?");
                parametreler.Add(deger);
            }
        }
        return parcalar.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parcalar);
    }
}

/// <summary>Save options: SessizSecenek announces nothing to open screens; DenetimsizSecenek writes no
/// change-log entry (the stand-in keeps none). Hooks always run.</summary>
public sealed class KaydetSecenek
{
    public static KaydetSecenek SessizSecenek { get; } = new();
    public static KaydetSecenek DenetimsizSecenek { get; } = new();
}

public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(IDictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) { Hatalar = new(hatalar); }
    public Dictionary<string, string> Hatalar { get; }
}
