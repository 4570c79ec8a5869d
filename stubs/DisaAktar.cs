// Stand-in for the missing CY framework: table export as a CSV file that a spreadsheet opens.
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    /// <summary>The folder exports go to (the user's documents folder unless set).</summary>
    public static string Klasor { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>Writes the header and rows as a CSV (UTF-8, ";" separated) and tells the user where.</summary>
    public static string Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        Directory.CreateDirectory(Klasor);
        var yol = Path.Combine(Klasor, dosyaAdi + ".csv");
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", basliklar.Select(Hucre)));
        foreach (var s in satirlar)
            sb.AppendLine(string.Join(";", s.Select(h => Hucre(Cevir.Metin(h)))));
        File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        app.Bildir("basari", baslik + " dışa aktarıldı: " + yol);
        return yol;
    }

    private static string Hucre(string s) =>
        s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
