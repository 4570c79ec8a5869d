// Stand-in for the missing CY framework: the launcher. The headless path (--sina) names no WPF type; the
// window and the screenshots live in Kabuk (WPF).
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>
    /// Starts the program: --sina runs the behaviour tests on a fresh database with the demo data and returns
    /// the number failed; --ekran KLASOR saves each screen scenario as PNG; --rol ROL sets the signed-in role;
    /// otherwise the window opens on the database in the user's data folder.
    /// </summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var rol = Secenek(args, "--rol") ?? "yonetici";
        var d = new Davranis();
        sektor.Davranislar(d);
        if (args.Contains("--sina"))
        {
            var sonuclar = Sina(d, rol);
            foreach (var (ad, hata) in sonuclar)
                Console.WriteLine((hata is null ? "PASS " : "FAIL ") + ad + (hata is null ? "" : ": " + hata));
            var kalan = sonuclar.Count(s => s.Hata is not null);
            Console.WriteLine($"{sonuclar.Count - kalan} passed, {kalan} failed");
            return kalan;
        }
        var ekran = Secenek(args, "--ekran");
        if (ekran is not null)
            return Kabuk.EkranKaydet(sektor, d, ekran, rol);
        return Kabuk.Pencere(sektor, d, VeriYolu(sektor), rol);
    }

    private static string? Secenek(string[] args, string ad)
    {
        var i = Array.IndexOf(args, ad);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>The database file in the user's data folder.</summary>
    public static string VeriYolu(ArayuzSektoru sektor)
    {
        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
        Directory.CreateDirectory(klasor);
        return Path.Combine(klasor, sektor.Marka.AsciiAd + ".db");
    }

    /// <summary>A fresh temporary database loaded with the registered demo data.</summary>
    public static Uygulama DemoUygulama(Davranis d, string rol = "yonetici")
    {
        var app = new Uygulama(Path.Combine(Path.GetTempPath(), "sina-" + Guid.NewGuid().ToString("N") + ".db"), d, rol);
        d.DemoYukleyici?.Invoke(app);
        return app;
    }

    /// <summary>Runs the registered behaviour tests (those named, or all) and gives each one's failure or null.</summary>
    public static List<(string Ad, string? Hata)> Sina(Davranis d, string rol = "yonetici", string? yalniz = null)
    {
        var sonuclar = new List<(string, string?)>();
        var app = new Uygulama(Path.Combine(Path.GetTempPath(), "sina-" + Guid.NewGuid().ToString("N") + ".db"), d, rol);
        string? demoHatasi = null;
        try
        {
            d.DemoYukleyici?.Invoke(app);
        }
        catch (Exception e)
        {
            demoHatasi = " (demo verisi yüklenemedi: " + e.GetBaseException().Message + ")";
        }
        foreach (var (ad, govde) in d.Testler.Where(t => yalniz is null || t.Ad == yalniz))
        {
            app.Hatalar.Clear();
            string? hata;
            try
            {
                govde(app);
                hata = app.Hatalar.Count == 0 ? null : string.Join(" | ", app.Hatalar);
            }
            catch (Exception e)
            {
                hata = e.GetType().Name + ": " + e.Message;
            }
            sonuclar.Add((ad, hata is null ? null : hata + demoHatasi));
        }
        return sonuclar;
    }
}
