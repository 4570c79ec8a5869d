/*
 * Business rules for a contract garment workshop, kept as static helpers that work on Kayit
 * records through Uygulama and its Db. The methods that take a record k, its earlier state eski
 * and sometimes its rows fill derived fields on k and throw Hata to reject it. The Yenile methods
 * for cutting sheets, production slips and dispatch notes all call IsEmriYenile, which rebuilds a
 * work order's per colour-size counts, header totals and status from those tables and quality
 * control. Reconciliations (mutabakat) are built from dispatch notes with approved workshop waste
 * as deductions, and cash movements write paid and remaining amounts back onto them and onto
 * payroll records. Approving a payroll record sets kilitli on the period's timesheets and
 * production slips, and UretimOnce and PuantajOnce then refuse changes from non-managers. Code 128
 * barcode drawing and reading, AQL sampling and proportional size splitting are pure helpers.
 */
using System.Globalization;
using System.Text;
using CY.Veri;

namespace FasonBant;

/// <summary>FasonBant iş kuralları: iş emri, asorti, kesim, bant, termin, barkod, irsaliye, mutabakat, kasa, personel, puantaj, hakediş.</summary>
public static class Fb
{
    /// <summary>
    /// Invariant culture keeps dates as yyyy-MM-dd and decimals with a dot whatever the server
    /// culture is, so stored keys and generated markup compare the same everywhere.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ============================================================ yardımcılar

    /// <summary>Açık (üretimde) iş emri durumları.</summary>
    public static readonly string[] AcikDurumlar = { "acik", "kesimde", "dikimde", "utu_paket", "kismi_sevk" };

    /// <summary>
    /// Trimming here means the colour-size keys built by Anahtar ignore stray spaces typed around
    /// values.
    /// </summary>
    public static string Metin(object? v) => Cevir.Metin(v).Trim();

    /// <summary>Tarihin yyyy-MM-dd biçimi; boş ya da çözülemeyen değerde "".</summary>
    public static string Gun(object? v) => Cevir.Tarih(v)?.ToString("yyyy-MM-dd", Inv) ?? "";

    /// <summary>
    /// Formats a date the same way Gun does, so both can be compared as strings with dates stored
    /// in the database.
    /// </summary>
    public static string T(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    public static DateTime? TarihCoz(string? s) => Cevir.Tarih(s);

    /// <summary>
    /// Away-from-zero rounding makes 2.345 at two places become 2.35; the .NET default,
    /// round-half-to-even, would give 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Renk-beden anahtarı: "renk|beden".</summary>
    public static string Anahtar(object? renk, object? beden) => Metin(renk) + "|" + Metin(beden);

    /// <summary>Model kartındaki renk / beden listesi (virgül, noktalı virgül ya da satır ile ayrılmış).</summary>
    public static IEnumerable<string> ListeCoz(object? v) =>
        Metin(v).Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Gives 0 for a null dictionary or a missing field, so the movement sums in IeHareket and
    /// IrsaliyeOnce can add and subtract without checking presence first.
    /// </summary>
    public static decimal H(Dictionary<string, decimal>? h, string alan) => h is not null && h.TryGetValue(alan, out var v) ? v : 0m;

    /// <summary>
    /// The role string is compared exactly, so only the role spelled "yonetici" passes;
    /// HakedisOnce, UretimOnce and PuantajOnce use this to let locked or approved records be
    /// edited.
    /// </summary>
    public static bool Yonetici(Uygulama app) => app.Kimlik.Rol == "yonetici";

    /// <summary>Para tutarlarını görebilen roller (bant ve üretim girişçileri göremez).</summary>
    public static bool ParaGorur(Uygulama app) => app.Kimlik.Rol is not ("bant" or "uretim");

    // ============================================================ iş emri

    public sealed record BantGunu(long Cikis, decimal Verim, long GunlukHedef, long SaatlikHedef, Kayit? IsEmri);
    /// <summary>
    /// Tarih is yyyy-MM-dd or null, Risk is "kirmizi", "sari", "yesil" or null, Gunluk is the daily
    /// rate used, Kaynak is "son5gun" or "kapasite", and Kalan is the pieces still to be produced.
    /// </summary>
    public sealed record TerminSonucu(string? Tarih, string? Risk, decimal Gunluk, string? Kaynak, long Kalan);
    /// <summary>
    /// Maliyet is null when no personnel-minutes were recorded; ParcaAdet is the piece-rate wages
    /// of all operations divided by finished pieces.
    /// </summary>
    public sealed record ModelSonucu(long Adet, decimal DkAdet, decimal Verim, decimal? Maliyet, decimal ParcaAdet);

    /// <summary>
    /// Minutes in a full working day; DilimDakika uses it for the "tam_gun" slot, BantKapasite
    /// multiplies by it, and BantGunluk divides by it to turn the daily target into an hourly one.
    /// </summary>
    const decimal GunlukDk = 450;
    /// <summary>Code 128 modül genişlikleri (çubuk, boşluk, …): değer 0–105, 106 bitiş.</summary>
    static readonly string[] Code128 = ("212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 " +
        "122231 113222 123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 " +
        "232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 " +
        "231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 " +
        "141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 124112 124211 " +
        "411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 114131 311141 411131 211412 " +
        "211214 211232 2331112").Split(' ');

    /// <summary>Asorti satırının kaynak adedi: gelen kesimli parça, yoksa burada kesilen.</summary>
    public static long Kaynak(Kayit kalem) => kalem.Tam("gelen_kesimli_adet") > 0 ? kalem.Tam("gelen_kesimli_adet") : kalem.Tam("kesilen_adet");

    /// <summary>Atölyede kalan = kaynak − net sevk (sevk_adet tamire geleni düşülmüş tutar) − fire.</summary>
    public static long AtolyedeKalan(Kayit kalem) => Kaynak(kalem) - kalem.Tam("sevk_adet") - kalem.Tam("fire_adet");

    /// <summary>Şu anki saat diliminin anahtarı; öğle arası sonraki dilime sayılır.</summary>
    public static string SaatDilimiSimdi() => Saat.Simdi.Hour switch
    {
        < 10 => "08-10", < 12 => "10-12", < 15 => "13-15", < 17 => "15-17", < 19 => "17-19", _ => "mesai",
    };

    /// <summary>Bir saat diliminin çalışma dakikası.</summary>
    static decimal DilimDakika(string dilim) => dilim == "tam_gun" ? GunlukDk : 120;

    /// <summary>Başlıkların kalemleri, başlıklarıyla.</summary>
    static IEnumerable<(Kayit B, Kayit K)> Kalemleriyle(Uygulama app, string tablo, Kosul kosul, string? sira = null) =>
        app.Listele(tablo, kosul, sira).SelectMany(b => app.Kalemler(tablo, b.Id).Select(k => (b, k)));

    /// <summary>Bir iş emrinin üretim satırları (başka bir fiş hariç tutulabilir), son operasyon bayrağıyla.</summary>
    static List<Kayit> UretimSatirlari(Uygulama app, long isEmriId, long haricFis = 0) => app.Db.Satirlar(
        "SELECT uk.*, COALESCE(mo.`son_operasyon`, 0) AS `son` FROM `uretim_kalem` uk JOIN `uretim_fisi` uf ON uf.`id` = uk.`uretim_fisi_id` " +
        "LEFT JOIN `model_operasyon` mo ON mo.`id` = uk.`model_operasyon_id` WHERE uf.`is_emri_id` = ? AND uf.`id` != ?", isEmriId, haricFis);

    /// <summary>Operasyon ücretleri (boşsa SMV × dakika_ucreti), toplam SMV, teklif maliyeti, önerilen fiyat ve marj.</summary>
    public static void ModelSonra(Kayit k, Uygulama app)
    {
        // The sector setting is read with 0.34 passed as the fallback argument.
        var du = app.SektorAyarOndalik("dakika_ucreti", 0.34m);
        // smv accumulates the minutes of every operation on the model and becomes toplam_smv
        // below.
        decimal smv = 0;
        var sira = 0;
        // Operations are handled in the order Kalemler returns them; that order is what the sira
        // counter numbers.
        foreach (var o in app.Kalemler("model_karti", k.Id))
        {
            smv += o.Ondalik("smv_dk");
            sira++;
            var y = new Kayit();
            // Only an empty (zero) wage is derived, so a wage typed by hand survives; for example
            // 1.5 minutes at 0.34 per minute gives 0.51.
            if (o.Ondalik("birim_ucret") == 0) y["birim_ucret"] = o.Ondalik("smv_dk") * du;
            // A sequence number is filled only where it is 0, so existing numbering stays and gaps
            // are left alone.
            if (o.Tam("sira") == 0) y["sira"] = sira;
            app.Db.Guncelle("model_operasyon", y, o.Id);
        }
        // Cost per piece is total SMV times the model's own minute cost, or the sector setting
        // with 6.1 passed as fallback when that is empty; 12 minutes at 6.1 gives 73.20.
        var maliyet = Yuvarla(smv * (Cevir.Bos(k["dakika_maliyeti"]) ? app.SektorAyarOndalik("dakika_maliyeti", 6.1m) : k.Ondalik("dakika_maliyeti")), 2);
        var satis = k.Ondalik("satis_iscilik_fiyati");
        // With cost 73.20 and kar_yuzde 20 the suggested price is 87.84; with a selling price of
        // 90 the margin is (90 − 73.20) / 90 × 100 = 18.7, and 0 when no selling price is set.
        app.Db.Guncelle("model_karti", new Kayit
        {
            ["toplam_smv"] = smv,
            ["iscilik_maliyeti_adet"] = maliyet,
            ["onerilen_fiyat"] = Yuvarla(maliyet * (1 + k.Ondalik("kar_yuzde") / 100), 2),
            ["marj_yuzde"] = satis > 0 ? Yuvarla((satis - maliyet) / satis * 100, 1) : 0m,
        }, k.Id);
    }

    /// <summary>Modelin tüm iş emirlerindeki gerçekleşen bant sonucu (personel-dakika: fişteki çalışan × dilim dakikası).</summary>
    public static ModelSonucu ModelGerceklesen(Uygulama app, Kayit model)
    {
        // adet counts only pieces from the last operation (finished garments), while tutar sums
        // wages of every operation, so ParcaAdet is total labour paid per finished piece.
        long adet = 0;
        decimal dk = 0, tutar = 0;
        foreach (var ie in app.Listele("is_emri", new Kosul { ["model_karti_id"] = model.Id }))
        {
            // UretimSatirlari is called without an exclusion, so every production slip of the work
            // order is included.
            foreach (var s in UretimSatirlari(app, ie.Id))
            {
                if (s.Tam("son") == 1) adet += s.Tam("adet");
                tutar += s.Ondalik("tutar");
            }
            // Available minutes come from the slip headers, not the rows: each slip adds its
            // personnel count times its slot's minutes, 20 people in a two-hour slot adding 2400.
            foreach (var f in app.Listele("uretim_fisi", new Kosul { ["is_emri_id"] = ie.Id }))
                dk += f.Tam("calisan_personel_sayisi") * DilimDakika(f.Metin("saat_dilimi"));
        }
        // Without finished pieces every ratio would divide by zero, so the result is all zeros
        // with no cost.
        if (adet == 0) return new(0, 0, 0, null, 0);
        // Example: 4800 personnel-minutes over 400 pieces gives 12 minutes per piece; with
        // toplam_smv 9 efficiency is 9 / 12 × 100 = 75.0, with minute cost 6 the cost is 72.00,
        // and 2000 paid in wages gives 5.00 per piece.
        var dkAdet = dk / adet;
        return new(adet, Yuvarla(dkAdet, 2), dkAdet > 0 ? Yuvarla(model.Ondalik("toplam_smv") / dkAdet * 100, 1) : 0,
            dk > 0 ? Yuvarla(dkAdet * model.Ondalik("dakika_maliyeti"), 2) : null, Yuvarla(tutar / adet, 2));
    }

    /// <summary>İş emri başlığı: işçilik fiyatı boşsa modelin anlaşılan fiyatı.</summary>
    public static void IsEmriOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // The agreed labour price is copied from the model only while the order's own price is
        // empty, so a price set on the order is never overwritten.
        if (Cevir.Bos(k["birim_iscilik_fiyati"]) && app.Bul("model_karti", k.Tam("model_karti_id")) is { } m)
            k["birim_iscilik_fiyati"] = m["satis_iscilik_fiyati"];
        // A new order without a status starts as "acik", one of AcikDurumlar, so it shows in
        // open-order lists and in TerminTahmin.
        if (Cevir.Bos(k["durum"])) k["durum"] = "acik";
    }

    /// <summary>
    /// Asorti satırlarını kesim föyü, üretim fişi (son operasyon), irsaliye ve kalite kontrolden yeniden hesaplar;
    /// sonra başlık toplamları, ilerleme ve durum (kapandı / iptal korunur).
    /// </summary>
    public static void IsEmriYenile(Uygulama app, long? isEmriId)
    {
        // Missing, zero or negative ids and deleted orders are ignored, so the Yenile callers can
        // pass a moved record's old order id without checking it.
        if (isEmriId is not > 0 || app.Bul("is_emri", isEmriId.Value) is not { } ie) return;
        var kosul = new Kosul { ["is_emri_id"] = ie.Id };
        // 0 gelen, 1 kesilen, 2 üretilen, 3 net sevk, 4 tamirde, 5 fire
        var h = new Dictionary<string, long[]>();
        // Returns the six-slot counter for the row's colour-size key, creating it on first use;
        // rows with empty colour and size all share the key "|".
        long[] V(Kayit x) => h.TryGetValue(Anahtar(x["renk"], x["beden"]), out var v) ? v : h[Anahtar(x["renk"], x["beden"])] = new long[6];
        // Pieces cut on every cutting sheet of the order go to slot 1.
        foreach (var (_, k) in Kalemleriyle(app, "kesim_foyu", kosul)) V(k)[1] += k.Tam("kesilen_adet");
        // Only rows of the operation flagged as last count as produced, so earlier operations do
        // not multiply the output.
        foreach (var s in UretimSatirlari(app, ie.Id))
            if (s.Tam("son") == 1) V(s)[2] += s.Tam("adet");
        // Tamire gelen net sevkten düşer; sonraki sevk önce tamirdekileri götürür.
        foreach (var (b, k) in Kalemleriyle(app, "irsaliye", kosul, "`tarih` ASC, `id` ASC"))
        {
            // Material rows on a dispatch note are not garments and are left out of every count.
            if (k.Metin("kalem_turu") == "malzeme") continue;
            var v = V(k);
            // The quantity is stored as a decimal and cut to whole pieces here.
            var q = (long)k.Ondalik("miktar");
            switch (b.Metin("tur"))
            {
                case "kesimli_parca_girisi": v[0] += q; break;
                // Example: 10 pieces come back for repair (net −10, in repair 10); a later
                // shipment of 15 adds 15 to net and clears the repair count to max(0, 10 − 15) =
                // 0, so the dated order of notes matters.
                case "musteriye_sevk": v[3] += q; v[4] = Math.Max(0, v[4] - q); break;
                case "tamire_gelen": v[3] -= q; v[4] += q; break;
            }
        }
        // Waste recorded in quality control goes to slot 5 whatever its responsible party.
        foreach (var kk in app.Listele("kalite_kontrol", kosul)) V(kk)[5] += kk.Tam("fire_adet");

        // t[0] is the ordered total and t[1]..t[6] mirror slots 0..5; the repair slot t[5] is
        // summed but not written to the header.
        var t = new long[7];
        var kalemler = app.Kalemler("is_emri", ie.Id);
        foreach (var k in kalemler)
        {
            // Removing each matched key leaves in h only movements whose colour-size is not in the
            // assortment; those are dropped except the empty key handled below.
            var v = h.Remove(Anahtar(k["renk"], k["beden"]), out var x) ? x : new long[6];
            var sip = k.Tam("siparis_adet");
            // Remaining is ordered minus net shipped minus waste, floored at 0, so overshipping
            // never shows a negative remainder.
            app.Db.Guncelle("is_emri_kalem", new Kayit
            {
                ["gelen_kesimli_adet"] = v[0], ["kesilen_adet"] = v[1], ["uretilen_adet"] = v[2], ["sevk_adet"] = v[3],
                ["tamirde_adet"] = v[4], ["fire_adet"] = v[5], ["kalan_adet"] = Math.Max(0, sip - v[3] - v[5]),
            }, k.Id);
            t[0] += sip;
            for (var i = 0; i < 6; i++) t[i + 1] += v[i];
        }
        // Renk-bedensiz hareketler başlık toplamına girer; asortide olmayan renk-beden girmez.
        if (h.TryGetValue("|", out var bos))
            for (var i = 0; i < 6; i++) t[i + 1] += bos[i];
        // Closed and cancelled orders keep their status; every other status is recalculated from
        // the totals on each call.
        var durum = ie.Metin("durum");
        // Checks run from furthest stage back: anything shipped gives sevk_edildi once shipped
        // plus waste covers the order (950 shipped and 50 waste of 1000) and kismi_sevk otherwise,
        // then produced pieces, then any production slip, then cut or received pieces, else acik.
        if (durum is not ("kapandi" or "iptal"))
            durum = t[4] > 0 ? (t[4] + t[6] >= t[0] ? "sevk_edildi" : "kismi_sevk")
                : t[3] > 0 ? "utu_paket"
                : app.Say("uretim_fisi", kosul) > 0 ? "dikimde"
                : t[1] + t[2] > 0 ? "kesimde" : "acik";
        // Progress is net shipped over ordered, so 450 of 1000 gives 45.0, and 0 for an order with
        // no quantities.
        app.Db.Guncelle("is_emri", new Kayit
        {
            ["toplam_adet"] = t[0], ["gelen_toplam"] = t[1], ["kesilen_toplam"] = t[2], ["uretilen_toplam"] = t[3],
            ["sevk_toplam"] = t[4], ["fire_toplam"] = t[6],
            ["ilerleme_yuzde"] = t[0] > 0 ? Yuvarla((decimal)t[4] / t[0] * 100, 1) : 0m,
            ["durum"] = durum,
        }, ie.Id);
    }

    /// <summary>Kesilen = kat × oran; toplam, planlanan kumaş ve fire; demetler iş emri içinde ardışık numaralanır.</summary>
    public static void KesimOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Rows passed in by the caller are edited in place; otherwise the stored rows of the
        // existing sheet are loaded, and a new sheet without rows has none.
        var satirlar = kalemler ?? (eski is null ? new() : app.Kalemler("kesim_foyu", eski.Id));
        // A bundle size of 0 means the default of 20, and the floor of 1 keeps the ceiling
        // division below from dividing by zero or a negative size.
        long kat = k.Tam("kat_sayisi"), boy = k.Tam("demet_buyuklugu"), top = 0;
        boy = Math.Max(1, boy == 0 ? 20 : boy);
        // Numbering continues after the highest bundle number on the order's other cutting sheets,
        // so the labels read by BarkodCoz stay unique within one order.
        var no = Cevir.Bos(k["is_emri_id"]) ? 0 : Kalemleriyle(app, "kesim_foyu", new Kosul { ["is_emri_id"] = k.Tam("is_emri_id"), ["id !="] = k.Id })
            .Select(x => x.K.Tam("son_demet_no")).DefaultIfEmpty(0).Max();
        foreach (var s in satirlar)
        {
            // Bundles are a ceiling division: 40 layers at ratio 3 gives 120 pieces, which at 20
            // per bundle makes 6 bundles; after an earlier last number of 12 this row takes 13 to
            // 18.
            long adet = kat * s.Tam("beden_oran"), n = adet > 0 ? (adet + boy - 1) / boy : 0;
            s["kesilen_adet"] = adet;
            s["demet_sayisi"] = n;
            // Rows with no pieces get 0 for both first and last bundle, which BarkodCoz skips.
            s["ilk_demet_no"] = n > 0 ? no + 1 : 0;
            no += n;
            s["son_demet_no"] = n > 0 ? no : 0;
            top += adet;
            // Rows are written back one by one only when they were loaded here; rows passed in are
            // stored by the caller.
            if (kalemler is null) app.Db.Guncelle("kesim_kalem", s.Sec(new[] { "kesilen_adet", "demet_sayisi", "ilk_demet_no", "son_demet_no" }), s.Id);
        }
        // Planned fabric is marker length times layers, so a 2.5 m marker over 40 layers plans 100
        // m.
        var plan = k.Ondalik("pastal_boyu_m") * kat;
        k["toplam_kesilen"] = top;
        k["planlanan_kumas_m"] = plan;
        // Fabric waste stays null until the used fabric is entered; 104 m used against 100 m
        // planned gives 4, and using less gives a negative value.
        k["kumas_fire_m"] = Cevir.Bos(k["harcanan_kumas_m"]) ? null : k.Ondalik("harcanan_kumas_m") - plan;
    }

    public static void KesimYenile(Uygulama app, Kayit k, Kayit? eski) => IsEmirleriniYenile(app, k, eski);

    /// <summary>Kaydın iş emrini, başka iş emrine taşındıysa eskisini de yeniler.</summary>
    static void IsEmirleriniYenile(Uygulama app, Kayit k, Kayit? eski)
    {
        // The current order is refreshed first; the old one is refreshed only when the record
        // moved to another order, so a single order is not rebuilt twice.
        IsEmriYenile(app, k.TamVeyaNull("is_emri_id"));
        if (eski is not null && eski.Tam("is_emri_id") != k.Tam("is_emri_id")) IsEmriYenile(app, eski.TamVeyaNull("is_emri_id"));
    }

    /// <summary>
    /// Üretim fişi: asortide olmayan renk-beden ve kaynağı (kesilen / gelen) aşan operasyon adedi reddedilir;
    /// SMV ve birim ücret satırda yoksa operasyondan kopyalanır; kazanılan dk, tutar, çıkış ve verim hesaplanır.
    /// </summary>
    public static void UretimOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // kilitli is set by HakedisSonra when a payroll period is approved, after which only a
        // manager may change the slip.
        if (eski?.Tam("kilitli") == 1 && !Yonetici(app))
            throw new Hata("Kilitli üretim fişi değiştirilemez (onaylı hakediş dönemi).");
        var satirlar = kalemler ?? (eski is null ? new() : app.Kalemler("uretim_fisi", eski.Id));
        // The personnel count is copied from the band only when empty, so a count entered for this
        // slip wins.
        if (Cevir.Bos(k["calisan_personel_sayisi"]) && app.Bul("bant", k.Tam("bant_id")) is { } bant)
            k["calisan_personel_sayisi"] = bant["calisan_sayisi"];
        var op = new Dictionary<long, Kayit?>();
        // Caches operations by id, including ones not found, so each operation is fetched at most
        // once per call.
        Kayit? Op(Kayit s) => op.TryGetValue(s.Tam("model_operasyon_id"), out var o) ? o : op[s.Tam("model_operasyon_id")] = app.Bul("model_operasyon", s.Tam("model_operasyon_id"));
        if (app.Bul("is_emri", k.Tam("is_emri_id")) is { } ie)
        {
            // The allowed quantity per colour-size is the sum of Kaynak over assortment rows with
            // that key (received cut pieces when above zero, otherwise pieces cut here).
            var kaynak = app.Kalemler("is_emri", ie.Id).GroupBy(x => Anahtar(x["renk"], x["beden"])).ToDictionary(g => g.Key, g => g.Sum(Kaynak));
            // Other slips of the order are read without this slip's stored rows and the rows being
            // saved are added, so an edited slip is not counted twice.
            var hepsi = UretimSatirlari(app, ie.Id, k.Id).Concat(satirlar).ToList();
            foreach (var s in satirlar)
            {
                var a = Anahtar(s["renk"], s["beden"]);
                // Rows without colour and size use the key "|" and are only checked against the
                // order's whole total.
                if (a != "|" && !kaynak.ContainsKey(a))
                    throw new Hata(s.Metin("renk") + " / " + s.Metin("beden") + " bu iş emrinin asortisinde yok.");
                var ayni = hepsi.Where(x => x.Tam("model_operasyon_id") == s.Tam("model_operasyon_id")).ToList();
                // For the row's operation, tum sums all slips in every colour-size and rb sums the
                // same colour-size only.
                long tum = ayni.Sum(x => x.Tam("adet")), rb = ayni.Where(x => Anahtar(x["renk"], x["beden"]) == a).Sum(x => x.Tam("adet"));
                // Example: with 100 medium pieces available, 80 already booked for an operation
                // and 30 on this slip, rb is 110 and the slip is refused; any operation may also
                // not exceed the order's total source.
                if (tum > kaynak.Values.Sum() || a != "|" && rb > kaynak[a])
                    throw new Hata("Kesilen adet aşılıyor: " + Op(s)?.Metin("operasyon_adi") + (a != "|" ? " · " + a.Replace("|", " / ") + " toplamı " + rb + ", kesilen / gelen " + kaynak[a]
                        : " toplamı " + tum + ", kesilen / gelen " + kaynak.Values.Sum()) + " adet.");
            }
        }
        decimal dk = 0, tutar = 0;
        long cikis = 0;
        foreach (var s in satirlar)
        {
            var o = Op(s);
            // Minutes and wage are copied from the operation only where the row leaves them empty,
            // so a row-level override keeps its value.
            if (Cevir.Bos(s["smv_dk"])) s["smv_dk"] = o?["smv_dk"];
            if (Cevir.Bos(s["birim_ucret"])) s["birim_ucret"] = o?["birim_ucret"];
            s["kazanilan_dk"] = s.Tam("adet") * s.Ondalik("smv_dk");
            s["tutar"] = s.Tam("adet") * s.Ondalik("birim_ucret");
            dk += s.Ondalik("kazanilan_dk");
            tutar += s.Ondalik("tutar");
            // Output counts pieces of the last operation only, the same rule UretimSatirlari' son
            // flag applies in IsEmriYenile.
            if (o?.Tam("son_operasyon") == 1) cikis += s.Tam("adet");
            // Rows loaded here are saved one by one; rows passed in are stored by the caller.
            if (kalemler is null) app.Db.Guncelle("uretim_kalem", s.Sec(new[] { "smv_dk", "birim_ucret", "kazanilan_dk", "tutar" }), s.Id);
        }
        // A "tam_gun" slip offers people × 450 minutes and any other slot people × 120.
        var musait = k.Tam("calisan_personel_sayisi") * DilimDakika(k.Metin("saat_dilimi"));
        k["toplam_kazanilan_dk"] = dk;
        k["toplam_tutar"] = Yuvarla(tutar, 2);
        k["cikis_adet"] = cikis;
        // Example: 20 people in a two-hour slot have 2400 minutes; earning 1800 gives 75.0
        // percent, and 0 when nobody is recorded.
        k["verim_yuzde"] = musait > 0 ? Yuvarla(dk / musait * 100, 1) : 0m;
    }

    public static void UretimYenile(Uygulama app, Kayit k, Kayit? eski) => IsEmirleriniYenile(app, k, eski);

    /// <summary>Bant kapasitesi (adet/gün) = çalışan × günlük dakika × hedef verim (boşsa %70) / modelin toplam SMV'si.</summary>
    static decimal BantKapasite(Uygulama app, Kayit? bant, Kayit? ie)
    {
        // Without a work order, or when its model is missing, SMV is 0 and the capacity is 0.
        var smv = ie is null ? 0 : app.Bul("model_karti", ie.Tam("model_karti_id"))?.Ondalik("toplam_smv") ?? 0;
        if (bant is null || smv <= 0) return 0;
        // A target efficiency of 0 means 70 percent.
        var verim = bant.Ondalik("hedef_verim_yuzde");
        // Example: 30 workers × 450 minutes × 70 / 100 over an SMV of 12 gives 787.5 pieces a day.
        return bant.Tam("calisan_sayisi") * GunlukDk * (verim != 0 ? verim : 70) / 100 / smv;
    }

    /// <summary>Bandın bugünü: çıkış, verim (kazanılan dk / personel-dakika), çalışılan iş emri, günlük ve saatlik hedef.</summary>
    public static BantGunu BantGunluk(Uygulama app, Kayit bant)
    {
        // Today's slips of this band newest first, so the order of the latest slip is taken as the
        // one in work.
        var fisler = app.Listele("uretim_fisi", new Kosul { ["bant_id"] = bant.Id, ["tarih"] = Tr.Bugun() }, "`id` DESC");
        // When no slip today points to an existing order, the band's open order with the earliest
        // due date is used for the targets.
        var ie = fisler.Select(f => app.Bul("is_emri", f.Tam("is_emri_id"))).FirstOrDefault(x => x is not null)
                 ?? app.Listele("is_emri", new Kosul { ["bant_id"] = bant.Id, ["durum"] = AcikDurumlar }, "`termin_tarihi` ASC", 1).FirstOrDefault();
        // Within each time slot only the largest personnel count is taken, so two slips in the
        // same slot do not count the same workers twice.
        var musait = fisler.GroupBy(f => f.Metin("saat_dilimi")).Sum(g => g.Max(f => f.Tam("calisan_personel_sayisi")) * DilimDakika(g.Key));
        var gunluk = BantKapasite(app, bant, ie);
        // Example: a daily target of 787.5 rounds to 788 and becomes 787.5 / 450 × 60 = 105 an
        // hour.
        return new(fisler.Sum(f => f.Tam("cikis_adet")), musait > 0 ? Yuvarla(fisler.Sum(f => f.Ondalik("toplam_kazanilan_dk")) / musait * 100, 1) : 0,
            (long)Yuvarla(gunluk, 0), (long)Yuvarla(gunluk / GunlukDk * 60, 0), ie);
    }

    /// <summary>
    /// Tahmini bitiş: kalan (sipariş − bant çıkışı) / günlük ortalama (son 5 üretim günü, yoksa bant kapasitesi),
    /// yarından başlayıp pazarlar atlanarak; risk termine göre.
    /// </summary>
    public static TerminSonucu TerminTahmin(Uygulama app, Kayit ie)
    {
        // Orders not in an open status get an empty estimate.
        if (!AcikDurumlar.Contains(ie.Metin("durum"))) return new(null, null, 0, null, 0);
        // Remaining is the order total minus the band output header that IsEmriYenile writes,
        // floored at 0.
        var kalan = Math.Max(0, ie.Tam("toplam_adet") - ie.Tam("uretilen_toplam"));
        // Sums output per production date and keeps the five latest dates that have slips, so days
        // without production do not lower the average.
        var gunler = app.Db.Satirlar("SELECT SUM(`cikis_adet`) AS `a` FROM `uretim_fisi` WHERE `is_emri_id` = ? GROUP BY `tarih` ORDER BY `tarih` DESC LIMIT 5", ie.Id);
        // Example: days of 300, 250 and 350 pieces give 900 / 3 = 300 a day.
        var gunluk = gunler.Count > 0 ? (decimal)gunler.Sum(g => g.Tam("a")) / gunler.Count : 0;
        var kaynak = "son5gun";
        // Without recorded output the band's theoretical capacity is used and the source becomes
        // "kapasite".
        if (gunluk <= 0) (gunluk, kaynak) = (BantKapasite(app, app.Bul("bant", ie.Tam("bant_id")), ie), "kapasite");
        // With no rate at all only the remaining count is returned, with no date or risk.
        if (gunluk <= 0) return new(null, null, 0, null, kalan);
        var d = Saat.Bugun;
        // Each needed day moves at least one day ahead and Sundays are skipped: 700 remaining at
        // 300 a day needs 3 days, so from a Friday the finish is Saturday, Monday, Tuesday; 0
        // remaining leaves today.
        for (var n = Math.Ceiling(kalan / gunluk); n > 0; n--)
            do d = d.AddDays(1); while (d.DayOfWeek == DayOfWeek.Sunday);
        var tm = Cevir.Tarih(ie["termin_tarihi"])?.Date;
        // Finishing after the due date is red, within two days of it yellow, otherwise green;
        // without a due date there is no risk value.
        return new(T(d), tm is null ? null : d > tm ? "kirmizi" : (tm.Value - d).TotalDays <= 2 ? "sari" : "yesil", Yuvarla(gunluk, 1), kaynak, kalan);
    }

    /// <summary>Açık iş emirleri tahminleriyle, en acili önce (kırmızı, sarı, yeşil, veri yok; sonra termin).</summary>
    public static List<(Kayit Ie, TerminSonucu Tahmin)> AcikIslerRiskli(Uygulama app) =>
        app.Listele("is_emri", new Kosul { ["durum"] = AcikDurumlar }, "`termin_tarihi` ASC")
            .Select(ie => (Ie: ie, Tahmin: TerminTahmin(app, ie)))
            .OrderBy(x => x.Tahmin.Risk switch { "kirmizi" => 0, "sari" => 1, "yesil" => 2, _ => 3 }).ToList();

    /// <summary>Ana firmaya gönderilecek düz metin durum özeti.</summary>
    public static string IeOzetMetni(Uygulama app, Kayit ie)
    {
        // The estimate is computed once and its date is appended only when one exists.
        var t = TerminTahmin(app, ie);
        return "İş emri " + ie.Metin("no") + " · " + app.GorunumAdi("model_karti", ie.Tam("model_karti_id"))
            + "\nDurum: " + app.Goster("is_emri", "durum", ie["durum"])
            + "\nSipariş " + Tr.SayiBicim(ie["toplam_adet"]) + " · bant çıkışı " + Tr.SayiBicim(ie["uretilen_toplam"]) + " · sevk " + Tr.SayiBicim(ie["sevk_toplam"]) + " adet"
            + "\nTermin " + Tr.TarihBicim(ie["termin_tarihi"]) + (t.Tarih != null ? " · tahmini bitiş " + Tr.TarihBicim(t.Tarih) : "");
    }

    /// <summary>WhatsApp paylaşım bağlantısı; numara yalnız rakam, 0… ya da 10 haneli numara 90… olur.</summary>
    public static string Whatsapp(object? telefon, string metin)
    {
        // Everything but ASCII digits is dropped, so spaces, brackets and a leading plus
        // disappear.
        var t = new string(Metin(telefon).Where(char.IsAsciiDigit).ToArray());
        // A leading 0 gets a 9 in front (0 then the number becomes 90 then the number), a bare
        // 10-digit number gets 90, and anything else is used as it is.
        t = t.StartsWith('0') ? "9" + t : t.Length == 10 ? "90" + t : t;
        // The message is percent-encoded so line breaks and Turkish letters survive in the query
        // string.
        return "https://wa.me/" + t + "?text=" + Uri.EscapeDataString(metin);
    }

    /// <summary>
    /// Up to three decimals with a dot and no trailing zeros, as SVG attributes expect.
    /// </summary>
    static string BarkodSayi(decimal x) => x.ToString("0.###", Inv);

    /// <summary>Tam bir &lt;svg&gt; olarak Code 128 barkodu, altında okunur metin.</summary>
    public static string BarkodSvg(string kod, decimal yukseklik, decimal modul)
    {
        // Bars start at the top; the 14 extra units below them hold the human-readable line.
        var (svg, genislik, cubukBoyu) = BarkodParcalari(kod, yukseklik, modul);
        string en = BarkodSayi(genislik), boy = BarkodSayi(cubukBoyu + 14);
        // The white rectangle gives the barcode a background, and the text is centred under the
        // bars with its baseline 12 units below them.
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {en} {boy}\" width=\"{en}\" height=\"{boy}\"><rect width=\"{en}\" height=\"{boy}\" fill=\"#fff\"/>{svg}"
            + $"<text x=\"{BarkodSayi(genislik / 2)}\" y=\"{BarkodSayi(cubukBoyu + 12)}\" text-anchor=\"middle\" font-family=\"Consolas, monospace\" font-size=\"11\">{Tr.H(kod)}</text></svg>";
    }

    /// <summary>
    /// Code 128 (B kod seti: başlangıç, veri, mod 103 kontrol, bitiş) çubukları (0,0)'dan çizilen SVG parçası olarak;
    /// iki yanda 10 modül sessiz bölge. Genişlik ve yükseklik SVG biriminde.
    /// </summary>
    public static (string Svg, decimal Genislik, decimal Yukseklik) BarkodParcalari(string kod, decimal yukseklik, decimal modul)
    {
        // 104 starts set B; each character from space to DEL maps to its code minus 32, and any
        // other character is encoded as a question mark.
        var d = new List<int> { 104 };
        d.AddRange(kod.Select(c => c is >= ' ' and <= '\x7f' ? c - 32 : '?' - 32));
        // The check value weights the start code by 1 and each data value by its position: for
        // "AB" that is 104 + 33 × 1 + 34 × 2 = 205, and 205 mod 103 = 102.
        d.Add(d.Select((v, i) => v * Math.Max(i, 1)).Sum() % 103);
        // 106 is the stop pattern, the only seven-element entry in the table.
        d.Add(106);
        var sb = new StringBuilder("<g fill=\"#000\">");
        // Drawing begins after a 10-module quiet zone.
        var x = 10 * modul;
        foreach (var p in d.Select(v => Code128[v]))
            for (var i = 0; i < p.Length; i++)
            {
                // Each digit of a pattern is a width in modules; even positions are drawn as bars
                // and odd ones only move x, leaving a gap.
                var w = (p[i] - '0') * modul;
                if (i % 2 == 0) sb.Append($"<rect x=\"{BarkodSayi(x)}\" y=\"0\" width=\"{BarkodSayi(w)}\" height=\"{BarkodSayi(yukseklik)}\"/>");
                x += w;
            }
        // The returned width adds the right-hand quiet zone, so the full width is 20 modules plus
        // the symbol.
        return (sb.Append("</g>").ToString(), x + 10 * modul, yukseklik);
    }

    /// <summary>Okutulan barkod: iş emri no'su ya da demet etiketindeki "no.demet" (kesim satırının renk-bedeniyle).</summary>
    public static (Kayit? IsEmri, string? Renk, string? Beden, long? Demet) BarkodCoz(Uygulama app, string kod)
    {
        // An exact work-order number wins before any bundle parsing, so an order number containing
        // a dot is still found.
        kod = kod.Trim();
        Kayit? Ie(string no) => app.Listele("is_emri", new Kosul { ["no"] = no }, null, 1).FirstOrDefault();
        if (Ie(kod) is { } ie) return (ie, null, null, null);
        var i = kod.LastIndexOf('.');
        // Splitting at the last dot keeps dots inside the order number; NumberStyles.None accepts
        // digits only, so signs or spaces make the code unknown.
        if (i > 0 && long.TryParse(kod[(i + 1)..], NumberStyles.None, Inv, out var d) && Ie(kod[..i]) is { } e)
            foreach (var (_, k) in Kalemleriyle(app, "kesim_foyu", new Kosul { ["is_emri_id"] = e.Id }))
                if (k.Tam("ilk_demet_no") is > 0 and var ilk && ilk <= d && d <= k.Tam("son_demet_no"))
                    return (e, k.Metin("renk"), k.Metin("beden"), d);
        // Unknown codes return all nulls rather than throwing.
        return (null, null, null, null);
    }

    /// <summary>ISO 2859-1 tek örneklem, normal muayene, genel seviye II: (örneklem, kabul sayısı). AQL kodu "a25" = 2,5.</summary>
    public static (int Orneklem, int Kabul) Aql(long lot, string aql)
    {
        // Sütunda kabul 0'ın düştüğü kod harfi: 6,5 → A, 4,0 → B, 2,5 → C, 1,5 → D, 1,0 → E, 0,65 → F.
        var i0 = Array.IndexOf(new[] { "a65", "a40", "a25", "a15", "a10", "a065" }, aql);
        // Only the six listed codes are accepted; any other string throws.
        if (i0 < 0) throw new Hata("Desteklenmeyen AQL: " + aql);
        int[] n = { 2, 3, 5, 8, 13, 20, 32, 50, 80, 125, 200, 315, 500, 800, 1250, 2000 }, ac = { 1, 2, 3, 5, 7, 10, 14, 21 };
        long[] sinir = { 8, 15, 25, 50, 90, 150, 280, 500, 1200, 3200, 10000, 35000, 150000, 500000 };
        // r counts the lot-size limits the lot exceeds, giving the code-letter row; a lot of 1000
        // exceeds eight limits, so r is 8.
        var r = sinir.Count(s => lot > s);
        // Oklar: kabul 0'ın üstü ve bir altı o satıra, iki altı kabul 1 satırına, kabul 21'in altı ona gider.
        r = r <= i0 + 1 ? i0 : r == i0 + 2 ? i0 + 3 : Math.Min(r, i0 + 10);
        // Example: lot 1000 at "a25" gives 80 samples with acceptance 5; lot 20 gives 5 samples
        // with acceptance 0; the sample is never larger than the lot.
        return ((int)Math.Min(n[r], lot), r == i0 ? 0 : ac[r - i0 - 3]);
    }

    /// <summary>Oranla dağıtım: taban(toplam × oran / oran toplamı); artanlar en yüksek orandan başlayarak birer eklenir.</summary>
    public static OrderedDictionary<string, long> AsortiDagit(long toplam, IEnumerable<KeyValuePair<string, long>> oranlar)
    {
        // The ratios are listed once so they are enumerated only once below.
        var o = oranlar.ToList();
        // Negative ratios count as 0 both in the total and in each share.
        var top = o.Sum(x => Math.Max(0, x.Value));
        var s = new OrderedDictionary<string, long>();
        // Floor shares: 11 pieces over ratios 1, 2, 2 give 2, 4, 4; a zero total or all-zero
        // ratios give 0 everywhere.
        foreach (var (a, v) in o) s[a] = toplam > 0 && top > 0 ? toplam * Math.Max(0, v) / top : 0;
        var kalan = toplam - s.Values.Sum();
        // Leftovers go one each to positive ratios from largest down, ties in input order, so the
        // 1 left above goes to the first ratio of 2, giving 2, 5, 4.
        foreach (var (a, _) in o.Where(x => x.Value > 0).OrderByDescending(x => x.Value))
            if (kalan-- > 0) s[a]++;
        return s;
    }

    // ============================================================ irsaliye, kalite, mutabakat, kasa

    public static readonly IReadOnlyDictionary<string, string> IrsaliyeTurleri = new Dictionary<string, string>
    {
        ["kesimli_parca_girisi"] = "Kesimli parça girişi",
        ["musteriye_sevk"] = "Müşteriye sevk",
        ["tamire_gelen"] = "Tamire gelen",
        ["fasona_sevk"] = "Fasona sevk",
        ["fasondan_donus"] = "Fasondan dönüş",
    };

    /// <summary>
    /// Statuses counted in CariBakiye as a final reconciliation.
    /// </summary>
    private static readonly string[] OnayliDurumlar = { "onaylandi", "faturalandi", "odendi" };

    /// <summary>
    /// İş emrinin renk-beden bazında kümülatif hareketleri (gelen, sevk, tamire_gelen, fasona, fasondan, fire,
    /// fire_atolye); <paramref name="haricIrsaliye"/> sayılmaz.
    /// </summary>
    public static Dictionary<string, Dictionary<string, decimal>> IeHareket(Uygulama app, long isEmriId, long haricIrsaliye = 0)
    {
        // Ordinal keys match Anahtar exactly, with case and culture ignored by nothing.
        var h = new Dictionary<string, Dictionary<string, decimal>>(StringComparer.Ordinal);
        void Ekle(Kayit s, string alan, decimal m)
        {
            var a = Anahtar(s["renk"], s["beden"]);
            if (!h.TryGetValue(a, out var d)) h[a] = d = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Adds to the named field of the colour-size bucket, creating the bucket on first use.
            d[alan] = H(d, alan) + m;
        }
        // The excluded note is normally the one being saved, so its stored quantities are not
        // counted next to the new ones; rows with no line type are kept, material rows are not.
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
            // All quality-control waste goes to fire, and waste charged to the workshop is counted
            // a second time under fire_atolye.
            Ekle(q, "fire", q.Tam("fire_adet"));
            if (q.Metin("fire_sorumlusu") == "atolye") Ekle(q, "fire_atolye", q.Tam("fire_adet"));
        }
        return h;
    }

    /// <summary>Yön, toplam adet, eşleşme / e-İrsaliye durumu; müşteriye sevkte renk-beden başına %2 tolerans.</summary>
    public static void IrsaliyeOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var tur = k.Metin("tur");
        // Only the five types in IrsaliyeTurleri are accepted.
        if (!IrsaliyeTurleri.ContainsKey(tur)) throw new Hata("İrsaliye türü seçin.");
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Tr.Bugun();
        // Received pieces, returns for repair and returns from a subcontractor are inbound; the
        // others are outbound.
        bool gelen = tur is "kesimli_parca_girisi" or "tamire_gelen" or "fasondan_donus";
        k["yon"] = gelen ? "gelen" : "giden";
        // An inbound note is "eslesti" once a counterpart document number is set and "acik" until
        // then; outbound notes clear matching and start their e-dispatch status as "hazirlanacak"
        // when empty.
        if (gelen) k["eslesme_durumu"] = Cevir.Bos(k["karsi_belge_no"]) ? "acik" : "eslesti";
        else
        {
            k["eslesme_durumu"] = null;
            if (Cevir.Bos(k["e_irsaliye_durum"])) k["e_irsaliye_durum"] = "hazirlanacak";
        }
        // Material lines are left out of the total and of the tolerance check.
        var urun = (kalemler ?? app.Kalemler("irsaliye", k.Id)).Where(s => s.Metin("kalem_turu") != "malzeme").ToList();
        if (urun.Any(s => s.Ondalik("miktar") < 0)) throw new Hata("İrsaliye miktarı eksi olamaz.");
        // The total is truncated to whole pieces.
        k["toplam_adet"] = (long)urun.Sum(s => s.Ondalik("miktar"));

        // Only customer shipments linked to a work order are limited.
        if (tur != "musteriye_sevk" || k.TamVeyaNull("is_emri_id") is not long isEmriId) return;
        var h = IeHareket(app, isEmriId, k.Id);
        var asorti = app.Kalemler("is_emri", isEmriId);
        // Net earlier shipment is shipped minus returned for repair, from every other note of the
        // order.
        decimal Net(Dictionary<string, decimal>? x) => H(x, "sevk") - H(x, "tamire_gelen");
        foreach (var g in urun.GroupBy(s => Anahtar(s["renk"], s["beden"])))
        {
            // A group with empty colour and size is checked against the whole order, using all
            // product lines of this note.
            bool tum = g.Key == "|";
            decimal kaynak = asorti.Where(a => tum || Anahtar(a["renk"], a["beden"]) == g.Key).Sum(Kaynak);
            decimal once = tum ? h.Values.Sum(Net) : Net(h.GetValueOrDefault(g.Key));
            decimal bu = (tum ? urun : (IEnumerable<Kayit>)g).Sum(s => s.Ondalik("miktar"));
            // Example: a source of 500 allows 510; 480 already shipped net plus 40 here makes 520,
            // so the note is rejected.
            if (once + bu > kaynak * 1.02m)
                throw new Hata((tum ? "İş emri" : g.Key.Replace("|", " / ")) + ": sevk " + Tr.SayiKisa(once + bu, 0)
                    + " adet, gelen kesimli / kesilen " + Tr.SayiKisa(kaynak, 0) + " adedin %2 toleransını aşıyor (en çok "
                    + Tr.SayiKisa(Math.Floor(kaynak * 1.02m), 0) + ").");
        }
    }

    /// <summary>İrsaliyenin iş emrini (ve taşındıysa eskisini) yeniler.</summary>
    public static void IrsaliyeYenile(Uygulama app, Kayit k, Kayit? eski) => IsEmirleriniYenile(app, k, eski);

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
        // A missing counterparty stops the whole operation before anything is written.
        var cari = app.Bul("cari", cariId) ?? throw new Hata("Cari bulunamadı.");
        bool fason = cari.Metin("tur") == "fasoncu";
        // Duplicate ids are removed so one note cannot appear twice in the draft.
        var idler = irsaliyeIdleri.Distinct().ToList();
        if (idler.Count == 0) throw new Hata("Mutabakat için en az bir irsaliye seçin.");
        var satirlar = new List<Kayit>();
        var fireler = new List<long>();
        var isler = new HashSet<long>();
        foreach (var iid in idler)
        {
            var irs = app.Bul("irsaliye", iid) ?? throw new Hata("İrsaliye bulunamadı (#" + iid + ").");
            // Every note must belong to this counterparty and be unlinked; any failure rejects the
            // whole draft.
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
            // The set lets each work order's waste deduction go only on the line of its first note
            // in the list.
            if (ie is not null && isler.Add(ie.Id))
            {
                // Only workshop-caused, customer-approved waste above zero that is not yet in a
                // reconciliation is deducted.
                var q = app.Listele("kalite_kontrol", new Kosul
                {
                    ["is_emri_id"] = ie.Id, ["fire_sorumlusu"] = "atolye", ["musteri_onayli"] = 1, ["mutabakat_id"] = null, ["fire_adet >"] = 0,
                });
                if (q.Count > 0)
                {
                    s["fire_adet"] = q.Sum(f => f.Tam("fire_adet"));
                    // The deduction rate per piece comes from the counterparty record.
                    s["fire_birim_bedeli"] = cari.Ondalik("fire_birim_bedeli");
                    fireler.AddRange(q.Select(f => f.Id));
                }
            }
            satirlar.Add(s);
        }
        long id = 0;
        // Header, rows and the waste links are written in one Db.Islem call, so the waste records
        // are tied to the new id.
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
        // Rows passed in are used as given; otherwise the stored rows of the reconciliation are
        // loaded.
        foreach (var s in kalemler ?? app.Kalemler("mutabakat", k.Id))
        {
            // A note already tied to a different reconciliation rejects the save; one tied to this
            // reconciliation passes.
            if (s.TamVeyaNull("irsaliye_id") is long iid && app.Bul("irsaliye", iid) is { } irs
                && irs.TamVeyaNull("mutabakat_id") is long mid && mid != k.Id)
                throw new Hata(irs.Metin("no") + " irsaliyesi zaten " + app.GorunumAdi("mutabakat", mid) + " mutabakatına bağlı.");
            // Example: 1000 pieces at 12.50 give 12500, 10 waste pieces at 30 deduct 300, and with
            // no extra charge the net line is 12200.
            s["tutar"] = Yuvarla(s.Tam("sevk_adet") * s.Ondalik("birim_fiyat"), 2);
            s["kesinti_tutari"] = Yuvarla(s.Tam("fire_adet") * s.Ondalik("fire_birim_bedeli"), 2);
            s["net_tutar"] = s.Ondalik("tutar") - s.Ondalik("kesinti_tutari") + s.Ondalik("ek_ucret");
            matrah += s.Ondalik("net_tutar");
        }
        // VAT rate and withholding share are filled only when empty; withholding is 0 unless the
        // counterparty is flagged for it.
        if (Cevir.Bos(k["kdv_orani"])) k["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 20);
        if (Cevir.Bos(k["tevkifat_yuzde"]))
            k["tevkifat_yuzde"] = app.Bul("cari", k.Tam("cari_id"))?.Tam("tevkifat_uygulanir") == 1 ? app.SektorAyarOndalik("tevkifat_yuzde", 70) : 0m;
        // Continuing the example at 20 percent VAT and 70 percent withholding: VAT 2440, withheld
        // 1708, payable 12200 + 2440 − 1708 = 12932.
        var kdv = Yuvarla(matrah * k.Ondalik("kdv_orani") / 100, 2);
        var tevkif = Yuvarla(kdv * k.Ondalik("tevkifat_yuzde") / 100, 2);
        k["matrah"] = matrah;
        k["kdv_tutari"] = kdv;
        k["tevkif_edilen_kdv"] = tevkif;
        k["odenecek_tutar"] = matrah + kdv - tevkif;
        // Remaining subtracts what has been collected; KasaSonra writes both fields again after
        // each payment.
        k["kalan"] = matrah + kdv - tevkif - k.Ondalik("tahsil_edilen");
        // The send time is stamped only on the change into "gonderildi" and only when empty, so
        // re-saving keeps the first time.
        if (k.Metin("durum") == "gonderildi" && eski?.Metin("durum") != "gonderildi" && Cevir.Bos(k["gonderim_tarihi"]))
            k["gonderim_tarihi"] = Tr.Simdi();
    }

    /// <summary>Satırlardaki irsaliyeleri mutabakata bağlar; satırdan çıkarılan irsaliye ve fire kesintisinin bağını çözer.</summary>
    public static void MutabakatSonra(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Without passed rows the links are left as they are.
        if (kalemler is null) return;
        // All links are cleared first and then set again from the current rows, so a note removed
        // from the rows becomes available for a later reconciliation.
        app.Db.Calistir("UPDATE `irsaliye` SET `mutabakat_id` = NULL WHERE `mutabakat_id` = ?", k.Id);
        foreach (var s in kalemler)
            if (s.TamVeyaNull("irsaliye_id") is long iid)
                app.Db.Guncelle("irsaliye", new Kayit { ["mutabakat_id"] = k.Id }, iid);
        // Waste links are kept only for work orders that still have a row carrying waste.
        var fireli = kalemler.Where(s => s.Tam("fire_adet") > 0).Select(s => s.Tam("is_emri_id")).ToHashSet();
        foreach (var q in app.Listele("kalite_kontrol", new Kosul { ["mutabakat_id"] = k.Id }))
            if (!fireli.Contains(q.Tam("is_emri_id"))) app.Db.Guncelle("kalite_kontrol", new Kayit { ["mutabakat_id"] = null }, q.Id);
    }

    /// <summary>Silinen mutabakatın irsaliye ve fire bağlarını çözer (bir sonraki mutabakata girebilsinler).</summary>
    public static void MutabakatSilOnce(Kayit k, Uygulama app)
    {
        // Both link types are cleared so the notes and waste records show up again in
        // MutabakatAdaylari and MutabakatOlustur.
        app.Db.Calistir("UPDATE `irsaliye` SET `mutabakat_id` = NULL WHERE `mutabakat_id` = ?", k.Id);
        app.Db.Calistir("UPDATE `kalite_kontrol` SET `mutabakat_id` = NULL WHERE `mutabakat_id` = ?", k.Id);
    }

    /// <summary>Kasa hareketi: tutar artı olmalı; tahsilat giriştir; çek / senet portföyde başlar.</summary>
    public static void KasaOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Zero and negative amounts are refused, so the direction is carried by tur and not by
        // sign.
        if (k.Ondalik("tutar") <= 0) throw new Hata("Tutar sıfırdan büyük olmalı.");
        if (Cevir.Bos(k["tarih"])) k["tarih"] = Tr.Bugun();
        // A movement tied to a reconciliation takes its counterparty when none is set.
        if (Cevir.Bos(k["cari_id"]) && k.TamVeyaNull("mutabakat_id") is long mid)
            k["cari_id"] = app.Bul("mutabakat", mid)?["cari_id"];
        // Only collections are stored as inflow; every other type keeps 0 here.
        k["giris"] = k.Metin("tur") == "tahsilat" ? k.Ondalik("tutar") : 0m;
        // Cheques and promissory notes begin as "portfoyde" when no state is set.
        if (k.Metin("odeme_sekli") is "cek" or "senet" && Cevir.Bos(k["cek_durumu"])) k["cek_durumu"] = "portfoyde";
    }

    /// <summary>Bağlı mutabakat(lar)ın tahsil edilen / kalan tutarı (onaylı ve kalanı bitmişse "ödendi") ve bağlı hakedişin ödeneni.</summary>
    public static void KasaSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Both the current and the previous link are refreshed, so moving a payment to another
        // reconciliation also lowers the old one.
        IEnumerable<long> Bagli(string alan) => new[] { k.Tam(alan), eski?.Tam(alan) ?? 0 }.Where(x => x > 0).Distinct();
        foreach (var mid in Bagli("mutabakat_id"))
        {
            if (app.Bul("mutabakat", mid) is not { } m) continue;
            // Collected is the sum of every cash movement tied to the reconciliation, whatever its
            // type.
            var tahsil = Yuvarla(Cevir.Ondalik(app.Db.Deger("SELECT COALESCE(SUM(`tutar`), 0) FROM `kasa_hareket` WHERE `mutabakat_id` = ?", mid)), 2);
            var kalan = m.Ondalik("odenecek_tutar") - tahsil;
            var g = new Kayit { ["tahsil_edilen"] = tahsil, ["kalan"] = kalan };
            // Balances under 0.01 count as settled; an approved or invoiced reconciliation becomes
            // "odendi", and a paid one that owes again goes back to "faturalandi" with an invoice
            // number or "onaylandi" without.
            if (kalan <= 0.009m && m.Metin("durum") is "onaylandi" or "faturalandi") g["durum"] = "odendi";
            else if (kalan > 0.009m && m.Metin("durum") == "odendi") g["durum"] = Cevir.Bos(m["fatura_no"]) ? "onaylandi" : "faturalandi";
            app.Db.Guncelle("mutabakat", g, mid);
        }
        // Personel ücret ödemesi: bağlı hakedişin ödenen / kalan tutarı.
        foreach (var hid in Bagli("personel_hakedis_id"))
        {
            if (app.Bul("personel_hakedis", hid) is not { } h) continue;
            // Paid is summed from every movement tied to the payroll record; remaining is its
            // payable minus that sum.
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

    // ============================================================ personel, puantaj, hakediş

    public sealed record HakedisSonucu(Kayit Veri, List<string> Uyarilar);

    /// <summary>
    /// Month names used by DonemSecenekleri, index 0 for January.
    /// </summary>
    private static readonly string[] Aylar = "Ocak Şubat Mart Nisan Mayıs Haziran Temmuz Ağustos Eylül Ekim Kasım Aralık".Split(' ');

    /// <summary>Bugün itibarıyla tamamlanmış yaş; doğum tarihi yoksa null.</summary>
    public static long? Yas(object? dogumTarihi) => Cevir.Tarih(dogumTarihi) is { } d ? YasTarihte(d, Saat.Bugun) : null;

    /// <summary>
    /// Completed years between birth and the given date.
    /// </summary>
    private static long YasTarihte(DateTime dogum, DateTime tarih)
    {
        var yas = tarih.Year - dogum.Year;
        // A birthday not yet reached that year takes one year off: born on a 15th of June and
        // checked on the 14th fifteen years later gives 14.
        if (dogum.Date > tarih.Date.AddYears(-yas)) yas--;
        return yas;
    }

    /// <summary>
    /// Previous month as yyyy-MM, the format DonemAralik reads.
    /// </summary>
    public static string OncekiDonem() => Saat.Bugun.AddMonths(-1).ToString("yyyy-MM", Inv);

    /// <summary>Dönemin ilk ve son günü.</summary>
    public static (string Bas, string Bit) DonemAralik(string donem)
    {
        // ParseExact throws on any period not in yyyy-MM form.
        var bas = DateTime.ParseExact(donem + "-01", "yyyy-MM-dd", Inv);
        // Adding a month and stepping back one day gives the true last day of 28, 29, 30 or 31.
        return (T(bas), T(bas.AddMonths(1).AddDays(-1)));
    }

    /// <summary>Bu ay ve önceki 12 ay, yeniden eskiye: "yyyy-MM" → "Mart 2027".</summary>
    public static OrderedDictionary<string, string> DonemSecenekleri()
    {
        // Thirteen entries, this month first and the same month last year last.
        var d = new OrderedDictionary<string, string>();
        for (var i = 0; i <= 12; i++)
        {
            var ay = Saat.Bugun.AddMonths(-i);
            d[ay.ToString("yyyy-MM", Inv)] = Aylar[ay.Month - 1] + " " + ay.Year.ToString(Inv);
        }
        return d;
    }

    /// <summary>Asgari çalışma yaşı 15.</summary>
    public static void PersonelOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // With no birth date Yas is null, the lifted comparison is false, and the record passes.
        if (Yas(k["dogum_tarihi"]) < 15)
            throw new Hata("15 yaşından küçükler çalıştırılamaz; personel kaydedilemez.");
    }

    /// <summary>Saatlerden çalışma ve fazla mesai (günde 7,5 saat normal); kişi + gün tekil,
    /// 18 yaş altına fazla mesai / gece çalışması yok, yılda en çok 270 saat fazla mesai.</summary>
    public static void PuantajOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Timesheets locked by HakedisSonra may only be changed by a manager.
        if (eski?.Tam("kilitli") == 1 && !Yonetici(app))
            throw new Hata("Kilitli puantaj değiştirilemez (onaylı hakediş dönemi).");
        var pid = k.Tam("personel_id");
        var tarih = Gun(k["tarih"]);
        // The date is required and stored normalized, so the uniqueness check and the yearly LIKE
        // sum match it.
        if (tarih.Length == 0) throw new Hata("Puantaj tarihi girilmeli.");
        k["tarih"] = tarih;
        var haric = eski?.Id ?? 0;
        // One timesheet per person and day; the record's own id is excluded so editing it passes.
        if (app.Say("puantaj", new Kosul { ["personel_id"] = pid, ["tarih"] = tarih, ["id !="] = haric }) > 0)
            throw new Hata("Bu personelin " + Tr.TarihBicim(tarih) + " tarihli puantajı zaten var.");

        // Any status other than present, or an empty one, zeroes hours and overtime.
        if (k.Metin("durum") is not ("geldi" or ""))
        {
            k["calisma_saati"] = 0m;
            k["fazla_mesai_saat"] = 0m;
        }
        else if (TimeSpan.TryParse(k.Metin("giris_saati"), Inv, out var gir) && TimeSpan.TryParse(k.Metin("cikis_saati"), Inv, out var cik))
        {
            var sure = (decimal)(cik - gir).TotalHours;
            // A negative span is treated as crossing midnight: 22:00 to 06:00 gives −16 + 24 = 8
            // hours.
            if (sure < 0) sure += 24;
            // The break is subtracted: 08:00 to 18:30 with 60 minutes gives 9.5 hours and 2.0
            // hours of overtime over 7.5.
            sure = Yuvarla(sure - k.Ondalik("mola_dk") / 60m, 2);
            k["calisma_saati"] = sure;
            k["fazla_mesai_saat"] = Math.Max(0, sure - 7.5m);
        }

        var fm = k.Ondalik("fazla_mesai_saat");
        var p = app.Bul("personel", pid) ?? throw new Hata("Puantaj için personel seçilmeli.");
        // Age is measured on the timesheet date; without a birth date the check is skipped.
        if ((fm > 0 || k.Tam("gece_calismasi") == 1) && Cevir.Tarih(p["dogum_tarihi"]) is { } dt
            && YasTarihte(dt, Cevir.Tarih(tarih)!.Value) < 18)
            throw new Hata("18 yaşından küçük personele fazla mesai / gece çalışması yazılamaz.");
        // The yearly sum is read only when there is overtime and leaves out this record's stored
        // value; 265 booked plus 6 is 271 and is refused.
        var yillik = fm > 0 ? YillikMesai(app, pid, tarih[..4], haric) : 0;
        if (yillik + fm > 270)
            throw new Hata("Yıllık fazla mesai 270 saati aşamaz (" + Tr.SayiKisa(yillik) + " saat yazılmış).");
    }

    /// <summary>Personelin yıl içindeki toplam fazla mesaisi; haricId (0: yok) sayılmaz.</summary>
    public static decimal YillikMesai(Uygulama app, long personelId, string yil, long haricId) =>
        Cevir.Ondalik(app.Db.Deger("SELECT COALESCE(SUM(`fazla_mesai_saat`),0) FROM `puantaj` WHERE `personel_id` = ? AND `tarih` LIKE ? AND `id` <> ?",
            personelId, yil + "-%", haricId));

    /// <summary>Dönemin net ücret ön hesabı (kaydedilmemiş personel_hakedis) ve uyarıları.</summary>
    public static HakedisSonucu HakedisHesapla(Uygulama app, Kayit personel, string donem)
    {
        // A malformed period throws here before anything is computed.
        var (bas, bit) = DonemAralik(donem);
        var uyarilar = new List<string>();
        var parcaBasi = personel.Metin("ucret_tipi") == "parca_basi";
        var asgari = app.SektorAyarOndalik("asgari_net_ucret", 28075.5m);
        var aylik = personel.Ondalik("aylik_net_ucret");
        // A monthly wage of 0 or less falls back to the minimum, which also drives overtime pay
        // and the minimum top-up.
        if (aylik <= 0) aylik = asgari;

        var pu = app.Listele("puantaj", new Kosul { ["personel_id"] = personel.Id, ["tarih >="] = bas, ["tarih <="] = bit });
        if (pu.Count == 0) uyarilar.Add("Dönemde puantaj kaydı yok.");
        // 30 gün − devamsızlık / ücretsiz izin / rapor − dönem içindeki giriş öncesi ve çıkış sonrası günler
        decimal ucretli = 30 - pu.Count(r => r.Metin("durum") is "gelmedi" or "ucretsiz_izin" or "raporlu");
        DateTime basT = Cevir.Tarih(bas)!.Value, bitT = Cevir.Tarih(bit)!.Value;
        // Days before hire inside the period are removed: hired on the 11th takes off 10 more
        // days, leaving 17.
        if (Cevir.Tarih(personel["ise_giris_tarihi"]) is { } giris && giris.Date > basT) ucretli -= (giris.Date - basT).Days;
        if (Cevir.Tarih(personel["cikis_tarihi"]) is { } cikis && cikis.Date < bitT) ucretli -= (bitT - cikis.Date).Days;
        // Never negative, even after a mid-period hire plus an exit.
        ucretli = Math.Max(0, ucretli);
        var mesai = pu.Sum(r => r.Ondalik("fazla_mesai_saat"));

        // Minutes and piece wages come from production rows booked to this person, by slip date
        // within the period.
        var ur = app.Db.Satir(
            "SELECT COALESCE(SUM(uk.`kazanilan_dk`),0) AS `dk`, COALESCE(SUM(uk.`tutar`),0) AS `tutar` FROM `uretim_kalem` uk " +
            "JOIN `uretim_fisi` uf ON uf.`id` = uk.`uretim_fisi_id` WHERE uk.`personel_id` = ? AND uf.`tarih` >= ? AND uf.`tarih` <= ?",
            personel.Id, bas, bit);
        var dk = ur?.Ondalik("dk") ?? 0;
        var parca = parcaBasi ? Yuvarla(ur?.Ondalik("tutar") ?? 0, 2) : 0m;
        // Fixed pay is prorated over 30 days: 30000 a month for 27 days gives 27000; piece-rate
        // staff get 0 here.
        var sabit = parcaBasi ? 0m : Yuvarla(aylik / 30m * ucretli, 2);
        // The bonus pays each minute above the monthly target at the per-minute rate; both
        // settings are read with 0 passed as fallback.
        var prim = Yuvarla(Math.Max(0, dk - app.SektorAyarOndalik("aylik_hedef_dk", 0)) * app.SektorAyarOndalik("hedef_ustu_dk_primi", 0), 2);
        // Overtime is monthly wage divided by 225 times 1.5 per hour: 10 hours at 30000 gives
        // 2000.
        var mesaiUcreti = Yuvarla(mesai * aylik / 225m * 1.5m, 2);
        // Piece-rate staff are topped up to the prorated minimum when piece earnings plus overtime
        // fall short; a top-up of 0 adds no warning.
        var tamamlama = parcaBasi ? Math.Max(0, Yuvarla(asgari * ucretli / 30m - parca - mesaiUcreti, 2)) : 0m;
        if (tamamlama > 0) uyarilar.Add("Asgari ücret tamamlaması: " + Tr.ParaBicim(tamamlama, "₺"));
        // The warning counts the whole year of the period, including every stored timesheet.
        var yillik = YillikMesai(app, personel.Id, donem[..4], 0);
        if (yillik > 240) uyarilar.Add("Yıllık fazla mesai " + Tr.SayiKisa(yillik) + " / 270 saat.");

        var h = new Kayit
        {
            ["personel_id"] = personel.Id,
            ["donem"] = donem,
            ["ucret_tipi"] = personel["ucret_tipi"],
            ["calisilan_gun"] = (decimal)pu.Count(r => r.Metin("durum") == "geldi"),
            ["ucretli_gun"] = ucretli,
            ["fazla_mesai_saat"] = mesai,
            ["kazanilan_dk"] = dk,
            ["sabit_hakedis"] = sabit,
            ["parca_basi_kazanc"] = parca,
            ["prim"] = prim,
            ["mesai_ucreti"] = mesaiUcreti,
            ["asgari_tamamlama"] = tamamlama,
            ["avans_kesinti"] = app.Listele("kasa_hareket", new Kosul { ["tur"] = "avans", ["personel_id"] = personel.Id, ["tarih >="] = bas, ["tarih <="] = bit })
                .Sum(r => r.Ondalik("tutar")),
            ["diger_kesinti"] = 0m,
        };
        // Payable is computed with the same formula HakedisOnce uses when the record is saved.
        h["odenecek"] = HakedisOdenecek(h);
        return new HakedisSonucu(h, uyarilar);
    }

    /// <summary>Kazançlar toplamı − avans − diğer kesinti.</summary>
    public static decimal HakedisOdenecek(Kayit h) => Yuvarla(h.Ondalik("sabit_hakedis") + h.Ondalik("parca_basi_kazanc") + h.Ondalik("prim")
        + h.Ondalik("mesai_ucreti") + h.Ondalik("asgari_tamamlama") - h.Ondalik("avans_kesinti") - h.Ondalik("diger_kesinti"), 2);

    /// <summary>Ödenecek / kalan; kişi + dönem tekil; onay ve onaylı kayıt yalnız yöneticide.</summary>
    public static void HakedisOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A non-manager may save only a draft, and only when the stored record was also a draft,
        // so approved records cannot be changed or reverted by others.
        if (!Yonetici(app) && (k.Metin("durum") != "taslak" || eski is not null && eski.Metin("durum") != "taslak"))
            throw new Hata("Hakedişleri yalnızca yönetici onaylayabilir; onaylı hakediş değiştirilemez.");
        // One payroll record per person and period; the record itself is excluded when editing.
        if (app.Say("personel_hakedis", new Kosul { ["personel_id"] = k.Tam("personel_id"), ["donem"] = k.Metin("donem"), ["id !="] = eski?.Id ?? 0 }) > 0)
            throw new Hata("Bu personelin " + k.Metin("donem") + " dönemi hakedişi zaten var.");
        k["odenecek"] = HakedisOdenecek(k);
        // Remaining is payable minus paid, where paid is maintained by KasaSonra.
        k["kalan"] = k.Ondalik("odenecek") - k.Ondalik("odenen");
    }

    /// <summary>Onaylanan hakediş dönemin puantajını ve personelin üretim fişlerini kilitler.</summary>
    public static void HakedisSonra(Kayit k, Uygulama app)
    {
        // Drafts lock nothing; any other status locks the period.
        if (k.Metin("durum") == "taslak") return;
        var (bas, bit) = DonemAralik(k.Metin("donem"));
        var pid = k.Tam("personel_id");
        // Locks this person's timesheets within the period.
        app.Db.Calistir("UPDATE `puantaj` SET `kilitli` = 1 WHERE `personel_id` = ? AND `tarih` >= ? AND `tarih` <= ?", pid, bas, bit);
        // A whole slip is locked when any of its rows belongs to this person, so other workers'
        // rows on the same slip are locked too.
        app.Db.Calistir("UPDATE `uretim_fisi` SET `kilitli` = 1 WHERE `tarih` >= ? AND `tarih` <= ? AND `id` IN " +
            "(SELECT `uretim_fisi_id` FROM `uretim_kalem` WHERE `personel_id` = ?)", bas, bit, pid);
    }
}
