/*
 * Builds the report pages for the production band: work-order status, work orders heading for
 * their deadline, per-person output, and receivables ageing with cheques and notes on hand. Each
 * public method takes the app and the page context, reads records and raw query rows, turns them
 * into table rows and returns one vertical layout of cards. Page parameters drive the filters: a
 * button writes a parameter and calls Yenile, and that call is expected to run the same method
 * again with the new values. In every table, a list of ids is filled in step with the rows, so a
 * row index from a click maps back to the record to open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace FasonBant
{
    /// <summary>Fason Bant'ın rapor ekranları.</summary>
    public static class FbRaporlar
    {
        /// <summary>
        /// Invariant culture keeps the stored date strings and counter texts in the same format
        /// whatever the user's regional settings are.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Tarih aralığı filtresi — varsayılan ayın başı – bugün.</summary>
        static (string Bas, string Bit, UIElement Filtre) TarihFiltresi(SayfaBaglami b, string varsayilanBas)
        {
            var bas = Alan.TarihCoz(Fb.Metin(b.Al("bas")));
            var bit = Alan.TarihCoz(Fb.Metin(b.Al("bit")));
            if (bas == null) bas = varsayilanBas;
            if (bit == null) bit = Tr.Bugun();
            // The dates are stored as yyyy-MM-dd, so ordinal string order matches date order. If
            // the end comes before the start, the two are swapped so the queries still get a valid
            // range.
            if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
            var basG = Ui.Tarih(null, Fb.TarihCoz(bas));
            basG.Width = 150;
            var bitG = Ui.Tarih(null, Fb.TarihCoz(bit));
            bitG.Width = 150;
            var d = Ui.Yazi("Dönem", false, 13, true);
            d.VerticalAlignment = VerticalAlignment.Center;
            // The button only writes the parameters and refreshes. When a picker is cleared, the
            // previously resolved string is kept, so a parameter never becomes empty here.
            var goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
            {
                b.Parametreler["bas"] = basG.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
                b.Parametreler["bit"] = bitG.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
                b.Yenile();
            });
            var panel = new WrapPanel();
            foreach (FrameworkElement f in new FrameworkElement[] { d, basG, bitG, goster })
            {
                f.Margin = new Thickness(0, 4, 10, 4);
                panel.Children.Add(f);
            }
            return (bas, bit, Ui.Kart(panel));
        }

        // ----- İş emri durum raporu -------------------------------------

        public static object IsEmriDurum(Uygulama app, SayfaBaglami b)
        {
            var hepsi = Fb.Metin(b.Al("tum")) == "1";
            // An empty Kosul puts no filter on status. Otherwise the status must be one of
            // Fb.AcikDurumlar.
            var kosul = hepsi ? new Kosul() : new Kosul { ["durum"] = Fb.AcikDurumlar };
            var dugme = hepsi
                ? Ui.Buton("Yalnızca açık iş emirleri", "hayalet", "filtre",
                    () => { b.Parametreler.Remove("tum"); b.Yenile(); })
                : Ui.Buton("Tüm iş emirleri", "hayalet", "liste",
                    () => b.Parametre("tum", "1").Yenile());
            dugme.HorizontalAlignment = HorizontalAlignment.Left;

            var satirlar = new List<object[]>();
            var idler = new List<long>();
            var isler = app.Listele("is_emri", kosul, "termin_tarihi ASC", 300);
            foreach (Kayit r in isler)
            {
                var tah = Fb.TerminTahmin(app, r);
                // Deviation is left null when there is no estimate or no deadline. Only a positive
                // difference adds the red "+N gün" badge, so null, zero and negative values show
                // the date alone.
                int? sapma = tah.Tarih == null || Cevir.Bos(r["termin_tarihi"])
                    ? (int?)null : Tr.GunFarki(r["termin_tarihi"], tah.Tarih);
                var tahSt = new StackPanel();
                tahSt.Children.Add(Ui.Yazi(tah.Tarih != null ? Tr.TarihBicim(tah.Tarih) : "—"));
                if (sapma > 0) tahSt.Children.Add(Ui.Rozet("+" + sapma + " gün", "kirmizi"));
                var terSt = new StackPanel();
                terSt.Children.Add(Ui.Yazi(Tr.TarihBicim(r["termin_tarihi"])));
                terSt.Children.Add(Ui.SecimRozeti(app, "is_emri", "durum", r["durum"]));
                // The header row has 12 cells, matching the 12 columns below. Its Kalan cell is
                // computed as order minus shipped minus scrap, floored at zero: 100 ordered, 60
                // shipped and 5 scrap gives 35, while 100, 98 and 5 gives 0 instead of -3.
                satirlar.Add(new object[]
                {
                    Ui.IkiSatir(r.Metin("no"), app.GorunumAdi("cari", r.Tam("cari_id")), true),
                    Ui.Kalin(app.GorunumAdi("model_karti", r.Tam("model_karti_id"))),
                    FbArayuz.SagKalin(Tr.SayiBicim(r["toplam_adet"], 0)),
                    FbArayuz.SagKalin(Tr.SayiBicim(r["gelen_toplam"], 0)),
                    FbArayuz.SagKalin(Tr.SayiBicim(r["kesilen_toplam"], 0)),
                    FbArayuz.SagKalin(Tr.SayiBicim(r["uretilen_toplam"], 0)),
                    FbArayuz.SagKalin(Tr.SayiBicim(r["sevk_toplam"], 0)),
                    FbArayuz.B(),
                    FbArayuz.SagKalin(Tr.SayiBicim(r["fire_toplam"], 0)),
                    FbArayuz.SagKalin(Tr.SayiBicim(Math.Max(0, r.Tam("toplam_adet") - r.Tam("sevk_toplam") - r.Tam("fire_toplam")), 0)),
                    terSt, tahSt,
                });
                // The id is added right after its row, so idler stays aligned with satirlar.
                idler.Add(r.Id);
                foreach (Kayit k in app.Kalemler("is_emri", r.Id))
                {
                    // Each colour/size line of the order gets its own 12-cell row under its
                    // header, with per-line counts including the repair count.
                    satirlar.Add(new object[]
                    {
                        FbArayuz.B(),
                        Ui.Yazi(k.Metin("renk") + " / " + k.Metin("beden"), true, 12),
                        Tr.SayiBicim(k["siparis_adet"], 0), Tr.SayiBicim(k["gelen_kesimli_adet"], 0),
                        Tr.SayiBicim(k["kesilen_adet"], 0), Tr.SayiBicim(k["uretilen_adet"], 0),
                        Tr.SayiBicim(k["sevk_adet"], 0), Tr.SayiBicim(k["tamirde_adet"], 0),
                        Tr.SayiBicim(k["fire_adet"], 0), Tr.SayiBicim(k["kalan_adet"], 0),
                        FbArayuz.B(), FbArayuz.B(),
                    });
                    // Line rows store the parent work order's id, so clicking a colour/size row
                    // opens the same work order as its header.
                    idler.Add(r.Id);
                }
            }
            var tablo = Ui.Tablo(new[]
                {
                    new TabloSutunu("İş emri", false, "1.3*"),
                    new TabloSutunu("Model / renk-beden", false, "1.6*"),
                    new TabloSutunu("Sipariş", true, "Auto"),
                    new TabloSutunu("Gelen", true, "Auto"),
                    new TabloSutunu("Kesilen", true, "Auto"),
                    new TabloSutunu("Üretilen", true, "Auto"),
                    new TabloSutunu("Sevk", true, "Auto"),
                    new TabloSutunu("Tamirde", true, "Auto"),
                    new TabloSutunu("Fire", true, "Auto"),
                    new TabloSutunu("Kalan", true, "Auto"),
                    new TabloSutunu("Termin", false, "Auto"),
                    new TabloSutunu("Tahmini bitiş", false, "Auto"),
                },
                satirlar, null, rr => Gezgin.Ac("is_emri", idler[rr]), "İş emri yok.");
            return Ui.Dikey(16, dugme, Ui.Kart(Ui.GenisTablo(tablo, 1100)));
        }

        // ----- Termine giden işler --------------------------------------

        public static object Termin(Uygulama app, SayfaBaglami b)
        {
            var satirlar = new List<object[]>();
            var sayac = new Dictionary<string, int> { ["kirmizi"] = 0, ["sari"] = 0, ["yesil"] = 0 };
            var riskli = Fb.AcikIslerRiskli(app);
            foreach (var (r, tah) in riskli)
            {
                // Only the risk values kirmizi, sari and yesil are counted. A null or any other
                // value still gets a row but adds to no card.
                if (tah.Risk != null && sayac.ContainsKey(tah.Risk)) sayac[tah.Risk]++;
                var cari = app.Bul("cari", r.Tam("cari_id"));
                // Computed the same way as in the status report. It is shown with a sign, for
                // example "(+3 gün)" or "(-2 gün)", and omitted when null.
                int? sapma = tah.Tarih == null || Cevir.Bos(r["termin_tarihi"])
                    ? (int?)null : Tr.GunFarki(r["termin_tarihi"], tah.Tarih);
                string ozet = Fb.IeOzetMetni(app, r);
                // The customer lookup can return null, so the title falls back to an empty string
                // and the phone value passed to Fb.Whatsapp may be null.
                object tel = cari?["telefon"];
                satirlar.Add(new object[]
                {
                    Ui.Kalin(r.Metin("no")), cari?.Metin("unvan") ?? "",
                    app.GorunumAdi("model_karti", r.Tam("model_karti_id")),
                    !Cevir.Bos(r["bant_id"]) ? app.GorunumAdi("bant", r.Tam("bant_id")) : "—",
                    Tr.SayiBicim(r["toplam_adet"], 0), Tr.SayiBicim(r["uretilen_toplam"], 0), Tr.SayiBicim(tah.Kalan, 0),
                    tah.Gunluk > 0m ? Tr.SayiBicim(tah.Gunluk, 0) + (tah.Kaynak == "kapasite" ? " (kap.)" : "") : "—",
                    Tr.TarihBicim(r["termin_tarihi"]),
                    Ui.IkiSatir(tah.Tarih != null ? Tr.TarihBicim(tah.Tarih) : "—",
                        sapma != null ? "(" + (sapma > 0 ? "+" : "") + sapma + " gün)" : null),
                    FbArayuz.RiskRozet(tah.Risk),
                    Ui.Baglanti("WhatsApp", () => Ileti.Baglanti(Fb.Whatsapp(tel, ozet))),
                });
            }
            var kartlar = new UIElement[]
            {
                Ui.Istatistik("Gecikecek", sayac["kirmizi"].ToString(Inv), "uyari", "kirmizi", "Tahmini bitiş > termin"),
                Ui.Istatistik("Riskli", sayac["sari"].ToString(Inv), "saat", "sari", "Termine 2 gün ya da daha az"),
                Ui.Istatistik("Zamanında", sayac["yesil"].ToString(Inv), "onay", "yesil"),
            };
            var izg = Ui.Izgara(kartlar, 3);
            var tablo = Ui.Tablo(new[]
                {
                    new TabloSutunu("İş emri", false, "Auto"), new TabloSutunu("Ana firma", false, "1.6*"),
                    new TabloSutunu("Model", false, "1.6*"), new TabloSutunu("Bant", false, "Auto"),
                    new TabloSutunu("Sipariş", true, "Auto"), new TabloSutunu("Bant çıkışı", true, "Auto"),
                    new TabloSutunu("Kalan", true, "Auto"), new TabloSutunu("Günlük ort.", true, "Auto"),
                    new TabloSutunu("Termin", false, "Auto"), new TabloSutunu("Tahmini bitiş", false, "Auto"),
                    new TabloSutunu("Risk", false, "Auto"), new TabloSutunu("Bildir", false, "Auto"),
                },
                satirlar, null, rr => Gezgin.Ac("is_emri", riskli[rr].Ie.Id),
                "Açık iş emri yok.");
            return Ui.Dikey(16, izg, Ui.Kart(Ui.GenisTablo(tablo, 1150)),
                Ui.Ipucu("Günlük ortalama: iş emrinin son 5 üretim günündeki bant çıkışı (son operasyon adedi); üretim yoksa bant kapasitesi = çalışan × günlük dakika × hedef verim / toplam SMV. Tahmini bitiş pazar günleri atlanarak hesaplanır."));
        }

        // ----- Personel üretimi -----------------------------------------

        public static object Personel(Uygulama app, SayfaBaglami b)
        {
            var (bas, bit, filtre) = TarihFiltresi(b, Tr.AyBasi(null));
            var para = Fb.ParaGorur(app);
            // Sums quantity, repairs, earned minutes and amount per person over production slips
            // dated inside the range, bounds included. GROUP BY gives one row per person, which
            // keeps the ToDictionary keys unique.
            var uretim = app.Db.Satirlar(
                "SELECT uk.`personel_id`, SUM(uk.`adet`) AS `adet`, SUM(uk.`tamir_adet`) AS `tamir`, " +
                "SUM(uk.`kazanilan_dk`) AS `dk`, SUM(uk.`tutar`) AS `tutar` " +
                "FROM `uretim_kalem` uk JOIN `uretim_fisi` uf ON uf.`id` = uk.`uretim_fisi_id` " +
                "WHERE uf.`tarih` >= ? AND uf.`tarih` <= ? GROUP BY uk.`personel_id`", bas, bit)
                .ToDictionary(r => r.Tam("personel_id"));
            // Sums worked and overtime hours from timesheets over the same range, again one row
            // per person.
            var puantaj = app.Db.Satirlar(
                "SELECT `personel_id`, SUM(`calisma_saati`) AS `saat`, SUM(`fazla_mesai_saat`) AS `mesai` " +
                "FROM `puantaj` WHERE `tarih` >= ? AND `tarih` <= ? GROUP BY `personel_id`", bas, bit)
                .ToDictionary(r => r.Tam("personel_id"));
            var satirlar = new List<object[]>();
            var idler = new List<long>();
            // At most 500 people are listed, ordered by name. A person with production but no
            // timesheet, or the reverse, still appears, with zeros for the missing side.
            foreach (Kayit p in app.Listele("personel", new Kosul(), "ad_soyad ASC", 500))
            {
                uretim.TryGetValue(p.Id, out Kayit u);
                puantaj.TryGetValue(p.Id, out Kayit pu);
                if (u == null && pu == null) continue;
                var saat = pu?.Ondalik("saat") ?? 0m;
                var dk = u?.Ondalik("dk") ?? 0m;
                // Efficiency is earned minutes over worked minutes times 100. For example, 420
                // minutes in 8 hours gives 420 / 480 × 100 = 87.5. With no hours it is 0 rather
                // than a division by zero.
                var verim = saat > 0m ? dk / (saat * 60m) * 100m : 0m;
                long adet = u?.Tam("adet") ?? 0;
                var hucre = new List<object>
                {
                    Ui.Kalin(p.Metin("ad_soyad")),
                    app.Goster("personel", "gorev", p["gorev"]),
                    !Cevir.Bos(p["bant_id"]) ? app.GorunumAdi("bant", p.Tam("bant_id")) : "—",
                    Tr.SayiBicim(adet, 0), Tr.SayiBicim(dk, 0), Tr.SayiKisa(saat, 1),
                    Ui.Rozet("%" + Tr.SayiKisa(verim, 1), verim >= 70 ? "yesil" : verim >= 50 ? "sari" : (verim > 0 ? "kirmizi" : "gri"), true),
                    adet > 0 ? "%" + Tr.SayiKisa((decimal)(u?.Tam("tamir") ?? 0) / adet * 100m, 1) : "—",
                };
                // The amount cell and its column are added under the same para flag, so
                // cells and columns stay the same length.
                if (para) hucre.Add(Tr.ParaBicim(u?["tutar"] ?? 0, "₺"));
                satirlar.Add(hucre.ToArray());
                idler.Add(p.Id);
            }
            var sut = new List<TabloSutunu>
            {
                new TabloSutunu("Personel", false, "1.6*"), new TabloSutunu("Görev", false, "1.2*"), new TabloSutunu("Bant", false, "1.2*"),
                new TabloSutunu("Adet", true, "Auto"), new TabloSutunu("Kazanılan dk", true, "Auto"),
                new TabloSutunu("Çalışma saati", true, "Auto"), new TabloSutunu("Verim", false, "Auto"),
                new TabloSutunu("Tamir oranı", true, "Auto"),
            };
            // Only when Fb.ParaGorur allows it, the same condition that added the amount cell.
            if (para) sut.Add(new TabloSutunu("Parça başı tutar", true, "Auto"));
            var tablo = Ui.Tablo(sut, satirlar, null, rr => Gezgin.Ac("personel", idler[rr]),
                "Bu dönemde üretim ya da puantaj kaydı yok.");
            return Ui.Dikey(16, filtre, Ui.Kart(Ui.GenisTablo(tablo, 980)),
                Ui.Ipucu("Verim = kazanılan dakika (adet × SMV) / puantajdaki çalışma dakikası × 100."));
        }

        // ----- Kasa / cari yaşlandırma ----------------------------------

        public static object Yaslandirma(Uygulama app, SayfaBaglami b)
        {
            // The keys are bucket codes and the values are column headers. Insertion order sets
            // both the column order and the order in which cells are added per row.
            var kovalar = new OrderedDictionary<string, string>
            {
                ["gelmemis"] = "Vadesi gelmemiş", ["0_30"] = "0–30 gün", ["31_60"] = "31–60 gün",
                ["61_90"] = "61–90 gün", ["90_ustu"] = "90+ gün",
            };
            // Customers keep the order in which they first appear in the list sorted by due date.
            // Each customer's inner map holds amounts for the buckets it uses plus a "toplam"
            // entry.
            var bakiye = new OrderedDictionary<long, Dictionary<string, decimal>>();
            var bugun = Tr.Bugun();
            foreach (Kayit r in app.Listele("mutabakat",
                new Kosul { ["durum"] = new[] { "onaylandi", "faturalandi" }, ["kalan >"] = 0 },
                "vade_tarihi ASC", 1000))
            {
                // A positive difference is overdue. A record with no due date counts as 0, so it
                // falls under "not yet due".
                int gun = Cevir.Bos(r["vade_tarihi"]) ? 0 : Tr.GunFarki(r["vade_tarihi"], bugun);
                // For example, 45 days goes to 31_60, 90 days to 61_90, and 91 days to 90_ustu.
                string ad = gun <= 0 ? "gelmemis" : gun <= 30 ? "0_30" : gun <= 60 ? "31_60" : gun <= 90 ? "61_90" : "90_ustu";
                var cari = r.Tam("cari_id");
                if (!bakiye.TryGetValue(cari, out Dictionary<string, decimal> dag))
                    bakiye[cari] = dag = new Dictionary<string, decimal>(StringComparer.Ordinal);
                // Amounts with yön "borc" are subtracted and all others added, so a customer's
                // bucket or total can be negative.
                var isaret = r.Metin("yon") == "borc" ? -1 : 1;
                // Both the bucket and "toplam" are updated for every record. This guarantees that
                // dag["toplam"] exists for every customer read later.
                dag[ad] = (dag.TryGetValue(ad, out var a) ? a : 0m) + isaret * r.Ondalik("kalan");
                dag["toplam"] = (dag.TryGetValue("toplam", out var t) ? t : 0m) + isaret * r.Ondalik("kalan");
            }
            // Portföydeki çekler ve senetler
            var cekSatir = new List<object[]>();
            var cekIdler = new List<long>();
            foreach (Kayit c in app.Listele("kasa_hareket",
                new Kosul { ["odeme_sekli"] = new[] { "cek", "senet" }, ["cek_durumu"] = new[] { "portfoyde", "tahsile_verildi" } },
                "vade_tarihi ASC", 200))
            {
                cekSatir.Add(new object[]
                {
                    c.Metin("no"), !Cevir.Bos(c["cari_id"]) ? app.GorunumAdi("cari", c.Tam("cari_id")) : "—",
                    Ui.SecimRozeti(app, "kasa_hareket", "odeme_sekli", c["odeme_sekli"]),
                    c.Metin("cek_senet_no"), Tr.TarihBicim(c["vade_tarihi"]),
                    Ui.SecimRozeti(app, "kasa_hareket", "cek_durumu", c["cek_durumu"]),
                    Tr.ParaBicim(c["tutar"], "₺"),
                });
                cekIdler.Add(c.Id);
            }
            // Bakiye tablosu
            var cariSatir = new List<object[]>();
            var cariIdler = new List<long>();
            // Holds one running sum per bucket code plus the grand total, starting at zero. Its
            // values become the footer cells.
            var toplam = kovalar.Keys.Append("toplam").ToDictionary(x => x, _ => 0m);
            foreach (var (cariId, dag) in bakiye)
            {
                var hucre = new List<object> { Ui.Kalin(app.GorunumAdi("cari", cariId)) };
                foreach (string ad in kovalar.Keys)
                {
                    // A bucket the customer never used shows a dash and adds 0 to the column
                    // total.
                    hucre.Add(dag.TryGetValue(ad, out var v) ? Tr.ParaBicim(v, "₺") : "—");
                    toplam[ad] += dag.TryGetValue(ad, out var w) ? w : 0m;
                }
                hucre.Add(Ui.Kalin(Tr.ParaBicim(dag["toplam"], "₺")));
                toplam["toplam"] += dag["toplam"];
                cariSatir.Add(hucre.ToArray());
                cariIdler.Add(cariId);
            }
            var sut = new List<TabloSutunu> { new TabloSutunu("Cari", false, "2*") };
            sut.AddRange(kovalar.Values.Select(e => new TabloSutunu(e, true, "Auto")));
            sut.Add(new TabloSutunu("Toplam", true, "Auto"));
            // The footer is built only when there is at least one customer row; otherwise it is
            // null.
            object[] toplamSatir = cariSatir.Count > 0
                ? new object[] { Ui.Kalin("Toplam") }.Concat(toplam.Values.Select(x => FbArayuz.SagKalin(Tr.ParaBicim(x, "₺")))).ToArray()
                : null;
            var cariTablo = Ui.Tablo(sut, cariSatir, toplamSatir, rr => Gezgin.Ac("cari", cariIdler[rr]),
                "Açık (onaylanmış, tahsil edilmemiş) mutabakat yok.");
            var cekTablo = Ui.Tablo(new[]
                {
                    new TabloSutunu("Hareket", false, "Auto"), new TabloSutunu("Cari", false, "2*"),
                    new TabloSutunu("Tür", false, "Auto"), new TabloSutunu("Çek / senet no", false, "*"), new TabloSutunu("Vade", false, "Auto"),
                    new TabloSutunu("Durum", false, "Auto"), new TabloSutunu("Tutar", true, "Auto"),
                },
                cekSatir, null, rr => Gezgin.Ac("kasa_hareket", cekIdler[rr]), "Portföyde çek / senet yok.");
            return Ui.Dikey(16,
                Ui.Kart(Ui.GenisTablo(cariTablo, 900), "Mutabakat bakiyeleri (vadeden geçen güne göre)"),
                Ui.Kart(Ui.GenisTablo(cekTablo, 800), "Portföydeki çek ve senetler"),
                Ui.Ipucu("Eksi tutar alt fasoncuya olan borcu gösterir. Taslak, gönderilmiş ve itirazlı mutabakatlar onaylanana kadar bakiyeye girmez."));
        }
    }
}
