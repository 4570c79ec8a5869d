// Stand-in for the missing CY framework (UI part): the window shell (menu, lists, details, forms, start window, screenshots).
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>The window shell (WPF).</summary>
internal static class Kabuk
{
    private static ContentControl? _alan;
    private static Action? _ciz;
    private static TextBlock? _durum;
    private static Window? _pencere;
    private static int _hataSayisi;

    private static Uygulama App => Gezgin.App;

    /// <summary>Opens the main window on the database, after the start window on the first run.</summary>
    public static int Pencere(ArayuzSektoru sektor, Davranis d, string dbYolu, string rol)
    {
        var uyg = Hazirla(sektor, new Uygulama(dbYolu, d, rol));
        App.Bildirim += Bildir;
        if (App.Ayar("firma_adi", "") == "" && !Giris(sektor)) return 0;
        var w = AnaPencere(sektor.Marka);
        uyg.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return uyg.Run(w);
    }

    /// <summary>Saves each screen scenario as PNG, on a fresh temporary database with the demo loaded; gives the number that failed.</summary>
    public static int EkranKaydet(ArayuzSektoru sektor, Davranis d, string klasor, string rol)
    {
        Hazirla(sektor, Baslat.DemoUygulama(d, rol));
        App.AyarKaydet("firma_adi", sektor.DemoFirmaAdi);
        Directory.CreateDirectory(klasor);
        foreach (var s in sektor.EkranSenaryolari(App).ToList())
        {
            var b = new SayfaBaglami(s.Hedef[2..], s.Parametreler, _ => { });
            var e = new Border { Width = 1400, Background = Ui.Firca("#f8fafc"), Padding = new Thickness(24), Child = Guvenli(() => Sayfa(b, s.Hedef.StartsWith("r:"))) };
            e.Measure(new Size(1400, double.PositiveInfinity));
            var h = (int)Math.Ceiling(Math.Min(e.DesiredSize.Height, 8000));
            e.Arrange(new Rect(0, 0, 1400, h));
            e.UpdateLayout();
            var bmp = new RenderTargetBitmap(1400, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(e);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using var f = File.Create(Path.Combine(klasor, s.Ad + ".png"));
            png.Save(f);
            Console.WriteLine(Path.Combine(klasor, s.Ad + ".png"));
        }
        return _hataSayisi;
    }

    private static Application Hazirla(ArayuzSektoru sektor, Uygulama app)
    {
        var uyg = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Ui.AnaRenk = sektor.Marka.Renk;
        Ui.Tema(uyg.Resources);
        Gezgin.App = app;
        return uyg;
    }

    private static void Bildir(string tur, string mesaj)
    {
        if (tur == "hata") MessageBox.Show(mesaj, _pencere?.Title ?? "", MessageBoxButton.OK, MessageBoxImage.Warning);
        if (_durum is null) return;
        _durum.Text = mesaj;
        _durum.Foreground = Ui.Firca(tur switch { "basari" => "yesil", "uyari" => "turuncu", "hata" => "kirmizi", _ => "mavi" });
    }

    /// <summary>The first-run window: the brand, its bullets and the company name, or the demo workshop.</summary>
    private static bool Giris(ArayuzSektoru s)
    {
        var w = new Window { Title = s.Marka.Ad, Width = 640, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        var firma = Ui.Metin(s.FirmaEtiketi, null, s.FirmaOrnegi);
        var p = Ui.Dikey(12, Ui.Yazi(s.Marka.Ad, false, 28, true), Ui.Yazi(s.Marka.Sektor + " · " + s.Marka.Surum, true),
            Ui.Yazi(s.GirisBasligi, false, 14, false, true));
        foreach (var m in s.Marka.GirisMaddeleri) p.Children.Add(Ui.Yazi("•  " + m.Split('|').Last(), false, 13, false, true));
        void Bitir(string ad, bool demo)
        {
            if (KayitIslemleri.Dene(App, () =>
            {
                if (demo) App.Davranis.DemoYukleyici?.Invoke(App);
                App.AyarKaydet("firma_adi", ad);
            }))
                w.DialogResult = true;
        }
        p.Children.Add(firma);
        p.Children.Add(Ui.Yatay(8,
            Ui.Buton("Başla", "ana", null, () =>
            {
                if (firma.Deger is { } f) Bitir(f.Trim(), false);
                else MessageBox.Show(s.FirmaEtiketi + " adını yazın.", s.Marka.Ad);
            }),
            Ui.Buton("Demo verisiyle dene", "ikincil", null, () => Bitir(s.DemoFirmaAdi, true))));
        w.Content = new Border { Padding = new Thickness(28), Child = p, BorderBrush = Ui.Firca("ana"), BorderThickness = new Thickness(0, 6, 0, 0) };
        return w.ShowDialog() == true;
    }

    private static Window AnaPencere(Marka m)
    {
        var menu = Ui.Dikey(2, Ui.Yazi(m.Ad, false, 18, true));
        void Grup(string ad)
        {
            var t = Ui.Yazi(ad, true, 12, true);
            t.Margin = new Thickness(8, 14, 0, 2);
            menu.Children.Add(t);
        }
        void Oge(string ad, Action git)
        {
            var b = Ui.Buton(ad, "hayalet", null, git);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            menu.Children.Add(b);
        }
        Oge("Pano", () => Goster(Pano));
        Grup("Kayıtlar");
        foreach (var t in App.Sema.Values.Where(t => t.Bag is null)) Oge(t.Baslik, () => Gezgin.Liste(t.Ad));
        Grup("Sayfalar");
        foreach (var k in App.Davranis.Sayfalar.Keys) Oge(Ad(k), () => Gezgin.Sayfa(k));
        Grup("Raporlar");
        foreach (var k in App.Davranis.Raporlar.Keys) Oge(Ad(k), () => Gezgin.Rapor(k));

        _durum = new TextBlock { Margin = new Thickness(12, 6, 12, 6), TextWrapping = TextWrapping.Wrap };
        _alan = new ContentControl { Margin = new Thickness(24, 20, 24, 24) };
        var sol = new Border { Width = 240, Padding = new Thickness(10), Background = Ui.Firca("#f1f5f9"), Child = new ScrollViewer { Content = menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        var alt = new Border { Child = _durum, BorderBrush = Ui.Firca("#e2e8f0"), BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(sol, Dock.Left);
        DockPanel.SetDock(alt, Dock.Bottom);
        _pencere = new Window
        {
            Title = m.Ad + " — " + App.Ayar("firma_adi", ""), Width = 1360, Height = 860, FontSize = 13, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new DockPanel { Children = { sol, alt, new ScrollViewer { Content = _alan, Background = Ui.Firca("#f8fafc"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } } },
        };
        Goster(Pano);
        return _pencere;
    }

    /// <summary>Shows a screen in the window; Duyur redraws it.</summary>
    internal static void Goster(Func<UIElement> ciz)
    {
        _ciz = () => { if (_alan != null) _alan.Content = Guvenli(ciz); };
        _ciz();
        (_alan?.Parent as ScrollViewer)?.ScrollToTop();
    }

    internal static void Yenile() => _ciz?.Invoke();

    internal static void Ac(string kod, bool rapor, object? parametreler) =>
        new SayfaBaglami(kod, SayfaBaglami.Ozellikler(parametreler), b => Goster(() => Sayfa(b, rapor))).Yenile();

    private static UIElement Guvenli(Func<object?> ciz)
    {
        try
        {
            return Oge(ciz());
        }
        catch (Exception e)
        {
            _hataSayisi++;
            return Ui.Uyari(e.GetBaseException().Message, "hata");
        }
    }

    private static UIElement Oge(object? o) => o as UIElement ?? Ui.Yazi(Cevir.Metin(o));

    private static string Ad(string kod) => App.Basliklar.TryGetValue(kod, out var b) ? b : char.ToUpperInvariant(kod[0]) + kod[1..].Replace('-', ' ').Replace('_', ' ');

    /// <summary>A screen: title, subtitle and actions above the body.</summary>
    private static UIElement Ekran(string baslik, string? alt, IEnumerable<UIElement>? aksiyonlar, params UIElement[] govde)
    {
        var ak = Ui.Yatay(8, aksiyonlar?.ToArray() ?? []);
        ak.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(ak, Dock.Right);
        var ust = new DockPanel { Children = { ak, Ui.Dikey(2, Ui.Yazi(baslik, false, 22, true), alt is null ? null : Ui.Yazi(alt, true)) } };
        return Ui.Dikey(16, [ust, .. govde]);
    }

    private static UIElement Pano() => Ekran("Pano", App.Ayar("firma_adi", ""), null,
        App.Davranis.PanoPanelleri.Values.Select(p => Ui.Kart(Guvenli(() => p(App)))).DefaultIfEmpty(Ui.Bos("Pano boş.", "pano")).ToArray());

    internal static UIElement Sayfa(SayfaBaglami b, bool rapor)
    {
        var o = rapor ? App.Davranis.Raporlar[b.Kod](App, b) : App.Davranis.Sayfalar[b.Kod](App, b);
        return o is SayfaIcerigi s ? Ekran(s.Baslik ?? Ad(b.Kod), s.AltBaslik, s.Aksiyonlar, s.Icerik) : Ekran(Ad(b.Kod), null, null, Oge(o));
    }

    /// <summary>A stored value shown by its schema type: choices as badges, references by display name.</summary>
    private static object? Hucre(Kayit k, SemaAlan a)
    {
        var v = k[a.Ad];
        if (Cevir.Bos(v)) return null;
        var s = Cevir.Metin(v);
        return a.Tip switch
        {
            "secim" => a.Secenekler.TryGetValue(s, out var c) ? Ui.Rozet(c.Etiket, c.Renk ?? "gri", true) : s,
            "ref" => App.GorunumAdi(a.Ref!, Cevir.Tam(v)),
            "bayrak" => Cevir.Tam(v) == 1 ? "Evet" : "Hayır",
            "tarih" or "zaman" => Tr.TarihBicim(v),
            "ondalik" => Tr.SayiKisa(v, 2),
            "tam" => Tr.SayiBicim(v),
            _ => s,
        };
    }

    private static object? Bicim(object? v) => v switch
    {
        null => null,
        decimal or double or long or int => Tr.SayiKisa(v, 2),
        string s when s.Length >= 10 && s[4] == '-' && Cevir.Tarih(s) != null => Tr.TarihBicim(s),
        _ => Cevir.Metin(v),
    };

    /// <summary>The list of a table: its columns and virtual columns, rows coloured and filtered by the registrations.</summary>
    internal static UIElement Liste(string tablo, Dictionary<string, string?> filtre)
    {
        var t = App.Tablo(tablo);
        var d = App.Davranis;
        var kosul = new Kosul();
        if (d.ListeKosullari.TryGetValue(tablo, out var lk) && lk(App) is { } ek)
            foreach (var (a, v) in ek) kosul[a] = v;
        foreach (var (a, v) in filtre) kosul[a] = v;
        var kayitlar = App.Listele(tablo, kosul, "`id` DESC", 500);
        var alanlar = t.Alanlar.Values.Where(a => a.Tip != "uzun").ToList();
        var sanal = d.Sanallar.Where(s => s.Tablo == tablo).ToList();
        var sut = alanlar.Select(a => new TabloSutunu(a.Etiket, a.Tip is "tam" or "ondalik")).Concat(sanal.Select(s => new TabloSutunu(t.Sanal.GetValueOrDefault(s.Alan) ?? Ad(s.Alan)))).ToList();
        var satirlar = kayitlar.Select(k => alanlar.Select(a => Hucre(k, a)).Concat(sanal.Select(s => Bicim(s.Hesap(k, App)))).ToArray()).ToList();
        d.SatirRenkleri.TryGetValue(tablo, out var renk);
        var tb = Ui.TabloCiz(sut, satirlar!, null, i => Gezgin.Ac(tablo, kayitlar[i].Id), "Kayıt yok.", false, false,
            renk is null ? null : i => renk(kayitlar[i], App));
        var yeni = Ui.Buton("Yeni " + t.Tekil, "ana", "ekle", () =>
        {
            if (Gezgin.YeniKayit(tablo) is { } id) Gezgin.Ac(tablo, id);
        });
        var alt = filtre.Count > 0 ? string.Join(", ", filtre.Select(f => f.Key + " = " + f.Value)) : kayitlar.Count + " kayıt";
        return Ekran(t.Baslik, alt, [yeni], Ui.Kart(Ui.GenisTablo(tb, 1100)));
    }

    /// <summary>The detail of a record: fields, lines, sections, actions, documents, edit and delete.</summary>
    internal static UIElement Detay(string tablo, long id)
    {
        var t = App.Tablo(tablo);
        var d = App.Davranis;
        var k = App.Bul(tablo, id);
        if (k is null) return Ekran(t.Tekil, null, null, Ui.Bos("Kayıt bulunamadı.", "uyari"));
        var ak = new List<UIElement>();
        for (var i = 0; i < t.Islemler.Count; i++)
            if (!d.IslemKosullari.TryGetValue((tablo, i + 1), out var ik) || ik(k, App))
            {
                var sayfa = t.Islemler[i].Sayfa;
                ak.Add(Ui.Buton(t.Islemler[i].Ad, "ikincil", null, () => Gezgin.Sayfa(sayfa, new { id })));
            }
        foreach (var (kod, ad) in t.Belgeler)
            if (!d.BelgeKosullari.TryGetValue(kod, out var bk) || bk(k, App))
                ak.Add(Ui.Buton(ad, "hayalet", "yazdir", () => Gezgin.Yazdir(tablo, id, kod)));
        ak.Add(Ui.Buton("Düzenle", "ana", null, () => Gezgin.Duzenle(tablo, id)));
        ak.Add(Ui.Buton("Sil", "hayalet", null, () =>
        {
            if (Ileti.Sor(t.Tekil + " silinsin mi?", "Sil", "Sil", "Vazgeç") && KayitIslemleri.Dene(App, () => App.Sil(tablo, id)))
                Gezgin.Liste(tablo);
        }));
        var alanlar = t.Alanlar.Values.Select(a => (a.Etiket, Hucre(k, a) ?? "—"))
            .Concat(d.Sanallar.Where(s => s.Tablo == tablo).Select(s => (t.Sanal.GetValueOrDefault(s.Alan) ?? Ad(s.Alan), Bicim(s.Hesap(k, App)) ?? "—")));
        var govde = new List<UIElement> { Ui.Kart(Ui.TanimListesi(alanlar.ToArray())) };
        if (t.Kalem != null)
        {
            var kt = App.Tablo(t.Kalem);
            var ka = kt.Alanlar.Values.Where(a => a.Ad != kt.Bag).ToList();
            var tb = Ui.Tablo(ka.Select(a => new TabloSutunu(a.Etiket, a.Tip is "tam" or "ondalik")),
                App.Kalemler(tablo, id).Select(r => ka.Select(a => Hucre(r, a)).ToArray()), yerBos: "Kalem yok.");
            govde.Add(Ui.Kart(Ui.GenisTablo(tb, 700), kt.Baslik));
        }
        govde.AddRange(d.DetayEkleri.Where(x => x.Tablo == tablo).Select(x => Guvenli(() => x.Ciz(k, App))));
        return Ekran(t.Tekil + " · " + App.GorunumAdi(tablo, id), null, ak, govde.ToArray());
    }

    private static IEnumerable<SecimOgesi> Secenekler(SemaAlan a) => a.Tip switch
    {
        "ref" => App.Listele(a.Ref!, null, null, 1000).Select(r => new SecimOgesi(Cevir.Metin(r.Id), App.GorunumAdi(a.Ref!, r.Id))),
        "bayrak" => [new("1", "Evet"), new("0", "Hayır")],
        _ => a.Secenekler.Select(s => new SecimOgesi(s.Key, s.Value.Etiket)),
    };

    /// <summary>Form text → a value of the field's schema type.</summary>
    private static object? Deger(SemaAlan a, string? s) => string.IsNullOrWhiteSpace(s) ? null : a.Tip switch
    {
        "tam" or "ref" or "bayrak" => (long?)Ui.Coz(s),
        "ondalik" => Ui.Coz(s),
        "tarih" => Alan.TarihCoz(s) ?? s,
        _ => s,
    };

    /// <summary>The input of one field and the way to read it back.</summary>
    private static (UIElement, Func<object?>) Girdi(SemaAlan a, object? v)
    {
        switch (a.Tip)
        {
            case "bayrak":
                var c = new CheckBox { Content = a.Etiket, IsChecked = Cevir.Tam(v) == 1, VerticalAlignment = VerticalAlignment.Bottom };
                return (c, () => c.IsChecked == true ? 1L : 0L);
            case "secim" or "ref":
                var s = Ui.Secim(a.Etiket, Secenekler(a), Cevir.Metin(v), "—");
                return (s, () => Deger(a, s.SeciliDeger));
            case "tarih":
                var t = Ui.Tarih(a.Etiket, Cevir.Tarih(v));
                return (t, () => t.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            case "tam" or "ondalik":
                var n = Ui.Sayi(a.Etiket, null, 0, null, false, null, null, null);
                n.SabitBasamak = false;
                n.Deger = Cevir.Bos(v) ? null : Cevir.Ondalik(v);
                return (n, () => a.Tip == "tam" && n.Deger is { } x ? (object?)(long)x : n.Deger);
            default:
                var m = Ui.Metin(a.Etiket, Cevir.Metin(v), null);
                if (a.Tip == "uzun")
                {
                    m.Kutu.AcceptsReturn = true;
                    m.Kutu.TextWrapping = TextWrapping.Wrap;
                    m.Kutu.MinHeight = 60;
                }
                return (m, () => m.Deger);
        }
    }

    /// <summary>The generic form (modal): the fields by type, defaults for a new record, the lines in a grid; saves through app.Kaydet.</summary>
    internal static long? Form(string tablo, long? id)
    {
        var t = App.Tablo(tablo);
        var k = id is null ? new Kayit() : App.Bul(tablo, id.Value) ?? new Kayit();
        if (id is null) App.Varsayilanlari(tablo, k);
        var okurlar = new List<(string, Func<object?>)>();
        var girdiler = new List<(UIElement, AlanGenisligi)>();
        foreach (var a in t.Alanlar.Values)
        {
            var (e, oku) = Girdi(a, k[a.Ad]);
            okurlar.Add((a.Ad, oku));
            girdiler.Add((e, a.Tip == "uzun" ? AlanGenisligi.Tam : AlanGenisligi.Yarim));
        }
        var govde = Ui.Dikey(16, Ui.Form(girdiler.ToArray()));
        SemaTablo? kt = null;
        DataTable? tab = null;
        DataGrid? dg = null;
        if (t.Kalem != null)
        {
            kt = App.Tablo(t.Kalem);
            var ka = kt.Alanlar.Values.Where(a => a.Ad != kt.Bag).ToList();
            tab = new DataTable();
            tab.Columns.Add("id");
            dg = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, MinHeight = 120, MaxHeight = 360 };
            foreach (var a in ka)
            {
                tab.Columns.Add(a.Ad);
                var bag = new Binding(a.Ad);
                dg.Columns.Add(a.Tip is "secim" or "ref" or "bayrak"
                    ? new DataGridComboBoxColumn { Header = a.Etiket, ItemsSource = Secenekler(a).ToList(), SelectedValuePath = "Deger", DisplayMemberPath = "Etiket", SelectedValueBinding = bag }
                    : new DataGridTextColumn { Header = a.Etiket, Binding = bag });
            }
            if (id != null)
                foreach (var r in App.Kalemler(tablo, id.Value))
                    tab.Rows.Add(ka.Select(a => a.Tip == "ondalik" && !Cevir.Bos(r[a.Ad]) ? Tr.SayiKisa(r[a.Ad], 6) : Cevir.Metin(r[a.Ad])).Prepend(Cevir.Metin(r.Id)).ToArray<object>());
            dg.ItemsSource = tab.DefaultView;
            govde.Children.Add(Ui.Kart(Ui.Dikey(6, dg, Ui.Ipucu("Satır eklemek için son boş satıra yazın; silmek için satırı seçip Delete tuşuna basın.")), kt.Baslik));
        }
        List<Kayit>? Kalemler() => tab?.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Select(r =>
        {
            var s = new Kayit();
            if (r["id"] is string i && i != "") s["id"] = Cevir.Tam(i);
            foreach (var a in kt!.Alanlar.Values.Where(a => a.Ad != kt.Bag)) s[a.Ad] = Deger(a, r[a.Ad] as string);
            return s;
        }).ToList();

        long? sonuc = null;
        var w = new Window
        {
            Title = (id is null ? "Yeni " : "Düzenle · ") + t.Tekil, Width = 960, Height = 760, FontSize = 13,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = _pencere,
        };
        var tuslar = Ui.Yatay(8,
            Ui.Buton("Kaydet", "ana", "kaydet", () =>
            {
                dg?.CommitEdit(DataGridEditingUnit.Row, true);
                var kayit = new Kayit();
                foreach (var (ad, oku) in okurlar) kayit[ad] = oku();
                if (KayitIslemleri.Dene(App, () => sonuc = App.Kaydet(tablo, kayit, id, Kalemler()))) w.DialogResult = true;
            }),
            Ui.Buton("Vazgeç", "ikincil", null, () => w.DialogResult = false));
        var alt = new Border { Child = tuslar, Padding = new Thickness(16, 10, 16, 10), BorderBrush = Ui.Firca("#e2e8f0"), BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(alt, Dock.Bottom);
        w.Content = new DockPanel { Children = { alt, new ScrollViewer { Content = new Border { Padding = new Thickness(20), Child = govde } } } };
        if (w.ShowDialog() != true) return null;
        KayitIslemleri.Duyur(tablo, sonuc ?? 0);
        return sonuc;
    }
}
