/*
 * Registers behaviour tests for size-ratio distribution, cutting and production slips, shipment
 * reconciliation, piece-rate pay and attendance limits. Each test writes records and their line
 * items through app.Kaydet, reads the stored rows back with Bul or Kalemler, and checks derived
 * fields with Dogrula. Engellendi detects rejections by turning a thrown Hata into true. TestModel
 * supplies a two-operation model card, and Gun builds yyyy-MM-dd dates relative to Saat.Bugun.
 * Within a test the steps build on each other, so later assertions depend on the quantities, links
 * and statuses saved before them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace FasonBant;

/// <summary>Fason üretim akışının davranış testleri.</summary>
public static class FbTestler
{
    /// <summary>
    /// Used for every date and year string built here, so the yyyy-MM-dd text and year digits do
    /// not change with the current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Passed as the options argument to every app.Kaydet call in this class.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    /// <summary>
    /// Offset in days from Saat.Bugun; for example Gun(-30) is the date 30 days ago and Gun(10) is
    /// 10 days ahead.
    /// </summary>
    private static string Gun(int fark) =>
        Saat.Bugun.AddDays(fark).ToString("yyyy-MM-dd", Inv);

    /// <summary>İşlem <see cref="Hata"/> fırlatarak reddedilirse true döner.</summary>
    private static bool Engellendi(Action fn)
    {
        // Only Hata counts as a rejection; any other exception type escapes and fails the test
        // instead of being reported as blocked.
        try
        {
            fn();
        }
        catch (Hata)
        {
            return true;
        }
        // Reached only when fn finished without throwing, meaning the operation was accepted.
        return false;
    }

    /// <summary>
    /// Registers five independent test bodies with d; each lambda receives the app instance that it
    /// reads from and writes to.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // Pure calculation test; it writes nothing and only calls Fb helpers.
        d.Test("Asorti oranla dağıtım: taban + kalan en yüksek oranlı bedenden", app =>
        {
            // Total ratio is 6, so 1000 × r / 6 floors to 166, 333, 333 and 166, which sum to 998;
            // the expected values put the 2 leftover pieces on M and L, the ratio-2 sizes.
            var dagitim = Fb.AsortiDagit(1000, new[]
            {
                new KeyValuePair<string, long>("S", 1),
                new KeyValuePair<string, long>("M", 2),
                new KeyValuePair<string, long>("L", 2),
                new KeyValuePair<string, long>("XL", 1),
            });
            app.Dogrula(dagitim["S"] == 166 && dagitim["M"] == 334 && dagitim["L"] == 334 && dagitim["XL"] == 166 && dagitim.Count == 4,
                "Beklenen 166/334/334/166, bulunan: " + Json(dagitim));
            // 7 over three equal ratios floors to 2 each with 1 left; the check asserts only the
            // sum of 7 and a spread of at most 1, so it does not fix which size gets the extra
            // piece.
            var esit = Fb.AsortiDagit(7, new[]
            {
                new KeyValuePair<string, long>("36", 1),
                new KeyValuePair<string, long>("38", 1),
                new KeyValuePair<string, long>("40", 1),
            });
            app.Dogrula(esit.Values.Sum() == 7 && esit.Values.Max() - esit.Values.Min() <= 1,
                "Eşit oranda 7 adet 3/2/2 dağılmalı: " + Json(esit));
            // Expected values are a sample of 80 and an acceptance number of 5, as the message
            // states.
            var (orneklem, kabul) = Fb.Aql(1200, "a25");
            app.Dogrula(orneklem == 80 && kabul == 5, "AQL 2.5, lot 1200: örneklem 80 / kabul 5 olmalı, bulunan " + orneklem + "/" + kabul);
        });

        // Follows one work order from cutting through line output to over-cut and off-assortment
        // rejections.
        d.Test("Kesilen adedi aşan bant girişi reddedilir; bant çıkışı, ücret kopyası ve durum güncellenir", app =>
        {
            // Takes the first existing records of each kind, so the test assumes at least one
            // ana_firma cari, one bant and one aktif personel are already present.
            var cari = app.Listele("cari", new Kosul { ["tur"] = "ana_firma" }, "id ASC", 1)[0];
            var (modelId, opIlk, opSon) = TestModel(app, cari.Id);
            var bant = app.Listele("bant", new Kosul(), "id ASC", 1)[0];
            var pid = app.Listele("personel", new Kosul { ["durum"] = "aktif" }, "id ASC", 1)[0].Id;
            // One line item: 100 pieces in Siyah/M, due in 10 days, assigned to the chosen line.
            var ie = app.Kaydet("is_emri", new Kayit
            {
                ["cari_id"] = cari.Id,
                ["model_karti_id"] = modelId,
                ["termin_tarihi"] = Gun(10),
                ["bant_id"] = bant.Id,
            }, null, new[] { new Kayit { ["renk"] = "Siyah", ["beden"] = "M", ["siparis_adet"] = 100 } }, S);
            // 50 layers with size ratio 2 for Siyah/M; the assertion below expects this to yield
            // 100 cut pieces.
            app.Kaydet("kesim_foyu", new Kayit
            {
                ["is_emri_id"] = ie,
                ["tarih"] = Tr.Bugun(),
                ["pastal_boyu_m"] = 3,
                ["kat_sayisi"] = 50,
            }, null, new[] { new Kayit { ["renk"] = "Siyah", ["beden"] = "M", ["beden_oran"] = 2 } }, S);
            // The work order has a single line item, so index 0 is the Siyah/M line.
            var kalem = app.Kalemler("is_emri", ie)[0];
            app.Dogrula(kalem.Tam("kesilen_adet") == 100, "Kesilen adet 50 kat × 2 = 100 olmalı, bulunan: " + kalem.Metin("kesilen_adet"));
            app.Dogrula(app.Bul("is_emri", ie).Metin("durum") == "kesimde", "Kesimden sonra durum \"kesimde\" olmalı.");

            // The first-operation row carries no colour or size, while the last-operation row
            // names Siyah/M; only the latter is expected to count as line output.
            var fis = app.Kaydet("uretim_fisi", new Kayit
            {
                ["tarih"] = Tr.Bugun(),
                ["saat_dilimi"] = "tam_gun",
                ["bant_id"] = bant.Id,
                ["is_emri_id"] = ie,
            }, null, new[]
            {
                new Kayit { ["personel_id"] = pid, ["model_operasyon_id"] = opIlk, ["adet"] = 90 },
                new Kayit { ["personel_id"] = pid, ["model_operasyon_id"] = opSon, ["renk"] = "Siyah", ["beden"] = "M", ["adet"] = 80 },
            }, S);
            // Re-read because the slip save is expected to have updated the work order's total and
            // status.
            var ie2 = app.Bul("is_emri", ie);
            app.Dogrula(ie2.Tam("uretilen_toplam") == 80 && ie2.Metin("durum") == "utu_paket",
                "Son operasyon 80 adet bant çıkışı olmalı ve durum ütü-paket: " + ie2.Metin("uretilen_toplam") + " / " + ie2.Metin("durum"));

            // With smv_dk 0.5 on both operations from TestModel, earned minutes are 90 × 0.5 + 80
            // × 0.5 = 45 + 40 = 85.
            var f = app.Bul("uretim_fisi", fis);
            // The expected amount is the 85 earned minutes at the dakika_ucreti sector setting, with
            // 0.34 as the fallback, rounded to 2 decimals as the code does.
            var ucret = Fb.Yuvarla(85m * app.SektorAyarOndalik("dakika_ucreti", 0.34m), 2);
            app.Dogrula(Math.Abs(f.Ondalik("toplam_kazanilan_dk") - 85m) < 0.01m && Math.Abs(f.Ondalik("toplam_tutar") - ucret) < 0.01m,
                "Kazanılan dk 85 ve parça başı " + Tr.SayiKisa(ucret, 2) + " olmalı: " + f.Metin("toplam_kazanilan_dk") + " / " + f.Metin("toplam_tutar"));

            // Kayıtlı fiş satırları birim ücreti fişe kopyalar; operasyon ücreti değişirse tutarlar sessizce kaymaz.
            app.Db.Guncelle("model_operasyon", new Kayit { ["birim_ucret"] = 99 }, opSon);
            // Re-saves the same slip after the operation price was set to 99 directly through Db;
            // the total must still equal ucret, so the price stored on the slip rows must be used
            // rather than the changed operation price.
            app.Kaydet("uretim_fisi", new Kayit { ["calisan_personel_sayisi"] = 3 }, fis, null, S);
            app.Dogrula(Math.Abs(app.Bul("uretim_fisi", fis).Ondalik("toplam_tutar") - ucret) < 0.01m,
                "Kayıtlı fişteki birim ücret, operasyon fiyatı değişince değişmemeli.");

            // 80 + 30 = 110 adet, kesilen 100 adedi aşar.
            var redd = Engellendi(() => app.Kaydet("uretim_fisi", new Kayit
            {
                ["tarih"] = Tr.Bugun(),
                ["saat_dilimi"] = "mesai",
                ["bant_id"] = bant.Id,
                ["is_emri_id"] = ie,
            }, null, new[] { new Kayit { ["personel_id"] = pid, ["model_operasyon_id"] = opSon, ["renk"] = "Siyah", ["beden"] = "M", ["adet"] = 30 } }, S));
            // If the first fis had not been saved with 80 pieces, this 30-piece slip would stay
            // under the cut quantity and the check would fail.
            app.Dogrula(redd, "80 + 30 = 110 adet, kesilen 100 adedi aştığı için reddedilmeliydi.");
            // Asortide olmayan renk-beden satırı da reddedilir.
            redd = Engellendi(() => app.Kaydet("uretim_fisi", new Kayit
            {
                ["tarih"] = Tr.Bugun(),
                ["saat_dilimi"] = "mesai",
                ["bant_id"] = bant.Id,
                ["is_emri_id"] = ie,
            }, null, new[] { new Kayit { ["personel_id"] = pid, ["model_operasyon_id"] = opSon, ["renk"] = "Mor", ["beden"] = "M", ["adet"] = 1 } }, S));
            // Mor/M has no cut line on this work order, so even a quantity of 1 must be refused.
            app.Dogrula(redd, "Asortide olmayan renk-beden girişi reddedilmeliydi.");
        });

        // Uses a fresh cari with withholding enabled and a waste charge of 50 per piece, so the
        // expected totals do not depend on existing data.
        d.Test("Mutabakat: yalnız onaylı atölye firesi kesilir, KDV tevkifatı hesaplanır, irsaliye ikinci kez bağlanamaz", app =>
        {
            var cariId = app.Kaydet("cari", new Kayit
            {
                ["unvan"] = "Test Ana Firma A.Ş.",
                ["tur"] = "ana_firma",
                ["tevkifat_uygulanir"] = 1,
                ["fire_birim_bedeli"] = 50,
                ["vade_gun"] = 30,
            }, null, null, S);
            // Only the model id is needed here; the operation ids are discarded.
            var (modelId, _, _) = TestModel(app, cariId);
            // The labour price of 20 per piece is the basis of the 100 × 20 = 2000 gross amount
            // used below.
            var ie = app.Kaydet("is_emri", new Kayit
            {
                ["cari_id"] = cariId,
                ["model_karti_id"] = modelId,
                ["termin_tarihi"] = Gun(5),
                ["birim_iscilik_fiyati"] = 20,
            }, null, new[] { new Kayit { ["renk"] = "Beyaz", ["beden"] = "L", ["siparis_adet"] = 100 } }, S);
            // Gelen kesimli parça 100 adet; %2 toleransla en çok 102 adet sevk edilebilir.
            app.Kaydet("irsaliye", new Kayit
            {
                ["tur"] = "kesimli_parca_girisi",
                ["cari_id"] = cariId,
                ["is_emri_id"] = ie,
                ["tarih"] = Tr.Bugun(),
            }, null, new[] { new Kayit { ["kalem_turu"] = "urun", ["renk"] = "Beyaz", ["beden"] = "L", ["miktar"] = 100 } }, S);
            // 100 shipped is within the 102 allowed, so this save must succeed, and its id is the
            // note reconciled later.
            var sevk = app.Kaydet("irsaliye", new Kayit
            {
                ["tur"] = "musteriye_sevk",
                ["cari_id"] = cariId,
                ["is_emri_id"] = ie,
                ["tarih"] = Tr.Bugun(),
            }, null, new[] { new Kayit { ["kalem_turu"] = "urun", ["renk"] = "Beyaz", ["beden"] = "L", ["miktar"] = 100 } }, S);
            // Sevk ships another 10, bringing the total to 110, which is above 102.
            var fazlaSevkEngellendi = Engellendi(Sevk);
            app.Dogrula(fazlaSevkEngellendi, "Gelen kesimli 100 adede karşı 110 adet sevk (tolerans %2) reddedilmeliydi.");

            // 3 onaylı atölye firesi + 2 onaylı ana firma kumaş firesi + 4 onaysız atölye firesi.
            var onayli = FireKaydi("atolye", 1, 3);
            FireKaydi("ana_firma_kumas", 1, 2);
            var onaysiz = FireKaydi("atolye", 0, 4);

            // Son 30 günün mutabakatı: matrah 100 × 20 = 2000 − 3 fire × 50 = 1850.
            var id = Fb.MutabakatOlustur(app, cariId, new[] { sevk }, Gun(-30), Tr.Bugun());
            var m = app.Bul("mutabakat", id);
            // Read from the saved record so the expected VAT follows whatever rate the
            // reconciliation stored.
            var oran = m.Ondalik("kdv_orani");
            var matrah = 1850m;
            var kdv = Fb.Yuvarla(matrah * oran / 100m, 2);
            // The withholding share comes from the tevkifat_yuzde setting, 70 if unset; at, for
            // example, a rate of 20, kdv = 370, tevkif = 259 and the payable amount is 1850 + 370
            // − 259 = 1961.
            var tevkif = Fb.Yuvarla(kdv * app.SektorAyarOndalik("tevkifat_yuzde", 70m) / 100m, 2);
            app.Dogrula(Math.Abs(m.Ondalik("matrah") - matrah) < 0.01m,
                "Matrah " + Tr.SayiKisa(matrah, 2) + " olmalı (yalnız 3 onaylı atölye firesi kesilir), bulunan: " + m.Metin("matrah"));
            app.Dogrula(Math.Abs(m.Ondalik("tevkif_edilen_kdv") - tevkif) < 0.01m && Math.Abs(m.Ondalik("odenecek_tutar") - (matrah + kdv - tevkif)) < 0.01m,
                "Tevkifat " + Tr.SayiKisa(tevkif, 2) + " ve ödenecek " + Tr.SayiKisa(matrah + kdv - tevkif, 2) + " olmalı: " + m.Metin("tevkif_edilen_kdv") + " / " + m.Metin("odenecek_tutar"));
            // The approved workshop waste must carry this reconciliation's id, while the
            // unapproved one's link must stay empty.
            app.Dogrula(app.Bul("irsaliye", sevk).Tam("mutabakat_id") == id && app.Bul("kalite_kontrol", onayli).Tam("mutabakat_id") == id && Cevir.Bos(app.Bul("kalite_kontrol", onaysiz)["mutabakat_id"]),
                "İrsaliye ve onaylı fire mutabakata bağlanmalı, onaysız fire bağlanmamalı.");
            // TekrarMutabakat reuses the already reconciled dispatch note. Linking a note to a
            // second reconciliation must be refused.
            var ikinciMutabakat = Engellendi(TekrarMutabakat);
            app.Dogrula(ikinciMutabakat, "Aynı irsaliye ikinci bir mutabakata bağlanamamalı.");

            // Marks the reconciliation approved before the payment is recorded against it.
            app.Kaydet("mutabakat", new Kayit { ["durum"] = "onaylandi" }, id, null, S);
            // Pays exactly the stored payable amount, so the remaining balance is expected to
            // reach zero.
            app.Kaydet("kasa_hareket", new Kayit
            {
                ["tarih"] = Tr.Bugun(),
                ["tur"] = "tahsilat",
                ["cari_id"] = cariId,
                ["mutabakat_id"] = id,
                ["tutar"] = m.Ondalik("odenecek_tutar"),
                ["odeme_sekli"] = "havale_eft",
            }, null, null, S);
            // m still holds the values read before the payment, so it is read again.
            m = app.Bul("mutabakat", id);
            // Also checks the overall account balance of the new cari through Fb.CariBakiye, not
            // just the reconciliation's own remainder.
            app.Dogrula(m.Metin("durum") == "odendi" && Math.Abs(m.Ondalik("kalan")) < 0.01m && Math.Abs(Fb.CariBakiye(app, cariId)) < 0.01m,
                "Tam tahsilattan sonra mutabakat \"ödendi\", kalan ve cari bakiye 0 olmalı: " + m.Metin("durum") + " / " + m.Metin("kalan"));

            // Local functions capture app, cariId, ie and sevk; C# allows them to be called above
            // their declaration.
            void Sevk()
            {
                app.Kaydet("irsaliye", new Kayit
                {
                    ["tur"] = "musteriye_sevk",
                    ["cari_id"] = cariId,
                    ["is_emri_id"] = ie,
                    ["tarih"] = Tr.Bugun(),
                }, null, new[] { new Kayit { ["kalem_turu"] = "urun", ["renk"] = "Beyaz", ["beden"] = "L", ["miktar"] = 10 } }, S);
            }
            // Each call saves a final-inspection record for Beyaz/L on the same work order with 1
            // defective piece and returns the new record id.
            long FireKaydi(string sorumlu, int onay, int fire) => app.Kaydet("kalite_kontrol", new Kayit
            {
                ["tarih"] = Tr.Bugun(),
                ["kontrol_turu"] = "son_kontrol",
                ["is_emri_id"] = ie,
                ["renk"] = "Beyaz",
                ["beden"] = "L",
                ["lot_adet"] = 100,
                ["hatali_adet"] = 1,
                ["fire_adet"] = fire,
                ["fire_sorumlusu"] = sorumlu,
                ["musteri_onayli"] = onay,
            }, null, null, S);
            // The period runs from the start of the month to today, and its line points at the
            // sevk note already tied to the first reconciliation.
            void TekrarMutabakat() => app.Kaydet("mutabakat", new Kayit
            {
                ["cari_id"] = cariId,
                ["yon"] = "alacak",
                ["donem_bas"] = Tr.AyBasi(),
                ["donem_bit"] = Tr.Bugun(),
            }, null, new[] { new Kayit { ["irsaliye_id"] = sevk, ["aciklama"] = "Tekrar", ["sevk_adet"] = 100, ["birim_fiyat"] = 20 } }, S);
        });

        // Creates a piece-rate worker with no piece-rate output, so all pay comes from overtime
        // and the minimum-wage top-up.
        d.Test("Parça başı hakediş: fazla mesai %50 zamlı, asgari ücret tamamlaması", app =>
        {
            // 28075.5 is used only when the asgari_net_ucret setting is absent.
            var asgari = app.SektorAyarOndalik("asgari_net_ucret", 28075.5m);
            // Builds a period string such as "2031-03" for the year after the current one.
            var donem = (Saat.Bugun.Year + 1).ToString(Inv) + "-03";
            // Only the period start is used, as the attendance date.
            var (bas, _) = Fb.DonemAralik(donem);
            var pid = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = "Test Parça Başı",
                ["gorev"] = "duz_makineci",
                ["uyruk"] = "tc",
                ["durum"] = "aktif",
                ["dogum_tarihi"] = Fb.T(Saat.Bugun.AddYears(-30)),
                ["ise_giris_tarihi"] = Gun(-400),
                ["ucret_tipi"] = "parca_basi",
                ["aylik_net_ucret"] = asgari,
            }, null, null, S);
            // 08:00-19:00, 60 dk mola → 10 saat: 7,5 normal + 2,5 fazla mesai, %50 zamlı.
            var pu = app.Kaydet("puantaj", new Kayit
            {
                ["tarih"] = bas,
                ["personel_id"] = pid,
                ["durum"] = "geldi",
                ["giris_saati"] = "08:00",
                ["cikis_saati"] = "19:00",
                ["mola_dk"] = 60,
            }, null, null, S);
            // 08:00 to 19:00 is 11 hours; minus the 60-minute break gives 10.
            var p = app.Bul("puantaj", pu);
            app.Dogrula(Math.Abs(p.Ondalik("calisma_saati") - 10) < 0.01m && Math.Abs(p.Ondalik("fazla_mesai_saat") - 2.5m) < 0.01m,
                "08:00–19:00, 60 dk mola: 10 saat çalışma, 2,5 saat fazla mesai olmalı: " + p.Metin("calisma_saati") + " / " + p.Metin("fazla_mesai_saat"));
            // Same person and same date as pu, so the save must fail even without clock times.
            var ikinci = Engellendi(() => app.Kaydet("puantaj", new Kayit
            {
                ["tarih"] = bas,
                ["personel_id"] = pid,
                ["durum"] = "geldi",
            }, null, null, S));
            app.Dogrula(ikinci, "Aynı personel + tarih için ikinci puantaj reddedilmeli.");

            // Computes pay for the whole March period of the new worker; the result's Veri holds
            // the pay fields.
            var h = Fb.HakedisHesapla(app, app.Bul("personel", pid), donem).Veri;
            // With the default value: 2.5 × 28075.5 = 70188.75, / 225 = 311.95, × 1.5 = 467.925
            // before rounding to 2 decimals.
            var mesaiUcreti = Fb.Yuvarla(2.5m * asgari / 225m * 1.5m, 2);
            app.Dogrula(Math.Abs(h.Ondalik("mesai_ucreti") - mesaiUcreti) < 0.01m,
                "Mesai ücreti " + Tr.SayiKisa(mesaiUcreti, 2) + " olmalı, bulunan: " + h.Metin("mesai_ucreti"));
            // Without piece-rate earnings the top-up is asgari minus the overtime pay, so the
            // payable total equals asgari; the wider 0.02 tolerance leaves room for two rounded
            // values.
            app.Dogrula(Math.Abs(h.Ondalik("asgari_tamamlama") - Fb.Yuvarla(asgari - mesaiUcreti, 2)) < 0.02m && Math.Abs(h.Ondalik("odenecek") - asgari) < 0.02m,
                "Parça başı kazancı olmayan personelde asgari ücret tamamlanmalı: tamamlama " + h.Metin("asgari_tamamlama") + ", ödenecek " + h.Metin("odenecek"));
        });

        // Checks the age and overtime limits on new personnel and attendance records.
        d.Test("Personel ve puantaj: 15 yaş altı, genç işçiye fazla mesai ve yıllık 270 saat engellenir", app =>
        {
            // The worker is 14 years old on Saat.Bugun, below the minimum age.
            var cocuk = Engellendi(() => app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = "Test Çocuk",
                ["uyruk"] = "tc",
                ["dogum_tarihi"] = Fb.T(Saat.Bugun.AddYears(-14)),
                ["ise_giris_tarihi"] = Tr.Bugun(),
                ["ucret_tipi"] = "sabit",
            }, null, null, S));
            app.Dogrula(cocuk, "14 yaşındaki kişi personel olarak kaydedilmemeli.");

            // 16 yaşındaki kişiye fazla mesai yazılamaz.
            var genc = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = "Test Genç İşçi",
                ["uyruk"] = "tc",
                ["dogum_tarihi"] = Fb.T(Saat.Bugun.AddYears(-16).AddDays(-30)),
                ["ise_giris_tarihi"] = Gun(-10),
                ["ucret_tipi"] = "sabit",
                ["aylik_net_ucret"] = 28075.5m,
            }, null, null, S);
            // Attendance dates in this test fall in the next calendar year.
            var yil = Saat.Bugun.Year + 1;
            // 08:00 to 18:30 minus 60 minutes is 9.5 hours, 2 hours above 7.5, which must be
            // refused for a worker under 18.
            var genciGec = Engellendi(() => app.Kaydet("puantaj", new Kayit
            {
                ["tarih"] = yil + "-04-06",
                ["personel_id"] = genc,
                ["durum"] = "geldi",
                ["giris_saati"] = "08:00",
                ["cikis_saati"] = "18:30",
                ["mola_dk"] = 60,
            }, null, null, S));
            app.Dogrula(genciGec, "18 yaş altına fazla mesai yazılamamalı.");
            // 7.5 hours with no overtime; there is no assertion, so a rejection here would throw
            // Hata and fail the test.
            app.Kaydet("puantaj", new Kayit
            {
                ["tarih"] = yil + "-04-07",
                ["personel_id"] = genc,
                ["durum"] = "geldi",
                ["giris_saati"] = "08:00",
                ["cikis_saati"] = "16:30",
                ["mola_dk"] = 60,
            }, null, null, S);
            var yetiskin = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = "Test Mesaici",
                ["uyruk"] = "tc",
                ["dogum_tarihi"] = Fb.T(Saat.Bugun.AddYears(-35)),
                ["ise_giris_tarihi"] = Gun(-500),
                ["ucret_tipi"] = "sabit",
                ["aylik_net_ucret"] = 30000,
            }, null, null, S);
            // One timestamp is used for both audit columns of the inserted row.
            var simdi = Tr.Simdi();
            // Written straight through Db.Ekle rather than Kaydet, so this row supplies its own
            // hours and timestamps and puts 268 overtime hours on record for the year.
            app.Db.Ekle("puantaj", new Kayit
            {
                ["tarih"] = yil + "-01-05",
                ["personel_id"] = yetiskin,
                ["durum"] = "geldi",
                ["calisma_saati"] = 7.5m,
                ["fazla_mesai_saat"] = 268,
                ["kilitli"] = 0,
                ["mola_dk"] = 60,
                ["gece_calismasi"] = 0,
                ["olusturma"] = simdi,
                ["guncelleme"] = simdi,
            });
            // 08:00 to 19:00 with a 60-minute break adds 2.5 overtime hours, giving 270.5 for the
            // year.
            var yillikDolu = Engellendi(() => app.Kaydet("puantaj", new Kayit
            {
                ["tarih"] = yil + "-01-06",
                ["personel_id"] = yetiskin,
                ["durum"] = "geldi",
                ["giris_saati"] = "08:00",
                ["cikis_saati"] = "19:00",
                ["mola_dk"] = 60,
            }, null, null, S));
            app.Dogrula(yillikDolu, "Yıllık 268 + 2,5 saat fazla mesai 270 saat sınırını aştığı için reddedilmeli.");
            // 08:00 to 17:30 minus 60 minutes is 8.5 hours, 1 hour of overtime, giving 269, which
            // is within 270.
            var ok = app.Kaydet("puantaj", new Kayit
            {
                ["tarih"] = yil + "-01-07",
                ["personel_id"] = yetiskin,
                ["durum"] = "geldi",
                ["giris_saati"] = "08:00",
                ["cikis_saati"] = "17:30",
                ["mola_dk"] = 60,
            }, null, null, S);
            // Confirms the accepted record stores exactly the 1 overtime hour.
            app.Dogrula(Math.Abs(app.Bul("puantaj", ok).Ondalik("fazla_mesai_saat") - 1) < 0.01m, "1 saatlik mesai sınır içinde kalınca kaydedilmeli.");
        });
    }

    /// <summary>Testler için iki operasyonlu (ikincisi son operasyon) bir model kartı kaydeder.</summary>
    private static (long modelId, long opIlk, long opSon) TestModel(Uygulama app, long cariId)
    {
        // The random suffix from 100 to 999 varies the model name between calls; both operations
        // take 0.5 minutes, and only the second is flagged as the last operation.
        var modelId = app.Kaydet("model_karti", new Kayit
        {
            ["model_adi"] = "Test modeli " + Demo.MtRand(100, 999),
            ["cari_id"] = cariId,
            ["satis_iscilik_fiyati"] = 20,
        }, null, new[]
        {
            new Kayit { ["operasyon_adi"] = "Yan dikiş", ["makine_tipi"] = "overlok", ["smv_dk"] = 0.5m },
            new Kayit { ["operasyon_adi"] = "Etek reçme", ["makine_tipi"] = "recme", ["smv_dk"] = 0.5m, ["son_operasyon"] = 1 },
        }, S);
        // Reads the first and second lines as the first and last operation, so this depends on
        // Kalemler returning lines in the order they were saved.
        var kalemler = app.Kalemler("model_karti", modelId);
        return (modelId, kalemler[0].Id, kalemler[1].Id);
    }

    /// <summary>Sözlüğü test mesajlarında JSON benzeri biçimde gösterir.</summary>
    private static string Json(OrderedDictionary<string, long> d) =>
        "{" + string.Join(",", d.Select(kv => "\"" + kv.Key + "\":" + kv.Value)) + "}";
}
