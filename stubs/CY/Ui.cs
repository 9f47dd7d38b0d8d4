// Stand-in for the CY framework (CY.Arayuz): WPF helpers, navigation and dialogs.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;



public class MetinAlani : ContentControl
{
    public TextBox Kutu { get; } = new();
    public string Deger => Kutu.Text;
}

public class SecimAlani : ContentControl
{
    public string? SeciliDeger => null;
    public event EventHandler? Degisti;
    void Uyar() => Degisti?.Invoke(this, EventArgs.Empty);
}

public class SayiAlani : ContentControl { public decimal? Deger => null; }
public class TarihAlani : ContentControl { public DateTime? Deger => null; }
public class ParaAlani : ContentControl { public decimal? Deger => null; }

public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null) { }
    public List<UIElement> Aksiyonlar { get; } = new();
}

public static class Ui
{
    public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null) => new Border();
    public static FrameworkElement Bolum(string baslik, UIElement icerik) => new Border();
    public static FrameworkElement Bos(string mesaj, string? ikon = null, UIElement? aksiyon = null) => new Border();
    public static Button Buton(string metin, string? renk = null, string? ikon = null, Action? tiklayinca = null, string? ipucu = null) => new();
    public static Button SimgeButon(string ikon, string ipucu, Action tiklayinca) => new();
    public static FrameworkElement Baglanti(string metin, Action tiklayinca) => new TextBlock();
    public static StackPanel Dikey(double aralik, params UIElement[] ogeler) => new();
    public static StackPanel Yatay(double aralik, params UIElement[] ogeler) => new();
    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik = 16, double enAzGenislik = 0) => new Grid();
    public static FrameworkElement IlerlemeCubugu(double oran, string renk, double yukseklik = 8) => new Border();
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool kucuk = false) => new();
    public static TextBlock Ipucu(string metin) => new();
    public static TextBlock UstBaslik(string metin) => new();
    public static FrameworkElement Uyari(string metin, string onem = "bilgi") => new Border();
    public static FrameworkElement Rozet(string metin, string renk, bool kucuk = false) => new Border();
    public static FrameworkElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null) => new Border();
    public static FrameworkElement Ayrac(double bosluk = 8) => new Border();
    public static FrameworkElement TanimListesi(params (string Etiket, object? Deger)[] satirlar) => new Grid();
    public static FrameworkElement Form(params (FrameworkElement Alan, AlanGenisligi Genislik)[] alanlar) => new Grid();
    public static FrameworkElement Tablo(
        IEnumerable<TabloSutunu> sutunlar,
        IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplamlar = null,
        Action<int>? onSatir = null,
        string? bosMetin = null,
        Action<int>? satirEylem = null,
        Action<int>? onSec = null,
        string? bos = null,
        string? bosMesaji = null,
        string? bosMesaj = null,
        bool sinirli = false) => new Border();
    public static MetinAlani Metin(string? etiket, string? deger, string? yerTutucu = null, bool cokSatir = false, string? ipucu = null, string? birim = null, int enFazlaKarakter = 0) => new();
    public static SecimAlani Secim(string? etiket = null, IEnumerable<SecimOgesi>? sec = null, string? deger = null, string? bosYazi = null, bool aranabilir = false) => new();
    public static SayiAlani Sayi(string? etiket, decimal? deger, int ondalik = 0, string? birim = null, bool zorunlu = false, string? ipucu = null, string? yerTutucu = null, decimal? enAz = null, decimal? enCok = null) => new();
    public static TarihAlani Tarih(string? etiket = null, DateTime? deger = null, bool goreceli = true) => new();
    public static ParaAlani Para(string? etiket = null, decimal? deger = null, bool goreceli = true) => new();
}

public static partial class Gezgin
{
    public static void Ac(string varlik, long id) { }
    public static void Sayfa(string sayfa, object? parametreler = null) { }
    public static void Liste(string varlik, object? filtre = null) { }
    public static long? YeniKayit(string varlik, object? varsayilanlar = null) => null;
}

public static class Ileti
{
    public static bool Sor(string mesaj, string baslik, string evetMetni, string hayirMetni) => false;
    public static void Baglanti(string adres) { }
}

public static class KayitIslemleri
{
    public static void Duyur(string varlik, long id = 0) { }
}

public static class DisaAktar
{
    public static void Pdf(Uygulama app, BelgeYazici yazici, string dosyaAdi) { }
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar) { }
}

public static class RenkAraclari
{
    public static Color Coz(string? renk) => Colors.Gray;
}

