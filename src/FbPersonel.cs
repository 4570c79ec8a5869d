using CY.Veri;

namespace FasonBant;

public static partial class Fb
{
    // ============================================================ personel, puantaj, hakediş (issue 5)

    public sealed record HakedisSonucu(Kayit Veri, List<string> Uyarilar);

    /// <summary>Bugün itibarıyla tamamlanmış yaş; doğum tarihi yoksa null.</summary>
    public static long? Yas(object? dogumTarihi)
    {
        var d = Cevir.Tarih(dogumTarihi);
        if (d is null) return null;
        var yas = Saat.Bugun.Year - d.Value.Year;
        if (d.Value.Date > Saat.Bugun.AddYears(-yas)) yas--;
        return yas;
    }

    public static string OncekiDonem() => Saat.Bugun.AddMonths(-1).ToString("yyyy-MM", Inv);

    /// <summary>Dönemin ilk ve son günü.</summary>
    public static (string Bas, string Bit) DonemAralik(string donem)
    {
        var bas = DateTime.ParseExact(donem + "-01", "yyyy-MM-dd", Inv);
        return (T(bas), T(bas.AddMonths(1).AddDays(-1)));
    }

    public static OrderedDictionary<string, string> DonemSecenekleri() => throw new NotImplementedException();
    public static void PersonelOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void PuantajOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static decimal YillikMesai(Uygulama app, long personelId, string yil, long haricId) => throw new NotImplementedException();
    public static HakedisSonucu HakedisHesapla(Uygulama app, Kayit personel, string donem) => throw new NotImplementedException();
    public static decimal HakedisOdenecek(Kayit h) => throw new NotImplementedException();
    public static void HakedisOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void HakedisSonra(Kayit k, Uygulama app) => throw new NotImplementedException();
}
