// Stand-in for the missing CY framework (data part): the application over one SQLite file, its schema and the
// signed-in user.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using CY.Arayuz;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>A column of the schema.</summary>
public sealed class SemaAlan
{
    public string Ad = "";
    public string Tip = "metin";
    public string? Ref;
    public string Etiket = "";
    public string? Varsayilan;
    /// <summary>Choice value → (label, colour).</summary>
    public OrderedDictionary<string, (string Etiket, string? Renk)> Secenekler = new();
}

/// <summary>A table of the schema (src/sema.json).</summary>
public sealed class SemaTablo
{
    public string Ad = "";
    public string Baslik = "";
    public string Tekil = "";
    public string? Gorunum;
    public string? Onek;
    public string NoAlan = "no";
    public string? Kalem;
    public string? Bag;
    public OrderedDictionary<string, SemaAlan> Alanlar = new();
    public OrderedDictionary<string, string> Belgeler = new();
    /// <summary>Registered virtual column → its label.</summary>
    public OrderedDictionary<string, string> Sanal = new();
    public List<(string Ad, string Sayfa)> Islemler = new();
}

/// <summary>The signed-in user (sign-in stand-in: the role given at start).</summary>
public sealed class Kimlik
{
    public Kimlik(string rol) => Rol = rol;
    public string Rol { get; }
    public bool Izin(string tablo, string islem) => true;
}

/// <summary>Raw access to the database: the SQL runs as written, the "?" values are bound by position.</summary>
public sealed class Veritabani
{
    private readonly SqliteConnection _baglanti;
    private SqliteTransaction? _islem;
    private int _derinlik;

    public Veritabani(string yol)
    {
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol }.ToString());
        _baglanti.Open();
        // Text columns sort the Turkish way (Ali, Çetin, İsmail, Ömer, Şule, Zeynep); only the same text is equal.
        var tr = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
        _baglanti.CreateCollation("TR", (a, b) => tr.Compare(a, b) is var c && c != 0 ? c : string.CompareOrdinal(a, b));
    }

    private SqliteCommand Komut(string sql, object?[] p)
    {
        var komut = _baglanti.CreateCommand();
        komut.Transaction = _islem;
        var sb = new System.Text.StringBuilder();
        int n = 0;
        char? tirnak = null;
        foreach (var c in sql)
        {
            if (tirnak is null && c is '\'' or '"' or '`') tirnak = c;
            else if (tirnak == c) tirnak = null;
            if (c == '?' && tirnak is null)
            {
                sb.Append("$p").Append(++n);
                continue;
            }
            sb.Append(c);
        }
        komut.CommandText = sb.ToString();
        for (var i = 0; i < p.Length; i++)
            komut.Parameters.AddWithValue("$p" + (i + 1), ParametreDegeri(p[i]));
        return komut;
    }

    private static object ParametreDegeri(object? v) => v switch
    {
        null => DBNull.Value,
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => v,
    };

    public int Calistir(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        return komut.ExecuteNonQuery();
    }

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        using var r = komut.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (var i = 0; i < r.FieldCount; i++)
                s[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            liste.Add(s);
        }
        return liste;
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    public object? Deger(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        var v = komut.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

    /// <summary>Raw UPDATE by id, no hooks.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var alanlar = degerler.Alanlar.Where(a => a != "id").ToList();
        if (alanlar.Count == 0) return;
        Calistir($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => "`" + a + "` = ?"))} WHERE `id` = ?",
            alanlar.Select(a => degerler[a]).Append(id).ToArray());
    }

    /// <summary>Raw INSERT, no hooks, no audit columns; returns the new id.</summary>
    public long Ekle(string tablo, Kayit kayit)
    {
        var alanlar = kayit.Alanlar.ToList();
        Calistir($"INSERT INTO `{tablo}` ({string.Join(", ", alanlar.Select(a => "`" + a + "`"))}) VALUES ({string.Join(", ", alanlar.Select(_ => "?"))})",
            alanlar.Select(a => kayit[a]).ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Runs the body in one transaction; saves inside it join it. Commits, or rolls back and rethrows.</summary>
    public void Islem(Action govde)
    {
        if (_derinlik > 0)
        {
            _derinlik++;
            try { govde(); } finally { _derinlik--; }
            return;
        }
        _islem = _baglanti.BeginTransaction();
        _derinlik = 1;
        try
        {
            govde();
            _islem.Commit();
        }
        catch
        {
            _islem.Rollback();
            throw;
        }
        finally
        {
            _derinlik = 0;
            _islem.Dispose();
            _islem = null;
        }
    }

    public void Kapat() => _baglanti.Dispose();
}

/// <summary>The running application: schema, hooks, data and settings on one SQLite file.</summary>
public sealed class Uygulama
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly List<string> _hatalar = new();

    public Uygulama(string dbYolu, Davranis davranis, string rol = "yonetici")
    {
        Davranis = davranis;
        Kimlik = new Kimlik(rol);
        Db = new Veritabani(dbYolu);
        Sema = SemaOku(Basliklar);
        TablolariKur();
    }

    public Veritabani Db { get; }
    public Kimlik Kimlik { get; }
    public Davranis Davranis { get; }
    public OrderedDictionary<string, SemaTablo> Sema { get; }
    /// <summary>Page and report code → its title.</summary>
    public Dictionary<string, string> Basliklar { get; } = new();

    /// <summary>Notices (kind, message) the user is told of; the window shows them.</summary>
    public event Action<string, string>? Bildirim;

    /// <summary>Failures recorded by <see cref="Dogrula"/> in the running behaviour test.</summary>
    public List<string> Hatalar => _hatalar;

    public SemaTablo Tablo(string tablo) =>
        Sema.TryGetValue(tablo, out var t) ? t : throw new Hata("Tanımsız tablo: " + tablo);

    private static OrderedDictionary<string, SemaTablo> SemaOku(Dictionary<string, string> basliklar)
    {
        using var akis = Assembly.GetExecutingAssembly().GetManifestResourceStream("sema.json")
                         ?? throw new InvalidOperationException("sema.json bulunamadı.");
        using var belge = JsonDocument.Parse(akis);
        foreach (var kume in new[] { "sayfalar", "raporlar" })
            if (belge.RootElement.TryGetProperty(kume, out var b))
                foreach (var x in b.EnumerateObject()) basliklar[x.Name] = x.Value.GetString() ?? x.Name;
        var sema = new OrderedDictionary<string, SemaTablo>();
        foreach (var t in belge.RootElement.GetProperty("tablolar").EnumerateObject())
        {
            var v = t.Value;
            string? S(JsonElement e, string ad) => e.TryGetProperty(ad, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;
            var tablo = new SemaTablo
            {
                Ad = t.Name, Baslik = S(v, "baslik") ?? t.Name, Tekil = S(v, "tekil") ?? t.Name, Gorunum = S(v, "gorunum"),
                Onek = S(v, "onek"), NoAlan = S(v, "noAlan") ?? "no", Kalem = S(v, "kalem"), Bag = S(v, "bag"),
            };
            foreach (var a in v.GetProperty("alanlar").EnumerateObject())
            {
                var alan = new SemaAlan
                {
                    Ad = a.Name, Tip = S(a.Value, "tip") ?? "metin", Ref = S(a.Value, "ref"),
                    Etiket = S(a.Value, "etiket") ?? a.Name, Varsayilan = S(a.Value, "varsayilan"),
                };
                if (a.Value.TryGetProperty("secenekler", out var sec))
                    foreach (var s in sec.EnumerateObject())
                    {
                        var p = (s.Value.GetString() ?? s.Name).Split('|');
                        alan.Secenekler[s.Name] = (p[0], p.Length > 1 ? p[1] : null);
                    }
                tablo.Alanlar[a.Name] = alan;
            }
            if (v.TryGetProperty("belgeler", out var bel))
                foreach (var b in bel.EnumerateObject()) tablo.Belgeler[b.Name] = b.Value.GetString() ?? b.Name;
            if (v.TryGetProperty("sanal", out var san))
                foreach (var x in san.EnumerateObject()) tablo.Sanal[x.Name] = x.Value.GetString() ?? x.Name;
            if (v.TryGetProperty("islemler", out var isl))
                foreach (var i in isl.EnumerateArray()) tablo.Islemler.Add((S(i, "ad") ?? "", S(i, "sayfa") ?? ""));
            sema[t.Name] = tablo;
        }
        foreach (var t in sema.Values.Where(t => t.Bag is not null))
        {
            var ust = sema.Values.First(u => u.Kalem == t.Ad);
            t.Alanlar.Insert(0, t.Bag!, new SemaAlan { Ad = t.Bag!, Tip = "ref", Ref = ust.Ad, Etiket = ust.Tekil });
        }
        return sema;
    }

    private void TablolariKur()
    {
        Db.Calistir("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        foreach (var t in Sema.Values)
        {
            var sutunlar = t.Alanlar.Values.Select(a => "`" + a.Ad + "` " + a.Tip switch
            {
                "tam" or "bayrak" or "ref" => "INTEGER",
                "ondalik" => "REAL",
                "metin" => "TEXT COLLATE TR",
                _ => "TEXT",
            });
            Db.Calistir($"CREATE TABLE IF NOT EXISTS `{t.Ad}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, {string.Join(", ", sutunlar)}, `olusturma` TEXT, `guncelleme` TEXT)");
            if (t.Bag is not null)
                Db.Calistir($"CREATE INDEX IF NOT EXISTS `ix_{t.Ad}_{t.Bag}` ON `{t.Ad}` (`{t.Bag}`)");
        }
    }

    // ---------- Reading ----------

    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? orderBy = null, int take = -1, int skip = 0)
    {
        Tablo(tablo);
        var p = new List<object?>();
        var where = kosul?.Sql(p) ?? "";
        var sql = $"SELECT * FROM `{tablo}`" + (where.Length > 0 ? " WHERE " + where : "")
                  + " ORDER BY " + (string.IsNullOrWhiteSpace(orderBy) ? "`id` ASC" : orderBy)
                  + " LIMIT ? OFFSET ?";
        p.Add(take);
        p.Add(skip);
        return Db.Satirlar(sql, p.ToArray());
    }

    public int Say(string tablo, Kosul kosul)
    {
        Tablo(tablo);
        var p = new List<object?>();
        var where = kosul.Sql(p);
        return (int)Db.DegerTam($"SELECT COUNT(*) FROM `{tablo}`" + (where.Length > 0 ? " WHERE " + where : ""), p.ToArray());
    }

    public Kayit? Bul(string tablo, long id)
    {
        Tablo(tablo);
        return Db.Satir($"SELECT * FROM `{tablo}` WHERE `id` = ?", id);
    }

    /// <summary>The line items of a header, in the order they were saved.</summary>
    public List<Kayit> Kalemler(string tablo, long id)
    {
        var t = Tablo(tablo);
        if (t.Kalem is null) return new List<Kayit>();
        return Db.Satirlar($"SELECT * FROM `{t.Kalem}` WHERE `{Tablo(t.Kalem).Bag}` = ? ORDER BY `id` ASC", id);
    }

    /// <summary>The label of a choice value.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var v = Cevir.Metin(deger);
        return Sema.TryGetValue(tablo, out var t) && t.Alanlar.TryGetValue(alan, out var a)
               && a.Secenekler.TryGetValue(v, out var s) ? s.Etiket : v;
    }

    /// <summary>The colour of a choice value, or null.</summary>
    public string? SecimRengi(string tablo, string alan, object? deger) =>
        Sema.TryGetValue(tablo, out var t) && t.Alanlar.TryGetValue(alan, out var a)
        && a.Secenekler.TryGetValue(Cevir.Metin(deger), out var s) ? s.Renk : null;

    /// <summary>The display name of a record, from the table's template.</summary>
    public string GorunumAdi(string tablo, long id)
    {
        var k = Bul(tablo, id);
        if (k is null) return "";
        var t = Tablo(tablo);
        if (t.Gorunum is null) return k.MetinVeyaNull(t.NoAlan) ?? "#" + id;
        var s = System.Text.RegularExpressions.Regex.Replace(t.Gorunum, @"\{(\w+)\}", m => k.Metin(m.Groups[1].Value));
        return s.Trim(' ', '·');
    }

    // ---------- Settings ----------

    public string Ayar(string anahtar, string varsayilan)
    {
        var v = Db.Deger("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar);
        return v is null ? varsayilan : Cevir.Metin(v);
    }

    public void AyarKaydet(string anahtar, string? deger) =>
        Db.Calistir("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    /// <summary>A sector setting as stored, or the default.</summary>
    public object SektorAyar(string anahtar, object varsayilan)
    {
        var v = Db.Deger("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", "sektor." + anahtar);
        return v is null ? varsayilan : Cevir.Ondalik(v);
    }

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => Cevir.Ondalik(SektorAyar(anahtar, varsayilan));

    // ---------- Saving ----------

    /// <summary>
    /// Saves a record: a new one gets its defaults and number; the KaydetOnce hooks run on the merged record; the
    /// header is written; given lines are the whole line set; the KaydetSonra hooks run. All in one transaction.
    /// </summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var t = Tablo(tablo);
        long sonuc = 0;
        Db.Islem(() =>
        {
            Kayit? eski = null;
            if (id is not null)
                eski = Bul(tablo, id.Value) ?? throw new Hata(t.Tekil + " bulunamadı (#" + id + ").");
            var k = eski?.Kopya() ?? new Kayit();
            foreach (var (a, v) in kayit)
                if (a != "id") k[a] = v;
            if (eski is null) Varsayilanlari(tablo, k);
            var satirlar = kalemler?.Select(s => s.Kopya()).ToList();
            foreach (var (kt, kanca) in Davranis.KaydetOnceler)
                if (kt == tablo) kanca(k, eski, this, satirlar);

            var simdi = Tr.Simdi();
            var yaz = new Kayit();
            foreach (var a in t.Alanlar.Keys)
                if (k.Var(a)) yaz[a] = k[a];
            yaz["guncelleme"] = simdi;
            if (eski is null)
            {
                yaz["olusturma"] = simdi;
                sonuc = Db.Ekle(tablo, yaz);
                if (t.Onek is not null && Cevir.Bos(k[t.NoAlan]))
                {
                    yaz = new Kayit { [t.NoAlan] = t.Onek + "-" + Saat.Bugun.ToString("yy", Inv) + sonuc.ToString("D4", Inv) };
                    Db.Guncelle(tablo, yaz, sonuc);
                    k[t.NoAlan] = yaz[t.NoAlan];
                }
            }
            else
            {
                sonuc = id!.Value;
                Db.Guncelle(tablo, yaz, sonuc);
            }
            k["id"] = sonuc;

            if (satirlar is not null && t.Kalem is not null)
                KalemleriYaz(Tablo(t.Kalem), sonuc, satirlar, simdi);

            foreach (var (kt, kanca) in Davranis.KaydetSonralar)
                if (kt == tablo) kanca(k, eski, this, satirlar);
        });
        if (secenek != KaydetSecenek.SessizSecenek)
            Bildir("basari", t.Tekil + " kaydedildi.");
        return sonuc;
    }

    /// <summary>A new record's defaults for the fields it lacks: the schema's, then the registered ones.</summary>
    internal void Varsayilanlari(string tablo, Kayit k)
    {
        SemaVarsayilanlari(Tablo(tablo), k);
        foreach (var (vt, alan, deger) in Davranis.Varsayilanlar)
            if (vt == tablo && Cevir.Bos(k[alan])) k[alan] = deger(this);
    }

    private static void SemaVarsayilanlari(SemaTablo t, Kayit k)
    {
        foreach (var a in t.Alanlar.Values)
            if (Cevir.Bos(k[a.Ad]) && a.Varsayilan is not null) k[a.Ad] = a.Varsayilan;
    }

    private void KalemleriYaz(SemaTablo kt, long ustId, List<Kayit> satirlar, string simdi)
    {
        var kalan = Db.Satirlar($"SELECT `id` FROM `{kt.Ad}` WHERE `{kt.Bag}` = ?", ustId).Select(r => r.Id).ToHashSet();
        foreach (var s in satirlar)
        {
            var yaz = new Kayit();
            foreach (var a in kt.Alanlar.Keys)
                if (s.Var(a)) yaz[a] = s[a];
            yaz[kt.Bag!] = ustId;
            yaz["guncelleme"] = simdi;
            var sid = s.Tam("id");
            if (sid > 0 && kalan.Remove(sid))
                Db.Guncelle(kt.Ad, yaz, sid);
            else
            {
                SemaVarsayilanlari(kt, yaz);
                yaz["olusturma"] = simdi;
                sid = Db.Ekle(kt.Ad, yaz);
            }
            s["id"] = sid;
            s[kt.Bag!] = ustId;
        }
        foreach (var sid in kalan)
            Db.Calistir($"DELETE FROM `{kt.Ad}` WHERE `id` = ?", sid);
    }

    /// <summary>Deletes a record and its lines; the SilOnce hooks may refuse.</summary>
    public void Sil(string tablo, long id)
    {
        var t = Tablo(tablo);
        Db.Islem(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata(t.Tekil + " bulunamadı (#" + id + ").");
            foreach (var (st, kanca) in Davranis.SilOnceler)
                if (st == tablo) kanca(k, this);
            if (t.Kalem is not null)
                Db.Calistir($"DELETE FROM `{t.Kalem}` WHERE `{Tablo(t.Kalem).Bag}` = ?", id);
            Db.Calistir($"DELETE FROM `{tablo}` WHERE `id` = ?", id);
            foreach (var (st, kanca) in Davranis.SilSonralar)
                if (st == tablo) kanca(k, this);
        });
        Bildir("bilgi", t.Tekil + " silindi.");
    }

    // ---------- Notices and checks ----------

    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    /// <summary>An assertion in a behaviour test: when false, the failure is recorded.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) _hatalar.Add(mesaj);
    }
}
