/*
 * Checks the four printed documents (work order sheet, bundle labels, reconciliation statement and
 * pay slip). Each test saves records through the app with the silent option and looks for exact
 * fragments in the generated HTML. IsEmri builds the setup shared by all tests except the pay slip
 * test: a fresh app, a firm name setting, a cari whose title holds HTML special characters, and a
 * work order with three size lines. The assertions fix Turkish number formats, the escaping of
 * user text, and the Hata thrown for input a document refuses.
 */
using System.IO;
using CY.Belge;
using CY.Veri;
using Xunit;

namespace FasonBant.Tests;

/// <summary>The four printed documents, on records saved through the module's hooks.</summary>
public class BelgeTestleri
{
    /// <summary>
    /// Every save passes this option, so building the fixtures raises no success notice.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Counts non-overlapping matches: splitting on the fragment gives one more piece than there
    /// are matches. For example, "x-y-z" split on "-" gives 3 pieces, so 2.
    /// </summary>
    private static int Say(string metin, string parca) => metin.Split(parca).Length - 1;

    private static (Uygulama, long Cari, long IsEmri) IsEmri(string talimat = "")
    {
        var app = Ortam.Yeni();
        app.AyarKaydet("firma_adi", "Yıldız Atölye");
        // The title mixes &, < and > so the tests can check that the documents escape it. The cari
        // also has tevkifat_uygulanir set, and the statement test expects a withholding line for
        // it.
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Ak & Kara <Tekstil>", ["tur"] = "ana_firma", ["tevkifat_uygulanir"] = 1 }, null, null, S);
        // The lines are Siyah S 10, Siyah M 20 and Beyaz M 5. That gives rows of 30 and 5, columns
        // of S 10 and M 25, and a grand total of 35, which the matrix assertions check.
        var ie = app.Kaydet("is_emri", new Kayit { ["cari_id"] = cari, ["termin_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 10), ["ozel_talimat"] = talimat }, null, new[]
        {
            new Kayit { ["renk"] = "Siyah", ["beden"] = "S", ["siparis_adet"] = 10 },
            new Kayit { ["renk"] = "Siyah", ["beden"] = "M", ["siparis_adet"] = 20 },
            new Kayit { ["renk"] = "Beyaz", ["beden"] = "M", ["siparis_adet"] = 5 },
        }, S);
        return (app, cari, ie);
    }

    [Fact]
    public void IsEmriFoyu_asorti_matrisi_toplamlari_ve_barkodu()
    {
        // The instruction holds asterisks, an HTML tag, an ampersand and a newline, to prove that
        // it is printed literally.
        var (app, _, ie) = IsEmri("1*2 **kalın değil** <b>x</b> & y\nikinci satır");
        var no = app.Bul("is_emri", ie)!.Metin("no");
        var h = Belgeler.Html(app, "is_emri", ie, "is-emri-foyu");

        Assert.StartsWith("<!DOCTYPE html>", h);
        Assert.Contains("@media print", h);
        Assert.Contains("Yıldız Atölye", h);
        Assert.Contains("<b>İş emri föyü</b><br>" + no, h);
        Assert.Contains("toplam 35 adet", h);
        Assert.Contains("<tr><td>Siyah</td><td class=\"sag\">10</td><td class=\"sag\">20</td><td class=\"sag\"><b>30</b></td></tr>", h);
        // A colour and size pair with no line prints as a dash rather than 0.
        Assert.Contains("<tr><td>Beyaz</td><td class=\"sag\">—</td><td class=\"sag\">5</td><td class=\"sag\"><b>5</b></td></tr>", h);
        Assert.Contains("<tfoot><tr><td>Toplam</td><td class=\"sag\">10</td><td class=\"sag\">25</td><td class=\"sag\">35</td></tr></tfoot>", h);
        Assert.Contains("<div class=\"svg\" style=\"width:74mm\"><svg", h);
        // User text prints as typed: no bold, no tags; its line break is kept.
        Assert.Contains("<b>Özel talimat:</b><br>1&#42;2 &#42;&#42;kalın değil&#42;&#42; &lt;b&gt;x&lt;/b&gt; &amp; y<br>ikinci satır", h);
        Assert.Contains("Ak &amp; Kara &lt;Tekstil&gt;", h);
        Assert.DoesNotContain("<Tekstil>", h);
    }

    [Fact]
    public void DemetEtiketleri_demet_basina_bir_etiket_ve_kesilmemis_foy_reddedilir()
    {
        var (app, _, ie) = IsEmri();
        var no = app.Bul("is_emri", ie)!.Metin("no");
        // 15 kat × oran 3 = 45 adet, demet 20: 20 + 20 + 5.
        var kf = app.Kaydet("kesim_foyu", new Kayit { ["is_emri_id"] = ie, ["tarih"] = Tr.Bugun(), ["kat_sayisi"] = 15, ["demet_buyuklugu"] = 20 },
            null, new[] { new Kayit { ["renk"] = "Siyah", ["beden"] = "M", ["beden_oran"] = 3 } }, S);
        var h = Belgeler.Html(app, "kesim_foyu", kf, "demet-etiketleri");

        Assert.Contains("<b>Demet etiketleri</b><br>" + app.Bul("kesim_foyu", kf)!.Metin("no"), h);
        // Each label starts with the work order number and a space, so three matches mean one
        // label per bundle.
        Assert.Equal(3, Say(h, "fill=\"#000\">" + no + " "));
        Assert.Equal(2, Say(h, "Adet: 20</text>"));
        Assert.Equal(1, Say(h, "Adet: 5</text>"));
        // Each barcode carries one scale transform, so three scales mean three barcodes.
        Assert.Equal(3, Say(h, ") scale("));

        // A cut sheet with zero layers yields no pieces. The label document must refuse it with
        // Hata instead of printing an empty page.
        var bos = app.Kaydet("kesim_foyu", new Kayit { ["is_emri_id"] = ie, ["tarih"] = Tr.Bugun(), ["kat_sayisi"] = 0 },
            null, new[] { new Kayit { ["renk"] = "Beyaz", ["beden"] = "M", ["beden_oran"] = 1 } }, S);
        Assert.Throws<Hata>(() => Belgeler.Html(app, "kesim_foyu", bos, "demet-etiketleri"));
    }

    [Fact]
    public void MutabakatEkstresi_matrah_kdv_tevkifat_odenecek_ve_yaziyla()
    {
        var (app, cari, _) = IsEmri();
        // 100 × 20 = 2.000 matrah, KDV %20 = 400, %70 tevkifat 280, ödenecek 2.120.
        var id = app.Kaydet("mutabakat", new Kayit { ["cari_id"] = cari, ["yon"] = "alacak", ["donem_bas"] = Tr.AyBasi(), ["donem_bit"] = Tr.Bugun() },
            null, new[] { new Kayit { ["aciklama"] = "Sevk", ["sevk_adet"] = 100, ["birim_fiyat"] = 20 } }, S);
        var h = Belgeler.Html(app, "mutabakat", id, "mutabakat-ekstresi");

        Assert.Contains("<tr><th>Matrah</th><td>2.000,00</td></tr>", h);
        Assert.Contains("<tr><th>KDV (%20)</th><td>400,00</td></tr>", h);
        // Deductions print with the Unicode minus sign, not a hyphen.
        Assert.Contains("<tr><th>Tevkif edilen KDV (%70)</th><td>−280,00</td></tr>", h);
        Assert.Contains("<tr><th>Ödenecek tutar</th><td>2.120,00</td></tr>", h);
        Assert.Contains("Yalnız: iki bin yüz yirmi Türk lirası", h);
        Assert.Contains("Ak &amp; Kara &lt;Tekstil&gt;", h);
        Assert.DoesNotContain("<Tekstil>", h);

        // id + 99 is an id this test never saved, so the statement is expected to throw Hata
        // rather than render.
        Assert.Throws<Hata>(() => Belgeler.Html(app, "mutabakat", id + 99, "mutabakat-ekstresi"));
    }

    [Fact]
    public void UcretPusulasi_kalemler_ve_net_dosyaya_yazilir()
    {
        var app = Ortam.Yeni();
        var p = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Ayşe Yılmaz", ["ucret_tipi"] = "sabit", ["gorev"] = "overlokcu" }, null, null, S);
        // 20.000 + 1.500 prim − 2.000 avans = 19.500 net.
        var id = app.Kaydet("personel_hakedis", new Kayit
        {
            ["personel_id"] = p, ["ucret_tipi"] = "sabit", ["ucretli_gun"] = 30,
            ["sabit_hakedis"] = 20000, ["prim"] = 1500, ["avans_kesinti"] = 2000,
        }, null, null, S);
        var no = app.Bul("personel_hakedis", id)!.Metin("no");
        // Unlike Html, this writes the document to a file and returns its path. The file name ends
        // with the document code and the record number.
        var yol = Belgeler.Kaydet(app, "personel_hakedis", id, "ucret-pusulasi");
        var h = File.ReadAllText(yol);

        Assert.EndsWith("ucret-pusulasi-" + no + ".html", yol);
        Assert.Contains("<td>Sabit ücret (30 gün)</td><td class=\"sag\">20.000,00</td>", h);
        Assert.Contains("<td>Prim (hedef üstü dakika)</td><td class=\"sag\">1.500,00</td>", h);
        Assert.Contains("<td>Avans kesintisi</td><td class=\"sag\">−2.000,00</td>", h);
        // No other deduction was saved, so that line is expected to be left out of the slip
        // entirely.
        Assert.DoesNotContain("Diğer kesinti", h);
        Assert.Contains("<tfoot><tr><td>Ödenecek (net)</td><td class=\"sag\">19.500,00</td></tr></tfoot>", h);
        Assert.Contains("<b>Ayşe Yılmaz</b>", h);
    }
}
