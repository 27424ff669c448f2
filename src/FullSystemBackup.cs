/*
 * Packs two SQLite databases and a JSON manifest holding their SHA-256 hashes into an in-memory
 * zip. It encrypts the zip with AES-GCM under a PBKDF2 key derived from the password, and writes a
 * header of magic bytes, salt, nonce and tag in front of the ciphertext. ReadArchive reverses this
 * and checks the entry set, the manifest format, the hashes and each database; it then either
 * stops there or moves the extracted folder to PendingFolder with a ready.flag.
 * ApplyPendingRestore takes safety snapshots of the current files, copies the staged ones over
 * them, and rolls back from the snapshots on failure. Status reports from PendingFolder and the
 * status file that Create writes.
 */
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RALRANOR.Veresiye;

/// <summary>
/// Ticari verileri ve kullanıcı/yetki verilerini tek parolalı yedek olarak saklar.
/// </summary>
internal static class FullSystemBackup
{
    /// <summary>
    /// Caps the combined raw snapshot size and the compressed zip buffer at 256 MiB (268,435,456
    /// bytes), because the whole zip is held in memory and encrypted in one AesGcm call.
    /// </summary>
    private const int WorkLimit = 256 * 1024 * 1024;
    /// <summary>
    /// Create and ReadArchive share this PBKDF2-SHA256 iteration count; with any other value an
    /// existing archive derives a different key and fails authentication.
    /// </summary>
    private const int Iterations = 310_000;
    internal static string AuthPath => Path.Combine(Db.DataDir, "users_auth.db");
    /// <summary>
    /// The existence of this folder is the pending-restore signal read by Create, ReadArchive,
    /// CancelStagedRestore, ApplyPendingRestore and Status.
    /// </summary>
    internal static string PendingFolder => Path.Combine(Db.DataDir, "TamGeriYuklemeBekleyen");
    /// <summary>
    /// Holds "local time|full path", written by Create after a successful backup and parsed by
    /// Status.
    /// </summary>
    private static string StatusFile => Path.Combine(Db.DataDir, "tam_yedek_son_durum.txt");
    /// <summary>
    /// Six bytes at the start of every archive; ReadArchive's fixed offsets 6, 22, 34 and 50 assume
    /// this exact length.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("STSBK2");
    /// <summary>
    /// Authenticated by AES-GCM but never stored in the file, so changing it makes every existing
    /// archive fail decryption.
    /// </summary>
    private static readonly byte[] Aad = Encoding.ASCII.GetBytes("RALRANOR-Veresiye-FullBackup-2");

    /// <summary>
    /// Serialized as manifest.json; ReadArchive accepts only Format 2, and the hashes are uppercase
    /// hex from Convert.ToHexString.
    /// </summary>
    private sealed record Manifest(int Format, DateTimeOffset CreatedUtc, string CommercialSha256, string AuthSha256, string Notes);

    private static void RefuseIsolatedGuiFullBackupOperation()
    {
    }
    /// <summary>
    /// Only Create calls this; ReadArchive rejects only an empty password. Length counts UTF-16
    /// chars and is inclusive, so 9 or 257 characters throws while 10 and 256 pass.
    /// </summary>
    internal static void ValidatePassword(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < 10 || password.Length > 256)
            throw new InvalidOperationException("Tam yedek parolası 10-256 karakter olmalı. Parolanızı güvenli yerde saklayın; kaybedilen parola geri getirilemez.");
    }

    /// <summary>
    /// Pooling is off so that disposing the connection closes the file, letting staging folders be
    /// deleted or moved right afterwards.
    /// </summary>
    private static SqliteConnection Connect(string file, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Copies through SQLite's online backup API on a read-only source connection rather than
    /// copying the file. It never overwrites an existing destination, which is why
    /// ApplyPendingRestore checks for existing safety copies before calling it.
    /// </summary>
    private static void Snapshot(string sourceFile, string destFile)
    {
        if (!File.Exists(sourceFile)) throw new FileNotFoundException("Yedeklenecek veritabanı bulunamadı.", sourceFile);
        if (File.Exists(destFile)) throw new IOException("Hedef yedek zaten mevcut: " + destFile);
        using var source = Connect(sourceFile, SqliteOpenMode.ReadOnly);
        using var destination = Connect(destFile, SqliteOpenMode.ReadWriteCreate);
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// Runs four checks in order, each throwing InvalidDataException: integrity_check must return
    /// exactly "ok", both tables must exist once, at least one active ADMIN must exist, and
    /// foreign_key_check must return no rows. It is applied to fresh snapshots, extracted copies,
    /// staged files, safety copies and the live file after import.
    /// </summary>
    private static void VerifyAuth(string file)
    {
        if (!File.Exists(file)) throw new FileNotFoundException("Kullanıcı yedeği yok.", file);
        using var connection = Connect(file, SqliteOpenMode.ReadOnly);
        using (var integrityCheck = connection.CreateCommand()) { integrityCheck.CommandText = "PRAGMA integrity_check"; if (Convert.ToString(integrityCheck.ExecuteScalar()) != "ok") throw new InvalidDataException("Kullanıcı veritabanı bütünlük testi başarısız."); }
        foreach (var table in new[] { "auth_users", "auth_permissions" })
        using (var tableCheck = connection.CreateCommand()) { tableCheck.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$table"; tableCheck.Parameters.AddWithValue("$table", table); if (Convert.ToInt64(tableCheck.ExecuteScalar()) != 1) throw new InvalidDataException("Kullanıcı yedeğinde eksik tablo: " + table); }
        using (var adminCount = connection.CreateCommand())
        {
            adminCount.CommandText = "SELECT COUNT(*) FROM auth_users WHERE role='ADMIN' AND active=1";
            if (Convert.ToInt64(adminCount.ExecuteScalar()) < 1) throw new InvalidDataException("Kullanıcı yedeğinde etkin yönetici hesabı yok.");
        }
        // foreign_key_check yields one row per violation, so reading any single row is enough to
        // fail.
        using var foreignKeyCheck = connection.CreateCommand(); foreignKeyCheck.CommandText = "PRAGMA foreign_key_check"; using var reader = foreignKeyCheck.ExecuteReader();
        if (reader.Read()) throw new InvalidDataException("Kullanıcı yedeğinde yabancı anahtar hatası var.");
    }

    /// <summary>
    /// A need of zero or less skips the check, and a drive that is not ready is treated as lacking
    /// space. The message rounds up to whole MiB, so 1.5 MiB is shown as 2 MB.
    /// </summary>
    private static void RequireFreeSpace(string location, long neededBytes, string purpose)
    {
        if (neededBytes <= 0) return;
        var root = Path.GetPathRoot(Path.GetFullPath(location));
        if (string.IsNullOrWhiteSpace(root)) throw new IOException("Disk birimi belirlenemedi: " + purpose);
        var drive = new DriveInfo(root);
        if (!drive.IsReady || drive.AvailableFreeSpace < neededBytes)
            throw new IOException(purpose + " için yeterli boş disk alanı yok. En az " +
                Math.Ceiling(neededBytes / 1048576.0).ToString() + " MB boş alan gerekiyor.");
    }

    /// <summary>
    /// Sums the sizes of all given files with overflow checking and throws if any is missing. The
    /// result is the total times three plus 64 MiB; for example, four files totalling 40 MiB
    /// require 184 MiB.
    /// </summary>
    private static long RestoreSpaceRequirement(params string[] files)
    {
        long total = 0;
        foreach (var file in files)
        {
            if (!File.Exists(file)) throw new FileNotFoundException("Veritabanı bulunamadı.", file);
            total = checked(total + new FileInfo(file).Length);
        }

        // Güvenlik kopyaları, WAL/SHM artıkları ve integrity_check çalışma alanı için pay.
        return checked(total * 3 + 64L * 1024 * 1024);
    }

    /// <summary>
    /// Streams the file rather than loading it, and returns the SHA-256 as uppercase hex.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    internal static void Create(string output, string password)
    {
        RefuseIsolatedGuiFullBackupOperation();
        AuthService.RequireAdmin(); ValidatePassword(password);
        // A pending restore would replace the live data at the next start, so a backup taken now
        // would not match what survives.
        if (Directory.Exists(PendingFolder)) throw new InvalidOperationException("Geri yükleme zaten bekliyor. Önce programı yeniden başlatın.");
        var targetPath = Path.GetFullPath(output);
        if (!targetPath.EndsWith(".stsbackup", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Tam yedek uzantısı .stsbackup olmalı.");
        if (File.Exists(targetPath)) throw new IOException("Bu yedek dosyası zaten mevcut; üzerine yazılmayacak.");
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // Staging goes to a new GUID folder under the temp path. The temp output sits beside the
        // target, so the final File.Move is a rename in the same directory.
        var staging = Path.Combine(Path.GetTempPath(), "ralranor-full-" + Guid.NewGuid().ToString("N"));
        var tempOutput = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        SecureFullBackupStaging.CreatePrivateDirectory(staging);
        try
        {
            var tempDb = Path.Combine(staging, "ralranor_veresiye.db");
            var tempAuth = Path.Combine(staging, "users_auth.db");
            // Both checks below run on the snapshot copies, not on the live files, so the archive
            // contains exactly what was verified.
            Snapshot(Db.DbPath, tempDb);
            Snapshot(AuthPath, tempAuth);
            Db.VerifyBackup(tempDb);
            VerifyAuth(tempAuth);

            // This check runs on raw sizes before compression, so two 200 MB databases (400 MB)
            // are refused even if they would compress below the limit.
            if (new FileInfo(tempDb).Length + new FileInfo(tempAuth).Length > WorkLimit)
                throw new InvalidOperationException("Tam sistem yedeğinde toplam veritabanı boyutu 256 MB ile sınırlıdır.");
            var manifest = new Manifest(2, DateTimeOffset.UtcNow, Hash(tempDb), Hash(tempAuth), "Ticari ayarlar ana SQLite dosyasındadır. license.key ve trial.json güvenlik nedeniyle aktarılmaz.");
            using (var zipBuffer = new MemoryStream())
            {
                // leaveOpen is true so zipBuffer can still be measured and copied after the zip is
                // closed.
                using (var zip = new ZipArchive(zipBuffer, ZipArchiveMode.Create, true))
                {
                    foreach (var (entryName, fileName) in new[] { ("ralranor_veresiye.db", tempDb), ("users_auth.db", tempAuth) })
                    {
                        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                        using var src = File.OpenRead(fileName); using var dst = entry.Open();
                        src.CopyTo(dst);
                        // Checked after each entry and again after the archive is closed at the
                        // end, because closing writes the central directory and can push the
                        // buffer over the limit.
                        if (zipBuffer.Length > WorkLimit)
                            throw new InvalidOperationException("Bu sürüm en fazla 256 MB sıkıştırılmış tam yedeği destekliyor.");
                    }
                    using var manifestWriter = new StreamWriter(zip.CreateEntry("manifest.json").Open(), Encoding.UTF8);
                    manifestWriter.Write(JsonSerializer.Serialize(manifest));
                }
                if (zipBuffer.Length > WorkLimit)
                    throw new InvalidOperationException("Bu sürüm en fazla 256 MB sıkıştırılmış tam yedeği destekliyor.");
                var plain = zipBuffer.ToArray();

                // A fresh random salt and nonce per archive give each file its own key and nonce,
                // even when the password repeats.
                var salt = RandomNumberGenerator.GetBytes(16); var nonce = RandomNumberGenerator.GetBytes(12);
                var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
                var cipher = new byte[plain.Length]; var tag = new byte[16];
                // The 16-byte tag size matches the 16-byte tag slot in the header; the key and
                // plaintext are zeroed whether or not encryption succeeds.
                try { using var aes = new AesGcm(key, 16); aes.Encrypt(nonce, plain, cipher, tag, Aad); }
                finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }

                // CreateNew refuses an existing file. The writes must keep the order ReadArchive
                // expects: magic 0–5, salt 6–21, nonce 22–33, tag 34–49, ciphertext from 50.
                // Flush(true) pushes the data to disk before it is read back.
                using var archiveStream = new FileStream(tempOutput, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                archiveStream.Write(Magic); archiveStream.Write(salt); archiveStream.Write(nonce); archiveStream.Write(tag); archiveStream.Write(cipher); archiveStream.Flush(true);
            }
            // Reads the written file back through full decryption and every check, with
            // recordVerification false so no verification record is made. The temp file is only
            // renamed to the target if this passes.
            ReadArchive(tempOutput, password, true, false); // zorunlu bütünlük/decrypt doğrulaması
            // overwrite is false, so a target created meanwhile makes the move throw and the
            // finally block removes the temp file.
            File.Move(tempOutput, targetPath, false);
            BackupVerification.NoteBackup(targetPath);
            // IO and access errors are swallowed here because the archive is already in place;
            // only the status line is lost.
            try { File.WriteAllText(StatusFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "|" + targetPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        finally
        {
            // On failure before the move this removes the partial archive; the staging folder is
            // always removed, and cleanup errors are ignored.
            try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
            try { Directory.Delete(staging, true); } catch { }
        }
    }

    /// <summary>
    /// The declared entry length must be 1 byte to 512 MiB. It copies in 80 KiB chunks and counts
    /// the bytes actually read, so an entry that declares 1000 bytes but yields 1200 throws once
    /// the count passes 1000. Yielding fewer than declared throws at the end.
    /// </summary>
    private static void ExtractLimited(ZipArchiveEntry entry, string path)
    {
        const long maxUncompressedDatabaseBytes = 512L * 1024 * 1024;
        if (entry.Length < 1 || entry.Length > maxUncompressedDatabaseBytes)
            throw new InvalidDataException("Yedek içindeki veritabanı boyutu güvenli sınır dışında.");
        using var source = entry.Open();
        using var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > entry.Length || total > maxUncompressedDatabaseBytes) throw new InvalidDataException("Yedek arşivindeki boyut tutarsız.");
            target.Write(buffer, 0, read);
        }
        if (total != entry.Length) throw new InvalidDataException("Yedek içeriği eksik.");
    }

    /// <summary>
    /// Stages a restore; recordVerification keeps its default but is only read on the verification
    /// path.
    /// </summary>
    internal static DateTimeOffset StageRestore(string archiveFile, string password)
        => ReadArchive(archiveFile, password, false);

    /// <summary>
    /// recordVerification defaults to true here, so a successful check is passed to
    /// BackupVerification.VerifyPair.
    /// </summary>
    internal static DateTimeOffset VerifyOnly(string archiveFile, string password)
        => ReadArchive(archiveFile, password, verificationOnly: true);

    private static DateTimeOffset ReadArchive(string archiveFile, string password, bool verificationOnly, bool recordVerification = true)
    {
        RefuseIsolatedGuiFullBackupOperation();
        AuthService.RequireAdmin(); if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Yedek parolasını girin.");
        // Pure verification is allowed while a restore is pending, but staging a second one is
        // not.
        if (!verificationOnly && Directory.Exists(PendingFolder)) throw new InvalidOperationException("Bir geri yükleme bekliyor. Programı yeniden başlatın.");
        if (!File.Exists(archiveFile)) throw new FileNotFoundException("Tam yedek bulunamadı.", archiveFile);
        var archiveInfo = new FileInfo(archiveFile);
        const int maxCipherArchiveBytes = 256 * 1024 * 1024;
        // 50 bytes is header only (6+16+12+16), so the file must be larger than that. The upper
        // bound lets through a ciphertext of at most 256 MiB plus the header.
        if (archiveInfo.Length <= 50 || archiveInfo.Length > maxCipherArchiveBytes + 50) throw new InvalidDataException("Dosya boyutu güvenli sınır dışında.");
        var raw = File.ReadAllBytes(archiveFile);
        // The magic is checked before the costly key derivation, so foreign files fail fast.
        if (!raw.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("Bu dosya RALRANOR tam yedek formatında değil.");
        var key = Rfc2898DeriveBytes.Pbkdf2(password, raw.AsSpan(6, 16).ToArray(), Iterations, HashAlgorithmName.SHA256, 32);
        // GCM ciphertext and plaintext have equal length, so the plaintext is the file size minus
        // the 50-byte header.
        var plain = new byte[raw.Length - 50];
        try
        {
            using var aes = new AesGcm(key, 16);
            // A wrong password and altered bytes both fail the tag check with the same exception,
            // so the message cannot tell them apart.
            aes.Decrypt(raw.AsSpan(22, 12), raw.AsSpan(50), raw.AsSpan(34, 16), plain, Aad);
        }
        catch (CryptographicException) { throw new InvalidDataException("Yedek parolası yanlış veya dosya değiştirilmiş/bozulmuş."); }
        finally { CryptographicOperations.ZeroMemory(key); }

        // The extraction folder is created under the same data directory as PendingFolder, so the
        // later Directory.Move stays on one volume.
        var extractDir = Path.Combine(Db.DataDir, "TamYedekAciliyor-" + Guid.NewGuid().ToString("N"));
        SecureFullBackupStaging.CreatePrivateDirectory(extractDir);
        try
        {
            using var plainStream = new MemoryStream(plain, false);
            using var zip = new ZipArchive(plainStream, ZipArchiveMode.Read);
            var required = new[] { "manifest.json", "ralranor_veresiye.db", "users_auth.db" };
            const int maxManifestBytes = 16 * 1024;
            // Requires exactly three entries, no unknown names, and each required name exactly
            // once. For example, manifest plus two users_auth.db entries passes the first two
            // tests but fails the third.
            if (zip.Entries.Count != required.Length || zip.Entries.Any(e => !required.Contains(e.FullName)) ||
                required.Any(name => zip.Entries.Count(e => e.FullName == name) != 1))
                throw new InvalidDataException("Tam yedek arşiv içeriği beklenen yapıda değil.");
            var manifestEntry = zip.GetEntry("manifest.json")!;
            // The declared manifest size is limited to 1 byte–16 KiB before the manifest is read
            // into memory.
            if (manifestEntry.Length < 1 || manifestEntry.Length > maxManifestBytes)
                throw new InvalidDataException("Yedek manifesti geçersiz.");
            Manifest manifest;
            using (var reader = new StreamReader(manifestEntry.Open(), Encoding.UTF8))
                manifest = JsonSerializer.Deserialize<Manifest>(reader.ReadToEnd()) ?? throw new InvalidDataException("Yedek manifesti okunamadı.");
            if (manifest.Format != 2) throw new InvalidDataException("Desteklenmeyen tam yedek sürümü.");
            var tempDb = Path.Combine(extractDir, "ralranor_veresiye.db"); var tempAuth = Path.Combine(extractDir, "users_auth.db");
            // Requires free space for both declared uncompressed sizes plus 64 MiB before
            // extraction starts.
            RequireFreeSpace(extractDir, checked(zip.GetEntry("ralranor_veresiye.db")!.Length +
                zip.GetEntry("users_auth.db")!.Length + 64L * 1024 * 1024), "Yedek doğrulama / hazırlama");
            ExtractLimited(zip.GetEntry("ralranor_veresiye.db")!, tempDb); ExtractLimited(zip.GetEntry("users_auth.db")!, tempAuth);
            // Hash returns uppercase hex, so the comparison ignores case.
            if (!string.Equals(Hash(tempDb), manifest.CommercialSha256, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Hash(tempAuth), manifest.AuthSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Yedek dosyalarının SHA-256 özeti uyuşmuyor.");
            Db.VerifyBackup(tempDb); VerifyAuth(tempAuth);
            // Verification returns before anything is moved, and the finally block deletes the
            // extraction folder.
            if (verificationOnly)
            {
                if (recordVerification) BackupVerification.VerifyPair(tempDb, tempAuth, archiveFile);
                return manifest.CreatedUtc;
            }
            // ready.flag is written last, just before the move; ApplyPendingRestore and
            // CancelStagedRestore treat a folder without it as incomplete.
            File.WriteAllText(Path.Combine(extractDir, "ready.flag"), "STSBK2");
            // After the move the extraction folder no longer exists, so the finally block finds
            // nothing to delete and the staged files survive.
            Directory.Move(extractDir, PendingFolder);
            return manifest.CreatedUtc;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }
        }
    }

    /// <summary>
    /// Returns quietly when nothing is pending. It refuses when ready.flag is missing or a safety
    /// folder exists, since ApplyPendingRestore creates safety before it overwrites anything.
    /// </summary>
    internal static void CancelStagedRestore()
    {
        RefuseIsolatedGuiFullBackupOperation();
        AuthService.RequireAdmin();
        if (!Directory.Exists(PendingFolder)) return;
        // Başlamış ya da eksik hazırlanmış bir geri yükleme klasörü silinmez.
        if (!File.Exists(Path.Combine(PendingFolder, "ready.flag")) || Directory.Exists(Path.Combine(PendingFolder, "safety")))
            throw new InvalidOperationException("Geri yükleme işlemi başlamış veya eksik görünüyor; güvenlik için klasör silinmedi.");
        Directory.Delete(PendingFolder, true);
    }

    /// <summary>
    /// ReadWrite without create means the destination must already exist; ApplyPendingRestore
    /// checks this before importing.
    /// </summary>
    private static void ImportSnapshot(string snapshot, string destination)
    {
        using var source = Connect(snapshot, SqliteOpenMode.ReadOnly);
        using var target = Connect(destination, SqliteOpenMode.ReadWrite);
        source.BackupDatabase(target);
    }

    /// <summary>
    /// Returns null when nothing is pending; otherwise it returns the folder where the safety
    /// copies were preserved.
    /// </summary>
    internal static string? ApplyPendingRestore()
    {
        RefuseIsolatedGuiFullBackupOperation();
        if (!Directory.Exists(PendingFolder)) return null;
        if (!File.Exists(Path.Combine(PendingFolder, "ready.flag")))
            throw new InvalidOperationException("Eksik geri yükleme hazırlığı var. Veri değiştirilmedi. Destek alın.");
        var newDb = Path.Combine(PendingFolder, "ralranor_veresiye.db"); var newAuth = Path.Combine(PendingFolder, "users_auth.db");
        Db.VerifyBackup(newDb); VerifyAuth(newAuth);
        if (!File.Exists(Db.DbPath) || !File.Exists(AuthPath))
            throw new InvalidOperationException("Mevcut veritabanlarından biri bulunamadı; güvenli geri yükleme durduruldu.");
        var safety = Path.Combine(PendingFolder, "safety");
        RequireFreeSpace(safety, RestoreSpaceRequirement(Db.DbPath, AuthPath, newDb, newAuth),
            "Geri yükleme güvenlik kopyaları");
        Directory.CreateDirectory(safety);
        var safetyDb = Path.Combine(safety, "ralranor_veresiye.db"); var safetyAuth = Path.Combine(safety, "users_auth.db");
        // Copies already taken are reused instead of making Snapshot throw on an existing
        // destination, so an interrupted run can be repeated. They are verified again either way.
        if (!File.Exists(safetyDb)) Snapshot(Db.DbPath, safetyDb);
        if (!File.Exists(safetyAuth)) Snapshot(AuthPath, safetyAuth);
        Db.VerifyBackup(safetyDb); VerifyAuth(safetyAuth);

        try
        {
            // Pools are cleared before and after the import so no pooled connection keeps an old
            // file handle.
            SqliteConnection.ClearAllPools();
            ImportSnapshot(newDb, Db.DbPath);
            ImportSnapshot(newAuth, AuthPath);
            SqliteConnection.ClearAllPools();
            // Doğrulama başarısız olursa eski veriler güvenlik kopyalarından geri alınır.
            Db.VerifyBackup(Db.DbPath);
            VerifyAuth(AuthPath);
        }
        catch (Exception ex)
        {
            // Eski verileri güvenlik kopyalarından geri yükle.
            Exception? rollbackEx = null;
            // Rollback repeats the forward steps using the safety copies as the source.
            try { SqliteConnection.ClearAllPools(); ImportSnapshot(safetyDb, Db.DbPath); ImportSnapshot(safetyAuth, AuthPath); SqliteConnection.ClearAllPools(); Db.VerifyBackup(Db.DbPath); VerifyAuth(AuthPath); }
            catch (Exception e) { rollbackEx = e; }
            // When rollback also fails, PendingFolder and its safety folder are left in place and
            // both exceptions are wrapped for the caller.
            if (rollbackEx != null) throw new IOException("KRİTİK: Geri yükleme başarısız, eski veriler otomatik geri alınamadı. Programı başlatmayın. Güvenlik klasörü: " + safety, new AggregateException(ex, rollbackEx));
            // The safety copies are moved out before PendingFolder is deleted, so they outlive it.
            var preserved = PreserveSafety(safety);
            Directory.Delete(PendingFolder, true);
            throw new IOException("Tam geri yükleme başarısız oldu; eski ticari ve kullanıcı verileri geri alındı. Güvenlik kopyası: " + preserved + ". Hata: " + ex.Message, ex);
        }
        var kept = PreserveSafety(safety);
        Directory.Delete(PendingFolder, true);
        return kept;
    }

    /// <summary>
    /// The timestamp with milliseconds plus a GUID keeps folder names unique; the moved folder's
    /// new path is returned to the caller.
    /// </summary>
    private static string PreserveSafety(string folder)
    {
        var root = Path.Combine(DataLocations.BackupDir, "TamGeriYuklemeGuvenlikKopyalari");
        Directory.CreateDirectory(root);
        var dest = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N"));
        Directory.Move(folder, dest);
        return dest;
    }

    /// <summary>
    /// Recent is true only when a restore is not pending, the status line parses, the recorded file
    /// still exists and was written under 7 days ago; a backup from 10 days ago returns false with
    /// the same text. Any exception yields false.
    /// </summary>
    internal static (bool Recent, string Text) Status()
    {
        if (Directory.Exists(PendingFolder)) return (false, "Tam geri yükleme bekliyor; program kapatılıp yeniden açılmalı.");
        if (!File.Exists(StatusFile)) return (false, "Parolalı tam sistem yedeği henüz alınmadı. Eski otomatik .db yedekleri kullanıcıları kapsamaz.");
        try
        {
            var value = File.ReadAllText(StatusFile).Trim();
            var separator = value.IndexOf('|');
            // The line is split at the first '|', and everything after it is taken as the path.
            if (separator < 0 || !DateTime.TryParse(value[..separator], out var at)) return (false, "Tam yedek bilgisi okunamadı.");
            var path = value[(separator + 1)..];
            if (!File.Exists(path)) return (false, "Son tam yedek seçilen konumda artık bulunamıyor.");
            return (DateTime.Now - at < TimeSpan.FromDays(7), "Son tam yedek: " + at.ToString("dd.MM.yyyy HH:mm") + "; şifreli dosya mevcut. Açılabilirliği yalnızca parola ile doğrulanabilir.");
        }
        catch (Exception ex) { return (false, "Tam yedek durumu okunamadı: " + ex.Message); }
    }
}
