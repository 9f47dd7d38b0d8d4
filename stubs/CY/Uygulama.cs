// Stand-in for the CY framework (CY.Veri): the application object, the session and table definitions.
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>The session. Roles come from sema.json ("okuma"/"yazma"); the role yonetici may do everything.</summary>
public sealed class Kimlik
{
    readonly Uygulama app;
    internal Kimlik(Uygulama app) => this.app = app;

    public bool RolIzinli(params string[] roller) => Rol == "yonetici" || (Rol != null && roller.Contains(Rol));

    /// <summary>islem "oku" or "yaz"; write permission implies read permission.</summary>
    public bool Izin(string varlik, string islem)
    {
        if (Rol == "yonetici") return true;
        if (Rol == null || app.Sema.Tablo(varlik) is not { } t) return false;
        return t.Yazma.Contains(Rol) || islem == "oku" && t.Okuma.Contains(Rol);
    }

    public void OturumAc(Kayit? kullanici) => Kullanici = kullanici;
    /// <summary>The logged-in user (a sistem_kullanici row), null before login.</summary>
    public Kayit? Kullanici { get; private set; }
    string? Rol => Kullanici?.Metin("rol");

    /// <summary>Logs in an active user by e-mail and password; false when they do not match.</summary>
    public bool Giris(string eposta, string parola)
    {
        var k = app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta.Trim());
        if (k == null || !Dogru(parola, k.Metin("sifre"))) return false;
        OturumAc(k);
        return true;
    }

    /// <summary>"pbkdf2$iterations$salt$hash" (SHA-256, base64).</summary>
    internal static string Ozet(string parola)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, tuz, 50_000, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2$50000${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    static bool Dogru(string parola, string kayitli)
    {
        var p = kayitli.Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out var tur)) return false;
        var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, Convert.FromBase64String(p[2]), tur, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(p[3]));
    }
}

public sealed class VarlikTanimi
{
    readonly List<AlanTanimi> alanlar;
    internal VarlikTanimi(List<AlanTanimi>? alanlar) => this.alanlar = alanlar ?? new();
    public Alan? Alan(string ad) => alanlar.FirstOrDefault(a => a.Ad == ad) is { } a ? new Alan(a) : null;
}

/// <summary>A field of sema.json: its options with labels and colours.</summary>
public class Alan
{
    internal Alan(AlanTanimi tanim)
    {
        Secenekler = tanim.Secenekler.Count == 0 ? null : tanim.Secenekler.ToDictionary(s => s.Deger, s => s.Etiket);
        Renkler = tanim.Secenekler.Any(s => s.Renk != null)
            ? tanim.Secenekler.Where(s => s.Renk != null).ToDictionary(s => s.Deger, s => s.Renk!) : null;
    }

    /// <summary>User or parameter text ("yyyy-MM-dd", "dd.MM.yyyy", with or without a time) as "yyyy-MM-dd"; null when it is no date.</summary>
    public static string? TarihCoz(string? metin) =>
        Tr.Tarih(metin) is { } t ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    /// <summary>Option value to label; null when the field has no options.</summary>
    public IReadOnlyDictionary<string, string>? Secenekler { get; }
    /// <summary>Option value to colour key; null when no option has a colour.</summary>
    public IReadOnlyDictionary<string, string>? Renkler { get; }
}

public class Uygulama
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The application the running program opened (the window and --yazdir use it).</summary>
    public static Uygulama? Etkin { get; set; }

    /// <summary>Opens (or creates) the database file, creates the tables of sema.json (beside the program) and
    /// registers the sector's behaviours (sektor.Davranislar) once.</summary>
    public Uygulama(string dosya, Sektor sektor)
    {
        Tanim = sektor.Marka;
        Kimlik = new Kimlik(this);
        var yol = Path.Combine(AppContext.BaseDirectory, "sema.json");
        Sema = File.Exists(yol) ? Sema.Yukle(yol) : new Sema();
        Db = new Veritabani(dosya);
        TablolariKur();
        sektor.Davranislar(Davranis);
    }
    /// <summary>True while the database has no user: the window then shows the first-run form.</summary>
    public bool KurulumGerekli => Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici`") == 0;
    /// <summary>Raised after a save or delete that is announced (a plain save; KaydetSecenek.SessizSecenek announces nothing).</summary>
    public event Action<string, long>? KayitDegisti;
    /// <summary>Announces a change to open screens (KayitIslemleri.Duyur calls it).</summary>
    public void Duyur(string varlik, long id) => KayitDegisti?.Invoke(varlik, id);
    /// <summary>Set by the window to show app.Bildir messages; when null they go to standard error.</summary>
    public Action<string, string>? BildirimGoster { get; set; }
    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }
    public Marka Tanim { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; } = new();

    /// <summary>Closes the database file.</summary>
    internal void Kapat() => Db.Kapat();

    static string Tip(AlanTanimi a) => a.Tip switch
    {
        "tam" or "evet" or "bag" => "INTEGER",
        "ondalik" or "para" => "REAL",
        _ => "TEXT",
    };

    static string KolonTanimi(AlanTanimi a) =>
        $"`{a.Ad}` {Tip(a)}" + (a.Ifade is { Length: > 0 } ifade ? $" GENERATED ALWAYS AS ({ifade}) VIRTUAL" : "");

    /// <summary>Creates missing tables (with their line tables and the framework tables sema.json does not declare) and adds missing columns.</summary>
    void TablolariKur()
    {
        var tablolar = new List<(string Ad, List<AlanTanimi> Alanlar)>
        {
            ("sistem_kullanici", [Metin("ad"), Metin("eposta"), Metin("sifre"), Metin("rol"), new AlanTanimi { Ad = "aktif", Tip = "evet" }]),
            ("ayar", [Metin("anahtar"), Metin("deger")]),
        };
        tablolar.RemoveAll(t => Sema.Tablo(t.Ad) != null);
        foreach (var t in Sema.Tablolar)
        {
            tablolar.Add((t.Ad, t.Alanlar));
            if (t.Kalemler != null)
                tablolar.Add((t.Ad + "_kalem", [new AlanTanimi { Ad = t.Ad + "_id", Tip = "bag", Tablo = t.Ad }, .. t.Kalemler]));
        }
        Db.Islem(() =>
        {
            foreach (var (ad, alanlar) in tablolar)
            {
                var kendi = alanlar.Where(a => a.Ad is not ("id" or "olusturma" or "olusturan_id")).ToList();
                var tabloVar = Db.DegerTam("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", ad) > 0;
                if (!tabloVar)
                    Db.Sorgu($"CREATE TABLE `{ad}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `olusturma` TEXT, `olusturan_id` INTEGER"
                        + string.Concat(kendi.Select(a => ", " + KolonTanimi(a))) + ")");
                else
                {
                    var mevcut = Db.Satirlar("SELECT `name` FROM pragma_table_xinfo(?)", [ad]).Select(s => s.Metin("name")).ToHashSet();
                    foreach (var a in kendi.Where(a => !mevcut.Contains(a.Ad)))
                        Db.Sorgu($"ALTER TABLE `{ad}` ADD COLUMN " + KolonTanimi(a));
                }
            }
            Db.Sorgu("CREATE UNIQUE INDEX IF NOT EXISTS `ayar_anahtar` ON `ayar` (`anahtar`)");
        });
        Db.KolonlariUnut();

        static AlanTanimi Metin(string ad) => new() { Ad = ad };
    }

    /// <summary>The table's fields, or for "&lt;t&gt;_kalem" the line fields of t; null for a table sema.json does not know.</summary>
    List<AlanTanimi>? Alanlar(string varlik) =>
        Sema.Tablo(varlik)?.Alanlar
        ?? (varlik.EndsWith("_kalem") ? Sema.Tablo(varlik[..^6])?.Kalemler : null);

    /// <summary>A new record's first values: sema.json defaults, then d.Varsayilan (Kaydet's insert and the window's form).</summary>
    internal Kayit IlkDegerler(string varlik)
    {
        var k = new Kayit();
        foreach (var a in Alanlar(varlik) ?? [])
            if (a.VarsayilanDeger() is { } v) k[a.Ad] = v;
        if (Davranis.Varsayilanlar.TryGetValue(varlik, out var vars))
            foreach (var (alan, deger) in vars) k[alan] = deger(this);
        return k;
    }

    bool KalemliMi(string varlik) => Sema.Tablo(varlik)?.Kalemler != null;

    public List<Kayit> Listele(string varlik, Kosul kosul, string? sirala = null, int limit = 0)
    {
        var p = new List<object?>();
        var sql = $"SELECT * FROM `{varlik}`" + kosul.Sql(p) + " ORDER BY " + (string.IsNullOrWhiteSpace(sirala) ? "`id`" : sirala)
            + (limit > 0 ? " LIMIT " + limit : "");
        return Db.Satirlar(sql, p).Select(k => Sanallar(varlik, k)).ToList();
    }

    public Kayit? Bul(string varlik, long id) => Ham(varlik, id) is { } k ? Sanallar(varlik, k) : null;

    Kayit? Ham(string varlik, long id) => Db.Satir($"SELECT * FROM `{varlik}` WHERE `id` = ?", id);

    Kayit Sanallar(string varlik, Kayit k)
    {
        if (Davranis.Sanallar.TryGetValue(varlik, out var sanallar))
            foreach (var (alan, hesap) in sanallar) k[alan] = hesap(k, this);
        return k;
    }

    static List<T> Kancalar<T>(Dictionary<string, List<T>> d, string varlik) => d.TryGetValue(varlik, out var l) ? l : [];

    /// <summary>
    /// Insert (no id): sema defaults, then d.Varsayilan defaults, then the given values, then numbering.
    /// Update: the given values laid over the stored row. A "parola" field given is stored hashed, one not given
    /// keeps the stored hash. A "zorunlu" field left empty is refused. Then KaydetOnce hooks (record, stored row or null,
    /// app, the given lines or else the stored ones), the row and its lines, KaydetSonra hooks: one transaction.
    /// Given lines with a stored id are updated, the others inserted, stored lines not given deleted; no lines
    /// given: the stored lines stay. Keys that are no columns are not written. Returns the id.
    /// </summary>
    public long Kaydet(string varlik, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        long sonuc = 0;
        Db.Islem(() =>
        {
            Kayit? eski = null;
            Kayit k;
            if (id is { } i)
            {
                eski = Ham(varlik, i) ?? throw new Hata("Kayıt bulunamadı: " + varlik + " #" + i);
                k = eski.Kopya();
                k.Ustune(veri);
                k["id"] = i;
            }
            else
            {
                k = IlkDegerler(varlik);
                k.Ustune(veri);
                k.Kaldir("id");
                Numarala(varlik, k);
            }
            var kalemTablosu = KalemliMi(varlik) ? varlik + "_kalem" : null;
            var verilen = kalemler?.ToList();
            var kayitli = kalemTablosu == null ? null : id is { } j ? Kalemler(varlik, j) : new List<Kayit>();
            IReadOnlyList<Kayit>? kancaKalemleri = kalemTablosu == null ? null : verilen ?? kayitli;

            foreach (var a in (Alanlar(varlik) ?? []).Where(a => a.Tip == "parola"))
                k[a.Ad] = Cevir.Bos(veri[a.Ad]) ? eski?[a.Ad] : Kimlik.Ozet(Cevir.Metin(veri[a.Ad]));
            ZorunluDenetle(varlik, k, verilen, kayitli);
            foreach (var h in Kancalar(Davranis.KaydetOnceler, varlik)) h(k, eski, this, kancaKalemleri);

            if (eski == null) Ekle(varlik, k);
            else Db.Guncelle(varlik, k, k.Id);

            if (kalemTablosu != null && verilen != null)
            {
                var kayitliIdler = kayitli!.Select(s => s.Id).ToHashSet();
                var kalanlar = new HashSet<long>();
                foreach (var s in verilen)
                {
                    s[varlik + "_id"] = k.Id;
                    if (s.Id > 0 && kayitliIdler.Contains(s.Id))
                    {
                        Db.Guncelle(kalemTablosu, s, s.Id);
                        kalanlar.Add(s.Id);
                    }
                    else Ekle(kalemTablosu, s);
                }
                foreach (var silinen in kayitliIdler.Where(x => !kalanlar.Contains(x)))
                    Db.Sorgu($"DELETE FROM `{kalemTablosu}` WHERE `id` = ?", silinen);
            }

            foreach (var h in Kancalar(Davranis.KaydetSonralar, varlik)) h(k, eski, this, kancaKalemleri);
            sonuc = k.Id;
        });
        if (secenek != KaydetSecenek.SessizSecenek) Db.IslemSonrasi(() => Duyur(varlik, sonuc));
        return sonuc;
    }

    /// <summary>Refuses a record, or one of the given lines (a stored line with its stored values under the given ones),
    /// that leaves a sema "zorunlu" field empty: DogrulamaHatasi, field → message.</summary>
    void ZorunluDenetle(string varlik, Kayit k, List<Kayit>? verilen, List<Kayit>? kayitli)
    {
        var hatalar = new Dictionary<string, string>();
        foreach (var a in (Alanlar(varlik) ?? []).Where(a => a.Zorunlu && Cevir.Bos(k[a.Ad])))
            hatalar[a.Ad] = a.Etiket + " boş bırakılamaz.";
        for (var i = 0; i < (verilen?.Count ?? 0); i++)
        {
            var s = verilen![i];
            var eski = kayitli?.FirstOrDefault(x => s.Id > 0 && x.Id == s.Id);
            foreach (var a in (Alanlar(varlik + "_kalem") ?? []).Where(a => a.Zorunlu
                && Cevir.Bos(s.Alanlar.Contains(a.Ad) ? s[a.Ad] : eski?[a.Ad])))
                hatalar[$"kalem{i + 1}.{a.Ad}"] = $"Kalem {i + 1}: {a.Etiket} boş bırakılamaz.";
        }
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    /// <summary>Inserts the row stamped with the time and the logged-in user; sets its id and returns it.</summary>
    long Ekle(string tablo, Kayit k)
    {
        k["olusturma"] = Tr.Simdi();
        k["olusturan_id"] = Kimlik.Kullanici?.Id;
        k["id"] = Db.Ekle(tablo, k);
        return k.Id;
    }

    /// <summary>Fills the sema "numara" field when empty: "&lt;onek&gt;-&lt;yyyy&gt;-&lt;sequence&gt;", a sequence per table and year.</summary>
    void Numarala(string varlik, Kayit k)
    {
        if (Sema.Tablo(varlik)?.Numara is not { } n || !Cevir.Bos(k[n.Alan])) return;
        var onEk = $"{n.Onek}-{Saat.Bugun.Year}-";
        var son = Db.DegerTam($"SELECT COALESCE(MAX(CAST(SUBSTR(`{n.Alan}`, ?) AS INTEGER)), 0) FROM `{varlik}` WHERE `{n.Alan}` LIKE ?",
            onEk.Length + 1, onEk + "%");
        k[n.Alan] = onEk + (son + 1).ToString(new string('0', Math.Max(1, n.Basamak)), Inv);
    }

    /// <summary>SilOnce hooks, then the lines and the row, in one transaction.</summary>
    public void Sil(string varlik, long id)
    {
        Db.Islem(() =>
        {
            if (Ham(varlik, id) is not { } k) return;
            foreach (var h in Kancalar(Davranis.SilOnceler, varlik)) h(k, this);
            if (KalemliMi(varlik)) Db.Sorgu($"DELETE FROM `{varlik}_kalem` WHERE `{varlik}_id` = ?", id);
            Db.Sorgu($"DELETE FROM `{varlik}` WHERE `id` = ?", id);
        });
        Db.IslemSonrasi(() => Duyur(varlik, id));
    }

    public List<Kayit> Kalemler(string varlik, long id) => KalemliMi(varlik)
        ? Db.Satirlar($"SELECT * FROM `{varlik}_kalem` WHERE `{varlik}_id` = ? ORDER BY `id`", [id])
        : new List<Kayit>();

    /// <summary>The "gorunum" fields of the record shown with Goster and joined with a space (a user: the name); "" when not found.</summary>
    public string GorunumAdi(string varlik, long id)
    {
        if (Ham(varlik, id) is not { } k) return "";
        var alanlar = Sema.Tablo(varlik)?.Gorunum is { Count: > 0 } g ? g : varlik == "sistem_kullanici" ? ["ad"] : ["id"];
        return string.Join(" ", alanlar.Select(a => Goster(varlik, a, k[a])).Where(s => s.Length > 0));
    }

    /// <summary>The option label, the display name of a linked record for "bag" fields, else the value as text.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (Cevir.Bos(deger)) return "";
        var a = Alanlar(varlik)?.FirstOrDefault(x => x.Ad == alan);
        var metin = Cevir.Metin(deger);
        if (a?.Secenekler.FirstOrDefault(s => s.Deger == metin) is { } s) return s.Etiket;
        if (a is { Tip: "bag", Tablo: { } t }) return GorunumAdi(t, Cevir.Tam(deger));
        return metin;
    }

    public void Bildir(string tur, string mesaj)
    {
        if (BildirimGoster != null) BildirimGoster(tur, mesaj);
        else Console.Error.WriteLine($"[{tur}] {mesaj}");
    }

    public string? Ayar(string anahtar) =>
        Db.Satir("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar)?["deger"] is { } d ? Cevir.Metin(d) : null;

    public void AyarYaz(string anahtar, string? deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`olusturma`, `olusturan_id`, `anahtar`, `deger`) VALUES (?, ?, ?, ?) "
            + "ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", Tr.Simdi(), Kimlik.Kullanici?.Id, anahtar, deger);

    /// <summary>The stored setting (a long or decimal when it is a number), else the default.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan = null)
    {
        var d = Ayar(anahtar);
        if (d == null) return varsayilan;
        if (long.TryParse(d, NumberStyles.Integer, Inv, out var l)) return l;
        return Cevir.SayisalMi(d) ? Cevir.Ondalik(d) : d;
    }

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan = 0) =>
        Ayar(anahtar) is { } d && Cevir.SayisalMi(d) ? Cevir.Ondalik(d) : varsayilan;

    public VarlikTanimi Varlik(string varlik) => new(Alanlar(varlik));

    /// <summary>The user's name; "" when unknown.</summary>
    public string KullaniciAdi(long? id) =>
        id is { } i ? Db.Satir("SELECT `ad` FROM `sistem_kullanici` WHERE `id` = ?", i)?.Metin("ad") ?? "" : "";

    /// <summary>Adds an active user with a hashed password; returns the id.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string parola, string rol) =>
        Ekle("sistem_kullanici", new Kayit
        {
            ["ad"] = adSoyad, ["eposta"] = eposta.Trim(), ["sifre"] = Kimlik.Ozet(parola), ["rol"] = rol, ["aktif"] = 1,
        });

    /// <summary>A test assertion: when false the test fails with the message (the exception is no Hata).</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new DogrulamaBasarisiz(mesaj);
    }
}

/// <summary>A failed app.Dogrula; deliberately not a Hata, so code that catches Hata does not swallow it.</summary>
sealed class DogrulamaBasarisiz(string mesaj) : Exception(mesaj);
