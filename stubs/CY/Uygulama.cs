// Stand-in for the CY framework (CY.Veri): the application object, the session and table definitions.
namespace CY.Veri;

public sealed class Kimlik
{
    public bool RolIzinli(params string[] roller) => false;
    public bool Izin(string varlik, string islem) => false;
    public void OturumAc(Kayit? kullanici) { }
    /// <summary>The logged-in user (a sistem_kullanici row), null before login.</summary>
    public Kayit? Kullanici => null;
    /// <summary>Logs in an active user by e-mail and password; false when they do not match.</summary>
    public bool Giris(string eposta, string parola) => false;
}

public sealed class VarlikTanimi
{
    public Alan? Alan(string ad) => null;
}

public class Alan
{
    public static string? TarihCoz(string? metin) => null;
    public IReadOnlyDictionary<string, string>? Secenekler => null;
    public IReadOnlyDictionary<string, string>? Renkler => null;
}

public class Uygulama
{
    /// <summary>The application the running program opened (the window and --yazdir use it).</summary>
    public static Uygulama? Etkin { get; set; }

    /// <summary>Opens (or creates) the database file, creates the tables of sema.json (beside the program) and
    /// registers the sector's behaviours (sektor.Davranislar) once.</summary>
    public Uygulama(string dosya, Sektor sektor) { }
    public Sektor Sektor { get; } = null!;
    /// <summary>True while the database has no user: the window then shows the first-run form.</summary>
    public bool KurulumGerekli => true;
    /// <summary>Raised after a save or delete that is announced (a plain save; KaydetSecenek.SessizSecenek announces nothing).</summary>
    public event Action<string, long>? KayitDegisti;
    /// <summary>Announces a change to open screens (KayitIslemleri.Duyur calls it).</summary>
    public void Duyur(string varlik, long id) => KayitDegisti?.Invoke(varlik, id);
    /// <summary>Set by the window to show app.Bildir messages; when null they go to standard error.</summary>
    public Action<string, string>? BildirimGoster { get; set; }
    public Veritabani Db { get; } = new();
    public Kimlik Kimlik { get; } = new();
    public Marka Tanim { get; } = new();
    public Sema Sema { get; } = new();
    public Davranis Davranis { get; } = new();
    public List<Kayit> Listele(string varlik, Kosul kosul, string? sirala = null, int limit = 0) => new();
    public Kayit? Bul(string varlik, long id) => null;
    public long Kaydet(string varlik, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null) => 0;
    public void Sil(string varlik, long id) { }
    public List<Kayit> Kalemler(string varlik, long id) => new();
    public string GorunumAdi(string varlik, long id) => "";
    public string Goster(string varlik, string alan, object? deger) => "";
    public void Bildir(string tur, string mesaj) { }
    public string? Ayar(string anahtar) => null;
    public void AyarYaz(string anahtar, string? deger) { }
    public object? SektorAyar(string anahtar, object? varsayilan = null) => null;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan = 0) => 0;
    public VarlikTanimi Varlik(string varlik) => new();
    public string KullaniciAdi(long? id) => "";
    public long KullaniciOlustur(string adSoyad, string eposta, string parola, string rol) => 0;
    public void Dogrula(bool kosul, string mesaj) { }
}
