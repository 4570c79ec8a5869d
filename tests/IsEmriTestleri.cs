using CY.Veri;
using FasonBant;
using Xunit;

namespace FasonBant.Tests;

/// <summary>Work order rules: forecast, bundle barcodes, production slip deletes, model costing.</summary>
public class IsEmriTestleri
{
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    private static string Gun(int fark) => Fb.T(Saat.Bugun.AddDays(fark));

    /// <summary>n working days after today, Sundays skipped.</summary>
    private static string IsGunu(int n)
    {
        var d = Saat.Bugun;
        while (n-- > 0)
            do d = d.AddDays(1); while (d.DayOfWeek == DayOfWeek.Sunday);
        return Fb.T(d);
    }

    /// <summary>A line of 10 at 70%, a model of SMV 4 + 6 (last), an order of 1000 Siyah/M due today, cut in full.</summary>
    private static (long Bant, long Ie, long Model, long OpSon) Siparis(Uygulama app)
    {
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Ana Firma", ["tur"] = "ana_firma" }, null, null, S);
        var bant = app.Kaydet("bant", new Kayit { ["kod"] = "B1", ["calisan_sayisi"] = 10, ["hedef_verim_yuzde"] = 70 }, null, null, S);
        var model = app.Kaydet("model_karti", new Kayit { ["model_adi"] = "Gömlek", ["cari_id"] = cari }, null, new[]
        {
            new Kayit { ["operasyon_adi"] = "Yaka", ["smv_dk"] = 4 },
            new Kayit { ["operasyon_adi"] = "Paket", ["smv_dk"] = 6, ["son_operasyon"] = 1 },
        }, S);
        var ie = app.Kaydet("is_emri", new Kayit { ["cari_id"] = cari, ["model_karti_id"] = model, ["bant_id"] = bant, ["termin_tarihi"] = Tr.Bugun() },
            null, new[] { new Kayit { ["renk"] = "Siyah", ["beden"] = "M", ["siparis_adet"] = 1000 } }, S);
        app.Kaydet("kesim_foyu", new Kayit { ["is_emri_id"] = ie, ["kat_sayisi"] = 500 }, null,
            new[] { new Kayit { ["renk"] = "Siyah", ["beden"] = "M", ["beden_oran"] = 2 } }, S);
        return (bant, ie, model, app.Kalemler("model_karti", model)[1].Id);
    }

    private static long Fis(Uygulama app, (long Bant, long Ie, long Model, long OpSon) s, string tarih, long adet) =>
        app.Kaydet("uretim_fisi", new Kayit { ["tarih"] = tarih, ["saat_dilimi"] = "tam_gun", ["bant_id"] = s.Bant, ["is_emri_id"] = s.Ie }, null,
            new[] { new Kayit { ["model_operasyon_id"] = s.OpSon, ["renk"] = "Siyah", ["beden"] = "M", ["adet"] = adet } }, S);

    [Fact]
    public void TerminTahmini_SonBesUretimGunuYoksaBantKapasitesi_PazarAtlanir_RiskRengi()
    {
        var app = Ortam.Yeni();
        var s = Siparis(app);
        // No production yet: capacity 10 × 450 dk × 70% / SMV 10 = 315 a day, 1000 left → 4 working days, after the due date.
        var t = Fb.TerminTahmin(app, app.Bul("is_emri", s.Ie));
        Assert.Equal(("kapasite", 315m, 1000L, IsGunu(4), "kirmizi"), (t.Kaynak, t.Gunluk, t.Kalan, t.Tarih, t.Risk));

        // Six production days: the oldest (500) falls out, the last five average 20; 400 left → 20 working days.
        Fis(app, s, Gun(-9), 500);
        for (var g = -5; g <= -1; g++) Fis(app, s, Gun(g), 20);
        var ie = app.Bul("is_emri", s.Ie);
        t = Fb.TerminTahmin(app, ie);
        Assert.Equal(("son5gun", 20m, 400L, IsGunu(20)), (t.Kaynak, t.Gunluk, t.Kalan, t.Tarih));

        // Red past the due date, yellow within 2 days of it, green otherwise; no due date, no risk.
        foreach (var (fark, risk) in new[] { (-1, "kirmizi"), (0, "sari"), (2, "sari"), (3, "yesil") })
        {
            ie["termin_tarihi"] = Tr.TarihEkle(t.Tarih!, fark);
            Assert.Equal(risk, Fb.TerminTahmin(app, ie).Risk);
        }
        ie["termin_tarihi"] = null;
        Assert.Null(Fb.TerminTahmin(app, ie).Risk);
    }

    [Fact]
    public void DemetEtiketi_IsEmrineRenkBedeneVeDemeteCozulur()
    {
        var app = Ortam.Yeni();
        var s = Siparis(app);
        var no = app.Bul("is_emri", s.Ie).Metin("no");
        // The first sheet holds bundles 1–50 (1000 at 20); a second sheet continues at 51, a size outside the order too.
        // Re-saving its header keeps its own numbers.
        var kf = app.Kaydet("kesim_foyu", new Kayit { ["is_emri_id"] = s.Ie, ["kat_sayisi"] = 30, ["demet_buyuklugu"] = 25 }, null, new[]
        {
            new Kayit { ["renk"] = "Siyah", ["beden"] = "M", ["beden_oran"] = 1 },
            new Kayit { ["renk"] = "Mor", ["beden"] = "S", ["beden_oran"] = 1 },
        }, S);
        app.Kaydet("kesim_foyu", new Kayit { ["kat_sayisi"] = 30 }, kf, null, S);

        Assert.Equal((s.Ie, (string?)null, (string?)null, (long?)null), Kod(no));
        Assert.Equal((s.Ie, "Siyah", "M", 1L), Kod(no + ".1"));
        Assert.Equal((s.Ie, "Siyah", "M", 52L), Kod(no + ".52"));
        Assert.Equal((s.Ie, "Mor", "S", 53L), Kod(no + ".53"));
        Assert.Null(Fb.BarkodCoz(app, no + ".55").IsEmri);
        Assert.Null(Fb.BarkodCoz(app, "XX-1.1").IsEmri);

        // Code 128: quiet zones of 10, start + data + check symbols of 11 modules, a stop of 13.
        var kod = no + ".52";
        Assert.Equal((10 + 11 * (kod.Length + 2) + 13 + 10) * 1.1m, Fb.BarkodParcalari(kod, 40, 1.1m).Genislik);

        (long?, string?, string?, long?) Kod(string barkod)
        {
            var (ie, renk, beden, demet) = Fb.BarkodCoz(app, barkod);
            return (ie?.Id, renk, beden, demet);
        }
    }

    [Fact]
    public void UretimFisiSilme_KilitliYalnizYonetici_BantRoluYalnizBugun()
    {
        var app = Ortam.Yeni("bant");
        var s = Siparis(app);
        long bugun = Fis(app, s, Tr.Bugun(), 30), dun = Fis(app, s, Gun(-1), 20), kilitli = Fis(app, s, Tr.Bugun(), 10);
        app.Db.Guncelle("uretim_fisi", new Kayit { ["kilitli"] = 1 }, kilitli);
        Assert.Contains("bugünün", Assert.Throws<Hata>(() => app.Sil("uretim_fisi", dun)).Message);
        Assert.Contains("Kilitli", Assert.Throws<Hata>(() => app.Sil("uretim_fisi", kilitli)).Message);
        Assert.Throws<Hata>(() => app.Kaydet("uretim_fisi", new Kayit { ["calisan_personel_sayisi"] = 3 }, kilitli, null, S));
        app.Sil("uretim_fisi", bugun);
        Assert.Equal(30, app.Bul("is_emri", s.Ie).Tam("uretilen_toplam"));

        // Another day is fine outside the bant role; a locked slip still needs a manager.
        app = Ortam.Yeni("uretim");
        s = Siparis(app);
        dun = Fis(app, s, Gun(-1), 20);
        kilitli = Fis(app, s, Gun(-1), 10);
        app.Db.Guncelle("uretim_fisi", new Kayit { ["kilitli"] = 1 }, kilitli);
        Assert.Throws<Hata>(() => app.Sil("uretim_fisi", kilitli));
        app.Sil("uretim_fisi", dun);

        app = Ortam.Yeni();
        s = Siparis(app);
        kilitli = Fis(app, s, Gun(-1), 10);
        app.Db.Guncelle("uretim_fisi", new Kayit { ["kilitli"] = 1 }, kilitli);
        app.Sil("uretim_fisi", kilitli);
        Assert.Null(app.Bul("uretim_fisi", kilitli));
    }

    [Fact]
    public void ModelKarti_OperasyonUcretiTeklifMarjVeGerceklesen()
    {
        var app = Ortam.Yeni();
        app.AyarKaydet("sektor.dakika_ucreti", "0.37");
        var id = app.Kaydet("model_karti", new Kayit { ["model_adi"] = "Etek", ["satis_iscilik_fiyati"] = 12 }, null, new[]
        {
            new Kayit { ["operasyon_adi"] = "Yan dikiş", ["smv_dk"] = 0.5m },
            new Kayit { ["operasyon_adi"] = "Etek reçme", ["smv_dk"] = 1.5m, ["birim_ucret"] = 0.9m },
        }, S);
        // An empty rate is SMV × dakika_ucreti, unrounded (0.185); a given rate stays.
        var op = app.Kalemler("model_karti", id);
        Assert.Equal((0.185m, 0.9m), (op[0].Ondalik("birim_ucret"), op[1].Ondalik("birim_ucret")));
        // SMV 2 × 6.1 = 12.20 a piece; +15% = 14.03; margin on the agreed 12 is (12 − 12.20) / 12 = −1.7%.
        var m = app.Bul("model_karti", id);
        Assert.Equal((2m, 12.2m, 14.03m, -1.7m),
            (m.Ondalik("toplam_smv"), m.Ondalik("iscilik_maliyeti_adet"), m.Ondalik("onerilen_fiyat"), m.Ondalik("marj_yuzde")));

        // Actual: one full-day slip of 10 people (4500 person-minutes) for 100 pieces = 45 dk a piece.
        var s = Siparis(app);
        Fis(app, s, Tr.Bugun(), 100);
        var g = Fb.ModelGerceklesen(app, app.Bul("model_karti", s.Model));
        Assert.Equal((100L, 45m, 22.2m, (decimal?)274.5m, 2.22m), (g.Adet, g.DkAdet, g.Verim, g.Maliyet, g.ParcaAdet));
    }
}
