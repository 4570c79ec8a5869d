// Stand-in for the missing CY framework: the sector plug-in's registrations (no WPF type here, so the
// headless path runs without the desktop runtime).
using System.Globalization;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Everything a sector registers: hooks, columns, screens, documents, demo data and tests.</summary>
public sealed class Davranis
{
    public readonly List<(string Tablo, string Alan, Func<Kayit, Uygulama, object?> Hesap)> Sanallar = new();
    public readonly List<(string Tablo, Func<Kayit, Uygulama, object> Ciz)> DetayEkleri = new();
    public readonly Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri = new();
    public readonly List<(string Tablo, string Alan, Func<Uygulama, object?> Deger)> Varsayilanlar = new();
    public readonly List<(string Tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> Kanca)> KaydetOnceler = new();
    public readonly List<(string Tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> Kanca)> KaydetSonralar = new();
    public readonly List<(string Tablo, Action<Kayit, Uygulama> Kanca)> SilOnceler = new();
    public readonly List<(string Tablo, Action<Kayit, Uygulama> Kanca)> SilSonralar = new();
    public readonly Dictionary<(string Tablo, int No), Func<Kayit, Uygulama, bool>> IslemKosullari = new();
    public readonly Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari = new();
    public readonly SortedDictionary<int, Func<Uygulama, object>> PanoPanelleri = new();
    public readonly OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar = new();
    public readonly Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari = new();
    public readonly OrderedDictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari = new();
    public readonly OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar = new();
    public readonly List<(string Ad, Action<Uygulama> Govde)> Testler = new();
    public Action<Uygulama>? DemoYukleyici;

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesap) => Sanallar.Add((tablo, alan, hesap));
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object> ciz) => DetayEkleri.Add((tablo, ciz));
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[tablo] = renk;
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> deger) => Varsayilanlar.Add((tablo, alan, deger));
    public void KaydetOnce(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> kanca) => KaydetOnceler.Add((tablo, kanca));
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> kanca) => KaydetSonralar.Add((tablo, kanca));
    public void SilOnce(string tablo, Action<Kayit, Uygulama> kanca) => SilOnceler.Add((tablo, kanca));
    public void SilSonra(string tablo, Action<Kayit, Uygulama> kanca) => SilSonralar.Add((tablo, kanca));
    public void IslemKosulu(string tablo, int islemNo, Func<Kayit, Uygulama, bool> kosul) => IslemKosullari[(tablo, islemNo)] = kosul;
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> kosul) => ListeKosullari[tablo] = kosul;
    public void PanoOzel(int sira, Func<Uygulama, object> ciz) => PanoPanelleri[sira] = ciz;
    public void Rapor(string kod, Func<Uygulama, SayfaBaglami, object> ciz) => Raporlar[kod] = ciz;
    public void BelgeKosulu(string kod, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[kod] = kosul;
    public void BelgeYaz(string kod, Action<BelgeYazici, Kayit, Uygulama> yaz) => BelgeYazicilari[kod] = yaz;
    public void Sayfa(string kod, Func<Uygulama, SayfaBaglami, object?> ciz) => Sayfalar[kod] = ciz;
    public void Demo(Action<Uygulama> yukle) => DemoYukleyici = yukle;
    public void Test(string ad, Action<Uygulama> govde) => Testler.Add((ad, govde));
}

/// <summary>Product branding.</summary>
public sealed class Marka
{
    public string Ad { get; set; } = "";
    public string AsciiAd { get; set; } = "";
    public string UrunKodu { get; set; } = "";
    public string Sektor { get; set; } = "";
    public string Slogan { get; set; } = "";
    public string Renk { get; set; } = "#334155";
    public string Ikon { get; set; } = "";
    public string Surum { get; set; } = "";
    /// <summary>Start-window bullets, each "ikon|metin".</summary>
    public string[] GirisMaddeleri { get; set; } = Array.Empty<string>();
}

/// <summary>A sector plug-in: branding, start-window texts, registrations and screen scenarios.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "Demo";
    public abstract void Davranislar(Davranis d);
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Array.Empty<EkranSenaryosu>();
}

/// <summary>A named screen state: a page ("s:kod") or report ("r:kod") opened with parameters.</summary>
public sealed class EkranSenaryosu
{
    public EkranSenaryosu(string ad, string hedef, object? parametreler)
    {
        Ad = ad;
        Hedef = hedef;
        Parametreler = SayfaBaglami.Ozellikler(parametreler);
    }

    public string Ad { get; }
    public string Hedef { get; }
    public Dictionary<string, string?> Parametreler { get; }
}

/// <summary>The parameters of an open page or report, and the way to redraw it.</summary>
public sealed class SayfaBaglami
{
    private readonly Action<SayfaBaglami> _yenile;

    public SayfaBaglami(string kod, IDictionary<string, string?>? parametreler, Action<SayfaBaglami> yenile)
    {
        Kod = kod;
        _yenile = yenile;
        if (parametreler is not null)
            foreach (var (a, v) in parametreler) Parametreler[a] = v;
    }

    public string Kod { get; }
    public IDictionary<string, string?> Parametreler { get; } = new Dictionary<string, string?>();

    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var v) ? v : null;

    public T Al<T>(string ad, T varsayilan) =>
        Parametreler.TryGetValue(ad, out var v) && v is not null
            ? (T)Convert.ChangeType(v, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture)
            : varsayilan;

    public SayfaBaglami Parametre(string ad, object? deger)
    {
        Parametreler[ad] = deger is null ? null : Cevir.Metin(deger);
        return this;
    }

    public void Yenile() => _yenile(this);

    /// <summary>An anonymous object's properties as invariant text parameters.</summary>
    public static Dictionary<string, string?> Ozellikler(object? nesne)
    {
        var d = new Dictionary<string, string?>();
        if (nesne is null) return d;
        if (nesne is IEnumerable<KeyValuePair<string, string?>> hazir)
        {
            foreach (var (a, v) in hazir) d[a] = v;
            return d;
        }
        foreach (var p in nesne.GetType().GetProperties())
        {
            var v = p.GetValue(nesne);
            d[p.Name] = v is null ? null : Cevir.Metin(v);
        }
        return d;
    }
}
