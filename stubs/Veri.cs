// Stand-in for the missing CY framework (data part): records, conditions, conversions and Turkish formats.
using System.Collections;
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>A user-facing refusal: a hook or a save throws it, screens show its message.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Save options.</summary>
public sealed class KaydetSecenek
{
    /// <summary>Save without telling the user.</summary>
    public static readonly KaydetSecenek SessizSecenek = new();
}

public static class Demo
{
    private static readonly Random Rastgele = new();

    /// <summary>A random integer in [min, max].</summary>
    public static int MtRand(int min, int max) => Rastgele.Next(min, max + 1);
}

/// <summary>One row: a bag of fields. A missing field reads as null.</summary>
public class Kayit : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly Dictionary<string, object?> _alanlar = new();

    public object? this[string alan]
    {
        get => _alanlar.TryGetValue(alan, out var v) ? v : null;
        set => _alanlar[alan] = value;
    }

    public long Id => Tam("id");
    public IEnumerable<string> Alanlar => _alanlar.Keys;
    public bool Var(string alan) => _alanlar.ContainsKey(alan);
    public bool Remove(string alan) => _alanlar.Remove(alan);
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Cevir.Bos(this[alan]) ? null : Metin(alan);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.Bos(this[alan]) ? null : Tam(alan);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

    /// <summary>A copy that holds only the fields named.</summary>
    public Kayit Sec(IEnumerable<string> alanlar)
    {
        var k = new Kayit();
        foreach (var a in alanlar)
            if (_alanlar.TryGetValue(a, out var v)) k[a] = v;
        return k;
    }

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, v) in _alanlar) k[a] = v;
        return k;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _alanlar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A WHERE condition: keys are "alan" or "alan op" (op: =, !=, &gt;, &gt;=, &lt;, &lt;=); an array value means IN,
/// null means IS NULL, ":bugun" means today.
/// </summary>
public class Kosul : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly List<KeyValuePair<string, object?>> _sartlar = new();

    public object? this[string anahtar]
    {
        get => _sartlar.LastOrDefault(s => s.Key == anahtar).Value;
        set => _sartlar.Add(new(anahtar, value));
    }

    public void Add(string anahtar, object? deger) => this[anahtar] = deger;

    /// <summary>The SQL text after WHERE (empty for no condition) and its values in order.</summary>
    public string Sql(List<object?> degerler)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, ham) in _sartlar)
        {
            var bol = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var alan = "`" + bol[0] + "`";
            var op = bol.Length > 1 ? bol[1].Trim() : "=";
            if (op is not ("=" or "!=" or "<>" or ">" or ">=" or "<" or "<="))
                throw new ArgumentException("Geçersiz koşul: " + anahtar);
            var deger = ham is ":bugun" ? Tr.Bugun() : ham;
            if (deger is null)
                parcalar.Add(alan + (op is "!=" or "<>" ? " IS NOT NULL" : " IS NULL"));
            else if (deger is IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (ogeler.Count == 0) { parcalar.Add(op is "!=" or "<>" ? "1" : "0"); continue; }
                parcalar.Add(alan + (op is "!=" or "<>" ? " NOT IN (" : " IN (") + string.Join(",", ogeler.Select(_ => "?")) + ")");
                degerler.AddRange(ogeler);
            }
            else
            {
                parcalar.Add(alan + " " + op + " ?");
                degerler.Add(deger);
            }
        }
        return string.Join(" AND ", parcalar);
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _sartlar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Today and now.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>Lenient conversions of stored values.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static bool Bos(this object? x) => x is null or DBNull || (x is string s && string.IsNullOrWhiteSpace(s));

    public static string Metin(object? x) => x switch
    {
        null or DBNull => "",
        string s => s,
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        double d => ((decimal)d).ToString(Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? "",
    };

    public static bool SayisalMi(this string? s) => long.TryParse(s?.Trim(), NumberStyles.Integer, Inv, out _);

    public static long Tam(this string? s) => Tam((object?)s);

    public static long Tam(object? x) => x switch
    {
        null or DBNull => 0,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        decimal m => (long)m,
        double d => (long)d,
        IConvertible c when x is not string => Convert.ToInt64(c, Inv),
        _ => long.TryParse(Metin(x).Trim(), NumberStyles.Integer, Inv, out var l) ? l
            : decimal.TryParse(Metin(x).Trim(), NumberStyles.Number, Inv, out var m) ? (long)m : 0,
    };

    public static decimal Ondalik(object? x) => x switch
    {
        null or DBNull => 0m,
        decimal m => m,
        long l => l,
        int i => i,
        double d => (decimal)d,
        bool b => b ? 1 : 0,
        IConvertible c when x is not string => Convert.ToDecimal(c, Inv),
        _ => decimal.TryParse(Metin(x).Trim().Replace(',', '.'), NumberStyles.Number, Inv, out var m) ? m : 0m,
    };

    public static DateTime? Tarih(object? x)
    {
        if (x is DateTime d) return d;
        if (Bos(x)) return null;
        var s = Metin(x).Trim();
        string[] bicimler = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy", "d.M.yyyy" };
        return DateTime.TryParseExact(s, bicimler, Inv, DateTimeStyles.None, out var t) ? t : null;
    }
}

/// <summary>Turkish formats: 1.234,56; ₺ when asked; dates dd.MM.yyyy; amounts in words.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string SayiBicim(this object? deger, int ondalik = 0) =>
        Math.Round(Cevir.Ondalik(deger), ondalik, MidpointRounding.AwayFromZero).ToString("N" + ondalik, Sayi);

    /// <summary>At most <paramref name="ondalik"/> decimals, trailing zeros dropped.</summary>
    public static string SayiKisa(this object? deger, int ondalik = 2)
    {
        var s = SayiBicim(deger, ondalik);
        return ondalik > 0 && s.Contains(',') ? s.TrimEnd('0').TrimEnd(',') : s;
    }

    public static string ParaBicim(object? deger, string? sembol = null) =>
        SayiBicim(deger, 2) + (string.IsNullOrEmpty(sembol) ? "" : " " + sembol);

    public static string TarihBicim(this object? tarih)
    {
        var t = Cevir.Tarih(tarih);
        if (t is null) return Cevir.Metin(tarih);
        return t.Value.ToString(t.Value.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", Inv);
    }

    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        var t = Cevir.Tarih(tarih) ?? Saat.Bugun;
        t = birim switch
        {
            "month" => t.AddMonths(miktar),
            "year" => t.AddYears(miktar),
            "week" => t.AddDays(7 * miktar),
            _ => t.AddDays(miktar),
        };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Days from a to b: positive when b is later.</summary>
    public static int GunFarki(object? a, object? b) =>
        (int)((Cevir.Tarih(b) ?? Saat.Bugun).Date - (Cevir.Tarih(a) ?? Saat.Bugun).Date).TotalDays;

    public static string AyBasi(object? tarih = null) =>
        (Cevir.Tarih(tarih) ?? Saat.Bugun).ToString("yyyy-MM-01", Inv);

    public static string TrKucuk(string s) => s.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    public static string H(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    public static string Kisalt(string s, int max) => s.Length <= max ? s : s[..Math.Max(0, max - 1)] + "…";

    private static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    private static readonly string[] Buyukler = { "", "bin", "milyon", "milyar", "trilyon" };

    /// <summary>An amount in Turkish words: "bin iki yüz otuz dört Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (long)Math.Floor(tutar);
        var kurus = (int)((tutar - lira) * 100);
        var s = (lira == 0 ? "sıfır" : Sayiyla(lira)) + " Türk lirası";
        return kurus > 0 ? s + " " + Sayiyla(kurus) + " kuruş" : s;
    }

    private static string Sayiyla(long n)
    {
        var parcalar = new List<string>();
        for (var i = 0; n > 0; i++, n /= 1000)
        {
            var uc = (int)(n % 1000);
            if (uc == 0) continue;
            var sb = new StringBuilder();
            if (uc / 100 > 0) sb.Append(uc / 100 == 1 ? "yüz " : Birler[uc / 100] + " yüz ");
            if (uc / 10 % 10 > 0) sb.Append(Onlar[uc / 10 % 10] + " ");
            // "bin" alone, not "bir bin".
            if (uc % 10 > 0 && !(i == 1 && uc == 1)) sb.Append(Birler[uc % 10] + " ");
            sb.Append(Buyukler[i]);
            parcalar.Insert(0, sb.ToString().Trim());
        }
        return string.Join(" ", parcalar);
    }
}
