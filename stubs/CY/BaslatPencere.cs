// Stand-in for the CY framework (CY.Arayuz): the window mode (login, first run, main window).
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Baslat
{
    /// <summary>No mode, or --ekran &lt;id&gt;: the WPF application on an STA thread; returns its exit code.</summary>
    static int PencereModu(Sektor sektor, Uygulama app, string[] args)
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            int kod = 0;
            var t = new Thread(() => kod = PencereModu(sektor, app, args));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            return kod;
        }
        var uyg = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Kabuk.Kaynaklar(uyg.Resources, sektor.Marka);
        app.BildirimGoster = (tur, mesaj) =>
        {
            if (Kabuk.Etkin is { } k) k.Bildir(tur, mesaj);
            else MessageBox.Show(mesaj, sektor.Marka.Ad);
        };
        uyg.DispatcherUnhandledException += (_, e) => { app.Bildir("hata", e.Exception.Message); e.Handled = true; };
        if (!Kabuk.Giris(app, sektor)) return 0;
        var kabuk = new Kabuk(app);
        uyg.ShutdownMode = ShutdownMode.OnMainWindowClose;
        uyg.MainWindow = kabuk;
        if (args.Contains("--ekran")) kabuk.Senaryo(sektor, Deger(args, "--ekran") ?? "");
        return uyg.Run(kabuk);
    }
}
