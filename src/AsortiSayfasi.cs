/*
 * Builds a page that shows and edits a work order's colour × size quantity matrix. Ciz reads the
 * page's "id" parameter, and without a matching order it shows a picker that reloads the page with
 * the chosen id. With an order, it gathers colours and sizes from the order's lines and the model
 * card, then shows summary cards and a tab strip driven by the "g" parameter. Other tabs, and the
 * order tab for users without write permission, render a read-only table with row and column
 * totals. The editable order tab goes to DuzenMatrisi, which recalculates totals on each edit, can
 * fill cells from a size ratio, and saves every line through app.Kaydet before reloading the page.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;
using static FasonBant.FbArayuz;
namespace FasonBant;

/// <summary>İş emri × renk × beden asorti matrisi; oran sihirbazı + tek tek düzenleme.</summary>
public static class AsortiSayfasi
{
    /// <summary>
    /// Used to format ids and column indexes and to parse them back, so the round trip does not
    /// depend on the user's culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Tab keys paired with their labels, in display order. Each key is also the field read from a
    /// line, except "siparis", which maps to "siparis_adet", and "atolyede", which is computed by
    /// Fb.AtolyedeKalan.
    /// </summary>
    static readonly (string Anahtar, string Ad)[] Alanlar =
    {
        ("siparis", "Sipariş"), ("gelen_kesimli_adet", "Gelen kesimli"), ("kesilen_adet", "Kesilen"),
        ("uretilen_adet", "Üretilen (bant çıkışı)"), ("sevk_adet", "Sevk"), ("tamirde_adet", "Tamirde"),
        ("fire_adet", "Fire"), ("kalan_adet", "Kalan"), ("atolyede", "Atölyede kalan")
    };

    /// <summary>
    /// The sag flag defaults to right alignment for numeric headers; row labels pass false.
    /// </summary>
    internal static TextBlock BaslikYazi(string m, bool sag = true)
    {
        var a = Ui.Yazi(m, false, 12.5, true, false);
        a.HorizontalAlignment = sag ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        a.VerticalAlignment = VerticalAlignment.Center;
        return a;
    }
    /// <summary>
    /// A null v leaves the box empty rather than showing zero.
    /// </summary>
    internal static SayiAlani AdetKutusu(long? v, string ipucu = null)
    {
        var a = Ui.Sayi(null, v, 0, null, false, null, null, 0m);
        a.Kutu.ToolTip = ipucu;
        return a;
    }
    /// <summary>
    /// An empty box counts as 0 and negatives clamp to 0. The decimal-to-long cast truncates, so
    /// 2.7 reads as 2.
    /// </summary>
    internal static long AdetOku(SayiAlani s) => (long)Math.Max(0m, s.Deger ?? 0m);

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Adds the trimmed value unless it is empty or already present under Turkish case folding,
        // so the first spelling seen is the one kept.
        void Ekle(List<string> liste, string deger)
        {
            deger = deger.Trim();
            if (deger.Length == 0 || liste.Any(x => Tr.TrKucuk(x) == Tr.TrKucuk(deger)))
                return;
            liste.Add(deger);
        }

        // A missing or non-numeric id becomes 0, and 0 is treated as "no order".
        var id = Cevir.SayisalMi(Fb.Metin(b.Al("id"))) ? Cevir.Tam(Fb.Metin(b.Al("id"))) : 0;
        Kayit emir = id != 0 ? app.Bul("is_emri", id) : null;
        var yazabilir = app.Kimlik.Izin("is_emri", "yaz");

        if (emir == null)
        {
            // Lists up to 300 open orders by due date, using each id as an invariant string value.
            var secim = Ui.Secim(null, app.Listele("is_emri", new() { ["durum"] = Fb.AcikDurumlar }, "termin_tarihi ASC", 300)
                .Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("no") + " · " + app.GorunumAdi("model_karti", x.Tam("model_karti_id"))
                    + " · " + app.GorunumAdi("cari", x.Tam("cari_id")))), null, "Açık iş emri seçin");
            secim.Width = 460;
            var gec = Ui.Buton("Matrisi aç", "ana", "izgara", () =>
            {
                // Writing "id" and reloading redraws the page with the order loaded.
                if (!Cevir.Bos(secim.SeciliDeger)) b.Parametre("id", secim.SeciliDeger).Yenile();
            });
            return Ui.Dikey(16,
                Ui.Kart(Ui.Yatay(10, secim, gec)),
                Ui.Kart(Ui.Bos("Asorti matrisini açmak için bir iş emri seçin. Renk ve beden listesi modelin kartından gelir; renk toplamı ve beden oranı (ör. S 1 – M 2 – L 2 – XL 1) girerek adetleri otomatik dağıtabilirsiniz.", "izgara",
                    yazabilir ? Ui.Buton("Yeni iş emri", "ana", "ekle", () =>
                    { var y = Gezgin.YeniKayit("is_emri"); if (y != null) b.Parametre("id", y.Value).Yenile(); }) : null)));
        }

        // The model may be missing, so every later use goes through ?. or a null check.
        var model = app.Bul("model_karti", emir.Tam("model_karti_id"));
        var kalemler = app.Kalemler("is_emri", id);
        var kalemByKey = new Dictionary<string, Kayit>(StringComparer.Ordinal);
        // Lines are indexed by their exact colour+size key. If two lines share a key, the later
        // one replaces the earlier.
        foreach (var k in kalemler) kalemByKey[Fb.Anahtar(k["renk"], k["beden"])] = k;

        var renkler = new List<string>();
        var bedenler = new List<string>();
        // Line colours and sizes are added before the model's lists, so their spelling and order
        // come first.
        foreach (var k in kalemler) { Ekle(renkler, k.Metin("renk")); Ekle(bedenler, k.Metin("beden")); }
        foreach (var r in Fb.ListeCoz(model?["renkler"])) Ekle(renkler, r);
        foreach (var e in Fb.ListeCoz(model?["beden_seti"])) Ekle(bedenler, e);

        var sekme = Fb.Metin(b.Al("g"));
        // An unknown or empty tab falls back to the order-quantity tab.
        if (!Alanlar.Any(a => a.Anahtar == sekme)) sekme = "siparis";
        var segment = Ui.Segment(Alanlar.Select(a =>
            ((string, bool, Action))(a.Ad, a.Anahtar == sekme, () => b.Parametre("g", a.Anahtar).Yenile())));

        var durum = app.Goster("is_emri", "durum", emir["durum"]);
        var ist = Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("İş emri", emir.Metin("no"), "pano", "mavi",
                app.GorunumAdi("cari", emir.Tam("cari_id")), () => Gezgin.Ac("is_emri", id)),
            Ui.Istatistik("Model", model?.Metin("model_adi") ?? "—", "etiket", "mor",
                model != null ? "SMV " + Tr.SayiKisa(model["toplam_smv"], 2) + " dk" : null),
            Ui.Istatistik("Sipariş", Tr.SayiBicim(emir["toplam_adet"]), "kutu", "turuncu", "Sevk " + Tr.SayiBicim(emir["sevk_toplam"])),
            Ui.Istatistik("Termin", Tr.TarihBicim(emir["termin_tarihi"]), "takvim", "kirmizi", durum)
        }, 4, 16, 220);

        var s = new SayfaIcerigi(Ui.Dikey(16), null) { AltBaslik = emir.Metin("no") + " · " + (model?.Metin("model_adi") ?? string.Empty) };
        s.Aksiyonlar.Add(Ui.Buton("İş emri föyü", "hayalet", "yazdir", () => Gezgin.Yazdir("is_emri", id, "is-emri-foyu")));
        s.Aksiyonlar.Add(Ui.Buton("Bant adet girişi", "hayalet", "fabrika", () => Gezgin.Sayfa("hizli-adet", new { id })));
        var icerik = s.Icerik;
        icerik.Children.Add(ist);
        icerik.Children.Add(segment);

        // This read-only table is used for any non-order tab, and for the order tab when the user
        // cannot write.
        if (sekme != "siparis" || !yazabilir)
        {
            var alan = sekme == "siparis" ? "siparis_adet" : sekme;
            var ad = Alanlar.First(a => a.Anahtar == sekme).Ad;
            if (renkler.Count == 0 || bedenler.Count == 0)
            {
                icerik.Children.Add(Ui.Kart(Ui.Bos("Bu iş emrinde henüz asorti yok.", "izgara"), ad));
                return s;
            }
            var satirlar = new List<object[]>();
            var bedenTop = new long[bedenler.Count];
            foreach (var renk in renkler)
            {
                var satir = new List<object> { Ui.Kalin(renk) };
                long satirToplam = 0;
                for (var i = 0; i < bedenler.Count; i++)
                {
                    kalemByKey.TryGetValue(Fb.Anahtar(renk, bedenler[i]), out var k);
                    // A pair with no line gives null, which shows as a dash and adds 0 to the
                    // totals.
                    long? v = k != null
                        ? (alan == "atolyede" ? Fb.AtolyedeKalan(k) : k.Tam(alan))
                        : (long?)null;
                    satirToplam += v ?? 0;
                    bedenTop[i] += v ?? 0;
                    if (v == null) { satir.Add(Ui.Yazi("—", true, 13, false, false)); continue; }
                    // Non-zero workshop-remaining values are highlighted: negatives use
                    // DangerBrush and positives use WarnBrush.
                    if (alan == "atolyede" && v != 0)
                    {
                        var vurgu = Ui.Kalin(Tr.SayiBicim(v));
                        vurgu.SetResourceReference(TextBlock.ForegroundProperty, v < 0 ? "DangerBrush" : "WarnBrush");
                        satir.Add(vurgu);
                    }
                    else satir.Add(Tr.SayiBicim(v));
                }
                satir.Add(SagKalin(Tr.SayiBicim(satirToplam)));
                satirlar.Add(satir.ToArray());
            }
            var bas = new List<TabloSutunu> { new("Renk \\ Beden", false, "1.4*", 120) };
            bas.AddRange(bedenler.Select(x => new TabloSutunu(x, true, "*", 70)));
            bas.Add(new TabloSutunu("Toplam", true, "*", 80));
            var son = new List<object> { Ui.Kalin("Toplam") };
            son.AddRange(bedenTop.Select(x => SagKalin(Tr.SayiBicim(x))));
            // The grand total sums the column totals, which equals the sum of the row totals.
            son.Add(SagKalin(Tr.SayiBicim(bedenTop.Sum())));
            icerik.Children.Add(Ui.Kart(Ui.Tablo(bas, satirlar, son, null, "Kayıt bulunamadı.", false, null, true), ad));
            return s;
        }

        icerik.Children.Add(Ui.Kart(DuzenMatrisi(app, b, id, renkler, bedenler, kalemByKey), "Sipariş adetleri"));
        if (kalemler.Count > 0)
        {
            // Adds Fb.Kaynak over all lines for the information notice.
            var kaynakToplam = kalemler.Sum(Fb.Kaynak);
            icerik.Children.Add(Ui.Uyari("Kesilen / gelen kesimli toplam: " + Tr.SayiBicim(kaynakToplam) + " · bant çıkışı: " + Tr.SayiBicim(emir["uretilen_toplam"])
                + " · sevk: " + Tr.SayiBicim(emir["sevk_toplam"]) + " adet. Diğer adetler için yukarıdaki sekmelere bakın.", "bilgi"));
        }
        return s;
    }

    static UIElement DuzenMatrisi(Uygulama app, SayfaBaglami b, long id, List<string> renkler, List<string> bedenler, Dictionary<string, Kayit> kalemByKey)
    {
        var nr = renkler.Count;            // mevcut renk satırları
        var nb = bedenler.Count;           // mevcut beden sütunları
        var izgara = new Grid();
        // Column 0 holds labels, 1..nb the sizes, nb+1 the new-size column, nb+2 the row total and
        // nb+3 the colour-total input. For example, with 4 sizes that gives 8 columns.
        for (var c = 0; c < nb + 4; c++)
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = c == 0 ? new GridLength(140) : c == nb + 3 ? new GridLength(120) : new GridLength(86) });
        // Rows are the header, the ratio row, nr colour rows, the new-colour row and the totals
        // row, which makes nr+4.
        for (var r = 0; r < nr + 4; r++)
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        void Yerlestir(UIElement o, int r, int c)
        {
            if (o is FrameworkElement f) f.Margin = new Thickness(3);
            Grid.SetRow(o, r); Grid.SetColumn(o, c); izgara.Children.Add(o);
        }
        // Başlık satırı
        Yerlestir(BaslikYazi("Renk \\ Beden", false), 0, 0);
        for (var c = 0; c < nb; c++) Yerlestir(BaslikYazi(bedenler[c]), 0, c + 1);
        var yeniBeden = Ui.Metin(null, null, "+ beden");
        Yerlestir(yeniBeden, 0, nb + 1);
        Yerlestir(BaslikYazi("Toplam"), 0, nb + 2);
        Yerlestir(BaslikYazi("Renk toplamı"), 0, nb + 3);
        // Beden oranı satırı (önizleme 2. satır)
        Yerlestir(BaslikYazi("Beden oranı", false), 1, 0);
        // There are nb+1 ratio boxes; the last belongs to the new-size column.
        var oranlar = new SayiAlani[nb + 1];
        for (var c = 0; c <= nb; c++) { oranlar[c] = AdetKutusu(null, "Beden oranı"); Yerlestir(oranlar[c], 1, c + 1); }
        // Renk satırları
        var hucre = new SayiAlani[nr + 1, nb + 1];
        var renkToplam = new SayiAlani[nr + 1];
        var satirTop = new TextBlock[nr + 1];
        var sutunTop = new TextBlock[nb + 1];
        var genelTop = BaslikYazi("0");
        MetinAlani yeniRenk = null;
        for (var r = 0; r <= nr; r++)
        {
            if (r < nr) Yerlestir(BaslikYazi(renkler[r], false), r + 2, 0);
            else { yeniRenk = Ui.Metin(null, null, "+ renk"); Yerlestir(yeniRenk, r + 2, 0); }
            for (var c = 0; c <= nb; c++)
            {
                // Only existing colour/size pairs are prefilled; the new row and column start
                // empty.
                var val = r < nr && c < nb && kalemByKey.TryGetValue(Fb.Anahtar(renkler[r], bedenler[c]), out var k)
                    ? (long?)k.Tam("siparis_adet") : null;
                hucre[r, c] = AdetKutusu(val, "Adet");
                Yerlestir(hucre[r, c], r + 2, c + 1);
            }
            satirTop[r] = BaslikYazi("0"); Yerlestir(satirTop[r], r + 2, nb + 2);
            renkToplam[r] = AdetKutusu(null, "Renk toplamı (dağıt)");
            Yerlestir(renkToplam[r], r + 2, nb + 3);
        }
        Yerlestir(BaslikYazi("Toplam", false), nr + 3, 0);
        for (var c = 0; c <= nb; c++) { sutunTop[c] = BaslikYazi("0"); Yerlestir(sutunTop[c], nr + 3, c + 1); }
        Yerlestir(genelTop, nr + 3, nb + 2);

        // Recomputes every row, column and grand total from scratch through AdetOku, so blank or
        // negative cells count as 0.
        void Toplamla()
        {
            long genel = 0;
            var sut = new long[nb + 1];
            for (var r = 0; r <= nr; r++)
            {
                long s = 0;
                for (var c = 0; c <= nb; c++) { s += AdetOku(hucre[r, c]); sut[c] += AdetOku(hucre[r, c]); }
                satirTop[r].Text = Tr.SayiBicim(s);
                genel += s;
            }
            for (var c = 0; c <= nb; c++) sutunTop[c].Text = Tr.SayiBicim(sut[c]);
            genelTop.Text = Tr.SayiBicim(genel);
        }
        EventHandler hucreDegisti = (_, _) => Toplamla();
        // Every cell, including the new row and column, triggers a recalculation. The call that
        // follows shows the totals for the loaded values.
        foreach (var h in hucre) h.Degisti += hucreDegisti;
        Toplamla();

        // The names for the new row and column are read from their text boxes when called, so a
        // name typed after entering quantities is still picked up.
        string RenkAdiAl(int ri) => ri < nr ? renkler[ri] : Fb.Metin(yeniRenk.Deger);
        string BedenAdiAl(int bi) => bi < nb ? bedenler[bi] : Fb.Metin(yeniBeden.Deger);

        // Builds the ratio list keyed by column index as an invariant string, only for columns
        // that have a size name. It then overwrites the cells whose keys Fb.AsortiDagit returns.
        // Nothing is saved here.
        void Dagit()
        {
            var oranDagilimi = new List<KeyValuePair<string, long>>();
            for (var c = 0; c <= nb; c++)
                if (BedenAdiAl(c).Length > 0) oranDagilimi.Add(new(c.ToString(Inv), AdetOku(oranlar[c])));
            // If every ratio is blank or zero, the user is warned and no cell changes.
            if (oranDagilimi.Sum(x => x.Value) <= 0)
            { app.Bildir("uyari", "Dağıtım için beden oranlarını girin (ör. S 1, M 2, L 2, XL 1)."); return; }
            for (var r = 0; r <= nr; r++)
            {
                // A row is skipped if it has no colour name or a colour total of 0 or less, which
                // keeps its cells as they were.
                if (RenkAdiAl(r).Length == 0) continue;
                var t = AdetOku(renkToplam[r]);
                if (t <= 0) continue;
                foreach (var dag in Fb.AsortiDagit(t, oranDagilimi))
                    hucre[r, int.Parse(dag.Key, Inv)].Deger = dag.Value;
            }
            Toplamla();
            app.Bildir("bilgi", "Dağıtım önizlemesi hazır; kontrol edip \"Asortiyi kaydet\" düğmesine basın.");
        }

        // Builds the complete line list for the order from the grid plus any existing lines the
        // grid did not cover.
        void Kaydet()
        {
            var yeni = new List<Kayit>();
            var gorulen = new HashSet<string>(StringComparer.Ordinal);
            for (var r = 0; r <= nr; r++)
            {
                var renk = RenkAdiAl(r);
                if (renk.Length == 0) continue;
                for (var c = 0; c <= nb; c++)
                {
                    var beden = BedenAdiAl(c);
                    if (beden.Length == 0) continue;
                    var key = Fb.Anahtar(renk, beden);
                    // If a typed new name matches an existing colour or size, the earlier cell
                    // with that key wins and the later duplicate is ignored.
                    if (!gorulen.Add(key)) continue;
                    var adet = AdetOku(hucre[r, c]);
                    kalemByKey.TryGetValue(key, out var mevcut);
                    // The line's flow is its source quantity plus the produced, shipped and scrap
                    // quantities.
                    var akis = mevcut != null ? Fb.Kaynak(mevcut) + mevcut.Tam("uretilen_adet") + mevcut.Tam("sevk_adet") + mevcut.Tam("fire_adet") : 0;
                    // A cell is kept if it has a quantity or its existing line has flow. A zero
                    // cell with no flow is left out of the list.
                    if (adet > 0 || akis != 0)
                        yeni.Add(new Kayit { ["id"] = mevcut?.Id, ["renk"] = mevcut?.Metin("renk") ?? renk, ["beden"] = mevcut?.Metin("beden") ?? beden, ["siparis_adet"] = adet });
                }
            }
            // Grid dışındaki (renk/beden seçimiyle tanımlı olmayan) eski satırlar da korunur.
            foreach (var (key, kalem) in kalemByKey)
                if (!gorulen.Contains(key))
                    yeni.Add(new Kayit { ["id"] = kalem.Id, ["renk"] = kalem.Metin("renk"), ["beden"] = kalem.Metin("beden"), ["siparis_adet"] = kalem.Tam("siparis_adet") });
            // The list is empty only when no cell has a quantity and no existing line has flow or
            // lies outside the grid.
            if (yeni.Count == 0) { app.Bildir("uyari", "En az bir hücreye sipariş adedi girin."); return; }
            // If Dene reports failure, the method returns without notifying anyone or reloading.
            if (!Dene(app, () => app.Kaydet("is_emri", new Kayit(), id, yeni)))
                return;
            // The count and total include lines carried over from outside the grid.
            var toplam = yeni.Sum(s => s.Tam("siparis_adet"));
            app.Bildir("basari", "Asorti kaydedildi: " + yeni.Count + " renk-beden, toplam " + Tr.SayiBicim(toplam) + " adet.");
            // Announces the change to the order, then reloads the page so the matrix reflects the
            // stored lines.
            KayitIslemleri.Duyur("is_emri", id);
            b.Yenile();
        }

        return Ui.Dikey(12,
            Ui.YatayKaydirici(izgara),
            Ui.Yatay(8, Ui.Buton("Oranla dağıt (önizleme)", "ikincil", "hesap", Dagit),
                Ui.Buton("Asortiyi kaydet", "ana", "kaydet", Kaydet)),
            Ui.Ipucu("Dağıtım: her beden için taban(renk toplamı × oran / toplam oran); artan adetler en yüksek oranlı bedenden başlayarak birer eklenir. Kesimi, üretimi ya da sevki olan bir hücre sıfırlansa bile silinmez. Yeni renk / beden için son satıra ve sütuna ad yazın."));
    }
}
