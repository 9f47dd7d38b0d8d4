// Stand-in for the CY framework (CY.Arayuz): the main window (menu, home board, pages), the login and first-run form,
// the dialogs and the theme's resource keys.
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

sealed class Kabuk : Window
{
    internal static Kabuk? Etkin { get; private set; }

    readonly Uygulama app;
    readonly TextBlock baslik = Ui.Yazi("", false, 18, true), durum = Ui.Yazi("", true, 12);
    readonly StackPanel aksiyonlar = Ui.Yatay(8);
    readonly ScrollViewer icerik = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16) };
    string ad = "";
    Func<object?> ciz = () => null;
    string? liste;
    bool pano;
    SayfaBaglami? sayfa;

    internal Kabuk(Uygulama app)
    {
        Etkin = this;
        this.app = app;
        var marka = app.Tanim;
        Title = marka.Ad + " — " + (app.Ayar("firma_adi") ?? marka.Sektor);
        Width = 1280;
        Height = 800;
        var menu = Ui.Dikey(2, Dugme("Ana sayfa", AnaSayfa), Ui.UstBaslik("Sayfalar"));
        foreach (var s in app.Davranis.Sayfalar.Keys) menu.Children.Add(Dugme(SayfaBasligi(s), () => SayfaAc(s, new())));
        menu.Children.Add(Ui.UstBaslik("Kayıtlar"));
        foreach (var t in app.Sema.Tablolar.Where(t => app.Kimlik.Izin(t.Ad, "oku")))
            menu.Children.Add(Dugme(t.Cogul, () => Gezgin.Liste(t.Ad)));
        var sol = new ScrollViewer { Content = new Border { Child = menu, Padding = new Thickness(8) }, Width = 230, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        sol.SetResourceReference(BackgroundProperty, "HeaderBrush");
        var ust = new DockPanel { Margin = new Thickness(16, 12, 16, 0) };
        DockPanel.SetDock(aksiyonlar, Dock.Right);
        ust.Children.Add(aksiyonlar);
        ust.Children.Add(baslik);
        durum.Margin = new Thickness(16, 4, 16, 6);
        var kok = new DockPanel();
        DockPanel.SetDock(sol, Dock.Left);
        DockPanel.SetDock(durum, Dock.Bottom);
        DockPanel.SetDock(ust, Dock.Top);
        foreach (var e in new UIElement[] { sol, durum, ust, icerik }) kok.Children.Add(e);
        Content = kok;
        app.KayitDegisti += (v, _) => { if (pano || v == liste) Ciz(); };
        AnaSayfa();
    }

    static Button Dugme(string metin, Action tikla)
    {
        var b = Ui.Buton(metin, null, null, tikla);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        return b;
    }

    /// <summary>The home board: the d.PanoOzel cards in slot order; drawn again when any record changes while it is shown.</summary>
    void AnaSayfa()
    {
        Goster("Ana sayfa", () =>
        {
            var p = Ui.Dikey(12, Ui.Yazi(app.Tanim.Slogan, true));
            foreach (var (_, olustur) in app.Davranis.Panolar.OrderBy(x => x.Sira)) p.Children.Add(Ui.Kart(Guvenli(() => olustur(app))));
            return p;
        });
        pano = true;
    }

    /// <summary>The page's title from sema.json, else its name ("kasa-bedeli" → "Kasa bedeli").</summary>
    string SayfaBasligi(string s) => app.Sema.Tablolar.SelectMany(t => t.Sayfalar).FirstOrDefault(x => x.Ad == s)?.Baslik
        ?? char.ToUpper(s[0], Tr.Kultur) + s[1..].Replace('-', ' ');

    /// <summary>Opens a d.Sayfa page; its SayfaBaglami.Yenile draws it again while it is shown.</summary>
    internal void SayfaAc(string s, Dictionary<string, string> parametreler)
    {
        var b = new SayfaBaglami();
        foreach (var (k, d) in parametreler) b.Parametreler[k] = d;
        b.Cizici = () => { if (sayfa == b) Ciz(); };
        Goster(SayfaBasligi(s), () => app.Davranis.Sayfalar.TryGetValue(s, out var f) ? f(app, b) : Ui.Uyari("Sayfa yok: " + s, "hata"), null, b);
    }

    /// <summary>Shows a view: its drawing (a UIElement or a SayfaIcerigi) is kept so that it can be drawn again;
    /// a list of the table <paramref name="listeVarlik"/> is drawn again when that table's records change.</summary>
    internal void Goster(string ad, Func<object?> ciz, string? listeVarlik = null, SayfaBaglami? b = null)
    {
        this.ad = ad;
        this.ciz = ciz;
        liste = listeVarlik;
        sayfa = b;
        pano = false;
        Ciz();
        icerik.ScrollToTop();
    }

    internal void Ciz()
    {
        baslik.Text = ad;
        aksiyonlar.Children.Clear();
        object? o;
        try { o = ciz(); }
        catch (Exception e) { o = Ui.Uyari(e.Message, "hata"); }
        if (o is SayfaIcerigi s)
        {
            if (s.Baslik != null) baslik.Text = s.Baslik;
            foreach (var a in s.Aksiyonlar) aksiyonlar.Children.Add(a);
            o = s.Icerik;
        }
        icerik.Content = o as UIElement ?? new TextBlock();
    }

    /// <summary>An app.Bildir message, in the status line.</summary>
    internal void Bildir(string tur, string mesaj)
    {
        durum.Text = mesaj;
        durum.SetResourceReference(TextBlock.ForegroundProperty, tur switch { "hata" => "DangerBrush", "uyari" => "WarnBrush", "basari" => "AccentBrush", _ => "TextBrush" });
    }

    /// <summary>--ekran: the scenario's route "s:&lt;page&gt;" with its parameters.</summary>
    internal void Senaryo(Sektor sektor, string senaryo)
    {
        var s = sektor.EkranSenaryolari(app).FirstOrDefault(x => x.Ad == senaryo);
        if (s != null && s.Hedef.StartsWith("s:", StringComparison.Ordinal)) Gezgin.Sayfa(s.Hedef[2..], s.Parametreler);
        else app.Bildir("uyari", "Ekran senaryosu yok: " + senaryo);
    }

    /// <summary>A drawing that shows its error in place of itself.</summary>
    internal static UIElement Guvenli(Func<object?> ciz)
    {
        try { return ciz() as UIElement ?? new TextBlock(); }
        catch (Exception e) { return Ui.Uyari(e.Message, "hata"); }
    }

    internal static Window Diyalog(string baslik, UIElement icerik)
    {
        var w = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            MaxWidth = 1200, MaxHeight = SystemParameters.WorkArea.Height * 0.9,
            Content = new ScrollViewer
            {
                Content = new Border { Child = icerik, Padding = new Thickness(16) },
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
        if (Etkin is { IsLoaded: true } k) w.Owner = k;
        return w;
    }

    /// <summary>The login (e-mail and password), or on an empty database the first-run form (the firm and its manager,
    /// or the demo firm). True when a user is logged in.</summary>
    internal static bool Giris(Uygulama app, Sektor sektor)
    {
        var marka = sektor.Marka;
        var p = Ui.Dikey(8, Ui.UstBaslik(marka.Ad), Ui.Yazi(sektor.GirisBasligi, true));
        p.MaxWidth = 480;
        foreach (var g in marka.GirisMaddeleri) p.Children.Add(Ui.Yazi("• " + g[(g.IndexOf('|') + 1)..]));
        p.Children.Add(Ui.Ayrac());
        var hata = Ui.Yazi("");
        hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        var eposta = Ui.Metin("E-posta", null);
        var parola = new PasswordBox();
        bool girildi = false;
        Window? w = null;
        void Dene(Func<bool> islem)
        {
            try
            {
                if (islem()) { girildi = true; w!.Close(); }
                else hata.Text = "E-posta veya parola hatalı.";
            }
            catch (Exception e) { hata.Text = e.Message; }
        }
        Button giris;
        // Baslat.FirmaKur (also under DemoFirmaKur) logs the new manager in.
        if (app.KurulumGerekli)
        {
            var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi);
            var adSoyad = Ui.Metin("Yöneticinin adı soyadı", null);
            giris = Ui.Buton("Kur ve giriş yap", "ana", null, () =>
            {
                if (new[] { firma.Deger, adSoyad.Deger, eposta.Deger, parola.Password }.Any(string.IsNullOrWhiteSpace)) { hata.Text = "Tüm alanları doldurun."; return; }
                Dene(() =>
                {
                    Baslat.FirmaKur(app, firma.Deger.Trim(), adSoyad.Deger.Trim(), eposta.Deger.Trim(), parola.Password);
                    return true;
                });
            });
            var demo = Ui.Buton("Demo: " + sektor.DemoFirmaAdi, "ikincil", null, () => Dene(() =>
            {
                Baslat.DemoFirmaKur(app, sektor);
                return true;
            }));
            foreach (var e in new UIElement[] { Ui.UstBaslik("İlk kurulum"), firma, Ui.Ipucu(sektor.FirmaOrnegi), adSoyad, eposta,
                Ui.Etiketli("Parola", parola), Ui.Yatay(8, giris, demo) }) p.Children.Add(e);
        }
        else
        {
            giris = Ui.Buton("Giriş", "ana", null, () => Dene(() => app.Kimlik.Giris(eposta.Deger.Trim(), parola.Password)));
            foreach (var e in new UIElement[] { eposta, Ui.Etiketli("Parola", parola), giris }) p.Children.Add(e);
        }
        giris.IsDefault = true;
        p.Children.Add(hata);
        w = Diyalog(marka.Ad, p);
        w.ShowDialog();
        return girildi;
    }

    /// <summary>The resource keys the pages use, defined once for the application.</summary>
    internal static void Kaynaklar(ResourceDictionary r, Marka marka)
    {
        foreach (var (anahtar, renk) in new[] { ("TextBrush", "#1f2937"), ("MutedBrush", "#6b7280"), ("WarnBrush", "#b45309"),
            ("DangerBrush", "#dc2626"), ("AccentBrush", marka.Renk), ("LineBrush", "#e5e7eb"), ("LineStrongBrush", "#9ca3af"),
            ("CardAltBrush", "#f9fafb"), ("HeaderBrush", "#f3f4f6") })
            r[anahtar] = Ui.Firca(renk);
        var segment = new Style(typeof(RadioButton));
        segment.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 2, 8, 2)));
        segment.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2)));
        r["SegmentToggle"] = segment;
    }
}
