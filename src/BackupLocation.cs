/*
 * Chooses where backups go: the default backup folder, unless a preference file in the data root
 * names another folder, which must be a fully qualified non-UNC path. Validate keeps a custom
 * folder apart from the data, app, Windows and Program Files folders and from reparse points.
 * RequireAvailable applies that check before each backup. Save checks writability and replaces the
 * preference file in one rename.
 */
namespace RALRANOR.Veresiye;

/// <summary>Program ve veri klasörüyle cakismayan harici yedek secimi.</summary>
internal static class BackupLocation
{
    /// <summary>
    /// Its absence means the default folder, and test mode ignores it.
    /// </summary>
    static string Preference => Path.Combine(DataLocations.Root, "backup-location.b503.txt");
    internal static string Selected
    {
        get
        {
            if (DataLocations.IsTestMode || !File.Exists(Preference)) return DataLocations.BackupDir;
            var text = File.ReadAllText(Preference).Trim();
            // Paths starting with two backslashes (UNC) are refused here as in Validate.
            if (!Path.IsPathFullyQualified(text) || text.StartsWith("\\\\", StringComparison.Ordinal)) throw new IOException("Yedekleme konumu geçersiz; Ayarlar bölümünden yeniden seçin.");
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(text));
        }
    }
    /// <summary>
    /// Reads the preference file on every call, so it throws when the stored path is invalid.
    /// </summary>
    internal static bool IsCustom => !string.Equals(Selected, DataLocations.BackupDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appending a separator stops a sibling such as C:\Data2 from counting as under C:\Data.
    /// </summary>
    static bool Under(string path, string parent) => string.Equals(path, parent, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    static string Validate(string value)
    {
        if (!Path.IsPathFullyQualified(value) || value.StartsWith("\\\\", StringComparison.Ordinal)) throw new IOException("Yerel veya harici disk üzerinde tam bir klasör seçin.");
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)); var root = Path.GetPathRoot(path);
        // A drive root alone is refused: D:\ stays D:\ after trimming and equals its root.
        if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(path)) throw new IOException("Yedekleme klasörü bulunamadı veya disk kökü seçildi.");
        var data = Path.GetFullPath(DataLocations.Root); var app = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // Checked in both directions, so the backup folder may neither sit inside the data or app
        // folder nor contain them.
        if (Under(path, data) || Under(data, path) || Under(path, app) || Under(app, path)
            || new[] { windows, pf, pf86 }.Any(x => !string.IsNullOrWhiteSpace(x) && Under(path, x)))
            throw new IOException("Program/veri klasöründen ayrı bir yedek klasörü seçin.");
        var drive = new DriveInfo(root!);
        // Only ready fixed or removable drives pass; network and optical drives fail.
        if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)) throw new IOException("Yedek diski erişilebilir değil.");
        // Every ancestor up to the root is checked, so a junction anywhere in the path is refused.
        for (var current = new DirectoryInfo(path); current != null; current = current.Parent)
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Bağlantılı klasör kullanılamaz.");
        return path;
    }
    internal static string RequireAvailable()
    {
        // The default folder is created on demand and not validated.
        if (!IsCustom) { Directory.CreateDirectory(DataLocations.BackupDir); return DataLocations.BackupDir; }
        var root = Validate(Selected); var auto = Path.Combine(root, "OtomatikYedekler");
        // Validate checks only the root and its ancestors, so this covers an OtomatikYedekler
        // subfolder that is itself a link.
        if (Directory.Exists(auto) && (File.GetAttributes(auto) & FileAttributes.ReparsePoint) != 0) throw new IOException("Otomatik yedek klasörü bağlantı olamaz.");
        return root;
    }
    internal static string RestoreStartFolder()
    {
        // Any failure falls back to the default folder so a restore dialog can still open.
        try { return RequireAvailable(); }
        catch { Directory.CreateDirectory(DataLocations.BackupDir); return DataLocations.BackupDir; }
    }
    internal static void Save(string? path)
    {
        AuthService.RequireAdmin();
        if (DataLocations.IsTestMode) throw new InvalidOperationException("İzole testte dış yedek konumu kapalıdır.");
        if (path == null) { File.Delete(Preference); return; }
        var folder = Validate(path); var probe = Path.Combine(folder, ".ralranor-write-test-" + Guid.NewGuid().ToString("N"));
        // Proves the folder is writable using a file that is removed on close; Flush(true) pushes
        // the byte to disk.
        using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose)) { stream.WriteByte(1); stream.Flush(true); }
        var temp = Preference + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writing a temporary file and renaming it over the preference means a reader never sees a
        // half-written path; the finally removes the temp file if the move failed.
        try { File.WriteAllText(temp, folder, System.Text.Encoding.UTF8); File.Move(temp, Preference, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
