// Stand-in for the CY framework (CY.Arayuz): the window mode (login, first run, main window).
using CY.Veri;

namespace CY.Arayuz;

public static partial class Baslat
{
    static int PencereModu(Sektor sektor, Uygulama app, string[] args) => 0;
}
