/*
 * Builds the cash, sales, VAT, profit and product reports from the SQLite tables and records
 * manual or customer-linked cash movements. All amounts are whole kuruş in `long`, and are turned
 * into "N2" tr-TR text with a "₺" suffix only when a row is written. Every report filters on
 * `yyyy-MM-dd` strings from `Date`, compared against `date(zaman,'localtime')` or the stored
 * `tarih` column. `Summary` feeds the opening balance of `CashLedger`. `AddCash` and
 * `LinkExistingCashMovement` write `kasa_hareketleri` rows that the cash reports then read back.
 */
namespace RALRANOR.Veresiye;

static class ReportsService
{
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Divides kuruş by 100 and formats with tr-TR grouping, so 123456 becomes "1.234,56 ₺".
    /// </summary>
    internal static string Money(long kuruş) => ((decimal)kuruş / 100).ToString("N2", Tr) + " ₺";
    /// <summary>
    /// Uses the invariant culture so the text always matches SQLite's `date()` output, which lets
    /// string `BETWEEN` comparisons order days correctly.
    /// </summary>
    internal static string Date(DateTime value) => value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts with `Convert.ToInt64`, so the column may come back as any integer type; every
    /// summed column it reads is wrapped in `COALESCE(...,0)` in its query.
    /// </summary>
    static long Value(System.Data.DataRow row, string field) => Convert.ToInt64(row[field]);
    /// <summary>
    /// Opens its own connection for a single value, and treats a query that returns no row at all
    /// as 0.
    /// </summary>
    static long Scalar(string sql, params (string, object)[] args)
    {
        using var c = Db.Open();
        using var command = c.CreateCommand();
        command.CommandText = sql;
        foreach (var (marker, value) in args)
            command.Parameters.AddWithValue(marker, value);
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }
    /// <summary>
    /// Report totals in kuruş, except `Count`, which counts sales.
    /// </summary>
    internal sealed record Totals(long Count, long Sales, long Cash, long Card, long Credit, long CashIn, long CashOut, long OpeningCash, long ClosingCash);
    /// <summary>
    /// Both bounds are inclusive local calendar days, and the time of day in `from` and `to` is
    /// dropped by `Date`.
    /// </summary>
    internal static Totals Summary(DateTime from, DateTime to)
    {
        var start = Date(from); var end = Date(to);
        // Payment split per sale: a NAKIT sale counts fully as nakit, and any other sale
        // contributes the `nakit_kurus` of its `satis_odeme_parcalari` row, or 0 if it has none.
        // For KART the same `nakit_kurus` is taken off the card part, so a 10000 KART sale with a
        // 4000 split row gives nakit 4000 and kart 6000.
        var s = Db.Query(@"SELECT COUNT(*) adet, COALESCE(SUM(toplam_kurus),0) toplam,
            COALESCE(SUM(CASE WHEN odeme='NAKIT' THEN toplam_kurus ELSE COALESCE((SELECT nakit_kurus FROM satis_odeme_parcalari p WHERE p.satis_id=satislar.id),0) END),0) nakit,
            COALESCE(SUM(CASE WHEN odeme='KART' THEN toplam_kurus-COALESCE((SELECT nakit_kurus FROM satis_odeme_parcalari p WHERE p.satis_id=satislar.id),0) ELSE 0 END),0) kart,
            COALESCE(SUM(CASE WHEN odeme='VERESIYE' THEN toplam_kurus ELSE 0 END),0) veresiye
            FROM satislar WHERE date(zaman,'localtime') BETWEEN @a AND @b", ("@a", start), ("@b", end)).Rows[0];
        // `tarih` is compared directly without `date()`, because `kasa_hareketleri` rows written
        // here store it already formatted by `Date`.
        var k = Db.Query(@"SELECT
            COALESCE(SUM(CASE WHEN tur='GIRIS' THEN tutar_kurus ELSE 0 END),0) giris,
            COALESCE(SUM(CASE WHEN tur='CIKIS' THEN tutar_kurus ELSE 0 END),0) cikis
            FROM kasa_hareketleri WHERE tarih BETWEEN @a AND @b", ("@a", start), ("@b", end)).Rows[0];
        // Opening cash is the nakit of all sales before the start day, using the same per-sale
        // rule as the nakit column above, plus every earlier GIRIS minus every earlier CIKIS row
        // from the next query.
        var opening = Scalar(@"SELECT COALESCE(SUM(CASE WHEN odeme='NAKIT' THEN toplam_kurus ELSE COALESCE((SELECT nakit_kurus FROM satis_odeme_parcalari p WHERE p.satis_id=satislar.id),0) END),0) FROM satislar WHERE date(zaman,'localtime')<@a", ("@a", start));
        var openingIn = Scalar(@"SELECT COALESCE(SUM(CASE WHEN tur='GIRIS' THEN tutar_kurus ELSE -tutar_kurus END),0) FROM kasa_hareketleri WHERE tarih<@a", ("@a", start));
        // `checked` makes an overflowing sum throw `OverflowException` instead of wrapping.
        var opening_ = checked(opening + openingIn);
        var cashSales = Value(s, "nakit");
        var cashIn = Value(k, "giris");
        var cashOut = Value(k, "cikis");
        // `tam_iade` is summed as the refund count, so only rows whose flag is 1 reduce `Count`;
        // partial refunds reduce only the amounts.
        var refunded = Db.Query(@"SELECT COALESCE(SUM(tam_iade),0) adet,
            COALESCE(SUM(toplam_kurus),0) toplam,
            COALESCE(SUM(nakit_kurus),0) nakit,
            COALESCE(SUM(kart_kurus),0) kart,
            COALESCE(SUM(veresiye_kurus),0) veresiye
            FROM ralranor_iade_raporu WHERE date(zaman,'localtime') BETWEEN @a AND @b", ("@a", start), ("@b", end)).Rows[0];
        // Sales figures are net of refunds in the same range. `ClosingCash` is built from opening
        // cash plus `cashSales` as summed before refunds, plus cash in, minus cash out.
        return new Totals(
            Value(s, "adet") - Value(refunded, "adet"),
            Value(s, "toplam") - Value(refunded, "toplam"),
            cashSales - Value(refunded, "nakit"),
            Value(s, "kart") - Value(refunded, "kart"),
            Value(s, "veresiye") - Value(refunded, "veresiye"), cashIn, cashOut, opening_, checked(opening_ + cashSales + cashIn - cashOut));
    }
    /// <summary>
    /// Groups the same figures by day or by month and returns text rows sorted by period key.
    /// </summary>
    internal static System.Data.DataTable Periods(DateTime from, DateTime to, bool monthly)
    {
        // `format` is only ever one of these two literals, which are concatenated into the SQL
        // text below.
        var format = monthly ? "%Y-%m" : "%Y-%m-%d";
        var start = Date(from); var end = Date(to);
        var table = Db.Query(@"SELECT strftime('" + format + @"',zaman,'localtime') donem, COUNT(*) adet,
            COALESCE(SUM(CASE WHEN odeme='NAKIT' THEN toplam_kurus ELSE COALESCE((SELECT nakit_kurus FROM satis_odeme_parcalari p WHERE p.satis_id=satislar.id),0) END),0) nakit,
            COALESCE(SUM(CASE WHEN odeme='KART' THEN toplam_kurus-COALESCE((SELECT nakit_kurus FROM satis_odeme_parcalari p WHERE p.satis_id=satislar.id),0) ELSE 0 END),0) kart,
            COALESCE(SUM(CASE WHEN odeme='VERESIYE' THEN toplam_kurus ELSE 0 END),0) veresiye
            FROM satislar WHERE date(zaman,'localtime') BETWEEN @a AND @b
            GROUP BY donem ORDER BY donem", ("@a", start), ("@b", end));
        // Taking the first 7 or 10 characters of a `yyyy-MM-dd` `tarih` produces the same keys as
        // the strftime formats above, so cash rows land in the same buckets as sales rows.
        var cash = Db.Query($@"SELECT substr(tarih,1,{(monthly ? 7 : 10)}) donem,
            COALESCE(SUM(CASE WHEN tur='GIRIS' THEN tutar_kurus ELSE 0 END),0) giris,
            COALESCE(SUM(CASE WHEN tur='CIKIS' THEN tutar_kurus ELSE 0 END),0) cikis
            FROM kasa_hareketleri WHERE tarih BETWEEN @a AND @b
            GROUP BY donem ORDER BY donem", ("@a", start), ("@b", end));
        // Ordinal sorting of zero-padded `yyyy-MM` or `yyyy-MM-dd` keys is also chronological
        // order.
        var buckets = new SortedDictionary<string, Bucket>(StringComparer.Ordinal);
        // Creates a bucket the first time a period key is seen, so a period with only refunds, VAT
        // or cash movements still gets a row.
        Bucket Get(string key)
        {
            if (!buckets.TryGetValue(key, out var value)) buckets[key] = value = new Bucket();
            return value;
        }
        foreach (System.Data.DataRow r in table.Rows)
        {
            var key = r["donem"].ToString() ?? "";
            // A NULL period comes back as `DBNull`, whose `ToString()` is empty, and such rows are
            // skipped here and in the later loops.
            if (key.Length == 0) continue;
            // Sales values are assigned, not added, so this loop must run before the refund loop;
            // run the other way round, the subtractions would be overwritten.
            var b = Get(key); b.Count = Value(r, "adet"); b.Cash = Value(r, "nakit"); b.Card = Value(r, "kart"); b.Credit = Value(r, "veresiye");
        }
        var refundCash = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (System.Data.DataRow refund in Db.Query(@"SELECT strftime('" + format + @"',zaman,'localtime') donem,
            COALESCE(SUM(tam_iade),0) adet, COALESCE(SUM(nakit_kurus),0) nakit,
            COALESCE(SUM(kart_kurus),0) kart,
            COALESCE(SUM(veresiye_kurus),0) veresiye
            FROM ralranor_iade_raporu WHERE date(zaman,'localtime') BETWEEN @a AND @b
            GROUP BY donem", ("@a", start), ("@b", end)).Rows)
        {
            var key = refund["donem"].ToString() ?? "";
            if (key.Length == 0) continue;
            // Refunds are subtracted from the bucket, and their nakit is kept per period for the
            // "Kasa Net" column.
            var b = Get(key); b.Count -= Value(refund, "adet"); b.Cash -= Value(refund, "nakit"); b.Card -= Value(refund, "kart"); b.Credit -= Value(refund, "veresiye");
            refundCash[key] = Value(refund, "nakit");
        }
        // Item VAT from sales and negated item VAT from refunds are combined before the day filter
        // is applied. `unknown` counts items whose `kdv_kurus` is NULL; those items add 0 to the
        // total.
        var vat = Db.Query($@"SELECT donem,SUM(kdv) kdv,SUM(unknown) unknown FROM (
            SELECT strftime('{format}',s.zaman,'localtime') donem, date(s.zaman,'localtime') gun,
                COALESCE(k.kdv_kurus,0) kdv,
                CASE WHEN k.kdv_kurus IS NULL THEN 1 ELSE 0 END unknown
            FROM satislar s JOIN satis_kalemleri k ON k.satis_id=s.id
            UNION ALL
            SELECT strftime('{format}',r.zaman,'localtime') donem, date(r.zaman,'localtime') gun,
                -COALESCE(k.kdv_kurus,0) kdv,
                CASE WHEN k.kdv_kurus IS NULL THEN 1 ELSE 0 END unknown
            FROM ralranor_iade_raporu r JOIN ralranor_iade_kalem_raporu k ON k.iade_islem_id=r.id
        ) WHERE gun BETWEEN @a AND @b
        GROUP BY donem", ("@a", start), ("@b", end));
        foreach (System.Data.DataRow r in vat.Rows)
        {
            var key = r["donem"].ToString() ?? "";
            if (key.Length == 0) continue;
            // VAT fields and the cash fields below are assigned to fields no other loop touches,
            // so these two loops may run in either order.
            var b = Get(key); b.Vat = Value(r, "kdv"); b.VatUnknown = Value(r, "unknown");
        }
        foreach (System.Data.DataRow r in cash.Rows)
        {
            var key = r["donem"].ToString() ?? "";
            if (key.Length == 0) continue;
            var b = Get(key); b.CashIn = Value(r, "giris"); b.CashOut = Value(r, "cikis");
        }
        var result = TextTable("Dönem", "Satış Adedi", "Toplam Satış", "Nakit Satış", "Kart Satış", "Veresiye", "Net KDV", "Kasa Giriş", "Kasa Çıkış", "Kasa Net");
        // "Toplam Satış" is the sum of the refund-adjusted nakit, kart and veresiye values. In
        // "Kasa Net" the period's refunded nakit is added back onto `Cash`, so the net uses sales
        // nakit before refunds plus giris minus cikis.
        foreach (var (key, b) in buckets)
            result.Rows.Add(key, b.Count.ToString("N0", Tr), Money(checked(b.Cash + b.Card + b.Credit)), Money(b.Cash), Money(b.Card), Money(b.Credit), b.VatUnknown > 0 ? Money(b.Vat) + " (eksik geçmiş KDV)" : Money(b.Vat), Money(b.CashIn), Money(b.CashOut), Money(checked(b.Cash + b.CashIn - b.CashOut + refundCash.GetValueOrDefault(key))));
        return result;
    }
    /// <summary>
    /// Lists every cash-affecting line in the range with a running balance that starts from
    /// `Summary`'s opening cash.
    /// </summary>
    internal static System.Data.DataTable CashLedger(DateTime from, DateTime to)
    {
        var start = Date(from); var end = Date(to);
        // Sales count as cash lines if they are NAKIT or have a split-payment row, with the same
        // nakit rule as `Summary`. They get `islem_id` 0, so on a given day they sort before
        // `kasa_hareketleri` rows with positive ids.
        var t = Db.Query(@"SELECT islem_id,tarih,tur,aciklama,giris,cikis FROM (
            SELECT 0 AS islem_id, date(zaman,'localtime') AS tarih, 'NAKİT SATIŞ' AS tur,
                'Satış #' || id AS aciklama,
                (CASE WHEN odeme='NAKIT' THEN toplam_kurus ELSE COALESCE((SELECT nakit_kurus FROM satis_odeme_parcalari p WHERE p.satis_id=satislar.id),0) END) AS giris,
                0 AS cikis FROM satislar WHERE (odeme='NAKIT' OR EXISTS(SELECT 1 FROM satis_odeme_parcalari p WHERE p.satis_id=satislar.id))
                AND date(zaman,'localtime') BETWEEN @a AND @b
            UNION ALL
            SELECT id AS islem_id,tarih,
                CASE WHEN kaynak_tur='CARI' AND tur='GIRIS' THEN 'CARİ NAKİT TAHSİLAT'
                     WHEN kaynak_tur='CARI' AND tur='CIKIS' THEN 'CARİ NAKİT ÖDEME'
                     WHEN tur='GIRIS' THEN 'KASA GİRİŞ' ELSE 'KASA ÇIKIŞ' END AS tur,
                aciklama, CASE WHEN tur='GIRIS' THEN tutar_kurus ELSE 0 END AS giris,
                CASE WHEN tur='CIKIS' THEN tutar_kurus ELSE 0 END AS cikis
                FROM kasa_hareketleri WHERE tarih BETWEEN @a AND @b
        ) ORDER BY tarih ASC, islem_id ASC", ("@a", start), ("@b", end));
        var o = TextTable("Tarih", "İşlem", "Açıklama", "Nakit Giriş", "Nakit Çıkış", "Bakiye", "Kasa Kayıt ID");
        // Calls `Summary` for the whole range only to get `OpeningCash`, which costs several extra
        // queries.
        var running = Summary(from, to).OpeningCash;
        foreach (System.Data.DataRow r in t.Rows)
        {
            var incoming = Value(r, "giris"); var outgoing = Value(r, "cikis");
            // Rows are already sorted by date and id, so each balance includes every earlier line;
            // for example, 5000 opening cash plus a 1200 sale gives 6200.
            running = checked(running + incoming - outgoing);
            // A zero amount is shown as an empty cell rather than "0,00 ₺".
            o.Rows.Add(r["tarih"].ToString(), r["tur"].ToString(), r["aciklama"].ToString(), incoming == 0 ? "" : Money(incoming), outgoing == 0 ? "" : Money(outgoing), Money(running), r["islem_id"].ToString());
        }
        return o;
    }
    /// <summary>
    /// Lists sales and refunds newest first; refund rows carry the original sale's number and a
    /// negative amount.
    /// </summary>
    internal static System.Data.DataTable SalesDetail(DateTime from, DateTime to)
    {
        // KART sales with a split-payment row are labelled as split payments, and any `odeme`
        // value other than NAKIT or KART falls into the ELSE label. The date filter applies to the
        // local timestamp after the union, so refunds are placed on the day they happened.
        var t = Db.Query(@"SELECT id,tarih,odeme,cari,toplam_kurus,aciklama FROM (
            SELECT s.id,datetime(s.zaman,'localtime') AS tarih,
                CASE s.odeme WHEN 'NAKIT' THEN 'Nakit'
                    WHEN 'KART' THEN CASE WHEN EXISTS(SELECT 1 FROM satis_odeme_parcalari p WHERE p.satis_id=s.id)
                        THEN 'Parçalı (Nakit+Kart)' ELSE 'Kart' END ELSE 'Veresiye' END AS odeme,
                COALESCE(c.ad,'') cari,s.toplam_kurus,
                COALESCE(s.aciklama,'') AS aciklama
            FROM satislar s LEFT JOIN cariler c ON c.id=s.cari_id
            UNION ALL
            SELECT s.id,datetime(r.zaman,'localtime'), CASE WHEN r.tam_iade=1 THEN 'TAM İADE / KALAN' ELSE 'KISMİ İADE' END, COALESCE(c.ad,''),
                -r.toplam_kurus,'İade: ' || r.sebep
            FROM ralranor_iade_raporu r JOIN satislar s ON s.id=r.satis_id
                LEFT JOIN cariler c ON c.id=s.cari_id
        ) WHERE date(tarih) BETWEEN @a AND @b ORDER BY tarih DESC,id DESC", ("@a", Date(from)), ("@b", Date(to)));
        var result = TextTable("Satış No", "Tarih - Saat", "Ödeme Türü", "Cari", "Net Tutar", "Açıklama");
        foreach (System.Data.DataRow r in t.Rows)
            result.Rows.Add(r["id"].ToString(), r["tarih"].ToString(), r["odeme"].ToString(), r["cari"].ToString(), Money(Value(r, "toplam_kurus")), r["aciklama"].ToString());
        return result;
    }
    /// <summary>
    /// Reports revenue, cost and gross profit per local day, newest first.
    /// </summary>
    internal static System.Data.DataTable DailyProfit(DateTime from, DateTime to)
    {
        // Item cost is `miktar_milli` times unit cost divided by 1000, rounded, so 1500 milli at
        // 2000 kuruş costs 3000. The sale-time cost is used when present; otherwise the product's
        // current `alis_kurus` is used and the row is flagged as `tahmini`. Refund rows prefer
        // their stored `maliyet_kurus`.
        var t = Db.Query(@"SELECT gun,
            SUM(ciro) AS ciro,SUM(net) AS net,SUM(maliyet) AS maliyet,SUM(tahmini) AS tahmini
            FROM (
                SELECT date(s.zaman,'localtime') gun,
                    COALESCE(k.toplam_kurus,0) ciro,
                    COALESCE(k.matrah_kurus,k.toplam_kurus) net,
                    CAST(ROUND(k.miktar_milli*COALESCE(k.alis_kurus_satis_aninda,u.alis_kurus)/1000.0) AS INTEGER) maliyet,
                    CASE WHEN k.alis_kurus_satis_aninda IS NULL THEN 1 ELSE 0 END tahmini
                FROM satis_kalemleri k JOIN satislar s ON s.id=k.satis_id JOIN urunler u ON u.id=k.urun_id
                UNION ALL
                SELECT date(r.zaman,'localtime') gun,
                    -k.toplam_kurus ciro,
                    -COALESCE(k.matrah_kurus,k.toplam_kurus) net,
                    -COALESCE(k.maliyet_kurus,CAST(ROUND(k.miktar_milli*u.alis_kurus/1000.0) AS INTEGER)) maliyet,
                    CASE WHEN k.alis_kurus_satis_aninda IS NULL THEN 1 ELSE 0 END tahmini
                FROM ralranor_iade_raporu r JOIN ralranor_iade_kalem_raporu k ON k.iade_islem_id=r.id
                    JOIN urunler u ON u.id=k.urun_id
            ) WHERE gun BETWEEN @a AND @b GROUP BY gun ORDER BY gun DESC", ("@a", Date(from)), ("@b", Date(to)));
        var result = TextTable("Tarih", "KDV Dahil Net Satış", "KDV Hariç Net Satış", "Net Ürün Maliyeti", "Brüt Kâr", "Kâr Oranı", "Maliyet Durumu");
        foreach (System.Data.DataRow r in t.Rows)
        {
            // `net` is the pre-tax `matrah_kurus` when it is stored, and otherwise falls back to
            // the item total.
            var net = Value(r, "net"); var cost = Value(r, "maliyet"); var profit = net - cost;
            // Margin is profit over net with one decimal place, so net 10000 and cost 7500 gives
            // "25,0 %". A net of zero or below shows "—" instead of dividing.
            result.Rows.Add(r["gun"].ToString(), Money(Value(r, "ciro")), Money(net), Money(cost), Money(profit), net > 0 ? ((decimal)profit * 100 / net).ToString("N1", Tr) + " %" : "—", Value(r, "tahmini") > 0 ? "Tahmini maliyet mevcut" : "Satış anı maliyeti");
        }
        return result;
    }
    /// <summary>
    /// Nets sold quantity and amount per product over the range, biggest amount first and then by
    /// name.
    /// </summary>
    internal static System.Data.DataTable ProductSales(DateTime from, DateTime to)
    {
        var t = Db.Query(@"SELECT kod,barkod,ad,kategori,SUM(miktar) miktar,SUM(tutar) tutar FROM (
            SELECT u.id,u.kod,u.barkod,u.ad,u.kategori,k.miktar_milli miktar,k.toplam_kurus tutar,
                date(s.zaman,'localtime') gun
            FROM satis_kalemleri k JOIN satislar s ON s.id=k.satis_id JOIN urunler u ON u.id=k.urun_id
            UNION ALL
            SELECT u.id,u.kod,u.barkod,u.ad,u.kategori,-k.miktar_milli,-k.toplam_kurus,
                date(r.zaman,'localtime') gun
            FROM ralranor_iade_raporu r JOIN ralranor_iade_kalem_raporu k ON k.iade_islem_id=r.id
                JOIN urunler u ON u.id=k.urun_id
        ) WHERE gun BETWEEN @a AND @b GROUP BY id ORDER BY tutar DESC,ad", ("@a", Date(from)), ("@b", Date(to)));
        var result = TextTable("Stok Kodu", "Barkod", "Ürün", "Kategori", "Net Satılan Miktar", "Net Satış Toplamı");
        // Quantities are stored in thousandths, so 2500 is shown as "2,500".
        foreach (System.Data.DataRow r in t.Rows)
            result.Rows.Add(r["kod"].ToString(), r["barkod"].ToString(), r["ad"].ToString(), r["kategori"].ToString(), ((decimal)Value(r, "miktar") / 1000).ToString("N3", Tr), Money(Value(r, "tutar")));
        return result;
    }
    /// <summary>
    /// Unlike the other reports, it takes already formatted date strings and returns the query's
    /// table directly, with numbers formatted by SQLite `printf`, not tr-TR. An empty `product`
    /// disables the name filter; otherwise it matches any product name containing the text.
    /// </summary>
    internal static System.Data.DataTable KgSales(string start, string end, string product)
    {
        // The average price per kg is `tutar*10/miktar`, because kuruş/100 over milli/1000
        // simplifies to that; 5000 kuruş over 2000 milli gives 25.00. Only positive-quantity rows
        // count toward the sale count, so refunds never add sales. Products whose quantity and
        // amount both net to zero are dropped.
        return Db.Query(@"SELECT u.ad AS 'Ürün',u.kod AS 'Ürün Kodu',
            printf('%.3f',SUM(x.miktar)/1000.0) AS 'Net Satılan Kg',
            printf('%.2f',SUM(x.tutar)/100.0) AS 'Net Tutar (TL)',
            CASE WHEN SUM(x.miktar)=0 THEN '' ELSE printf('%.2f',SUM(x.tutar)*10.0/SUM(x.miktar)) END AS 'Ortalama TL/kg',
            COUNT(DISTINCT CASE WHEN x.miktar>0 THEN x.satis_id END) AS 'Satış Adedi'
            FROM (
              SELECT k.urun_id,k.satis_id,k.miktar_milli miktar,k.toplam_kurus tutar,s.zaman
              FROM satis_kalemleri k JOIN satislar s ON s.id=k.satis_id
              UNION ALL SELECT urun_id,satis_id,-miktar_milli,-toplam_kurus,zaman FROM ralranor_iade_kalem_raporu
            ) x JOIN urunler u ON u.id=x.urun_id
            WHERE lower(trim(u.birim)) IN ('kg','kilo','kilogram') AND date(x.zaman,'localtime') BETWEEN @a AND @b
              AND (@p='' OR u.ad LIKE '%'||@p||'%')
            GROUP BY u.id,u.ad,u.kod HAVING SUM(x.miktar)<>0 OR SUM(x.tutar)<>0 ORDER BY SUM(x.tutar) DESC LIMIT 5000",
            ("@a", start), ("@b", end), ("@p", product));
    }
    /// <summary>
    /// Every column is typed `string`, so callers must format numbers before adding rows.
    /// </summary>
    internal static System.Data.DataTable TextTable(params string[] columns)
    {
        var t = new System.Data.DataTable();
        foreach (var c in columns) t.Columns.Add(c, typeof(string));
        return t;
    }
    /// <summary>
    /// Records a cash movement and, when `linkCustomer` is set, a matching customer movement in the
    /// same transaction; `customer` is ignored otherwise.
    /// </summary>
    internal static void AddCash(DateTime date, bool incoming, decimal amount, string explanation, int? customer, bool linkCustomer)
    {
        // The range is checked on the decimal before conversion, so the kuruş value stays well
        // inside `long`.
        if (amount <= 0 || amount > 999_999_999) throw new ArgumentOutOfRangeException(nameof(amount), "Geçerli bir tutar girin.");
        // Rounds to whole kuruş with midpoints going away from zero, so 12.345 becomes 1235.
        var kurus = (long)decimal.Round(amount * 100, 0, MidpointRounding.AwayFromZero);
        if (string.IsNullOrWhiteSpace(explanation)) throw new ArgumentException("Açıklama girin.");
        if (linkCustomer && customer is null) throw new ArgumentException("Cari seçin.");
        using var c = Db.Open();
        // If any insert throws before `Commit`, disposing the uncommitted transaction rolls back
        // both rows together.
        using var t = c.BeginTransaction();
        long? movementId = null;
        if (linkCustomer)
        {
            using var movement = c.CreateCommand();
            movement.Transaction = t;
            // The new row's id is read in the same command so it can become `kaynak_id` of the
            // cash row.
            movement.CommandText = @"INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama)
                VALUES(@c,@d,@t,@v,@a); SELECT last_insert_rowid();";
            movement.Parameters.AddWithValue("@c", customer!.Value);
            movement.Parameters.AddWithValue("@d", Date(date));
            // TAHSILAT here pairs with GIRIS below and ODEME with CIKIS, the same mapping
            // `LinkExistingCashMovement` uses.
            movement.Parameters.AddWithValue("@t", incoming ? "TAHSILAT" : "ODEME");
            movement.Parameters.AddWithValue("@v", kurus);
            movement.Parameters.AddWithValue("@a", explanation.Trim());
            movementId = (long)movement.ExecuteScalar()!;
        }
        using var cmd = c.CreateCommand();
        cmd.Transaction = t;
        cmd.CommandText = @"INSERT INTO kasa_hareketleri(tarih,tur,tutar_kurus,aciklama,kaynak_tur,kaynak_id)
            VALUES(@d,@t,@v,@a,@kt,@ki)";
        cmd.Parameters.AddWithValue("@d", Date(date));
        cmd.Parameters.AddWithValue("@t", incoming ? "GIRIS" : "CIKIS");
        cmd.Parameters.AddWithValue("@v", kurus);
        cmd.Parameters.AddWithValue("@a", explanation.Trim());
        // `CARI` with the movement id ties the cash row to its customer movement, which is what
        // the duplicate check in `LinkExistingCashMovement` looks for; manual rows store NULL.
        cmd.Parameters.AddWithValue("@kt", linkCustomer ? "CARI" : "MANUEL");
        cmd.Parameters.AddWithValue("@ki", movementId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
        t.Commit();
    }

    /// <summary>
    /// Creates the cash row for an existing customer movement, copying its date, direction and
    /// amount.
    /// </summary>
    internal static void LinkExistingCashMovement(long movementId, long customerId)
    {
        // Called before any database access.
        AuthService.RequireAdmin();
        using var c = Db.Open();
        using var t = c.BeginTransaction();
        using var existing = c.CreateCommand();
        existing.Transaction = t;
        // Matching on both id and customer rejects a movement id that belongs to another customer.
        existing.CommandText = @"SELECT tarih,tur,tutar_kurus,aciklama FROM hareketler
            WHERE id=@id AND cari_id=@c";
        existing.Parameters.AddWithValue("@id", movementId);
        existing.Parameters.AddWithValue("@c", customerId);
        string date, type, explanation;
        long amount;
        // The reader is closed at the end of this block, before the other commands run on the same
        // connection.
        using (var reader = existing.ExecuteReader())
        {
            if (!reader.Read()) throw new InvalidOperationException("Seçilen cari hareketi bulunamadı.");
            date = reader.GetString(0); type = reader.GetString(1); amount = reader.GetInt64(2); explanation = reader.GetString(3);
        }
        if ((type != "TAHSILAT" && type != "ODEME") || amount <= 0) throw new InvalidOperationException("Yalnızca geçerli tahsilat ve ödeme kayıtları bağlanabilir.");
        // Runs inside the same transaction, so the check and the insert below are committed
        // together.
        using (var duplicate = c.CreateCommand())
        {
            duplicate.Transaction = t;
            duplicate.CommandText = "SELECT COUNT(*) FROM kasa_hareketleri WHERE kaynak_tur='CARI' AND kaynak_id=@id";
            duplicate.Parameters.AddWithValue("@id", movementId);
            if (Convert.ToInt64(duplicate.ExecuteScalar() ?? 0L) != 0)
                throw new InvalidOperationException("Cari hareketi zaten kasaya bağlı. İkinci kayıt oluşturulmadı.");
        }
        using var cmd = c.CreateCommand();
        cmd.Transaction = t;
        cmd.CommandText = @"INSERT INTO kasa_hareketleri
            (tarih,tur,tutar_kurus,aciklama,kaynak_tur,kaynak_id)
            VALUES(@d,@t,@v,@a,'CARI',@id)";
        cmd.Parameters.AddWithValue("@d", date);
        cmd.Parameters.AddWithValue("@t", type == "TAHSILAT" ? "GIRIS" : "CIKIS");
        cmd.Parameters.AddWithValue("@v", amount);
        // A blank description is replaced by a fixed text chosen by direction.
        cmd.Parameters.AddWithValue("@a", string.IsNullOrWhiteSpace(explanation)
            ? (type == "TAHSILAT" ? "Cari nakit tahsilatı (geçmiş kayıt)" : "Cariye nakit ödeme (geçmiş kayıt)") : explanation);
        cmd.Parameters.AddWithValue("@id", movementId);
        cmd.ExecuteNonQuery();
        t.Commit();
    }
    /// <summary>
    /// Hands off entirely to `CommercialLedger.ReverseCash`.
    /// </summary>
    internal static void DeleteCash(int id, string reason) => CommercialLedger.ReverseCash(id, reason);
    /// <summary>
    /// Per-period accumulator for `Periods`; every field starts at 0 until a query row assigns or
    /// subtracts it.
    /// </summary>
    sealed class Bucket { public long Count, Cash, Card, Credit, CashIn, CashOut, Vat, VatUnknown; }
}
