// Stand-in for the CY framework (CY.Arayuz): the program's start, Baslat.Calistir.
using CY.Veri;

namespace CY.Arayuz;

public static partial class Baslat
{
    public static int Calistir(Sektor sektor, string[] args) => 0;

    /// <summary>On an empty database: the demo firm, its manager user and the registered demo data (--demo and the first-run form).</summary>
    public static void DemoFirmaKur(Uygulama app, Sektor sektor) { }

    /// <summary>On an empty database: the firm's name and its manager user (the first-run form).</summary>
    public static void FirmaKur(Uygulama app, string firmaAdi, string adSoyad, string eposta, string parola) { }
}
