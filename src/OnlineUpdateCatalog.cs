/*
 * Checks a remote update feed, downloads the package it names and probes a health endpoint, all
 * over HTTPS. CheckAsync reads a small JSON feed, validates it and returns a Release only when the
 * feed version is newer than the running one. DownloadVerifiedAsync takes that Release, streams
 * the package into a temp file while hashing it, and then hands the file to the signed-package
 * verifier. ProbeServerAsync is separate: it only reads a status document and builds a message.
 * Every address goes through SecureUri, and each call builds and disposes its own client from
 * CreateClient.
 */
using System.Text;
using System.Text.Json;

namespace RALRANOR.Veresiye;

static class OnlineUpdateCatalog
{
    internal const string FeedUrl = "";
    internal const string HealthUrl = "https://updates.example/updates/health.json";
    const long MaxBytes = 1024L * 1024L * 1024L;

    /// <summary>
    /// Accepts only absolute https addresses that have a host, no user info and the default port.
    /// An address with an explicit non-443 port, such as :8443, or with a user@ part throws here
    /// before any request is made.
    /// </summary>
    static Uri SecureUri(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? u) ||
            u.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(u.Host) ||
            u.UserInfo.Length != 0 || !u.IsDefaultPort)
            throw new InvalidOperationException("Yayın adresi yalnızca standart HTTPS (443) olabilir.");
        return u;
    }
    /// <summary>
    /// Cookies are off, so no state carries from one call to the next, and each caller disposes the
    /// client it gets.
    /// </summary>
    static HttpClient CreateClient()
    {
        // Redirects are rejected to prevent a trusted host from steering traffic elsewhere.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        client.Timeout = TimeSpan.FromMinutes(10);
        return client;
    }

    /// <summary>
    /// Reads the status document with an 8 KiB cap, checks its shape and returns a multi-line
    /// Turkish status text. It never fetches or installs a package.
    /// </summary>
    internal static async Task<string> ProbeServerAsync()
    {
        Uri healthUri = SecureUri(HealthUrl);
        using var client = CreateClient();
        using var response = await client.GetAsync(healthUri, HttpCompletionOption.ResponseHeadersRead);
        // A missing Content-Length counts as 0 and passes here, so the read loop below is what
        // actually enforces the cap.
        if (response.StatusCode != System.Net.HttpStatusCode.OK ||
            (response.Content.Headers.ContentLength ?? 0) > 8 * 1024)
            throw new InvalidDataException("Sunucu durum dosyasına erişilemedi.");

        using var stream = await response.Content.ReadAsStreamAsync();
        using var memory = new MemoryStream();
        var buffer = new byte[2048];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            // The size is checked before writing, so the buffer never holds more than 8192 bytes.
            // For example, 7000 bytes already buffered plus a 2048-byte read gives 9048, which
            // throws.
            if (memory.Length + read > 8 * 1024) throw new InvalidDataException("Durum yanıtı çok büyük.");
            memory.Write(buffer, 0, read);
        }

        // Malformed JSON makes Parse throw JsonException, which is not caught here and reaches the
        // caller.
        using var document = JsonDocument.Parse(memory.ToArray());
        JsonElement root = document.RootElement;
        // Every field must be present. service must equal the exact expected name, status must be
        // a string and updates_enabled must be a JSON boolean. A numeric service value makes
        // GetString throw InvalidOperationException instead of returning false.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("service", out JsonElement service) ||
            service.GetString() != "RALRANOR Cari Update" ||
            !root.TryGetProperty("status", out JsonElement status) ||
            status.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("updates_enabled", out JsonElement enabled) ||
            enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("Sunucu durum dosyası beklenen biçimde değil.");

        return "Sunucu bağlantısı başarılı.\n" +
               $"Servis: {service.GetString()}\n" +
               $"Sunucu durumu: {status.GetString()}\n" +
               $"Sunucuda güncelleme yayını: {(enabled.GetBoolean() ? "Açık (TEST istemcisinde kurulum yine kapalı)" : "Kapalı")}\n\n" +
               "Bu TEST sürümü hiçbir paket indirmez veya yüklemez.\n" +
               "Canlı imza anahtarı ve lisans güncelleme hakkı doğrulanmadan kurulum açılmayacak.";
    }

    /// <summary>
    /// Sha256 is stored upper-cased by CheckAsync.
    /// </summary>
    internal sealed record Release(Version Version, Uri PackageUri, string Sha256);
    /// <summary>
    /// Every property is nullable because the JSON may omit any of them, and CheckAsync rejects the
    /// missing ones.
    /// </summary>
    sealed class FeedDocument
    {
        public string? Product { get; set; }
        public string? Version { get; set; }
        public string? PackageUrl { get; set; }
        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Returns null when nothing is newer. It throws when the feed address is blank, the response
    /// is not 200, the body exceeds 32 KiB or any field is invalid.
    /// </summary>
    internal static async Task<Release?> CheckAsync(Version current)
    {
        if (string.IsNullOrWhiteSpace(FeedUrl))
            throw new InvalidOperationException("Güncelleme sunucusu henüz yapılandırılmadı. İmzalı dosyadan güncelleme kullanılabilir.");
        Uri feedUri = SecureUri(FeedUrl);
        using var client = CreateClient();
        using var response = await client.GetAsync(feedUri, HttpCompletionOption.ResponseHeadersRead);
        if (response.StatusCode != System.Net.HttpStatusCode.OK ||
            (response.Content.Headers.ContentLength ?? 0) > 32 * 1024)
            throw new InvalidDataException("Güncelleme sürüm bilgisi alınamadı.");
        using var incoming = await response.Content.ReadAsStreamAsync();
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await incoming.ReadAsync(buffer)) > 0)
        {
            if (memory.Length + read > 32 * 1024) throw new InvalidDataException("Sürüm bilgisi çok büyük.");
            memory.Write(buffer, 0, read);
        }
        // A body that is the JSON literal null deserializes to null, which is turned into an
        // exception here.
        var doc = JsonSerializer.Deserialize<FeedDocument>(memory.ToArray(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Sürüm bilgisi okunamadı.");
        // Sha256 must be exactly 64 hex characters, the length of a SHA-256 digest.
        // Version.TryParse needs two to four numeric parts, for example "1.5.0".
        if (doc.Product != "RALRANOR.Veresiye" || !Version.TryParse(doc.Version, out Version? available) ||
            string.IsNullOrWhiteSpace(doc.PackageUrl) || string.IsNullOrWhiteSpace(doc.Sha256) ||
            doc.Sha256.Length != 64 || !doc.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Sürüm bilgisi geçersiz.");
        // For example, current 1.4.2 and available 1.5.0 carry on, while equal versions return
        // null. Note that 1.4 sorts below 1.4.0 because its missing build number is -1.
        if (available <= current) return null;
        Uri packageUri = SecureUri(doc.PackageUrl);
        // The package host must match the feed host, ignoring case. AbsolutePath excludes the
        // query string, so "?x=.stsupdate" does not satisfy the extension check.
        if (!string.Equals(packageUri.Host, feedUri.Host, StringComparison.OrdinalIgnoreCase) ||
            !packageUri.AbsolutePath.EndsWith(".stsupdate", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Güncelleme paketi güvenilir yayın alanında değil.");
        return new Release(available, packageUri, doc.Sha256.ToUpperInvariant());
    }

    /// <summary>
    /// Returns the path of a temp file that has passed both checks, and the caller then owns that
    /// file. On any failure the file is deleted and the exception is rethrown.
    /// </summary>
    internal static async Task<string> DownloadVerifiedAsync(Release release, Version installedVersion)
    {
        // A fresh GUID name combined with FileMode.CreateNew means that an existing file at that
        // path makes the open throw rather than be overwritten.
        string destination = Path.Combine(Path.GetTempPath(), "RALRANOR-indirilen-" + Guid.NewGuid().ToString("N") + ".stsupdate");
        try
        {
            using var client = CreateClient();
            using var response = await client.GetAsync(release.PackageUri, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode != System.Net.HttpStatusCode.OK || (response.Content.Headers.ContentLength ?? 0) > MaxBytes)
                throw new InvalidDataException("İmzalı paket indirilemedi veya boyut sınırını aşıyor.");
            using var input = await response.Content.ReadAsStreamAsync();
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                // The running total is checked before the write, so no byte past MaxBytes reaches
                // the file.
                total += read;
                if (total > MaxBytes) throw new InvalidDataException("Güncelleme çok büyük.");
                await output.WriteAsync(buffer.AsMemory(0, read));
                hasher.AppendData(buffer, 0, read);
            }
            await output.FlushAsync();
            // The file is closed explicitly so its handle is released before Verify opens the same
            // path. The later using disposal is then a no-op.
            output.Close();
            string actual = Convert.ToHexString(hasher.GetHashAndReset());
            if (!actual.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new System.Security.Cryptography.CryptographicException("İndirilen paket özeti uyuşmuyor.");
            // The version inside the signed package must equal the one the feed announced. A
            // mismatch throws even when the hash matched.
            if (OfflineUpdatePackage.Verify(destination, installedVersion).Version != release.Version)
                throw new InvalidDataException("Sunucu sürümü ile imzalı paket sürümü farklı.");
            return destination;
        }
        catch
        {
            // A failing delete is swallowed so that the original exception is the one rethrown.
            try { File.Delete(destination); } catch { }
            throw;
        }
    }
}
