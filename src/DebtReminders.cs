/*
 * Records debts with a due date and lists debts that are still unpaid. A due date lives in a side
 * table keyed by the movement id. AddDebt writes both rows in one transaction, SetDate adds,
 * changes or removes a date, and Read runs ReadSql to find each debt's unpaid part.
 */
namespace RALRANOR.Veresiye;

/// <summary>Gelen Tüm tutarı korunarak belirli eski borç kaydı hatırlatması.</summary>
internal static class DebtReminders
{
    internal const string ReadSql = """
WITH relevant AS (
 SELECT DISTINCT h.cari_id FROM ralranor_borc_hatirlatmalari r JOIN hareketler h ON h.id=r.id
 WHERE h.tur='BORC' AND r.odeme_tarihi<=@today
), ledger AS (
 SELECT h.id,h.cari_id,h.tarih,h.tur,h.tutar_kurus,
 SUM(CASE WHEN h.tur IN ('BORC','ODEME') THEN h.tutar_kurus ELSE 0 END)
 OVER(PARTITION BY h.cari_id ORDER BY h.tarih,h.id ROWS UNBOUNDED PRECEDING) AS accumulated,
 SUM(CASE WHEN h.tur IN ('ALACAK','TAHSILAT') THEN h.tutar_kurus ELSE 0 END)
 OVER(PARTITION BY h.cari_id) AS credits
 FROM hareketler h WHERE @dueOnly=0 OR h.cari_id IN (SELECT cari_id FROM relevant)
), outstanding AS (
 SELECT *,MIN(tutar_kurus,MAX(0,accumulated-credits)) AS remaining FROM ledger WHERE tur='BORC'
)
SELECT o.id AS movement_id,o.cari_id,c.ad,c.telefon,o.tarih,o.tutar_kurus,o.remaining,r.odeme_tarihi
FROM outstanding o JOIN cariler c ON c.id=o.cari_id
LEFT JOIN ralranor_borc_hatirlatmalari r ON r.id=o.id
WHERE o.remaining>0 AND (@dueOnly=0 OR r.odeme_tarihi<=@today)
ORDER BY r.odeme_tarihi IS NULL,r.odeme_tarihi,c.ad,o.tarih,o.id
""";
    static string Iso(DateTime value) => value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Editing needs both permissions.
    /// </summary>
    static void RequireEdit() { if (!AuthService.Can("CARİ") || !AuthService.Can("COLLECTION")) throw new UnauthorizedAccessException("Borç hatırlatma yetkisi yok."); }
    internal static void AddDebt(int customerId, DateTime date, long cents, string note, DateTime due)
    {
        RequireEdit();
        using var connection = Db.Open();
        using var transaction = connection.BeginTransaction();
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // last_insert_rowid in the same command returns the new movement id, which becomes the
        // reminder key.
        insert.CommandText = "INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama) VALUES(@c,@d,'BORC',@v,@a); SELECT last_insert_rowid();";
        insert.Parameters.AddWithValue("@c", customerId); insert.Parameters.AddWithValue("@d", Iso(date));
        insert.Parameters.AddWithValue("@v", cents); insert.Parameters.AddWithValue("@a", note);
        var movementId = Convert.ToInt64(insert.ExecuteScalar()); insert.Parameters.Clear();
        insert.CommandText = "INSERT INTO ralranor_borc_hatirlatmalari(id,odeme_tarihi) VALUES(@id,@due)";
        insert.Parameters.AddWithValue("@id", movementId); insert.Parameters.AddWithValue("@due", Iso(due));
        // Commit comes after both inserts, so a failure leaves neither the debt nor its date
        // stored.
        insert.ExecuteNonQuery(); transaction.Commit();
    }
    internal static void SetDate(long id, DateTime? due)
    {
        RequireEdit();
        // Null removes the reminder; otherwise the upsert on id replaces any earlier date.
        if (due == null) Db.Execute("DELETE FROM ralranor_borc_hatirlatmalari WHERE id=@id", ("@id", id));
        else Db.Execute("INSERT INTO ralranor_borc_hatirlatmalari(id,odeme_tarihi) VALUES(@id,@due) ON CONFLICT(id) DO UPDATE SET odeme_tarihi=excluded.odeme_tarihi", ("@id", id), ("@due", Iso(due.Value)));
    }
    internal static System.Data.DataTable Read(bool dueOnly)
    {
        if (!AuthService.Can("CARİ")) throw new UnauthorizedAccessException("Cari hesap yetkisi yok.");
        // Dates are stored and compared as yyyy-MM-dd text, which sorts in date order.
        return Db.Query(ReadSql, ("@today", Iso(DateTime.Today)), ("@dueOnly", dueOnly ? 1 : 0));
    }
}
