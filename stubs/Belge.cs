// Stand-in for the missing CY framework (documents): a writer that turns a document's calls into one HTML page.
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace CY.Belge;

public enum Hiza { Sol, Orta }

public sealed record Imza(string Baslik, string? Ad = null, string? Alt = null);

/// <summary>The writer's markup: <c>**x**</c> bold, <c>\n</c> a line break; other text prints as typed.</summary>
public static class BelgeBicim
{
    private static readonly Regex Kalin = new(@"\*\*(.+?)\*\*", RegexOptions.Singleline);
    private static readonly Regex Ham = new(@"&(?!#?\w+;)|<|>");

    /// <summary>User text made literal: no markup, no HTML (entities pass the markup step unchanged).</summary>
    public static string Kacis(string s) => Tr.H(s).Replace("*", "&#42;");

    /// <summary>Markup to HTML: a stray &lt; &gt; &amp; is escaped, entities are kept.</summary>
    internal static string Html(string? s) =>
        Kalin.Replace(Ham.Replace(s ?? "", m => m.Value switch { "<" => "&lt;", ">" => "&gt;", _ => "&amp;" }), "<b>$1</b>")
            .Replace("\r\n", "\n").Replace("\n", "<br>");
}

/// <summary>Collects a document's blocks as HTML.</summary>
public sealed class BelgeYazici
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly StringBuilder _h = new();

    internal string Govde => _h.ToString();

    private static string M(string? s) => BelgeBicim.Html(s);

    private static string Alt(Action<BelgeYazici> icerik)
    {
        var b = new BelgeYazici();
        icerik(b);
        return b.Govde;
    }

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) =>
        _h.Append("<div class=\"iki\"><div>").Append(Alt(sol)).Append("</div><div>").Append(Alt(sag)).Append("</div></div>");

    public void TanimTablosu(IEnumerable<(string, string)> satirlar)
    {
        _h.Append("<table class=\"tanim\">");
        foreach (var (ad, deger) in satirlar) _h.Append("<tr><th>").Append(M(ad)).Append("</th><td>").Append(M(deger)).Append("</td></tr>");
        _h.Append("</table>");
    }

    /// <summary>Inline SVG; <paramref name="boyut"/> is its width in mm, else the full width.</summary>
    public void Svg(string svg, double? boyut = null) =>
        _h.Append("<div class=\"svg\" style=\"width:").Append(boyut is { } mm ? mm.ToString(Inv) + "mm" : "100%").Append("\">")
          .Append(svg).Append("</div>");

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool kucuk = false) =>
        _h.Append("<p style=\"text-align:").Append(hiza == Hiza.Orta ? "center" : "left")
          .Append(kucuk ? "\" class=\"kucuk\">" : "\">").Append(M(metin)).Append("</p>");

    public void Kutu(string baslik, Action<BelgeYazici> icerik) =>
        _h.Append("<section class=\"kutu\"><h3>").Append(M(baslik)).Append("</h3>").Append(Alt(icerik)).Append("</section>");

    /// <summary>A table; the columns in <paramref name="sayisalSutunlar"/> are right-aligned, <paramref name="altSatir"/> is the footer.</summary>
    public void Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sayisalSutunlar, IEnumerable<string>? altSatir = null)
    {
        var sag = sayisalSutunlar.ToHashSet();
        void Satir(string etiket, IEnumerable<string> hucreler)
        {
            _h.Append("<tr>");
            int i = 0;
            foreach (var h in hucreler)
                _h.Append('<').Append(etiket).Append(sag.Contains(i++) ? " class=\"sag\">" : ">").Append(M(h)).Append("</").Append(etiket).Append('>');
            _h.Append("</tr>");
        }
        _h.Append("<table class=\"tablo\"><thead>");
        Satir("th", basliklar);
        _h.Append("</thead><tbody>");
        foreach (var s in satirlar) Satir("td", s);
        _h.Append("</tbody>");
        if (altSatir != null)
        {
            _h.Append("<tfoot>");
            Satir("td", altSatir);
            _h.Append("</tfoot>");
        }
        _h.Append("</table>");
    }

    public void Not(string metin) => _h.Append("<div class=\"not\">").Append(M(metin)).Append("</div>");

    public void Imzalar(params Imza[] imzalar)
    {
        _h.Append("<div class=\"imzalar\">");
        foreach (var i in imzalar)
            _h.Append("<div><div class=\"cizgi\"></div><b>").Append(M(BelgeBicim.Kacis(i.Baslik))).Append("</b><br>")
              .Append(M(BelgeBicim.Kacis(i.Ad ?? ""))).Append("<br><span class=\"kucuk\">").Append(M(BelgeBicim.Kacis(i.Alt ?? ""))).Append("</span></div>");
        _h.Append("</div>");
    }

    public void Bosluk(double mm) => _h.Append("<div style=\"height:").Append(mm.ToString(Inv)).Append("mm\"></div>");

    /// <summary>Right-hand totals; the last row stands out.</summary>
    public void Toplamlar(IEnumerable<(string Ad, string Tutar)> satirlar)
    {
        _h.Append("<table class=\"toplam\">");
        foreach (var (ad, tutar) in satirlar) _h.Append("<tr><th>").Append(M(ad)).Append("</th><td>").Append(M(tutar)).Append("</td></tr>");
        _h.Append("</table>");
    }

    public void UzunMetin(string baslik, string metin) =>
        _h.Append("<section class=\"uzun\"><h3>").Append(M(baslik)).Append("</h3><p>").Append(M(metin)).Append("</p></section>");
}

/// <summary>Printing: a registered writer's document for one record as a complete A4 HTML page.</summary>
public static class Belgeler
{
    private const string Stil =
        "@page{size:A4;margin:12mm}*{box-sizing:border-box}body{font:10pt 'Segoe UI',Arial,sans-serif;color:#111;margin:0}"
        + "@media screen{body{max-width:210mm;margin:0 auto;padding:12mm;background:#fff;box-shadow:0 0 6px #999}html{background:#eee}}"
        + "@media print{.yazdir{display:none}.kutu,table.tablo tr,.imzalar,.svg{break-inside:avoid}}"
        + ".yazdir{position:fixed;top:8px;right:8px;padding:6px 14px}"
        + "header{display:flex;justify-content:space-between;align-items:flex-end;border-bottom:2px solid #111;padding-bottom:4px;margin-bottom:10px}"
        + "header .firma{font-size:13pt;font-weight:bold}header .belge{text-align:right;font-size:12pt}"
        + ".iki{display:flex;gap:8mm;margin-bottom:8px}.iki>div{flex:1}"
        + "table{border-collapse:collapse}.tanim th{text-align:left;font-weight:normal;color:#555;padding:2px 10px 2px 0;vertical-align:top}.tanim td{padding:2px 0}"
        + ".tablo{width:100%;margin:4px 0}.tablo th,.tablo td{border:1px solid #999;padding:3px 5px;vertical-align:top}"
        + ".tablo th{background:#eee;text-align:left}.tablo tfoot td{font-weight:bold;background:#f4f4f4}.tablo .sag{text-align:right}"
        + ".kutu{border:1px solid #bbb;padding:4px 8px 6px;margin:8px 0}.kutu h3,.uzun h3{font-size:10.5pt;margin:2px 0 4px}"
        + ".not{border-left:3px solid #888;background:#f6f6f6;padding:5px 8px;margin:8px 0}"
        + ".toplam{margin:6px 0 6px auto}.toplam th{text-align:left;font-weight:normal;padding:2px 16px 2px 0}.toplam td{text-align:right}"
        + ".toplam tr:last-child{font-weight:bold;border-top:1px solid #111}.kucuk{font-size:8pt;color:#555}p{margin:4px 0}"
        + ".svg svg{display:block;width:100%;height:auto}"
        + ".imzalar{display:flex;gap:12mm;margin-top:14mm}.imzalar>div{flex:1;text-align:center}.cizgi{border-bottom:1px solid #111;height:14mm;margin-bottom:3px}";

    /// <summary>The document <paramref name="kod"/> of record <paramref name="tablo"/> #<paramref name="id"/> as one HTML page.</summary>
    public static string Html(Uygulama app, string tablo, long id, string kod) => Sayfa(app, tablo, id, kod).Html;

    private static (string Html, string No) Sayfa(Uygulama app, string tablo, long id, string kod)
    {
        var t = app.Tablo(tablo);
        string baslik = t.Belgeler.TryGetValue(kod, out var b) ? b : kod;
        if (!app.Davranis.BelgeYazicilari.TryGetValue(kod, out var yaz)) throw new Hata("Tanımsız belge: " + kod);
        var k = app.Bul(tablo, id) ?? throw new Hata(t.Tekil + " bulunamadı.");
        if (app.Davranis.BelgeKosullari.TryGetValue(kod, out var kosul) && !kosul(k, app))
            throw new Hata(baslik + " bu kayıt için basılamaz.");
        var w = new BelgeYazici();
        yaz(w, k, app);
        string no = BelgeBicim.Kacis(k.Metin(t.NoAlan)), ad = BelgeBicim.Kacis(baslik);
        return ("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>" + ad + " " + no + "</title><style>" + Stil
            + "</style></head><body><button class=\"yazdir\" onclick=\"print()\">Yazdır</button><header><div class=\"firma\">"
            + BelgeBicim.Kacis(app.Ayar("firma_adi", "")) + "</div><div class=\"belge\"><b>" + ad + "</b><br>" + no + "</div></header>"
            + w.Govde + "</body></html>", k.MetinVeyaNull(t.NoAlan) ?? id.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Writes <see cref="Html"/> to a file under the temp folder and returns its path.</summary>
    public static string Kaydet(Uygulama app, string tablo, long id, string kod)
    {
        var (html, no) = Sayfa(app, tablo, id, kod);
        var klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FasonBant-belgeler")).FullName;
        string ad = string.Concat((kod + "-" + no).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var yol = Path.Combine(klasor, ad + ".html");
        File.WriteAllText(yol, html);
        return yol;
    }
}
