/*
 * Sets up the garment sub-contract sewing sector for a shared application shell: its branding,
 * labels for the workshop entity, the behaviour hooks for each table and the screen scenarios.
 * Davranislar registers computed columns, defaults, before and after save and delete hooks, detail
 * panels and row colours by table name, and passes the actual work to Fb and FbArayuz. Many save
 * and delete hooks on dependent tables end by calling Fb.IsEmriYenile, so the work order's figures
 * are rebuilt whenever a cut sheet, production slip, waybill or quality record changes.
 * EkranSenaryolari draws on data already in the database, so it only yields scenarios for records
 * it can find.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace FasonBant;

/// <summary>
/// FasonBant — konfeksiyon fason dikim atölyesi.
/// </summary>
public sealed class FasonBantSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry joins a short key to a line of text with a '|' character, the same
    /// kind of key as Ikon.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "FasonBant",
        AsciiAd = "FasonBant",
        UrunKodu = "FB",
        Sektor = "Konfeksiyon ve Fason Tekstil Atölyeleri",
        Slogan = "İş emri, asorti, bant adedi, fire ve fason mutabakatı tek yerde",
        Renk = "#9d174d",
        Ikon = "makas",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "izgara|Renk × beden asorti matrisi, oranla otomatik dağıtım ve kesim föyü",
            "fabrika|Barkodla bant adet girişi; kesilen adedi aşan giriş engellenir",
            "saat|SMV tabanlı işçilik teklifi, bant verimi ve termin riski tahmini",
            "fis|İrsaliye eşleştirme, fire sorumluluğu ve KDV tevkifatlı mutabakat",
            "kullanicilar|Puantaj, parça başı ücret, asgari ücret tamamlaması ve 270 saat mesai sınırı",
        },
    };

    /// <summary>
    /// Repeats the Slogan text with a closing period.
    /// </summary>
    public override string GirisBasligi
        => "İş emri, asorti, bant adedi, fire ve fason mutabakatı tek yerde.";

    public override string FirmaEtiketi => "Atölye";
    public override string FirmaOrnegi => "Örn. Yıldız Konfeksiyon Fason Dikim Atölyesi";
    public override string DemoFirmaAdi => "Yıldız Konfeksiyon Fason Dikim Atölyesi";

    /// <summary>
    /// Hooks are keyed by table name. The cari balance column yields null, not zero, when
    /// Fb.ParaGorur returns false, so the value is withheld instead of being shown as an empty
    /// balance.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ---------- Cari ----------
        d.Sanal("cari", "bakiye", (k, app) => Fb.ParaGorur(app) ? (object)Fb.CariBakiye(app, k.Id) : null);
        d.DetayEk("cari", (k, app) => FbArayuz.CariDetay(k, app));
        // Blacklisted accounts show red and passive ones grey. Null leaves the default colour.
        d.SatirRengi("cari", (k, _) => k.Metin("durum") switch
        {
            "kara_liste" => "kirmizi",
            "pasif" => "gri",
            _ => null,
        });

        // ---------- ModelKarti ----------
        d.Varsayilan("model_karti", "dakika_maliyeti", app => app.SektorAyar("dakika_maliyeti", 6.1m));
        // This default and the dakika_maliyeti default above read the sector setting first and
        // fall back to 15 and 6.1.
        d.Varsayilan("model_karti", "kar_yuzde", app => app.SektorAyar("kar_yuzde", 15));
        d.KaydetSonra("model_karti", (k, _, app, _) => Fb.ModelSonra(k, app));
        d.DetayEk("model_karti", (k, app) => FbArayuz.ModelDetay(k, app));
        // Red takes precedence over grey. A price of 10 with a margin of -3 shows red even when
        // the model is passive. A price of 0 never shows red, whatever the margin.
        d.SatirRengi("model_karti", (k, _) =>
            k.Ondalik("satis_iscilik_fiyati") > 0 && k.Ondalik("marj_yuzde") < 0 ? "kirmizi" :
            k.Metin("durum") == "pasif" ? "gri" : null);

        // ---------- IsEmri ----------
        d.Sanal("is_emri", "tahmini_bitis", (k, app) => Fb.TerminTahmin(app, k).Tarih);
        // The old record is passed in so the check can compare it with the new values.
        d.KaydetOnce("is_emri", (k, eski, app, _) => Fb.IsEmriOnce(k, eski, app));
        d.KaydetSonra("is_emri", (k, _, app, _) => Fb.IsEmriYenile(app, k.Id));
        d.DetayEk("is_emri", (k, app) => FbArayuz.IsEmriDetay(k, app));
        // Action 1 is offered only while the work order's status is one of Fb.AcikDurumlar.
        d.IslemKosulu("is_emri", 1, (k, _) => Fb.AcikDurumlar.Contains(k.Metin("durum")));
        d.SatirRengi("is_emri", (k, app) =>
        {
            // Cancelled orders return before Fb.TerminTahmin runs, so no forecast is computed for
            // them.
            if (k.Metin("durum") == "iptal") return "gri";
            var risk = Fb.TerminTahmin(app, k).Risk;
            // Only the two risk levels that map to colours pass through. Any other result gives
            // the default colour.
            return risk is "kirmizi" or "sari" ? risk : null;
        });

        // ---------- KesimFoyu ----------
        d.KaydetOnce("kesim_foyu", (k, eski, app, kalemler) => Fb.KesimOnce(k, eski, app, kalemler));
        d.KaydetSonra("kesim_foyu", (k, eski, app, _) => Fb.KesimYenile(app, k, eski));
        // Deleting a cut sheet rebuilds the totals of the work order it pointed to.
        d.SilSonra("kesim_foyu", (k, app) => Fb.IsEmriYenile(app, k.Tam("is_emri_id")));
        d.DetayEk("kesim_foyu", (k, app) => FbArayuz.KesimDetay(k, app));

        // ---------- Bant ----------
        d.Sanal("bant", "bugun_cikis", (k, app) =>
            app.Db.DegerTam("SELECT COALESCE(SUM(`cikis_adet`),0) FROM `uretim_fisi` WHERE `bant_id` = ? AND `tarih` = ?",
                k.Id, Tr.Bugun()));

        // ---------- Personel ----------
        d.Sanal("personel", "yas", (k, _) => Fb.Yas(k["dogum_tarihi"]));
        d.KaydetOnce("personel", (k, eski, app, _) => Fb.PersonelOnce(k, eski, app));
        d.DetayEk("personel", (k, app) => FbArayuz.PersonelDetay(k, app));
        d.SatirRengi("personel", (k, _) =>
        {
            if (k.Metin("durum") == "ayrildi") return "gri";
            // Non-citizen staff turn red when their permit end day is on or before today plus 30
            // days. The dates are compared as strings with ordinal order.
            if (k.Metin("uyruk") != "tc" && !Cevir.Bos(k["calisma_izni_bitis"])
                && string.CompareOrdinal(Fb.Gun(k["calisma_izni_bitis"]), Tr.TarihEkle(Tr.Bugun(), 30)) <= 0)
                return "kirmizi";
            var yas = Fb.Yas(k["dogum_tarihi"]);
            // The pattern fails for a null age, so a missing birth date gives no colour.
            return yas is < 18 ? "sari" : null;
        });

        // ---------- UretimFisi ----------
        d.Varsayilan("uretim_fisi", "saat_dilimi", _ => Fb.SaatDilimiSimdi());
        d.KaydetOnce("uretim_fisi", (k, eski, app, kalemler) => Fb.UretimOnce(k, eski, app, kalemler));
        d.KaydetSonra("uretim_fisi", (k, eski, app, _) => Fb.UretimYenile(app, k, eski));
        d.SilOnce("uretim_fisi", (k, app) =>
        {
            // Slips in an approved earnings period can only be deleted by a user for whom
            // Fb.Yonetici is true.
            if (k.Tam("kilitli") == 1 && !Fb.Yonetici(app))
                throw new Hata("Kilitli üretim fişi silinemez (onaylı hakediş dönemi).");
            // This check runs after the lock check, so a bant-role user cannot delete a past slip
            // even when it is unlocked.
            if (app.Kimlik.Rol == "bant" && Fb.Gun(k["tarih"]) != Tr.Bugun())
                throw new Hata("Bant girişçisi yalnızca bugünün fişlerini silebilir.");
        });
        d.SilSonra("uretim_fisi", (k, app) => Fb.IsEmriYenile(app, k.Tam("is_emri_id")));
        // Bant-role users see only slips dated today or later. For every other role, null adds no
        // filter.
        d.ListeKosul("uretim_fisi", app => app.Kimlik.Rol == "bant" ? new Kosul { ["tarih >="] = ":bugun" } : null);
        // Locked slips stay grey whatever their efficiency. An efficiency above 0 and below 50
        // shows yellow, so a value of 0 stays uncoloured.
        d.SatirRengi("uretim_fisi", (k, _) =>
            k.Tam("kilitli") == 1 ? "gri" :
            k.Ondalik("verim_yuzde") > 0 && k.Ondalik("verim_yuzde") < 50 ? "sari" : null);

        // ---------- Irsaliye ----------
        d.KaydetOnce("irsaliye", (k, eski, app, kalemler) => Fb.IrsaliyeOnce(k, eski, app, kalemler));
        d.KaydetSonra("irsaliye", (k, eski, app, _) => Fb.IrsaliyeYenile(app, k, eski));
        d.SilOnce("irsaliye", (k, _) =>
        {
            // A waybill already tied to a reconciliation must be removed from it before it can be
            // deleted.
            if (!Cevir.Bos(k["mutabakat_id"]))
                throw new Hata("Mutabakata bağlı irsaliye silinemez; önce mutabakattan çıkarın.");
        });
        // TamVeyaNull is used here because a waybill can have no work order.
        d.SilSonra("irsaliye", (k, app) => Fb.IsEmriYenile(app, k.TamVeyaNull("is_emri_id")));
        d.SatirRengi("irsaliye", (k, _) =>
            k.Metin("e_irsaliye_durum") == "red" ? "kirmizi" :
            k.Metin("yon") == "gelen" && k.Metin("eslesme_durumu") == "acik" ? "sari" : null);

        // ---------- KaliteKontrol ----------
        d.KaydetOnce("kalite_kontrol", (k, eski, app, _) => Fb.KkOnce(k, eski, app));
        d.KaydetSonra("kalite_kontrol", (k, eski, app, _) =>
        {
            // The current work order is always rebuilt. When the record has moved to another
            // order, the old order is rebuilt too, so neither keeps stale totals.
            Fb.IsEmriYenile(app, k.Tam("is_emri_id"));
            if (eski is not null && eski.Tam("is_emri_id") != k.Tam("is_emri_id"))
                Fb.IsEmriYenile(app, eski.Tam("is_emri_id"));
        });
        d.SilOnce("kalite_kontrol", (k, _) =>
        {
            if (!Cevir.Bos(k["mutabakat_id"]))
                throw new Hata("Mutabakatta kesinti olarak kullanılan fire kaydı silinemez.");
        });
        d.SilSonra("kalite_kontrol", (k, app) => Fb.IsEmriYenile(app, k.Tam("is_emri_id")));
        // Failed inspections show red. Waste charged to the workshop that is not yet deducted in a
        // reconciliation shows yellow.
        d.SatirRengi("kalite_kontrol", (k, _) =>
            k.Metin("karar") is "kaldi_tamir" or "kaldi_ayiklama" ? "kirmizi" :
            k.Metin("fire_sorumlusu") == "atolye" && k.Tam("fire_adet") > 0 && Cevir.Bos(k["mutabakat_id"]) ? "sari" : null);

        // ---------- Puantaj ----------
        d.KaydetOnce("puantaj", (k, eski, app, _) => Fb.PuantajOnce(k, eski, app));
        d.SilOnce("puantaj", (k, app) =>
        {
            // Locked timesheet rows follow the same rule as locked production slips.
            if (k.Tam("kilitli") == 1 && !Fb.Yonetici(app))
                throw new Hata("Kilitli puantaj silinemez (onaylı hakediş dönemi).");
        });
        d.SatirRengi("puantaj", (k, _) =>
            k.Metin("durum") is "gelmedi" or "ucretsiz_izin" ? "kirmizi" :
            k.Ondalik("fazla_mesai_saat") > 0 ? "sari" : null);

        // ---------- PersonelHakedis ----------
        d.Varsayilan("personel_hakedis", "donem", _ => Fb.OncekiDonem());
        d.KaydetOnce("personel_hakedis", (k, eski, app, _) => Fb.HakedisOnce(k, eski, app));
        d.KaydetSonra("personel_hakedis", (k, _, app, _) => Fb.HakedisSonra(k, app));
        d.SilOnce("personel_hakedis", (k, app) =>
        {
            // Only drafts can be deleted freely. Any other status needs Fb.Yonetici.
            if (k.Metin("durum") != "taslak" && !Fb.Yonetici(app))
                throw new Hata("Onaylanmış hakediş silinemez.");
        });
        // Any text in uyarilar, whatever it says, marks the row yellow.
        d.SatirRengi("personel_hakedis", (k, _) => Cevir.Bos(k["uyarilar"]) ? null : "sari");

        // ---------- KasaHareket ----------
        d.KaydetOnce("kasa_hareket", (k, eski, app, _) => Fb.KasaOnce(k, eski, app));
        d.KaydetSonra("kasa_hareket", (k, eski, app, _) => Fb.KasaSonra(k, eski, app));
        // After a delete, KasaSonra runs with null as the new-state argument, so a single method
        // handles both save and delete.
        d.SilSonra("kasa_hareket", (k, app) => Fb.KasaSonra(k, null, app));
        d.SatirRengi("kasa_hareket", (k, _) =>
            k.Metin("cek_durumu") == "karsiliksiz" ? "kirmizi" :
            k.Ondalik("giris") > 0 ? "yesil" : null);

        // ---------- Mutabakat ----------
        d.Varsayilan("mutabakat", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        // The kdv_orani default above falls back to 20 when the sector setting is absent.
        d.KaydetOnce("mutabakat", (k, eski, app, kalemler) => Fb.MutabakatOnce(k, eski, app, kalemler));
        d.KaydetSonra("mutabakat", (k, eski, app, kalemler) => Fb.MutabakatSonra(k, eski, app, kalemler));
        d.SilOnce("mutabakat", (k, app) => Fb.MutabakatSilOnce(k, app));
        d.DetayEk("mutabakat", (k, app) => FbArayuz.MutabakatDetay(k, app));
        // Disputed reconciliations show red, sent ones yellow and paid ones green.
        d.SatirRengi("mutabakat", (k, _) => k.Metin("durum") switch
        {
            "itiraz" => "kirmizi",
            "gonderildi" => "sari",
            "odendi" => "yesil",
            _ => null,
        });

        // ---------- Pano ----------
        d.PanoOzel(5, FbArayuz.PanoTermin);
        d.PanoOzel(6, FbArayuz.PanoBant);

        // ---------- Raporlar ----------
        d.Rapor("is-emri-durum", FbRaporlar.IsEmriDurum);
        d.Rapor("termin-riski", FbRaporlar.Termin);
        d.Rapor("personel-performans", FbRaporlar.Personel);
        d.Rapor("cari-yaslandirma", FbRaporlar.Yaslandirma);

        // ---------- Belgeler ----------
        d.BelgeKosulu("demet-etiketleri", (k, _) => k.Tam("toplam_kesilen") > 0);
        // The label document is offered only when toplam_kesilen is above 0, set by the
        // BelgeKosulu call above.
        d.BelgeYaz("is-emri-foyu", FbBelgeler.IsEmriFoyu);
        d.BelgeYaz("demet-etiketleri", FbBelgeler.DemetEtiketleri);
        d.BelgeYaz("mutabakat-ekstresi", FbBelgeler.MutabakatEkstresi);
        d.BelgeYaz("ucret-pusulasi", FbBelgeler.UcretPusulasi);

        // ---------- Menü sayfaları ----------
        d.Sayfa("asorti", AsortiSayfasi.Ciz);
        d.Sayfa("hizli-adet", HizliAdetSayfasi.Ciz);
        d.Sayfa("eslestirme", EslestirmeSayfasi.Ciz);
        d.Sayfa("ay-sonu", AySonuSayfasi.Ciz);

        // ---------- Demo ----------
        d.Demo(FbDemo.Yukle);

        // ---------- Sınama ----------
        FbTestler.Kaydet(d);
    }

    /// <summary>
    /// Scenarios come from existing records, so an empty database yields only the month-end page
    /// and the report scenarios.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Bir aktif iş emri üzerinden asorti ve hızlı giriş sayfaları.
        var ie = app.Listele("is_emri", new Kosul { ["durum"] = new[] { "dikimde", "utu_paket", "kismi_sevk" } },
            "termin_tarihi ASC", 1).FirstOrDefault();
        // The active order with the earliest due date drives the asorti scenarios, one plain and
        // one with g set to "atolyede", and the quick-entry scenario.
        if (ie is not null)
        {
            yield return new EkranSenaryosu("sayfa-asorti-is-emri", "s:asorti", new { id = ie.Id });
            yield return new EkranSenaryosu("sayfa-asorti-atolyede", "s:asorti", new { id = ie.Id, g = "atolyede" });
            yield return new EkranSenaryosu("sayfa-hizli-adet-is-emri", "s:hizli-adet", new { id = ie.Id });
        }
        // An account with the short name "Mavi Kıyı" is tried first. Otherwise the lowest-id
        // main-company account is used.
        var cari = app.Listele("cari", new Kosul { ["kisa_ad"] = "Mavi Kıyı" }, "id ASC", 1).FirstOrDefault()
                   ?? app.Listele("cari", new Kosul { ["tur"] = "ana_firma" }, "id ASC", 1).FirstOrDefault();
        if (cari is not null)
            yield return new EkranSenaryosu("sayfa-eslestirme-cari", "s:eslestirme", new { cari = cari.Id });
        var fasoncu = app.Listele("cari", new Kosul { ["tur"] = "fasoncu" }, "id ASC", 1).FirstOrDefault();
        // The subcontractor scenario sets bas to 40 days before today, so the matching page opens
        // on that recent window.
        if (fasoncu is not null)
            yield return new EkranSenaryosu("sayfa-eslestirme-fasoncu", "s:eslestirme",
                new { cari = fasoncu.Id, bas = Tr.TarihEkle(Tr.Bugun(), -40) });
        // The period is formatted as yyyy-MM with the invariant culture, so it stays the same
        // whatever the thread culture.
        yield return new EkranSenaryosu("sayfa-ay-sonu-bu-ay", "s:ay-sonu", new { donem = Saat.Bugun.ToString("yyyy-MM", CultureInfo.InvariantCulture) });
        yield return new EkranSenaryosu("rapor-is-emri-durum-tum", "r:is-emri-durum", new { tum = "1" });
    }
}
