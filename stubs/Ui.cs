// Stand-in for the missing CY framework (UI part): plain WPF controls built in code.
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

public enum AlanGenisligi { Tam, Yarim, UcteBir }

public sealed record SecimOgesi(string Deger, string Etiket);

public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sag = false, string genislik = "Auto", double minGenislik = 0, bool dolgu = false)
    {
        Baslik = baslik; Sag = sag; Genislik = genislik; MinGenislik = minGenislik; Dolgu = dolgu;
    }

    public string Baslik { get; }
    public bool Sag { get; }
    public string Genislik { get; }
    public double MinGenislik { get; }
    public bool Dolgu { get; }
}

public sealed class TabloGorunumu : ContentControl { }

public sealed class SayfaIcerigi
{
    public SayfaIcerigi(Panel icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public Panel Icerik { get; }
    public string? Baslik { get; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

public sealed class SayiAlani : ContentControl
{
    public FrameworkElement Kutu => throw new NotImplementedException();
    public decimal? Deger { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool SabitBasamak { get; set; } = true;
    public event EventHandler? Degisti;
    internal void Bildir() => Degisti?.Invoke(this, EventArgs.Empty);
}

public sealed class MetinAlani : ContentControl
{
    public TextBox Kutu => throw new NotImplementedException();
    public string? Deger => throw new NotImplementedException();
}

public sealed class ParaAlani : ContentControl
{
    public decimal? Deger => throw new NotImplementedException();
}

public sealed class SecimAlani : ContentControl
{
    public string? SeciliDeger => throw new NotImplementedException();
}

public sealed class TarihAlani : ContentControl
{
    public DateTime? Deger => throw new NotImplementedException();
}

public static class Ui
{
    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? yardim = null, Action? onTik = null) => throw new NotImplementedException();
    public static Button Buton(string metin, string stil, string? ikon, Action tik, string? ipucu = null) => throw new NotImplementedException();
    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null, object? ek = null, Thickness? dolgu = null) => throw new NotImplementedException();
    public static Border Rozet(string metin, string renk, bool kucuk = false) => throw new NotImplementedException();
    public static StackPanel Dikey(double bosluk, params object[] ogeler) => throw new NotImplementedException();
    public static Panel Yatay(double bosluk, params UIElement[] ogeler) => throw new NotImplementedException();
    public static TextBlock Kalin(string metin) => throw new NotImplementedException();
    public static TextBlock Yazi(string metin, bool yardimci = false, double boyut = 13, bool kalin = false, bool sar = false) => throw new NotImplementedException();
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object[]> satirlar, IEnumerable<object>? ekSatir = null,
        Action<int>? onSecim = null, string? yerBos = null, bool cizgili = false, object? ek = null, bool sonBosluk = true) => throw new NotImplementedException();
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger) => throw new NotImplementedException();
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 12, double minGenislik = 0) => throw new NotImplementedException();
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double bosluk = 16, double minGenislik = 220) => throw new NotImplementedException();
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? yerTutucu = null, bool zorunlu = false) => throw new NotImplementedException();
    public static UIElement GenisTablo(TabloGorunumu tablo, double minGenislik = 900) => throw new NotImplementedException();
    public static UIElement Ipucu(string metin) => throw new NotImplementedException();
    public static UIElement IkiSatir(string ust, string? alt, bool vurgulu = false) => throw new NotImplementedException();
    public static UIElement Bos(string mesaj, string ikon, UIElement? aksiyon = null) => throw new NotImplementedException();
    public static UIElement Bolum(string baslik, UIElement icerik) => throw new NotImplementedException();
    public static FrameworkElement Baglanti(string metin, Action tik) => throw new NotImplementedException();
    public static UIElement Uyari(string mesaj, string tur) => throw new NotImplementedException();
    public static TarihAlani Tarih(string? etiket, DateTime? deger) => throw new NotImplementedException();
    public static SayiAlani Sayi(string? etiket, decimal? deger, int ondalik, object? birim, bool zorunlu, object? ipucu, object? enAz, decimal? adim) => throw new NotImplementedException();
    public static MetinAlani Metin(string? etiket, string? deger, string? yerTutucu) => throw new NotImplementedException();
    public static UIElement UstBaslik(string metin) => throw new NotImplementedException();
    public static ParaAlani Para(string? etiket, decimal? deger, string? suffix = null) => throw new NotImplementedException();
    public static UIElement YatayKaydirici(UIElement icerik) => throw new NotImplementedException();
    public static void Tiklanabilir(UIElement hedef, Action tik, string vurguFircasi) => throw new NotImplementedException();
    public static UIElement TanimListesi(params (string, object)[] satirlar) => throw new NotImplementedException();
    public static UIElement Segment(IEnumerable<(string, bool, Action)> ogeler) => throw new NotImplementedException();
    public static FrameworkElement IlerlemeCubugu(double oran, string renk, double yukseklik) => throw new NotImplementedException();
    public static UIElement Form(params (UIElement, AlanGenisligi)[] alanlar) => throw new NotImplementedException();
}

public static class Gezgin
{
    public static void Ac(string tablo, long id) => throw new NotImplementedException();
    public static long? YeniKayit(string tablo) => throw new NotImplementedException();
    public static bool Duzenle(string tablo, long id) => throw new NotImplementedException();
    public static void Liste(string tablo, object? filtre = null) => throw new NotImplementedException();
    public static void Sayfa(string kod, object? parametreler = null) => throw new NotImplementedException();
    public static void Rapor(string kod, object? parametreler = null) => throw new NotImplementedException();
    public static void Yazdir(string tablo, long id, string belgeKodu) => throw new NotImplementedException();
}

public static class Ileti
{
    public static void Baglanti(string url) => throw new NotImplementedException();
    public static bool Sor(string mesaj, string baslik, string evet, string hayir) => throw new NotImplementedException();
}

public static class KayitIslemleri
{
    public static bool Dene(Uygulama app, Action islem) => throw new NotImplementedException();
    public static void Duyur(string tablo, long id = 0) => throw new NotImplementedException();
}

public static class Alan
{
    public static string? TarihCoz(string? metin) => throw new NotImplementedException();
}

/// <summary>The window shell (WPF).</summary>
internal static class Kabuk
{
    public static int Pencere(ArayuzSektoru sektor, Davranis d, string dbYolu, string rol) => throw new NotImplementedException();
    public static int EkranKaydet(ArayuzSektoru sektor, Davranis d, string klasor, string rol) => throw new NotImplementedException();
}
