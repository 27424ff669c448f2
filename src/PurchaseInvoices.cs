/*
 * Records supplier purchase invoices and their full refunds in SQLite, keeping the supplier's
 * account, the cash box and product stock in step with them. EnsureSchema must run before the
 * other calls, because it creates the tables, indexes and triggers they rely on. Save and
 * RefundFull check permissions and input, then write their rows in one transaction: account
 * movements, optional cash movements, the header, and per-line stock changes and line rows. Line
 * amounts come from CalculateLine, while RefundFull reuses the stored header and lines read
 * through GetHeader and GetLines. TypeOf and SetType read and write whether an account is a
 * customer, a supplier or both.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace RALRANOR.Veresiye;

internal static class PurchaseInvoices
{
    /// <summary>
    /// Creates the schema on every call; each statement is IF NOT EXISTS, so later runs change
    /// nothing. The backup step runs on its own connection, which is disposed before the creation
    /// script starts.
    /// </summary>
    internal static void EnsureSchema()
    {
        // Yalnız yeni bir özellik kurulumundan önceki tek geri-alma noktası alınır.
        using (var c = Db.Open())
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='ralranor_alis_faturalari'";
            if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                Db.Backup(Path.Combine(DataLocations.BackupDir, $"AlisFaturasi-Oncesi-{DateTime.Now:yyyyMMdd-HHmmssfff}.db"));
        }
        // A second connection runs the whole multi-statement script in one ExecuteNonQuery call.
        using var conn = Db.Open();
        using var cmd2 = conn.CreateCommand();
        // Triggers below abort every UPDATE and DELETE on the invoice, invoice line, refund and
        // refund line tables, so those rows are append-only and a refund is a new row rather than
        // an edit. The type table has no such trigger, so SetType can overwrite it.
        // UNIQUE(fatura_id) on the refund table allows at most one refund per invoice. The
        // kdv_oran CHECK lists the same four rates that CalculateLine accepts.
        cmd2.CommandText = @"CREATE TABLE IF NOT EXISTS ralranor_cari_turleri (
  cari_id INTEGER PRIMARY KEY REFERENCES cariler(id) ON DELETE CASCADE,
  tur TEXT NOT NULL CHECK(tur IN ('MUSTERI','TEDARIKCI','HER_IKISI')) DEFAULT 'MUSTERI'
);
CREATE TABLE IF NOT EXISTS ralranor_alis_faturalari (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  tedarikci_id INTEGER NOT NULL REFERENCES cariler(id) ON DELETE RESTRICT,
  fatura_no TEXT NOT NULL COLLATE NOCASE,
  tarih TEXT NOT NULL,
  odeme TEXT NOT NULL CHECK(odeme IN ('VADELI','PESIN')),
  net_kurus INTEGER NOT NULL CHECK(net_kurus>=0),
  kdv_kurus INTEGER NOT NULL CHECK(kdv_kurus>=0),
  toplam_kurus INTEGER NOT NULL CHECK(toplam_kurus>0),
  cari_hareket_id INTEGER NOT NULL UNIQUE REFERENCES hareketler(id) ON DELETE RESTRICT,
  odeme_hareket_id INTEGER UNIQUE REFERENCES hareketler(id) ON DELETE RESTRICT,
  kasa_hareket_id INTEGER UNIQUE REFERENCES kasa_hareketleri(id) ON DELETE RESTRICT,
  created_at TEXT NOT NULL DEFAULT (datetime('now')),
  UNIQUE(tedarikci_id, fatura_no)
);
CREATE TABLE IF NOT EXISTS ralranor_alis_fatura_kalemleri (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  fatura_id INTEGER NOT NULL REFERENCES ralranor_alis_faturalari(id) ON DELETE RESTRICT,
  urun_id INTEGER NOT NULL REFERENCES urunler(id) ON DELETE RESTRICT,
  miktar_milli INTEGER NOT NULL CHECK(miktar_milli>0),
  birim_net_kurus INTEGER NOT NULL CHECK(birim_net_kurus>=0),
  kdv_oran INTEGER NOT NULL CHECK(kdv_oran IN (0,1,10,20)),
  net_kurus INTEGER NOT NULL CHECK(net_kurus>=0),
  kdv_kurus INTEGER NOT NULL CHECK(kdv_kurus>=0),
  toplam_kurus INTEGER NOT NULL CHECK(toplam_kurus>=0)
);
CREATE TABLE IF NOT EXISTS ralranor_alis_iadeleri (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  fatura_id INTEGER NOT NULL UNIQUE REFERENCES ralranor_alis_faturalari(id) ON DELETE RESTRICT,
  tedarikci_id INTEGER NOT NULL REFERENCES cariler(id) ON DELETE RESTRICT,
  tarih TEXT NOT NULL,
  net_kurus INTEGER NOT NULL CHECK(net_kurus>=0),
  kdv_kurus INTEGER NOT NULL CHECK(kdv_kurus>=0),
  toplam_kurus INTEGER NOT NULL CHECK(toplam_kurus>0),
  cari_hareket_id INTEGER NOT NULL UNIQUE REFERENCES hareketler(id) ON DELETE RESTRICT,
  tahsilat_hareket_id INTEGER UNIQUE REFERENCES hareketler(id) ON DELETE RESTRICT,
  kasa_hareket_id INTEGER UNIQUE REFERENCES kasa_hareketleri(id) ON DELETE RESTRICT,
  created_at TEXT NOT NULL DEFAULT(datetime('now'))
);
CREATE TABLE IF NOT EXISTS ralranor_alis_iade_kalemleri (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  iade_id INTEGER NOT NULL REFERENCES ralranor_alis_iadeleri(id) ON DELETE RESTRICT,
  urun_id INTEGER NOT NULL REFERENCES urunler(id) ON DELETE RESTRICT,
  miktar_milli INTEGER NOT NULL CHECK(miktar_milli>0),
  birim_net_kurus INTEGER NOT NULL CHECK(birim_net_kurus>=0),
  kdv_oran INTEGER NOT NULL CHECK(kdv_oran IN (0,1,10,20)),
  net_kurus INTEGER NOT NULL CHECK(net_kurus>=0),
  kdv_kurus INTEGER NOT NULL CHECK(kdv_kurus>=0),
  toplam_kurus INTEGER NOT NULL CHECK(toplam_kurus>=0)
);
CREATE INDEX IF NOT EXISTS idx_alis_fatura_tarih ON ralranor_alis_faturalari(tarih,id);
CREATE INDEX IF NOT EXISTS idx_alis_fatura_kalem ON ralranor_alis_fatura_kalemleri(fatura_id);
CREATE INDEX IF NOT EXISTS idx_alis_iade_fatura ON ralranor_alis_iadeleri(fatura_id, id);
CREATE INDEX IF NOT EXISTS idx_alis_iade_kalem ON ralranor_alis_iade_kalemleri(iade_id);
CREATE TRIGGER IF NOT EXISTS ralranor_alis_fatura_koruma_update
  BEFORE UPDATE ON ralranor_alis_faturalari BEGIN SELECT RAISE(ABORT,'Alış faturası doğrudan değiştirilemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_alis_fatura_koruma_delete
  BEFORE DELETE ON ralranor_alis_faturalari BEGIN SELECT RAISE(ABORT,'Alış faturası doğrudan silinemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_alis_kalem_koruma_update
  BEFORE UPDATE ON ralranor_alis_fatura_kalemleri BEGIN SELECT RAISE(ABORT,'Alış faturası kalemi değiştirilemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_alis_kalem_koruma_delete
  BEFORE DELETE ON ralranor_alis_fatura_kalemleri BEGIN SELECT RAISE(ABORT,'Alış faturası kalemi silinemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_alis_iade_koruma_update
  BEFORE UPDATE ON ralranor_alis_iadeleri BEGIN SELECT RAISE(ABORT,'Alış iadesi geçmişi doğrudan değiştirilemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_alis_iade_koruma_delete
  BEFORE DELETE ON ralranor_alis_iadeleri BEGIN SELECT RAISE(ABORT,'Alış iadesi geçmişi doğrudan silinemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_alis_iade_kalem_koruma_update
  BEFORE UPDATE ON ralranor_alis_iade_kalemleri BEGIN SELECT RAISE(ABORT,'Alış iade kalemi doğrudan değiştirilemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_alis_iade_kalem_koruma_delete
  BEFORE DELETE ON ralranor_alis_iade_kalemleri BEGIN SELECT RAISE(ABORT,'Alış iade kalemi doğrudan silinemez.'); END;";
        cmd2.ExecuteNonQuery();
    }

    /// <summary>
    /// An account with no row in the type table counts as MUSTERI; the COALESCE does this, and the
    /// C# fallback covers a null scalar.
    /// </summary>
    internal static string TypeOf(long cariId)
    {
        using var conn = Db.Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE((SELECT tur FROM ralranor_cari_turleri WHERE cari_id=@id),'MUSTERI')";
        cmd.Parameters.AddWithValue("@id", cariId); return (string?)cmd.ExecuteScalar() ?? "MUSTERI";
    }

    /// <summary>
    /// Rejects any value outside the three names in the table's CHECK before touching the database.
    /// Then it upserts, so repeated calls for one account keep a single row holding the last type.
    /// </summary>
    internal static void SetType(long cariId, string type)
    {
        if (type is not ("MUSTERI" or "TEDARIKCI" or "HER_IKISI")) throw new ArgumentException("Geçersiz cari türü.");
        using var conn = Db.Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO ralranor_cari_turleri(cari_id,tur) VALUES(@id,@tur) ON CONFLICT(cari_id) DO UPDATE SET tur=excluded.tur";
        cmd.Parameters.AddWithValue("@id", cariId); cmd.Parameters.AddWithValue("@tur", type); cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Turns a quantity in thousandths into kurus by multiplying by the unit price, dividing by
    /// 1000 and rounding halves away from zero. The multiplication is done in decimal.
    /// </summary>
    private static long CheckedMoney(long milli, long priceKurus) => (long)decimal.Round((decimal)milli * priceKurus / 1000m, 0, MidpointRounding.AwayFromZero);

    internal sealed record Line(long ProductId, long QuantityMilli, long UnitNetKurus, int VatPercent);
    internal sealed record Totals(long Net, long Vat, long Gross);
    internal sealed record InvoiceHeader(long Id, long SupplierId, string SupplierName, string Number, DateTime Date, bool PaidCash, long Net, long Vat, long Gross, bool Refunded);
    internal sealed record InvoiceLineView(long ProductId, string ProductName, string Barcode, long QuantityMilli, long UnitNetKurus, int VatPercent, long Net, long Vat, long Gross);

    /// <summary>
    /// Validates one line and prices it. Example: 2500 milli at 1999 kurus gives net 2500*1999/1000
    /// = 4997.5, rounded to 4998. VAT at 20% is 4998*20/100 = 999.6, rounded to 1000. Gross is
    /// 5998.
    /// </summary>
    internal static Totals CalculateLine(Line line)
    {
        if (line.ProductId <= 0 || line.QuantityMilli <= 0 || line.UnitNetKurus < 0 || line.VatPercent is not (0 or 1 or 10 or 20))
            throw new InvalidOperationException("Geçersiz ürün, miktar, fiyat veya KDV oranı.");
        long net = CheckedMoney(line.QuantityMilli, line.UnitNetKurus);
        long vat = (long)decimal.Round((decimal)net * line.VatPercent / 100m, 0, MidpointRounding.AwayFromZero);
        return new(net, vat, checked(net + vat));
    }

    /// <summary>
    /// Totals are sums of the already-rounded line values, so the invoice VAT always equals the sum
    /// of line VATs, not the VAT of the summed net. An empty list yields all zeros. An invalid line
    /// throws before anything is summed.
    /// </summary>
    internal static Totals Calculate(IReadOnlyList<Line> lines)
    {
        long net = 0, vat = 0, gross = 0;
        foreach (var line in lines) { var t = CalculateLine(line); net = checked(net + t.Net); vat = checked(vat + t.Vat); gross = checked(gross + t.Gross); }
        return new(net, vat, gross);
    }

    /// <summary>
    /// Throws when no invoice matches, including when its supplier row is missing, because the
    /// query uses an inner JOIN on cariler. The EXISTS column becomes Refunded. The date text is
    /// parsed with the invariant culture, matching the yyyy-MM-dd format Save writes.
    /// </summary>
    internal static InvoiceHeader GetHeader(long invoiceId)
    {
        using var conn = Db.Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT f.id, f.tedarikci_id, c.ad, f.fatura_no, f.tarih, f.odeme,
       f.net_kurus, f.kdv_kurus, f.toplam_kurus,
       EXISTS(SELECT 1 FROM ralranor_alis_iadeleri i WHERE i.fatura_id=f.id)
FROM ralranor_alis_faturalari f
JOIN cariler c ON c.id=f.tedarikci_id
WHERE f.id=@id";
        cmd.Parameters.AddWithValue("@id", invoiceId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("Alış faturası bulunamadı.");
        return new InvoiceHeader(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3),
            DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture), string.Equals(r.GetString(5), "PESIN", StringComparison.OrdinalIgnoreCase),
            r.GetInt64(6), r.GetInt64(7), r.GetInt64(8), r.GetInt64(9) != 0);
    }

    /// <summary>
    /// The LEFT JOIN keeps lines whose product row is gone, naming them with a fixed placeholder
    /// and an empty barcode. Lines come back in insertion order. An unknown invoice id gives an
    /// empty list.
    /// </summary>
    internal static List<InvoiceLineView> GetLines(long invoiceId)
    {
        using var conn = Db.Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT k.urun_id, COALESCE(u.ad,'Silinmiş Ürün') AS ad, COALESCE(u.barkod,'') AS barkod,
       k.miktar_milli, k.birim_net_kurus, k.kdv_oran, k.net_kurus, k.kdv_kurus, k.toplam_kurus
FROM ralranor_alis_fatura_kalemleri k
LEFT JOIN urunler u ON u.id=k.urun_id
WHERE k.fatura_id=@id ORDER BY k.id";
        cmd.Parameters.AddWithValue("@id", invoiceId);
        var result = new List<InvoiceLineView>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) result.Add(new InvoiceLineView(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetInt64(4), r.GetInt32(5), r.GetInt64(6), r.GetInt64(7), r.GetInt64(8)));
        return result;
    }

    /// <summary>
    /// Reverses a whole invoice: it debits the supplier for the stored gross, undoes any cash
    /// payment, and takes every line's quantity back out of stock. It returns the new refund id.
    /// </summary>
    internal static long RefundFull(long invoiceId, DateTime date)
    {
        if (!AuthService.Can("PURCHASE_RETURN") || !AuthService.Can("CARİ")
            || !AuthService.Can("STOCK") || !AuthService.Can("COLLECTION"))
            throw new UnauthorizedAccessException("Alış iadesi için gerekli yetkiler yok.");
        // The date must fall between ten years ago and tomorrow; only the date part is compared.
        if (date.Date > DateTime.Today.AddDays(1) || date.Date < DateTime.Today.AddYears(-10)) throw new InvalidOperationException("İade tarihini kontrol edin.");
        // The header and lines are read on separate connections before the transaction starts. The
        // refund therefore uses the amounts stored at save time, not a recalculation.
        var h = GetHeader(invoiceId);
        if (h.Refunded) throw new InvalidOperationException("Bu alış faturası daha önce tam iade edilmiş.");
        var lines = GetLines(invoiceId);
        if (lines.Count == 0) throw new InvalidOperationException("İade edilecek ürün satırı bulunamadı.");
        using var conn = Db.Open(); using var tx = conn.BeginTransaction(); using var cmd = conn.CreateCommand(); cmd.Transaction = tx;
        // Both local helpers reuse the single command bound to tx, clearing parameters on each
        // call and sending null as DBNull. That keeps every statement in the one transaction. If
        // anything throws before Commit, disposing the uncommitted transaction rolls all of it
        // back.
        object? Scalar(string sql, params (string n, object? v)[] args) { cmd.Parameters.Clear(); cmd.CommandText = sql; foreach (var a in args) cmd.Parameters.AddWithValue(a.n, a.v ?? DBNull.Value); return cmd.ExecuteScalar(); }
        int Non(string sql, params (string n, object? v)[] args) { cmd.Parameters.Clear(); cmd.CommandText = sql; foreach (var a in args) cmd.Parameters.AddWithValue(a.n, a.v ?? DBNull.Value); return cmd.ExecuteNonQuery(); }
        // Repeats the refunded check on the transaction's own connection before any row is
        // written.
        if (Scalar("SELECT 1 FROM ralranor_alis_iadeleri WHERE fatura_id=@f", ("@f", invoiceId)) != null) throw new InvalidOperationException("Bu alış faturası iade edilmiş.");
        string day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A BORC movement of the gross offsets the ALACAK that Save recorded. The trailing SELECT
        // makes the batch return the new row id.
        long cariHareket = Convert.ToInt64(Scalar("INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama) VALUES(@c,@d,'BORC',@t,@a); SELECT last_insert_rowid();", ("@c", h.SupplierId), ("@d", day), ("@t", h.Gross), ("@a", $"Alış faturası #{h.Id} tam iade / {h.Number}")));
        long? odeme = null, kasa = null;
        // Only cash-paid invoices have a payment to undo. A TAHSILAT movement and a GIRIS cash
        // entry mirror the ODEME and CIKIS that Save wrote. The cash entry points at the TAHSILAT
        // row through kaynak_id.
        if (h.PaidCash)
        {
            odeme = Convert.ToInt64(Scalar("INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama) VALUES(@c,@d,'TAHSILAT',@t,@a); SELECT last_insert_rowid();", ("@c", h.SupplierId), ("@d", day), ("@t", h.Gross), ("@a", $"Alış faturası #{h.Id} iade nakit dönüş")));
            kasa = Convert.ToInt64(Scalar("INSERT INTO kasa_hareketleri(tarih,tur,tutar_kurus,aciklama,kaynak_tur,kaynak_id) VALUES(@d,'GIRIS',@t,@a,'CARI',@h); SELECT last_insert_rowid();", ("@d", day), ("@t", h.Gross), ("@a", $"Tedarikçi alış faturası iadesi #{h.Id}"), ("@h", odeme.Value)));
        }
        // The refund header must follow the movements, since it stores their ids. Null payment and
        // cash ids are stored as NULL for credit invoices.
        long iadeId = Convert.ToInt64(Scalar("INSERT INTO ralranor_alis_iadeleri(fatura_id,tedarikci_id,tarih,net_kurus,kdv_kurus,toplam_kurus,cari_hareket_id,tahsilat_hareket_id,kasa_hareket_id) VALUES(@f,@c,@d,@n,@v,@g,@h,@t,@k); SELECT last_insert_rowid();", ("@f", invoiceId), ("@c", h.SupplierId), ("@d", day), ("@n", h.Net), ("@v", h.Vat), ("@g", h.Gross), ("@h", cariHareket), ("@t", (object?)odeme ?? DBNull.Value), ("@k", (object?)kasa ?? DBNull.Value)));
        foreach (var line in lines)
        {
            // Fails for a product that is missing or inactive, including lines shown with the
            // deleted-product placeholder. The whole refund then rolls back.
            var stockObj = Scalar("SELECT stok_milli FROM urunler WHERE id=@id AND aktif=1", ("@id", line.ProductId));
            if (stockObj == null || stockObj is DBNull) throw new InvalidOperationException($"İade ürün stok kartı bulunamadı: {line.ProductName}");
            // Stock may not go below zero. Example: stock 1500 milli minus a returned 2000 milli
            // gives -500, so the refund stops.
            long yeniStok = checked(Convert.ToInt64(stockObj) - line.QuantityMilli); if (yeniStok < 0) throw new InvalidOperationException($"{line.ProductName} için yeterli stok yok. Önce stok durumunu kontrol edin.");
            // Requiring exactly one affected row guards against the product being deactivated
            // between the read and the update.
            if (Non("UPDATE urunler SET stok_milli=@q WHERE id=@id AND aktif=1", ("@q", yeniStok), ("@id", line.ProductId)) != 1) throw new InvalidOperationException($"Stok iadesi işlenemedi: {line.ProductName}");
            // The stock movement is written with a negative quantity, so summing movements still
            // matches stok_milli.
            Non("INSERT INTO stok_hareketleri(urun_id,miktar_milli,tur,aciklama) VALUES(@id,@q,'ALIS_IADE',@a)", ("@id", line.ProductId), ("@q", -line.QuantityMilli), ("@a", $"Alış faturası iadesi #{iadeId} / kaynak fatura #{h.Id}"));
            // Refund lines copy the stored invoice line values unchanged.
            Non("INSERT INTO ralranor_alis_iade_kalemleri(iade_id,urun_id,miktar_milli,birim_net_kurus,kdv_oran,net_kurus,kdv_kurus,toplam_kurus) VALUES(@i,@p,@m,@u,@r,@n,@v,@g)", ("@i", iadeId), ("@p", line.ProductId), ("@m", line.QuantityMilli), ("@u", line.UnitNetKurus), ("@r", line.VatPercent), ("@n", line.Net), ("@v", line.Vat), ("@g", line.Gross));
        }
        tx.Commit(); return iadeId;
    }

    /// <summary>
    /// Records a purchase from a supplier and returns the new invoice id. It credits the supplier
    /// with the gross, optionally pays it from cash at once, and adds each line's quantity to
    /// stock.
    /// </summary>
    internal static long Save(long supplier, string number, DateTime date, bool paidCash, IReadOnlyList<Line> lines)
    {
        if (!AuthService.Can("PURCHASE_INVOICE") || !AuthService.Can("CARİ")
            || !AuthService.Can("STOCK") || !AuthService.Can("COLLECTION"))
            throw new UnauthorizedAccessException("Alış faturası için Cari, Stok ve Tahsilat/Borç yetkileri gerekir.");
        number = number.Trim();
        // After trimming, the number must be 1 to 80 characters with no control characters.
        if (supplier <= 0 || number is not { Length: 1 or >= 1 and <= 80 } || number.Any(char.IsControl)) throw new InvalidOperationException("Geçerli bir tedarikçi ve fatura numarası girin.");
        if (lines.Count == 0 || lines.Count > 500) throw new InvalidOperationException("Faturada 1 ile 500 arasında ürün satırı olmalıdır.");
        if (date.Date > DateTime.Today.AddDays(1) || date.Date < DateTime.Today.AddYears(-10)) throw new InvalidOperationException("Fatura tarihini kontrol edin.");
        // An invoice whose lines all have zero price fails here. The header table requires
        // toplam_kurus > 0, and this check stops it before any write.
        var calculated = Calculate(lines); if (calculated.Gross <= 0) throw new InvalidOperationException("Fatura toplamı sıfır olamaz.");
        using var conn = Db.Open(); using var tx = conn.BeginTransaction(); using var cmd = conn.CreateCommand(); cmd.Transaction = tx;
        object? Scalar(string sql, params (string n, object? v)[] args) { cmd.Parameters.Clear(); cmd.CommandText = sql; foreach (var a in args) cmd.Parameters.AddWithValue(a.n, a.v ?? DBNull.Value); return cmd.ExecuteScalar(); }
        int Non(string sql, params (string n, object? v)[] args) { cmd.Parameters.Clear(); cmd.CommandText = sql; foreach (var a in args) cmd.Parameters.AddWithValue(a.n, a.v ?? DBNull.Value); return cmd.ExecuteNonQuery(); }
        // The outer SELECT on cariler returns no row, so null, for an unknown account. A known
        // account with no type row yields MUSTERI. Both cases are rejected.
        object? typeObj = Scalar("SELECT COALESCE((SELECT tur FROM ralranor_cari_turleri WHERE cari_id=@id),'MUSTERI') FROM cariler WHERE id=@id", ("@id", supplier));
        if (typeObj == null || typeObj is DBNull || (string)typeObj == "MUSTERI") throw new InvalidOperationException("Seçili cari tedarikçi olarak tanımlanmamış.");
        // Duplicate numbers are matched without regard to case, as the column collation and
        // UNIQUE(tedarikci_id, fatura_no) also do. This check gives a readable message before the
        // insert would fail.
        if (Scalar("SELECT 1 FROM ralranor_alis_faturalari WHERE tedarikci_id=@s AND fatura_no=@n COLLATE NOCASE", ("@s", supplier), ("@n", number)) != null) throw new InvalidOperationException("Bu tedarikçinin aynı numaralı alış faturası zaten var.");
        string day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Movements are inserted before the invoice because the header's cari_hareket_id is NOT
        // NULL and must point at an existing movement.
        long cariHareket = Convert.ToInt64(Scalar("INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama) VALUES(@s,@d,'ALACAK',@v,@a); SELECT last_insert_rowid();", ("@s", supplier), ("@d", day), ("@v", calculated.Gross), ("@a", "Alış faturası " + number)));
        long? odemeHareket = null, kasaHareket = null;
        if (paidCash)
        {
            // A cash purchase adds an ODEME movement that settles the ALACAK just written. It also
            // adds a CIKIS cash entry whose kaynak_id is that ODEME row.
            odemeHareket = Convert.ToInt64(Scalar("INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama) VALUES(@s,@d,'ODEME',@v,@a); SELECT last_insert_rowid();", ("@s", supplier), ("@d", day), ("@v", calculated.Gross), ("@a", $"Alış faturası #{number} peşin ödeme")));
            kasaHareket = Convert.ToInt64(Scalar("INSERT INTO kasa_hareketleri(tarih,tur,tutar_kurus,aciklama,kaynak_tur,kaynak_id) VALUES(@d,'CIKIS',@v,@a,'CARI',@h); SELECT last_insert_rowid();", ("@d", day), ("@v", calculated.Gross), ("@a", "Tedarikçi alış faturası " + number), ("@h", odemeHareket.Value)));
        }
        // Stores PESIN or VADELI, which GetHeader maps back to PaidCash. Totals come from
        // Calculate, not from caller-supplied amounts.
        long invoiceId = Convert.ToInt64(Scalar("INSERT INTO ralranor_alis_faturalari(tedarikci_id,fatura_no,tarih,odeme,net_kurus,kdv_kurus,toplam_kurus,cari_hareket_id,odeme_hareket_id,kasa_hareket_id) VALUES(@s,@n,@d,@o,@net,@kdv,@gross,@h,@p,@k); SELECT last_insert_rowid();", ("@s", supplier), ("@n", number), ("@d", day), ("@o", paidCash ? "PESIN" : "VADELI"), ("@net", calculated.Net), ("@kdv", calculated.Vat), ("@gross", calculated.Gross), ("@h", cariHareket), ("@p", (object?)odemeHareket ?? DBNull.Value), ("@k", (object?)kasaHareket ?? DBNull.Value)));
        foreach (var line in lines)
        {
            // Recomputing the line gives the same values Calculate summed, so the header and its
            // lines agree.
            var t = CalculateLine(line);
            var stockObj = Scalar("SELECT stok_milli FROM urunler WHERE id=@id AND aktif=1", ("@id", line.ProductId));
            if (stockObj == null || stockObj is DBNull) throw new InvalidOperationException("Ürün bulunamadı veya pasif: " + line.ProductId);
            // The stock increase uses checked addition, so an overflowing stock throws and the
            // transaction is discarded.
            long yeniStok = checked(Convert.ToInt64(stockObj) + line.QuantityMilli);
            // Also sets the product's alis_kurus to this line's unit net price. When one product
            // appears on several lines, the last line's price remains.
            if (Non("UPDATE urunler SET stok_milli=@q,alis_kurus=@cost WHERE id=@id AND aktif=1", ("@q", yeniStok), ("@cost", line.UnitNetKurus), ("@id", line.ProductId)) != 1) throw new InvalidOperationException("Stok güncellenemedi: " + line.ProductId);
            Non("INSERT INTO stok_hareketleri(urun_id,miktar_milli,tur,aciklama) VALUES(@id,@q,'ALIS_FATURASI',@a)", ("@id", line.ProductId), ("@q", line.QuantityMilli), ("@a", "Alış faturası #" + invoiceId + " / " + number));
            Non("INSERT INTO ralranor_alis_fatura_kalemleri(fatura_id,urun_id,miktar_milli,birim_net_kurus,kdv_oran,net_kurus,kdv_kurus,toplam_kurus) VALUES(@f,@p,@m,@u,@r,@net,@v,@t)", ("@f", invoiceId), ("@p", line.ProductId), ("@m", line.QuantityMilli), ("@u", line.UnitNetKurus), ("@r", line.VatPercent), ("@net", t.Net), ("@v", t.Vat), ("@t", t.Gross));
        }
        // Nothing is visible to other connections until this commit. An earlier exception leaves
        // no invoice, movement or stock change.
        tx.Commit();
        return invoiceId;
    }
}
