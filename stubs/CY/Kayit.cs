// Stand-in for the CY framework (CY.Veri): records, filters, save options and errors.
namespace CY.Veri;

public class Kayit
{
    public Kayit() { }
    public object? this[string alan] { get => null; set { } }
    public long Id => 0;
    public long Tam(string alan) => 0;
    public long? TamVeyaNull(string alan) => null;
    public decimal Ondalik(string alan) => 0;
    public string Metin(string alan) => "";
    public bool Bool(string alan) => false;
}

public class Kosul
{
    public object? this[string anahtar] { get => null; set { } }
}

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
