// Stand-in for the CY framework (CY.Arayuz): plain WPF helpers, input controls, dialogs and announcements.
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Builds plain WPF pieces for pages. Each input field is a ContentControl whose Kutu holds the
/// real WPF control. A Ui factory fills that control, and Kur wraps it in an optional small label.
/// The field's Deger reads the control back, with numbers parsed by SayiOku. Tables are stacks of
/// one-row grids: their fixed and auto columns share widths by index through a shared-size scope,
/// and the stack holds a bold header row plus either a totals row or an empty-message line. Colours
/// go through RenkAraclari.Coz, which maps a key or hex text to a colour and falls back to grey;
/// Firca then adds the alpha. Ileti.Sor shows a modal window from Kabuk.Diyalog and returns whether
/// the yes button closed it. KayitIslemleri.Duyur passes the announcement to Uygulama.Etkin when
/// that is set.
/// </summary>
public class MetinAlani : ContentControl
{
    public TextBox Kutu { get; } = new();
    public string Deger => Kutu.Text;
}

public class SecimAlani : ContentControl
{
    public SecimAlani() => Kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
    public ComboBox Kutu { get; } = new() { DisplayMemberPath = nameof(SecimOgesi.Metin), SelectedValuePath = nameof(SecimOgesi.Deger) };
    /// <summary>The chosen value; null when nothing (or the empty choice) is chosen.</summary>
    public string? SeciliDeger => Kutu.SelectedValue as string is { Length: > 0 } s ? s : null;
    public event EventHandler? Degisti;
}

public class SayiAlani : ContentControl
{
    internal decimal? EnAz, EnCok;
    public TextBox Kutu { get; } = new();
    /// <summary>The typed number, kept within the given bounds; null when empty or not a number.</summary>
    public decimal? Deger => Ui.SayiOku(Kutu.Text) is not { } d ? null
        : EnAz is { } a && d < a ? a : EnCok is { } c && d > c ? c : d;
}

public class TarihAlani : ContentControl
{
    public DatePicker Kutu { get; } = new();
    public DateTime? Deger => Kutu.SelectedDate;
}

public class ParaAlani : ContentControl
{
    public TextBox Kutu { get; } = new();
    public decimal? Deger => Ui.SayiOku(Kutu.Text);
}

/// <summary>A page's result when it has a title or header buttons.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null) { Icerik = icerik; Baslik = baslik; }
    public UIElement Icerik { get; }
    public string? Baslik { get; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>A stack panel that puts its spacing before every child after the first (unless the child has a margin).</summary>
sealed class AralikliPanel(double aralik) : StackPanel
{
    protected override void OnVisualChildrenChanged(DependencyObject eklenen, DependencyObject cikan)
    {
        base.OnVisualChildrenChanged(eklenen, cikan);
        if (eklenen is FrameworkElement f && Children.Count > 1 && f.Margin == default)
            f.Margin = Orientation == Orientation.Vertical ? new Thickness(0, aralik, 0, 0) : new Thickness(aralik, 0, 0, 0);
    }
}

public static class Ui
{
    public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null)
    {
        var p = new DockPanel();
        if (baslik != null || aksiyon != null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            if (aksiyon != null) { DockPanel.SetDock(aksiyon, Dock.Right); ust.Children.Add(aksiyon); }
            ust.Children.Add(Yazi(baslik ?? "", false, 14, true));
            DockPanel.SetDock(ust, Dock.Top);
            p.Children.Add(ust);
        }
        p.Children.Add(icerik);
        var b = new Border { Child = p, Padding = new Thickness(12), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return b;
    }

    public static FrameworkElement Bolum(string baslik, UIElement icerik) => Dikey(6, UstBaslik(baslik), icerik);

    public static FrameworkElement Bos(string mesaj, string? ikon = null, UIElement? aksiyon = null)
    {
        var p = Dikey(8, Yazi(mesaj, true));
        if (aksiyon != null) p.Children.Add(aksiyon);
        return p;
    }

    /// <summary>A plain button; the colour and icon names are not drawn.</summary>
    public static Button Buton(string metin, string? renk = null, string? ikon = null, Action? tiklayinca = null, string? ipucu = null)
    {
        var b = new Button { Content = metin, Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, ToolTip = ipucu };
        if (tiklayinca != null) b.Click += (_, _) => tiklayinca();
        return b;
    }

    public static Button SimgeButon(string ikon, string ipucu, Action tiklayinca) => Buton(ipucu, null, ikon, tiklayinca, ipucu);

    public static FrameworkElement Baglanti(string metin, Action tiklayinca)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tiklayinca();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center };
    }

    public static StackPanel Dikey(double aralik, params UIElement[] ogeler) => Panel(new AralikliPanel(aralik), ogeler);

    public static StackPanel Yatay(double aralik, params UIElement[] ogeler) =>
        Panel(new AralikliPanel(aralik) { Orientation = Orientation.Horizontal }, ogeler);

    static StackPanel Panel(StackPanel p, UIElement[] ogeler)
    {
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    /// <summary>Equal columns; the minimum width is not enforced.</summary>
    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik = 16, double enAzGenislik = 0)
    {
        var g = new UniformGrid { Columns = Math.Max(1, sutun) };
        foreach (var o in ogeler) g.Children.Add(new Border { Child = o, Padding = new Thickness(aralik / 2) });
        return g;
    }

    public static FrameworkElement IlerlemeCubugu(double oran, string renk, double yukseklik = 8) =>
        new ProgressBar { Minimum = 0, Maximum = 1, Value = Math.Clamp(oran, 0, 1), Height = yukseklik, Foreground = Firca(renk) };

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool kucuk = false)
    {
        var t = new TextBlock { Text = metin, FontSize = boyut, TextWrapping = TextWrapping.Wrap, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal };
        t.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
        return t;
    }

    public static TextBlock Ipucu(string metin) => Yazi(metin, true, 12);

    public static TextBlock UstBaslik(string metin) => Yazi(metin, false, 15, true);

    public static FrameworkElement Uyari(string metin, string onem = "bilgi")
    {
        var b = new Border { Child = Yazi(metin), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
        if (onem == "basari") b.BorderBrush = Firca("yesil");
        else b.SetResourceReference(Border.BorderBrushProperty, onem == "hata" ? "DangerBrush" : onem == "uyari" ? "WarnBrush" : "AccentBrush");
        return b;
    }

    public static FrameworkElement Rozet(string metin, string renk, bool kucuk = false) => new Border
    {
        Child = new TextBlock { Text = metin, FontSize = kucuk ? 11 : 12, Foreground = Firca(renk) },
        Background = Firca(renk, 0x30), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(6, 1, 6, 1), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
    };

    public static FrameworkElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null)
    {
        var d = Yazi(deger, false, 20, true);
        d.Foreground = Firca(renk);
        var p = Dikey(2, Yazi(baslik, true, 12), d);
        if (alt != null) p.Children.Add(Yazi(alt, true, 11));
        return Kart(p);
    }

    public static FrameworkElement Ayrac(double bosluk = 8)
    {
        var b = new Border { Height = 1, Margin = new Thickness(0, bosluk, 0, bosluk) };
        b.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        return b;
    }

    public static FrameworkElement TanimListesi(params (string Etiket, object? Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < satirlar.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Yerlestir(g, new Border { Child = Yazi(satirlar[i].Etiket, true), Padding = new Thickness(0, 3, 16, 3) }, i, 0);
            Yerlestir(g, new Border { Child = Hucre(satirlar[i].Deger, false), Padding = new Thickness(0, 3, 0, 3) }, i, 1);
        }
        return g;
    }

    /// <summary>Fields in rows of four quarters: Tam takes four, Yari two, Ceyrek one.</summary>
    public static FrameworkElement Form(params (FrameworkElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        var g = new Grid();
        for (int i = 0; i < 4; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int sutun = 0;
        foreach (var (alan, genislik) in alanlar)
        {
            int pay = genislik switch { AlanGenisligi.Tam => 4, AlanGenisligi.Yari => 2, _ => 1 };
            if (g.RowDefinitions.Count == 0 || sutun + pay > 4) { g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); sutun = 0; }
            var kap = new Border { Child = alan, Padding = new Thickness(0, 0, 8, 8) };
            Grid.SetColumnSpan(kap, pay);
            Yerlestir(g, kap, g.RowDefinitions.Count - 1, sutun);
            sutun += pay;
        }
        return g;
    }

    /// <summary>A table: UIElement cells shown as they are, others as text; a row click gets the row's index.</summary>
    public static FrameworkElement Tablo(
        IEnumerable<TabloSutunu> sutunlar,
        IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplamlar = null,
        Action<int>? onSatir = null,
        string? bosMetin = null,
        bool sinirli = false) =>
        TabloCiz(sutunlar.ToList(), satirlar.ToList(), toplamlar, onSatir, bosMetin, sinirli, null);

    /// <summary>Tablo, with an optional colour key per row (the lists' d.SatirRengi).</summary>
    internal static FrameworkElement TabloCiz(List<TabloSutunu> sutunlar, List<IEnumerable<object?>> satirlar, IEnumerable<object?>? toplamlar,
        Action<int>? tikla, string? bosMetin, bool sinirli, Func<int, string?>? renk)
    {
        var kap = new StackPanel();
        Grid.SetIsSharedSizeScope(kap, true);
        Border Satir(IEnumerable<object?> hucreler, bool kalin)
        {
            var g = new Grid();
            for (int i = 0; i < sutunlar.Count; i++)
            {
                var gen = (GridLength)new GridLengthConverter().ConvertFromInvariantString(sutunlar[i].Genislik)!;
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = gen, MinWidth = sutunlar[i].EnAzGenislik, SharedSizeGroup = gen.IsStar ? null : "s" + i });
            }
            int s = 0;
            foreach (var h in hucreler.Take(sutunlar.Count))
            {
                var e = Hucre(h, kalin);
                if (h is not UIElement && e is TextBlock t)
                {
                    t.TextWrapping = sutunlar[s].Kaydir ? TextWrapping.Wrap : TextWrapping.NoWrap;
                    t.TextTrimming = TextTrimming.CharacterEllipsis;
                    t.HorizontalAlignment = sutunlar[s].SagaYasla ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                }
                Yerlestir(g, new Border { Child = e, Padding = new Thickness(6, 4, 6, 4), VerticalAlignment = VerticalAlignment.Center }, 0, s++);
            }
            var b = new Border { Child = g, BorderThickness = new Thickness(0, 0, 0, 1) };
            b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            kap.Children.Add(b);
            return b;
        }
        Satir(sutunlar.Select(s => s.Baslik), true).SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        for (int i = 0; i < satirlar.Count; i++)
        {
            var b = Satir(satirlar[i], false);
            b.Background = renk?.Invoke(i) is { } r ? Firca(r, 0x30) : Brushes.Transparent;
            if (tikla == null) continue;
            int n = i;
            b.Cursor = Cursors.Hand;
            b.MouseLeftButtonUp += (_, _) => tikla(n);
        }
        if (satirlar.Count == 0) kap.Children.Add(new Border { Child = Yazi(bosMetin ?? "Kayıt yok.", true), Padding = new Thickness(6) });
        else if (toplamlar != null) Satir(toplamlar, true).SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        return sinirli ? new ScrollViewer { Content = kap, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } : kap;
    }

    public static MetinAlani Metin(string? etiket, string? deger, string? yerTutucu = null, bool cokSatir = false, string? ipucu = null, string? birim = null, int enFazlaKarakter = 0)
    {
        var x = new MetinAlani();
        x.Kutu.Text = deger ?? "";
        x.Kutu.MaxLength = enFazlaKarakter;
        x.Kutu.ToolTip = yerTutucu ?? ipucu;
        if (cokSatir) { x.Kutu.AcceptsReturn = true; x.Kutu.TextWrapping = TextWrapping.Wrap; x.Kutu.MinHeight = 60; }
        return Kur(x, Birimli(etiket, birim), x.Kutu);
    }

    public static SecimAlani Secim(string? etiket = null, IEnumerable<SecimOgesi>? sec = null, string? deger = null, string? bosYazi = null, bool aranabilir = false)
    {
        var x = new SecimAlani();
        if (bosYazi != null) x.Kutu.Items.Add(new SecimOgesi("", bosYazi));
        foreach (var o in sec ?? []) x.Kutu.Items.Add(o);
        x.Kutu.SelectedValue = deger ?? "";
        return Kur(x, etiket, x.Kutu);
    }

    public static SayiAlani Sayi(string? etiket, decimal? deger, int ondalik = 0, string? birim = null, bool zorunlu = false, string? ipucu = null, string? yerTutucu = null, decimal? enAz = null, decimal? enCok = null)
    {
        var x = new SayiAlani { EnAz = enAz, EnCok = enCok };
        x.Kutu.Text = deger?.ToString(ondalik > 0 ? "0." + new string('#', ondalik) : "0", Tr.Kultur) ?? "";
        x.Kutu.ToolTip = ipucu ?? yerTutucu;
        return Kur(x, etiket == null ? null : Birimli(etiket + (zorunlu ? " *" : ""), birim), x.Kutu);
    }

    public static TarihAlani Tarih(string? etiket = null, DateTime? deger = null, bool goreceli = true)
    {
        var x = new TarihAlani();
        x.Kutu.SelectedDate = deger;
        return Kur(x, etiket, x.Kutu);
    }

    public static ParaAlani Para(string? etiket = null, decimal? deger = null, bool goreceli = true)
    {
        var x = new ParaAlani();
        x.Kutu.Text = deger?.ToString("0.00", Tr.Kultur) ?? "";
        return Kur(x, etiket, x.Kutu);
    }

    static string? Birimli(string? etiket, string? birim) => etiket == null || birim == null ? etiket : etiket + " (" + birim + ")";

    static T Kur<T>(T alan, string? etiket, UIElement kutu) where T : ContentControl
    {
        alan.Focusable = false;
        alan.Content = Etiketli(etiket, kutu);
        return alan;
    }

    internal static UIElement Etiketli(string? etiket, UIElement kutu) => etiket == null ? kutu : Dikey(2, Yazi(etiket, true, 12), kutu);

    /// <summary>A number typed with a comma or a point as the decimal sign; null when it is not one.</summary>
    internal static decimal? SayiOku(string metin) =>
        decimal.TryParse(metin.Trim().Replace('.', ','), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Tr.Kultur, out var d) ? d : null;

    static UIElement Hucre(object? deger, bool kalin) =>
        deger as UIElement ?? Yazi(Convert.ToString(deger, Tr.Kultur) ?? "", false, 13, kalin);

    static void Yerlestir(Grid g, UIElement e, int satir, int sutun)
    {
        Grid.SetRow(e, satir);
        Grid.SetColumn(e, sutun);
        g.Children.Add(e);
    }

    internal static SolidColorBrush Firca(string? renk, byte alfa = 0xFF)
    {
        var c = RenkAraclari.Coz(renk);
        return new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B));
    }
}

public static class Ileti
{
    /// <summary>A yes/no question with the given button texts; true for yes.</summary>
    public static bool Sor(string mesaj, string baslik, string evetMetni, string hayirMetni)
    {
        bool evet = false;
        Window? w = null;
        var yazi = Ui.Yazi(mesaj);
        yazi.MaxWidth = 480;
        var evetDugme = Ui.Buton(evetMetni, tiklayinca: () => { evet = true; w!.Close(); });
        evetDugme.IsDefault = true;
        w = Kabuk.Diyalog(baslik, Ui.Dikey(16, yazi, Ui.Yatay(8, evetDugme, Ui.Buton(hayirMetni, tiklayinca: () => w!.Close()))));
        w.ShowDialog();
        return evet;
    }

    /// <summary>Opens the address with the system's handler (browser).</summary>
    public static void Baglanti(string adres) => Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
}

public static class KayitIslemleri
{
    /// <summary>Tells open screens that records of the table changed (open lists of it are drawn again).</summary>
    public static void Duyur(string varlik, long id = 0) => Uygulama.Etkin?.Duyur(varlik, id);
}

public static class RenkAraclari
{
    static readonly Dictionary<string, string> Anahtarlar = new()
    {
        ["kirmizi"] = "#dc2626", ["yesil"] = "#16a34a", ["sari"] = "#ca8a04", ["mavi"] = "#2563eb",
        ["turuncu"] = "#ea580c", ["mor"] = "#7c3aed", ["turkuaz"] = "#0d9488", ["gri"] = "#6b7280",
    };

    /// <summary>A colour key (kirmizi, yesil, …) or a colour text such as "#0e7490"; grey when neither.</summary>
    public static Color Coz(string? renk)
    {
        renk = renk?.Trim() ?? "";
        if (Anahtarlar.TryGetValue(renk, out var hex)) renk = hex;
        else if (renk.Length is 6 or 8 && !renk.StartsWith('#')) renk = "#" + renk;
        try { return (Color)ColorConverter.ConvertFromString(renk); }
        catch (Exception) { return Colors.Gray; }
    }
}
