/*
 * Renders the line piece-count page and saves its entries, with the page parameters in
 * b.Parametreler carrying every selection between renders. A scanned code arriving as "kod" is
 * resolved once into id, rb and demet parameters and then removed. Without an open work order the
 * page returns a barcode row plus a picker of open orders. With one, it loads the model's
 * operations, the order's colour/size lines and the band, then builds preselected selectors,
 * today's target-versus-actual summary, the entry form, today's entries and per-operation
 * progress. The local Kaydet validates the form and either adds a line to today's matching slip or
 * creates a new slip, then re-renders.
 */
namespace FasonBant;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

/// <summary>
/// Bant adet girişi sayfası: barkod okutun (ya da açık iş emirleri listesinden iş emri seçin) → personel + operasyon + renk/beden
/// + adet (+1/+5/+10) → kaydet. Bugünkü girişler ve operasyon ilerlemesi de bu ekranda görülür.
/// Adetler uretim_fisi + uretim_kalem'e yazılır.
/// </summary>
public static class HizliAdetSayfasi {

    /// <summary>
    /// Missing or non-numeric text becomes 0, which the callers treat as "nothing selected".
    /// </summary>
    static long Sayi(string s) => Fb.Metin(s).SayisalMi() ? Fb.Metin(s).Tam() : 0;

    public static object? Ciz(Uygulama app, SayfaBaglami b) {
        var bugun = Tr.Bugun();
        // yazabilir is checked only when saving. yonetici decides whether each row of today's
        // entries gets a "Düzelt" link.
        bool yazabilir = app.Kimlik.Izin("uretim_fisi", "yaz"), yonetici = Fb.Yonetici(app) || app.Kimlik.Rol == "uretim";

        // --- 1) Barkod akışı: iş emri föyü / demet etiketi ---
        string okunan = Fb.Metin(b.Al("kod"));
        if (okunan.Length > 0) {
            var (isEmri, renk, beden, demetNo) = Fb.BarkodCoz(app, okunan);
            // The code is removed so that a later refresh does not resolve the same scan again.
            b.Parametreler.Remove("kod");
            if (isEmri is null) {
                app.Bildir("hata", $"«{okunan}» barkodu tanınmadı. İş emri föyündeki ya da demet etiketindeki barkodu okutun.");
                // After an unknown barcode the id is dropped as well, so the page falls back to
                // the open-order picker.
                b.Parametreler.Remove("id");
            } else {
                b.Parametreler["id"] = isEmri.Id.ToString(Inv);
                if (renk is not null) {
                    // A bundle label preselects the colour/size selector and the "Demet no" field
                    // below. A null bundle number stores a null parameter, which Sayi turns into
                    // 0.
                    b.Parametreler["rb"] = Fb.Anahtar(renk, beden);
                    b.Parametreler["demet"] = demetNo?.ToString(Inv);
                } else {
                    // A sheet barcode carries no colour/size or bundle: an earlier label's are cleared.
                    b.Parametreler.Remove("rb");
                    b.Parametreler.Remove("demet");
                }
            }
        }

        // When there is no id, id is 0 and ie is null, which leads to the picker branch below.
        var id = Sayi(b.Al("id"));
        var ie = id != 0 ? app.Bul("is_emri", id) : null;

        // --- 2) Barkod satırı + iş emri seçimi ---
        var barkod = Ui.Metin(null, null, "İş emri ya da demet barkodu");
        barkod.Width = 320;
        // Enter is marked handled and an empty box is ignored. Otherwise the text is stored as
        // "kod" and the page is refreshed, so step 1 resolves it.
        barkod.Kutu.KeyDown += (_, e) => {
            if (e.Key != Key.Enter) {
                return;
            }
            e.Handled = true;
            var kod = Fb.Metin(barkod.Deger);
            if (kod.Length == 0) {
                return;
            }
            b.Parametre("kod", kod).Yenile();
        };
        // Focusing on load lets scanner input land in the box without a click.
        barkod.Loaded += (_, _) => barkod.Kutu.Focus();
        var barkodYazi = Ui.Yazi("Barkod okut", false, 13, true);
        barkodYazi.VerticalAlignment = VerticalAlignment.Center;
        var barkodKart = Ui.Kart(Ui.Yatay(10,
            barkodYazi,
            barkod,
            Ui.Buton("Aç", "ana", "ara", () => {
                var kod = Fb.Metin(barkod.Deger);
                if (kod.Length > 0) {
                    b.Parametre("kod", kod).Yenile();
                }
            })));

        // The picker is shown when there is no order or its status is not in Fb.AcikDurumlar. A
        // non-open order also gets a warning naming its status.
        if (ie is null || !Fb.AcikDurumlar.Contains(ie.Metin("durum"))) {
            if (ie is not null) {
                app.Bildir("uyari", $"{ie.Metin("no")} iş emri açık değil ({app.Goster("is_emri", "durum", ie["durum"])}).");
            }

            // Bantta çalışılabilecek açık iş emirleri (termine göre, en çok 60)
            var liste = new List<UIElement>();
            foreach (var x in app.Listele("is_emri", new Kosul { ["durum"] = new[] { "kesimde", "dikimde", "utu_paket", "kismi_sevk" } }, "termin_tarihi ASC", 60)) {
                // The "Çıkış" denominator is the larger of kesilen_toplam and gelen_toplam,
                // falling back to toplam_adet when both are 0. For example, cut 480 and received 0
                // gives 480, while both 0 with a total of 500 gives 500.
                var kart = Ui.Kart(Ui.Dikey(3,
                    Ui.Yazi(x.Metin("no"), false, 15, true),
                    Ui.Yazi(app.GorunumAdi("model_karti", x.Tam("model_karti_id")), false, 13),
                    Ui.Yazi((!x["bant_id"].Bos() ? app.GorunumAdi("bant", x.Tam("bant_id")) + " · " : "") + "Termin " + x["termin_tarihi"].TarihBicim(), true, 12),
                    Ui.Yazi("Çıkış " + x["uretilen_toplam"].SayiBicim(0) + " / " + (Math.Max(x.Tam("kesilen_toplam"), x.Tam("gelen_toplam")) is var top && top != 0 ? top : x.Tam("toplam_adet")).SayiBicim(0), true, 12)),
                    null, null, null, new Thickness(16, 12, 16, 12));
                Ui.Tiklanabilir(kart, () => {
                    // All parameters are cleared before the new id is set, so an operation,
                    // colour/size or bundle chosen for the previous order does not carry over.
                    b.Parametreler.Clear();
                    b.Parametreler["id"] = x.Id.ToString(Inv);
                    b.Yenile();
                }, "LineStrongBrush");
                liste.Add(kart);
            }
            return new SayfaIcerigi(Ui.Dikey(16, barkodKart,
                Ui.UstBaslik("Bantta çalışılan iş emirleri"),
                liste.Count == 0 ? Ui.Bos("Bantta çalışılabilecek iş emri yok (önce kesim föyü ya da kesimli parça girişi yapılmalı).", "fabrika") : Ui.Izgara(liste, 3, 12, 220)), null) { AltBaslik = "Barkod okutun ya da iş emrini seçin" };
        }

        var model = app.Bul("model_karti", ie.Tam("model_karti_id"));
        var operasyonlar = app.Kalemler("model_karti", ie.Tam("model_karti_id"));
        // This lookup validates the chosen operation in Kaydet and names the operation in each row
        // of today's entries.
        var opById = operasyonlar.ToDictionary(o => o.Id);
        var kalemler = app.Kalemler("is_emri", id);
        // Lines are keyed by Fb.Anahtar(renk, beden). A later line with the same key overwrites an
        // earlier one, and insertion order sets the order of the selector items.
        var rbKalem = new OrderedDictionary<string, Kayit>();
        foreach (var k in kalemler) {
            rbKalem[Fb.Anahtar(k["renk"], k["beden"])] = k;
        }
        var bant = !ie["bant_id"].Bos() ? app.Bul("bant", ie.Tam("bant_id")) : null;
        var p = Sayi(b.Al("personel"));
        var op = Sayi(b.Al("op"));
        var rb = Fb.Metin(b.Al("rb"));
        var demet = Sayi(b.Al("demet"));
        var secDilim = Fb.Metin(b.Al("dilim"));
        // A missing or unknown slot parameter falls back to the current slot.
        if (Dilimler.All(d => d.Anahtar != secDilim)) {
            secDilim = Fb.SaatDilimiSimdi();
        }

        // --- 3) Seçimler ---
        var perBant = new List<SecimOgesi>();
        var perDiger = new List<SecimOgesi>();
        // Active and trial staff (at most 500) are split so that people assigned to this order's
        // band are listed first. Each group keeps the name order of the query.
        foreach (var z in app.Listele("personel", new Kosul { ["durum"] = new[] { "aktif", "deneme" } }, "ad_soyad ASC", 500)) {
            var et = z.Metin("ad_soyad") + (!z["gorev"].Bos() ? " · " + app.Goster("personel", "gorev", z["gorev"]) : "");
            (bant is not null && z.Tam("bant_id") == bant.Id ? perBant : perDiger).Add(new SecimOgesi(z.Id.ToString(Inv), et));
        }
        var personelSecim = Ui.Secim("Personel", perBant.Concat(perDiger), p != 0 ? p.ToString(Inv) : null, "Personel seçin", true);
        // Each label shows sequence, name and SMV to two decimals, plus "bant çıkışı" when
        // son_operasyon is 1.
        var opSecim = Ui.Secim("Operasyon", operasyonlar.Select(o => new SecimOgesi(o.Id.ToString(Inv), o.Metin("sira") + ". " + o.Metin("operasyon_adi") + " · " + o["smv_dk"].SayiKisa(2) + " dk" + (o.Tam("son_operasyon") == 1 ? " · bant çıkışı" : ""))), op != 0 ? op.ToString(Inv) : null, "Operasyon seçin", true);
        // Colour/size is optional. The empty choice saves a line with null colour and size.
        var rbSecim = Ui.Secim("Renk / beden", rbKalem.Select(kv => new SecimOgesi(kv.Key, kv.Value.Metin("renk") + " / " + kv.Value.Metin("beden") + " (kesilen " + Fb.Kaynak(kv.Value) + ", çıkış " + kv.Value.Tam("uretilen_adet") + ")")), rb.Length > 0 ? rb : null, "— (renk-beden ayırmadan)");
        var adet = Ui.Sayi("Adet", null, 0, null, true, null, null, 1m);
        adet.SabitBasamak = false;
        adet.Width = 120;
        var adetPaneli = Ui.Yatay(6, adet,
            AdetButonu(1, "+1"), AdetButonu(5, "+5"), AdetButonu(10, "+10"), AdetButonu(0, "Sıfırla"));
        foreach (var h in adetPaneli.Children.OfType<Button>()) {
            h.VerticalAlignment = VerticalAlignment.Bottom; // tam yükseklikte gerilip formu esnetmesin
        }
        var tamir = Ui.Sayi("Tamir", null, 0, null, false, null, null, 0m);
        // The bundle number from a scanned label is prefilled. A value of 0 leaves the field
        // empty.
        var demetG = Ui.Sayi("Demet no", demet != 0 ? demet : null, 0, null, false, null, null, 1m);
        var dilimSecim = Ui.Secim("Saat dilimi", Dilimler.Select(d => new SecimOgesi(d.Anahtar, d.Etiket)), secDilim);
        SecimAlani? bantSecim = null;
        // The band selector exists only when the order has no band. Kaydet then takes the band
        // from it.
        if (ie["bant_id"].Bos()) {
            bantSecim = Ui.Secim("Bant", app.Listele("bant", new Kosul { ["aktif"] = 1 }, "kod ASC").Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("kod") + " " + x.Metin("ad"))), null, "Bant seçin", true);
        }

        // --- 4) Günün hedef-gerçek durumu ---
        var fisler = app.Listele("uretim_fisi", new Kosul { ["tarih"] = bugun, ["is_emri_id"] = id }, "id ASC", 50);
        var islenen = fisler.Sum(f => f.Tam("cikis_adet"));
        // Without a band, a zero-valued day stands in, so the hourly target shows "—" and no daily
        // target is shown.
        var gun = bant is not null ? Fb.BantGunluk(app, bant) : new Fb.BantGunu(0, 0m, 0, 0, null);
        // This computes hours worked since 08:00, minus one hour from 13:00 onward, clamped to
        // between 1 and 7.5. At 10:30 it is (630−480)/60 = 2.5. At 14:00 it is (840−480−60)/60 =
        // 5. Before 09:00 the result is 1.
        var saat = Math.Max(1m, Math.Min(7.5m, (Saat.Simdi.Hour * 60 + Saat.Simdi.Minute - 480 - (Saat.Simdi.Hour >= 13 ? 60 : 0)) / 60m));
        // The actual hourly rate is today's output divided by those hours and rounded. For
        // example, 300 pieces at 14:00 gives 300/5 = 60.
        var gerceklesen = islenen > 0 ? (long)Fb.Yuvarla(islenen / saat, 0) : 0L;
        // Band efficiency turns green at or above the band's target, which defaults to 70 when no
        // band is assigned.
        var hedefVerim = bant?.Ondalik("hedef_verim_yuzde") ?? 70;
        var ozet = new UIElement[] {
            Ui.Istatistik("İş emri", ie.Metin("no"), "pano", "mavi", (model?.Metin("model_adi") ?? "") + " · termin " + ie["termin_tarihi"].TarihBicim()),
            Ui.Istatistik("Bugün çıkış", islenen.SayiBicim(0), "fabrika", "yesil", gun.GunlukHedef != 0 ? "Günlük hedef " + gun.GunlukHedef.SayiBicim(0) : null),
            Ui.Istatistik("Saatlik hedef / gerçek", (gun.SaatlikHedef != 0 ? gun.SaatlikHedef.ToString(Inv) : "—") + " / " + gerceklesen, "saat", gun.SaatlikHedef != 0 && gerceklesen >= gun.SaatlikHedef ? "yesil" : "turuncu", null),
            Ui.Istatistik("Bant verimi (bugün)", "%" + gun.Verim.SayiKisa(1), "artis", gun.Verim >= hedefVerim ? "yesil" : "sari", bant is null ? "Bant atanmamış" : bant.Metin("kod") + " · " + bant.Tam("calisan_sayisi") + " kişi"),
        };

        // --- 5) Adet giriş kartı ---
        var alanlar = new List<(UIElement, AlanGenisligi)> {
            (personelSecim, AlanGenisligi.Yarim), (opSecim, AlanGenisligi.Yarim), (rbSecim, AlanGenisligi.Yarim), (adetPaneli, AlanGenisligi.Yarim),
            (tamir, AlanGenisligi.UcteBir), (demetG, AlanGenisligi.UcteBir), (dilimSecim, AlanGenisligi.UcteBir),
        };
        // The band selector is added only when it exists, as an extra half-width field.
        if (bantSecim is not null) {
            alanlar.Add((bantSecim, AlanGenisligi.Yarim));
        }
        var form = Ui.Form(alanlar.ToArray());
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", Kaydet);
        kaydet.MinWidth = 180;
        kaydet.HorizontalAlignment = HorizontalAlignment.Left;
        var anaPaket = Ui.Dikey(14, form, kaydet);

        // --- 6) Bugünkü girişler + operasyon ilerlemesi ---
        var dilimEtiketi = Dilimler.ToDictionary(d => d.Anahtar, d => d.Etiket);
        // Each slip line becomes one row tagged with its slip id.
        var satirlar = new List<(object[] Veri, long Id)>();
        foreach (var fis in fisler) {
            foreach (var k in app.Kalemler("uretim_fisi", fis.Id)) {
                // A line whose operation is not in this model shows "—".
                opById.TryGetValue(k.Tam("model_operasyon_id"), out var opSatir);
                UIElement opGorunum = opSatir is not null && opSatir.Tam("son_operasyon") == 1
                    ? Ui.Yatay(6, Ui.Yazi(opSatir.Metin("operasyon_adi"), false, 13), Ui.Rozet("çıkış", "yesil", true))
                    : Ui.Yazi(opSatir?.Metin("operasyon_adi") ?? "—", false, 13);
                // Trimming spaces and slashes turns an entry without colour/size into empty text.
                // A one-sided value such as "Kırmızı / " becomes "Kırmızı".
                var rbMetin = (k.Metin("renk") + " / " + k.Metin("beden")).Trim([' ', '/']);
                satirlar.Add((new object[] {
                    dilimEtiketi.TryGetValue(fis.Metin("saat_dilimi"), out var v) ? v : fis.Metin("saat_dilimi"),
                    app.GorunumAdi("personel", k.Tam("personel_id")),
                    opGorunum,
                    rbMetin,
                    Ui.IkiSatir(k.Metin("adet"), k.Tam("tamir_adet") > 0 ? "tamir " + k.Tam("tamir_adet") : null),
                    yonetici ? Ui.Baglanti("Düzelt", () => {
                        // The page is refreshed only when the edit dialog reports a change.
                        if (Gezgin.Duzenle("uretim_fisi", fis.Id)) {
                            b.Yenile();
                        }
                    }) : null }, fis.Id));
            }
        }
        // The slips were loaded by ascending id, so reversing puts the latest slip's lines at the
        // top.
        satirlar.Reverse();
        var girisler = Ui.Tablo(new[] { new TabloSutunu("Dilim"), new TabloSutunu("Personel", false, "1.4*"), new TabloSutunu("Operasyon", false, "1.6*"), new TabloSutunu("Renk / beden", false, "*"), new TabloSutunu("Adet", true), new TabloSutunu("") }, satirlar.Select(x => x.Veri), null, null, "Bugün bu iş emrine giriş yapılmadı.");

        // The total of Fb.Kaynak over every order line is the common denominator for each
        // operation's progress.
        var kaynakTop = kalemler.Sum(Fb.Kaynak);
        // Amounts are summed per operation across all of this order's slips on every day, unlike
        // today's entries above.
        var opToplam = app.Db.Satirlar("SELECT uk.`model_operasyon_id`, SUM(uk.`adet`) AS `adet` FROM `uretim_kalem` uk JOIN `uretim_fisi` uf ON uf.`id` = uk.`uretim_fisi_id` WHERE uf.`is_emri_id` = ? GROUP BY uk.`model_operasyon_id`", id).ToDictionary(r => r.Tam("model_operasyon_id"), r => r.Tam("adet"));
        var opSatirlar = operasyonlar.Select(o => {
            var yapilan = opToplam.TryGetValue(o.Id, out var toplam) ? toplam : 0L;
            // Progress is a whole percent capped at 100, and 0 when the denominator is 0. For
            // example, 450 done of 400 gives 112.5, which is shown as 100.
            var oran = kaynakTop > 0 ? Math.Min(100, Fb.Yuvarla((decimal)yapilan / kaynakTop * 100, 0)) : 0m;
            return new object[] { o.Metin("sira") + ". " + o.Metin("operasyon_adi"), o["smv_dk"].SayiKisa(2), yapilan.SayiBicim(0) + " / " + kaynakTop.SayiBicim(0), FbArayuz.Cubuk(oran, null, "ana") };
        }).ToList();

        var ilerleme = Ui.Tablo(new[] { new TabloSutunu("Operasyon", false, "2*"), new TabloSutunu("SMV", true), new TabloSutunu("Yapılan / kesilen", true), new TabloSutunu("", false, "*", 80) }, opSatirlar, null, null, "Modelde operasyon yok.");
        return new SayfaIcerigi(Ui.Dikey(16,
            barkodKart, Ui.DengeliIzgara(ozet, 4, 16, 220), Ui.Kart(anaPaket, "Adet girişi"),
            Ui.Izgara([Ui.Kart(girisler, "Bugünkü girişler"), Ui.Kart(ilerleme, "Operasyon ilerlemesi")], 2, 16, 420)), "Bant adet girişi") { AltBaslik = ie.Metin("no") + " · " + (model?.Metin("model_adi") ?? "") + (bant is not null ? " · " + bant.Metin("kod") : ""), Aksiyonlar = { Ui.Buton("Başka iş emri", "hayalet", "geri", () => {
            // With no parameters left, the next render has no id and shows the picker.
            b.Parametreler.Clear();
            b.Yenile();
        }) } };

        // ---------------------------------------------------- yerel işlevler
        Button AdetButonu(long n, string et) => Ui.Buton(et, "ikincil", null, () => adet.Deger = n != 0 ? (adet.Deger ?? 0) + n : null);

        // The save checks permission first, then reads every field before validating.
        void Kaydet() {
            if (!yazabilir) {
                app.Bildir("hata", "Üretim girişi yetkiniz yok.");
                return;
            }
            var personelId = personelSecim.SeciliDeger.Tam();
            var opId = opSecim.SeciliDeger.Tam();
            var rbAnahtar = Fb.Metin(rbSecim.SeciliDeger);
            // Casting the decimal to long truncates, so 2.7 is saved as 2.
            var adedi = (long)(adet.Deger ?? 0);
            // A negative repair count is saved as 0.
            var tamirAdet = (long)Math.Max(0m, tamir.Deger ?? 0);
            // Only a positive bundle number is kept. Zero or empty becomes null.
            var demetNo = demetG.Deger is > 0m and var dg ? (long?)dg : null;
            var dilim = Fb.Metin(dilimSecim.SeciliDeger);
            if (dilim.Length == 0) {
                dilim = Fb.SaatDilimiSimdi();
            }
            // The band comes from the selector when the order has none, otherwise from the order.
            // An empty selection gives 0, which validation rejects.
            var bid = bantSecim is not null ? bantSecim.SeciliDeger.Tam() : ie.Tam("bant_id");

            // Seçimleri aktar — başarısız gönderim sonrası form yeniden çizilsin
            b.Parametreler["personel"] = personelId != 0 ? personelId.ToString(Inv) : null;
            b.Parametreler["op"] = opId != 0 ? opId.ToString(Inv) : null;
            b.Parametreler["rb"] = rbAnahtar.Length > 0 ? rbAnahtar : null;
            b.Parametreler["dilim"] = dilim;

            // The checks run in order and only the first failure is reported. The person must
            // still exist, the operation must belong to this model, and a colour/size key must be
            // one of the order's lines.
            string? sorun = null;
            if (personelId == 0 || app.Bul("personel", personelId) is null) {
                sorun = "Personel seçin.";
            } else if (!opById.ContainsKey(opId)) {
                sorun = "Operasyon seçin.";
            } else if (adedi <= 0) {
                sorun = "Adet girin (+1 / +5 / +10).";
            } else if (bid == 0) {
                sorun = "İş emrine bant atanmamış; bant seçin.";
            } else if (Dilimler.All(d => d.Anahtar != dilim)) {
                sorun = "Saat dilimi geçersiz.";
            } else if (rbAnahtar.Length > 0 && !rbKalem.ContainsKey(rbAnahtar)) {
                sorun = "Renk / beden iş emrinde yok.";
            }
            if (sorun is not null) {
                app.Bildir("hata", sorun);
                return;
            }
            // Without colour/size, k is null, so the new line's renk and beden are null.
            var k = rbAnahtar.Length > 0 ? rbKalem[rbAnahtar] : null;
            var seciliOp = opById[opId];
            // The save looks for today's slip with the same band, order and time slot, and takes
            // the newest if there are several.
            var fis = app.Listele("uretim_fisi", new Kosul { ["tarih"] = bugun, ["bant_id"] = bid, ["is_emri_id"] = id, ["saat_dilimi"] = dilim }, "id DESC", 1).FirstOrDefault();
            var satirlar = new List<Kayit>();
            if (fis is not null) {
                // The existing lines, with their ids, are put into the line list sent with the
                // save alongside the new line.
                satirlar.AddRange(app.Kalemler("uretim_fisi", fis.Id).Select(s => s.Sec(["id", "personel_id", "model_operasyon_id", "renk", "beden", "demet_no", "adet", "tamir_adet", "smv_dk", "birim_ucret"])));
            }
            // SMV and unit rate are copied from the operation at entry time into the line.
            satirlar.Add(new Kayit { ["personel_id"] = personelId, ["model_operasyon_id"] = opId, ["renk"] = k?["renk"], ["beden"] = k?["beden"], ["demet_no"] = demetNo, ["adet"] = adedi, ["tamir_adet"] = tamirAdet, ["smv_dk"] = seciliOp.Ondalik("smv_dk"), ["birim_ucret"] = seciliOp.Ondalik("birim_ucret") });

            if (!FbArayuz.Dene(app, () => {
                if (fis is not null) {
                    // Aynı gün, bant, iş emri ve dilimin fişi varsa yeni satır o fişe eklenir.
                    app.Kaydet("uretim_fisi", new Kayit(), fis.Id, satirlar, KaydetSecenek.SessizSecenek);
                    return;
                }
                // A new slip records the band's staff count, or null when the band is missing or
                // the count is 0.
                var v = app.Bul("bant", bid)?.Tam("calisan_sayisi") ?? 0;
                app.Kaydet("uretim_fisi", new Kayit { ["tarih"] = bugun, ["saat_dilimi"] = dilim, ["bant_id"] = bid, ["is_emri_id"] = id, ["calisan_personel_sayisi"] = v != 0 ? (object)v : null }, null, satirlar, KaydetSecenek.SessizSecenek);
            })) {
                // When the save fails there is no success message and no refresh, so the form
                // keeps what was typed.
                return;
            }
            app.Bildir("basari", "+" + adedi + " adet kaydedildi: " + app.GorunumAdi("personel", personelId) + " · " + seciliOp.Metin("operasyon_adi") + (k is not null ? " · " + k.Metin("renk") + " / " + k.Metin("beden") : "") + ".");
            // The change is announced before the refresh so that other views of uretim_fisi can
            // update.
            KayitIslemleri.Duyur("uretim_fisi");
            b.Yenile();
        }
    }

    /// <summary>
    /// Ids are written into parameters with the invariant culture so that Sayi reads them back
    /// unchanged.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Keys are stored in saat_dilimi and in the "dilim" parameter, and labels are shown.
    /// Validation, the selector and the entries table all use this list, and a stored key not found
    /// here is shown as it is.
    /// </summary>
    static readonly (string Anahtar, string Etiket)[] Dilimler = [("08-10", "08–10"), ("10-12", "10–12"), ("13-15", "13–15"), ("15-17", "15–17"), ("17-19", "17–19"), ("mesai", "Mesai")];
}
