/*
 * Swaps the PLU order numbers of two products after a permission check, then reloads the PLU
 * buttons so the new order shows.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    private const int PluPageSize = 48;

    private void SwapPluOrder(int sourceId, int targetId)
    {
        if (!RequirePermission("PRODUCT_EDIT", "PLU sırası değiştirme")) return;
        if (sourceId == targetId) return;
        using var connection = Db.Open(); using var transaction = connection.BeginTransaction(); using var command = connection.CreateCommand(); command.Transaction = transaction;
        // One CASE update exchanges both values in a single statement: a source with plu 3 and a
        // target with plu 7 end up with 7 and 3.
        command.CommandText = @"UPDATE urunler SET plu=CASE
            WHEN id=@src THEN @targetOrder
            WHEN id=@dest THEN @sourceOrder
            ELSE plu END WHERE id IN (@src,@dest)";
        // Both current orders are read before the update runs. If either id is missing, the method
        // returns early and the uncommitted transaction writes nothing.
        DataTable rows = Db.Query("SELECT id,plu FROM urunler WHERE id IN (@a,@b)", ("@a", sourceId), ("@b", targetId));
        if (rows.Rows.Count != 2) return;
        int sourceOrder = rows.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["id"]) == sourceId).Select(r => Convert.ToInt32(r["plu"])).First();
        int targetOrder = rows.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["id"]) == targetId).Select(r => Convert.ToInt32(r["plu"])).First();
        command.Parameters.AddWithValue("@targetOrder", targetOrder); command.Parameters.AddWithValue("@sourceOrder", sourceOrder);
        command.Parameters.AddWithValue("@src", sourceId); command.Parameters.AddWithValue("@dest", targetId);
        command.ExecuteNonQuery(); transaction.Commit(); LoadPluButtons();
    }
}
