using CY.Veri;

namespace FasonBant;

public static partial class Fb
{
    // ============================================================ personel, puantaj, hakediş (issue 5)

    public sealed record HakedisSonucu(Kayit Veri, List<string> Uyarilar);

    private static readonly string[] Aylar = "Ocak Şubat Mart Nisan Mayıs Haziran Temmuz Ağustos Eylül Ekim Kasım Aralık".Split(' ');

    /// <summary>Bugün itibarıyla tamamlanmış yaş; doğum tarihi yoksa null.</summary>
    public static long? Yas(object? dogumTarihi) => Cevir.Tarih(dogumTarihi) is { } d ? YasTarihte(d, Saat.Bugun) : null;

    private static long YasTarihte(DateTime dogum, DateTime tarih)
    {
        var yas = tarih.Year - dogum.Year;
        if (dogum.Date > tarih.Date.AddYears(-yas)) yas--;
        return yas;
    }

    public static string OncekiDonem() => Saat.Bugun.AddMonths(-1).ToString("yyyy-MM", Inv);

    /// <summary>Dönemin ilk ve son günü.</summary>
    public static (string Bas, string Bit) DonemAralik(string donem)
    {
        var bas = DateTime.ParseExact(donem + "-01", "yyyy-MM-dd", Inv);
        return (T(bas), T(bas.AddMonths(1).AddDays(-1)));
    }

    /// <summary>Bu ay ve önceki 12 ay, yeniden eskiye: "yyyy-MM" → "Mart 2027".</summary>
    public static OrderedDictionary<string, string> DonemSecenekleri()
    {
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
        if (Yas(k["dogum_tarihi"]) < 15)
            throw new Hata("15 yaşından küçükler çalıştırılamaz; personel kaydedilemez.");
    }

    /// <summary>Saatlerden çalışma ve fazla mesai (günde 7,5 saat normal); kişi + gün tekil,
    /// 18 yaş altına fazla mesai / gece çalışması yok, yılda en çok 270 saat fazla mesai.</summary>
    public static void PuantajOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (eski?.Tam("kilitli") == 1 && !Yonetici(app))
            throw new Hata("Kilitli puantaj değiştirilemez (onaylı hakediş dönemi).");
        var pid = k.Tam("personel_id");
        var tarih = Gun(k["tarih"]);
        if (tarih.Length == 0) throw new Hata("Puantaj tarihi girilmeli.");
        k["tarih"] = tarih;
        var haric = eski?.Id ?? 0;
        if (app.Say("puantaj", new Kosul { ["personel_id"] = pid, ["tarih"] = tarih, ["id !="] = haric }) > 0)
            throw new Hata("Bu personelin " + Tr.TarihBicim(tarih) + " tarihli puantajı zaten var.");

        if (k.Metin("durum") is not ("geldi" or ""))
        {
            k["calisma_saati"] = 0m;
            k["fazla_mesai_saat"] = 0m;
        }
        else if (TimeSpan.TryParse(k.Metin("giris_saati"), Inv, out var gir) && TimeSpan.TryParse(k.Metin("cikis_saati"), Inv, out var cik))
        {
            var sure = (decimal)(cik - gir).TotalHours;
            if (sure < 0) sure += 24;
            sure = Yuvarla(sure - k.Ondalik("mola_dk") / 60m, 2);
            k["calisma_saati"] = sure;
            k["fazla_mesai_saat"] = Math.Max(0, sure - 7.5m);
        }

        var fm = k.Ondalik("fazla_mesai_saat");
        var p = app.Bul("personel", pid) ?? throw new Hata("Puantaj için personel seçilmeli.");
        if ((fm > 0 || k.Tam("gece_calismasi") == 1) && Cevir.Tarih(p["dogum_tarihi"]) is { } dt
            && YasTarihte(dt, Cevir.Tarih(tarih)!.Value) < 18)
            throw new Hata("18 yaşından küçük personele fazla mesai / gece çalışması yazılamaz.");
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
        var (bas, bit) = DonemAralik(donem);
        var uyarilar = new List<string>();
        var parcaBasi = personel.Metin("ucret_tipi") == "parca_basi";
        var asgari = app.SektorAyarOndalik("asgari_net_ucret", 28075.5m);
        var aylik = personel.Ondalik("aylik_net_ucret");
        if (aylik <= 0) aylik = asgari;

        var pu = app.Listele("puantaj", new Kosul { ["personel_id"] = personel.Id, ["tarih >="] = bas, ["tarih <="] = bit });
        if (pu.Count == 0) uyarilar.Add("Dönemde puantaj kaydı yok.");
        // 30 gün − devamsızlık / ücretsiz izin / rapor − dönem içindeki giriş öncesi ve çıkış sonrası günler
        decimal ucretli = 30 - pu.Count(r => r.Metin("durum") is "gelmedi" or "ucretsiz_izin" or "raporlu");
        DateTime basT = Cevir.Tarih(bas)!.Value, bitT = Cevir.Tarih(bit)!.Value;
        if (Cevir.Tarih(personel["ise_giris_tarihi"]) is { } giris && giris.Date > basT) ucretli -= (giris.Date - basT).Days;
        if (Cevir.Tarih(personel["cikis_tarihi"]) is { } cikis && cikis.Date < bitT) ucretli -= (bitT - cikis.Date).Days;
        ucretli = Math.Max(0, ucretli);
        var mesai = pu.Sum(r => r.Ondalik("fazla_mesai_saat"));

        var ur = app.Db.Satir(
            "SELECT COALESCE(SUM(uk.`kazanilan_dk`),0) AS `dk`, COALESCE(SUM(uk.`tutar`),0) AS `tutar` FROM `uretim_kalem` uk " +
            "JOIN `uretim_fisi` uf ON uf.`id` = uk.`uretim_fisi_id` WHERE uk.`personel_id` = ? AND uf.`tarih` >= ? AND uf.`tarih` <= ?",
            personel.Id, bas, bit);
        var dk = ur?.Ondalik("dk") ?? 0;
        var parca = parcaBasi ? Yuvarla(ur?.Ondalik("tutar") ?? 0, 2) : 0m;
        var sabit = parcaBasi ? 0m : Yuvarla(aylik / 30m * ucretli, 2);
        var prim = Yuvarla(Math.Max(0, dk - app.SektorAyarOndalik("aylik_hedef_dk", 0)) * app.SektorAyarOndalik("hedef_ustu_dk_primi", 0), 2);
        var mesaiUcreti = Yuvarla(mesai * aylik / 225m * 1.5m, 2);
        var tamamlama = parcaBasi ? Math.Max(0, Yuvarla(asgari * ucretli / 30m - parca - mesaiUcreti, 2)) : 0m;
        if (tamamlama > 0) uyarilar.Add("Asgari ücret tamamlaması: " + Tr.ParaBicim(tamamlama, "₺"));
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
        h["odenecek"] = HakedisOdenecek(h);
        return new HakedisSonucu(h, uyarilar);
    }

    /// <summary>Kazançlar toplamı − avans − diğer kesinti.</summary>
    public static decimal HakedisOdenecek(Kayit h) => Yuvarla(h.Ondalik("sabit_hakedis") + h.Ondalik("parca_basi_kazanc") + h.Ondalik("prim")
        + h.Ondalik("mesai_ucreti") + h.Ondalik("asgari_tamamlama") - h.Ondalik("avans_kesinti") - h.Ondalik("diger_kesinti"), 2);

    /// <summary>Ödenecek / kalan; kişi + dönem tekil; onay ve onaylı kayıt yalnız yöneticide.</summary>
    public static void HakedisOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (!Yonetici(app) && (k.Metin("durum") != "taslak" || eski is not null && eski.Metin("durum") != "taslak"))
            throw new Hata("Hakedişleri yalnızca yönetici onaylayabilir; onaylı hakediş değiştirilemez.");
        if (app.Say("personel_hakedis", new Kosul { ["personel_id"] = k.Tam("personel_id"), ["donem"] = k.Metin("donem"), ["id !="] = eski?.Id ?? 0 }) > 0)
            throw new Hata("Bu personelin " + k.Metin("donem") + " dönemi hakedişi zaten var.");
        k["odenecek"] = HakedisOdenecek(k);
        k["kalan"] = k.Ondalik("odenecek") - k.Ondalik("odenen");
    }

    /// <summary>Onaylanan hakediş dönemin puantajını ve personelin üretim fişlerini kilitler.</summary>
    public static void HakedisSonra(Kayit k, Uygulama app)
    {
        if (k.Metin("durum") == "taslak") return;
        var (bas, bit) = DonemAralik(k.Metin("donem"));
        var pid = k.Tam("personel_id");
        app.Db.Calistir("UPDATE `puantaj` SET `kilitli` = 1 WHERE `personel_id` = ? AND `tarih` >= ? AND `tarih` <= ?", pid, bas, bit);
        app.Db.Calistir("UPDATE `uretim_fisi` SET `kilitli` = 1 WHERE `tarih` >= ? AND `tarih` <= ? AND `id` IN " +
            "(SELECT `uretim_fisi_id` FROM `uretim_kalem` WHERE `personel_id` = ?)", bas, bit, pid);
    }
}
