// Stand-in for the CY framework (CY.Veri): the SQLite database behind app.Db.
namespace CY.Veri;

public sealed class Veritabani
{
    public decimal DegerOndalik(string sql, params object?[] parametreler) => 0;
    public long DegerTam(string sql, params object?[] parametreler) => 0;
    public List<Kayit> Satirlar(string sql, IEnumerable<object?>? parametreler = null) => new();
    public Kayit? Satir(string sql, params object?[] parametreler) => null;
    public int Sorgu(string sql, params object?[] parametreler) => 0;
    public List<long> KolonTam(string sql, params object?[] parametreler) => new();
    public void Islem(Action islem) { }
    public void Guncelle(string tablo, Kayit degerler, long id) { }
}
