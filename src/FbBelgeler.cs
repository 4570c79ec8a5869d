/*
 * Renders four printable documents through a BelgeYazici: a work-order sheet, bundle labels for a
 * cutting sheet, a subcontract reconciliation statement and a staff pay slip. Each public method
 * takes the record being printed plus the application handle. It loads related records with
 * app.Bul and app.Kalemler (the pay slip also runs raw SQL), formats values with the Tr helpers
 * and appends blocks to the writer in print order. The methods share no state beyond the invariant
 * culture and the helpers K and Rakam. Totals shown as headline figures mostly come from stored
 * fields on the record rather than being recomputed here.
 */
using System.Globalization;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace FasonBant;

/// <summary>Saha belgeleri — iş emri föyü, demet etiketleri, fason mutabakat ekstresi, personel ücret pusulası.</summary>
public static class FbBelgeler
{
    /// <summary>
    /// Numbers written into SVG attributes and plain counts go through this culture, so the decimal
    /// separator is always a dot whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Null becomes an empty string before BelgeBicim.Kacis, so callers can pass null-conditional
    /// results such as cari?.Metin("unvan") directly; label SVG text uses Tr.H instead of this.
    /// </summary>
    private static string K(string s) => BelgeBicim.Kacis(s ?? string.Empty);
    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros: 170 gives "170", 99.50 gives "99.5",
    /// 1.2345 gives "1.23"; used for SVG coordinates and sizes.
    /// </summary>
    private static string Rakam(decimal x) => x.ToString("0.##", Inv);

    // ============================================================ iş emri föyü

    public static void IsEmriFoyu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // model is null when model_karti_id matches nothing; the code below then uses
        // null-conditionals, and operasyonlar falls back to an empty list so the operation table
        // prints with no rows.
        var model = app.Bul("model_karti", kayit.Tam("model_karti_id"));
        var kalemler = app.Kalemler("is_emri", kayit.Id);
        var operasyonlar = model != null ? app.Kalemler("model_karti", model.Id) : new List<Kayit>();

        // Colours and sizes keep the order in which they first appear in the lines, and that order
        // fixes the rows and columns of the asorti table.
        var renkler = new List<string>();
        var bedenler = new List<string>();
        var matris = new Dictionary<(string Renk, string Beden), long>();
        foreach (var k in kalemler)
        {
            if (!renkler.Contains(k.Metin("renk"))) renkler.Add(k.Metin("renk"));
            if (!bedenler.Contains(k.Metin("beden"))) bedenler.Add(k.Metin("beden"));
            // If two lines share the same colour and size, the later assignment wins, so only the
            // last line's siparis_adet appears in the matrix.
            matris[(k.Metin("renk"), k.Metin("beden"))] = k.Tam("siparis_adet");
        }

        // Builds "model_no · model_adi" and appends " (code)" only when musteri_model_kodu is set;
        // with no model the result is just " · ".
        string modelMetin = (model?.Metin("model_no") ?? string.Empty) + " · " + (model?.Metin("model_adi") ?? string.Empty)
            + (model != null && !model["musteri_model_kodu"].Bos()
                ? " (" + model.Metin("musteri_model_kodu") + ")"
                : string.Empty);

        // The left column holds the order details; the right column holds a scannable barcode of
        // the order number.
        b.IkiSutun(
            sol => sol.TanimTablosu(new[]
            {
                ("İş emri", "**" + K(kayit.Metin("no")) + "**"),
                ("Ana firma", K(app.GorunumAdi("cari", kayit.Tam("cari_id")))),
                ("Model", K(modelMetin)),
                ("Müşteri sipariş no", K(kayit.Metin("musteri_siparis_no"))),
                ("Bant", !kayit["bant_id"].Bos() ? K(app.GorunumAdi("bant", kayit.Tam("bant_id"))) : "—"),
                ("Termin", "**" + Tr.TarihBicim(kayit["termin_tarihi"]) + "**"
                    + (kayit.Metin("oncelik") == "acil" ? " · ACİL" : string.Empty)),
                ("İş kapsamı", K(app.Goster("is_emri", "is_kapsami", kayit["is_kapsami"])))
            }),
            sag =>
            {
                // The barcode encodes kayit's "no", the same text shown bold in the left table.
                sag.Svg(Fb.BarkodSvg(kayit.Metin("no"), 54, 1.6m), 74);
                sag.Paragraf("Bant adet girişi ekranında okutun.", Hiza.Orta, true);
            });

        // The heading shows the stored toplam_adet, while the table footer shows the sum of the
        // matrix. The two can differ.
        b.Kutu($"Asorti (renk × beden) · toplam {Tr.SayiBicim(kayit["toplam_adet"], 0)} adet", k =>
        {
            // Header is "Renk", then each size in first-seen order, then "Toplam"; with three
            // sizes the column index range 1..4 passed below covers every size column plus the
            // total.
            var basliklar = new List<string> { "Renk" };
            basliklar.AddRange(bedenler);
            basliklar.Add("Toplam");

            var kolonToplam = new long[bedenler.Count];
            var satirlar = new List<IReadOnlyList<string>>();
            foreach (var renk in renkler)
            {
                var satir = new List<string> { K(renk) };
                long satirToplam = 0;
                for (int i = 0; i < bedenler.Count; i++)
                {
                    // Missing colour and size pairs count as 0 and print as "—". Row totals and
                    // column totals build up in the same pass, so the footer's grand total equals
                    // the sum of every cell.
                    long adet = matris.TryGetValue((renk, bedenler[i]), out var v) ? v : 0;
                    satirToplam += adet;
                    kolonToplam[i] += adet;
                    satir.Add(adet != 0 ? Tr.SayiBicim(adet, 0) : "—");
                }
                satir.Add("**" + Tr.SayiBicim(satirToplam, 0) + "**");
                satirlar.Add(satir);
            }
            var altSatir = new List<string> { "Toplam" };
            altSatir.AddRange(kolonToplam.Select(x => Tr.SayiBicim(x, 0)));
            altSatir.Add(Tr.SayiBicim(kolonToplam.Sum(), 0));

            k.Tablo(basliklar, satirlar, Enumerable.Range(1, bedenler.Count + 1), altSatir);
        });

        // The heading's SMV total is the model's stored toplam_smv, not a sum of the rows below;
        // without a model it shows 0.
        b.Kutu($"Operasyon listesi · toplam SMV {Tr.SayiKisa(model?["toplam_smv"] ?? 0, 2)} dk", k =>
        {
            k.Tablo(
                new[] { "#", "Operasyon", "Makine", "SMV (dk)", "Saatlik hedef (kişi)", "Not" },
                operasyonlar.Select(o =>
                {
                    decimal smv = o.Ondalik("smv_dk");
                    // Works out floor(0.70 × 60 / smv), that is floor(42 / smv): smv 0.5 gives 84
                    // pieces an hour, and smv 0.8 gives 52.5, floored to 52. Zero or negative smv
                    // yields 0 and avoids dividing by zero.
                    long saatlik = smv > 0 ? (long)Math.Floor(70m / 100m * 60m / smv) : 0;
                    return new[]
                    {
                        o.Metin("sira"),
                        K(o.Metin("operasyon_adi")),
                        K(app.Goster("model_operasyon", "makine_tipi", o["makine_tipi"])),
                        Tr.SayiKisa(smv, 2),
                        saatlik.ToString(Inv),
                        o.Tam("son_operasyon") == 1 ? "Bant çıkışı" : string.Empty
                    };
                }),
                new[] { 3, 4 });
            // The footnote states the 70 percent efficiency that is hard-coded into the formula
            // above, so the two must change together.
            k.Paragraf("Saatlik hedef: %70 verimle bir kişinin operasyonda saatte yapması beklenen adet.",
                Hiza.Sol, true);
        });

        // The special-instructions note appears only when the raw field has text after Fb.Metin.
        if (Fb.Metin(kayit["ozel_talimat"]).Length > 0)
            b.Not("**Özel talimat:**\n" + K(kayit.Metin("ozel_talimat")));

        // Two signature slots with captions only; no names are filled in.
        b.Imzalar(new Imza("Hazırlayan (üretim)"), new Imza("Bant şefi"));
    }

    // ============================================================ demet etiketleri

    /// <summary>
    /// Bir kesim föyünden üretilen tüm demet etiketleri — renk × beden × demet başına bir
    /// etiket, barkod operasyon ekranında okutulur. Kaynak föy sayfaya basılır.
    /// </summary>
    public static void DemetEtiketleri(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // When the work order or its model is missing, every label still prints, with an empty
        // order number or model name.
        var isEmri = app.Bul("is_emri", kayit.Tam("is_emri_id"));
        var model = isEmri != null ? app.Bul("model_karti", isEmri.Tam("model_karti_id")) : null;
        // A stored size of 0 falls back to 20, and a negative size is clamped to 1, so each bundle
        // takes at least one piece: -5 becomes 1.
        long demetBuyuklugu = kayit.Tam("demet_buyuklugu"); if (demetBuyuklugu == 0) demetBuyuklugu = 20; demetBuyuklugu = Math.Max(1L, demetBuyuklugu);
        // Joins fabric, fabric colour and "lot X", trimming so absent parts leave no extra spaces:
        // with only a lot number the text is just "lot X".
        string kumas = ((kayit.Metin("kumas") + " " + kayit.Metin("kumas_renk")).Trim() + " "
            + (!kayit["top_lot_no"].Bos() ? "lot " + kayit.Metin("top_lot_no") : string.Empty)).Trim();
        b.TanimTablosu(new[]
        {
            ("Kesim föyü", K(kayit.Metin("no")) + " · " + Tr.TarihBicim(kayit["tarih"])),
            ("İş emri / model", K((isEmri?.Metin("no") ?? string.Empty) + " · " + (model?.Metin("model_adi") ?? string.Empty))),
            ("Kumaş", K(kumas)),
            ("Toplam", Tr.SayiBicim(kayit["toplam_kesilen"], 0) + " adet · " + kayit.Tam("kat_sayisi") + " kat · demet "
                + demetBuyuklugu + " adet")
        });
        var etiketler = new List<(string Bilgi, string Model, string Icerik, string Barkod)>();
        // For each line, bundles ilk_demet_no..son_demet_no each take min(bundle size, pieces
        // left): 45 pieces at size 20 over bundles 1..3 give 20, 20, 5. Bundles beyond the cut
        // quantity get 0, and ilk_demet_no 0 yields no bundles for that line.
        foreach (var kalem in app.Kalemler("kesim_foyu", kayit.Id))
        {
            long adet = kalem.Tam("kesilen_adet");
            for (long d = kalem.Tam("ilk_demet_no"); d != 0 && d <= kalem.Tam("son_demet_no"); d++)
            {
                long demetAdet = Math.Min(demetBuyuklugu, adet);
                adet -= demetAdet;
                // The visible label text is "order · Dn", while the barcode value is "order.n".
                etiketler.Add((
                    (isEmri?.Metin("no") ?? string.Empty) + " · D" + d,
                    model?.Metin("model_adi") ?? string.Empty,
                    "Renk: " + kalem.Metin("renk") + " · Beden: " + kalem.Metin("beden") + " · Adet: " + demetAdet,
                    (isEmri?.Metin("no") ?? string.Empty) + "." + d));
                // Caps the output at 600 labels. This break only leaves the bundle loop, so the
                // matching check after it is needed to stop the outer loop over lines as well.
                if (etiketler.Count >= 600) break;   // muhafazakâr sınır
            }
            if (etiketler.Count >= 600) break;
        }
        // An empty result means no line has bundle numbers. In that case only the header and a
        // hint are printed.
        if (etiketler.Count == 0)
        {
            // Only the header table and this hint are printed; no SVG rows follow.
            b.Paragraf("Bu kesim föyünde demet yok (kat sayısı ve beden oranlarını kontrol edin).");
            return;
        }

        // Her satırda 3 etiket yan yana.
        b.Bosluk(6);
        // Three labels 164 wide with 6 gaps sit at x = 0, 170 and 340, and the last one ends
        // exactly at 504, the SVG width.
        decimal etiketGenislik = 164m;
        // Chunk(3) can leave a final group of one or two labels; the row keeps its full 504 width
        // and the rest stays blank.
        foreach (var grup in etiketler.Chunk(3))
        {
            var sb = new StringBuilder();
            // Each row is 110 high; the dashed label border is 104 high, which leaves a 6-unit gap
            // under every row.
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 504 ")
              .Append(110).Append("\" width=\"504\" height=\"").Append(110).Append("\">");
            for (int i = 0; i < grup.Length; i++)
            {
                var e = grup[i];
                decimal x = i * (etiketGenislik + 6m);
                // The barcode is only ever scaled down: olcek = min(1, 152 / width), so a barcode
                // 190 wide is drawn at 0.8. It is shifted up by its scaled height so that its
                // bottom edge sits at y = 100.
                var (barkodSvg, barkodGenislik, barkodYukseklik) = Fb.BarkodParcalari(e.Barkod, 40, 1.1m);
                decimal olcek = Math.Min(1m, (etiketGenislik - 12m) / barkodGenislik);
                // Label text is cut to 38 and 44 characters by Tr.Kisalt and escaped with Tr.H,
                // because it goes straight into the raw SVG markup rather than through K.
                sb.Append("<g transform=\"translate(").Append(Rakam(x)).Append(",0)\">")
                  .Append("<rect x=\"0.5\" y=\"0.5\" width=\"").Append(Rakam(etiketGenislik - 1m)).Append("\" height=\"")
                  .Append(110 - 6).Append("\" fill=\"#fff\" stroke=\"#555\" stroke-width=\"0.8\" stroke-dasharray=\"3,2\"/>")
                  .Append("<text x=\"7\" y=\"15\" font-family=\"Segoe UI, Arial\" font-size=\"10.5\" font-weight=\"bold\" fill=\"#000\">")
                  .Append(Tr.H(e.Bilgi)).Append("</text>")
                  .Append("<text x=\"7\" y=\"27\" font-family=\"Segoe UI, Arial\" font-size=\"8\" fill=\"#000\">")
                  .Append(Tr.H(Tr.Kisalt(e.Model, 38))).Append("</text>")
                  .Append("<text x=\"7\" y=\"38\" font-family=\"Segoe UI, Arial\" font-size=\"8\" fill=\"#000\">")
                  .Append(Tr.H(Tr.Kisalt(e.Icerik, 44))).Append("</text>")
                  .Append("<g transform=\"translate(6,").Append(Rakam(100 - barkodYukseklik * olcek))
                  .Append(") scale(").Append(olcek.ToString("0.####", Inv)).Append(")\">")
                  .Append(barkodSvg).Append("</g>")
                  .Append("</g>");
            }
            sb.Append("</svg>");
            // Each row of three labels is a separate SVG block followed by a small gap.
            b.Svg(sb.ToString());
            b.Bosluk(4);
        }
    }

    // ============================================================ fason mutabakat ekstresi

    public static void MutabakatEkstresi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // cari can be null; the header then shows empty identity fields, and the signature falls
        // back to "Cari".
        var cari = app.Bul("cari", kayit.Tam("cari_id"));
        var satirlar = app.Kalemler("mutabakat", kayit.Id);
        // Trims spaces and slashes from both ends so missing parts leave no stray " / ": with only
        // il set the result is just the province, and with no il it ends at the district.
        string adres = ((cari?.Metin("adres") ?? string.Empty) + " " + (cari?.Metin("ilce") ?? string.Empty)
            + " / " + (cari?.Metin("il") ?? string.Empty)).Trim(' ', '/');

        b.IkiSutun(
            sol => sol.TanimTablosu(new[]
            {
                ("Mutabakat no", "**" + K(kayit.Metin("no")) + "**"),
                ("Dönem", Tr.TarihBicim(kayit["donem_bas"]) + " – " + Tr.TarihBicim(kayit["donem_bit"])),
                ("Türü", K(app.Goster("mutabakat", "yon", kayit["yon"]))),
                ("Vade", Tr.TarihBicim(kayit["vade_tarihi"]))
            }),
            sag => sag.TanimTablosu(new[]
            {
                ("Cari", "**" + K(cari?.Metin("unvan")) + "**"),
                ("VKN / TCKN", K((cari?.Metin("vkn_tckn") ?? string.Empty)
                    + (cari != null && !cari["vergi_dairesi"].Bos() ? " · " + cari.Metin("vergi_dairesi") : string.Empty))),
                ("Adres", K(adres)),
                ("Durum", K(app.Goster("mutabakat", "durum", kayit["durum"]))
                    + (!kayit["fatura_no"].Bos() ? " · Fatura " + K(kayit.Metin("fatura_no")) : string.Empty))
            }));

        // Running totals feed the table footer. The footer's net cell shows the stored matrah, not
        // a sum of the lines' net_tutar values.
        long toplamSevk = 0, toplamFire = 0;
        decimal toplamEk = 0, toplamKesinti = 0, toplamTutar = 0;
        int sira = 0;
        var satirDizi = new List<IReadOnlyList<string>>();
        foreach (var s in satirlar)
        {
            sira++;
            toplamSevk += s.Tam("sevk_adet");
            toplamTutar += s.Ondalik("tutar");
            toplamFire += s.Tam("fire_adet");
            toplamKesinti += s.Ondalik("kesinti_tutari");
            toplamEk += s.Ondalik("ek_ucret");
            satirDizi.Add(new[]
            {
                sira.ToString(Inv),
                K(s.Metin("aciklama")) + (!s["is_emri_id"].Bos() ? "\n" + K(app.GorunumAdi("is_emri", s.Tam("is_emri_id"))) : string.Empty),
                Tr.SayiBicim(s["sevk_adet"], 0),
                Tr.ParaBicim(s["birim_fiyat"]),
                Tr.ParaBicim(s["tutar"]),
                s.Tam("fire_adet") != 0 ? Tr.SayiBicim(s["fire_adet"], 0) + " × " + Tr.ParaBicim(s["fire_birim_bedeli"]) : "—",
                s.Ondalik("kesinti_tutari") != 0 ? "−" + Tr.ParaBicim(s["kesinti_tutari"]) : "—",
                s.Ondalik("ek_ucret") != 0 ? Tr.ParaBicim(s["ek_ucret"]) : "—",
                "**" + Tr.ParaBicim(s["net_tutar"]) + "**"
            });
        }

        // The index list names the numeric columns 2 to 8, in the same way the other tables in
        // this file pass their count columns.
        b.Tablo(
            new[] { "#", "Açıklama", "Sevk adet", "Birim fiyat", "Tutar", "Atölye firesi", "Kesinti", "Ek ücret", "Net" },
            satirDizi,
            new[] { 2, 3, 4, 5, 6, 7, 8 },
            new[] { "", "Toplam", Tr.SayiBicim(toplamSevk, 0), "", Tr.ParaBicim(toplamTutar), Tr.SayiBicim(toplamFire, 0),
                toplamKesinti != 0 ? "−" + Tr.ParaBicim(toplamKesinti) : "—", Tr.ParaBicim(toplamEk), Tr.ParaBicim(kayit["matrah"]) });

        // Every figure in the totals block is read from stored fields. The withholding row appears
        // only when tevkif_edilen_kdv is positive, and the paid and remaining rows only when
        // tahsil_edilen is positive.
        var toplamParcasi = new List<(string Ad, string Tutar)>
        {
            ("Matrah", Tr.ParaBicim(kayit["matrah"])),
            ("KDV (%" + Tr.SayiKisa(kayit["kdv_orani"], 2) + ")", Tr.ParaBicim(kayit["kdv_tutari"]))
        };
        if (kayit.Ondalik("tevkif_edilen_kdv") > 0)
            toplamParcasi.Add(("Tevkif edilen KDV (%" + Tr.SayiKisa(kayit["tevkifat_yuzde"], 0) + ")",
                               "−" + Tr.ParaBicim(kayit["tevkif_edilen_kdv"])));
        if (kayit.Ondalik("tahsil_edilen") > 0)
        {
            toplamParcasi.Add(("Ödenecek tutar", Tr.ParaBicim(kayit["odenecek_tutar"])));
            toplamParcasi.Add(("Tahsil / ödenen", Tr.ParaBicim(kayit["tahsil_edilen"])));
            toplamParcasi.Add(("Kalan", Tr.ParaBicim(kayit["kalan"])));
        }
        else
            toplamParcasi.Add(("Ödenecek tutar", Tr.ParaBicim(kayit["odenecek_tutar"])));
        b.Toplamlar(toplamParcasi);

        // Writes the payable amount in words from the same odenecek_tutar shown in the totals
        // block.
        b.Not("Yalnız: " + Tr.Yaziyla(kayit.Ondalik("odenecek_tutar")));

        // İş emri bazında atölyede kalan / açık farklar — bilgi amaçlı.
        var farklar = new List<IReadOnlyList<string>>();
        // Each distinct non-zero work order referenced by the statement lines is visited once,
        // even if several lines point to it.
        foreach (var isEmriId in satirlar.Select(k => k.Tam("is_emri_id")).Where(x => x != 0).Distinct())
        {
            var isEmri = app.Bul("is_emri", isEmriId);
            foreach (var k in app.Kalemler("is_emri", isEmriId))
            {
                long fark = Fb.AtolyedeKalan(k);
                // Skips lines with no difference and lines whose source quantity is zero or
                // negative.
                if (fark == 0 || Fb.Kaynak(k) <= 0) continue;
                farklar.Add(new[] { K(isEmri?.Metin("no")), K(k.Metin("renk") + " / " + k.Metin("beden")),
                    Tr.SayiBicim(Fb.Kaynak(k), 0), Tr.SayiBicim(k["sevk_adet"], 0), Tr.SayiBicim(k["fire_adet"], 0),
                    "**" + Tr.SayiBicim(fark, 0) + "**" });
            }
        }
        // The difference box appears only when there are rows, and it shows at most the first 40.
        if (farklar.Count > 0)
            b.Kutu("Atölyede kalan / açık farklar (bilgi)", k => k.Tablo(
                new[] { "İş emri", "Renk / beden", "Gelen / kesilen", "Sevk", "Fire", "Fark" },
                farklar.Take(40), new[] { 2, 3, 4, 5 }));

        if (Fb.Metin(kayit["itiraz_notu"]).Length > 0)
            b.UzunMetin("İtiraz notu", K(kayit.Metin("itiraz_notu")));

        b.Paragraf("Fire kesintisi yalnızca atölye sorumlu ve müşteri onaylı fire kayıtlarından hesaplanmıştır; ana firma kumaş / kesim kaynaklı fireler kesilmez. Tevkifat, alıcı tarafından beyan edilecek KDV payıdır.",
            Hiza.Sol, true);

        // With no firma_adi setting, the preparer slot reads "Atölye"; the counterparty slot adds
        // the onaylayan name when one is stored.
        string firma = app.Ayar("firma_adi", string.Empty);
        b.Imzalar(new Imza("Hazırlayan", string.IsNullOrEmpty(firma) ? "Atölye" : firma),
                  new Imza("Mutabıkız · Onaylayan", cari?.Metin("unvan") ?? "Cari", !kayit["onaylayan"].Bos() ? kayit.Metin("onaylayan") + " · İmza / kaşe" : "İmza / kaşe"));
    }

    // ============================================================ personel ücret pusulası

    public static void UcretPusulasi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var p = app.Bul("personel", kayit.Tam("personel_id"));
        // The period bounds from DonemAralik limit both SQL queries below. The display name comes
        // from the period options, or is the raw donem key when that key is not listed.
        var (donemBas, donemBit) = Fb.DonemAralik(kayit.Metin("donem"));
        string donemAd = Fb.DonemSecenekleri().TryGetValue(kayit.Metin("donem"), out var ad) ? ad : kayit.Metin("donem");

        b.IkiSutun(
            sol => sol.TanimTablosu(new[]
            {
                ("Personel", "**" + K(p?.Metin("ad_soyad")) + "**"),
                ("Sicil / TCKN", K((p?.Metin("no") ?? string.Empty) + " · " + (p?.Metin("tckn") ?? string.Empty))),
                ("Görev / bant", K(app.Goster("personel", "gorev", p?["gorev"]) + (p != null && !p["bant_id"].Bos()
                    ? " · " + app.GorunumAdi("bant", p.Tam("bant_id")) : string.Empty))),
                ("İşe giriş", Tr.TarihBicim(p?["ise_giris_tarihi"]))
            }),
            sag => sag.TanimTablosu(new[]
            {
                ("Dönem", "**" + donemAd + "**"),
                ("Hakediş no", K(kayit.Metin("no"))),
                ("Ücret tipi", K(app.Goster("personel_hakedis", "ucret_tipi", kayit["ucret_tipi"]))),
                ("Çalışılan / ücretli gün", Tr.SayiKisa(kayit["calisilan_gun"], 1) + " / " + Tr.SayiKisa(kayit["ucretli_gun"], 1))
            }));

        var satirlar = new List<IReadOnlyList<string>>();
        // Zero amounts are skipped so the slip lists only items that apply; eksi puts a minus sign
        // before deductions.
        void Satir(string ad, decimal tutar, bool eksi = false)
        {
            if (tutar == 0) return;
            satirlar.Add(new[] { ad, (eksi ? "−" : string.Empty) + Tr.ParaBicim(tutar) });
        }
        Satir("Sabit ücret (" + Tr.SayiKisa(kayit["ucretli_gun"], 1) + " gün)", kayit.Ondalik("sabit_hakedis"));
        Satir("Parça başı kazanç (" + Tr.SayiBicim(kayit["kazanilan_dk"], 0) + " dk)", kayit.Ondalik("parca_basi_kazanc"));
        Satir("Prim (hedef üstü dakika)", kayit.Ondalik("prim"));
        Satir("Fazla mesai ücreti (" + Tr.SayiKisa(kayit["fazla_mesai_saat"], 2) + " saat × %150)", kayit.Ondalik("mesai_ucreti"));
        Satir("Asgari ücret tamamlaması", kayit.Ondalik("asgari_tamamlama"));
        Satir("Avans kesintisi", kayit.Ondalik("avans_kesinti"), true);
        Satir("Diğer kesinti", kayit.Ondalik("diger_kesinti"), true);
        // The footer shows the stored odenecek value, not a sum of the listed rows.
        b.Tablo(new[] { "Kalem", "Tutar" }, satirlar, new[] { 1 },
            new[] { "Ödenecek (net)", Tr.ParaBicim(kayit["odenecek"]) });

        // üretim kalem özeti — operasyon bazında
        var detay = app.Db.Satirlar(
            "SELECT mo.`operasyon_adi`, SUM(uk.`adet`) AS `adet`, SUM(uk.`kazanilan_dk`) AS `dk`, SUM(uk.`tutar`) AS `tutar`"
            + " FROM `uretim_kalem` uk JOIN `uretim_fisi` uf ON uf.`id` = uk.`uretim_fisi_id`"
            + " LEFT JOIN `model_operasyon` mo ON mo.`id` = uk.`model_operasyon_id`"
            + " WHERE uk.`personel_id` = ? AND uf.`tarih` >= ? AND uf.`tarih` <= ?"
            + " GROUP BY mo.`operasyon_adi` ORDER BY SUM(uk.`adet`) DESC",
            kayit.Tam("personel_id"), donemBas, donemBit);
        // Groups the period's production lines by operation name, with both date bounds inclusive.
        // Same-named operations from different models merge into one row; lines with no operation
        // print as "—". Rows are sorted by quantity and only the first 25 are shown.
        if (detay.Count > 0)
            b.Kutu("Üretim detayı (operasyon bazında)", k => k.Tablo(
                new[] { "Operasyon", "Adet", "Kazanılan dk", "Parça başı tutar" },
                detay.Take(25).Select(d => new[]
                {
                    K(d.MetinVeyaNull("operasyon_adi") ?? "—"),
                    Tr.SayiBicim(d["adet"], 0),
                    Tr.SayiBicim(d["dk"], 0),
                    Tr.ParaBicim(d["tutar"])
                }),
                new[] { 1, 2, 3 }));

        // puantaj özeti — dönem boyu
        var puantaj = app.Db.Satirlar(
            "SELECT `durum`, COUNT(*) AS `gun` FROM `puantaj` WHERE `personel_id` = ? AND `tarih` >= ? AND `tarih` <= ? GROUP BY `durum`",
            kayit.Tam("personel_id"), donemBas, donemBit);
        // Lists days per attendance status over the same inclusive period, as "status N gün"
        // joined by " · ".
        if (puantaj.Count > 0)
            b.Paragraf("Puantaj: " + string.Join(" · ", puantaj.Select(r =>
                app.Goster("puantaj", "durum", r["durum"]) + " " + r.Tam("gun") + " gün")),
                Hiza.Sol, true);

        if (Fb.Metin(kayit["uyarilar"]).Length > 0)
            b.Not("**Hesap notları:**\n" + K(kayit.Metin("uyarilar")));

        // Paid and remaining amounts are read from stored fields on the record, not worked out
        // here.
        b.Paragraf("Bu pusula net ücret ön hesabıdır; SGK primi ve vergi kesintileri resmî bordroda gösterilir. Ödenen: "
            + Tr.ParaBicim(kayit["odenen"]) + " · Kalan: " + Tr.ParaBicim(kayit["kalan"]) + ".",
            Hiza.Sol, true);

        // The employee signature slot shows the person's name; the third argument is passed as
        // null.
        b.Imzalar(new Imza("İşveren / yetkili"), new Imza("Personel — yukarıdaki ücreti aldım", p?.Metin("ad_soyad"), null));
    }
}
