// Stand-in for the missing CY framework (documents): a writer that turns a document's calls into one HTML page.
using CY.Veri;

namespace CY.Belge;

public enum Hiza { Sol, Orta, Sag }

public sealed record Imza(string Baslik, string? Ad = null, string? Alt = null);

public static class BelgeBicim
{
    public static string Kacis(string s) => throw new NotImplementedException();
}

public sealed class BelgeYazici
{
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) => throw new NotImplementedException();
    public void TanimTablosu(IEnumerable<(string, string)> satirlar) => throw new NotImplementedException();
    public void Svg(string svg, double? boyut = null) => throw new NotImplementedException();
    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool kucuk = false) => throw new NotImplementedException();
    public void Kutu(string baslik, Action<BelgeYazici> icerik) => throw new NotImplementedException();
    public void Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sayisalSutunlar, IEnumerable<string>? altSatir = null) => throw new NotImplementedException();
    public void Not(string metin) => throw new NotImplementedException();
    public void Imzalar(params Imza[] imzalar) => throw new NotImplementedException();
    public void Bosluk(double mm) => throw new NotImplementedException();
    public void Toplamlar(IEnumerable<(string Ad, string Tutar)> satirlar) => throw new NotImplementedException();
    public void UzunMetin(string baslik, string metin) => throw new NotImplementedException();
}
