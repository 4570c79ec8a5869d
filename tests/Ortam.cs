using System.IO;
using CY.Arayuz;
using CY.Veri;

namespace FasonBant.Tests;

/// <summary>A fresh application on a temporary database, with the module's registrations.</summary>
public static class Ortam
{
    public static Davranis Kayitlar()
    {
        var d = new Davranis();
        new FasonBantSektoru().Davranislar(d);
        return d;
    }

    /// <summary>A new temporary database file.</summary>
    public static string Yol() => Path.Combine(Path.GetTempPath(), "fb-test-" + Guid.NewGuid().ToString("N") + ".db");

    public static Uygulama Yeni(string rol = "yonetici") => new(Yol(), Kayitlar(), rol);
}
