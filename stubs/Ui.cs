// Stand-in for the missing CY framework (UI part): plain WPF controls built in code.
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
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

/// <summary>Numeric input (Turkish digits: 1.234,5).</summary>
public sealed class SayiAlani : ContentControl
{
    private readonly TextBox _kutu = new() { TextAlignment = TextAlignment.Right };
    private readonly int _ondalik;

    internal SayiAlani(string? etiket, decimal? deger, int ondalik, bool zorunlu)
    {
        _ondalik = ondalik;
        Deger = deger;
        _kutu.TextChanged += (_, _) => Bildir();
        Content = Ui.Etiketli(etiket, zorunlu, _kutu);
    }

    public FrameworkElement Kutu => _kutu;
    public decimal? Deger
    {
        get => Ui.Coz(_kutu.Text);
        set => _kutu.Text = value?.ToString(SabitBasamak ? "N" + _ondalik : "#,0.##########", Ui.Nf) ?? "";
    }
    public bool SabitBasamak { get; set; } = true;
    public event EventHandler? Degisti;
    internal void Bildir() => Degisti?.Invoke(this, EventArgs.Empty);
}

public sealed class MetinAlani : ContentControl
{
    internal MetinAlani(string? etiket, string? deger, string? yerTutucu)
    {
        Kutu = new TextBox { Text = deger ?? "" };
        Content = Ui.Etiketli(etiket, false, Ui.YerTutucu(Kutu, yerTutucu));
    }

    public TextBox Kutu { get; }
    public string? Deger => string.IsNullOrWhiteSpace(Kutu.Text) ? null : Kutu.Text;
}

public sealed class ParaAlani : ContentControl
{
    private readonly SayiAlani _sayi;

    internal ParaAlani(string? etiket, decimal? deger, string? suffix)
    {
        _sayi = new SayiAlani(null, deger, 2, false);
        var d = new DockPanel();
        if (suffix != null)
        {
            var s = Ui.Yazi(suffix, true);
            s.Margin = new Thickness(4, 0, 0, 0);
            s.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(s, Dock.Right);
            d.Children.Add(s);
        }
        d.Children.Add(_sayi);
        Content = Ui.Etiketli(etiket, false, d);
    }

    public decimal? Deger => _sayi.Deger;
}

public sealed class SecimAlani : ContentControl
{
    private readonly ComboBox _kutu = new() { DisplayMemberPath = "Etiket" };

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? yerTutucu, bool zorunlu)
    {
        var l = secenekler.ToList();
        if (yerTutucu != null) l.Insert(0, new SecimOgesi("", yerTutucu));
        _kutu.ItemsSource = l;
        _kutu.SelectedItem = l.FirstOrDefault(o => o.Deger == secili) ?? (yerTutucu != null ? l[0] : null);
        Content = Ui.Etiketli(etiket, zorunlu, _kutu);
    }

    public string? SeciliDeger => (_kutu.SelectedItem as SecimOgesi)?.Deger is { Length: > 0 } d ? d : null;
}

public sealed class TarihAlani : ContentControl
{
    private readonly DatePicker _kutu = new();

    internal TarihAlani(string? etiket, DateTime? deger)
    {
        _kutu.SelectedDate = deger;
        Content = Ui.Etiketli(etiket, false, _kutu);
    }

    public DateTime? Deger => _kutu.SelectedDate;
}

/// <summary>A stack that puts a fixed gap before each child after the first (unless the child has its own margin).</summary>
internal sealed class Yigin : StackPanel
{
    internal double Bosluk;

    protected override void OnVisualChildrenChanged(DependencyObject eklenen, DependencyObject silinen)
    {
        base.OnVisualChildrenChanged(eklenen, silinen);
        if (eklenen is FrameworkElement f && Children.Count > 1 && f.Margin == default)
            f.Margin = Orientation == Orientation.Vertical ? new Thickness(0, Bosluk, 0, 0) : new Thickness(Bosluk, 0, 0, 0);
    }
}

public static class Ui
{
    internal static readonly NumberFormatInfo Nf = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
    /// <summary>The "ana" colour (the brand's, set by the shell).</summary>
    internal static string AnaRenk = "#334155";
    private static readonly Dictionary<string, string> Renkler = new()
    {
        ["kirmizi"] = "#dc2626", ["sari"] = "#ca8a04", ["yesil"] = "#16a34a", ["gri"] = "#64748b",
        ["mavi"] = "#2563eb", ["mor"] = "#7c3aed", ["turuncu"] = "#ea580c",
    };
    private static readonly Brush Soluk = Firca("gri"), Cizgi = Firca("#e2e8f0"), Zemin = Firca("#f8fafc");

    /// <summary>A named colour (or "#rrggbb") as a brush of the given opacity.</summary>
    internal static SolidColorBrush Firca(string? ad, byte alfa = 255)
    {
        var c = (Color)ColorConverter.ConvertFromString(ad == "ana" ? AnaRenk : Renkler.GetValueOrDefault(ad ?? "", ad is ['#', ..] ? ad : "#64748b"));
        c.A = alfa;
        return new SolidColorBrush(c);
    }

    /// <summary>The theme brushes that screens name by key.</summary>
    internal static void Tema(ResourceDictionary r)
    {
        r["DangerBrush"] = Firca("kirmizi");
        r["WarnBrush"] = Firca("#b45309");
        r["LineStrongBrush"] = Firca("#94a3b8");
    }

    /// <summary>Turkish number text → value (null when empty or invalid).</summary>
    internal static decimal? Coz(string? s) =>
        decimal.TryParse(s?.Trim().Replace(".", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

    internal static UIElement Etiketli(string? etiket, bool zorunlu, UIElement kutu) =>
        etiket is null ? kutu : Dikey(4, Yazi(etiket + (zorunlu ? " *" : ""), true, 12), kutu);

    internal static UIElement YerTutucu(TextBox k, string? yer)
    {
        if (yer is null) return k;
        var t = new TextBlock { Text = yer, Foreground = Soluk, IsHitTestVisible = false, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        k.TextChanged += (_, _) => t.Visibility = k.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        t.Visibility = k.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        return new Grid { Children = { k, t } };
    }

    private static Border Kutu(UIElement icerik, string renk, Thickness kalinlik, double dolgu) => new()
    {
        Child = icerik, Background = Brushes.White, BorderBrush = renk == "" ? Cizgi : Firca(renk), BorderThickness = kalinlik,
        CornerRadius = new CornerRadius(8), Padding = new Thickness(dolgu),
    };

    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? yardim = null, Action? onTik = null)
    {
        var k = Kutu(Dikey(2, Yazi(baslik, true, 12), Yazi(deger, false, 20, true), yardim is null ? null : Yazi(yardim, true, 11.5, false, true)),
            renk, new Thickness(4, 0, 0, 0), 12);
        if (onTik != null) Tiklanabilir(k, onTik, "LineStrongBrush");
        return k;
    }

    public static Button Buton(string metin, string stil, string? ikon, Action tik, string? ipucu = null)
    {
        var dolu = stil is "ana" or "basari";
        var b = new Button
        {
            Content = metin, ToolTip = ipucu, Padding = new Thickness(12, 5, 12, 5), Cursor = Cursors.Hand,
            Background = dolu ? Firca(stil == "ana" ? "ana" : "yesil") : stil == "hayalet" ? Brushes.Transparent : Brushes.White,
            Foreground = dolu ? Brushes.White : Brushes.Black, BorderBrush = stil == "hayalet" ? Brushes.Transparent : Firca("#cbd5e1"),
        };
        b.Click += (_, _) => tik();
        return b;
    }

    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null, object? ek = null, Thickness? dolgu = null)
    {
        var d = new DockPanel();
        if (baslik != null || aksiyon != null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            if (aksiyon != null)
            {
                DockPanel.SetDock(aksiyon, Dock.Right);
                ust.Children.Add(aksiyon);
            }
            ust.Children.Add(Yazi(baslik ?? "", false, 14, true));
            DockPanel.SetDock(ust, Dock.Top);
            d.Children.Add(ust);
        }
        d.Children.Add(icerik);
        var k = Kutu(d, "", new Thickness(1), 16);
        if (dolgu != null) k.Padding = dolgu.Value;
        return k;
    }

    public static Border Rozet(string metin, string renk, bool kucuk = false) => new()
    {
        Child = new TextBlock { Text = metin, Foreground = Firca(renk), FontSize = kucuk ? 11 : 12, FontWeight = FontWeights.SemiBold },
        Background = Firca(renk, 0x22), CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1, 7, 1),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
    };

    public static StackPanel Dikey(double bosluk, params object[] ogeler) => Istif(Orientation.Vertical, bosluk, ogeler);
    public static Panel Yatay(double bosluk, params UIElement[] ogeler) => Istif(Orientation.Horizontal, bosluk, ogeler);

    private static StackPanel Istif(Orientation yon, double bosluk, IEnumerable<object?> ogeler)
    {
        var p = new Yigin { Orientation = yon, Bosluk = bosluk };
        foreach (var o in ogeler)
            if (o != null) p.Children.Add(o as UIElement ?? Yazi(Cevir.Metin(o)));
        return p;
    }

    public static TextBlock Kalin(string metin) => Yazi(metin, false, 13, true);

    public static TextBlock Yazi(string metin, bool yardimci = false, double boyut = 13, bool kalin = false, bool sar = false)
    {
        var t = new TextBlock
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        if (yardimci) t.Foreground = Soluk;
        return t;
    }

    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object[]> satirlar, IEnumerable<object>? ekSatir = null,
        Action<int>? onSecim = null, string? yerBos = null, bool cizgili = false, object? ek = null, bool sonBosluk = true) =>
        TabloCiz(sutunlar.ToList(), satirlar.ToList(), ekSatir, onSecim, yerBos, cizgili, sonBosluk);

    /// <summary>The table: one grid, a header row, the rows (tinted by <paramref name="renk"/>), the empty text, the footer.</summary>
    internal static TabloGorunumu TabloCiz(List<TabloSutunu> s, List<object[]> satirlar, IEnumerable<object>? ekSatir, Action<int>? onSecim,
        string? yerBos, bool cizgili, bool sonBosluk, Func<int, string?>? renk = null)
    {
        var g = new Grid { Background = Brushes.Transparent };
        foreach (var c in s)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthConverter().ConvertFromInvariantString(c.Genislik)!, MinWidth = c.MinGenislik });
        var n = Math.Max(1, s.Count);
        void Ekle(UIElement e, int r, int c, int yay = 1)
        {
            if (g.RowDefinitions.Count <= r) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(e, r); Grid.SetColumn(e, c); Grid.SetColumnSpan(e, yay); g.Children.Add(e);
        }
        void Satir(IEnumerable<object?> hucreler, bool baslik, Brush? zemin)
        {
            var r = g.RowDefinitions.Count;
            Ekle(new Border { Background = zemin ?? Brushes.Transparent, BorderBrush = Cizgi, BorderThickness = new Thickness(0, 0, 0, 1) }, r, 0, n);
            var i = 0;
            foreach (var h in hucreler.Take(s.Count))
            {
                var e = h as UIElement ?? (h is null ? null : Yazi(Cevir.Metin(h), baslik, baslik ? 12 : 13, baslik, s[i].Dolgu));
                if (e is FrameworkElement f)
                {
                    if (f.Margin == default) f.Margin = new Thickness(8, 6, 8, 6);
                    if (s[i].Sag) f.HorizontalAlignment = HorizontalAlignment.Right;
                    f.VerticalAlignment = VerticalAlignment.Center;
                }
                if (e != null) Ekle(e, r, i);
                i++;
            }
        }
        Satir(s.Select(c => c.Baslik), true, null);
        for (var i = 0; i < satirlar.Count; i++)
            Satir(satirlar[i], false, renk?.Invoke(i) is { } rk ? Firca(rk, 0x1c) : cizgili && i % 2 == 1 ? Zemin : null);
        if (satirlar.Count == 0 && yerBos != null)
        {
            var t = Yazi(yerBos, true);
            t.Margin = new Thickness(8, 10, 8, 10);
            Ekle(t, g.RowDefinitions.Count, 0, n);
        }
        if (ekSatir != null) Satir(ekSatir, false, Zemin);
        if (onSecim != null)
        {
            g.Cursor = Cursors.Hand;
            g.MouseLeftButtonUp += (_, e) =>
            {
                if (e.Handled) return;
                var o = e.OriginalSource as DependencyObject;
                while (o != null && !(o is UIElement u && VisualTreeHelper.GetParent(u) == g))
                    o = o is Visual ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o);
                var i = o is UIElement x ? Grid.GetRow(x) - 1 : -1;
                if (i >= 0 && i < satirlar.Count) onSecim(i);
            };
        }
        return new TabloGorunumu { Content = new Border { Child = g, Padding = new Thickness(0, 0, 0, sonBosluk ? 8 : 0) } };
    }

    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger) =>
        Cevir.Bos(deger) ? Yazi("—", true) : Rozet(app.Goster(tablo, alan, deger), app.SecimRengi(tablo, alan, deger) ?? "gri", true);

    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 12, double minGenislik = 0)
    {
        var l = ogeler.ToList();
        var g = new UniformGrid { Columns = Math.Max(1, Math.Min(sutun, l.Count)), Margin = new Thickness(-bosluk / 2) };
        foreach (var e in l) g.Children.Add(new Border { Child = e, Margin = new Thickness(bosluk / 2) });
        return new Border { Child = g };
    }

    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double bosluk = 16, double minGenislik = 220) =>
        Izgara(ogeler, sutun, bosluk, minGenislik);

    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? yerTutucu = null, bool zorunlu = false) =>
        new(etiket, secenekler, secili, yerTutucu, zorunlu);

    public static UIElement GenisTablo(TabloGorunumu tablo, double minGenislik = 900)
    {
        tablo.MinWidth = minGenislik;
        return YatayKaydirici(tablo);
    }

    public static UIElement Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    public static UIElement IkiSatir(string ust, string? alt, bool vurgulu = false) =>
        Dikey(0, Yazi(ust, false, 13, vurgulu), alt is null ? null : Yazi(alt, true, 11.5));

    public static UIElement Bos(string mesaj, string ikon, UIElement? aksiyon = null)
    {
        var t = Yazi(mesaj, true, 13, false, true);
        t.TextAlignment = TextAlignment.Center;
        t.MaxWidth = 560;
        if (aksiyon is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Center;
        var p = Dikey(12, t, aksiyon);
        p.HorizontalAlignment = HorizontalAlignment.Center;
        p.Margin = new Thickness(0, 16, 0, 16);
        return p;
    }

    public static UIElement Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    public static FrameworkElement Baglanti(string metin, Action tik)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tik();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center };
    }

    public static UIElement Uyari(string mesaj, string tur)
    {
        var r = tur == "hata" ? "kirmizi" : tur == "uyari" ? "turuncu" : "mavi";
        var k = Kutu(Yazi(mesaj, false, 13, false, true), r, new Thickness(1), 10);
        k.Background = Firca(r, 0x1c);
        return k;
    }

    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    public static SayiAlani Sayi(string? etiket, decimal? deger, int ondalik, object? birim, bool zorunlu, object? ipucu, object? enAz, decimal? adim) =>
        new(etiket, deger, ondalik, zorunlu);

    public static MetinAlani Metin(string? etiket, string? deger, string? yerTutucu) => new(etiket, deger, yerTutucu);

    public static UIElement UstBaslik(string metin) => Yazi(metin, false, 15, true);

    public static ParaAlani Para(string? etiket, decimal? deger, string? suffix = null) => new(etiket, deger, suffix);

    public static UIElement YatayKaydirici(UIElement icerik)
    {
        var sv = new ScrollViewer { Content = icerik, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // The wheel scrolls the page, not this strip.
        sv.PreviewMouseWheel += (_, e) =>
        {
            e.Handled = true;
            (VisualTreeHelper.GetParent(sv) as UIElement)?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent });
        };
        return sv;
    }

    public static void Tiklanabilir(UIElement hedef, Action tik, string vurguFircasi)
    {
        hedef.MouseLeftButtonUp += (_, e) => { if (!e.Handled) tik(); };
        if (hedef is not Border b) return;
        var eski = b.BorderBrush;
        b.Cursor = Cursors.Hand;
        b.MouseEnter += (_, _) => b.SetResourceReference(Border.BorderBrushProperty, vurguFircasi);
        b.MouseLeave += (_, _) => b.BorderBrush = eski;
    }

    public static UIElement TanimListesi(params (string, object)[] satirlar)
    {
        var g = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
        for (var i = 0; i < satirlar.Length; i++)
        {
            var (a, d) = satirlar[i];
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = new UIElement[] { Yazi(a, true), d as UIElement ?? Yazi(Cevir.Metin(d), false, 13, false, true) };
            for (var c = 0; c < 2; c++)
            {
                if (e[c] is FrameworkElement f && f.Margin == default) f.Margin = new Thickness(0, 3, 16, 3);
                Grid.SetRow(e[c], i); Grid.SetColumn(e[c], c); g.Children.Add(e[c]);
            }
        }
        return g;
    }

    public static UIElement Segment(IEnumerable<(string, bool, Action)> ogeler)
    {
        var p = new WrapPanel();
        foreach (var (metin, secili, tik) in ogeler)
        {
            var b = Buton(metin, secili ? "ana" : "ikincil", null, tik);
            b.Margin = new Thickness(0, 0, 6, 6);
            p.Children.Add(b);
        }
        return p;
    }

    public static FrameworkElement IlerlemeCubugu(double oran, string renk, double yukseklik) => new ProgressBar
    {
        Minimum = 0, Maximum = 1, Value = oran, Height = yukseklik, Foreground = Firca(renk), Background = Cizgi, BorderThickness = new Thickness(0),
    };

    /// <summary>Fields on a six-column grid: full, half or third width, flowing to the next row.</summary>
    public static UIElement Form(params (UIElement, AlanGenisligi)[] alanlar)
    {
        var g = new Grid();
        for (var i = 0; i < 6; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int r = -1, c = 6;
        foreach (var (e, genislik) in alanlar)
        {
            var yay = genislik == AlanGenisligi.Tam ? 6 : genislik == AlanGenisligi.Yarim ? 3 : 2;
            if (c + yay > 6)
            {
                r++; c = 0;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            if (e is FrameworkElement f) f.Margin = new Thickness(0, 0, 12, 10);
            Grid.SetRow(e, r); Grid.SetColumn(e, c); Grid.SetColumnSpan(e, yay); g.Children.Add(e);
            c += yay;
        }
        return g;
    }
}

public static class Gezgin
{
    /// <summary>The open application (set by the shell).</summary>
    internal static Uygulama App = null!;

    public static void Ac(string tablo, long id) => Kabuk.Goster(() => Kabuk.Detay(tablo, id));
    public static long? YeniKayit(string tablo) => Kabuk.Form(tablo, null);
    public static bool Duzenle(string tablo, long id) => Kabuk.Form(tablo, id) != null;

    public static void Liste(string tablo, object? filtre = null)
    {
        var f = SayfaBaglami.Ozellikler(filtre);
        Kabuk.Goster(() => Kabuk.Liste(tablo, f));
    }

    public static void Sayfa(string kod, object? parametreler = null) => Kabuk.Ac(kod, false, parametreler);
    public static void Rapor(string kod, object? parametreler = null) => Kabuk.Ac(kod, true, parametreler);

    /// <summary>Writes the document as HTML and opens it in the browser to print.</summary>
    public static void Yazdir(string tablo, long id, string belgeKodu) => KayitIslemleri.Dene(App, () =>
    {
        var yol = CY.Belge.Belgeler.Kaydet(App, tablo, id, belgeKodu);
        Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
    });
}

public static class Ileti
{
    public static void Baglanti(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public static bool Sor(string mesaj, string baslik, string evet, string hayir)
    {
        var w = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current?.MainWindow,
        };
        var m = Ui.Yazi(mesaj, false, 13, false, true);
        m.MaxWidth = 440;
        var d = Ui.Yatay(8, Ui.Buton(evet, "ana", null, () => w.DialogResult = true), Ui.Buton(hayir, "ikincil", null, () => w.DialogResult = false));
        d.HorizontalAlignment = HorizontalAlignment.Right;
        w.Content = new Border { Padding = new Thickness(20), Child = Ui.Dikey(16, m, d) };
        return w.ShowDialog() == true;
    }
}

public static class KayitIslemleri
{
    /// <summary>Runs the action; a refusal (or any error) is shown to the user and answers false.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Exception e)
        {
            app.Bildir("hata", e is Hata ? e.Message : e.GetBaseException().Message);
            return false;
        }
    }

    /// <summary>Tells the open screen that records changed, so it reloads.</summary>
    public static void Duyur(string tablo, long id = 0) => Kabuk.Yenile();
}

public static class Alan
{
    /// <summary>User or parameter text (dd.MM.yyyy or yyyy-MM-dd) → "yyyy-MM-dd", or null.</summary>
    public static string? TarihCoz(string? metin) =>
        DateTime.TryParseExact(metin?.Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
