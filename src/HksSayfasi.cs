/*
 * Lists the entry and exit slips whose HKS status is waiting or failed and lets the user record
 * each one as reported by typing its künye number. Both slip kinds are queried into one `Bekleyen`
 * list, which drives the table rows and is also captured by the export button. That button hands
 * the same list to `Aktar`. Marking a slip writes only `hks_kunye_no` and `hks_durum` on the slip
 * and then refreshes the page, so the slip drops out of the next query.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace FenriFen;

public static class HksSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Each kind is capped at 300 rows, so the list holds at most 600 slips, oldest first
        // within each kind. Export reuses this snapshot rather than querying again.
        var bekleyen = new List<Bekleyen>();
        foreach (var (varlik, etiket) in new[] { ("giris_fisi", "Giriş"), ("cikis_fisi", "Çıkış") })
            foreach (var f in app.Listele(varlik, new Kosul { ["hks_durum"] = new[] { "bekliyor", "hata" }, ["durum !="] = "iptal" }, "tarih_saat ASC", 300))
                bekleyen.Add(new(varlik, etiket, f));

        var bugun = Tr.Bugun();
        var satirlar = new List<object[]>();
        foreach (var (tur, etiket, f) in bekleyen)
        {
            // Whole days from the slip date to today. A slip from yesterday gives 1 and is shown
            // in the warning brush, while 2 or more uses the danger brush.
            var gecen = Tr.GunFarki(Kd.Gun(f.Metin("tarih_saat")), bugun);
            // Copied into locals because the link and button handlers below run later and need
            // this slip's id and kind.
            long fisId = f.Id;
            string v = tur;
            var fisNo = Ui.Yatay(6, Ui.Baglanti(f.Metin("no"), () => Gezgin.Ac(v, fisId)));
            // Only exit slips can carry the planned badge.
            if (tur == "cikis_fisi" && f.Metin("durum") == "planlandi")
                fisNo.Children.Add(Ui.Rozet("Planlandı", "sari", true));
            var gecPanel = Ui.Yatay(6, Ui.Yazi(Tr.TarihSaatBicim(f["tarih_saat"]), false, 12.8, false, false));
            // Same-day slips get no day count.
            if (gecen > 0)
            {
                var gun = Ui.Yazi("(" + gecen + " gün)", false, 12, false, false);
                gun.SetResourceReference(TextBlock.ForegroundProperty, gecen > 1 ? "DangerBrush" : "WarnBrush");
                gecPanel.Children.Add(gun);
            }
            var eksik = new List<string>();
            // Only exit slips are checked for these three fields. The names of the empty ones
            // appear under the plate cell.
            if (tur == "cikis_fisi")
                foreach (var (alan, ad) in new[] { ("teslim_alan_tckn_vkn", "teslim alan TCKN/VKN"), ("gidecegi_yer", "gideceği yer"), ("plaka", "plaka") })
                    if (Cevir.Bos(f[alan])) eksik.Add(ad);

            UIElement? islem = null;
            // Without write permission `islem` stays null and the action cell is empty.
            if (app.Kimlik.Izin(tur, "yaz"))
            {
                var kunye = Ui.Metin(null, f.Metin("hks_kunye_no"), "Künye no");
                kunye.Width = 150;
                var tamam = Ui.Buton("Bildirildi", "ikincil", "tik", () =>
                {
                    // An empty number only shows an error and skips both the save and the refresh.
                    string no = kunye.Deger.Trim();
                    if (no.Length == 0) app.Bildir("hata", "Bildirildi olarak işaretlemek için künye numarasını yazın.");
                    else if (KdArayuz.Dene(app, () => app.Kaydet(v, new Kayit { ["hks_kunye_no"] = no, ["hks_durum"] = "bildirildi" }, fisId)))
                    {
                        app.Bildir("basari", "Fiş HKS'ye bildirildi olarak işaretlendi.");
                        // Announces the change to other views of this slip after a successful
                        // save.
                        KayitIslemleri.Duyur(v, fisId);
                    }
                    // Refreshes whenever a number was typed, even if the save failed inside
                    // `Dene`.
                    if (no.Length > 0) b.Yenile();
                }, null);
                islem = Ui.Yatay(6, kunye, tamam);
            }

            satirlar.Add([
                Ui.Rozet(etiket, tur == "giris_fisi" ? "mavi" : "turuncu", true),
                fisNo,
                gecPanel,
                app.GorunumAdi("musteri", f.Tam("musteri_id")),
                KdArayuz.IkiSatir(f.Metin("plaka").Length > 0 ? f.Metin("plaka") : "—",
                    eksik.Count > 0 ? "Eksik: " + string.Join(", ", eksik) : null, false, "WarnBrush"),
                KdArayuz.SecimRozeti(app, tur, "hks_durum", f["hks_durum"]),
                islem
            ]);
        }

        // The empty last column holds the künye box and button.
        var tablo = Ui.Tablo(new TabloSutunu[] { "Tür", "Fiş", "Tarih", new("Emanetçi", false, "2*"), new("Plaka", false, "1.4*"), "Durum", new("") },
            satirlar, null, null, "Bildirim bekleyen fiş yok.");
        var icerik = Ui.Dikey(16,
            Ui.Uyari("Hal Kayıt Sistemi'ne tabi ürünlerin depoya giriş ve çıkışları bildirilmelidir. Bildirimi HKS ekranından yaptıktan sonra künye numarasını yazıp \"Bildirildi\" ile işaretleyin. Listeyi Excel'e aktararak toplu giriş yapabilirsiniz. Program HKS'ye kendisi bildirim göndermez.", "bilgi"),
            Ui.Kart(tablo, "Bekleyen bildirimler (" + satirlar.Count + ")"));
        return new SayfaIcerigi(icerik, null)
        {
            Aksiyonlar = { Ui.Buton("Excel / CSV indir", "hayalet", "indir", () => Aktar(app, bekleyen), null) }
        };
    }

    /// <summary>
    /// Writes one row per listed slip, with cells in the same order as `basliklar`, and passes them
    /// to the table export.
    /// </summary>
    private static void Aktar(Uygulama app, List<Bekleyen> bekleyen)
    {
        string[] basliklar = { "Tür", "Fiş no", "Tarih", "Emanetçi", "TCKN/VKN", "Plaka", "Kasa", "Kg", "Ürünler (HKS kodu)", "Teslim alan TCKN/VKN", "Gideceği yer", "Durum" };
        var satirlar = new List<IReadOnlyList<object?>>();
        foreach (var (tur, _, f) in bekleyen)
        {
            var mus = app.Bul("musteri", f.Tam("musteri_id"));
            // Gives the name and variety trimmed, plus the HKS code in parentheses when set. It
            // returns an empty string if the product is missing.
            string Urun(Kayit k)
            {
                var u = app.Bul("urun", k.Tam("urun_id"));
                return u != null ? (u.Metin("ad") + " " + u.Metin("cesit")).Trim()
                    + (Cevir.Bos(u["hks_urun_kodu"]) ? "" : " (" + u.Metin("hks_urun_kodu") + ")") : "";
            }
            // Exit lines point at lots. The lot number is followed by the lot's product, resolved
            // through the lot's own `urun_id`.
            var lotBul = (Kayit k) => { var l = app.Bul("lot", k.Tam("lot_id")); return (l?.Metin("no") ?? "") + " " + (l != null ? Urun(l) : ""); };
            string icerik = tur == "giris_fisi"
                ? string.Join(", ", app.Kalemler("giris_fisi", f.Id).Select(Urun))
                : string.Join(", ", app.Kalemler("cikis_fisi", f.Id).Select(lotBul));
            satirlar.Add(new object?[] {
                tur == "giris_fisi" ? "Giriş" : "Çıkış",
                f.Metin("no"),
                Tr.TarihSaatBicim(f["tarih_saat"]),
                mus?.Metin("unvan"),
                mus?.Metin("tckn_vkn"),
                f.Metin("plaka"),
                f.Tam("toplam_kasa"),
                Cevir.Metin(tur == "giris_fisi" ? f["toplam_net_kg"] : f["toplam_kg"]).Replace('.', ','),
                icerik,
                tur == "cikis_fisi" ? f.Metin("teslim_alan_tckn_vkn") : "",
                tur == "cikis_fisi" ? f.Metin("gidecegi_yer") : "",
                app.Goster(tur, "hks_durum", f["hks_durum"]) });
        }
        // Today's date is appended to the file name.
        DisaAktar.Tablo(app, "hks-bekleyen-" + Tr.Bugun(), "HKS bekleyen", basliklar, satirlar);
    }

    private sealed record Bekleyen(string Varlik, string Etiket, Kayit Fis);
}
