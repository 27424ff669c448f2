/*
 * Records when a backup was taken and when a backup was proven to restore, in a small JSON status
 * file under the log directory. Verification copies each source database into a private temporary
 * directory using SQLite's online backup. It then fingerprints both the source and the copy, and
 * records the totals only if the two match. Each status update reads the whole record, changes
 * some fields with a `with` expression and writes it back, so backup fields and verification
 * fields survive each other's updates.
 */
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

/// <summary>
/// Bir yedeğin yalnızca alınmış olması ile yeniden açılabiliyor olması aynı şey değildir.
/// Bu değer yalnızca açık geri yükleme testi boyunca tutulan ve doğrulanmış SQLite kopyasının
/// kendisi değiştirilmiş mi diye yeniden okunmasından sonra tutulur.
/// </summary>
internal static class BackupVerification
{
    private static string StatusPath =>
        Path.Combine(DataLocations.LogDir, "yedek-dogrulama.json");

    internal sealed record Status(
        DateTimeOffset? BackupUtc,
        string? BackupFile,
        DateTimeOffset? VerifiedUtc,
        string? VerifiedFile,
        long Tables,
        long Rows);

    /// <summary>
    /// Any failure here, whether a missing file or bad JSON, yields an empty status with zero
    /// counts, so callers never get an exception from reading.
    /// </summary>
    private static Status ReadStatus()
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<Status>(File.ReadAllText(StatusPath)) ??
                new Status(null, null, null, null, 0, 0);
        }
        catch
        {
            return new Status(null, null, null, null, 0, 0);
        }
    }

    private static void WriteStatus(Status status)
    {
        try
        {
            Directory.CreateDirectory(DataLocations.LogDir);
            // The JSON is written to a uniquely named temp file and then moved over the status
            // file, so a reader sees either the old content or the new content in full. IO and
            // access errors are swallowed, so a failed note is lost without notice.
            string temp = StatusPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(status));
            File.Move(temp, StatusPath, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static void NoteBackup(string path) =>
        WriteStatus(ReadStatus() with { BackupUtc = DateTimeOffset.UtcNow, BackupFile = Path.GetFullPath(path) });

    internal static string BackupStatusText()
    {
        Status status = ReadStatus();
        // The time is shown in local time as day.month.year hour:minute, and the backup is shown
        // by file name only.
        return status.BackupUtc is null ? "Henüz başarılı yedek kaydı yok" :
            status.BackupUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + " • " + Path.GetFileName(status.BackupFile);
    }

    internal static string VerificationStatusText()
    {
        Status status = ReadStatus();
        return status.VerifiedUtc is null ? "Henüz test alanında doğrulanmış geri yükleme yok" :
            status.VerifiedUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + $" • {status.Tables} tablo, {status.Rows} satır";
    }

    internal static void VerifyCommercial(string file)
    {
        AuthService.RequireAdmin();
        // Full paths are compared case-insensitively so the live database file itself is refused.
        // The status is updated only after both Db.VerifyBackup and the copy test pass.
        if (Path.GetFullPath(file).Equals(Path.GetFullPath(Db.DbPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Aktif veritabanı yerine yedek dosyasını seçin.");

        Db.VerifyBackup(file);
        var result = VerifyCopies(file);
        NoteVerified(file, result.Tables, result.Rows);
    }

    internal static void VerifyPair(string commercial, string auth, string archive)
    {
        // Table and row counts of both databases are summed, but the archive path is what gets
        // recorded as the verified file.
        var result = VerifyCopies(commercial, auth);
        NoteVerified(archive, result.Tables, result.Rows);
    }

    private static void NoteVerified(string file, long tables, long rows) =>
        WriteStatus(ReadStatus() with { VerifiedUtc = DateTimeOffset.UtcNow, VerifiedFile = Path.GetFullPath(file), Tables = tables, Rows = rows });

    private static (long Tables, long Rows) VerifyCopies(params string[] sources)
    {
        // A fresh GUID-named directory is created on each call, and the finally block deletes it
        // with its contents whether verification succeeds or throws.
        string directory = Path.Combine(Path.GetTempPath(), "ralranor-restore-check-" + Guid.NewGuid().ToString("N"));
        // Geri yükleme testi geçici bir kopya açan işlemin içeriğidir; paylaşılan TEMP
        // dizininde ad çakışması veya yazma fırsatı oluşturmaz.
        SecureFullBackupStaging.CreatePrivateDirectory(directory);
        try
        {
            long tables = 0, rows = 0;
            foreach (string source in sources)
            {
                string check = Path.Combine(directory, Path.GetFileName(source));
                using (var input = Open(source, SqliteOpenMode.ReadOnly))
                using (var output = Open(check, SqliteOpenMode.ReadWriteCreate))
                    input.BackupDatabase(output);

                // The source is fingerprinted as well as the copy, so both must pass the integrity
                // and foreign-key checks before their schema hashes and counts are compared.
                var expected = Fingerprint(source);
                var actual = Fingerprint(check);
                if (expected.Schema != actual.Schema || expected.Tables != actual.Tables || expected.Rows != actual.Rows)
                    throw new InvalidDataException("Test geri yüklemesinin tablo veya kayıt içeriği yedekle eşleşmiyor.");
                // Totals add up across sources: 12 tables with 300 rows plus 3 tables with 20 rows
                // gives (15, 320).
                tables += actual.Tables;
                rows += actual.Rows;
            }
            return (tables, rows);
        }
        finally
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
    }

    private static SqliteConnection Open(string file, SqliteOpenMode mode)
    {
        // Pooling is off, so disposing the connection really closes the file, and the temporary
        // directory can then be deleted.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = mode,
            Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }

    private static (string Schema, long Tables, long Rows) Fingerprint(string file)
    {
        using var connection = Open(file, SqliteOpenMode.ReadOnly);
        // A single deferred transaction keeps every read below on one consistent snapshot of the
        // file.
        using var transaction = connection.BeginTransaction(deferred: true);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;

        command.CommandText = "PRAGMA integrity_check";
        // integrity_check returns the single row "ok" for a healthy file. Otherwise its first row
        // describes a problem.
        if (Convert.ToString(command.ExecuteScalar()) != "ok")
            throw new InvalidDataException("Test kopyası SQLite bütünlük kontrolünü geçemedi.");

        command.CommandText = "PRAGMA foreign_key_check";
        // foreign_key_check returns one row per violation, so any row at all fails the check.
        using (var violations = command.ExecuteReader())
            if (violations.Read()) throw new InvalidDataException("Test kopyasında ilişki hatası var.");

        var objects = new List<(string Name, string Sql)>();
        // SQLite's internal tables are skipped, and binary ordering by name makes both files hash
        // their tables in the same sequence.
        command.CommandText = "SELECT name,sql FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name COLLATE BINARY";
        using (var reader = command.ExecuteReader())
            while (reader.Read()) objects.Add((reader.GetString(0), reader.GetString(1)));

        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        static void Add(string value, System.Security.Cryptography.IncrementalHash hash)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            // Each value is preceded by its UTF-8 byte length, so "ab" followed by "c" hashes
            // differently from "a" followed by "bc".
            hash.AppendData(BitConverter.GetBytes(bytes.Length));
            hash.AppendData(bytes);
        }

        long rows = 0;
        foreach (var item in objects)
        {
            Add(item.Name, hash);
            Add(item.Sql, hash);
            var columns = new List<string>();
            // Identifiers are quoted by doubling any embedded double quote, so a table named a"b
            // becomes "a""b".
            command.CommandText = "PRAGMA table_info(\"" + item.Name.Replace("\"", "\"\"") + "\")";
            using (var columnReader = command.ExecuteReader())
                while (columnReader.Read()) columns.Add("\"" + columnReader.GetString(1).Replace("\"", "\"\"") + "\"");
            string orderBy = string.Join(",", columns);
            // Ordering by every column makes the row order depend only on content. For a table t
            // with columns a and b, the query is SELECT "a","b" FROM "t" ORDER BY "a","b".
            command.CommandText = "SELECT " + orderBy + " FROM \"" + item.Name.Replace("\"", "\"\"") + "\" ORDER BY " + orderBy;
            using var rowReader = command.ExecuteReader();
            while (rowReader.Read())
            {
                rows++;
                // A "row" marker separates rows, so values cannot shift between neighbouring rows
                // without changing the hash.
                Add("row", hash);
                for (int i = 0; i < rowReader.FieldCount; i++)
                {
                    var v = rowReader.GetValue(i);
                    // Type prefixes keep integer 1 and text "1" distinct. Doubles use the
                    // round-trip "R" format and invariant culture, so the same value always yields
                    // the same string.
                    Add(v is DBNull ? "null" : v switch
                    {
                        byte[] bytes => "blob:" + Convert.ToBase64String(bytes),
                        double number => "real:" + number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        long number => "integer:" + number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        _ => "text:" + Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)
                    }, hash);
                }
            }
        }

        // The schema value is the hex SHA-256 over table names, CREATE statements and all row
        // values, so it covers data as well as structure.
        return (Convert.ToHexString(hash.GetHashAndReset()), objects.Count, rows);
    }
}
