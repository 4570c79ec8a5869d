/*
 * Builds the month-end earnings page for one period: it resolves the period from the page context,
 * keeps the staff whose employment overlaps that period, and pairs each person with any earnings
 * record already saved for it. Each row shows a fresh Fb.HakedisHesapla result, or the stored
 * record once it is no longer a draft. For drafts, the hand-entered bonus and other deduction are
 * carried over. Rows feed the summary totals, the table and a Satir list of editable inputs. The
 * save button recomputes the checked rows and writes them as drafts, while the approve button,
 * shown to admins when drafts exist, marks drafts approved. Both buttons run their writes inside
 * app.Db.Islem and then redraw the page.
 */
using System.Collections.Specialized;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Windows;
using System.Windows.Controls;

namespace FasonBant;

/// <summary>
/// Ay sonu / hakediş üstü: dönemdeki personelin puantaj, ilave, üretim, ceza ve avans
/// verisinden net ücret hakedişi üretilir; prim / diğer kesinti elle düzeltilip tek tıkla
/// taslak kaydedilir. Onay, fişleri dönem kilidiyle dondurur.
/// </summary>
public static class AySonuSayfasi
{
    /// <summary>
    /// Used only to format the staff and warning counts in the stat cards, so those numbers do not
    /// follow the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var donemler = Fb.DonemSecenekleri();
        var donem = Fb.Metin(b.Al<string?>("donem", null));
        // A missing or unknown "donem" value falls back to the previous period, so the rest of the
        // page always works with a period chosen by the code rather than raw input.
        if (!donemler.ContainsKey(donem)) donem = Fb.OncekiDonem();
        var (bas, son) = Fb.DonemAralik(donem);

        // Dönemde ilişkisi olan personel: çalışmaya başlamış ve henüz ayrılmamış
        var personeller = new OrderedDictionary<long, Kayit>();
        // At most the first 1000 staff, in name order, are considered.
        var tumPersonel = app.Listele("personel",
            orderBy: "ad_soyad ASC", take: 1000, skip: 0);
        foreach (var p in tumPersonel)
        {
            var giris = Fb.Gun(p["ise_giris_tarihi"]);
            var cikis = Fb.Gun(p["cikis_tarihi"]);
            // Ordinal string comparison is applied to the Fb.Gun values. An empty hire date sorts
            // below any non-empty period end, so a person with no hire date is not skipped here.
            if (string.CompareOrdinal(giris, son) > 0) continue;          // dönem sonundan sonra girdi
            // An empty exit date means still employed. An exit on the period start day itself is
            // kept, because only a result below zero skips the person.
            if (cikis.Length > 0 && string.CompareOrdinal(cikis, bas) < 0) continue; // dönem öncesi ayrıldı
            // Status "ayrildi" with no exit date is skipped, since the exit cannot be placed
            // relative to the period.
            if (p.Metin("durum") == "ayrildi" && cikis.Length == 0) continue;  // ayrılmış ama tarih yok
            personeller[p.Id] = p;
        }

        // Dönemin var olan hakedişleri
        var mevcut = new Dictionary<long, Kayit>();
        // Keyed by personel_id. With id ASC, if one person has several records in the period, the
        // one with the highest id is kept.
        foreach (var h in app.Listele("personel_hakedis", new Kosul { ["donem"] = donem },
                     orderBy: "id ASC", take: 1000))
            mevcut[h.Tam("personel_id")] = h;

        var donemSecim = Ui.Secim(null,
            donemler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), donem);
        donemSecim.Width = 200;
        var hesapla = Ui.Buton("Hesapla", "ikincil", "hesap",
            () => b.Parametre("donem", donemSecim.SeciliDeger).Yenile());

        var secimKart = Ui.Kart(
            Ui.Yatay(10, donemSecim, hesapla),
            baslik: null);

        // Satırlar
        var satirlar = new List<object[]>();
        var girdiler = new List<Satir>();
        decimal odenecekToplam = 0, asgariToplam = 0, mesaiToplam = 0;
        int uyarili = 0, taslakSayisi = 0;
        foreach (var (pid, p) in personeller)
        {
            // h stays null when the person has no record for this period, and every later h! use
            // is guarded by dahaOnce or onaylandi.
            var dahaOnce = mevcut.TryGetValue(pid, out var h);
            var hesap = Fb.HakedisHesapla(app, p, donem);
            // Any stored status other than "taslak" counts as approved. In that case the stored
            // values replace the fresh calculation for display and totals, although hesap is still
            // computed.
            var onaylandi = dahaOnce && h!.Metin("durum") != "taslak";
            var hv = onaylandi ? h! : hesap.Veri;

            // Elle girilmiş prim / diğer kesinti, otomatik değerin üzerine yazılır ki
            // kullanıcı kaydettiği zaman aynı değerler geri dönsün.
            if (dahaOnce && !onaylandi)
            {
                hv["prim"] = h!["prim"];
                hv["diger_kesinti"] = h["diger_kesinti"];
                // Net pay is recomputed because the carried-over bonus and deduction change it.
                hv["odenecek"] = Fb.HakedisOdenecek(hv);
                // The approve button only appears when there is at least one draft.
                taslakSayisi++;
            }

            // Stored warnings are split on the same newline used when saving. Empty entries are
            // dropped, so an empty or missing text gives zero warnings.
            var uyarilar = onaylandi
                ? h!.Metin("uyarilar").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList()
                : hesap.Uyarilar;
            if (uyarilar.Count > 0) uyarili++;
            // The totals mix stored values for approved rows with computed or draft-adjusted
            // values for all other rows.
            odenecekToplam += hv.Ondalik("odenecek");
            asgariToplam += hv.Ondalik("asgari_tamamlama");
            mesaiToplam += hv.Ondalik("fazla_mesai_saat");

            // Elle alanlar yalnız taslak / henüz kayıt yokken düzenlenebilir; onaylı
            // hakediş sabittir.
            CheckBox? kutu = null;
            ParaAlani? prim = null, diger = null;
            if (!onaylandi)
            {
                kutu = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç" };
                // A zero amount shows as an empty field rather than 0. When saving, an empty field
                // leaves the computed value in place.
                prim = Ui.Para(null, hv.Ondalik("prim") == 0 ? null : hv.Ondalik("prim"), suffix: "₺");
                prim.Width = 120;
                diger = Ui.Para(null, hv.Ondalik("diger_kesinti") == 0 ? null : hv.Ondalik("diger_kesinti"), suffix: "₺");
                diger.Width = 120;
            }
            // A Satir is added for every row. Approved rows carry null controls, so the save
            // filter, which needs Kutu to be checked, never picks them.
            girdiler.Add(new Satir(pid, kutu, prim, diger));

            UIElement durumGoster;
            if (uyarilar.Count > 0)
            {
                var uyariYazi = Ui.Yazi(string.Join("\n", uyarilar), false, 11.5, false, true);
                uyariYazi.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                durumGoster = uyariYazi;
            }
            else
                durumGoster = Ui.Yazi("—", yardimci: true);

            // An existing record gets a link that opens it, plus its status badge. People without
            // a record show a grey "Yok" badge.
            UIElement hakedisGoster = h is not null
                ? Ui.Yatay(6, Ui.Baglanti(h.Metin("no"), () => Gezgin.Ac("personel_hakedis", h.Id)),
                    Ui.SecimRozeti(app, "personel_hakedis", "durum", h["durum"]))
                : Ui.Rozet("Yok", "gri");

            // The 15 cells must stay in the same order as the 15 TabloSutunu entries below.
            // Editable rows put the input controls in the Prim and Diğer kesinti cells instead of
            // formatted text.
            satirlar.Add(new object[]
            {
                kutu ?? (object)FbArayuz.B(),
                Ui.IkiSatir(p.Metin("ad_soyad"), app.Goster("personel", "ucret_tipi", hv["ucret_tipi"] ?? p["ucret_tipi"])),
                Tr.SayiKisa(hv["calisilan_gun"]) + " / " + Tr.SayiKisa(hv["ucretli_gun"]),
                Tr.SayiKisa(hv["fazla_mesai_saat"], 2),
                Tr.SayiBicim(hv["kazanilan_dk"], 0),
                Tr.ParaBicim(hv["sabit_hakedis"]),
                Tr.ParaBicim(hv["parca_basi_kazanc"]),
                (object?)prim ?? Tr.ParaBicim(hv["prim"]),
                Tr.ParaBicim(hv["mesai_ucreti"]),
                hv.Ondalik("asgari_tamamlama") > 0
                    ? Ui.Rozet(Tr.ParaBicim(hv["asgari_tamamlama"]), "turuncu")
                    : (object)Tr.ParaBicim(0),
                Tr.ParaBicim(hv["avans_kesinti"]),
                (object?)diger ?? Tr.ParaBicim(hv["diger_kesinti"]),
                FbArayuz.SagKalin(Tr.ParaBicim(hv["odenecek"])),
                durumGoster,
                hakedisGoster,
            });
        }

        var istat = Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Personel", personeller.Count.ToString(Inv), ikon: "kullanicilar", renk: "mavi", yardim: donemler[donem]),
            Ui.Istatistik("Toplam ödenecek", Tr.ParaBicim(odenecekToplam), ikon: "para", renk: "yesil", yardim: "Avans düşülmüş net"),
            Ui.Istatistik("Asgari ücret tamamlaması", Tr.ParaBicim(asgariToplam), ikon: "kalkan",
                renk: asgariToplam > 0 ? "turuncu" : "gri"),
            Ui.Istatistik("Uyarılı personel", uyarili.ToString(Inv), ikon: "uyari", renk: uyarili > 0 ? "kirmizi" : "yesil",
                yardim: "Fazla mesai: " + Tr.SayiKisa(mesaiToplam) + " saat"),
        });

        var islemler = new List<UIElement>
        {
            Ui.Buton("Seçilenler için hakediş oluştur / güncelle", "ana", "hesap", () =>
            {
                int olusan = 0, guncellenen = 0, atlanan = 0;
                // If Dene reports failure, the handler returns before the success message, the
                // change broadcast and the redraw.
                if (!FbArayuz.Dene(app, () => app.Db.Islem(() =>
                {
                    // Only rows whose checkbox is ticked are processed. Approved rows have no
                    // checkbox and are never included.
                    foreach (var g in girdiler.Where(g => g.Kutu?.IsChecked == true))
                    {
                        if (!personeller.TryGetValue(g.Pid, out var pr)) continue;
                        mevcut.TryGetValue(g.Pid, out var h);
                        // mevcut is the snapshot taken when the page was drawn, so this status
                        // check reflects the record as it was seen then.
                        if (h is not null && h.Metin("durum") != "taslak") { atlanan++; continue; }

                        // The earnings are recomputed at click time rather than reusing the values
                        // from drawing, so data that changed in between is picked up.
                        var hs = Fb.HakedisHesapla(app, pr, donem);
                        var kayit = hs.Veri;
                        // Only a value actually entered overrides the computed one, and negatives
                        // are clamped. For example, entering -50 stores 0.
                        if (g.Prim?.Deger is { } prim) kayit["prim"] = Math.Max(0, prim);
                        if (g.Diger?.Deger is { } diger) kayit["diger_kesinti"] = Math.Max(0, diger);
                        // The computed net amount is left out of the saved record.
                        kayit.Remove("odenecek");
                        kayit["personel_id"] = g.Pid;
                        kayit["donem"] = donem;
                        // Warnings are stored as newline-joined text, or as null when there are
                        // none. The draw step reads this format back.
                        kayit["uyarilar"] = hs.Uyarilar.Count > 0 ? string.Join("\n", hs.Uyarilar) : null;
                        if (h is not null)
                        {
                            // An existing draft is updated in place by its id. Only newly created
                            // records are given the "taslak" status explicitly.
                            app.Kaydet("personel_hakedis", kayit, h.Id, secenek: KaydetSecenek.SessizSecenek);
                            guncellenen++;
                        }
                        else
                        {
                            kayit["durum"] = "taslak";
                            app.Kaydet("personel_hakedis", kayit, secenek: KaydetSecenek.SessizSecenek);
                            olusan++;
                        }
                    }
                })))
                    return;
                app.Bildir("basari", olusan + " hakediş oluşturuldu, " + guncellenen + " taslak güncellendi"
                    + (atlanan > 0 ? ", " + atlanan + " onaylı hakediş atlandı" : "") + ".");
                KayitIslemleri.Duyur("personel_hakedis");
                // The page is redrawn so mevcut, taslakSayisi and the row states reflect the records
                // just saved.
                b.Yenile();
            })
        };
        // The approve button appears only for admins when at least one draft was seen while
        // drawing. The check is repeated inside the handler at click time.
        if (Fb.Yonetici(app) && taslakSayisi > 0)
            islemler.Add(Ui.Buton("Taslakları onayla ve kilitle", "basari", "kilit", () =>
            {
                if (!Fb.Yonetici(app)) { app.Bildir("hata", "Hakedişleri yalnızca yönetici onaylayabilir."); return; }
                if (!Ileti.Sor("Dönemin taslak hakedişleri onaylanacak; puantaj ve üretim fişleri "
                        + "kilitlenecek. Devam edilsin mi?", "Hakedişleri onayla",
                        "Onayla ve kilitle", "Vazgeç"))
                    return;
                var n = 0;
                if (!FbArayuz.Dene(app, () => app.Db.Islem(() =>
                {
                    // The loop walks the snapshot taken at draw time, and it writes only the
                    // status field of each draft.
                    foreach (var h in mevcut.Values.Where(h => h.Metin("durum") == "taslak"))
                    {
                        app.Kaydet("personel_hakedis", new Kayit { ["durum"] = "onaylandi" }, h.Id,
                            secenek: KaydetSecenek.SessizSecenek);
                        n++;
                    }
                })))
                    return;
                // The count n is the number of drafts written inside the transaction.
                app.Bildir("basari", n + " hakediş onaylandı; dönemin puantaj ve üretim fişleri "
                    + "kilitlendi. Ödemeleri Kasa ve banka › Personel ücret ödemesi ile kapatın.");
                KayitIslemleri.Duyur("personel_hakedis");
                b.Yenile();
            }));

        // The first column holds the checkbox, and the two star-sized columns share the remaining
        // width.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("", false, "34"),
            new TabloSutunu("Personel", false, "1.6*", 160),
            new TabloSutunu("Çalışılan / ücretli gün", true, "Auto"),
            new TabloSutunu("Mesai (saat)", true, "Auto"),
            new TabloSutunu("Kazanılan dk", true, "Auto"),
            new TabloSutunu("Sabit", true, "Auto"),
            new TabloSutunu("Parça başı", true, "Auto"),
            new TabloSutunu("Prim", true, "Auto"),
            new TabloSutunu("Mesai ücreti", true, "Auto"),
            new TabloSutunu("Asgari tamamlama", true, "Auto"),
            new TabloSutunu("Avans", true, "Auto"),
            new TabloSutunu("Diğer kesinti", true, "Auto"),
            new TabloSutunu("Ödenecek", true, "Auto"),
            new TabloSutunu("Uyarılar", false, "1.6*", 180, dolgu: true),
            new TabloSutunu("Hakediş", false, "Auto"),
        }, satirlar, yerBos: "Bu dönemde çalışan personel yok.");

        var icerik = Ui.Dikey(0, Ui.GenisTablo(tablo));
        // The action buttons are added only when the table has at least one row.
        if (satirlar.Count > 0)
        {
            var islemSatiri = Ui.Yatay(8, islemler.ToArray());
            islemSatiri.Margin = new Thickness(14, 12, 14, 14);
            icerik.Children.Add(islemSatiri);
        }

        // This help text is fixed; it is not produced from the calculation itself.
        var notBlok = Ui.Ipucu(
            "Ücretli gün = 30 − devamsızlık − ücretsiz izin − rapor (dönem içinde işe giriş / çıkış varsa o günler de düşülür). "
            + "Sabit ücret = aylık net / 30 × ücretli gün; parça başı = dönemdeki üretim fişi tutarları; prim = max(0, kazanılan dk − aylık hedef dk) × hedef üstü dakika primi; fazla mesai ücreti = saat × (aylık net / 225) × 1,5. "
            + "Parça başı çalışanda (parça başı + mesai) asgari net ücretin ücretli güne düşen payından azsa fark \"asgari ücret tamamlaması\" olarak eklenir. "
            + "Tutarlar net ücret ön hesabıdır; SGK primi, gelir / damga vergisi bordrosu muhasebe programında yapılır.");

        var sayfa = new SayfaIcerigi(Ui.Dikey(16, secimKart, istat,
            Ui.Kart(icerik, "Hakediş önizlemesi · " + donemler[donem]),
            notBlok), null);
        // The subtitle joins the period label with its formatted start and end dates.
        sayfa.AltBaslik = donemler[donem] + " · " + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(son);
        return sayfa;
    }

    /// <summary>
    /// Holds one table row's person id and its editable controls. All three controls are null for
    /// approved rows.
    /// </summary>
    private sealed record Satir(long Pid, CheckBox? Kutu, ParaAlani? Prim, ParaAlani? Diger);
}
