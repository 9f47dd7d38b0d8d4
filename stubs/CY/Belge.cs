// Stand-in for the CY framework (CY.Belge): documents written as HTML.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace CY.Belge;

public sealed record Imza(string Unvan, string? Ad = null);

public sealed record KutuIcerigi(string Baslik, IReadOnlyList<string> Satirlar);

/// <summary>Writes a document as HTML: the header (set by BelgeServisi.Yazici), then every call in order.
/// In every text "**x**" is bold and "\n" a line break.</summary>
public partial class BelgeYazici
{
    const string Stil = "body{font-family:Arial,sans-serif;font-size:10pt;color:#222;margin:16mm}"
        + "header{display:flex;justify-content:space-between;border-bottom:2px solid #333;padding-bottom:6px;margin-bottom:10px}"
        + "h1{font-size:15pt;margin:0 0 4px}h2{font-size:11pt;margin:14px 0 4px;border-bottom:1px solid #999}h3{font-size:10pt;margin:0 0 4px}"
        + ".belge{text-align:right}.kutu{border:1px solid #999;border-radius:4px;padding:6px 8px;margin:6px 0;flex:1}"
        + ".satir{display:flex;gap:10px}.satir>div{flex:1}p{margin:3px 0}table{border-collapse:collapse;width:100%;margin:6px 0}"
        + "td,th{padding:3px 5px;vertical-align:top;text-align:left}.liste th{background:#eee;border-bottom:1px solid #666}"
        + ".liste td{border-bottom:1px solid #ddd}.tanim th{width:35%;font-weight:normal;color:#555}.sag{text-align:right}"
        + ".toplam{width:45%;margin-left:auto}.toplam td{text-align:right}.toplam tr:last-child{font-weight:bold;border-top:1px solid #333}"
        + ".not{font-size:9pt;color:#444}.imza{text-align:center;padding-top:40px}.imza div{border-top:1px solid #333;margin:0 20px 4px}";

    readonly StringBuilder govde = new();
    internal string Baslik = "";
    internal string Ust = "";

    /// <summary>The whole document as an HTML string.</summary>
    public string Html() =>
        "<!DOCTYPE html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\"><title>" + Kac(Baslik) + "</title><style>" + Stil
        + "</style></head><body>\n" + Ust + govde + "</body></html>\n";

    internal void Yaz(string html) => govde.Append(html).Append('\n');

    /// <summary>HTML-escapes a text.</summary>
    internal static string Kac(string? metin) => (metin ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    [GeneratedRegex(@"\*\*(.*?)\*\*", RegexOptions.Singleline)]
    private static partial Regex Kalin();

    /// <summary>A text escaped, with "**x**" bold and "\n" a line break.</summary>
    internal static string Bicimle(string? metin) => Kalin().Replace(Kac(metin), "<b>$1</b>").Replace("\n", "<br>");

    static string Ic(Action<BelgeYazici> yaz)
    {
        var ic = new BelgeYazici();
        yaz(ic);
        return ic.govde.ToString();
    }

    static string KutuHtml(string baslik, string icerik) => "<div class=\"kutu\"><h3>" + Bicimle(baslik) + "</h3>" + icerik + "</div>";

    static string Satirlar(IEnumerable<string?> satirlar) =>
        string.Concat(satirlar.Where(s => s != null).Select(s => "<p>" + Bicimle(s) + "</p>"));

    public void Bolum(string baslik) => Yaz("<h2>" + Bicimle(baslik) + "</h2>");
    public void Not(string metin) => Yaz("<p class=\"not\">" + Bicimle(metin) + "</p>");
    public void Kutu(string baslik, string metin) => Yaz(KutuHtml(baslik, Satirlar([metin])));
    public void Kutu(string baslik, IEnumerable<string?> satirlar) => Yaz(KutuHtml(baslik, Satirlar(satirlar)));
    public void Kutu(string baslik, Action<BelgeYazici> icerik) => Yaz(KutuHtml(baslik, Ic(icerik)));
    public void Kutular(params KutuIcerigi[] kutular) =>
        Yaz("<div class=\"satir\">" + string.Concat(kutular.Select(k => KutuHtml(k.Baslik, Satirlar(k.Satirlar)))) + "</div>");

    public void TanimTablosu(IEnumerable<(string Etiket, string? Deger)> satirlar) =>
        Yaz("<table class=\"tanim\">" + string.Concat(satirlar.Select(s => "<tr><th>" + Bicimle(s.Etiket) + "</th><td>" + Bicimle(s.Deger) + "</td></tr>")) + "</table>");

    public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar) =>
        Yaz("<table class=\"toplam\">" + string.Concat(satirlar.Select(s => "<tr><td>" + Bicimle(s.Etiket) + "</td><td>" + Bicimle(s.Deger) + "</td></tr>")) + "</table>");

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) =>
        Yaz("<div class=\"satir\"><div>" + Ic(sol) + "</div><div>" + Ic(sag) + "</div></div>");

    public void Imzalar(params Imza[] imzalar) =>
        Yaz("<div class=\"satir\">" + string.Concat(imzalar.Select(i => "<div class=\"imza\"><div></div><b>" + Kac(i.Unvan) + "</b><br>" + Kac(i.Ad) + "</div>")) + "</div>");

    /// <summary>Embeds SVG markup as it is given.</summary>
    public void Svg(string svg) => Yaz("<div class=\"grafik\">" + svg + "</div>");
}

public static class BelgeServisi
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A writer with the firm header (the firma_* settings), the title, the subtitle, the number and the date.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, string? belgeNo, DateTime tarih)
    {
        string? A(string anahtar) => app.Ayar(anahtar) is { } d && !string.IsNullOrWhiteSpace(d) ? d : null;
        var vergi = string.Join(" · ", new[] { A("firma_vergi_dairesi") is { } vd ? vd + " V.D." : null,
            A("firma_vergi_no") is { } vn ? "VKN " + vn : null }.Where(x => x != null));
        var firma = new[] { A("firma_adi") is { } ad ? "**" + ad + "**" : null, A("firma_adres"),
            A("firma_telefon") is { } tel ? "Tel: " + Tr.TelefonBicim(tel) : null, vergi.Length > 0 ? vergi : null };
        var belge = new[] { altBaslik, belgeNo is null ? null : "No: **" + belgeNo + "**", "Tarih: " + tarih.ToString("dd.MM.yyyy", Inv) };
        return new BelgeYazici
        {
            Baslik = baslik + (belgeNo is null ? "" : " " + belgeNo),
            Ust = "<header><div class=\"firma\">" + string.Join("<br>", firma.Where(x => x != null).Select(BelgeYazici.Bicimle))
                + "</div><div class=\"belge\"><h1>" + BelgeYazici.Kac(baslik) + "</h1>"
                + string.Concat(belge.Where(x => x != null).Select(x => "<div>" + BelgeYazici.Bicimle(x) + "</div>")) + "</div></header>\n",
        };
    }

    /// <summary>A table; the columns whose indexes are given are right-aligned. A short row's last cell spans the rest.</summary>
    public static void TabloYaz(BelgeYazici yazici, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sagaYasliSutunlar)
    {
        var sag = sagaYasliSutunlar.ToHashSet();
        string Sinif(int i) => sag.Contains(i) ? " class=\"sag\"" : "";
        var html = new StringBuilder("<table class=\"liste\"><thead><tr>");
        for (var i = 0; i < basliklar.Count; i++) html.Append("<th").Append(Sinif(i)).Append('>').Append(BelgeYazici.Bicimle(basliklar[i])).Append("</th>");
        html.Append("</tr></thead><tbody>");
        foreach (var s in satirlar)
        {
            html.Append("<tr>");
            for (var i = 0; i < s.Count; i++)
            {
                var yay = i == s.Count - 1 && s.Count < basliklar.Count ? " colspan=\"" + (basliklar.Count - i).ToString(Inv) + "\"" : "";
                html.Append("<td").Append(Sinif(i)).Append(yay).Append('>').Append(BelgeYazici.Bicimle(s[i])).Append("</td>");
            }
            html.Append("</tr>");
        }
        yazici.Yaz(html.Append("</tbody></table>").ToString());
    }

    /// <summary>Prints the registered document for a record as HTML (the window's print button and --yazdir).
    /// Throws Hata when the record is missing, the document is not registered for the table or its condition fails.</summary>
    public static string Yazdir(Uygulama app, string varlik, long id, string belge)
    {
        // Only a document sema.json links to this table: a writer run on another table's record would misread it.
        var tablo = app.Sema.Tablo(varlik);
        var tanim = tablo?.Belgeler.FirstOrDefault(b => b.Ad == belge);
        if (tanim == null || !app.Davranis.Belgeler.TryGetValue(belge, out var yaz))
            throw new Hata("\"" + belge + "\" adlı belge " + varlik + " kayıtları için tanımlı değil.");
        var kayit = app.Bul(varlik, id) ?? throw new Hata("Kayıt bulunamadı: " + varlik + " #" + id.ToString(Inv) + ".");
        var baslik = tanim.Baslik is { Length: > 0 } b ? b : belge;
        var alan = tablo!.Numara?.Alan;
        var no = alan != null && !Cevir.Bos(kayit[alan]) ? kayit.Metin(alan) : id.ToString(Inv);
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(kayit, app))
            throw new Hata(baslik + " bu kayıt (" + no + ") için yazdırılamaz.");
        var yazici = Yazici(app, baslik, null, no, Saat.Bugun);
        yaz(yazici, kayit, app);
        return yazici.Html();
    }
}
