using System.Globalization;
using CY.Veri;

namespace FenriFen;

/// <summary>The cold-storage warehouse rules.</summary>
public static class Kd
{
    public static string Metin(object? deger) => throw new NotImplementedException();
    public static decimal Yuvarla(decimal deger, int basamak = 2) => throw new NotImplementedException();
    public static string Gun(string? zaman) => throw new NotImplementedException();
    public static int SiraNo(string? harf) => throw new NotImplementedException();
    public static string MusteriRengi(Kayit? musteri, long musteriId) => throw new NotImplementedException();
    public static bool ParaGorur(Uygulama app) => throw new NotImplementedException();
    public static decimal MusteriBakiye(Uygulama app, long musteriId) => throw new NotImplementedException();
    public static void CariOnce(Kayit h, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void CariSilOnce(Kayit h, Uygulama app) => throw new NotImplementedException();
    public static long AmbalajBakiye(Uygulama app, long musteriId, string? tip) => throw new NotImplementedException();
    public static void AmbalajSonra(Kayit h, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void AmbalajSilOnce(Kayit h, Uygulama app) => throw new NotImplementedException();
    public static StokGunSonucu StokGunHesapla(Uygulama app, Kayit lot, string bas, string bit, Kayit? tarife = null) => throw new NotImplementedException();
    public static Kira LotKira(Uygulama app, Kayit lot, string bas, string bit) => throw new NotImplementedException();
    public static List<Kayit> LotKiraKalemleri(Uygulama app, Kayit lot, string bas, string bit, Kira? kira = null) => throw new NotImplementedException();
    public static Kira? LotBirikmis(Uygulama app, Kayit lot) => throw new NotImplementedException();
    public static decimal BirikmisKira(Uygulama app, long musteriId, bool kdvDahil) => throw new NotImplementedException();
    public static long? LotDepodaGun(Uygulama app, Kayit lot) => throw new NotImplementedException();
    public static string? LotSonCikis(Uygulama app, long lotId) => throw new NotImplementedException();
    public static void GirisOnce(Kayit f, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void GirisLotlari(Uygulama app, Kayit f) => throw new NotImplementedException();
    public static void GirisSilOnce(Kayit f, Uygulama app) => throw new NotImplementedException();
    public static void LotOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void LotSonra(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void LotSilOnce(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static void PaletOnce(Kayit p, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static List<Kayit> LotPaletleri(Uygulama app, long lotId) => throw new NotImplementedException();
    public static Dictionary<string, Dictionary<long, Kayit>> OdaGozleri(Uygulama app, long odaId) => throw new NotImplementedException();
    public static GozOnerisi? BosGozOner(Uygulama app, Kayit oda, Kayit lot) => throw new NotImplementedException();
    public static (List<ToplamaSatiri> Satirlar, List<ToplamaOzeti> Ozet) ToplamaListesi(Uygulama app, Kayit cikisFisi) => throw new NotImplementedException();
    public static void CikisOnce(Kayit f, Kayit? eski, Uygulama app, IEnumerable<Kayit>? kalemler) => throw new NotImplementedException();
    public static void CikisLotlari(Uygulama app, Kayit f, Kayit? eski) => throw new NotImplementedException();
    public static void CikisSilOnce(Kayit f, Uygulama app) => throw new NotImplementedException();
    public static void TahakkukOnce(Kayit t, Kayit? eski, Uygulama app, IEnumerable<Kayit>? kalemler) => throw new NotImplementedException();
    public static void TahakkukCari(Uygulama app, Kayit t) => throw new NotImplementedException();
    public static void TahakkukSilOnce(Kayit t, Uygulama app) => throw new NotImplementedException();
    public static void OlcumOnce(Kayit o, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void OlcumSilOnce(Kayit o, Uygulama app) => throw new NotImplementedException();
    public static List<string> OdaUyumUyarilari(Uygulama app, Kayit oda) => throw new NotImplementedException();
    public static KanitVerisi KanitVerisiHesapla(Uygulama app, Kayit lot, string? bas = null, string? bit = null) => throw new NotImplementedException();
    public static void KanitKaydet(Uygulama app, KanitVerisi veri) => throw new NotImplementedException();
    public static KanitDogrulama KanitDogrula(Uygulama app, string kod) => throw new NotImplementedException();
    public static string SicaklikGrafigi(KanitVerisi veri) => throw new NotImplementedException();
    public static void TesisOnce(Kayit k, Kayit? eski) => throw new NotImplementedException();

    public sealed record Kira
    {
        public Kayit? Tarife { get; init; }
        public int Gun { get; init; }
        public decimal Miktar { get; init; }
        public decimal AsgariMiktar { get; init; }
        public decimal Tutar { get; init; }
        public decimal BirimFiyat { get; init; }
        public string Birim { get; init; } = "";
        public decimal KdvOrani { get; init; }
        // recommended: TarifeBirimi, Bas, Bit, KgGun, AsgariGun
    }
    public sealed record StokGunSonucu(decimal KgGun, decimal KasaGun, int Gun, decimal AsgariKgGun, decimal AsgariKasaGun);
    public sealed record GozOnerisi(string Satir, int Sutun, int Kat)
    {
        public string Konum => Satir + "-" + Sutun.ToString("00", CultureInfo.InvariantCulture) + "-" + Kat.ToString(CultureInfo.InvariantCulture);
    }
    public sealed record ToplamaSatiri(Kayit Palet, Kayit? Oda, Kayit Lot, long Al);
    public sealed record ToplamaOzeti(Kayit Lot, Kayit? Oda, long Istenen, long Haritadan)
    {
        public long Eksik => Istenen - Haritadan;
    }
    public sealed record DegerOzeti(decimal Min, decimal Max, decimal Ort);
    public sealed record KanitDonemi(long OdaId, string OdaKodu, Kayit? Oda, string Bas, string Bit)
    {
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
