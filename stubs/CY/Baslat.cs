// Stand-in for the CY framework (CY.Arayuz): the program's start, Baslat.Calistir.
// The modes without a window (--demo, --test, --yazdir) touch no WPF type.
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Baslat
{
    const string DemoEposta = "yonetici@demo.local";
    const string DemoParola = "Demo1234";

    /// <summary>
    /// Opens the database (--veri &lt;file&gt;, default LocalApplicationData/&lt;AsciiAd&gt;/&lt;AsciiAd&gt;.db) and then:
    /// --test: a fresh temporary database, the demo firm, every d.Test in order, "N passed, N failed", exit 1 on a failure;
    /// --demo: the demo firm on an empty database, then where the database is and the logins;
    /// --yazdir: YazdirModu; otherwise the window (PencereModu).
    /// </summary>
    public static int Calistir(Sektor sektor, string[] args)
    {
        var test = args.Contains("--test");
        var dosya = test ? Path.Combine(Path.GetTempPath(), $"{sektor.Marka.AsciiAd}-test-{Guid.NewGuid():N}.db")
            : Deger(args, "--veri") ?? VarsayilanDosya(sektor);
        if (Path.GetDirectoryName(Path.GetFullPath(dosya)) is { } klasor) Directory.CreateDirectory(klasor);
        var app = new Uygulama(dosya, sektor);
        Uygulama.Etkin = app;
        if (test)
        {
            try { return Testler(app, sektor); }
            finally
            {
                app.Kapat();
                File.Delete(dosya);
            }
        }
        if (args.Contains("--demo"))
        {
            if (app.KurulumGerekli)
            {
                try { DemoFirmaKur(app, sektor); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Demo verisi yüklenemedi: " + Mesaj(e));
                    return 1;
                }
            }
            else Console.WriteLine("Veritabanı boş değil; demo verisi yüklenmedi.");
            Console.WriteLine("Veritabanı: " + Path.GetFullPath(dosya));
            foreach (var k in app.Db.Satirlar("SELECT `eposta`, `rol` FROM `sistem_kullanici` WHERE `eposta` LIKE ? ORDER BY `id`", ["%@demo.local"]))
                Console.WriteLine($"Giriş ({k.Metin("rol")}): {k.Metin("eposta")} / {DemoParola}");
            return 0;
        }
        if (args.Contains("--yazdir")) return YazdirModu(app, args);
        return PencereModu(sektor, app, args);
    }

    static string? Deger(string[] args, string ad)
    {
        var i = Array.IndexOf(args, ad);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    static string VarsayilanDosya(Sektor sektor) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        sektor.Marka.AsciiAd, sektor.Marka.AsciiAd + ".db");

    /// <summary>Runs every registered test in order with the manager logged in; prints PASS/FAIL lines and the totals.</summary>
    static int Testler(Uygulama app, Sektor sektor)
    {
        int gecti = 0, kaldi = 0;
        try { DemoFirmaKur(app, sektor); }
        catch (Exception e)
        {
            Console.WriteLine("FAIL Demo verisi: " + Mesaj(e));
            kaldi++;
        }
        var yonetici = app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `eposta` = ?", DemoEposta);
        foreach (var (ad, calistir) in app.Davranis.Testler)
        {
            app.Kimlik.OturumAc(yonetici);
            try
            {
                calistir(app);
                Console.WriteLine("PASS " + ad);
                gecti++;
            }
            catch (Exception e)
            {
                Console.WriteLine($"FAIL {ad}: {Mesaj(e)}");
                kaldi++;
            }
        }
        Console.WriteLine($"{gecti} passed, {kaldi} failed");
        return kaldi > 0 ? 1 : 0;
    }

    /// <summary>The message of a Hata or a failed check; other exceptions with their type and where they were thrown.</summary>
    static string Mesaj(Exception e) => e is Hata or DogrulamaBasarisiz ? e.Message
        : $"{e.GetType().Name}: {e.Message} ({e.StackTrace?.Split('\n').Select(s => s.Trim())
            .FirstOrDefault(s => !s.StartsWith("at Microsoft.") && !s.StartsWith("at System.") && !s.StartsWith("at CY."))})";

    /// <summary>On an empty database: the demo firm, its manager user and the registered demo data (--demo and the
    /// first-run form), in one transaction: a failure leaves the database empty.</summary>
    public static void DemoFirmaKur(Uygulama app, Sektor sektor) => app.Db.Islem(() =>
    {
        FirmaKur(app, sektor.DemoFirmaAdi, "Demo Yönetici", DemoEposta, DemoParola);
        foreach (var yukle in app.Davranis.Demolar) yukle(app);
    });

    /// <summary>On an empty database: the firm's name and its manager user (the first-run form).</summary>
    public static void FirmaKur(Uygulama app, string firmaAdi, string adSoyad, string eposta, string parola)
    {
        app.AyarYaz("firma_adi", firmaAdi);
        var id = app.KullaniciOlustur(adSoyad, eposta, parola, "yonetici");
        app.Kimlik.OturumAc(app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `id` = ?", id));
    }
}
