/*
 * Validates a sale and writes it in one SQLite transaction: the sale header, an optional
 * split-payment row, and then for each line a stock decrement, an item row and a stock-movement
 * row. For VERESIYE sales it also writes a customer debt row linked to the sale. All argument
 * checks run before the connection opens. Any later throw happens before Commit, so disposing the
 * uncommitted transaction leaves none of the rows behind.
 */
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

internal static class SaleWriter
{
    /// <summary>
    /// Gross must equal Net plus Vat, where Vat is the VAT share already contained in Gross; Save
    /// enforces this, the record does not.
    /// </summary>
    internal sealed record Line(int ProductId, string Name, long QuantityMilli, long UnitCents, long Gross,
        int VatRate, long Net, long Vat);

    /// <summary>
    /// Returns the new row id of the sale header; throws InvalidOperationException on a permission,
    /// validation or stock failure.
    /// </summary>
    internal static long Save(string mode, int? customer, long total, long? tendered, long? splitCash,
        IReadOnlyList<Line> lines)
    {
        if (AuthService.Can("SALES") is false && AuthService.Can("BHS") is false)
            throw new InvalidOperationException("Satış yetkiniz yok.");
        bool validMode = mode is "NAKIT" or "KART" or "VERESIYE" or "PARCALI";
        // Each line's Vat is recomputed from Gross, rounding halves away from zero. Example: Gross
        // 1200 at rate 20 gives 1200*20/120 = 200, so Net must be 1000. Gross 105 at rate 10 gives
        // 9.545, so Vat must be 10. An overflow in Net+Vat throws OverflowException instead of the
        // message below.
        if (!validMode || lines.Count == 0 || total <= 0
            || lines.Sum(l => l.Gross) != total
            || lines.Any(l => l.QuantityMilli <= 0 || l.UnitCents < 0 || l.Gross < 0 || l.Net < 0 || l.Vat < 0
                || checked(l.Net + l.Vat) != l.Gross || l.VatRate is not (0 or 1 or 10 or 20)
                || l.Vat != decimal.Round((decimal)l.Gross * l.VatRate / (100m + l.VatRate), 0, MidpointRounding.AwayFromZero)))
            throw new InvalidOperationException("Satış kalemleri veya toplamları geçersiz.");
        // A VERESIYE sale needs a customer id and both permissions; every other mode must not
        // carry a customer.
        if (mode == "VERESIYE" && (customer is null || !AuthService.Can("CARİ") || !AuthService.Can("COLLECTION")))
            throw new InvalidOperationException("Veresiye satış için cari ve tahsilat yetkisi gerekir.");
        if (mode != "VERESIYE" && customer is not null)
            throw new InvalidOperationException("Bu ödeme türünde cari borcu oluşturulamaz.");
        // NAKIT needs tendered of at least total, and other modes must pass no tendered. PARCALI
        // needs splitCash strictly between 0 and total, for example total 500 and splitCash 200,
        // leaving 300. Other modes must pass no splitCash.
        if (mode == "NAKIT" && (tendered is null || tendered < total)
            || mode != "NAKIT" && tendered is not null
            || mode == "PARCALI" && (splitCash is null || splitCash <= 0 || splitCash >= total)
            || mode != "PARCALI" && splitCash is not null)
            throw new InvalidOperationException("Ödeme dağılımı veya alınan nakit geçersiz.");
        // Declared with using so the audit scope stays open until the method returns, after
        // Commit.
        using var audit = CommercialAudit.Because($"Satış tamamlandı: {mode}");

        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO satislar(cari_id,odeme,toplam_kurus,alinan_kurus,para_ustu_kurus) VALUES(@c,@m,@t,@a,@p); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@c", (object?)customer ?? DBNull.Value);
        // PARCALI is stored as KART in the header; the split is visible only through the
        // satis_odeme_parcalari row written below.
        cmd.Parameters.AddWithValue("@m", mode == "PARCALI" ? "KART" : mode);
        cmd.Parameters.AddWithValue("@t", total);
        cmd.Parameters.AddWithValue("@a", (object?)tendered ?? DBNull.Value);
        // Change is tendered minus total, for example 2000 - 1750 = 250. It is null when nothing
        // was tendered.
        cmd.Parameters.AddWithValue("@p", tendered.HasValue ? tendered.Value - total : DBNull.Value);
        // The second statement returns last_insert_rowid, the id of the header row just inserted
        // on this connection.
        long saleId = Convert.ToInt64(cmd.ExecuteScalar());
        // Values are positional: the sale id, the splitCash part, and the rest of the total.
        if (splitCash is not null)
            CommercialAudit.Execute(db, tx, "INSERT INTO satis_odeme_parcalari VALUES(@s,@n,@k)",
                ("@s", saleId), ("@n", splitCash.Value), ("@k", total - splitCash.Value));

        foreach (var line in lines)
        {
            using var stock = db.CreateCommand();
            stock.Transaction = tx;
            // The conditional update affects exactly one row only when the product exists, is
            // active and has at least the requested stock. Otherwise the throw abandons the
            // transaction, including lines already processed.
            stock.CommandText = "UPDATE urunler SET stok_milli=stok_milli-@q WHERE id=@u AND aktif=1 AND stok_milli>=@q";
            stock.Parameters.AddWithValue("@q", line.QuantityMilli);
            stock.Parameters.AddWithValue("@u", line.ProductId);
            if (stock.ExecuteNonQuery() != 1)
                throw new InvalidOperationException($"Stok yetersiz: {line.Name}. Satış kaydedilmedi.");

            // The item row copies the product's current alis_kurus through a subquery, and the
            // stock movement records the quantity as negative.
            CommercialAudit.Execute(db, tx,
                @"INSERT INTO satis_kalemleri(satis_id,urun_id,miktar_milli,fiyat_kurus,toplam_kurus,kdv_yuzde,matrah_kurus,kdv_kurus,alis_kurus_satis_aninda)
VALUES(@s,@u,@q,@p,@t,@v,@n,@tax,(SELECT alis_kurus FROM urunler WHERE id=@u));
INSERT INTO stok_hareketleri(urun_id,miktar_milli,tur,aciklama,satis_id)
VALUES(@u,-@q,'SATIS','Hızlı satış',@s);",
                ("@s", saleId), ("@u", line.ProductId), ("@q", line.QuantityMilli), ("@p", line.UnitCents),
                ("@t", line.Gross), ("@v", line.VatRate), ("@n", line.Net), ("@tax", line.Vat));
        }

        if (customer is not null)
        {
            // The risk check runs inside the same transaction after stock has been reduced; if it
            // throws, all rows written so far are discarded.
            MainForm.VerifyCariRiskInsideSale(db, tx, customer.Value, total);
            using var debt = db.CreateCommand();
            debt.Transaction = tx;
            debt.CommandText = @"INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama)
VALUES(@c,@d,'BORC',@t,@a); SELECT last_insert_rowid();";
            debt.Parameters.AddWithValue("@c", customer.Value);
            // Stores the local calendar date as yyyy-MM-dd text.
            debt.Parameters.AddWithValue("@d", DateTime.Today.ToString("yyyy-MM-dd"));
            debt.Parameters.AddWithValue("@t", total);
            debt.Parameters.AddWithValue("@a", $"Stok satışı #{saleId}");
            long debtId = Convert.ToInt64(debt.ExecuteScalar());
            CommercialLedger.Link(db, tx, debtId, saleId, null, null);
        }

        // The only commit point; every write above becomes visible together here.
        tx.Commit();
        return saleId;
    }
}
