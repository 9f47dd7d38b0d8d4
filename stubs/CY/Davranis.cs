// Stand-in for the CY framework (CY.Veri): the sector's registrations and its start-up description.
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>Every hook, page, document, demo and test a sector registers; the framework reads them back.</summary>
public sealed class Davranis
{
    public Dictionary<string, Dictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar { get; } = new();
    public Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> Varsayilanlar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>?>>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>?>>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<string, List<Func<Kayit, Uygulama, object?>>> Detaylar { get; } = new();
    public List<(int Sira, Func<Uygulama, object?> Olustur)> Panolar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new();
    public List<Action<Uygulama>> Demolar { get; } = new();
    public List<(string Ad, Action<Uygulama> Calistir)> Testler { get; } = new();

    static List<T> Liste<T>(Dictionary<string, List<T>> d, string anahtar) =>
        d.TryGetValue(anahtar, out var l) ? l : d[anahtar] = new List<T>();

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesap)
    {
        if (!Sanallar.TryGetValue(varlik, out var d)) Sanallar[varlik] = d = new();
        d[alan] = hesap;
    }
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> deger)
    {
        if (!Varsayilanlar.TryGetValue(varlik, out var d)) Varsayilanlar[varlik] = d = new();
        d[alan] = deger;
    }
    public void KaydetOnce(string varlik, Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>?> kanca) => Liste(KaydetOnceler, varlik).Add(kanca);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>?> kanca) => Liste(KaydetSonralar, varlik).Add(kanca);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> kanca) => Liste(SilOnceler, varlik).Add(kanca);
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[varlik] = renk;
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> olustur) => Liste(Detaylar, varlik).Add(olustur);
    public void PanoOzel(int sira, Func<Uygulama, object?> olustur) => Panolar.Add((sira, olustur));
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[belge] = kosul;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => Belgeler[belge] = yaz;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> ciz) => Sayfalar[ad] = ciz;
    public void Demo(Action<Uygulama> yukle) => Demolar.Add(yukle);
    public void Test(string ad, Action<Uygulama> test) => Testler.Add((ad, test));
}

public class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>A screen the window can be opened on: <c>Hedef</c> is "s:&lt;page&gt;", the parameters an anonymous object.</summary>
public sealed class EkranSenaryosu
{
    public EkranSenaryosu(string ad, string hedef, object? parametreler)
    {
        Ad = ad; Hedef = hedef; Parametreler = parametreler;
    }
    public string Ad { get; }
    public string Hedef { get; }
    public object? Parametreler { get; }
}

public abstract class Sektor
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => "";
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "";
    public virtual void Davranislar(Davranis d) { }
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}
