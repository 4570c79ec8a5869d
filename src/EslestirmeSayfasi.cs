/*
 * Builds a reconciliation page for one account and a date range, plus a spreadsheet export of
 * delivery note lines awaiting e-dispatch. Ciz reads the account and period from the page
 * parameters. With no usable account it returns a per-account table of open items, and clicking a
 * row reopens the page for that account. With an account it lists work orders, period delivery
 * notes and unreconciled candidate notes, works out the net base, VAT and withholding, and offers
 * a button that creates a reconciliation draft. Every navigation goes through Git, which rewrites
 * the parameters and rebuilds the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;

namespace FasonBant
{
    /// <summary>
    /// Eşleştirme ve mutabakat sayfası:
    ///  · Cari ve dönem seçilir, dönem irsaliyeleri ve cariye ait iş emirleri listelenir;
    ///  · İş emri bazında renk-beden hareketleri ve atölyede kalan adet kontrol edilir;
    ///  · Mutabakata girmemiş irsaliyelerin matrahı, onaylı fire kesintisi, KDV ve tevkifat hesaplanır;
    ///  · Seçilen irsaliyelerden mutabakat taslağı oluşturulur.
    /// </summary>
    public static class EslestirmeSayfasi
    {
        /// <summary>
        /// Used for ids and counts written into parameters and badges, so the strings do not change
        /// with the user's culture.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Portal / entegratör aktarımı için, e-İrsaliyesi hazırlanacak giden irsaliye kalemleri (renk-beden-miktar-koli).</summary>
        public static void EIrsaliyeDokumu(Uygulama app, long irsaliyeId = 0)
        {
            // With the default id 0, every outgoing note whose e-dispatch status is "hazirlanacak"
            // is exported. Any other id exports just that note, whatever its direction or status.
            var kosul = irsaliyeId == 0
                ? new Kosul { ["yon"] = "giden", ["e_irsaliye_durum"] = "hazirlanacak" }
                : new Kosul { ["id"] = irsaliyeId };
            // There are 19 headers, and each row built below must keep the same count and order.
            var baslik = new[] { "İrsaliye no", "Düzenleme tarihi", "İrsaliye türü", "Alıcı ünvan", "VKN/TCKN", "Vergi dairesi", "Adres", "İlçe", "İl", "Sıra", "Mal / hizmet", "Renk", "Beden", "Miktar", "Birim", "Koli no", "Araç plakası", "Şoför", "Müşteri sipariş no" };
            var satirlar = new List<IReadOnlyList<object>>();
            // Takes at most 1000 notes, oldest first, with id breaking ties so lines from the same
            // day come out in a stable order.
            foreach (var irs in app.Listele("irsaliye", kosul, "tarih ASC, id ASC", 1000))
            {
                var cari = app.Bul("cari", irs.Tam("cari_id"));
                // Work order and model are optional. Without a work order both stay null, and the
                // null-conditional reads below give null or fall back to defaults.
                Kayit emir = Cevir.Bos(irs["is_emri_id"]) ? null : app.Bul("is_emri", irs.Tam("is_emri_id"));
                Kayit model = emir != null ? app.Bul("model_karti", emir.Tam("model_karti_id")) : null;
                // Restarts for each note, so line numbers count within one note and not across the
                // whole export.
                int sira = 0;
                foreach (var k in app.Kalemler("irsaliye", irs.Id))
                {
                    sira++;
                    // Material lines use their own material name; other lines are named from the
                    // model. For example, model "Tişört" with customer code "M-12" gives "Tişört
                    // M-12", and with no model the result is "Konfeksiyon ürünü".
                    string adi = k.Metin("kalem_turu") == "malzeme" ? k.Metin("malzeme_adi")
                        : ((model?.MetinVeyaNull("model_adi") ?? "Konfeksiyon ürünü") + " " + (model?.Metin("musteri_model_kodu") ?? string.Empty)).Trim();
                    // The type code is replaced by its label when Fb.IrsaliyeTurleri has it,
                    // otherwise the raw code is kept. Quantity uses tr-TR with two decimals, so
                    // 12.5 becomes "12,50", and the unit defaults to "adet".
                    satirlar.Add(new object[] { irs.Metin("no"), Tr.TarihBicim(irs["tarih"]), Fb.IrsaliyeTurleri.TryGetValue(irs.Metin("tur"), out var tur) ? tur : irs.Metin("tur"),
                        cari?.Metin("unvan"), cari?.Metin("vkn_tckn"), cari?.Metin("vergi_dairesi"), cari?.Metin("adres"), cari?.Metin("ilce"), cari?.Metin("il"),
                        sira, adi, k.Metin("renk"), k.Metin("beden"), k.Ondalik("miktar").ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")), k.MetinVeyaNull("birim") ?? "adet",
                        k.Metin("koli_no"), irs.Metin("arac_plaka"), irs.Metin("sofor"), emir?.Metin("musteri_siparis_no") });
                }
            }
            // With no lines at all, an info message is shown and no file is produced.
            if (satirlar.Count == 0) { app.Bildir("bilgi", "e-İrsaliyesi hazırlanacak giden irsaliye yok."); return; }
            DisaAktar.Tablo(app, "e-irsaliye-dokumu-" + Tr.Bugun(), "e-İrsaliye kalemleri", baslik, satirlar);
        }

        /// <summary>
        /// Both views share the toolbar and the export action built first; the account-specific
        /// part is reached only when the account lookup succeeds.
        /// </summary>
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // Dönem: yoksa önceki ayın başından bugüne.
            var bugun = Saat.Bugun;
            var ayBasi = new DateTime(bugun.Year, bugun.Month, 1);
            // Missing or unparsable dates fall back to the first day of the previous month and
            // today. For example, on 15 March the period starts on 1 February.
            var bas = Alan.TarihCoz(Fb.Metin(b.Al("bas"))) ?? Fb.T(ayBasi.AddMonths(-1));
            var bit = Alan.TarihCoz(Fb.Metin(b.Al("bit"))) ?? Tr.Bugun();
            // If the end sorts before the start by ordinal comparison, the two are swapped, so the
            // range is never inverted.
            if (string.CompareOrdinal(bit, bas) < 0) { var g = bit; bit = bas; bas = g; }

            var gelenCari = Fb.Metin(b.Al("cari"));
            // A missing or non-numeric value gives 0. That, or an id the lookup cannot find,
            // leaves cari null and leads to the summary view.
            long cariId = Cevir.SayisalMi(gelenCari) ? Cevir.Tam(gelenCari) : 0;
            var cari = cariId != 0 ? app.Bul("cari", cariId) : null;
            // Without write permission the create-draft button is not added. When para is false,
            // money values are shown as "•••".
            bool izinYaz = app.Kimlik.Izin("mutabakat", "yaz");
            bool para = Fb.ParaGorur(app);

            // — Üst araç çubuğu: cari + dönem —
            var cariSecim = Ui.Secim(null, app.Listele("cari", new Kosul { ["tur"] = new[] { "ana_firma", "fasoncu" }, ["durum !="] = "kara_liste" }, "unvan ASC", 500)
                .Select(c => new SecimOgesi(c.Id.ToString(Inv), c.Metin("unvan") + (c.Metin("tur") == "fasoncu" ? " (alt fasoncu)" : string.Empty))),
                cariId != 0 ? cariId.ToString(Inv) : null, "Cari seçin"); cariSecim.Width = 320;
            var basG = Ui.Tarih(null, Fb.TarihCoz(bas)); basG.Width = 150;
            var bitG = Ui.Tarih(null, Fb.TarihCoz(bit)); bitG.Width = 150;
            // Clears every parameter first so no stale key survives. An account id of 0 is left
            // out, which sends the user back to the summary view.
            void Git(long seciliCari, string seciliBas, string seciliBit)
            { b.Parametreler.Clear(); if (seciliCari != 0) b.Parametreler["cari"] = seciliCari.ToString(Inv); b.Parametreler["bas"] = seciliBas; b.Parametreler["bit"] = seciliBit; b.Yenile(); }
            Action goster = () =>
            {
                long c = Cevir.Tam(cariSecim.SeciliDeger);
                // A date picker with no value keeps the period currently shown instead of clearing
                // it.
                string yeniBas = basG.Deger.HasValue ? Fb.T(basG.Deger.Value) : bas, yeniBit = bitG.Deger.HasValue ? Fb.T(bitG.Deger.Value) : bit;
                Git(c, yeniBas, yeniBit);
            };
            var donem = Ui.Yazi("Dönem", false, 13, true); donem.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var gosterBtn = Ui.Buton("Göster", "ikincil", "filtre", goster);
            var filtre = new WrapPanel();
            foreach (var o in new System.Windows.FrameworkElement[] { cariSecim, donem, basG, bitG, gosterBtn })
            { o.Margin = new System.Windows.Thickness(0, 4, 10, 4); filtre.Children.Add(o); }

            // This button goes into the page actions in both views.
            var eIrsaliyeDokumu = Ui.Buton("e-İrsaliye kalem dökümü", "hayalet", "indir",
                () => EIrsaliyeDokumu(app), "Giden ve e-İrsaliyesi hazırlanacak irsaliyeler (entegratör / portal aktarımı için)");

            // — Cari seçilmedi: cari bazlı özet —
            if (cari == null)
            {
                var ozet = new List<object[]>(); var idler = new List<long>();
                // Only active accounts of the two types are considered, up to 500, sorted by name.
                foreach (var c in app.Listele("cari", new Kosul { ["tur"] = new[] { "ana_firma", "fasoncu" }, ["durum"] = "aktif" }, "unvan ASC", 500))
                {
                    // Subcontractors are measured by return notes and main firms by customer
                    // shipments. A null mutabakat_id means the note is not yet in any
                    // reconciliation.
                    var irsTur = c.Metin("tur") == "fasoncu" ? new[] { "fasondan_donus" } : new[] { "musteriye_sevk" };
                    var acik = app.Listele("irsaliye", new Kosul { ["cari_id"] = c.Id, ["tur"] = irsTur, ["mutabakat_id"] = null }, "tarih ASC", 500);
                    long adet = acik.Sum(i => i.Tam("toplam_adet"));
                    // Counts incoming notes whose match status is still open, shown as entries
                    // missing a counter document.
                    int karsiBelgesiEksik = app.Say("irsaliye", new Kosul { ["cari_id"] = c.Id, ["yon"] = "gelen", ["eslesme_durumu"] = "acik" });
                    // Cari ile ilişkilendirilmiş açık işlerde atölyede kalan toplamı (negatifler sayılmaz)
                    long atolyede = 0;
                    // Subcontractor work orders are linked through fasoncu_id, others through
                    // cari_id.
                    string cariAlani = c.Metin("tur") == "fasoncu" ? "fasoncu_id" : "cari_id";
                    foreach (var e in app.Listele("is_emri", new Kosul { [cariAlani] = c.Id, ["durum"] = Fb.AcikDurumlar }, "id ASC", 200))
                        atolyede += app.Kalemler("is_emri", e.Id).Sum(k => Math.Max(0, Fb.AtolyedeKalan(k)));
                    int onayBekleyen = app.Say("mutabakat", new Kosul { ["cari_id"] = c.Id, ["durum"] = new[] { "taslak", "gonderildi", "itiraz" } });
                    // An account with nothing open in any of the four measures is left out of the
                    // table.
                    if (acik.Count == 0 && karsiBelgesiEksik == 0 && atolyede == 0 && onayBekleyen == 0) continue;
                    ozet.Add(new object[] { Ui.Kalin(c.Metin("unvan")), Ui.SecimRozeti(app, "cari", "tur", c["tur"]),
                        Ui.IkiSatir(acik.Count.ToString(Inv), adet != 0 ? Tr.SayiBicim(adet, 0) + " adet" : null),
                        karsiBelgesiEksik > 0 ? Ui.Rozet(karsiBelgesiEksik.ToString(Inv), "turuncu", true) : (object)"0",
                        Tr.SayiBicim(atolyede, 0),
                        onayBekleyen > 0 ? Ui.Rozet(onayBekleyen.ToString(Inv), "sari", true) : (object)"0" });
                    // Kept parallel to ozet, so row index i in the click handler maps to the right
                    // account id.
                    idler.Add(c.Id);
                }
                var tablo = Ui.Tablo(new[] { new TabloSutunu("Cari", false, "2*"), new TabloSutunu("Tür", false, "Auto"), new TabloSutunu("Mutabakata girmemiş irsaliye", false, "*"), new TabloSutunu("Karşı belgesi eksik giriş", false, "*"), new TabloSutunu("Atölyede kalan (adet)", true, "Auto"), new TabloSutunu("Onay bekleyen mutabakat", false, "*") }, ozet,
                    yerBos: "Eşleştirilecek açık hareket yok.", onSecim: i => Git(idler[i], bas, bit));
                // The summary view returns here; everything below relies on cari being non-null.
                return new SayfaIcerigi(Ui.Dikey(16,
                    Ui.Kart(filtre), Ui.Kart(tablo, "Carilere göre açık hareketler")))
                { Aksiyonlar = { eIrsaliyeDokumu } };
            }

            bool fasonKarsi = cari.Metin("tur") == "fasoncu";

            // — Dönemde bu cariye dokunmuş iş emirleri —
            var emirler = new OrderedDictionary<long, Kayit>();
            // Açık iş emirleri + dönemde irsaliyesi olan işler. Fasoncu işleri fasoncu üzerinden de yakalanır.
            string caAlan = fasonKarsi ? "fasoncu_id" : "cari_id";
            // Open statuses plus "sevk_edildi", ordered by deadline. Keying by id keeps each work
            // order only once.
            foreach (var e in app.Listele("is_emri", new Kosul { [caAlan] = cariId, ["durum"] = Fb.AcikDurumlar.Concat(new[] { "sevk_edildi" }).ToArray() }, "termin_tarihi ASC", 200))
                emirler[e.Id] = e;
            // Period notes are matched on cari_id alone, with both ends of the range included.
            var donemIrs = app.Listele("irsaliye", new Kosul { ["cari_id"] = cariId, ["tarih >="] = bas, ["tarih <="] = bit }, "tarih ASC, id ASC", 1000);
            // Work orders named by period notes but not already listed are appended after the open
            // ones, in note order. Ids the lookup cannot find are skipped.
            foreach (var irs in donemIrs)
                if (!Cevir.Bos(irs["is_emri_id"]) && !emirler.ContainsKey(irs.Tam("is_emri_id")))
                {
                    var e = app.Bul("is_emri", irs.Tam("is_emri_id"));
                    if (e != null) emirler[e.Id] = e;
                }

            // — İş emri tablosu: renk-beden bazında kümülatif hareketler ve atölyede kalan —
            var emirSatir = new List<object[]>(); var emirSatirId = new List<long>(); int acikFark = 0;
            // Each work order adds a bold header row, one row per colour-size line, then rows for
            // movements outside the assortment. One id is added per row, so clicking any row opens
            // its work order.
            foreach (var e in emirler.Values)
            {
                var hareket = Fb.IeHareket(app, e.Id);
                emirSatir.Add(new object[] { Ui.Kalin(e.Metin("no")), Ui.Kalin(app.GorunumAdi("model_karti", e.Tam("model_karti_id"))),
                    FbArayuz.B(), FbArayuz.B(), FbArayuz.B(), FbArayuz.B(), FbArayuz.B(), FbArayuz.B(), FbArayuz.B(), FbArayuz.B(),
                    Ui.SecimRozeti(app, "is_emri", "durum", e["durum"]) });
                emirSatirId.Add(e.Id);
                var asortide = new HashSet<string>(StringComparer.Ordinal);
                foreach (var k in app.Kalemler("is_emri", e.Id))
                {
                    // Built in the same form as the keys of hareket, so the lookup and the
                    // assortment check below match.
                    string renkBeden = Fb.Anahtar(k["renk"], k["beden"]);
                    asortide.Add(renkBeden);
                    // When the key has no movements, h stays at its default and the column reads
                    // below still run with it.
                    hareket.TryGetValue(renkBeden, out var h);
                    long kalan = Fb.AtolyedeKalan(k);
                    bool kapali = e.Metin("durum") == "sevk_edildi" || e.Metin("durum") == "kapandi";
                    // Negative is red and counted as open. Positive is red and counted only on a
                    // shipped or closed order, otherwise yellow and not counted. Zero is green.
                    // For example, 4 left on a "kapandi" order is red and adds 1 to acikFark.
                    var rozet = kalan < 0 ? Ui.Rozet(kalan.ToString(Inv), "kirmizi", true) : kalan > 0 ? Ui.Rozet(kalan.ToString(Inv), kapali ? "kirmizi" : "sari", true) : Ui.Rozet("0", "yesil", true);
                    if (kalan < 0 || (kalan > 0 && kapali)) acikFark++;
                    // For subcontractors, outgoing and returned subcontract quantities replace
                    // incoming-cut and shipped, and the last numeric cell is their difference
                    // instead of a badge. The scrap cell shows workshop scrap, then the rest:
                    // total 10 with workshop 3 shows "3 / 7".
                    emirSatir.Add(new object[] { FbArayuz.B(), k.Metin("renk") + " / " + k.Metin("beden"),
                        Tr.SayiBicim(k["siparis_adet"], 0), Tr.SayiBicim(fasonKarsi ? Fb.H(h, "fasona") : k.Ondalik("gelen_kesimli_adet"), 0),
                        Tr.SayiBicim(k["kesilen_adet"], 0), Tr.SayiBicim(fasonKarsi ? Fb.H(h, "fasondan") : Fb.H(h, "sevk"), 0), Tr.SayiBicim(Fb.H(h, "tamire_gelen"), 0),
                        Tr.SayiBicim(Fb.H(h, "fire_atolye"), 0) + " / " + Tr.SayiBicim((long)Fb.H(h, "fire") - (long)Fb.H(h, "fire_atolye"), 0), Tr.SayiBicim(k["tamirde_adet"], 0),
                        !fasonKarsi ? rozet : (object)Tr.SayiBicim((long)Fb.H(h, "fasona") - (long)Fb.H(h, "fasondan"), 0),
                        FbArayuz.B() });
                    emirSatirId.Add(e.Id);
                }
                // Cari tarafında olup asortide yok demetler (ör. irsaliyeye konu renk-beden iş emrinde yok)
                foreach (var (rb, h) in hareket)
                {
                    // Skips keys already shown as assortment lines and the bare "|" key.
                    if (asortide.Contains(rb) || rb == "|") continue;
                    // Movements whose incoming, shipped and subcontract totals are not positive
                    // are ignored. Each remaining one counts as an open difference.
                    if (Fb.H(h, "gelen") + Fb.H(h, "sevk") + Fb.H(h, "fasona") <= 0m) continue;
                    acikFark++;
                    // Eleven cells, matching the eleven columns of the table below.
                    emirSatir.Add(new object[] { FbArayuz.B(), Ui.Rozet("Asortide yok: " + rb.Replace("|", " / "), "kirmizi", true),
                        FbArayuz.B(), Tr.SayiBicim(Fb.H(h, "gelen"), 0), FbArayuz.B(), Tr.SayiBicim(Fb.H(h, "sevk"), 0), FbArayuz.B(), FbArayuz.B(), FbArayuz.B(), FbArayuz.B(), FbArayuz.B() });
                    emirSatirId.Add(e.Id);
                }
            }
            // Headers switch with fasonKarsi in step with the cells chosen above.
            var tabloEmir = Ui.Tablo(new[] { new TabloSutunu("İş emri", false, "Auto"), new TabloSutunu("Model / renk-beden", false, "1.8*"), new TabloSutunu("Sipariş", true, "Auto"), new TabloSutunu(fasonKarsi ? "Fasona giden" : "Gelen kesimli", true, "Auto"), new TabloSutunu("Kesilen", true, "Auto"), new TabloSutunu(fasonKarsi ? "Fasondan dönen" : "Sevk", true, "Auto"), new TabloSutunu("Tamire gelen", true, "Auto"), new TabloSutunu("Fire atölye / ana firma", true, "Auto"), new TabloSutunu("Tamirde", true, "Auto"), new TabloSutunu(fasonKarsi ? "Fasoncuda kalan" : "Atölyede kalan", true, "Auto"), new TabloSutunu("Durum", false, "Auto") }, emirSatir,
                yerBos: "Bu cariye ait iş emri yok.", onSecim: i => Gezgin.Ac("is_emri", emirSatirId[i]), sonBosluk: false);

            // — Dönem irsaliyeleri; eksik karşı belge vurgulu —
            var irsSatir = donemIrs.Select(irs =>
            {
                object no = Ui.Kalin(irs.Metin("no")), tarih = Tr.TarihBicim(irs["tarih"]), tur = Ui.SecimRozeti(app, "irsaliye", "tur", irs["tur"]);
                object emir = Cevir.Bos(irs["is_emri_id"]) ? "—" : app.GorunumAdi("is_emri", irs.Tam("is_emri_id"));
                // For incoming notes a blank counter document number becomes an orange badge.
                // Outgoing notes show the field as stored.
                object karsi = irs.Metin("yon") == "gelen"
                    ? (Fb.Metin(irs["karsi_belge_no"]).Length > 0 ? irs.Metin("karsi_belge_no") : (object)Ui.Rozet("Karşı belge yok", "turuncu", true))
                    : irs.Metin("karsi_belge_no");
                object adet = Tr.SayiBicim(irs["toplam_adet"], 0);
                object durum = Ui.SecimRozeti(app, "irsaliye", "e_irsaliye_durum", irs["e_irsaliye_durum"]);
                // Reconciled notes show their reconciliation. Unreconciled notes of the three
                // billable types show "Açık"; any other type shows a dash.
                object mut = !Cevir.Bos(irs["mutabakat_id"]) ? app.GorunumAdi("mutabakat", irs.Tam("mutabakat_id"))
                    : ((irs.Metin("tur") is "musteriye_sevk" or "fasondan_donus" or "tamire_gelen") ? (object)Ui.Rozet("Açık", "sari", true) : "—");
                return new object[] { no, tarih, tur, emir, karsi, adet, durum, mut };
            }).ToList();
            // irsSatir is built in the same order as donemIrs, so row i opens donemIrs[i].
            var tabloIrs = Ui.Tablo(new[] { new TabloSutunu("İrsaliye", false, "Auto"), new TabloSutunu("Tarih", false, "Auto"), new TabloSutunu("Tür", false, "Auto"), new TabloSutunu("İş emri", false, "*"), new TabloSutunu("Karşı belge no", false, "*"), new TabloSutunu("Adet", true, "Auto"), new TabloSutunu("e-İrsaliye", false, "Auto"), new TabloSutunu("Mutabakat", false, "*") }, irsSatir,
                yerBos: "Dönemde irsaliye yok.", onSecim: i => Gezgin.Ac("irsaliye", donemIrs[i].Id), sonBosluk: false);

            // — Mutabakata girmemiş satırlar + matrah, toplu aktarma —
            var secimler = new List<CheckBox>();
            var adaySatir = new List<object[]>();
            decimal brutMatrah = 0; var adayEmirIdleri = new HashSet<long>();
            // Candidates come for the same account and period. Those without a work order are
            // skipped, so they add neither to the base nor to the list.
            foreach (var irs in Fb.MutabakatAdaylari(app, cariId, bas, bit))
            {
                Kayit emir = Cevir.Bos(irs["is_emri_id"]) ? null : app.Bul("is_emri", irs.Tam("is_emri_id"));
                if (emir == null) continue;
                // Subcontractors are priced at the work order's subcontractor price, other
                // accounts at its labour price.
                decimal fiyat = fasonKarsi ? emir.Ondalik("fasoncu_birim_fiyati") : emir.Ondalik("birim_iscilik_fiyati");
                // Repair returns count as negative. For example, 20 pieces at 3.50 give −70.00 and
                // lower the base.
                long adet = irs.Tam("toplam_adet") * (irs.Metin("tur") == "tamire_gelen" ? -1 : 1);
                decimal tutar = adet * fiyat;
                brutMatrah += tutar; adayEmirIdleri.Add(emir.Id);
                // The note id sits in Tag, and every box starts checked. Unchecking only changes
                // which ids go to the draft; the cards above still include every candidate.
                var cb = new CheckBox { IsChecked = true, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Seç", Tag = irs.Id };
                secimler.Add(cb);
                adaySatir.Add(new object[] { cb,
                    Ui.Baglanti(irs.Metin("no"), () => Gezgin.Ac("irsaliye", irs.Id)),
                    Tr.TarihBicim(irs["tarih"]), Ui.SecimRozeti(app, "irsaliye", "tur", irs["tur"]),
                    emir.Metin("no") + " · " + app.GorunumAdi("model_karti", emir.Tam("model_karti_id")),
                    Tr.SayiBicim(adet, 0), para ? Tr.ParaBicim(fiyat, "₺") : "•••", para ? (object)Ui.Kalin(Tr.ParaBicim(tutar, "₺")) : "•••" });
            }

            // — Atölye sorumlu + müşteri onaylı fireler (kesilecek) —
            long fireAdet = 0;
            // Scrap is gathered only for work orders that have candidate notes. It must be
            // workshop-responsible, customer-approved, not yet reconciled and greater than zero.
            foreach (var ieid in adayEmirIdleri)
            {
                var fireler = app.Listele("kalite_kontrol", new Kosul { ["is_emri_id"] = ieid, ["fire_sorumlusu"] = "atolye", ["musteri_onayli"] = 1, ["mutabakat_id"] = null, ["fire_adet >"] = 0 });
                fireAdet += fireler.Sum(f => f.Tam("fire_adet"));
            }
            // Scrap pieces times the account's scrap unit fee give the deduction.
            decimal fireTutar = fireAdet * cari.Ondalik("fire_birim_bedeli");

            // For example, base 1000 less scrap 100 gives net 900. VAT at 20% is 180, and 70%
            // withholding on that is 126, so the card shows 900 + 180 − 126 = 954. Withholding
            // applies only when tevkifat_uygulanir is 1.
            decimal net = brutMatrah - fireTutar;
            decimal kdv = Fb.Yuvarla(net * app.SektorAyarOndalik("kdv_orani", 20) / 100, 2);
            decimal tev = cari.Tam("tevkifat_uygulanir") == 1 ? Fb.Yuvarla(kdv * app.SektorAyarOndalik("tevkifat_yuzde", 70) / 100, 2) : 0m;
            var ozetKarti = Ui.DengeliIzgara(new[] {
                Ui.Istatistik("Mutabakata girmemiş irsaliye", adaySatir.Count.ToString(Inv), "fis", adaySatir.Count > 0 ? "sari" : "gri", Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit)),
                Ui.Istatistik("Açık renk-beden farkı", acikFark.ToString(Inv), "uyari", acikFark > 0 ? "kirmizi" : "yesil", "Eksi ya da kapanmış işte kalan"),
                Ui.Istatistik("Onaylı atölye firesi (kesilecek)", Tr.SayiBicim(fireAdet, 0) + " adet", "makas", fireAdet > 0 ? "turuncu" : "gri", para ? Tr.ParaBicim(fireTutar, "₺") + " kesinti" : null),
                Ui.Istatistik("Tahmini ödenecek", para ? Tr.ParaBicim(net + kdv - tev, "₺") : "•••", "para", "yesil", para ? $"Matrah {Tr.ParaBicim(net, "₺")} · KDV {Tr.ParaBicim(kdv, "₺")} · tevkifat {Tr.ParaBicim(tev, "₺")}" : null)
            }, 4, 16, 220);
            // The candidate table appears only when there are rows. With para set, its extra row
            // shows the base before the scrap deduction.
            object bilgi = adaySatir.Count > 0
                ? Ui.Kart(Ui.Tablo(new[] { new TabloSutunu(string.Empty, false, "34"), new TabloSutunu("İrsaliye", false, "Auto"), new TabloSutunu("Tarih", false, "Auto"), new TabloSutunu("Tür", false, "Auto"), new TabloSutunu("İş emri", false, "2*"), new TabloSutunu("Adet", true, "Auto"), new TabloSutunu("Birim fiyat", true, "Auto"), new TabloSutunu("Tutar", true, "Auto") }, adaySatir,
                    ekSatir: para ? new object[] { null, null, null, null, Ui.Kalin("Matrah (kesinti öncesi)"), null, null, FbArayuz.SagKalin(Tr.ParaBicim(brutMatrah, "₺")) } : null,
                    yerBos: "Kayıt bulunamadı."), "Mutabakata aktarılacak irsaliyeler",
                    izinYaz ? Ui.Buton("Seçilenlerle mutabakat taslağı oluştur", "ana", "onay", () =>
                    {
                        // Only checked boxes are sent. Every Tag was set when its box was created.
                        var secili = secimler.Where(s => s.IsChecked == true).Select(s => (long)s.Tag!).ToList();
                        long mid = 0;
                        // mid is set inside the lambda. When Dene returns false, the handler stops
                        // without a message, notifications or navigation.
                        if (!FbArayuz.Dene(app, () => mid = Fb.MutabakatOlustur(app, cariId, secili, bas, bit))) return;
                        app.Bildir("basari", "Mutabakat taslağı oluşturuldu. Kontrol edip ana firmaya gönderin (durum: Gönderildi).");
                        KayitIslemleri.Duyur("mutabakat", mid); KayitIslemleri.Duyur("irsaliye", 0);
                        // After the notifications the new reconciliation record is opened.
                        Gezgin.Ac("mutabakat", mid);
                    }) : null)
                : Ui.Kart(Ui.Bos("Bu dönemde mutabakata girmemiş " + (fasonKarsi ? "fasondan dönüş" : "sevk") + " irsaliyesi yok.", "onay"), "Mutabakata aktarılacak irsaliyeler");

            // The account view stacks toolbar, cards, candidates, the work order table and the
            // note table. The account name is the subtitle, and a button opens the account card.
            return new SayfaIcerigi(Ui.Dikey(16,
                Ui.Kart(filtre), ozetKarti, bilgi,
                Ui.Kart(Ui.GenisTablo(tabloEmir, 1100), "Renk-beden eşleştirme (kümülatif)"),
                Ui.Kart(Ui.GenisTablo(tabloIrs, 900), "Dönem irsaliyeleri"),
                Ui.Ipucu("Atölyede kalan = gelen kesimli (ya da kesilen) − net sevk (sevk − tamire gelen) − fire. Eksi değer fazla sevk ya da eksik giriş irsaliyesi demektir; sevk edilmiş / kapanmış işte kalan artı değer de açık farktır. Mutabakatta yalnızca \"atölye sorumlu + müşteri onaylı\" fireler fire birim bedeliyle kesilir; tamir için geri gelen adetler eksi satır olarak düşülür ki yeniden sevkte iki kez faturalanmasın.")))
            { AltBaslik = cari.Metin("unvan"), Aksiyonlar = { eIrsaliyeDokumu, Ui.Buton("Cari kartı", "hayalet", "bina", () => Gezgin.Ac("cari", cariId)) } };
        }
    }
}
