/*
 * Runs a one-time migration that trims and uppercases existing customer names under Turkish casing
 * rules. A row keyed cari_buyuk_harf_v111 in ayarlar marks the migration as done. Both methods
 * stop as soon as that flag row exists. So BackupPriorToMigration only makes a copy when called
 * before NormalizeExisting has written the flag, and only when there are customers to change.
 */
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

internal static class CustomerNames
{
    internal static void BackupPriorToMigration()
    {
        using var conn = Db.Open();
        using var flagQuery = conn.CreateCommand(); flagQuery.CommandText = "SELECT deger FROM ayarlar WHERE anahtar='cari_buyuk_harf_v111'";
        // The flag's presence alone counts, whatever its value.
        if (flagQuery.ExecuteScalar() != null) return;
        using var count = conn.CreateCommand(); count.CommandText = "SELECT COUNT(*) FROM cariler"; if (Convert.ToInt64(count.ExecuteScalar()) == 0) return;
        var folder = Path.Combine(DataLocations.BackupDir, "upgrade_backups"); Directory.CreateDirectory(folder);
        // The timestamp includes milliseconds, so repeated calls produce distinct file names.
        Db.Backup(Path.Combine(folder, "RALRANOR_Veresiye_V111_Oncesi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".db"));
    }

    internal static void NormalizeExisting()
    {
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        using var flagQuery = conn.CreateCommand(); flagQuery.Transaction = tx; flagQuery.CommandText = "SELECT deger FROM ayarlar WHERE anahtar='cari_buyuk_harf_v111'";
        // When the flag already exists, the empty transaction is committed and nothing changes.
        if (flagQuery.ExecuteScalar() != null) { tx.Commit(); return; }
        using var select = conn.CreateCommand(); select.Transaction = tx; select.CommandText = "SELECT id,ad FROM cariler";
        // Changes are collected first and applied only after the reader is closed, so the table is
        // not updated while it is being read.
        var pending = new List<(long Id, string Name)>();
        using (var reader = select.ExecuteReader())
        {
            while (reader.Read())
            {
                // Turkish culture maps "i" to "İ". For example, " ali " becomes "ALİ", and only
                // names that actually change are queued.
                var id = reader.GetInt64(0); var old = reader.GetString(1); var normalized = old.Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
                if (old != normalized) pending.Add((id, normalized));
            }
        }
        foreach (var entry in pending)
        {
            using var update = conn.CreateCommand(); update.Transaction = tx; update.CommandText = "UPDATE cariler SET ad=@a WHERE id=@id";
            update.Parameters.AddWithValue("@a", entry.Name); update.Parameters.AddWithValue("@id", entry.Id); update.ExecuteNonQuery();
        }
        // The flag is written in the same transaction as the updates, so the renames and the
        // done-marker are committed together.
        using var mark = conn.CreateCommand(); mark.Transaction = tx; mark.CommandText = "INSERT INTO ayarlar(anahtar,deger) VALUES('cari_buyuk_harf_v111','1')";
        mark.ExecuteNonQuery(); tx.Commit();
    }
}
