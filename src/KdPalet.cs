using CY.Veri;

namespace FenriFen;

/// <summary>Pallets and the room map: cells are row letter, column and level (1 = bottom).</summary>
public static partial class Kd
{
    static int Boyut(Kayit oda, string alan) => (int)Math.Max(1, oda.Tam(alan));

    static string Konum(string satir, long sutun, long kat) => satir + "-" + sutun.ToString("00", Inv) + "-" + kat.ToString(Inv);

    /// <summary>Pallets in map order: room code, row, column, then level (top first when <paramref name="ustten"/>).</summary>
    static List<Kayit> PaletSirasi(IEnumerable<Kayit> paletler, Func<long, Kayit?> oda, bool ustten)
    {
        var s = paletler.OrderBy(p => oda(p.Tam("oda_id"))?.Metin("kod") ?? "", StringComparer.Ordinal)
            .ThenBy(p => SiraNo(p.Metin("satir"))).ThenBy(p => p.Tam("sutun"));
        return (ustten ? s.ThenByDescending(p => p.Tam("kat")) : s.ThenBy(p => p.Tam("kat"))).ToList();
    }

    /// <summary>Looks up records of a table by id, each once.</summary>
    static Func<long, Kayit?> Onbellek(Uygulama app, string tablo)
    {
        var kayitlar = new Dictionary<long, Kayit?>();
        return id => kayitlar.TryGetValue(id, out var k) ? k : kayitlar[id] = app.Bul(tablo, id);
    }

    /// <summary>Fills room, customer and konum from the lot; a placed pallet needs a free cell inside the room and crates the lot still holds.</summary>
    public static void PaletOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        var lot = app.Bul("lot", p.Tam("lot_id")) ?? throw new Hata("Palet için parti seçilmeli.");
        if (Degisti(p, eski, "lot_id")) throw new Hata("Paletin partisi değiştirilemez.");
        var satir = p.Metin("satir").Trim().ToUpperInvariant();
        long sutun = p.Tam("sutun"), kat = p.Tam("kat"), kasa = p.Tam("kasa_adedi");
        var konum = Konum(satir, sutun, kat);
        p["satir"] = satir;
        p["konum"] = konum;
        p["musteri_id"] = lot.Tam("musteri_id");
        if (Cevir.Bos(p["oda_id"])) p["oda_id"] = lot.Tam("oda_id");
        if (p.Metin("durum") != "yerinde") return;

        p["oda_id"] = lot.Tam("oda_id");
        if (lot.Metin("durum") == "kapandi") throw new Hata(lot.Metin("no") + " partisi kapanmış; paleti yerleştirilemez.");
        if (kasa <= 0) throw new Hata("Palet kasa adedi sıfırdan büyük olmalı.");
        var oda = app.Bul("oda", lot.Tam("oda_id")) ?? throw new Hata("Partinin odası bulunamadı.");
        var sira = SiraNo(satir);
        if (sira < 1 || sira > Boyut(oda, "satir_sayisi") || sutun < 1 || sutun > Boyut(oda, "sutun_sayisi")
            || kat < 1 || kat > Boyut(oda, "kat_sayisi"))
            throw new Hata(konum + " gözü " + oda.Metin("kod") + " odasında yok.");
        var id = eski?.Id ?? 0;
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `palet` WHERE `oda_id` = ? AND `satir` = ? AND `sutun` = ? AND `kat` = ? "
                            + "AND `durum` = 'yerinde' AND `id` <> ?", oda.Id, satir, sutun, kat, id) > 0)
            throw new Hata(oda.Metin("kod") + " odasında " + konum + " gözü dolu.");
        var yerlesen = app.Db.DegerTam("SELECT COALESCE(SUM(`kasa_adedi`),0) FROM `palet` WHERE `lot_id` = ? AND `durum` = 'yerinde' AND `id` <> ?", lot.Id, id);
        if (yerlesen + kasa > lot.Tam("kalan_kasa"))
            throw new Hata(lot.Metin("no") + " partisinde haritaya yerleştirilebilecek " + Math.Max(0, lot.Tam("kalan_kasa") - yerlesen) + " kasa kaldı.");
    }

    /// <summary>The lot's pallets on the map.</summary>
    public static List<Kayit> LotPaletleri(Uygulama app, long lotId) => LotPaletleri(app, lotId, Onbellek(app, "oda"), false);

    static List<Kayit> LotPaletleri(Uygulama app, long lotId, Func<long, Kayit?> oda, bool ustten) =>
        PaletSirasi(app.Listele("palet", new Kosul { ["lot_id"] = lotId, ["durum"] = "yerinde" }), oda, ustten);

    /// <summary>The room's pallets on the map: "A-1" → level → pallet.</summary>
    public static Dictionary<string, Dictionary<long, Kayit>> OdaGozleri(Uygulama app, long odaId)
    {
        var gozler = new Dictionary<string, Dictionary<long, Kayit>>();
        foreach (var p in app.Listele("palet", new Kosul { ["oda_id"] = odaId, ["durum"] = "yerinde" }, "id ASC"))
        {
            var anahtar = p.Metin("satir") + "-" + p.Tam("sutun").ToString(Inv);
            if (!gozler.TryGetValue(anahtar, out var katlar)) gozler[anahtar] = katlar = new();
            katlar.TryAdd(p.Tam("kat"), p);
        }
        return gozler;
    }

    /// <summary>The free cell (lowest free level) nearest to the lot's pallets, else the customer's, else the first; null when the room is full.</summary>
    public static GozOnerisi? BosGozOner(Uygulama app, Kayit oda, Kayit lot)
    {
        var gozler = OdaGozleri(app, oda.Id);
        var paletler = gozler.Values.SelectMany(x => x.Values).ToList();
        var referans = paletler.Where(p => p.Tam("lot_id") == lot.Id).ToList();
        if (referans.Count == 0) referans = paletler.Where(p => p.Tam("musteri_id") == lot.Tam("musteri_id")).ToList();
        GozOnerisi? oneri = null;
        var enYakin = long.MaxValue;
        for (var r = 1; r <= Boyut(oda, "satir_sayisi"); r++)
            for (var c = 1; c <= Boyut(oda, "sutun_sayisi"); c++)
            {
                gozler.TryGetValue(Harf(r) + "-" + c.ToString(Inv), out var katlar);
                var kat = Enumerable.Range(1, Boyut(oda, "kat_sayisi")).FirstOrDefault(k => katlar == null || !katlar.ContainsKey(k));
                if (kat == 0) continue;
                var uzaklik = referans.Count == 0 ? 0
                    : referans.Min(p => Math.Abs(SiraNo(p.Metin("satir")) - r) + Math.Abs(p.Tam("sutun") - c));
                if (uzaklik >= enYakin) continue;
                enYakin = uzaklik;
                oneri = new GozOnerisi(Harf(r), c, kat);
            }
        return oneri;
    }

    /// <summary>
    /// Picking list of an exit slip from the current map: per lot its pallets in map order, top level
    /// first, until the requested crates are covered; and per lot what the map could not cover.
    /// </summary>
    public static (List<ToplamaSatiri> Satirlar, List<ToplamaOzeti> Ozet) ToplamaListesi(Uygulama app, Kayit cikisFisi)
    {
        var oda = Onbellek(app, "oda");
        var satirlar = new List<ToplamaSatiri>();
        var ozet = new List<ToplamaOzeti>();
        foreach (var (lotId, (kasa, _)) in LotBasina(app.Kalemler("cikis_fisi", cikisFisi.Id).Where(s => s.Tam("lot_id") > 0)))
        {
            if (app.Bul("lot", lotId) is not { } lot) continue;
            var kalan = kasa;
            foreach (var p in LotPaletleri(app, lotId, oda, true))
            {
                if (kalan <= 0) break;
                var al = Math.Min(p.Tam("kasa_adedi"), kalan);
                if (al <= 0) continue;
                satirlar.Add(new ToplamaSatiri(p, oda(p.Tam("oda_id")), lot, al));
                kalan -= al;
            }
            ozet.Add(new ToplamaOzeti(lot, oda(lot.Tam("oda_id")), kasa, kasa - kalan));
        }
        var sirali = PaletSirasi(satirlar.Select(s => s.Palet), oda, true);
        return (satirlar.OrderBy(s => sirali.IndexOf(s.Palet)).ToList(), ozet);
    }
}
