/*
 * Checks an update ZIP against a publisher key and then copies its declared files into a fresh
 * staging folder. Verify or VerifyIsolatedTestPackage must run first: it returns an Inspection
 * whose manifest drives Extract, and Extract assumes every listed entry exists. Verification reads
 * manifest.json and manifest.sig with a size cap and checks the signature before parsing the
 * manifest. It then validates each declared path, checks size and SHA-256 per file, and rejects
 * any ZIP entry the manifest does not declare. Extract hashes each written file again on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;

namespace RALRANOR.Veresiye;

/// <summary>
/// Verifies and stages signed offline ZIP updates. The embedded RSA key is the
/// publisher identity. Database, secret key, certificate, and backup files
/// are deliberately excluded so local data survives.
/// </summary>
internal static class OfflineUpdatePackage
{
    internal sealed class Manifest
    {
        public string Product { get; set; } = "";
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";
        public string PublishedUtc { get; set; } = "";
        public List<FileRecord> Files { get; set; } = [];
    }

    internal sealed class FileRecord
    {
        public string Path { get; set; } = "";
        public long Length { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Holds the parsed version, a description that is never null, and the verified manifest that
    /// Extract later walks.
    /// </summary>
    internal sealed record Inspection(Version Version, string Description, Manifest Contents);

    internal const string ProductId = "RALRANOR.Veresiye";

    /// <summary>
    /// Caps the archive file at 1 GiB on disk, each entry at 512 MiB, and the summed declared sizes
    /// at 2 GiB.
    /// </summary>
    internal const long MaxPackageBytes = 1024L * 1024 * 1024;

    internal const long MaxFileBytes = 512L * 1024 * 1024;

    internal const long MaxTotalBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Every path listed here must appear in the manifest, and matching ignores case.
    /// </summary>
    internal static readonly IReadOnlyList<string> RequiredLayout =
    [
        "app/RALRANOR.Veresiye.exe", "app/RALRANOR.Veresiye.dll", "app/RALRANOR.Veresiye.deps.json",
        "app/RALRANOR.Veresiye.runtimeconfig.json", "app/Updater/RALRANOR.Veresiye.Updater.dll",
        "app/Updater/RALRANOR.Veresiye.Updater.deps.json", "app/Updater/RALRANOR.Veresiye.Updater.runtimeconfig.json",
        "app/Updater/Microsoft.Data.Sqlite.dll", "app/Updater/SQLitePCLRaw.batteries_v2.dll",
        "app/Updater/SQLitePCLRaw.core.dll", "app/Updater/SQLitePCLRaw.provider.e_sqlite3.dll",
        "app/Updater/runtimes/win-x64/native/e_sqlite3.dll", "app/Microsoft.Data.Sqlite.dll",
        "app/SQLitePCLRaw.batteries_v2.dll", "app/SQLitePCLRaw.core.dll",
        "app/SQLitePCLRaw.provider.e_sqlite3.dll", "app/runtimes/win-x64/native/e_sqlite3.dll",
    ];

    /// <summary>
    /// Returns the path unchanged if it passes every rule and throws InvalidDataException
    /// otherwise, so callers can use the result directly as a ZIP entry name.
    /// </summary>
    static string CanonicalPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 240 || path.Contains('\\') ||
            path.StartsWith('/') || path.EndsWith('/') || path.Contains(':') || path.Any(char.IsControl))
            throw new InvalidDataException("Güvensiz güncelleme dosyası yolu.");
        // Rejects empty segments from doubled slashes, dot segments, and names ending in a dot or
        // space, which Windows would trim into a different file name.
        foreach (string segment in path.Split('/'))
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') ||
                segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("Güvensiz güncelleme dosyası adı.");
        // The prefix test ignores case, so a path starting with "APP/" passes and the [4..] slice
        // still strips exactly the prefix.
        if (!path.StartsWith("app/", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Güncelleme paketi beklenen klasörde değil.");
        var relative = path[4..];
        // Rejects hidden names at any depth, for example "app/.env" or "app/sub/.cache/x".
        if (relative.Length == 0 || relative.StartsWith(".") || relative.Contains("/."))
            throw new InvalidDataException("Güvensiz gizli dosya yolu.");
        // The && binds tighter than ||, so a .pem file is rejected unless it is exactly
        // Assets/license-public.pem, while every other listed extension is rejected outright.
        if (relative.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".stsbackup", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".stsupdate", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".pem", StringComparison.OrdinalIgnoreCase) &&
            !relative.Equals("Assets/license-public.pem", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".key", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".p12", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".p8", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".pkcs8", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Veri veya gizli anahtar dosyası güncellemede bulunamaz.");
        return path;
    }

    const string PublicKeySpkiBase64 =
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA1cE3ol8ci8pEzePcQRd62LXWULC9VRe6icnlXoJHY7QK5YT42yTRO5GWaHmhA/6G4rUnsi1v5RHB86/WIAUA9Pud/WcVsjjsa/0gztNOyN/T1TdP6N2n7PmJYToxcpGdET+q1a+ycawW3sDrl2PQBn5/t1N/yknLPmq0cxGzBAQehg2UJqTe/FqSm46NbG1/dAgvOt1pYLNu9sEKrbxAN4O0kht7BtvrevXDOhX6VIIz072utt4d05h2QqckPobkOGb74TWOmdDA+rgGZAOsxt841GALIMYKKdpOTWhOfrgV/0PtrdSQgjD4Le0J6wxr6wL9zouVf6iA95YuGHmNNY8JxjsFjfqHKBVuY3pBc5IR8EHn0/3JCzFJsy1ihKhZtyQRn/kZ5g7Fn/uNeH+KKorCDENs6i83qvv0FJHP38nPoea1odSsBNLOAHISanWDdoAT2RKkwrrD88HhXT188rb5cHhdZy/X9QB6ZZE2ZTb4i/88M45f4RUEZz0ziuSJAgMBAAE=";

    /// <summary>
    /// Uses the embedded key, while VerifyIsolatedTestPackage takes its key from the caller and
    /// otherwise runs the same checks.
    /// </summary>
    internal static Inspection Verify(string archivePath, Version installedVersion) =>
        VerifyCore(archivePath, installedVersion, PublicKeySpkiBase64);

    internal static Inspection VerifyIsolatedTestPackage(
        string archivePath, Version installedVersion, string ephemeralPublicKeySpkiBase64) =>
        VerifyCore(archivePath, installedVersion, ephemeralPublicKeySpkiBase64);

    static Inspection VerifyCore(string archivePath, Version installedVersion, string publicKeySpkiBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeySpkiBase64))
            throw new InvalidOperationException("Yayıncı doğrulama anahtarı ayarlanmamış.");
        if (!File.Exists(archivePath) || new FileInfo(archivePath).Length > MaxPackageBytes)
            throw new InvalidDataException("Paket bulunamadı veya izin verilen boyutu aşıyor.");
        using var zip = ZipFile.OpenRead(archivePath);
        if (zip.Entries.Count is < 3 or > 2100) throw new InvalidDataException("Güncelleme paketinin dosya sayısı hatalı.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names are compared without regard to case, so two entries differing only in case count
        // as duplicates; directory entries and backslash names are also refused.
        foreach (var entry in zip.Entries)
            if (!names.Add(entry.FullName) || entry.FullName.EndsWith('/') || entry.FullName.Contains('\\') || entry.Length > MaxFileBytes)
                throw new InvalidDataException("Yinelenen, klasör veya çok büyük ZIP girdisi.");

        var manifestEntry = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("Manifest yok.");
        var signatureEntry = zip.GetEntry("manifest.sig") ?? throw new InvalidDataException("İmza yok.");
        // The declared lengths are checked first, and ReadBounded then enforces the same limits on
        // the bytes actually read.
        if (manifestEntry.Length > 512 * 1024 || signatureEntry.Length > 1024)
            throw new InvalidDataException("Güncelleme üst veri boyutu geçersiz.");
        var manifestBytes = ReadBounded(manifestEntry, 512 * 1024);
        var signature = ReadBounded(signatureEntry, 1024);
        using (var rsa = RSA.Create())
        {
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            // The signature covers the raw manifest bytes, so any change to the file list or
            // hashes invalidates it before deserialization runs.
            if (!rsa.VerifyDataPss(manifestBytes, signature))
                throw new CryptographicException("Güncelleme paketinin yayıncı imzası geçersiz.");
        }

        var info = JsonSerializer.Deserialize<Manifest>(manifestBytes, new JsonSerializerOptions
        { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Manifest okunamadı.");
        // The version must be strictly newer: with 1.2.0 installed, "1.2.0" is rejected and
        // "1.2.1" is accepted.
        if (info.Product != ProductId || !Version.TryParse(info.Version, out var version) ||
            version <= installedVersion || info.Files is null || info.Files.Count is < 2 or > 2000)
            throw new InvalidDataException("Ürün, sürüm veya içerik bilgisi geçersiz. Daha yeni sürüm gerekir.");
        var records = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var record in info.Files)
        {
            var path = CanonicalPath(record.Path);
            // The hash must be exactly 64 hexadecimal characters in either case; a path listed
            // twice under different case is rejected as a duplicate.
            if (!records.Add(path) || record.Length < 0 || record.Length > MaxFileBytes || record.Sha256.Length != 64 ||
                !record.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Dosya listesi geçersiz.");
            var entry = zip.GetEntry(path) ?? throw new InvalidDataException("Manifest ve güncelleme içeriği uyuşmuyor.");
            if (entry.Length != record.Length)
                throw new InvalidDataException("Manifest ve güncelleme içeriği uyuşmuyor.");
            // The running total is checked after each record, so the package fails as soon as the
            // declared sizes pass 2 GiB.
            totalBytes = checked(totalBytes + record.Length);
            if (totalBytes > MaxTotalBytes) throw new InvalidDataException("Güncelleme içeriği çok büyük.");
            using var stream = entry.Open();
            // ToHexString gives uppercase, and the comparison ignores case so lowercase manifest
            // hashes still match.
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            if (!hash.Equals(record.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Güncelleme dosya özeti uyuşmuyor: " + path);
        }
        // Every record was found in the ZIP and both sets are unique, so equal counts mean the
        // only undeclared entries are manifest.json and manifest.sig; updater files placed
        // directly under app/ are also refused.
        if (!RequiredLayout.All(records.Contains) ||
            records.Any(p => p.StartsWith("app/RALRANOR.Veresiye.Updater.", StringComparison.OrdinalIgnoreCase)) ||
            names.Count != records.Count + 2)
            throw new InvalidDataException("Güncelleme paketi eksik veya bildirilmeyen dosyalar içeriyor.");
        return new(version, info.Description ?? "", info);
    }

    static byte[] ReadBounded(ZipArchiveEntry entry, int limit)
    {
        using var stream = entry.Open();
        using var result = new MemoryStream();
        var buffer = new byte[32 * 1024];
        int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checks before writing, so the result may reach the limit exactly but never exceed
            // it; with a limit of 1024, reads of 1000 and then 30 bytes throw.
            if (result.Length + count > limit)
                throw new InvalidDataException("Girdi boyutu sınırı aşıldı.");
            result.Write(buffer, 0, count);
        }
        return result.ToArray();
    }

    internal static void Extract(Inspection info, string archivePath, string stagingDirectory)
    {
        // Requires a new staging folder, and FileMode.CreateNew likewise refuses to overwrite any
        // file inside it.
        if (Directory.Exists(stagingDirectory)) throw new IOException("Güncelleme hazırlık klasörü önceden var.");
        Directory.CreateDirectory(stagingDirectory);
        // The trailing separator stops a sibling folder such as "staging2" from passing the prefix
        // check for "staging".
        var root = Path.GetFullPath(stagingDirectory) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archivePath);
        foreach (var record in info.Contents.Files)
        {
            // The null-forgiving operator relies on Verify having found every record's path in
            // this same archive.
            var entry = zip.GetEntry(record.Path)!;
            var relative = CanonicalPath(record.Path)[4..].Replace('/', Path.DirectorySeparatorChar);
            var output = Path.GetFullPath(Path.Combine(stagingDirectory, relative));
            if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Hedef klasör dışına dosya yazılamaz.");
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            using (var input = entry.Open()) using (var destination = new FileStream(output, FileMode.CreateNew,
                FileAccess.Write, FileShare.None)) input.CopyTo(destination);
            // Hashing the written file catches changes between verification and copying, because
            // the archive is opened a second time here.
            using var stream = File.OpenRead(output);
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(record.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Kopyalanan dosya doğrulanamadı.");
        }
    }
}
