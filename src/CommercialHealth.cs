/*
 * Runs a fixed sequence of health checks and collects each one as a named pass/fail entry with a
 * detail message. The checks cover the commercial SQLite file, the data folder, the user database,
 * the automatic backup, the finance audit, the full-system backup, the data path and the license.
 * The local Add function appends to the shared checks list, so entries appear in call order.
 * Database checks run only when the file exists. The database, data-folder and automatic-backup
 * groups each catch their exceptions and record them as a failed entry rather than ending the run.
 */
using Microsoft.Data.Sqlite;
using System.IO;

namespace RALRANOR.Veresiye;

internal static class CommercialHealth
{
    internal static List<CommercialCheck> Run()
    {
        var checks = new List<CommercialCheck>();
        // The first entry reports whether the file exists and, if it does, its size in bytes with
        // thousands separators.
        Add("Ticari veritabanı", File.Exists(Db.DbPath), File.Exists(Db.DbPath) ? $"SQLite dosyası mevcut; {new FileInfo(Db.DbPath).Length:N0} bayt" : "ralranor_veresiye.db bulunamadı.");
        if (File.Exists(Db.DbPath))
        {
            try
            {
                // The file is opened read-only, so the checks cannot change it. With pooling off,
                // disposing the connection releases the file instead of keeping it in a pool.
                using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Db.DbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                conn.Open();
                using (var c = conn.CreateCommand())
                {
                    // quick_check returns the single value "ok" when it finds no problems.
                    // Otherwise ExecuteScalar yields the first reported error, which becomes the
                    // detail text.
                    c.CommandText = "PRAGMA quick_check";
                    var result = Convert.ToString(c.ExecuteScalar()) ?? "";
                    Add("SQLite bütünlük kontrolü", result == "ok", result == "ok" ? "Veritabanı sayfaları tutarlı." : "SQLite: " + result);
                }
                using (var c = conn.CreateCommand())
                {
                    c.CommandText = "PRAGMA foreign_key_check";
                    using var r = c.ExecuteReader();
                    // foreign_key_check returns one row per violation, so an empty result means
                    // every reference resolves.
                    var ok = !r.Read();
                    Add("İlişkisel veri kontrolü", ok, ok ? "Yabancı anahtar ihlali tespit edilmedi." : "Tablolar arasında bozuk bağlantı bulundu.");
                }
                // The comparison ignores case because SQLite table names are case-insensitive.
                var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var c = conn.CreateCommand())
                {
                    c.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                    using var r = c.ExecuteReader();
                    while (r.Read()) tables.Add(r.GetString(0));
                }
                var missing = Db.RequiredCommercialTables.Where(x => !tables.Contains(x)).ToArray();
                Add("Cari / satış / stok tabloları", missing.Length == 0, missing.Length == 0 ? "Tüm temel ticari tablolar mevcut." : "Eksik: " + string.Join(", ", missing));
                // Any table whose name starts with service_ or technical_ fails the separation
                // check, and the detail lists those tables.
                var serviceTables = tables.Where(x => x.StartsWith("service_", StringComparison.OrdinalIgnoreCase) || x.StartsWith("technical_", StringComparison.OrdinalIgnoreCase)).ToArray();
                Add("Ticari verinin ayrılığı", serviceTables.Length == 0, serviceTables.Length == 0 ? "Ana ticari veritabanında servis tablosu yok." : "Ana veritabanında beklenmeyen tablolar var: " + string.Join(", ", serviceTables));
                // The count and stock queries run only when no required table is missing, so a
                // partial schema adds no SQL error entries here.
                if (missing.Length == 0)
                {
                    using var c = conn.CreateCommand();
                    c.CommandText = "SELECT (SELECT COUNT(*) FROM cariler), (SELECT COUNT(*) FROM urunler), (SELECT COUNT(*) FROM satislar)";
                    using var r = c.ExecuteReader();
                    if (r.Read()) Add("Kayıt sayıları", true, $"Cari: {r.GetInt64(0):N0} · Ürün: {r.GetInt64(1):N0} · Satış: {r.GetInt64(2):N0}");
                    using var negative = conn.CreateCommand();
                    // Only active products (aktif = 1) with a stok_milli below zero are counted.
                    negative.CommandText = "SELECT COUNT(*) FROM urunler WHERE stok_milli < 0 AND aktif = 1";
                    var negativeCount = Convert.ToInt64(negative.ExecuteScalar());
                    Add("Eksi stok kontrolü", negativeCount == 0, negativeCount == 0 ? "Aktif ürünlerde eksi stok yok." : $"{negativeCount} aktif üründe eksi stok var; stok hareketlerini inceleyin.");
                }
            }
            catch (Exception ex) { Add("Veritabanını okuma", false, ex.Message); }
        }
        try
        {
            Directory.CreateDirectory(Db.DataDir);
            // A GUID in "N" format gives a unique hidden file name, so the probe cannot overwrite
            // or collide with real data.
            var probe = Path.Combine(Db.DataDir, ".ralranor-writecheck-" + Guid.NewGuid().ToString("N"));
            // The finally block removes the probe even if creating or closing it throws. Any
            // exception still reaches the catch and records a failed access entry.
            try { using var fs = File.Create(probe); }
            finally { if (File.Exists(probe)) File.Delete(probe); }
            Add("Veri klasörü erişimi", true, "Veri klasörüne yazma izni var.");
        }
        catch (Exception ex) { Add("Veri klasörü erişimi", false, ex.Message); }
        var userDb = Path.Combine(Db.DataDir, "users_auth.db");
        Add("Kullanıcı kayıtları", File.Exists(userDb), File.Exists(userDb) ? "Ayrı kullanıcı veritabanı mevcut. Yalnızca parolalı Tam Sistem Yedeğine dahil edilir." : "users_auth.db bulunamadı; kullanıcı hesaplarını kontrol edin.");
        try
        {
            var folder = AutomaticBackup.Folder;
            // The newest matching backup is picked by UTC last-write time. latest is null when the
            // folder is missing or holds no match.
            var latest = Directory.Exists(folder) ? Directory.GetFiles(folder, "RALRANOR-Veresiye-*.db").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
            if (latest == null) Add("Otomatik yedek", false, "Yedek bulunamadı. Yedeklemeyi ve dış ortama kopyalamayı kontrol edin.");
            else
            {
                var verified = true; string err = "";
                try { Db.VerifyBackup(latest); } catch (Exception ex) { verified = false; err = ex.Message; }
                // A backup counts as fresh if it was written within the last 24 local hours. For
                // example, at 10:00 today a backup from 09:59 yesterday is stale.
                var age = File.GetLastWriteTime(latest); var fresh = age >= DateTime.Now.AddDays(-1);
                // The entry passes only when the backup is both verified and fresh. A verification
                // error takes priority in the detail text over the age message.
                Add("Otomatik yedek", verified && fresh, verified ? $"Son yedek: {age:dd.MM.yyyy HH:mm}; {(fresh ? "güncel." : "24 saatten eski.")}" : "Son yedek doğrulanamadı: " + err);
            }
        }
        catch (Exception ex) { Add("Otomatik yedek", false, ex.Message); }
        // Finance audit results are appended as they come, without going through Add and without a
        // surrounding catch.
        checks.AddRange(CommercialFinanceAudit.Run());
        var full = FullSystemBackup.Status(); Add("Tam sistem yedeği", full.Recent, full.Text);
        Add("Güncelleme", false, "Bu adayda güncelleme devre dışı; ticari dağıtım henüz onaylanmadı.");
        // The check passes when the data path starts with the expected base directory, compared
        // case-insensitively.
        Add("Veri klasörü konumu", Db.DataDir.StartsWith(DataLocations.DataDir, StringComparison.OrdinalIgnoreCase), $"Veri yolu: {Db.DataDir}. Program Files içinde canlı veri tutulmamalı.");
        Add("Lisans", LicenseService.HasValidLicense(out var licenseReason), licenseReason);
        return checks;
        // Add is a local function that captures checks, which is why it can be called above its
        // declaration.
        void Add(string name, bool passed, string detail) => checks.Add(new(name, passed, detail));
    }
}
