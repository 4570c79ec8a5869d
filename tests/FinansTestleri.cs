/*
 * Exercises waybill tolerance, reconciliations, collections, customer balance and the e-waybill
 * export on a scenario that Kur builds on a fresh application. Kur saves a withholding customer, a
 * model, a two-colour work order, a cut-parts receipt, a shipment and a customer-approved scrap
 * record, and returns their ids. Mutabakat then gathers the month-to-date candidates into one
 * reconciliation. Tests change records through Kaydet and Sil and read back through Bul,
 * CariBakiye and MutabakatAdaylari, so each assertion checks what saving or deleting recomputed.
 */
using System.IO;
using CY.Arayuz;
using CY.Veri;
using FasonBant;
using Xunit;

namespace FasonBant.Tests;

/// <summary>Irsaliye toleransı, mutabakat, tahsilat, cari bakiye ve e-İrsaliye dökümü.</summary>
public class FinansTestleri
{
    /// <summary>
    /// The same save option is passed to every Kaydet call in this class.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Tevkifatlı ana firma (fire 50), iş emri Beyaz/L 100 + Siyah/M 50 × 20, 100 Beyaz/L gelen kesimli ve sevk,
    /// 3 onaylı atölye firesi. Mutabakatı: 2000 − 150 = 1850; KDV 370; tevkifat 259; ödenecek 1961.
    /// </summary>
    private static (Uygulama App, long Cari, long Ie, long Sevk, long Fire) Kur()
    {
        var app = Ortam.Yeni();
        var cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Ana", ["tur"] = "ana_firma", ["tevkifat_uygulanir"] = 1, ["fire_birim_bedeli"] = 50 }, null, null, S);
        var model = app.Kaydet("model_karti", new Kayit { ["model_adi"] = "Tişört", ["cari_id"] = cari },
            null, new[] { new Kayit { ["operasyon_adi"] = "Dikiş", ["smv_dk"] = 1m, ["son_operasyon"] = 1 } }, S);
        var ie = app.Kaydet("is_emri", new Kayit { ["cari_id"] = cari, ["model_karti_id"] = model, ["birim_iscilik_fiyati"] = 20 }, null, new[]
        {
            new Kayit { ["renk"] = "Beyaz", ["beden"] = "L", ["siparis_adet"] = 100 },
            new Kayit { ["renk"] = "Siyah", ["beden"] = "M", ["siparis_adet"] = 50 },
        }, S);
        Irs(app, cari, ie, "kesimli_parca_girisi", ("Beyaz", "L", 100));
        var sevk = Irs(app, cari, ie, "musteriye_sevk", ("Beyaz", "L", 100));
        var fire = app.Kaydet("kalite_kontrol", new Kayit
        {
            ["is_emri_id"] = ie, ["renk"] = "Beyaz", ["beden"] = "L", ["fire_adet"] = 3, ["fire_sorumlusu"] = "atolye", ["musteri_onayli"] = 1,
        }, null, null, S);
        return (app, cari, ie, sevk, fire);
    }

    /// <summary>
    /// Each tuple becomes one "urun" line; the waybill is dated today, so it falls inside the
    /// month-to-date window that Mutabakat uses.
    /// </summary>
    private static long Irs(Uygulama app, long cari, long ie, string tur, params (string Renk, string Beden, int Adet)[] satirlar) =>
        app.Kaydet("irsaliye", new Kayit { ["tur"] = tur, ["cari_id"] = cari, ["is_emri_id"] = ie, ["tarih"] = Tr.Bugun() }, null,
            satirlar.Select(s => new Kayit { ["kalem_turu"] = "urun", ["renk"] = s.Renk, ["beden"] = s.Beden, ["miktar"] = s.Adet }), S);

    /// <summary>
    /// Takes every candidate waybill from the start of the month to today and builds a single
    /// reconciliation from them, returning its id.
    /// </summary>
    private static long Mutabakat(Uygulama app, long cari) =>
        Fb.MutabakatOlustur(app, cari, Fb.MutabakatAdaylari(app, cari, Tr.AyBasi(), Tr.Bugun()).Select(i => i.Id).ToList(), Tr.AyBasi(), Tr.Bugun());

    [Fact]
    public void KismiTahsilatAcikBirakirTamTahsilatOdendiYapar()
    {
        var (app, cari, _, _, _) = Kur();
        var id = Mutabakat(app, cari);
        long Ode(decimal t) => app.Kaydet("kasa_hareket", new Kayit
        {
            ["tur"] = "tahsilat", ["cari_id"] = cari, ["mutabakat_id"] = id, ["tutar"] = t, ["odeme_sekli"] = "havale_eft",
        }, null, null, S);
        void Bak(string durum, decimal tahsil, decimal kalan, decimal bakiye)
        {
            var m = app.Bul("mutabakat", id)!;
            Assert.Equal((durum, tahsil, kalan), (m.Metin("durum"), m.Ondalik("tahsil_edilen"), m.Ondalik("kalan")));
            Assert.Equal(bakiye, Fb.CariBakiye(app, cari));
        }

        Assert.Equal(1961m, app.Bul("mutabakat", id)!.Ondalik("odenecek_tutar"));
        // Taslak bakiyeye girmez; tahsilat tam da olsa taslağı ödendi yapmaz.
        Ode(1000);
        // The 1000 paid already counts against the balance even though the draft's 1961 does not,
        // hence −1000.
        Bak("taslak", 1000, 961, -1000);
        // Onay kaydı tahsil edileni korur.
        app.Kaydet("mutabakat", new Kayit { ["durum"] = "onaylandi" }, id, null, S);
        // Once approved, the payable counts: 1961 − 1000 = 961.
        Bak("onaylandi", 1000, 961, 961);
        var son = Ode(961);
        // The second payment covers the remaining 961, so kalan reaches 0 and the state moves to
        // odendi.
        Bak("odendi", 1961, 0, 0);
        // Tahsilat silinince kalan geri gelir, durum onaylıya döner.
        app.Sil("kasa_hareket", son);
        Bak("onaylandi", 1000, 961, 961);
    }

    [Fact]
    public void SilinenMutabakatIrsaliyeVeFireyiSonrakineBirakir()
    {
        var (app, cari, _, sevk, fire) = Kur();
        var id = Mutabakat(app, cari);
        // Once linked to a reconciliation, the waybill no longer shows up as a candidate.
        Assert.Empty(Fb.MutabakatAdaylari(app, cari, Tr.AyBasi(), Tr.Bugun()));
        // A waybill already in one reconciliation cannot be put into another.
        Assert.Throws<Hata>(() => Fb.MutabakatOlustur(app, cari, new[] { sevk }, Tr.AyBasi(), Tr.Bugun()));

        app.Sil("mutabakat", id);
        // Deleting the reconciliation clears the link on both the waybill and the scrap record.
        Assert.Null(app.Bul("irsaliye", sevk)!["mutabakat_id"]);
        Assert.Null(app.Bul("kalite_kontrol", fire)!["mutabakat_id"]);
        var id2 = Mutabakat(app, cari);
        // The new reconciliation picks both up again: 100 × 20 − 3 × 50 = 1850.
        Assert.Equal(1850m, app.Bul("mutabakat", id2)!.Ondalik("matrah"));
        Assert.Equal(id2, app.Bul("irsaliye", sevk)!.Tam("mutabakat_id"));
        Assert.Equal(id2, app.Bul("kalite_kontrol", fire)!.Tam("mutabakat_id"));

        // Satırdan çıkarılan irsaliyenin ve firesinin bağı da çözülür.
        app.Kaydet("mutabakat", new Kayit(), id2, new List<Kayit>(), S);
        // Saving with an empty line list removes every line.
        Assert.Null(app.Bul("irsaliye", sevk)!["mutabakat_id"]);
        Assert.Null(app.Bul("kalite_kontrol", fire)!["mutabakat_id"]);
        // With no lines the payable drops to 0, so totals are recomputed from the lines on save.
        Assert.Equal(0m, app.Bul("mutabakat", id2)!.Ondalik("odenecek_tutar"));
    }

    [Fact]
    public void MutabakattakiIrsaliyeVeFireSilinemez()
    {
        var (app, cari, _, sevk, fire) = Kur();
        Mutabakat(app, cari);
        // Both deletes are refused while the records belong to a reconciliation.
        Assert.Throws<Hata>(() => app.Sil("irsaliye", sevk));
        Assert.Throws<Hata>(() => app.Sil("kalite_kontrol", fire));
        Assert.NotNull(app.Bul("irsaliye", sevk));
        Assert.NotNull(app.Bul("kalite_kontrol", fire));
    }

    [Fact]
    public void SevkToleransiRenkBedenBasinaNetSevkUzerinden()
    {
        var (app, cari, ie, sevk, _) = Kur();
        // Yalnız başlık kaydı kendi 100 adedini iki kez saymaz.
        app.Kaydet("irsaliye", new Kayit { ["arac_plaka"] = "34 AB 123" }, sevk, null, S);
        // With 100 Beyaz/L received and 100 already shipped, a further 3 is rejected.
        Assert.Throws<Hata>(() => Irs(app, cari, ie, "musteriye_sevk", ("Beyaz", "L", 3)));
        // Siyah/M gelmedi: iş emri toplamında yer olsa da sevk edilemez.
        Assert.Throws<Hata>(() => Irs(app, cari, ie, "musteriye_sevk", ("Siyah", "M", 1)));
        // Tamire gelen 5 net sevkten düşer: 100 − 5 + 7 = 102.
        Irs(app, cari, ie, "tamire_gelen", ("Beyaz", "L", 5));
        // Accepted, although the net shipment reaches 102 against the 100 received.
        Irs(app, cari, ie, "musteriye_sevk", ("Beyaz", "L", 7));
        // Mutabakatta tamire gelen eksi satırdır: (100 − 5 + 7) × 20 − 150.
        Assert.Equal(1890m, app.Bul("mutabakat", Mutabakat(app, cari))!.Ondalik("matrah"));
    }

    [Fact]
    public void EIrsaliyeDokumuGidenHerSatiraBirSatirYazar()
    {
        var (app, cari, ie, sevk, _) = Kur();
        // One outgoing waybill with two lines of 1 each, on top of Kur's shipment.
        Irs(app, cari, ie, "musteriye_sevk", ("Beyaz", "L", 1), ("Beyaz", "L", 1));
        // A unique temporary folder keeps runs from reading each other's files.
        var klasor = Path.Combine(Path.GetTempPath(), "fb-eirs-" + Guid.NewGuid().ToString("N"));
        // The export folder is a static setting, so it is pointed at the temporary folder before
        // the export runs.
        DisaAktar.Klasor = klasor;
        string? mesaj = null;
        // The notification message is captured so the test can check that it names the written
        // file.
        app.Bildirim += (_, m) => mesaj = m;

        EslestirmeSayfasi.EIrsaliyeDokumu(app);

        var yol = Path.Combine(klasor, "e-irsaliye-dokumu-" + Tr.Bugun() + ".csv");
        Assert.Contains(yol, mesaj);
        var satirlar = File.ReadAllLines(yol);
        // One header plus three outgoing lines: one from Kur's shipment and two from the new
        // waybill; the incoming cut-parts receipt is left out, as every data row is a customer
        // shipment.
        Assert.Equal(4, satirlar.Length);
        Assert.StartsWith("İrsaliye no;", satirlar[0]);
        Assert.All(satirlar.Skip(1), s => Assert.Contains(";Müşteriye sevk;", s));
        // The first data row belongs to the shipment from Kur.
        Assert.StartsWith(app.Bul("irsaliye", sevk)!.Metin("no") + ";", satirlar[1]);
    }
}
