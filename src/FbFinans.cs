using CY.Veri;

namespace FasonBant;

public static partial class Fb
{
    // ============================================================ irsaliye, kalite, mutabakat, kasa (issue 4)

    public static readonly IReadOnlyDictionary<string, string> IrsaliyeTurleri = new Dictionary<string, string>
    {
        ["kesimli_parca_girisi"] = "Kesimli parça girişi",
        ["musteriye_sevk"] = "Müşteriye sevk",
        ["tamire_gelen"] = "Tamire gelen",
        ["fasona_sevk"] = "Fasona sevk",
        ["fasondan_donus"] = "Fasondan dönüş",
    };

    private static readonly string[] OnayliDurumlar = { "onaylandi", "faturalandi", "odendi" };

    /// <summary>
    /// İş emrinin renk-beden bazında kümülatif hareketleri (gelen, sevk, tamire_gelen, fasona, fasondan, fire,
    /// fire_atolye); <paramref name="haricIrsaliye"/> sayılmaz.
    /// </summary>
    public static Dictionary<string, Dictionary<string, decimal>> IeHareket(Uygulama app, long isEmriId, long haricIrsaliye = 0)
    {
        var h = new Dictionary<string, Dictionary<string, decimal>>(StringComparer.Ordinal);
        void Ekle(Kayit s, string alan, decimal m)
        {
            var a = Anahtar(s["renk"], s["beden"]);
            if (!h.TryGetValue(a, out var d)) h[a] = d = new Dictionary<string, decimal>(StringComparer.Ordinal);
            d[alan] = H(d, alan) + m;
        }
        foreach (var s in app.Db.Satirlar("SELECT i.`tur`, l.`renk`, l.`beden`, l.`miktar` FROM `irsaliye_kalem` l JOIN `irsaliye` i ON i.`id` = l.`irsaliye_id`"
                     + " WHERE i.`is_emri_id` = ? AND i.`id` != ? AND (l.`kalem_turu` IS NULL OR l.`kalem_turu` != ?)", isEmriId, haricIrsaliye, "malzeme"))
            Ekle(s, s.Metin("tur") switch
            {
                "kesimli_parca_girisi" => "gelen",
                "musteriye_sevk" => "sevk",
                "fasona_sevk" => "fasona",
                "fasondan_donus" => "fasondan",
                var t => t,
            }, s.Ondalik("miktar"));
        foreach (var q in app.Listele("kalite_kontrol", new Kosul { ["is_emri_id"] = isEmriId }))
        {
            Ekle(q, "fire", q.Tam("fire_adet"));
            if (q.Metin("fire_sorumlusu") == "atolye") Ekle(q, "fire_atolye", q.Tam("fire_adet"));
        }
        return h;
    }

    /// <summary>Yön, toplam adet, eşleşme / e-İrsaliye durumu; müşteriye sevkte renk-beden başına %2 tolerans.</summary>
    public static void IrsaliyeOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var tur = k.Metin("tur");
        if (!IrsaliyeTurleri.ContainsKey(tur)) throw new Hata("İrsaliye türü seçin.");
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Tr.Bugun();
        bool gelen = tur is "kesimli_parca_girisi" or "tamire_gelen" or "fasondan_donus";
        k["yon"] = gelen ? "gelen" : "giden";
        if (gelen) k["eslesme_durumu"] = Cevir.Bos(k["karsi_belge_no"]) ? "acik" : "eslesti";
        else
        {
            k["eslesme_durumu"] = null;
            if (Cevir.Bos(k["e_irsaliye_durum"])) k["e_irsaliye_durum"] = "hazirlanacak";
        }
        var urun = (kalemler ?? app.Kalemler("irsaliye", k.Id)).Where(s => s.Metin("kalem_turu") != "malzeme").ToList();
        if (urun.Any(s => s.Ondalik("miktar") < 0)) throw new Hata("İrsaliye miktarı eksi olamaz.");
        k["toplam_adet"] = (long)urun.Sum(s => s.Ondalik("miktar"));

        if (tur != "musteriye_sevk" || k.TamVeyaNull("is_emri_id") is not long ie) return;
        var h = IeHareket(app, ie, k.Id);
        var asorti = app.Kalemler("is_emri", ie);
        decimal Net(Dictionary<string, decimal>? x) => H(x, "sevk") - H(x, "tamire_gelen");
        foreach (var g in urun.GroupBy(s => Anahtar(s["renk"], s["beden"])))
        {
            bool tum = g.Key == "|";
            decimal kaynak = asorti.Where(a => tum || Anahtar(a["renk"], a["beden"]) == g.Key).Sum(Kaynak);
            decimal once = tum ? h.Values.Sum(Net) : Net(h.GetValueOrDefault(g.Key));
            decimal bu = (tum ? urun : (IEnumerable<Kayit>)g).Sum(s => s.Ondalik("miktar"));
            if (once + bu > kaynak * 1.02m)
                throw new Hata((tum ? "İş emri" : g.Key.Replace("|", " / ")) + ": sevk " + Tr.SayiKisa(once + bu, 0)
                    + " adet, gelen kesimli / kesilen " + Tr.SayiKisa(kaynak, 0) + " adedin %2 toleransını aşıyor (en çok "
                    + Tr.SayiKisa(Math.Floor(kaynak * 1.02m), 0) + ").");
        }
    }

    /// <summary>İrsaliyenin iş emrini (ve taşındıysa eskisini) yeniler.</summary>
    public static void IrsaliyeYenile(Uygulama app, Kayit k, Kayit? eski)
    {
        IsEmriYenile(app, k.TamVeyaNull("is_emri_id"));
        if (eski is not null && eski.TamVeyaNull("is_emri_id") != k.TamVeyaNull("is_emri_id"))
            IsEmriYenile(app, eski.TamVeyaNull("is_emri_id"));
    }

    /// <summary>Kalite kontrol kaydı: iş emri zorunlu, adetler eksi olamaz.</summary>
    public static void KkOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (Cevir.Bos(k["is_emri_id"])) throw new Hata("Kalite kontrol için iş emri seçin.");
        if (k.Tam("lot_adet") < 0 || k.Tam("hatali_adet") < 0 || k.Tam("fire_adet") < 0) throw new Hata("Adetler eksi olamaz.");
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Tr.Bugun();
    }

    /// <summary>Cari için mutabakata girmemiş dönem irsaliyeleri (ana firma: sevk ve tamire gelen; fasoncu: fasondan dönüş).</summary>
    public static IEnumerable<Kayit> MutabakatAdaylari(Uygulama app, long cariId, string bas, string bit) =>
        app.Listele("irsaliye", new Kosul
        {
            ["cari_id"] = cariId,
            ["tur"] = app.Bul("cari", cariId)?.Metin("tur") == "fasoncu" ? new[] { "fasondan_donus" } : new[] { "musteriye_sevk", "tamire_gelen" },
            ["mutabakat_id"] = null,
            ["tarih >="] = bas,
            ["tarih <="] = bit,
        }, "tarih ASC, id ASC");

    /// <summary>
    /// Seçilen irsaliyelerden taslak mutabakat: irsaliye başına bir satır (tamire gelen eksi), iş emirlerinin onaylı
    /// atölye fireleri kesinti olarak; irsaliyeler ve kesilen fire kayıtları mutabakata bağlanır.
    /// </summary>
    public static long MutabakatOlustur(Uygulama app, long cariId, IEnumerable<long> irsaliyeIdleri, string bas, string bit)
    {
        var cari = app.Bul("cari", cariId) ?? throw new Hata("Cari bulunamadı.");
        bool fason = cari.Metin("tur") == "fasoncu";
        var idler = irsaliyeIdleri.Distinct().ToList();
        if (idler.Count == 0) throw new Hata("Mutabakat için en az bir irsaliye seçin.");
        var satirlar = new List<Kayit>();
        var fireler = new List<long>();
        var isler = new HashSet<long>();
        foreach (var iid in idler)
        {
            var irs = app.Bul("irsaliye", iid) ?? throw new Hata("İrsaliye bulunamadı (#" + iid + ").");
            if (irs.Tam("cari_id") != cariId) throw new Hata(irs.Metin("no") + " bu cariye ait değil.");
            if (!Cevir.Bos(irs["mutabakat_id"])) throw new Hata(irs.Metin("no") + " zaten bir mutabakata bağlı.");
            var ie = irs.TamVeyaNull("is_emri_id") is long e ? app.Bul("is_emri", e) : null;
            var s = new Kayit
            {
                ["irsaliye_id"] = iid,
                ["is_emri_id"] = ie?.Id,
                ["aciklama"] = irs.Metin("no") + " · " + IrsaliyeTurleri.GetValueOrDefault(irs.Metin("tur"), irs.Metin("tur")),
                ["sevk_adet"] = irs.Tam("toplam_adet") * (irs.Metin("tur") == "tamire_gelen" ? -1 : 1),
                ["birim_fiyat"] = ie?.Ondalik(fason ? "fasoncu_birim_fiyati" : "birim_iscilik_fiyati") ?? 0m,
            };
            if (ie is not null && isler.Add(ie.Id))
            {
                var q = app.Listele("kalite_kontrol", new Kosul
                {
                    ["is_emri_id"] = ie.Id, ["fire_sorumlusu"] = "atolye", ["musteri_onayli"] = 1, ["mutabakat_id"] = null, ["fire_adet >"] = 0,
                });
                if (q.Count > 0)
                {
                    s["fire_adet"] = q.Sum(f => f.Tam("fire_adet"));
                    s["fire_birim_bedeli"] = cari.Ondalik("fire_birim_bedeli");
                    fireler.AddRange(q.Select(f => f.Id));
                }
            }
            satirlar.Add(s);
        }
        long id = 0;
        app.Db.Islem(() =>
        {
            id = app.Kaydet("mutabakat", new Kayit
            {
                ["cari_id"] = cariId,
                ["yon"] = fason ? "borc" : "alacak",
                ["donem_bas"] = bas,
                ["donem_bit"] = bit,
                ["durum"] = "taslak",
                ["vade_tarihi"] = cari.Tam("vade_gun") > 0 ? Tr.TarihEkle(Tr.Bugun(), (int)cari.Tam("vade_gun")) : null,
            }, null, satirlar, KaydetSecenek.SessizSecenek);
            foreach (var f in fireler) app.Db.Guncelle("kalite_kontrol", new Kayit { ["mutabakat_id"] = id }, f);
        });
        return id;
    }

    /// <summary>Satır ve başlık hesabı (matrah, KDV, tevkifat, ödenecek, kalan); başka mutabakattaki irsaliye reddedilir.</summary>
    public static void MutabakatOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        decimal matrah = 0;
        foreach (var s in kalemler ?? app.Kalemler("mutabakat", k.Id))
        {
            if (s.TamVeyaNull("irsaliye_id") is long iid && app.Bul("irsaliye", iid) is { } irs
                && irs.TamVeyaNull("mutabakat_id") is long mid && mid != k.Id)
                throw new Hata(irs.Metin("no") + " irsaliyesi zaten " + app.GorunumAdi("mutabakat", mid) + " mutabakatına bağlı.");
            s["tutar"] = Yuvarla(s.Tam("sevk_adet") * s.Ondalik("birim_fiyat"), 2);
            s["kesinti_tutari"] = Yuvarla(s.Tam("fire_adet") * s.Ondalik("fire_birim_bedeli"), 2);
            s["net_tutar"] = s.Ondalik("tutar") - s.Ondalik("kesinti_tutari") + s.Ondalik("ek_ucret");
            matrah += s.Ondalik("net_tutar");
        }
        if (Cevir.Bos(k["kdv_orani"])) k["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 20);
        if (Cevir.Bos(k["tevkifat_yuzde"]))
            k["tevkifat_yuzde"] = app.Bul("cari", k.Tam("cari_id"))?.Tam("tevkifat_uygulanir") == 1 ? app.SektorAyarOndalik("tevkifat_yuzde", 70) : 0m;
        var kdv = Yuvarla(matrah * k.Ondalik("kdv_orani") / 100, 2);
        var tevkif = Yuvarla(kdv * k.Ondalik("tevkifat_yuzde") / 100, 2);
        k["matrah"] = matrah;
        k["kdv_tutari"] = kdv;
        k["tevkif_edilen_kdv"] = tevkif;
        k["odenecek_tutar"] = matrah + kdv - tevkif;
        k["kalan"] = matrah + kdv - tevkif - k.Ondalik("tahsil_edilen");
        if (k.Metin("durum") == "gonderildi" && eski?.Metin("durum") != "gonderildi" && Cevir.Bos(k["gonderim_tarihi"]))
            k["gonderim_tarihi"] = Tr.Simdi();
    }

    /// <summary>Satırlardaki irsaliyeleri mutabakata bağlar; satırdan çıkarılan irsaliye ve fire kesintisinin bağını çözer.</summary>
    public static void MutabakatSonra(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (kalemler is null) return;
        app.Db.Calistir("UPDATE `irsaliye` SET `mutabakat_id` = NULL WHERE `mutabakat_id` = ?", k.Id);
        foreach (var s in kalemler)
            if (s.TamVeyaNull("irsaliye_id") is long iid)
                app.Db.Guncelle("irsaliye", new Kayit { ["mutabakat_id"] = k.Id }, iid);
        var fireli = kalemler.Where(s => s.Tam("fire_adet") > 0).Select(s => s.Tam("is_emri_id")).ToHashSet();
        foreach (var q in app.Listele("kalite_kontrol", new Kosul { ["mutabakat_id"] = k.Id }))
            if (!fireli.Contains(q.Tam("is_emri_id"))) app.Db.Guncelle("kalite_kontrol", new Kayit { ["mutabakat_id"] = null }, q.Id);
    }

    /// <summary>Silinen mutabakatın irsaliye ve fire bağlarını çözer (bir sonraki mutabakata girebilsinler).</summary>
    public static void MutabakatSilOnce(Kayit k, Uygulama app)
    {
        app.Db.Calistir("UPDATE `irsaliye` SET `mutabakat_id` = NULL WHERE `mutabakat_id` = ?", k.Id);
        app.Db.Calistir("UPDATE `kalite_kontrol` SET `mutabakat_id` = NULL WHERE `mutabakat_id` = ?", k.Id);
    }

    /// <summary>Kasa hareketi: tutar artı olmalı; tahsilat giriştir; çek / senet portföyde başlar.</summary>
    public static void KasaOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (k.Ondalik("tutar") <= 0) throw new Hata("Tutar sıfırdan büyük olmalı.");
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Tr.Bugun();
        if (Cevir.Bos(k["cari_id"]) && k.TamVeyaNull("mutabakat_id") is long mid)
            k["cari_id"] = app.Bul("mutabakat", mid)?["cari_id"];
        k["giris"] = k.Metin("tur") == "tahsilat" ? k.Ondalik("tutar") : 0m;
        if (k.Metin("odeme_sekli") is "cek" or "senet" && Cevir.Bos(k["cek_durumu"])) k["cek_durumu"] = "portfoyde";
    }

    /// <summary>Bağlı mutabakat(lar)ın tahsil edilen / kalan tutarı (onaylı ve kalanı bitmişse "ödendi") ve bağlı hakedişin ödeneni.</summary>
    public static void KasaSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        foreach (var mid in new[] { k.Tam("mutabakat_id"), eski?.Tam("mutabakat_id") ?? 0 }.Where(x => x > 0).Distinct())
        {
            if (app.Bul("mutabakat", mid) is not { } m) continue;
            var tahsil = Yuvarla(Cevir.Ondalik(app.Db.Deger("SELECT COALESCE(SUM(`tutar`), 0) FROM `kasa_hareket` WHERE `mutabakat_id` = ?", mid)), 2);
            var kalan = m.Ondalik("odenecek_tutar") - tahsil;
            var g = new Kayit { ["tahsil_edilen"] = tahsil, ["kalan"] = kalan };
            if (kalan <= 0.009m && m.Metin("durum") is "onaylandi" or "faturalandi") g["durum"] = "odendi";
            else if (kalan > 0.009m && m.Metin("durum") == "odendi") g["durum"] = Cevir.Bos(m["fatura_no"]) ? "onaylandi" : "faturalandi";
            app.Db.Guncelle("mutabakat", g, mid);
        }
        // Personel ücret ödemesi: bağlı hakedişin ödenen / kalan tutarı.
        foreach (var hid in new[] { k.Tam("personel_hakedis_id"), eski?.Tam("personel_hakedis_id") ?? 0 }.Where(x => x > 0).Distinct())
        {
            if (app.Bul("personel_hakedis", hid) is not { } h) continue;
            var odenen = Cevir.Ondalik(app.Db.Deger("SELECT COALESCE(SUM(`tutar`), 0) FROM `kasa_hareket` WHERE `personel_hakedis_id` = ?", hid));
            app.Db.Guncelle("personel_hakedis", new Kayit { ["odenen"] = odenen, ["kalan"] = h.Ondalik("odenecek") - odenen }, hid);
        }
    }

    /// <summary>Cari bakiye (pozitif: alacaklıyız): onaylı mutabakatlar (borç eksi) − tahsilatlar + ödemeler.</summary>
    public static decimal CariBakiye(Uygulama app, long cariId) => Yuvarla(
        app.Listele("mutabakat", new Kosul { ["cari_id"] = cariId, ["durum"] = OnayliDurumlar })
            .Sum(m => (m.Metin("yon") == "borc" ? -1 : 1) * m.Ondalik("odenecek_tutar"))
        - app.Listele("kasa_hareket", new Kosul { ["cari_id"] = cariId, ["tur"] = new[] { "tahsilat", "odeme" } })
            .Sum(h => (h.Metin("tur") == "tahsilat" ? 1 : -1) * h.Ondalik("tutar")), 2);
}
