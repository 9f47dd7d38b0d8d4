// Stand-in for the CY framework (CY.Arayuz): exports through a save dialog.
// Writing a PDF renderer is out of scope: DisaAktar.Pdf saves the document's HTML (BelgeYazici.Html), which a browser
// prints or saves as PDF; DisaAktar.Tablo writes CSV (';'-separated, UTF-8), which a spreadsheet opens.
using System.IO;
using System.Text;
using Microsoft.Win32;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    public static void Pdf(Uygulama app, BelgeYazici yazici, string dosyaAdi) =>
        Kaydet(app, dosyaAdi, ".html", "HTML belgesi|*.html", yazici.Html());

    /// <summary>The table as CSV; a CSV file has no sheets, so the sheet name is not written.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        static string Hucre(object? h)
        {
            var s = Convert.ToString(h, Tr.Kultur) ?? "";
            return s.IndexOfAny([';', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        var csv = new StringBuilder().AppendLine(string.Join(";", basliklar.Select(Hucre)));
        foreach (var satir in satirlar) csv.AppendLine(string.Join(";", satir.Select(Hucre)));
        Kaydet(app, dosyaAdi, ".csv", "CSV tablosu|*.csv", csv.ToString());
    }

    static void Kaydet(Uygulama app, string dosyaAdi, string uzanti, string filtre, string icerik)
    {
        var d = new SaveFileDialog { FileName = string.Concat(dosyaAdi.Split(Path.GetInvalidFileNameChars())) + uzanti, DefaultExt = uzanti, Filter = filtre };
        if (d.ShowDialog() != true) return;
        File.WriteAllText(d.FileName, icerik, new UTF8Encoding(true));
        app.Bildir("basari", "Kaydedildi: " + d.FileName);
    }
}
