// Stand-in for the CY framework (CY.Arayuz): navigation, the table list, the record view and the record form.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Gezgin
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Opens a record's view.</summary>
    public static void Ac(string varlik, long id)
    {
        if (Yetkili(varlik, "oku") is { } app) Kabuk.Etkin?.Goster(varlik, () => KayitGorunumu(app, varlik, id));
    }

    /// <summary>Opens a registered page; each property of the parameters becomes a string under its own name.</summary>
    public static void Sayfa(string sayfa, object? parametreler = null) =>
        Kabuk.Etkin?.SayfaAc(sayfa, Ozellikler(parametreler).ToDictionary(p => p.Key, p => Cevir.Metin(p.Value)));

    /// <summary>Opens a table's list; each property of the filter is a column = value condition.</summary>
    public static void Liste(string varlik, object? filtre = null)
    {
        var f = Ozellikler(filtre);
        if (Yetkili(varlik, "oku") is { } app) Kabuk.Etkin?.Goster(varlik, () => ListeGorunumu(app, varlik, f), varlik);
    }

    /// <summary>The form for a new record, prefilled with the given values; the new id, or null when cancelled.</summary>
    public static long? YeniKayit(string varlik, object? varsayilanlar = null) =>
        Yetkili(varlik, "yaz") is { } app ? KayitFormu(app, varlik, null, Ozellikler(varsayilanlar)) : null;

    static Uygulama? Yetkili(string varlik, string islem)
    {
        if (Uygulama.Etkin is not { } app) return null;
        if (app.Kimlik.Izin(varlik, islem)) return app;
        app.Bildir("uyari", "Bu işlem için yetkiniz yok.");
        return null;
    }

    static Dictionary<string, object?> Ozellikler(object? o) =>
        o?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(o)) ?? new();

    static object ListeGorunumu(Uygulama app, string v, Dictionary<string, object?> filtre)
    {
        if (app.Sema.Tablo(v) is not { } t) return Ui.Uyari("Tablo tanımı yok: " + v, "hata");
        var kosul = new Kosul();
        foreach (var (ad, deger) in filtre) kosul[ad] = deger;
        var kayitlar = app.Listele(v, kosul, "id DESC", 500);
        var alanlar = t.Alanlar.Where(a => a.Tip is not ("uzun" or "parola")).Take(7).ToList();
        app.Davranis.SatirRenkleri.TryGetValue(v, out var renk);
        var tablo = Ui.TabloCiz(alanlar.Select(a => new TabloSutunu(a.Etiket, a.Tip is "tam" or "ondalik" or "para")).ToList(),
            kayitlar.Select(k => alanlar.Select(a => (object?)app.Goster(v, a.Ad, k[a.Ad]))).ToList(), null,
            i => Ac(v, kayitlar[i].Id), null, false, renk == null ? null : i => renk(kayitlar[i], app));
        var baslik = t.Cogul + (filtre.Count == 0 ? "" : " (" + string.Join(", ", filtre.Select(f => (t.Alan(f.Key)?.Etiket ?? f.Key) + ": " + app.Goster(v, f.Key, f.Value))) + ")");
        var ic = new SayfaIcerigi(tablo, baslik);
        if (app.Kimlik.Izin(v, "yaz")) ic.Aksiyonlar.Add(Ui.Buton("Yeni " + t.Baslik, "ana", "ekle", () => KayitFormu(app, v, null, filtre)));
        return ic;
    }

    static object KayitGorunumu(Uygulama app, string v, long id)
    {
        if (app.Sema.Tablo(v) is not { } t) return Ui.Uyari("Tablo tanımı yok: " + v, "hata");
        if (app.Bul(v, id) is not { } k) return Ui.Bos("Kayıt bulunamadı.");
        var sanallar = app.Davranis.Sanallar.TryGetValue(v, out var s) ? s.Keys.ToList() : [];
        var p = Ui.Dikey(12, Ui.Kart(Ui.TanimListesi(t.Alanlar.Where(a => a.Tip != "parola").Select(a => (a.Etiket, (object?)app.Goster(v, a.Ad, k[a.Ad])))
            .Concat(sanallar.Select(ad => (ad.Replace('_', ' '), (object?)app.Goster(v, ad, k[ad])))).ToArray())));
        if (t.Kalemler is { } ka)
            p.Children.Add(Ui.Kart(Ui.Tablo(ka.Select(a => new TabloSutunu(a.Etiket)),
                app.Kalemler(v, id).Select(l => ka.Select(a => app.Goster(v + "_kalem", a.Ad, l[a.Ad])))), "Kalemler"));
        if (app.Davranis.Detaylar.TryGetValue(v, out var detaylar))
            foreach (var d in detaylar) p.Children.Add(Kabuk.Guvenli(() => d(k, app)));
        var baslik = t.Baslik + ": " + app.GorunumAdi(v, id);
        var ic = new SayfaIcerigi(p, baslik);
        if (app.Kimlik.Izin(v, "yaz"))
        {
            ic.Aksiyonlar.Add(Ui.Buton("Düzenle", "ana", null, () => { if (KayitFormu(app, v, id, null) != null) Kabuk.Etkin?.Ciz(); }));
            ic.Aksiyonlar.Add(Ui.Buton("Sil", "ikincil", null, () => Sil(app, v, id, baslik)));
        }
        foreach (var b in t.Belgeler.Where(b => app.Davranis.Belgeler.ContainsKey(b.Ad)
            && (!app.Davranis.BelgeKosullari.TryGetValue(b.Ad, out var kosul) || kosul(k, app))))
            ic.Aksiyonlar.Add(Ui.Buton(b.Baslik, "ikincil", "yazdir", () => Yazdir(v, id, b.Ad)));
        foreach (var sayfa in t.Sayfalar)
            ic.Aksiyonlar.Add(Ui.Buton(sayfa.Baslik, "hayalet", null,
                () => Kabuk.Etkin?.SayfaAc(sayfa.Ad, new() { ["v"] = v, ["id"] = id.ToString(Inv) })));
        return ic;
    }

    /// <summary>Asks first, then deletes through app.Sil (its SilOnce hooks may refuse with a Hata) and goes back to the table's list.</summary>
    static void Sil(Uygulama app, string v, long id, string ad)
    {
        if (!Ileti.Sor(ad + " silinsin mi?", "Kaydı sil", "Sil", "Vazgeç")) return;
        try { app.Sil(v, id); }
        catch (Hata h) { app.Bildir("hata", h.Message); return; }
        app.Bildir("basari", ad + " silindi.");
        Liste(v);
    }

    /// <summary>The form of a new (id null) or stored record, with its line items; saves through app.Kaydet.</summary>
    static long? KayitFormu(Uygulama app, string v, long? id, Dictionary<string, object?>? degerler)
    {
        if (app.Sema.Tablo(v) is not { } t) { app.Bildir("hata", "Tablo tanımı yok: " + v); return null; }
        var kayit = id is { } i ? app.Bul(v, i) : null;
        if (id != null && kayit == null) { app.Bildir("hata", "Kayıt bulunamadı."); return null; }
        var ilk = kayit == null ? app.IlkDegerler(v) : null;
        if (ilk != null) foreach (var (ad, x) in degerler ?? []) ilk[ad] = x;
        var form = Ui.Dikey(8);
        form.MinWidth = 420;
        var alanlar = new List<(string Ad, Func<object?> Oku)>();
        foreach (var a in Duzenlenir(t.Alanlar))
        {
            var (e, oku) = Girdi(app, a, kayit != null ? kayit[a.Ad] : ilk![a.Ad], true);
            form.Children.Add(e);
            alanlar.Add((a.Ad, oku));
        }
        var kalemler = new List<(long? Id, List<(string Ad, Func<object?> Oku)> Alanlar)>();
        if (t.Kalemler is { } ka)
        {
            var kalemAlanlari = Duzenlenir(ka).ToList();
            var panel = Ui.Dikey(4, Ui.Yatay(4, kalemAlanlari.Select(a => new TextBlock { Text = a.Etiket, Width = 150 }).ToArray()));
            void Ekle(Kayit? l)
            {
                var ilkKalem = l == null ? app.IlkDegerler(v + "_kalem") : null;
                var satir = Ui.Yatay(4);
                var okur = new List<(string Ad, Func<object?> Oku)>();
                foreach (var a in kalemAlanlari)
                {
                    var (e, oku) = Girdi(app, a, l != null ? l[a.Ad] : ilkKalem![a.Ad], false);
                    e.Width = 150;
                    satir.Children.Add(e);
                    okur.Add((a.Ad, oku));
                }
                var kalem = (l?.Id, okur);
                satir.Children.Add(Ui.Buton("Çıkar", null, null, () => { panel.Children.Remove(satir); kalemler.Remove(kalem); }));
                kalemler.Add(kalem);
                panel.Children.Add(satir);
            }
            if (id is { } kid) foreach (var l in app.Kalemler(v, kid)) Ekle(l);
            form.Children.Add(Ui.Bolum("Kalemler", Ui.Dikey(6, panel, Ui.Buton("Kalem ekle", null, "ekle", () => Ekle(null)))));
        }
        var hata = Ui.Yazi("");
        hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        long? sonuc = null;
        Window? w = null;
        // A new record or line gets only the values given, so that the stored defaults fill the empty ones.
        static Kayit Oku(IEnumerable<(string Ad, Func<object?> Oku)> okur, long? kayitId, bool satir)
        {
            var k = new Kayit();
            if (satir && kayitId is { } sid) k["id"] = sid;
            foreach (var (ad, oku) in okur)
                if (oku() is var deger && (deger != null || kayitId != null)) k[ad] = deger;
            return k;
        }
        var kaydet = Ui.Buton("Kaydet", "ana", null, () =>
        {
            try
            {
                sonuc = app.Kaydet(v, Oku(alanlar, id, false), id, t.Kalemler == null ? null : kalemler.Select(s => Oku(s.Alanlar, s.Id, true)).ToList());
                w!.Close();
            }
            catch (DogrulamaHatasi h) { hata.Text = string.Join("\n", h.Hatalar.Values); }
            catch (Exception h) { hata.Text = h.Message; }
        });
        form.Children.Add(hata);
        form.Children.Add(Ui.Yatay(8, kaydet, Ui.Buton("Vazgeç", null, null, () => w!.Close())));
        w = Kabuk.Diyalog((id == null ? "Yeni " : "Düzenle: ") + t.Baslik, form);
        w.ShowDialog();
        return sonuc;
    }

    static IEnumerable<AlanTanimi> Duzenlenir(IEnumerable<AlanTanimi> alanlar) => alanlar.Where(a => !a.SaltOkunur && a.Ifade == null);

    /// <summary>The input for a field of the given type, and how its value is read back for saving.</summary>
    static (FrameworkElement, Func<object?>) Girdi(Uygulama app, AlanTanimi a, object? deger, bool etiketli)
    {
        var etiket = etiketli ? a.Etiket + (a.Zorunlu ? " *" : "") : null;
        var m = Cevir.Metin(deger);
        var sayi = Tr.Sayi(deger);
        switch (a.Tip)
        {
            case "tam": { var x = Ui.Sayi(etiket, sayi); return (x, () => x.Deger is { } s ? (long)s : null); }
            case "ondalik": { var x = Ui.Sayi(etiket, sayi, 3); return (x, () => x.Deger); }
            case "para": { var x = Ui.Para(etiket, sayi); return (x, () => x.Deger); }
            case "tarih":
            {
                var x = Ui.Tarih(etiket, Tr.Tarih(deger));
                return (x, () => x.Deger?.ToString("yyyy-MM-dd", Inv));
            }
            case "zaman":
            {
                var x = Ui.Metin(etiket, m, "yyyy-MM-dd HH:mm");
                return (x, () => x.Deger.Trim().Length == 0 ? null : Tr.Tarih(x.Deger)?.ToString("yyyy-MM-dd HH:mm:ss", Inv)
                    ?? throw new Hata(a.Etiket + ": tarih ve saat okunamadı (ör. 2026-03-14 09:30)."));
            }
            case "parola": { var x = new PasswordBox(); return ((FrameworkElement)Ui.Etiketli(etiket, x), () => x.Password.Length == 0 ? null : x.Password); }
            case "evet": { var x = new CheckBox { Content = etiket, IsChecked = m is "1" or "True" }; return (x, () => x.IsChecked == true ? 1L : 0L); }
            case "secim" or "bag":
            {
                var secenekler = a.Tip == "secim" ? a.Secenekler.Select(s => new SecimOgesi(s.Deger, s.Etiket))
                    : app.Listele(a.Tablo ?? "", new Kosul()).Select(r => new SecimOgesi(r.Id.ToString(Inv), app.GorunumAdi(a.Tablo ?? "", r.Id)));
                var x = Ui.Secim(etiket, secenekler.ToList(), m, "—");
                return (x, () => x.SeciliDeger is not { } s ? null : a.Tip == "bag" ? long.Parse(s, Inv) : s);
            }
            default: { var x = Ui.Metin(etiket, m, null, a.Tip == "uzun"); return (x, () => x.Deger.Length == 0 ? null : x.Deger); }
        }
    }
}
