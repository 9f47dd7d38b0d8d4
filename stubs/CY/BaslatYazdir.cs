// Stand-in for the CY framework (CY.Arayuz): --yazdir, printing a document without a window.
// Nothing here touches WPF, so the mode without a window can load it.
using System.IO;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Baslat
{
    /// <summary>--yazdir &lt;table&gt; &lt;id&gt; &lt;document&gt; [file]: the document's HTML to the file or to standard output.
    /// A refused document prints its message on standard error and gives exit code 1.</summary>
    static int YazdirModu(Uygulama app, string[] args)
    {
        var i = Array.IndexOf(args, "--yazdir");
        if (args.Length < i + 4 || !long.TryParse(args[i + 2], out var id))
        {
            Console.Error.WriteLine("Kullanım: --yazdir <tablo> <id> <belge> [dosya]");
            return 1;
        }
        string html;
        try
        {
            html = BelgeServisi.Yazdir(app, args[i + 1], id, args[i + 3]);
        }
        catch (Hata h)
        {
            Console.Error.WriteLine(h.Message);
            return 1;
        }
        if (args.Length > i + 4 && !args[i + 4].StartsWith("--", StringComparison.Ordinal))
            File.WriteAllText(args[i + 4], html);
        else
        {
            using var cikis = Console.OpenStandardOutput();
            cikis.Write(new UTF8Encoding(false).GetBytes(html));
        }
        return 0;
    }
}

public static partial class Gezgin
{
    /// <summary>The window's print button: the document's HTML in a temporary file, opened with the default program.</summary>
    public static void Yazdir(string varlik, long id, string belge)
    {
        if (Uygulama.Etkin is not { } app) return;
        try
        {
            var dosya = Path.Combine(Path.GetTempPath(), belge + "-" + varlik + "-" + id + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".html");
            File.WriteAllText(dosya, BelgeServisi.Yazdir(app, varlik, id, belge));
            Ileti.Baglanti(dosya);
        }
        catch (Exception h)
        {
            app.Bildir("hata", h.Message);
        }
    }
}
