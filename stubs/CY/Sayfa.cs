// Stand-in for the CY framework (CY.Arayuz): the sector base, page context and table column types.
// Nothing here touches WPF, so the modes without a window can load it.
using CY.Veri;

namespace CY.Arayuz;

public abstract class ArayuzSektoru : Sektor { }

public sealed class SayfaBaglami
{
    public Dictionary<string, string> Parametreler { get; } = new();
    public string? Al(string anahtar, string? varsayilan = null) =>
        Parametreler.TryGetValue(anahtar, out var deger) ? deger : varsayilan;
    /// <summary>Set by the window: draws the page again with the current Parametreler.</summary>
    internal Action? Cizici { get; set; }
    public void Yenile() => Cizici?.Invoke();
}

public sealed record TabloSutunu(string Baslik, bool SagaYasla = false, string Genislik = "Auto", double EnAzGenislik = 0d, bool Kaydir = false)
{
    public static implicit operator TabloSutunu(string tanim) =>
        tanim.EndsWith(":sag", StringComparison.Ordinal) ? new(tanim[..^4], true) : new(tanim);
}

public sealed record SecimOgesi(string Deger, string Metin);

public enum AlanGenisligi { Tam, Yari, Ceyrek }
