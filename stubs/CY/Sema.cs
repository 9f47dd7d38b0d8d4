// Stand-in for the CY framework (CY.Veri): the table definitions read from sema.json.
using System.IO;
using System.Text.Json;

namespace CY.Veri;

/// <summary>
/// sema.json: { "tablolar": [ { "ad", "baslik", "cogul", "gorunum": [fields], "okuma": [roles],
/// "yazma": [roles], "numara": { "alan", "onek", "basamak" }, "belgeler": [{ "ad", "baslik" }],
/// "sayfalar": [{ "ad", "baslik" }], "alanlar": [..], "kalemler": [..] } ] }.
/// A field: { "ad", "tip", "etiket", "tablo", "varsayilan", "zorunlu", "saltOkunur", "ifade",
/// "secenekler": [{ "deger", "etiket", "renk" }] }. Types: metin, uzun, tam, ondalik, para, tarih,
/// zaman, secim, evet, bag (a record of "tablo"), parola (stored hashed, never shown). "ifade" is an SQL expression over the row's
/// own columns, stored as a generated column. The role yonetici may read and write every table.
/// </summary>
public sealed class Sema
{
    static readonly JsonSerializerOptions Secenekler = new() { PropertyNameCaseInsensitive = true };

    public List<TabloTanimi> Tablolar { get; set; } = new();

    public TabloTanimi? Tablo(string ad) => Tablolar.FirstOrDefault(t => t.Ad == ad);

    public static Sema Yukle(string yol) =>
        JsonSerializer.Deserialize<Sema>(File.ReadAllText(yol), Secenekler) ?? new Sema();
}

public sealed class TabloTanimi
{
    public string Ad { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Cogul { get; set; } = "";
    public List<string> Gorunum { get; set; } = new();
    public List<string> Okuma { get; set; } = new();
    public List<string> Yazma { get; set; } = new();
    public NumaraTanimi? Numara { get; set; }
    public List<BaglantiTanimi> Belgeler { get; set; } = new();
    public List<BaglantiTanimi> Sayfalar { get; set; } = new();
    public List<AlanTanimi> Alanlar { get; set; } = new();
    /// <summary>Fields of the line table <c>&lt;ad&gt;_kalem</c> (with column <c>&lt;ad&gt;_id</c>); null when the table has no lines.</summary>
    public List<AlanTanimi>? Kalemler { get; set; }

    public AlanTanimi? Alan(string ad) => Alanlar.FirstOrDefault(a => a.Ad == ad);
}

public sealed class AlanTanimi
{
    public string Ad { get; set; } = "";
    public string Tip { get; set; } = "metin";
    public string Etiket { get; set; } = "";
    public string? Tablo { get; set; }
    public JsonElement? Varsayilan { get; set; }
    public bool Zorunlu { get; set; }
    public bool SaltOkunur { get; set; }
    public string? Ifade { get; set; }
    public List<SecenekTanimi> Secenekler { get; set; } = new();

    /// <summary>The default as a string, long or decimal; null when none is set.</summary>
    public object? VarsayilanDeger() => Varsayilan is not { } v ? null : v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.TryGetInt64(out var l) ? (object)l : v.GetDecimal(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        _ => null,
    };
}

public sealed class SecenekTanimi
{
    public string Deger { get; set; } = "";
    public string Etiket { get; set; } = "";
    public string? Renk { get; set; }
}

public sealed class NumaraTanimi
{
    public string Alan { get; set; } = "no";
    public string Onek { get; set; } = "";
    public int Basamak { get; set; } = 5;
}

public sealed class BaglantiTanimi
{
    public string Ad { get; set; } = "";
    public string Baslik { get; set; } = "";
}
