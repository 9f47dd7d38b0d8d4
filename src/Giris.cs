using System;
using CY.Arayuz;
using CY.Veri;

namespace FenriFen;

/// <summary>
/// FenriFen programının giriş noktası.
/// </summary>
public static class Giris
{
    /// <summary>
    /// WPF requires the startup thread to be single-threaded apartment before any window is
    /// created.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        return Baslat.Calistir(new FenriFenSektoru(), args);
    }
}
