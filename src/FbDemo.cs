/*
 * Loads a demo workshop dataset into the given Uygulama by building Kayit records from alternating
 * field/value arguments and saving them through app.Kaydet with silent options. Blocks run in
 * dependency order: caris, bants, personnel, model cards with operation lines, work orders with
 * colour-size lines, then cutting sheets, irsaliyes, production slips, quality checks,
 * reconciliations, cash movements, attendance and payroll. Ids returned by earlier saves are held
 * in locals and used as foreign keys later, so moving a block above the one that produces its ids
 * breaks it. Dates are day offsets from Saat.Bugun, so the data moves with the current day.
 */
using CY.Veri;

namespace FasonBant;

/// <summary>
/// Demo atölyesi: cariler, bantlar, personel, modeller, durumu farklı iş emirleri ve hareketleri. Hepsi
/// app.Kaydet ile bağımlılık sırasıyla kaydedilir, toplamları ve durumları kancalar hesaplar.
/// </summary>
public static class FbDemo
{
    /// <summary>
    /// Every K call passes a null id and D passes an existing one, so K creates records and D only
    /// changes records created earlier in this method.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // One options value shared by K and D, so every save in this method uses the silent mode.
        var S = KaydetSecenek.SessizSecenek;
        // Turns a day offset into a date string through Fb.T, e.g. G(-5) is five days before
        // Saat.Bugun and G(0) is today.
        string G(int g) => Fb.T(Saat.Bugun.AddDays(g));
        // Alan / değer çiftlerinden kayıt.
        Kayit R(params object?[] a)
        {
            var k = new Kayit();
            // Even indexes are field names and odd indexes their values; an odd-length argument
            // list reads a[i + 1] past the end and throws.
            for (var i = 0; i < a.Length; i += 2) k[(string)a[i]!] = a[i + 1];
            return k;
        }
        // Saves table t with optional child lines l and returns the new record's id.
        long K(string t, Kayit k, IEnumerable<Kayit>? l = null) => app.Kaydet(t, k, null, l, S);
        // Changes only the given fields of record id; no child lines are passed.
        void D(string t, long id, params object?[] a) => app.Kaydet(t, R(a), id, null, S);
        // "Renk/Beden:adet ..." → renk-beden satırları.
        List<Kayit> RB(string alan, string s, params object?[] ek) => s.Split(' ').Select(p =>
        {
            // A token such as "Beyaz/M:300" gives rb = ["Beyaz", "M"] and n = 300; tokens must be
            // separated by single spaces, and a token without ':' or '/' throws.
            var (rb, n) = (p.Split(':')[0].Split('/'), long.Parse(p.Split(':')[1]));
            // The extra pairs are set first, so renk, beden and the count field always take the
            // token's values.
            var k = R(ek);
            k["renk"] = rb[0]; k["beden"] = rb[1]; k[alan] = n;
            return k;
        }).ToList();

        // ---------- Cariler ----------
        long mavi = K("cari", R("unvan", "Mavi Kıyı Tekstil San. ve Tic. A.Ş.", "kisa_ad", "Mavi Kıyı", "tur", "ana_firma", "durum", "aktif",
            "telefon", "0232 444 12 34", "eposta", "uretim@mavikiyi.com.tr", "adres", "Atatürk OSB 10003 Sk. No:4", "ilce", "Çiğli", "il", "İzmir",
            "vkn_tckn", "6120458731", "vergi_dairesi", "Kordon", "risk_limiti", 250000, "vade_gun", 30, "tevkifat_uygulanir", 1, "fire_birim_bedeli", 40));
        long ege = K("cari", R("unvan", "Ege Moda Giyim Ltd. Şti.", "kisa_ad", "Ege Moda", "tur", "ana_firma", "durum", "aktif",
            "telefon", "0212 555 20 30", "ilce", "Bağcılar", "il", "İstanbul", "vkn_tckn", "3300912245", "vergi_dairesi", "Güneşli",
            "vade_gun", 45, "tevkifat_uygulanir", 0, "fire_birim_bedeli", 60));
        long usta = K("cari", R("unvan", "Usta Fason Dikim – Kemal Usta", "kisa_ad", "Usta Fason", "tur", "fasoncu", "durum", "aktif",
            "telefon", "0532 410 77 88", "ilce", "Merkezefendi", "il", "Denizli", "vade_gun", 15));
        K("cari", R("unvan", "Kuzey Triko A.Ş.", "kisa_ad", "Kuzey", "tur", "ana_firma", "durum", "pasif", "il", "Bursa"));
        K("cari", R("unvan", "Hızlı Konfeksiyon", "tur", "fasoncu", "durum", "kara_liste", "il", "İstanbul"));

        // ---------- Bantlar ----------
        long b1 = K("bant", R("kod", "B1", "ad", "Tişört bandı", "aktif", 1, "hedef_verim_yuzde", 70, "calisan_sayisi", 12));
        long b2 = K("bant", R("kod", "B2", "ad", "Elbise bandı", "aktif", 1, "hedef_verim_yuzde", 65, "calisan_sayisi", 10));

        // ---------- Personel ----------
        long P(string ad, string gorev, long bant, int yas, int giris, string ucret, decimal aylik, params object?[] ek)
        {
            // Birth date is yas * 365 + 40 days back, e.g. 38 gives 13910 days, ignoring leap
            // days; the generated tckn is "1", a random number and "042" joined as text.
            var k = R("ad_soyad", ad, "gorev", gorev, "bant_id", bant, "uyruk", "tc", "durum", "aktif", "dogum_tarihi", G(-yas * 365 - 40),
                "ise_giris_tarihi", G(-giris), "sgk_giris_bildirildi", 1, "ucret_tipi", ucret, "aylik_net_ucret", aylik, "tckn", "1" + Demo.MtRand(1000000, 9999999) + "042");
            // Extra pairs are applied after the defaults, so they override them, as with the
            // foreign uyruk and tckn or the deneme durum below.
            foreach (var (a, v) in R(ek)) k[a] = v;
            return K("personel", k);
        }
        // Monthly net wage shared by the three personnel given the same amount.
        const decimal Asgari = 28075.5m;
        long ayse = P("Ayşe Yılmaz", "utucu", b1, 38, 900, "sabit", 36000);
        long fatma = P("Fatma Demir", "duz_makineci", b1, 29, 600, "parca_basi", Asgari);
        long mehmet = P("Mehmet Kaya", "overlokcu", b1, 44, 1500, "sabit", 32000);
        long ahmad = P("Ahmad Karimi", "overlokcu", b2, 31, 200, "sabit", 30000, "uyruk", "yabanci", "tckn", "99" + Demo.MtRand(100000000, 999999999),
            "calisma_izni_bitis", G(20));
        long elif = P("Elif Şahin", "utucu", b2, 17, 60, "sabit", Asgari);
        long zeynep = P("Zeynep Arslan", "duz_makineci", b2, 24, 20, "parca_basi", Asgari, "durum", "deneme", "sgk_giris_bildirildi", 0);
        // This record's id is not kept; it is not used in the attendance or payroll blocks.
        P("Hasan Çelik", "paketci", b1, 50, 1000, "sabit", 30000, "durum", "ayrildi", "cikis_tarihi", G(-45));

        // ---------- Model kartları ----------
        List<long> M(Kayit m, string ops)
        {
            // Operations are separated by ';' and parts by ','; sira starts at 1, and any fourth
            // part marks the last operation, whatever its text.
            var l = ops.Split(';').Select((o, i) =>
            {
                var p = o.Split(',');
                // SMV is parsed with the invariant culture so "0.45" reads as a decimal point
                // regardless of the current culture.
                return R("sira", i + 1, "operasyon_adi", p[0], "makine_tipi", p[1], "smv_dk", decimal.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture),
                    "son_operasyon", p.Length > 3 ? 1 : 0);
            }).ToList();
            var id = K("model_karti", m, l);
            // Index 0 is the model id, followed by the operation line ids in the order
            // app.Kalemler returns them; U and Son index this list with 1-based operation numbers.
            return app.Kalemler("model_karti", id).Select(o => o.Id).Prepend(id).ToList();
        }
        var tis = M(R("model_adi", "Basic tişört", "musteri_model_kodu", "MK-TS-240", "cari_id", mavi, "durum", "aktif",
                "renkler", "Beyaz, Lacivert", "beden_seti", "S, M, L, XL", "satis_iscilik_fiyati", 28),
            "Omuz çatma,overlok,0.45;Yaka takma,duz,0.9;Yan dikiş,overlok,0.8;Etek-kol reçme,recme,0.75;Ütü-paket,utu,0.6,son");
        var elb = M(R("model_adi", "Kadın elbise", "musteri_model_kodu", "EM-2611", "cari_id", ege, "durum", "aktif",
                "renkler", "Siyah, Bordo", "beden_seti", "36, 38, 40", "satis_iscilik_fiyati", 40),
            "Pens dikiş,duz,1.2;Fermuar takma,duz,2;Yan dikiş,overlok,1.4;Etek reçme,recme,1;Ütü-paket,utu,1.5,son");

        // ---------- İş emirleri ----------
        long IE(long cari, List<long> model, long? bant, int termin, string kapsam, decimal fiyat, string asorti, params object?[] ek)
        {
            // Priority is acil only for a deadline 0 to 3 days ahead: ieB (2) and ieC (3) are
            // acil, while the overdue ieA (-22) and ieD (-5) and the one at 16 days are normal.
            var k = R("cari_id", cari, "model_karti_id", model[0], "bant_id", bant, "termin_tarihi", G(termin), "oncelik", termin is >= 0 and < 4 ? "acil" : "normal",
                "is_kapsami", kapsam, "birim_iscilik_fiyati", fiyat, "musteri_siparis_no", "SP-" + Demo.MtRand(10000, 99999));
            foreach (var (a, v) in R(ek)) k[a] = v;
            // The asorti string becomes siparis_adet lines, e.g. ieB's six tokens total 2000
            // pieces.
            return K("is_emri", k, RB("siparis_adet", asorti));
        }
        long ieA = IE(mavi, tis, b1, -22, "sadece_dikim", 28, "Beyaz/M:300 Beyaz/L:300");
        long ieB = IE(mavi, tis, b1, 2, "kesim_dikim", 28, "Beyaz/S:240 Beyaz/M:480 Beyaz/L:480 Beyaz/XL:240 Lacivert/M:280 Lacivert/L:280",
            "ozel_talimat", "Yaka bandı kontrast dikilecek; her koli 24 adet.");
        long ieC = IE(mavi, tis, b2, 3, "sadece_dikim", 27, "Lacivert/S:250 Lacivert/M:500 Lacivert/L:500 Lacivert/XL:250");
        long ieD = IE(ege, elb, b2, -5, "komple", 45, "Siyah/36:80 Siyah/38:120 Siyah/40:80 Bordo/38:120", "fasoncu_id", usta, "fasoncu_birim_fiyati", 30);
        IE(ege, elb, b2, 16, "kesim_dikim", 45, "Siyah/36:120 Siyah/38:200 Siyah/40:120");

        // ---------- Kesim föyleri ----------
        void KF(long ie, int gun, string kumasRenk, decimal pastal, long kat, decimal harcanan, string oran) =>
            K("kesim_foyu", R("is_emri_id", ie, "tarih", G(gun), "kumas", "Süprem %100 pamuk", "kumas_renk", kumasRenk, "top_lot_no", "L" + Demo.MtRand(1000, 9999),
                "pastal_boyu_m", pastal, "kat_sayisi", kat, "demet_buyuklugu", 20, "harcanan_kumas_m", harcanan), RB("beden_oran", oran));
        // 240 layers with ratio 1:2:2:1 yield 240, 480, 480 and 240, matching ieB's Beyaz order.
        KF(ieB, -9, "Beyaz", 4.2m, 240, 1015, "Beyaz/S:1 Beyaz/M:2 Beyaz/L:2 Beyaz/XL:1");
        // 280 layers at 1:1 cover ieB's Lacivert M and L at 280 each.
        KF(ieB, -7, "Lacivert", 1.6m, 280, 452, "Lacivert/M:1 Lacivert/L:1");
        KF(ieD, -26, "Siyah / Bordo", 5.1m, 40, 207, "Siyah/36:2 Siyah/38:3 Siyah/40:2 Bordo/38:3");

        // ---------- İrsaliyeler ----------
        long IR(string tur, long cari, long ie, int gun, string kalem, params object?[] ek)
        {
            var k = R("tur", tur, "cari_id", cari, "is_emri_id", ie, "tarih", G(gun));
            foreach (var (a, v) in R(ek)) k[a] = v;
            // Every irsaliye line is an urun line counted in adet, with the quantity taken from
            // each colour-size token.
            return K("irsaliye", k, RB("miktar", kalem, "kalem_turu", "urun", "birim", "adet"));
        }
        // Beyaz/M arrives as 301 against 300 ordered; ieA's final inspection below also uses a lot
        // of 301.
        IR("kesimli_parca_girisi", mavi, ieA, -38, "Beyaz/M:301 Beyaz/L:300", "karsi_belge_no", "MK-4471");
        IR("kesimli_parca_girisi", mavi, ieC, -3, "Lacivert/S:250 Lacivert/M:500 Lacivert/L:500 Lacivert/XL:250", "arac_plaka", "35 MK 204");

        // ---------- Üretim fişleri ----------
        // Bant adetleri: tişört operasyonları (1 omuz, 2 yaka, 4 reçme, 5 ütü-paket = son operasyon).
        Kayit U(int op, long p, long adet) => R("model_operasyon_id", tis[op], "personel_id", p, "adet", adet);
        // The last operation (tis[5]) is always credited to ayse, one line per colour-size, after
        // the given lines.
        IEnumerable<Kayit> Son(string s, params Kayit[] once) => once.Concat(RB("adet", s, "model_operasyon_id", tis[5], "personel_id", ayse));
        void F(long ie, long bant, int gun, string dilim, long kisi, IEnumerable<Kayit> l) =>
            K("uretim_fisi", R("tarih", G(gun), "saat_dilimi", dilim, "bant_id", bant, "is_emri_id", ie, "calisan_personel_sayisi", kisi), l);
        // Two full days on ieA, each with 300 final pieces split 150/150 across M and L.
        foreach (var g in new[] { -34, -33 })
            F(ieA, b1, g, "tam_gun", 3, Son("Beyaz/M:150 Beyaz/L:150", U(2, fatma, 300), U(4, mehmet, 300)));
        string[] son = { "Beyaz/M:160 Beyaz/L:160", "Beyaz/S:120 Beyaz/M:200", "Beyaz/L:200 Beyaz/XL:140", "Beyaz/M:100 Beyaz/L:100 Beyaz/XL:100", "Lacivert/M:80" };
        // son[g + 4] maps day -4 to index 0; today (g == 0) uses the "08-10" slot and smaller
        // counts.
        for (var g = -4; g <= 0; g++)
        {
            var bugun = g == 0;
            F(ieB, b1, g, bugun ? "08-10" : "tam_gun", 3, Son(son[g + 4], U(2, fatma, bugun ? 90 : 350), U(4, mehmet, bugun ? 100 : 400)));
            // ieC starts only two days back and has no last-operation lines, so no finished pieces
            // are recorded for it.
            if (g >= -2) F(ieC, b2, g, bugun ? "08-10" : "tam_gun", 2, new[] { U(1, ahmad, bugun ? 150 : 600), U(2, zeynep, bugun ? 80 : 330) });
        }

        // ---------- Sevk, fason, kalite ----------
        long sevkA = IR("musteriye_sevk", mavi, ieA, -28, "Beyaz/M:300 Beyaz/L:300", "arac_plaka", "35 FB 118", "sofor", "Ali Koç", "e_irsaliye_durum", "onaylandi");
        IR("musteriye_sevk", mavi, ieB, -1, "Beyaz/M:300 Beyaz/L:300", "arac_plaka", "35 FB 118", "sofor", "Ali Koç");
        IR("fasona_sevk", usta, ieD, -24, "Siyah/36:80 Siyah/38:120 Siyah/40:80 Bordo/38:120", "e_irsaliye_durum", "onaylandi");
        // donus and sevkD are kept because the reconciliations below reference them.
        long donus = IR("fasondan_donus", usta, ieD, -14, "Siyah/36:80 Siyah/38:120 Siyah/40:80 Bordo/38:120", "karsi_belge_no", "UF-0388");
        long sevkD = IR("musteriye_sevk", ege, ieD, -10, "Siyah/36:80 Siyah/38:120 Siyah/40:80 Bordo/38:120", "arac_plaka", "34 EM 512", "e_irsaliye_durum", "gonderildi");
        // rb such as "Beyaz/M" is split into renk and beden; it must contain a '/'.
        void KK(long ie, int gun, string tur, string rb, long lot, long hatali, long fire, string sorumlu, int onay, string karar) =>
            K("kalite_kontrol", R("tarih", G(gun), "kontrol_turu", tur, "is_emri_id", ie, "renk", rb.Split('/')[0], "beden", rb.Split('/')[1], "lot_adet", lot,
                "hatali_adet", hatali, "fire_adet", fire, "fire_sorumlusu", sorumlu, "musteri_onayli", onay, "karar", karar));
        KK(ieA, -30, "son_kontrol", "Beyaz/M", 301, 5, 1, "atolye", 1, "gecti");
        KK(ieB, -1, "son_kontrol", "Beyaz/M", 300, 6, 2, "atolye", 1, "gecti");
        KK(ieB, -1, "son_kontrol", "Beyaz/L", 300, 4, 3, "ana_firma_kumas", 1, "gecti");
        KK(ieB, 0, "ara_kontrol", "Beyaz/S", 120, 9, 0, "atolye", 0, "kaldi_tamir");
        KK(ieD, -11, "son_kontrol", "Siyah/38", 120, 2, 0, "atolye", 0, "gecti");

        // ---------- Mutabakat ve kasa ----------
        // Mavi Kıyı: faturalı, vadesi geçmiş, kısmen tahsil; Ege Moda: onaylı, çekle kısmen tahsil; fasoncu: taslak (borç).
        long m1 = Fb.MutabakatOlustur(app, mavi, new[] { sevkA }, G(-40), G(-20));
        // Statuses are applied as separate updates in this order; fatura_no is set only on the
        // faturalandi step and is null before it.
        foreach (var d in new[] { "gonderildi", "onaylandi", "faturalandi" })
            D("mutabakat", m1, "durum", d, "onaylayan", "Selin Ak", "fatura_no", d == "faturalandi" ? "FB" + Saat.Bugun.Year + "000" + Demo.MtRand(100, 999) : null, "vade_tarihi", G(-5));
        // The range −30 to 0 contains sevkD's date of −10.
        long m2 = Fb.MutabakatOlustur(app, ege, new[] { sevkD }, G(-30), G(0));
        foreach (var d in new[] { "gonderildi", "onaylandi" }) D("mutabakat", m2, "durum", d, "onaylayan", "Murat Ege");
        // The subcontractor reconciliation gets no status updates after creation.
        Fb.MutabakatOlustur(app, usta, new[] { donus }, G(-30), G(0));
        K("kasa_hareket", R("tarih", G(-3), "tur", "tahsilat", "cari_id", mavi, "mutabakat_id", m1, "tutar", 3000, "odeme_sekli", "havale_eft"));
        K("kasa_hareket", R("tarih", G(-2), "tur", "tahsilat", "cari_id", ege, "mutabakat_id", m2, "tutar", 5000, "odeme_sekli", "cek", "cek_senet_no", "CK-" + Demo.MtRand(100000, 999999),
            "vade_tarihi", G(40), "cek_durumu", "portfoyde"));
        K("kasa_hareket", R("tarih", G(-5), "tur", "odeme", "cari_id", usta, "tutar", 2500, "odeme_sekli", "havale_eft"));
        K("kasa_hareket", R("tarih", G(-1), "tur", "gider", "tutar", 850, "odeme_sekli", "nakit"));

        // ---------- Puantaj ----------
        // Önceki ayın iki günü (−34, −33) ayın ilk günlerinde iki ay geriye düşer: dönemin içine kaydırılır.
        var donem = Fb.OncekiDonem();
        // Days from G(-34) forward to the start of the previous period, floored at 0; e.g. a start
        // 36 days back gives 2, moving −34 and −33 to −32 and −31.
        var kaydir = Math.Max(0, (Cevir.Tarih(Fb.DonemAralik(donem).Bas)!.Value - Saat.Bugun.AddDays(-34)).Days);
        foreach (var g in new[] { -34, -33, -3, -2, -1 })
            foreach (var p in new[] { ayse, fatma, mehmet, ahmad, elif, zeynep }.Where(p => p != zeynep || g > -20))
            {
                // elif is geldi on −34, −33 and −3, gelmedi on −2 and raporlu on −1; everyone else
                // is geldi.
                var durum = p != elif || g < -2 ? "geldi" : g == -2 ? "gelmedi" : "raporlu";
                // The pattern "is -1 or -33" applies to g, so fatma leaves at 19:00 on those two
                // days, ayse at 18:30 on −2, and everyone else at 16:30.
                var cikis = p == fatma && g is -1 or -33 ? "19:00" : p == ayse && g == -2 ? "18:30" : "16:30";
                var tarih = G(g < -20 ? g + kaydir : g);
                // Records that are not geldi carry no clock times or break.
                K("puantaj", durum == "geldi"
                    ? R("tarih", tarih, "personel_id", p, "durum", durum, "giris_saati", "08:00", "cikis_saati", cikis, "mola_dk", 60)
                    : R("tarih", tarih, "personel_id", p, "durum", durum));
            }

        // ---------- Hakediş (önceki dönem): biri onaylı ve ödenmiş, biri taslak (avans düşülür) ----------
        K("kasa_hareket", R("tarih", Tr.TarihEkle(Fb.DonemAralik(donem).Bas, 14), "tur", "avans", "personel_id", fatma, "tutar", 2000, "odeme_sekli", "nakit"));
        foreach (var p in new[] { ayse, fatma })
        {
            var h = Fb.HakedisHesapla(app, app.Bul("personel", p)!, donem);
            var k = h.Veri;
            // odenecek is removed before saving and durum is forced to taslak; warnings are joined
            // with newlines, or null when there are none.
            k.Remove("odenecek");
            k["durum"] = "taslak";
            k["uyarilar"] = h.Uyarilar.Count > 0 ? string.Join("\n", h.Uyarilar) : null;
            var id = K("personel_hakedis", k);
            // Only ayse, and only when Fb.Yonetici(app) is true, is approved and paid; fatma's
            // record stays taslak.
            if (p != ayse || !Fb.Yonetici(app)) continue;
            D("personel_hakedis", id, "durum", "onaylandi");
            // The payment amount is read back from the saved record's odenecek, because that field
            // was removed from the inserted values.
            K("kasa_hareket", R("tarih", Tr.AyBasi(), "tur", "personel_odeme", "personel_id", p, "personel_hakedis_id", id,
                "tutar", app.Bul("personel_hakedis", id)!.Ondalik("odenecek"), "odeme_sekli", "havale_eft"));
        }
    }
}
