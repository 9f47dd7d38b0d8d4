// Stand-in for the CY framework (CY.Veri): Turkish formats, conversions, the clock and demo data.
using System.Globalization;

namespace CY.Veri;

public static class Tr
{
    public static CultureInfo Kultur => CultureInfo.GetCultureInfo("tr-TR");
    public static string ParaBicim(object? deger, string? simge = null) => "";
    public static string SayiBicim(object? deger, int ondalik = 0) => "";
    public static string SayiKisa(object? deger, int enFazlaOndalik = 2) => "";
    public static string TarihBicim(object? tarih) => "";
    public static string TarihSaatBicim(object? tarihSaat) => "";
    public static string TarihEkle(object? tarih, int miktar, string birim) => "";
    public static string Bugun() => "";
    public static string Simdi() => "";
    public static int GunFarki(object? bas, object? bit) => 0;
    public static int IsoGun(DateTime tarih) => 1;
    public static string TelefonBicim(string? telefon) => "";
    public static string TelefonUluslararasi(string? telefon) => "";
    public static string Yaziyla(object? tutar) => "";
    public static string TrKucuk(string metin) => "";
}

public static class Bicim
{
    public static CultureInfo Kultur => CultureInfo.GetCultureInfo("tr-TR");
}

public static class Cevir
{
    public static string Metin(object? deger) => "";
    public static long Tam(object? deger) => 0;
    public static decimal Ondalik(object? deger) => 0;
    public static bool Bos(object? deger) => true;
    public static bool NullVeyaBos(object? deger) => true;
    public static bool SayisalMi(string? metin) => false;
}

public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

public static class Demo
{
    public static string Vkn() => "";
    public static string Tckn() => "";
    public static string Telefon() => "";
    public static string AdSoyad() => "";
    public static string Plaka(string ilKodu) => "";
    public static T Sec<T>(IReadOnlyList<T> secenekler) => secenekler[0];
    public static long Sayi(long enAz, long enCok) => enAz;
    public static decimal Ondalik(decimal enAz, decimal enCok, int ondalik = 2) => enAz;
    public static string Tarih(int enAzGun, int enCokGun) => "";
    public static bool Olasilik(int birBolu) => false;
}
