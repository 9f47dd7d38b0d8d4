// Stand-in for the CY framework (CY.Arayuz): --yazdir, printing a document without a window.
using CY.Veri;

namespace CY.Arayuz;

public static partial class Baslat
{
    static int YazdirModu(Uygulama app, string[] args) => 0;
}

public static partial class Gezgin
{
    public static void Yazdir(string varlik, long id, string belge) { }
}
