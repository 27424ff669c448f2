/*
 * Works out where the program's data lives and offers an admin-only dialog that checks and
 * maintains that data. DataLocations starts from a test folder given on the command line or from
 * the installed folder. A marker file there can point the data root elsewhere, and every data,
 * backup and log folder is derived from that root. The marker text is read once and cached, so
 * every call that changes the root or the test folder clears the cache. DataMaintenance builds a
 * read-only report on the databases, disk and backups and shows it in a dialog. Its buttons rerun
 * the checks, optimize after a safety backup, or move old logs into an archive.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace RALRANOR.Veresiye;

static class DataLocations
{
    /// <summary>
    /// Shared machine-wide install folder. ValidateTestRoot also refuses any test folder that
    /// overlaps it.
    /// </summary>
    static readonly string InstalledRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALRANOR", "Veresiye");
    /// <summary>
    /// Per-user location, used as OldUserDataDir outside test mode and, like InstalledRoot, barred
    /// as a test folder.
    /// </summary>
    static readonly string InstalledOldUserRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALRANOR", "Veresiye");
    /// <summary>
    /// Set only by ConfigureTestRoot; non-null means test mode.
    /// </summary>
    static string? configuredTestRoot;
    static readonly string DefaultRoot = InstalledRoot;
    internal static bool IsTestMode => configuredTestRoot is not null;
    /// <summary>
    /// Marker text wins when it is non-empty. A marker holding "D:\Data\RALRANOR\Veresiye" makes
    /// that the root, while a missing or blank marker trims to "" and falls back to ConfigRoot.
    /// </summary>
    internal static string Root => ChosenRoot() is { Length: > 0 } chosen ? chosen : ConfigRoot;
    /// <summary>
    /// The installed (or test) folder. It keeps the marker file that names a data root chosen in the
    /// settings; without the marker it is the data root itself.
    /// </summary>
    internal static string ConfigRoot => configuredTestRoot ?? DefaultRoot;
    /// <summary>
    /// Lives in ConfigRoot, so a test folder has its own marker and never reads the installed one.
    /// </summary>
    internal static string RootMarkerPath => Path.Combine(ConfigRoot, "veri-konumu.txt");
    internal static string Database => Db.DbPath;
    static string? chosenRoot;
    /// <summary>
    /// Read once and cached, including "" for no marker. Later edits to the file are not seen until
    /// a setter clears chosenRoot.
    /// </summary>
    static string ChosenRoot() => chosenRoot ??= File.Exists(RootMarkerPath) ? File.ReadAllText(RootMarkerPath).Trim() : "";
    /// <summary>
    /// The data goes into the brand folders under the chosen folder. With copy on, the current data
    /// is copied there first (files already there are kept) and the copied database is verified;
    /// only then is the marker written.
    /// </summary>
    internal static void SetRootAndCopyIfRequested(string folder, bool copy = true)
    {
        // The brand folders are always appended, so picking "E:\" gives "E:\RALRANOR\Veresiye".
        var target = Path.Combine(Path.GetFullPath(folder), "RALRANOR", "Veresiye");
        // Copies from the current Root while it still resolves to the old location. If the copy or
        // its verification throws, the marker is not written and the root stays unchanged.
        if (copy) CopyRoot(Root, target);
        Directory.CreateDirectory(ConfigRoot);
        File.WriteAllText(RootMarkerPath, target);
        // Clears the cache so the next Root read picks up the new marker.
        chosenRoot = null;
    }
    internal static void ResetRootAndCopyIfRequested(bool copy)
    {
        // Captured before the marker is deleted, because afterwards Root falls back to ConfigRoot.
        var old = Root;
        File.Delete(RootMarkerPath);
        chosenRoot = null;
        if (copy) CopyRoot(old, Root);
    }
    static void CopyRoot(string from, string to)
    {
        from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from));
        // Copying onto the same folder, or from a folder that does not exist, does nothing and
        // skips verification too.
        if (from.Equals(to, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(from)) return;
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Keeps the path relative to the source. With from "C:\A", the file "C:\A\Data\x.db"
            // lands at to + "Data\x.db".
            var dest = Path.Combine(to, file.Substring(from.Length + 1));
            // Journal files are left behind: each .db file is copied with SQLite's online backup.
            if (File.Exists(dest) || file.EndsWith("-wal") || file.EndsWith("-shm") || file.EndsWith("-journal")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Other files are copied byte for byte. Databases go through the backup API so the
            // copy is a consistent snapshot even while the source is open.
            if (!file.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) { File.Copy(file, dest); continue; }
            // Pooling is off so both files are released when the connections are disposed.
            using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            using var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dest, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
            source.Open(); copy.Open(); source.BackupDatabase(copy);
        }
        // Only the main commercial database, matched by Db.DbPath's file name under Data, is
        // verified. A failure throws to the caller.
        var database = Path.Combine(to, "Data", Path.GetFileName(Db.DbPath));
        if (File.Exists(database)) Db.VerifyBackup(database);
    }
    internal static string DataDir => Path.Combine(Root, "Data");
    internal static string BackupDir => Path.Combine(Root, "Yedekler");
    internal static string LogDir => Path.Combine(Root, "Loglar");
    internal static string OldUserDataDir => IsTestMode ? Path.Combine(Root, "OldUserData") : InstalledOldUserRoot;
    /// <summary>
    /// Mutex name is derived from the root path. Two test instances on different folders can run
    /// side by side, while a second one on the same folder is blocked; the first 24 hex characters
    /// of the SHA-256 are used.
    /// </summary>
    static string TestMutexName => "Local\\RALRANOR.Veresiye.SingleInstance.TEST." +
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(Root).ToUpperInvariant()))).Substring(0, 24);
    internal static string InstanceMutexName => IsTestMode ? TestMutexName : @"Local\RALRANOR.Veresiye.SingleInstance";

    internal static string ValidateTestRoot(string path)
    {
        // Relative or blank paths are rejected before any normalizing.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidOperationException("Test veri dizini tam bir klasör yolu olmalıdır.");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Rejects a folder equal to, inside, or containing either installed location, ignoring
        // case. "C:\ProgramData" fails because it contains InstalledRoot.
        foreach (var forbidden in new[] { InstalledRoot, InstalledOldUserRoot })
        {
            var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(forbidden));
            if (full.Equals(source, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || source.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Test dizini kurulu programın veri klasörüyle çakışamaz.");
        }
        // A bare drive root or a path naming an existing file is refused, so tests get a folder of
        // their own.
        if (full == Path.GetPathRoot(full) || File.Exists(full)) throw new InvalidOperationException("Test için ayrı bir klasör seçin.");
        return full;
    }

    internal static void ConfigureTestRoot(string[] args)
    {
        // The flag is matched ignoring case, and the next argument is its value.
        var index = Array.FindIndex(args, a => a.Equals("--test-data", StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        if (index + 1 >= args.Length) throw new InvalidOperationException("--test-data için bir klasör yolu belirtin.");
        configuredTestRoot = ValidateTestRoot(args[index + 1]);
        // Drops any marker text cached from the installed folder so the test folder's own marker
        // is read.
        chosenRoot = null;
    }
}

static class DataMaintenance
{
    /// <summary>
    /// Opens read-only with pooling off. An integrity failure is reported first; foreign keys are
    /// checked only when integrity is "ok", and any row returned counts as a violation.
    /// </summary>
    static string CheckSqlite(string path)
    {
        if (!File.Exists(path)) return "BULUNAMADI";
        var csb = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var cn = new SqliteConnection(csb.ToString()); cn.Open();
        using var cmd = cn.CreateCommand(); cmd.CommandText = "PRAGMA integrity_check";
        var ok = string.Equals(Convert.ToString(cmd.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase);
        if (!ok) return "HATA: SQLite bütünlük kontrolü başarısız";
        using var fk = cn.CreateCommand(); fk.CommandText = "PRAGMA foreign_key_check";
        using var r = fk.ExecuteReader();
        return r.Read() ? "UYARI: yabancı anahtar ihlali" : "SAĞLAM";
    }

    static string FileSummary(string path)
    {
        if (!File.Exists(path)) return "BULUNAMADI";
        var fi = new FileInfo(path);
        // Size in binary megabytes: 3,145,728 bytes shows as "3.00 MB".
        return $"{fi.Length / 1024.0 / 1024.0:N2} MB  •  Son değişiklik: {fi.LastWriteTime:dd.MM.yyyy HH:mm}";
    }

    static string PermissionOverview()
    {
        var users = AuthService.ListUsers();
        var rows = new List<string>();
        // Only PERSONEL accounts are listed. Stored keys are split into those still in
        // PermissionKeys and unknown leftovers, which are counted separately.
        foreach (var user in users.Where(x => x.Role == "PERSONEL"))
        {
            var perms = AuthService.GetPermissions(user.Id);
            var valid = perms.Where(x => AuthService.PermissionKeys.Contains(x)).ToArray();
            var extra = perms.Except(AuthService.PermissionKeys).ToArray();
            rows.Add($"  {user.Username} ({(user.Active ? "aktif" : "pasif")}): {valid.Length}/{AuthService.PermissionKeys.Length} yetki" + (extra.Length > 0 ? $"  •  {extra.Length} tanınmayan eski yetki" : ""));
        }
        return rows.Count == 0 ? "Personel hesabı bulunamadı." : string.Join(Environment.NewLine, rows);
    }

    /// <summary>
    /// Reads only. Disk-info errors are caught here, but database or permission errors propagate to
    /// Refresh, which shows the message instead of the report.
    /// </summary>
    static string CheckReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("RALRANOR VERESİYE — VERİ BAKIM / DOĞRULAMA");
        sb.AppendLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        sb.AppendLine();
        sb.AppendLine("Ticari veritabanı: " + CheckSqlite(Db.DbPath));
        sb.AppendLine("Kullanıcı veritabanı: " + CheckSqlite(FullSystemBackup.AuthPath));
        sb.AppendLine("Veri konumu: " + Db.DataDir);
        sb.AppendLine("Ticari dosya: " + FileSummary(Db.DbPath));
        sb.AppendLine("Kullanıcı dosyası: " + FileSummary(FullSystemBackup.AuthPath));
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(Db.DataDir));
            if (!string.IsNullOrWhiteSpace(root))
            {
                var drive = new DriveInfo(root);
                if (drive.IsReady) sb.AppendLine($"Diskte boş alan: {drive.AvailableFreeSpace / 1024.0 / 1024 / 1024:N2} GB");
            }
        }
        catch (Exception)
        {
            sb.AppendLine("Disk bilgisi: okunamadı (veriler etkilenmedi)");
        }
        sb.AppendLine();
        sb.AppendLine("KULLANICI / YETKİ ÖZETİ (YALNIZCA YÖNETİCİ)");
        sb.AppendLine(PermissionOverview());
        sb.AppendLine();

        var directory = AutomaticBackup.Folder;
        // The newest automatic backup by last-write time is the only one verified.
        var latest = (Directory.Exists(directory) ? Directory.GetFiles(directory, "RALRANOR-Veresiye-*.db") : [])
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        if (latest is null) sb.AppendLine("Otomatik .db yedeği: BULUNAMADI");
        else
        {
            try { Db.VerifyBackup(latest); sb.AppendLine("Son otomatik yedek: SAĞLAM — " + Path.GetFileName(latest)); sb.AppendLine("Yedek tarihi: " + File.GetLastWriteTime(latest).ToString("dd.MM.yyyy HH:mm")); }
            catch (Exception ex) { sb.AppendLine("Son otomatik yedek: HATA — " + ex.Message); }
        }
        sb.AppendLine();
        sb.AppendLine("Bu kontrol hiçbir cari, satış, stok veya kullanıcı kaydını değiştirmez.");
        return sb.ToString();
    }

    internal static void Show(Form owner)
    {
        // Non-admins get a message and no dialog.
        if (!AuthService.IsAdmin)
        {
            RalranorDialogs.Show(owner, "Veri bakımı yalnızca yöneticiye açıktır.", "RALRANOR Veresiye");
            return;
        }
        using var form = new Form { Text = "RALRANOR Veresiye | Veri Bakım ve Yedek Doğrulama", Font = owner.Font, Size = new Size(830, 570), MinimumSize = new Size(650, 460), BackColor = Color.White, StartPosition = FormStartPosition.CenterParent };
        var report = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10F), BackColor = Color.FromArgb(246, 250, 255) };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 92, AutoScroll = true, WrapContents = true, Padding = new Padding(7) };
        // Replaces the whole report text, so a failed check shows only the error message.
        void Refresh()
        {
            try { report.Text = CheckReport(); }
            catch (Exception ex) { report.Text = "Kontrol tamamlanamadı: " + ex.Message; }
        }
        // Buttons are added to the toolbar in call order, which sets their on-screen order.
        Button Action(string label, EventHandler action)
        {
            var button = new Button { Text = label, Width = 174, Height = 36, Margin = new Padding(3), BackColor = Color.FromArgb(235, 243, 255), ForeColor = Color.FromArgb(24, 46, 81), FlatStyle = FlatStyle.Flat };
            button.Click += action;
            toolbar.Controls.Add(button);
            return button;
        }
        Action("Yeniden Kontrol Et", (_, _) => Refresh());
        Action("İndeksleri Optimize Et", (_, _) =>
        {
            if (RalranorDialogs.Show(form, "Optimizasyondan önce doğrulanmış ticari yedek alınacak. Hiçbir cari, satış veya stok kaydı silinmeyecek. Devam edilsin mi?",
                "Veri Bakımı", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // Stops before the backup when there is no live database, so nothing is created.
                if (!File.Exists(Db.DbPath)) throw new FileNotFoundException("Aktif ticari veritabanı bulunamadı.");
                Directory.CreateDirectory(DataLocations.BackupDir);
                // The timestamp plus a GUID keeps the name unique even for two runs within one
                // second.
                var safetyPath = Path.Combine(DataLocations.BackupDir, "bakim-oncesi-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".db");
                Db.Backup(safetyPath);
                using var cn = Db.Open(); using var cmd = cn.CreateCommand();
                cmd.CommandText = "PRAGMA optimize"; cmd.ExecuteNonQuery();
                RalranorDialogs.Show(form, "Optimizasyon tamamlandı. Güvenlik yedeği:\n" + safetyPath, "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Refresh();
            }
            catch (Exception ex) { RalranorDialogs.Show(form, "Bakım uygulanmadı: " + ex.Message, "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        });
        Action("Eski Logları Arşivle", (_, _) =>
        {
            try
            {
                var folder = DataLocations.LogDir;
                var old = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.log")
                    .Where(x => File.GetLastWriteTimeUtc(x) < DateTime.UtcNow.AddDays(-90)).ToArray() : Array.Empty<string>();
                if (old.Length == 0) { RalranorDialogs.Show(form, "90 günden eski .log dosyası bulunamadı.", "RALRANOR | Bilgi"); return; }
                if (RalranorDialogs.Show(form, old.Length.ToString() + " eski .log dosyası silinmeden arşive taşınacak. Kullanıcı güvenlik olayları veritabanına dokunulmayacak. Onaylıyor musunuz?",
                    "Log Arşivi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var dest = Path.Combine(DataLocations.BackupDir, "LogArsiv");
                Directory.CreateDirectory(dest);
                int moved = 0;
                foreach (var src in old)
                {
                    // The GUID suffix keeps names unique in the shared archive folder. Files are
                    // moved, not deleted; an error partway leaves the earlier files already moved.
                    var target = Path.Combine(dest, Path.GetFileNameWithoutExtension(src) + "-" + Guid.NewGuid().ToString("N") + ".log");
                    File.Move(src, target);
                    moved++;
                }
                RalranorDialogs.Show(form, moved.ToString() + " log arşivlendi:\n" + dest, "RALRANOR | Bilgi");
                Refresh();
            }
            catch (Exception ex) { RalranorDialogs.Show(form, "Log arşivleme tamamlanamadı: " + ex.Message, "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        });
        Action("Kapat", (_, _) => form.Close());
        form.Controls.Add(report); form.Controls.Add(toolbar);
        // The report is built on Shown, so the dialog appears before the checks run.
        form.Shown += (_, _) => Refresh();
        form.ShowDialog(owner);
    }
}
