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

    public static Dictionary<string, Dictionary<string, decimal>> IeHareket(Uygulama app, long isEmriId) => throw new NotImplementedException();
    public static void IrsaliyeOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler) => throw new NotImplementedException();
    public static void IrsaliyeYenile(Uygulama app, Kayit k, Kayit? eski) => throw new NotImplementedException();
    public static void KkOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static IEnumerable<Kayit> MutabakatAdaylari(Uygulama app, long cariId, string bas, string bit) => throw new NotImplementedException();
    public static long MutabakatOlustur(Uygulama app, long cariId, IEnumerable<long> irsaliyeIdleri, string bas, string bit) => throw new NotImplementedException();
    public static void MutabakatOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler) => throw new NotImplementedException();
    public static void MutabakatSonra(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler) => throw new NotImplementedException();
    public static void MutabakatSilOnce(Kayit k, Uygulama app) => throw new NotImplementedException();
    public static void KasaOnce(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static void KasaSonra(Kayit k, Kayit? eski, Uygulama app) => throw new NotImplementedException();
    public static decimal CariBakiye(Uygulama app, long cariId) => throw new NotImplementedException();
}
