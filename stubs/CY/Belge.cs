// Stand-in for the CY framework (CY.Belge): documents written as HTML.
using CY.Veri;

namespace CY.Belge;

public sealed record Imza(string Unvan, string? Ad = null);

public sealed record KutuIcerigi(string Baslik, IReadOnlyList<string> Satirlar);

public class BelgeYazici
{
    public void Bolum(string baslik) { }
    public void Not(string metin) { }
    public void Kutu(string baslik, string metin) { }
    public void Kutu(string baslik, IEnumerable<string?> satirlar) { }
    public void Kutu(string baslik, Action<BelgeYazici> icerik) { }
    public void Kutular(params KutuIcerigi[] kutular) { }
    public void TanimTablosu(IEnumerable<(string Etiket, string? Deger)> satirlar) { }
    public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar) { }
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) { }
    public void Imzalar(params Imza[] imzalar) { }
    public void Svg(string svg) { }
}

public static class BelgeServisi
{
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, string? belgeNo, DateTime tarih) => new();
    public static void TabloYaz(BelgeYazici yazici, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sagaYasliSutunlar) { }
}
