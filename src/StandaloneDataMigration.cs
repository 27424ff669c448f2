/*
 * At startup, decides whether data must move from the old user folder into the new data folder,
 * and performs that move once. Each location must hold both databases or neither. When the new
 * pair exists it is validated, and if an old pair also exists, fresh snapshots of the old files
 * must match the fingerprint marker written at migration time. A migration snapshots the old
 * databases into a private backup folder, copies them into staging, checks integrity, tables, an
 * active admin and hashes, writes the marker, and then moves staging into place as the data
 * folder.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

internal static class StandaloneDataMigration
{
    private static string Commercial => Path.Combine(DataLocations.DataDir, "ralranor_veresiye.db");
    private static string Auth => Path.Combine(DataLocations.DataDir, "users_auth.db");
    private static string OldCommercial => Path.Combine(DataLocations.OldUserDataDir, "ralranor_veresiye.db");
    private static string OldAuth => Path.Combine(DataLocations.OldUserDataDir, "users_auth.db");
    /// <summary>
    /// Staging receives a file with this same name, so after the move the marker lands at this
    /// path.
    /// </summary>
    private static string Marker => Path.Combine(DataLocations.DataDir, ".ralranor-aktarim-kaynagi.txt");

    internal static void EnsureReady()
    {
        bool newCommercial = File.Exists(Commercial), newAuth = File.Exists(Auth);
        bool oldCommercial = File.Exists(OldCommercial), oldAuth = File.Exists(OldAuth);

        // A restore staged before a previous update leaves the old database files exactly where they
        // were. Creating fresh empty databases in that state would hide the pending restore, so the
        // pending operation must be completed by the old executable first.
        if ((oldCommercial || oldAuth) && Directory.Exists(Path.Combine(DataLocations.OldUserDataDir, "TamGeriYuklemeBekleyen")))
        {
            throw new InvalidOperationException(
                "Eski kurulumda bekleyen tam sistem geri yuklemesi var. Ilk once eski RALRANOR surumunde geri yuklemeyi tamamlayin; veri aktarimi durduruldu.");
        }

        // An asymmetric pair means an earlier migration or restore was interrupted. Refuse to create
        // a replacement authentication database when only the business ledger has been migrated.
        if (newCommercial != newAuth)
        {
            throw new InvalidOperationException(
                "Yeni DATA klasorunde ticari ve kullanici veritabani bir arada degil. Kayit olusturulmadi; once veri kurtarma/yedek kontrolu yapin. " + DataLocations.DataDir);
        }
        if (oldCommercial != oldAuth)
        {
            throw new InvalidOperationException(
                "Eski veri klasorunde iki veritabanindan biri eksik. Verilerin uzerine bos dosya olusturulmadi: " + DataLocations.OldUserDataDir);
        }

        // With both new files present, only validation runs. If old files also exist, a V2 marker
        // is required, and re-snapshots of the old databases must reproduce it exactly; any change
        // to the old data since migration stops startup.
        if (newCommercial)
        {
            ValidateCommercial(Commercial);
            ValidateAuth(Auth);
            if (oldCommercial)
            {
                if (!File.Exists(Marker) || !File.ReadAllText(Marker).StartsWith("RALRANOR-MIGRATION-V2\n", StringComparison.Ordinal))
                    throw new InvalidOperationException("Eski aktarim isaretcisi yok veya V2 degil. Veri kaynaklarini birlestirmeden uzman kontrolu gerekli.");
                RequireSourceMatchesSnapshotMarker(File.ReadAllText(Marker));
            }
            return;
        }

        // Neither location holds data, so only empty folders are created and no database file is
        // written here.
        if (!oldCommercial)
        {
            Directory.CreateDirectory(DataLocations.DataDir);
            Directory.CreateDirectory(DataLocations.BackupDir);
            Directory.CreateDirectory(DataLocations.LogDir);
            return;
        }
        // No is the default button, and any answer other than Yes throws
        // OperationCanceledException.
        if (RalranorDialogs.Show(
            "Mevcut RALRANOR verileriniz eski Windows veri klasorunde bulundu.\n\n"
                + "Ticari ve kullanici veritabanlari once Yedekler altina guvenli SQLite kopyasi olarak alinacak, sonra ProgramData\\RALRANOR\\Veresiye\\Data konumuna kopyalanacak.\n"
                + "Eski dosyalara dokunulmayacak. Iki kopyanin da saglamligi kontrol edilecek.\n\n"
                + "Programin eski surumunu bundan sonra veri girisi icin calistirmayin.\n\nAktarim yapilsin mi?",
            "RALRANOR Veresiye | Guvenli Veri Aktarimi", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            throw new OperationCanceledException("Veri aktarimi onaylanmadi. Bos veritabani olusturulmayacak.");
        }

        // DataDir itself is not created here, because it appears when staging is moved into place.
        Directory.CreateDirectory(DataLocations.Root);
        Directory.CreateDirectory(DataLocations.BackupDir);
        Directory.CreateDirectory(DataLocations.LogDir);
        // A timestamp plus a GUID keeps every migration attempt in its own backup folder.
        string guard = Path.Combine(
            DataLocations.BackupDir,
            $"IlkAktarim-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        SecureFullBackupStaging.CreatePrivateDirectory(guard);

        string guardCommercial = Path.Combine(guard, "ralranor_veresiye.db");
        string guardAuth = Path.Combine(guard, "users_auth.db");
        // Snapshots use the SQLite backup API from a read-only connection, so the old files are
        // only read.
        Snapshot(OldCommercial, guardCommercial);
        Snapshot(OldAuth, guardAuth);
        ValidateCommercial(guardCommercial);
        ValidateAuth(guardAuth);

        string staging = Path.Combine(DataLocations.Root, ".RALRANOR-DataHazirlik-" + Guid.NewGuid().ToString("N"));
        SecureFullBackupStaging.CreatePrivateDirectory(staging);
        try
        {
            string candidateCommercial = Path.Combine(staging, "ralranor_veresiye.db");
            string candidateAuth = Path.Combine(staging, "users_auth.db");
            File.Copy(guardCommercial, candidateCommercial, overwrite: false);
            File.Copy(guardAuth, candidateAuth, overwrite: false);
            ValidateCommercial(candidateCommercial);
            ValidateAuth(candidateAuth);
            // The candidates are plain file copies of the guard snapshots, so their SHA-256 hashes
            // must match byte for byte.
            if (!SameHash(candidateCommercial, guardCommercial) || !SameHash(candidateAuth, guardAuth))
                throw new InvalidDataException("Aktarilan veritabanlari yedeklerle ayni degil.");
            string fingerprint = SourceFingerprint(guardCommercial, guardAuth);
            File.WriteAllText(Path.Combine(staging, ".ralranor-aktarim-kaynagi.txt"), fingerprint);
            // Taking new snapshots of the old files and comparing them with the marker aborts the
            // migration if the old databases changed after the guard snapshots were taken.
            RequireSourceMatchesSnapshotMarker(fingerprint);

            // An existing but empty DataDir is removed so Directory.Move can create it; a
            // non-empty one stops the migration.
            if (Directory.Exists(DataLocations.DataDir))
            {
                if (Directory.EnumerateFileSystemEntries(DataLocations.DataDir).Any())
                    throw new IOException("Hedef DATA klasoru dolu. Uzerine yazma iptal edildi.");
                Directory.Delete(DataLocations.DataDir);
            }
            Directory.Move(staging, DataLocations.DataDir);
        }
        finally
        {
            // After a successful move staging no longer exists, so this only removes a failed
            // attempt; cleanup errors are swallowed so the original exception still propagates.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
        RalranorDialogs.Show(
            "Veriler ProgramData\\RALRANOR\\Veresiye\\Data konumuna tasindi.\n"
                + "Eski veritabanlari SILINMEDI.\n"
                + "Ayrica guvenlik yedegi: " + guard,
            "RALRANOR Veresiye | Aktarim Tamamlandi", MessageBoxButtons.OK,
            MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
    }

    private static string SourceFingerprint(string commercialSnapshot, string authSnapshot)
    {
        // Hashes the upper-cased full path of the old folder, so a marker made from a different
        // source folder does not match, while a difference only in letter case still does.
        string location = Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                Path.GetFullPath(DataLocations.OldUserDataDir).ToUpperInvariant())));
        // Marker format: the V2 header line, then three uppercase hex hashes (location,
        // commercial, auth), each ending in a newline.
        return "RALRANOR-MIGRATION-V2\n"
            + location + "\n"
            + HashFile(commercialSnapshot) + "\n"
            + HashFile(authSnapshot) + "\n";
    }
    private static string HashFile(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    private static void RequireSourceMatchesSnapshotMarker(string expected)
    {
        // Snapshots go into a throwaway private folder under Root that is deleted in the finally
        // block, even on mismatch.
        string preview = Path.Combine(DataLocations.Root, ".RALRANOR-MigrationPreview-" + Guid.NewGuid().ToString("N"));
        SecureFullBackupStaging.CreatePrivateDirectory(preview);
        try
        {
            string commercial = Path.Combine(preview, "ralranor_veresiye.db"), auth = Path.Combine(preview, "users_auth.db");
            Snapshot(OldCommercial, commercial);
            Snapshot(OldAuth, auth);
            ValidateCommercial(commercial);
            ValidateAuth(auth);
            string actual = SourceFingerprint(commercial, auth);
            if (!string.Equals(expected, actual, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Eski veritabani icerigi veya aktarim kaynagi degismis. Otomatik birlestirme reddedildi; eski ve yeni veriler korunuyor.");
            }
        }
        finally { try { if (Directory.Exists(preview)) Directory.Delete(preview, true); } catch { } }
    }
    private static bool SameHash(string a, string b)
    {
        using var left = File.OpenRead(a);
        using var right = File.OpenRead(b);
        return SHA256.HashData(left).SequenceEqual(SHA256.HashData(right));
    }
    private static SqliteConnection Open(string file, SqliteOpenMode mode)
    {
        // Pooling is off, so disposing a connection closes the file instead of keeping it open in
        // a pool before later steps copy, hash or move it.
        var builder = new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }
    private static void Snapshot(string from, string to)
    {
        using var source = Open(from, SqliteOpenMode.ReadOnly);
        using var destination = Open(to, SqliteOpenMode.ReadWriteCreate);
        source.BackupDatabase(destination);
    }
    private static void ValidateCommercial(string file)
    {
        using var db = Open(file, SqliteOpenMode.ReadOnly);
        Verify(db, Db.RequiredCommercialTables);
    }
    private static void ValidateAuth(string file)
    {
        using var db = Open(file, SqliteOpenMode.ReadOnly);
        Verify(db, ["auth_users", "auth_permissions"]);
        using var cmd = db.CreateCommand();
        // At least one active ADMIN row is required; a database without one is rejected.
        cmd.CommandText = "SELECT COUNT(*) FROM auth_users WHERE role='ADMIN' AND active=1";
        if (Convert.ToInt64(cmd.ExecuteScalar()) < 1)
            throw new InvalidDataException("Kullanici veritabaninda etkin yonetici hesabi yok.");
    }
    private static void Verify(SqliteConnection db, IEnumerable<string> tables)
    {
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "PRAGMA integrity_check";
            // integrity_check returns the single row "ok" for a healthy database; otherwise its
            // first row describes a problem.
            if (!string.Equals(Convert.ToString(cmd.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SQLite butunluk kontrolu basarisiz.");
        }
        foreach (string table in tables)
        {
            using var cmd = db.CreateCommand();
            // Each required name must match exactly one table in sqlite_master; views or indexes
            // with that name do not count.
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$table";
            cmd.Parameters.AddWithValue("$table", table);
            if (Convert.ToInt64(cmd.ExecuteScalar()) != 1)
                throw new InvalidDataException("Eksik tablo: " + table);
        }
    }
}
