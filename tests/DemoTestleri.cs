/*
 * Checks that the demo data, loaded through the registered demo loader on a fresh application,
 * agrees with the totals and states that saving derives. For every work order it recomputes each
 * header total straight from the movement tables with SQL and compares. It then rebuilds the
 * expected status from those totals. Last, it checks production slip and reconciliation totals
 * against their lines.
 */
using CY.Veri;
using FasonBant;
using Xunit;

namespace FasonBant.Tests;

/// <summary>The demo workshop: it loads through the registered loader and its records carry the hooks' totals.</summary>
public class DemoTestleri
{
    [Fact]
    public void DemoYuklenir_IsEmirleriHareketlerinToplaminiVeDurumunuTasir()
    {
        var app = Ortam.Yeni();
        // The null-forgiving call expects the registrations to supply a demo loader; if none is
        // set, invoking the null delegate throws and the test fails.
        app.Davranis.DemoYukleyici!(app);

        // Takes the first main-company customer by id.
        var cari = app.Listele("cari", new Kosul { ["tur"] = "ana_firma" }, "id ASC", 1)[0];
        Assert.Equal("Mavi Kıyı", cari.Metin("kisa_ad"));
        Assert.NotEmpty(app.Listele("uretim_fisi", new Kosul { ["tarih"] = Tr.Bugun() }));

        long Sql(string sql, params object[] p) => app.Db.DegerTam(sql, p);
        // Sums waybill line quantities for one work order and one waybill type; COALESCE turns an
        // order with no such waybills into 0 rather than NULL.
        long Irs(string tur, long id) => Sql("SELECT COALESCE(SUM(l.`miktar`),0) FROM `irsaliye_kalem` l JOIN `irsaliye` i ON i.`id` = l.`irsaliye_id` "
            + "WHERE i.`is_emri_id` = ? AND i.`tur` = ?", id, tur);
        var isler = app.Listele("is_emri");
        foreach (var ie in isler)
        {
            var kal = app.Kalemler("is_emri", ie.Id);
            Assert.Equal(kal.Sum(k => k.Tam("siparis_adet")), ie.Tam("toplam_adet"));
            Assert.Equal(Sql("SELECT COALESCE(SUM(k.`kesilen_adet`),0) FROM `kesim_kalem` k JOIN `kesim_foyu` f ON f.`id` = k.`kesim_foyu_id` WHERE f.`is_emri_id` = ?", ie.Id),
                ie.Tam("kesilen_toplam"));
            // Only lines on operations flagged as last count as produced, so a piece that passes
            // through several operations is counted once.
            Assert.Equal(Sql("SELECT COALESCE(SUM(k.`adet`),0) FROM `uretim_kalem` k JOIN `uretim_fisi` f ON f.`id` = k.`uretim_fisi_id` "
                + "JOIN `model_operasyon` o ON o.`id` = k.`model_operasyon_id` WHERE f.`is_emri_id` = ? AND o.`son_operasyon` = 1", ie.Id), ie.Tam("uretilen_toplam"));
            Assert.Equal(Irs("kesimli_parca_girisi", ie.Id), ie.Tam("gelen_toplam"));
            // Repair returns are netted out of shipments before comparing.
            Assert.Equal(Irs("musteriye_sevk", ie.Id) - Irs("tamire_gelen", ie.Id), ie.Tam("sevk_toplam"));
            Assert.Equal(Sql("SELECT COALESCE(SUM(`fire_adet`),0) FROM `kalite_kontrol` WHERE `is_emri_id` = ?", ie.Id), ie.Tam("fire_toplam"));
            // Every movement is in the assortment, so the lines add up to the header.
            Assert.Equal(ie.Tam("kesilen_toplam"), kal.Sum(k => k.Tam("kesilen_adet")));
            Assert.Equal(ie.Tam("sevk_toplam"), kal.Sum(k => k.Tam("sevk_adet")));
            var sevk = ie.Tam("sevk_toplam");
            // Work counts as started if pieces were either cut in-house or received already cut,
            // whichever is larger.
            var kaynak = Math.Max(ie.Tam("kesilen_toplam"), ie.Tam("gelen_toplam"));
            var fis = Sql("SELECT COUNT(*) FROM `uretim_fisi` WHERE `is_emri_id` = ?", ie.Id);
            // Expected status, tried top down: any net shipment gives sevk_edildi once shipped
            // plus scrap reaches the ordered total, else kismi_sevk; then produced pieces give
            // utu_paket, any slip dikimde, any cut or received piece kesimde, otherwise acik. E.g.
            // ordered 150, shipped 100, scrap 50 → sevk_edildi; with scrap 3 → kismi_sevk.
            Assert.Equal(sevk > 0 ? (sevk + ie.Tam("fire_toplam") >= ie.Tam("toplam_adet") ? "sevk_edildi" : "kismi_sevk") : ie.Tam("uretilen_toplam") > 0 ? "utu_paket"
                : fis > 0 ? "dikimde" : kaynak > 0 ? "kesimde" : "acik", ie.Metin("durum"));
        }
        // Requires the demo to reach at least four different statuses, so more than one branch
        // above is exercised.
        Assert.True(isler.Select(i => i.Metin("durum")).Distinct().Count() >= 4);

        foreach (var f in app.Listele("uretim_fisi"))
            Assert.Equal(app.Kalemler("uretim_fisi", f.Id).Sum(k => k.Ondalik("kazanilan_dk")), f.Ondalik("toplam_kazanilan_dk"), 2);
        foreach (var m in app.Listele("mutabakat"))
        {
            Assert.Equal(app.Kalemler("mutabakat", m.Id).Sum(k => k.Ondalik("net_tutar")), m.Ondalik("matrah"), 2);
            Assert.Equal(m.Ondalik("odenecek_tutar") - m.Ondalik("tahsil_edilen"), m.Ondalik("kalan"), 2);
            // The first line's waybill must point back to this reconciliation; a reconciliation
            // with no lines would fail here on the index.
            Assert.Equal(m.Id, app.Bul("irsaliye", app.Kalemler("mutabakat", m.Id)[0].Tam("irsaliye_id"))!.Tam("mutabakat_id"));
        }
    }
}
