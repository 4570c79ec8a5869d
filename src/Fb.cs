using System.Globalization;
using CY.Veri;

namespace FasonBant;

/// <summary>FasonBant iş kuralları: iş emri, asorti, kesim, bant, termin, barkod.</summary>
public static partial class Fb
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ============================================================ yardımcılar

    /// <summary>Açık (üretimde) iş emri durumları.</summary>
    public static readonly string[] AcikDurumlar = { "acik", "kesimde", "dikimde", "utu_paket", "kismi_sevk" };

    public static string Metin(object? v) => Cevir.Metin(v).Trim();

    /// <summary>Tarihin yyyy-MM-dd biçimi; boş ya da çözülemeyen değerde "".</summary>
    public static string Gun(object? v) => Cevir.Tarih(v)?.ToString("yyyy-MM-dd", Inv) ?? "";

    public static string T(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    public static DateTime? TarihCoz(string? s) => Cevir.Tarih(s);

    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Renk-beden anahtarı: "renk|beden".</summary>
    public static string Anahtar(object? renk, object? beden) => Metin(renk) + "|" + Metin(beden);

    /// <summary>Model kartındaki renk / beden listesi (virgül, noktalı virgül ya da satır ile ayrılmış).</summary>
    public static IEnumerable<string> ListeCoz(object? v) =>
        Metin(v).Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static decimal H(Dictionary<string, decimal>? h, string alan) => h is not null && h.TryGetValue(alan, out var v) ? v : 0m;

    public static bool Yonetici(Uygulama app) => app.Kimlik.Rol == "yonetici";

    /// <summary>Para tutarlarını görebilen roller (bant ve üretim girişçileri göremez).</summary>
    public static bool ParaGorur(Uygulama app) => app.Kimlik.Rol is not ("bant" or "uretim");

    // ============================================================ iş emri (issue 3)

    public sealed record BantGunu(long Cikis, decimal Verim, long GunlukHedef, long SaatlikHedef, Kayit? IsEmri);
    public sealed record TerminSonucu(string? Tarih, string? Risk, decimal Gunluk, string? Kaynak, long Kalan);
    public sealed record ModelSonucu(long Adet, decimal DkAdet, decimal Verim, decimal? Maliyet, decimal ParcaAdet);

    public static long Kaynak(Kayit kalem) => throw new NotImplementedException();
    public static long AtolyedeKalan(Kayit kalem) => throw new NotImplementedException();
    public static string SaatDilimiSimdi() => throw new NotImplementedException();
    public static void ModelSonra(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static ModelSonucu ModelGerceklesen(Uygulama app, Kayit model) => throw new NotImplementedException();
    public static void IsEmriOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void IsEmriYenile(Uygulama app, long? isEmriId) => throw new NotImplementedException();
    public static void KesimOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler) => throw new NotImplementedException();
    public static void KesimYenile(Uygulama app, Kayit k, Kayit? eski) => throw new NotImplementedException();
    public static void UretimOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler) => throw new NotImplementedException();
    public static void UretimYenile(Uygulama app, Kayit k, Kayit? eski) => throw new NotImplementedException();
    public static BantGunu BantGunluk(Uygulama app, Kayit bant) => throw new NotImplementedException();
    public static TerminSonucu TerminTahmin(Uygulama app, Kayit ie) => throw new NotImplementedException();
    public static List<(Kayit Ie, TerminSonucu Tahmin)> AcikIslerRiskli(Uygulama app) => throw new NotImplementedException();
    public static string IeOzetMetni(Uygulama app, Kayit ie) => throw new NotImplementedException();
    public static string Whatsapp(object? telefon, string metin) => throw new NotImplementedException();
    public static string BarkodSvg(string kod, decimal yukseklik, decimal modul) => throw new NotImplementedException();
    public static (string Svg, decimal Genislik, decimal Yukseklik) BarkodParcalari(string kod, decimal yukseklik, decimal modul) => throw new NotImplementedException();
    public static (Kayit? IsEmri, string? Renk, string? Beden, long? Demet) BarkodCoz(Uygulama app, string kod) => throw new NotImplementedException();
    public static (int Orneklem, int Kabul) Aql(long lot, string aql) => throw new NotImplementedException();
    public static OrderedDictionary<string, long> AsortiDagit(long toplam, IEnumerable<KeyValuePair<string, long>> oranlar) => throw new NotImplementedException();
}
