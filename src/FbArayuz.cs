/*
 * Builds the WPF detail sections and dashboard widgets of the fason line module: customer, model
 * card, work order, cutting sheet, staff and reconciliation summaries, plus the dashboard deadline
 * and active-line tables. Each detail builder reads the given record and related rows through the
 * Uygulama instance, computes counts, totals and colour choices locally, and returns an element
 * assembled from Ui helpers. Small helpers such as Cubuk, RiskRozet and S are reused inside the
 * larger builders. Money figures are added only when ParaGorur(app) is true. Buttons only navigate
 * through Gezgin or open links through Ileti.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;
using static FasonBant.Fb;

namespace FasonBant
{
    /// <summary>Fason bant katmanının ortak görsel/iş parçaları: kayıt detay bölümleri, rozet, ilerleme,
    /// cari özeti. Tüm parçalar veritabanından gerçek değer gösterir; boş veri "yok" der.</summary>
    public static class FbArayuz
    {
        /// <summary>
        /// Invariant culture keeps number text free of locale group separators, so S(1234567)
        /// yields "1234567" on any machine.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static string S(long n) => n.ToString(Inv);
        public static TextBlock B() => new TextBlock();

        /// <summary>
        /// Forwards the same app and action unchanged to KayitIslemleri.Dene.
        /// </summary>
        public static bool Dene(Uygulama app, Action islem) => KayitIslemleri.Dene(app, islem);

        /// <summary>Termin risk rozeti.</summary>
        public static Border RiskRozet(string risk) => risk switch
        {
            "kirmizi" => Ui.Rozet("Gecikecek", "kirmizi", true),
            "sari" => Ui.Rozet("Riskli", "sari", true),
            "yesil" => Ui.Rozet("Zamanında", "yesil", true),
            _ => Ui.Rozet("Veri yok", "gri", true),
        };

        /// <summary>İlerleme çubuğu (yüzde 0–100 arasına sıkıştırılır) ve isteğe bağlı alt yazı.</summary>
        public static StackPanel Cubuk(decimal yuzde, string alt = null, string renk = "ana")
        {
            var p = new StackPanel { MinWidth = 90 };
            // Clamps in decimal before scaling to a 0–1 fraction: 130 becomes 1.0, −5 becomes 0
            // and 42.5 becomes 0.425.
            var c = Ui.IlerlemeCubugu((double)Math.Min(100, Math.Max(0, yuzde)) / 100, renk, 8);
            c.Margin = new Thickness(0, 4, 0, 2);
            p.Children.Add(c);
            // The caption is added only when given, so without it the panel holds just the bar.
            if (alt != null) p.Children.Add(Ui.Yazi(alt, true, 11.5));
            return p;
        }

        public static TextBlock SagKalin(string metin)
        {
            var t = Ui.Kalin(metin);
            t.HorizontalAlignment = HorizontalAlignment.Right;
            return t;
        }

        /// <summary>Cari özet bölümü: açık iş emri, mutabakata girmemiş ve karşı belgesi eksik giriş + bakiye.</summary>
        public static UIElement CariDetay(Kayit c, Uygulama app)
        {
            // Open work orders are those whose durum is in AcikDurumlar, counted for this customer
            // only.
            int acik = app.Say("is_emri", new Kosul { ["cari_id"] = c.Id, ["durum"] = AcikDurumlar });
            // Counts this customer's shipment and return waybills that are not yet attached to any
            // reconciliation, meaning mutabakat_id is null.
            int mutabakatsiz = app.Say("irsaliye", new Kosul { ["cari_id"] = c.Id, ["tur"] = new[] { "musteriye_sevk", "fasondan_donus" }, ["mutabakat_id"] = null });
            // Incoming waybills whose eslesme_durumu is still acik, which the card labels as
            // lacking a counter document.
            int eslesmemis = app.Say("irsaliye", new Kosul { ["cari_id"] = c.Id, ["yon"] = "gelen", ["eslesme_durumu"] = "acik" });

            var ista = new List<UIElement>
            {
                Ui.Istatistik("Açık iş emri", S(acik), "pano", "mavi", onTik: () => Gezgin.Liste("is_emri", new { cari_id = c.Id })),
                Ui.Istatistik("Mutabakata girmemiş irsaliye", S(mutabakatsiz), "fis", mutabakatsiz > 0 ? "sari" : "gri"),
                Ui.Istatistik("Karşı belgesi eksik giriş", S(eslesmemis), "uyari", eslesmemis > 0 ? "turuncu" : "gri"),
            };
            // Balance and risk limit are shown only to roles that may see money.
            if (ParaGorur(app))
            {
                decimal bakiye = CariBakiye(app, c.Id);
                decimal risk = c.Ondalik("risk_limiti");
                // Red only when a positive risk limit exists and the balance exceeds it; a limit
                // of 0 counts as no limit and also switches the caption. A balance of 60,000 is
                // red with a limit of 50,000 but stays green with a limit of 0.
                ista.Add(Ui.Istatistik("Bakiye", Tr.ParaBicim(bakiye, "₺"), "para",
                    bakiye > risk && risk > 0 ? "kirmizi" : "yesil", risk > 0 ? "Risk limiti " + Tr.ParaBicim(risk, "₺") : "Pozitif: alacaklıyız"));
            }
            var dikey = Ui.Dikey(10, Ui.Izgara(ista, 2, 10, 0));
            // The matching and reconciliation shortcut appears only for users with read permission
            // on irsaliye.
            if (app.Kimlik.Izin("irsaliye", "oku"))
                dikey.Children.Add(Ui.Buton("İrsaliye eşleştirme ve mutabakat", "ikincil", "onay", () => Gezgin.Sayfa("eslestirme", new { cari = c.Id })));
            return Ui.Bolum("Özet", dikey);
        }

        /// <summary>Model kartı özeti: SMV tabanlı teklif hesabı (maliyet yalnız parasını gören rolde),
        /// gerçekleşen bant sonucu varsa karşılaştırma.</summary>
        public static UIElement ModelDetay(Kayit m, Uygulama app)
        {
            // g holds the realised line figures for this model, and its Adet decides whether the
            // comparison block is drawn.
            var g = ModelGerceklesen(app, m);
            bool para = ParaGorur(app);
            // The SMV card is shown to every role; its caption counts the model's operation lines
            // from app.Kalemler.
            var ista = new List<UIElement>
            {
                Ui.Istatistik("Toplam SMV", Tr.SayiKisa(m["toplam_smv"], 2) + " dk", "saat", "mavi",
                    app.Kalemler("model_karti", m.Id).Count + " operasyon"),
            };
            // Cost, suggested price and agreed price with margin are money figures, so they stay
            // hidden from roles without ParaGorur.
            if (para)
            {
                ista.Add(Ui.Istatistik("Teklif maliyeti / adet", Tr.ParaBicim(m["iscilik_maliyeti_adet"], "₺"), "hesap", "turuncu",
                    "Dakika maliyeti " + Tr.ParaBicim(m["dakika_maliyeti"], "₺")));
                ista.Add(Ui.Istatistik("Önerilen fiyat", Tr.ParaBicim(m["onerilen_fiyat"], "₺"), "etiket", "mor",
                    "%" + Tr.SayiKisa(m["kar_yuzde"], 1) + " kâr payıyla"));
                ista.Add(Ui.Istatistik("Anlaşılan fiyat · marj", Tr.ParaBicim(m["satis_iscilik_fiyati"], "₺"), "para",
                    m.Ondalik("marj_yuzde") < 0 ? "kirmizi" : "yesil", "Marj %" + Tr.SayiKisa(m["marj_yuzde"], 1)));
            }
            var dikey = Ui.Dikey(12, Ui.Izgara(ista, 2, 10, 0));
            // With no recorded line output (Adet 0), a hint replaces the comparison instead of
            // showing per-unit figures.
            if (g.Adet > 0)
            {
                var liste = new List<(string, object)>
                {
                    ("Bant çıkışı (tüm iş emirleri)", Tr.SayiBicim(g.Adet) + " adet"),
                    ("Harcanan personel-dakika / adet", Tr.SayiKisa(g.DkAdet, 2) + " dk (SMV " + Tr.SayiKisa(m["toplam_smv"], 2) + " dk)"),
                    ("Gerçekleşen verim", "%" + Tr.SayiKisa(g.Verim, 1)),
                };
                if (para)
                {
                    liste.Add(("Gerçekleşen işçilik maliyeti / adet", Tr.ParaBicim(g.Maliyet, "₺")));
                    liste.Add(("Ödenen parça başı / adet", Tr.ParaBicim(g.ParcaAdet, "₺")));
                    // Realised profit per unit is the agreed labour price minus the realised cost,
                    // with a missing cost taken as 0. A price of 12.50 and a cost of 14.00 give
                    // −1.50, shown in a red badge.
                    decimal kar = m.Ondalik("satis_iscilik_fiyati") - (g.Maliyet ?? 0);
                    liste.Add(("Gerçekleşen kâr / adet", Ui.Rozet(Tr.ParaBicim(kar, "₺"), kar < 0 ? "kirmizi" : "yesil", true)));
                }
                dikey.Children.Add(Ui.UstBaslik("Teklif ↔ gerçekleşen"));
                dikey.Children.Add(Ui.TanimListesi(liste.ToArray()));
            }
            else dikey.Children.Add(Ui.Ipucu("Bu model için henüz bant girişi yok; gerçekleşen maliyet ilk üretim fişlerinden sonra hesaplanır."));
            return Ui.Bolum("SMV tabanlı işçilik teklifi", dikey);
        }

        /// <summary>İş emri özeti: renk × beden matrisi, özet kartları, tahmini bitiş ve WhatsApp.</summary>
        public static UIElement IsEmriDetay(Kayit ie, Uygulama app)
        {
            var kalemler = app.Kalemler("is_emri", ie.Id);
            // Eight slots, one per value in v below and in the same order (sipariş through kalan);
            // the Atölyede figure is never totalled.
            var toplamlar = new long[8];
            var satirlar = new List<object[]>();
            foreach (var k in kalemler)
            {
                // Computed per line and shown only in the last column, outside the totals.
                long atolyede = AtolyedeKalan(k);
                long[] v = { k.Tam("siparis_adet"), k.Tam("gelen_kesimli_adet"), k.Tam("kesilen_adet"), k.Tam("uretilen_adet"),
                    k.Tam("sevk_adet"), k.Tam("tamirde_adet"), k.Tam("fire_adet"), k.Tam("kalan_adet") };
                for (int i = 0; i < v.Length; i++) toplamlar[i] += v[i];
                var satir = new List<object> { k.Metin("renk"), k.Metin("beden") };
                satir.AddRange(v.Select(x => Tr.SayiBicim(x)));
                // The Atölyede cell becomes a badge only when the amount is nonzero and Kaynak(k)
                // is positive: negative is red, positive is yellow. Otherwise a plain "0" is
                // shown.
                satir.Add(atolyede != 0 && Kaynak(k) > 0
                    ? (atolyede < 0 ? Ui.Rozet(S(atolyede), "kirmizi", true) : Ui.Rozet(S(atolyede), "sari", true))
                    : (object)"0");
                satirlar.Add(satir.ToArray());
            }
            // Eleven columns: two labels, the eight counted values in the order of v, then
            // Atölyede. Rows and the footer must keep this order.
            var sut = new[] {
                new TabloSutunu("Renk"), new TabloSutunu("Beden"), new TabloSutunu("Sipariş", true),
                new TabloSutunu("Gelen kesimli", true), new TabloSutunu("Kesilen", true), new TabloSutunu("Üretilen", true),
                new TabloSutunu("Sevk", true), new TabloSutunu("Tamirde", true), new TabloSutunu("Fire", true),
                new TabloSutunu("Kalan", true), new TabloSutunu("Atölyede", true),
            };

            // The footer mirrors the columns: "Toplam", an empty Beden cell, the eight totals and
            // an empty Atölyede cell. It is omitted entirely when the order has no lines.
            TabloGorunumu matris = Ui.Tablo(sut, satirlar,
                kalemler.Count == 0 ? null : new object[] { Ui.Kalin("Toplam"), null }.Concat(toplamlar.Select(v => Ui.Kalin(Tr.SayiBicim(v)))).Concat(new object[] { null }).ToArray(),
                yerBos: "Asorti girilmemiş.");

            var tah = TerminTahmin(app, ie);
            // Any risk value other than the three known colours, including null, falls back to gri
            // for both date cards.
            string riskRengi = tah.Risk is "kirmizi" or "sari" or "yesil" ? tah.Risk : "gri";
            string? terminAlt = null;
            // The caption is set only when an estimated date exists. A positive day difference
            // between termin and the estimate reads as N days of delay risk; anything else reads
            // "Zamanında".
            if (tah.Tarih != null) { long gecikme = Tr.GunFarki(ie["termin_tarihi"], tah.Tarih); terminAlt = gecikme > 0 ? gecikme + " gün gecikme riski" : "Zamanında"; }
            // The daily-rate caption names its source: son5gun shows as the last five days and any
            // other source as line capacity. A rate of 0 shows that there is no production data.
            var ista = new UIElement[]
            {
                Ui.Istatistik("İlerleme (sevk)", Tr.SayiKisa(ie["ilerleme_yuzde"] ?? 0, 1) + " %", "artis", "mavi",
                    Tr.SayiBicim(ie["sevk_toplam"]) + " / " + Tr.SayiBicim(ie["toplam_adet"]) + " adet"),
                Ui.Istatistik("Bant çıkışı", Tr.SayiBicim(ie["uretilen_toplam"]), "fabrika", "mor", "Fire: " + Tr.SayiBicim(ie["fire_toplam"])),
                Ui.Istatistik("Tahmini bitiş", tah.Tarih != null ? Tr.TarihBicim(tah.Tarih) : "—", "takvim", riskRengi,
                    tah.Gunluk > 0 ? "Günlük " + Tr.SayiBicim(tah.Gunluk) + " adet (" + (tah.Kaynak == "son5gun" ? "son 5 gün" : "bant kapasitesi") + ")" : "Üretim verisi yok"),
                Ui.Istatistik("Termin", Tr.TarihBicim(ie["termin_tarihi"]), "saat", riskRengi, terminAlt),
            };

            // The customer is loaded only when cari_id is filled; otherwise the WhatsApp button
            // passes a null phone to Whatsapp.
            var cari = !Cevir.Bos(ie["cari_id"]) ? app.Bul("cari", ie.Tam("cari_id")) : null;
            var butonlar = new WrapPanel();
            // Every button gets the same right and bottom margin, which spaces them when the
            // WrapPanel wraps.
            foreach (Button b in new[]
            {
                Ui.Buton("Asorti matrisi", "ikincil", "izgara", () => Gezgin.Sayfa("asorti", new { id = ie.Id })),
                Ui.Buton("Bant adet girişi", "ikincil", "fabrika", () => Gezgin.Sayfa("hizli-adet", new { id = ie.Id })),
                Ui.Buton("Ana firmaya WhatsApp durum özeti", "hayalet", "whatsapp", () => Ileti.Baglanti(Whatsapp(cari?["telefon"], IeOzetMetni(app, ie)))),
            })
            { b.Margin = new Thickness(0, 0, 8, 6); butonlar.Children.Add(b); }

            return Ui.Bolum("Renk × beden durumu", Ui.Dikey(12, Ui.Izgara(ista, 2, 10, 0), matris, butonlar));
        }

        /// <summary>Kesim föyü özeti: toplamlar ve renk × beden tablosunda sipariş/oran karşılaştırması.</summary>
        public static UIElement KesimDetay(Kayit kf, Uygulama app)
        {
            var kalemler = app.Kalemler("kesim_foyu", kf.Id);
            // Order quantities from the linked work order, keyed by Anahtar of colour and size and
            // compared ordinally.
            var siparis = new Dictionary<string, long>(StringComparer.Ordinal);
            // Without a linked work order the map stays empty, so every line shows 0 ordered and a
            // dash instead of a difference badge.
            if (!Cevir.Bos(kf["is_emri_id"]))
                foreach (var k in app.Kalemler("is_emri", kf.Tam("is_emri_id")))
                    siparis[Anahtar(k["renk"], k["beden"])] = k.Tam("siparis_adet");
            long onerilen = 0;
            // Tolerance in percent for the difference badge, read from the sector setting with 3
            // as the second argument.
            decimal tolerans = app.SektorAyarOndalik("kesim_tolerans", 3);
            var satirlar = new List<object[]>();
            foreach (var k in kalemler)
            {
                // A cutting line with no matching colour and size in the order counts as 0
                // ordered.
                long sip = siparis.TryGetValue(Anahtar(k["renk"], k["beden"]), out var s) ? s : 0;
                // The suggested ply count is the largest ceil(order / size ratio) over all lines,
                // and lines with ratio 0 are skipped. For example, 250 ordered at ratio 2 needs
                // 125 plies and 300 at ratio 3 needs 100, so 125 is suggested.
                if (k.Tam("beden_oran") > 0)
                    onerilen = Math.Max(onerilen, (long)Math.Ceiling((decimal)sip / k.Tam("beden_oran")));
                // A positive difference means more pieces were cut than ordered.
                long fark = k.Tam("kesilen_adet") - sip;
                // The badge is red when |difference| as a percentage of the order exceeds the
                // tolerance. For example, 207 cut against 200 ordered is +7, which is 3.5 %; that
                // is above 3, so the badge is red.
                satirlar.Add(new object[] {
                    k.Metin("renk"), k.Metin("beden"), S(k.Tam("beden_oran")), Tr.SayiBicim(sip),
                    Ui.Kalin(Tr.SayiBicim(k["kesilen_adet"])),
                    sip > 0 ? Ui.Rozet((fark > 0 ? "+" : "") + fark, (decimal)Math.Abs(fark) / Math.Max(1, sip) * 100 > tolerans ? "kirmizi" : "gri", true) : "—",
                    S(k.Tam("demet_sayisi")), !Cevir.Bos(k["ilk_demet_no"]) ? k.Metin("ilk_demet_no") + "–" + k.Metin("son_demet_no") : "—",
                });
            }
            // The ply card is yellow when a suggestion exists and differs from the sheet's
            // kat_sayisi, and green otherwise. The fabric waste figure appears only once
            // harcanan_kumas_m is filled.
            var ozet = Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Toplam kesilen", Tr.SayiBicim(kf["toplam_kesilen"]), "makas", "mavi"),
                Ui.Istatistik("Önerilen kat sayısı", S(onerilen), "katman", onerilen > 0 && onerilen != kf.Tam("kat_sayisi") ? "sari" : "yesil", "tavan(sipariş / oran) en büyüğü"),
                Ui.Istatistik("Planlanan kumaş", Tr.SayiKisa(kf["planlanan_kumas_m"], 1) + " m", "olcu", "mor"),
                Ui.Istatistik("Kumaş firesi", !Cevir.Bos(kf["harcanan_kumas_m"]) ? Tr.SayiKisa(kf["kumas_fire_m"], 1) + " m" : "—",
                    "uyari", kf.Ondalik("kumas_fire_m") > 0 ? "turuncu" : "gri", "Harcanan − pastal × kat"),
            }, 2, 10, 0);
            var sut = new[] { new TabloSutunu("Renk"), new TabloSutunu("Beden"), new TabloSutunu("Oran", true), new TabloSutunu("Sipariş", true),
                new TabloSutunu("Kesilen", true), new TabloSutunu("Fark", true), new TabloSutunu("Demet", true), new TabloSutunu("Demet no", true) };
            return Ui.Bolum("Kesim ve demet özeti", Ui.Dikey(12, ozet, Ui.Tablo(sut, satirlar, yerBos: "Kalem yok.")));
        }

        /// <summary>Personel özeti: yas (18 altı uyarısı), yıllık fazla mesai (270 saat üst sınırı), bu ayın adet/dk/parça başı
        /// tutarı (parasını gören rolde) ve doluysa yabancı uyruk izin bitiş uyarısı.</summary>
        public static UIElement PersonelDetay(Kayit p, Uygulama app)
        {
            var bugun = Saat.Bugun;
            string yil = bugun.Year.ToString(Inv);
            // Overtime hours for the current calendar year, shown against 270: red above 240,
            // yellow above 180, so 200 hours is yellow.
            decimal fm = YillikMesai(app, p.Id, yil, 0);
            string donem = bugun.ToString("yyyy-MM", Inv);
            // Start and end of the current month, used as inclusive bounds on the production slip
            // date.
            var (donemBas, donemBit) = DonemAralik(donem);
            // COALESCE turns each sum into 0 when the person has no production lines in the month,
            // and the ay?[...] ?? 0 reads below also cover a missing row.
            var ay = app.Db.Satir(
                "SELECT COALESCE(SUM(uk.`adet`),0) AS `adet`, COALESCE(SUM(uk.`kazanilan_dk`),0) AS `dk`, COALESCE(SUM(uk.`tutar`),0) AS `tutar` " +
                "FROM `uretim_kalem` uk JOIN `uretim_fisi` uf ON uf.`id` = uk.`uretim_fisi_id` WHERE uk.`personel_id` = ? AND uf.`tarih` >= ? AND uf.`tarih` <= ?",
                p.Id, donemBas, donemBit);
            long? yas = Yas(p["dogum_tarihi"]);
            // An unknown birth date gives a null age, so no young-worker warning is shown.
            bool genc = yas.HasValue && yas < 18;
            var ista = new List<UIElement>
            {
                Ui.Istatistik("Yaş", yas?.ToString(Inv) ?? "—", "kullanici", genc ? "sari" : "mavi", genc ? "Genç işçi: fazla mesai / gece çalışması yasak" : null),
                Ui.Istatistik("Yıllık fazla mesai", Tr.SayiKisa(fm, 1) + " / 270 saat", "saat",
                    fm > 240 ? "kirmizi" : fm > 180 ? "sari" : "yesil"),
                Ui.Istatistik("Bu ay adet · dakika", Tr.SayiBicim(ay?["adet"] ?? 0) + " · " + Tr.SayiBicim(ay?["dk"] ?? 0) + " dk", "fabrika", "mor"),
            };
            if (ParaGorur(app))
                ista.Add(Ui.Istatistik("Bu ay parça başı", Tr.ParaBicim(ay?["tutar"] ?? 0, "₺"), "para", "turuncu"));
            var dikey = Ui.Dikey(10, Ui.Izgara(ista, 2, 10, 0));
            // A null uyruk counts as "tc", so only a non-tc nationality with a filled permit end
            // date is checked. The warning shows when that date falls on or before today plus 60
            // days, including permits already expired. The dates are compared as ordinal strings,
            // so both sides must share the same sortable format.
            if ((p.MetinVeyaNull("uyruk") ?? "tc") != "tc" && !Cevir.Bos(p["calisma_izni_bitis"])
                && string.CompareOrdinal(Gun(p["calisma_izni_bitis"]), Tr.TarihEkle(Tr.Bugun(), 60, "day")) <= 0)
                dikey.Children.Add(Ui.Uyari("Çalışma izni " + Tr.TarihBicim(p["calisma_izni_bitis"]) + " tarihinde bitiyor (6735 sayılı Uluslararası İşgücü Kanunu). Uzatma başvurusunu takip edin.", "uyari"));
            // A missing SGK entry flag is shown as an error for every person whose durum is not
            // ayrildi.
            if (Cevir.Bos(p["sgk_giris_bildirildi"]) && p.Metin("durum") != "ayrildi")
                dikey.Children.Add(Ui.Uyari("SGK işe giriş bildirgesi işaretlenmemiş. Bildirge işe başlamadan önce verilmelidir.", "hata"));
            return Ui.Bolum("Özet", dikey);
        }

        /// <summary>Mutabakat özeti ve ana firmaya ekstre gönderimi (yazdırma/PDF, WhatsApp ve e-posta).</summary>
        public static UIElement MutabakatDetay(Kayit m, Uygulama app)
        {
            // cari is treated as possibly null below: WhatsApp uses cari?["telefon"], and the
            // e-mail button checks cari first.
            var cari = app.Bul("cari", m.Tam("cari_id"));
            var firma = app.Ayar("firma_adi", "");
            // One message text serves both the WhatsApp text and the e-mail body; an empty
            // firma_adi setting falls back to "Atölyemiz".
            string metin = (string.IsNullOrEmpty(firma) ? "Atölyemiz" : firma) + " · " + m.Metin("no") + " fason mutabakatı (" + Tr.TarihBicim(m["donem_bas"]) + " – " + Tr.TarihBicim(m["donem_bit"]) + "):\n" +
                "Matrah " + Tr.ParaBicim(m["matrah"], "₺") + ", KDV " + Tr.ParaBicim(m["kdv_tutari"], "₺") + ", tevkifat " + Tr.ParaBicim(m["tevkif_edilen_kdv"], "₺") + ", ödenecek " + Tr.ParaBicim(m["odenecek_tutar"], "₺") + ".\n" +
                "Ekstreyi kontrol edip onayınızı rica ederiz.";

            // The Kalan card turns red only above 0.009, so a residue below one kuruş, such as
            // 0.004, still reads as settled.
            var ista = Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Matrah", Tr.ParaBicim(m["matrah"], "₺"), "hesap", "mavi"),
                Ui.Istatistik("KDV / tevkifat", Tr.ParaBicim(m["kdv_tutari"], "₺") + " / " + Tr.ParaBicim(m["tevkif_edilen_kdv"], "₺"), "yuzde", "mor",
                    "Tevkifat %" + Tr.SayiKisa(m["tevkifat_yuzde"], 0)),
                Ui.Istatistik("Ödenecek", Tr.ParaBicim(m["odenecek_tutar"], "₺"), "para", "turuncu"),
                Ui.Istatistik("Kalan", Tr.ParaBicim(m["kalan"], "₺"), "cuzdan", m.Ondalik("kalan") > 0.009m ? "kirmizi" : "yesil",
                    "Tahsil: " + Tr.ParaBicim(m["tahsil_edilen"], "₺")),
            }, 2, 10, 0);

            var dikey = Ui.Dikey(10, ista);
            var gonderim = Cevir.Tarih(m["gonderim_tarihi"]);
            // The reminder appears only while durum is gonderildi and the send date is more than
            // three days before now; a send date that yields no value shows nothing.
            if (m.Metin("durum") == "gonderildi" && gonderim.HasValue && gonderim < Saat.Simdi.AddDays(-3))
                dikey.Children.Add(Ui.Uyari("Mutabakat 3 günden uzun süredir onay bekliyor; ana firmayı arayın.", "uyari"));

            var butonlar = new WrapPanel();
            var dugmeler = new List<Button>
            {
                Ui.Buton("Ekstreyi yazdır / PDF", "ikincil", "yazdir", () => Gezgin.Yazdir("mutabakat", m.Id, "mutabakat-ekstresi")),
                Ui.Buton("WhatsApp ile gönder", "hayalet", "whatsapp", () => Ileti.Baglanti(Whatsapp(cari?["telefon"], metin))),
            };
            // The e-mail link is added only when the customer has an address. Address, subject and
            // body are each URI-escaped, so spaces, newlines and & in the text survive inside the
            // mailto link.
            if (cari != null && !Cevir.Bos(cari["eposta"]))
                dugmeler.Add(Ui.Buton("E-posta ile gönder", "hayalet", "posta", () => Ileti.Baglanti("mailto:" + Uri.EscapeDataString(cari.Metin("eposta"))
                    + "?subject=" + Uri.EscapeDataString(m.Metin("no") + " fason mutabakatı") + "&body=" + Uri.EscapeDataString(metin))));
            foreach (Button b in dugmeler) { b.Margin = new Thickness(0, 0, 8, 6); butonlar.Children.Add(b); }
            dikey.Children.Add(butonlar);
            return Ui.Bolum("Mutabakat özeti", dikey);
        }

        /// <summary>Panodaki en acil 8 iş emrinin termin/tahmin listesi.</summary>
        public static object PanoTermin(Uygulama app)
        {
            // Takes the first eight entries in the order AcikIslerRiskli returns them.
            var liste = AcikIslerRiskli(app).Take(8).ToList();
            if (liste.Count == 0) return Ui.Bos("Açık iş emri yok.", "pano");
            var sutunlar = new[] { new TabloSutunu("İş emri", false, "1.4*"), new TabloSutunu("Ana firma", false, "1.6*"), new TabloSutunu("İlerleme", false, "1.2*"),
                new TabloSutunu("Termin"), new TabloSutunu("Tahmini bitiş"), new TabloSutunu("Risk") };
            // Rows are built from liste in the same order, so a selected row index i maps back to
            // liste[i] in onSecim.
            var satirlar = liste.Select(x => new object[] {
                Ui.IkiSatir(x.Ie.Metin("no"), app.GorunumAdi("model_karti", x.Ie.Tam("model_karti_id")), true),
                app.GorunumAdi("cari", x.Ie.Tam("cari_id")),
                Cubuk(x.Ie.Ondalik("ilerleme_yuzde"), Tr.SayiBicim(x.Ie["sevk_toplam"]) + " / " + Tr.SayiBicim(x.Ie["toplam_adet"])),
                Tr.TarihBicim(x.Ie["termin_tarihi"]), x.Tahmin.Tarih != null ? Tr.TarihBicim(x.Tahmin.Tarih) : "—", RiskRozet(x.Tahmin.Risk),
            }).ToList();
            TabloGorunumu g = Ui.Tablo(sutunlar, satirlar, onSecim: i => Gezgin.Ac("is_emri", liste[i].Ie.Id));
            var alt = Ui.Baglanti("Tüm termin riski raporu →", () => Gezgin.Rapor("termin-riski"));
            alt.Margin = new Thickness(14, 8, 14, 10);
            return Ui.Dikey(0, g, alt);
        }

        /// <summary>Panodaki aktif bantlar: bugünkü çıkış, günlük hedefe yüzdesi, saatlik hedef ve verim.</summary>
        public static object PanoBant(Uygulama app)
        {
            var bantlar = app.Listele("bant", new Kosul { ["aktif"] = 1 }, "kod ASC");
            if (bantlar.Count == 0) return Ui.Bos("Aktif bant tanımlı değil.", "fabrika");
            var satirlar = new List<object[]>();
            foreach (var b in bantlar)
            {
                var g = BantGunluk(app, b);
                // Percent of the daily target, rounded to a whole number: 450 out of 600 gives 75.
                // A target of 0 yields 0 instead of dividing.
                decimal yuzde = g.GunlukHedef > 0 ? Yuvarla((decimal)g.Cikis / g.GunlukHedef * 100, 0) : 0;
                decimal hedefVerim = b.Ondalik("hedef_verim_yuzde");
                // The " / target" part is left out when the daily target is 0.
                var cubuk = Cubuk(yuzde, Tr.SayiBicim(g.Cikis) + (g.GunlukHedef != 0 ? " / " + Tr.SayiBicim(g.GunlukHedef) : string.Empty), "yesil");
                cubuk.ToolTip = "Bugün çıkış / günlük hedef";
                // The efficiency badge is green at or above the line's target, or 70 when no
                // target is set. Below that it is yellow from 50, red above 0, and grey at 0 or
                // below. With no target, 65 is yellow and 40 is red.
                satirlar.Add(new object[] {
                    Ui.IkiSatir(b.Metin("kod"), b.Metin("ad"), true),
                    g.IsEmri?.Metin("no") ?? "—", cubuk, g.SaatlikHedef != 0 ? S(g.SaatlikHedef) : "—",
                    Ui.Rozet("%" + Tr.SayiKisa(g.Verim, 1), g.Verim >= (hedefVerim != 0 ? hedefVerim : 70) ? "yesil"
                        : g.Verim >= 50 ? "sari" : g.Verim > 0 ? "kirmizi" : "gri", true),
                });
            }
            var sut = new[] { new TabloSutunu("Bant", false, "1.1*"), new TabloSutunu("İş emri"), new TabloSutunu("Çıkış", false, "*", 80), new TabloSutunu("Saatlik", true),
                new TabloSutunu("Verim") };
            // There is one row per band in bantlar order, so the selection index opens bantlar[i].
            return Ui.Tablo(sut, satirlar, null, i => Gezgin.Ac("bant", bantlar[i].Id), "Kayıt bulunamadı.", true, null, false);
        }
    }
}
