/*
 * Tests timesheets, period payroll and the lock that approving a payroll puts on its period.
 * Helpers save a person, a timesheet day and a computed payroll record. Some tests open two
 * applications on one database file, one per role, to check which role may edit, approve or delete
 * locked or approved records. Dates use a year after the current one, and payroll periods are
 * "year-month" strings.
 */
using CY.Veri;
using FasonBant;
using Xunit;

namespace FasonBant.Tests;

/// <summary>Puantaj, hakediş ve dönem kilidi.</summary>
public class PersonelTestleri
{
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    /// <summary>
    /// Next calendar year as text, used as the year of every test date.
    /// </summary>
    private static readonly string Y = (Saat.Bugun.Year + 1).ToString();

    /// <summary>Aynı veritabanında yönetici ve "uretim" rolünde iki uygulama.</summary>
    private static (Uygulama Yon, Uygulama Ur) IkiRol()
    {
        // Both applications share one database file, so records saved in one role are visible to
        // the other.
        var yol = Ortam.Yol();
        return (new Uygulama(yol, Ortam.Kayitlar()), new Uygulama(yol, Ortam.Kayitlar(), "uretim"));
    }

    private static long Personel(Uygulama app, string tip, decimal ucret, string giris = "2020-01-01") =>
        app.Kaydet("personel", new Kayit
        {
            ["ad_soyad"] = "Test " + tip, ["dogum_tarihi"] = "1990-01-01", ["ise_giris_tarihi"] = giris,
            ["ucret_tipi"] = tip, ["aylik_net_ucret"] = ucret,
        }, null, null, S);

    private static long Puantaj(Uygulama app, long pid, string tarih, string durum = "geldi") =>
        app.Kaydet("puantaj", new Kayit
        {
            ["tarih"] = tarih, ["personel_id"] = pid, ["durum"] = durum,
            ["giris_saati"] = "08:00", ["cikis_saati"] = "17:30", ["mola_dk"] = 60,
        }, null, null, S);

    private static long Hakedis(Uygulama app, long pid, string donem)
    {
        // Computes the payroll fields for the person and period.
        var v = Fb.HakedisHesapla(app, app.Bul("personel", pid)!, donem).Veri;
        // The saved record keeps every computed field except odenecek.
        v.Remove("odenecek");
        return app.Kaydet("personel_hakedis", v, null, null, S);
    }

    /// <summary>
    /// Reads a record's kilitli flag as a number.
    /// </summary>
    private static long Kilit(Uygulama app, string tablo, long id) => app.Bul(tablo, id)!.Tam("kilitli");

    [Fact]
    public void OnayDonemiKilitler_KilitliPuantajiYalnizYoneticiSiler()
    {
        var (yon, ur) = IkiRol();
        var pid = Personel(yon, "parca_basi", 28075.5m);
        var ici = Puantaj(yon, pid, Y + "-05-10");
        var disi = Puantaj(yon, pid, Y + "-06-01");
        long Fis(string tarih)
        {
            // The production slip and its line are inserted through the database layer rather than
            // Kaydet.
            var f = yon.Db.Ekle("uretim_fisi", new Kayit { ["tarih"] = tarih, ["kilitli"] = 0 });
            yon.Db.Ekle("uretim_kalem", new Kayit { ["uretim_fisi_id"] = f, ["personel_id"] = pid, ["kazanilan_dk"] = 600, ["tutar"] = 204 });
            return f;
        }
        // One slip falls inside May, the other on 30 April, just before it.
        var fisIci = Fis(Y + "-05-12");
        var fisDisi = Fis(Y + "-04-30");

        var h = Hakedis(yon, pid, Y + "-05");
        // The piece-rate earning is 204, from the May slip alone; the April one is outside the
        // period.
        Assert.Equal(204m, yon.Bul("personel_hakedis", h)!.Ondalik("parca_basi_kazanc"));
        Assert.Equal(0, Kilit(yon, "puantaj", ici));
        yon.Kaydet("personel_hakedis", new Kayit { ["durum"] = "onaylandi" }, h, null, S);
        // Approving locks the May timesheet day but not the June one.
        Assert.Equal((1, 0), (Kilit(yon, "puantaj", ici), Kilit(yon, "puantaj", disi)));
        // The same holds for production slips: the May slip is locked, the April slip is not.
        Assert.Equal((1, 0), (Kilit(yon, "uretim_fisi", fisIci), Kilit(yon, "uretim_fisi", fisDisi)));

        // The uretim role can neither delete nor edit the locked day.
        Assert.Throws<Hata>(() => ur.Sil("puantaj", ici));
        Assert.Throws<Hata>(() => ur.Kaydet("puantaj", new Kayit { ["mola_dk"] = 30 }, ici, null, S));
        Assert.NotNull(yon.Bul("puantaj", ici));
        // The unlocked June day can be deleted by the uretim role, and the locked day by the
        // manager.
        ur.Sil("puantaj", disi);
        yon.Sil("puantaj", ici);
        Assert.Null(yon.Bul("puantaj", ici));
    }

    [Fact]
    public void DevamsizlikUcretliGunuVeSabitUcretiDusurur()
    {
        var app = Ortam.Yeni();
        var pid = Personel(app, "sabit", 30000m);
        // One worked day and one annual leave day.
        Puantaj(app, pid, Y + "-05-04");
        Puantaj(app, pid, Y + "-05-05", "yillik_izin");
        foreach (var (gun, durum) in new[] { ("06", "gelmedi"), ("07", "ucretsiz_izin"), ("08", "raporlu") })
            Assert.Equal(0m, app.Bul("puantaj", Puantaj(app, pid, Y + "-05-" + gun, durum))!.Ondalik("calisma_saati"));
        var v = Fb.HakedisHesapla(app, app.Bul("personel", pid)!, Y + "-05").Veri;
        // Paid days are 27, so the fixed pay is 30000 × 27 / 30 = 27000.
        Assert.Equal((1m, 27m, 27000m, 1m), (v.Ondalik("calisilan_gun"), v.Ondalik("ucretli_gun"), v.Ondalik("sabit_hakedis"), v.Ondalik("fazla_mesai_saat")));
        // The overtime hour is paid at 30000 / 225 × 1.5 ≈ 199.9999…, rounded to 200.00, giving
        // 27200.
        Assert.Equal(27000m + Fb.Yuvarla(30000m / 225m * 1.5m, 2), v.Ondalik("odenecek"));

        // Dönem içinde işe giren: girişten önceki 10 gün ücretsiz.
        var yeni = Personel(app, "sabit", 30000m, Y + "-05-11");
        var yeniVeri = Fb.HakedisHesapla(app, app.Bul("personel", yeni)!, Y + "-05").Veri;
        // Paid days drop to 20, so the fixed pay is 30000 × 20 / 30 = 20000.
        Assert.Equal((20m, 20000m), (yeniVeri.Ondalik("ucretli_gun"), yeniVeri.Ondalik("sabit_hakedis")));
    }

    [Fact]
    public void OnayliHakedisiYalnizYoneticiSilerVeOnaylar()
    {
        var (yon, ur) = IkiRol();
        var pid = Personel(yon, "sabit", 30000m);
        // A draft payroll is created in the uretim role.
        var taslak = Hakedis(ur, pid, Y + "-05");
        // A second payroll for the same person and period is rejected, even for the manager.
        Assert.Throws<Hata>(() => Hakedis(yon, pid, Y + "-05"));
        // The uretim role cannot approve.
        Assert.Throws<Hata>(() => ur.Kaydet("personel_hakedis", new Kayit { ["durum"] = "onaylandi" }, taslak, null, S));
        yon.Kaydet("personel_hakedis", new Kayit { ["durum"] = "onaylandi", ["odenen"] = 1000 }, taslak, null, S);
        // The payable is 30000, so after 1000 paid, 29000 remains.
        Assert.Equal(29000m, yon.Bul("personel_hakedis", taslak)!.Ondalik("kalan"));
        // Once approved, the uretim role can no longer delete it; the manager can.
        Assert.Throws<Hata>(() => ur.Sil("personel_hakedis", taslak));
        Assert.NotNull(yon.Bul("personel_hakedis", taslak));
        yon.Sil("personel_hakedis", taslak);
        Assert.Null(yon.Bul("personel_hakedis", taslak));

        var diger = Hakedis(ur, Personel(yon, "sabit", 30000m), Y + "-05");
        // A draft payroll can still be deleted in the uretim role.
        ur.Sil("personel_hakedis", diger);
        Assert.Null(yon.Bul("personel_hakedis", diger));
    }
}
