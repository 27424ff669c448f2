/*
 * Copies the database into an OtomatikYedekler subfolder of the chosen backup location at startup
 * and at exit, with one lock so only one snapshot runs at a time. A snapshot first targets a
 * per-day file name for its kind. Retries use timestamped names with a random suffix. After each
 * success on the default location, only the newest twenty matching files are kept. Failures do not
 * propagate: the message goes to LastError and to a log file, and the call returns false.
 */
namespace RALRANOR.Veresiye;

internal static class AutomaticBackup
{
    private static readonly object Sync = new();
    /// <summary>
    /// Reset to null at the start of each snapshot, so after a call it holds only that call's
    /// failure, stamped with local time.
    /// </summary>
    internal static string? LastError { get; private set; }
    /// <summary>
    /// Built from Selected only; CreateSnapshot derives its folder from RequireAvailable so a
    /// custom location is validated first.
    /// </summary>
    internal static string Folder => Path.Combine(BackupLocation.Selected, "OtomatikYedekler");

    /// <summary>
    /// Startup snapshots are once per day: on the default location, an existing day file for ACILIS
    /// that passes verification makes the call a no-op.
    /// </summary>
    internal static bool CreateOnStartup() => CreateSnapshot("ACILIS", true);

    /// <summary>
    /// Exit snapshots are taken on every call; a second exit on the same day gets a timestamped
    /// name because the day file already exists.
    /// </summary>
    internal static bool CreateOnExit() => CreateSnapshot("KAPANIS", false);

    private static bool CreateSnapshot(string kind, bool oncePerDay)
    {
        lock (Sync)
        {
            LastError = null;
            try
            {
                // No database yet means nothing to copy, which counts as success.
                if (!File.Exists(Db.DbPath)) return true;

                var folder = Path.Combine(BackupLocation.RequireAvailable(), "OtomatikYedekler");
                Directory.CreateDirectory(folder);

            var dayPath = Path.Combine(folder, $"RALRANOR-Veresiye-{DateTime.Now:yyyy-MM-dd}-{kind}.db");
                // With a custom location a startup snapshot is always written; a day file that
                // fails verification is not reused, and a new copy is made under a timestamped
                // name.
                if (!BackupLocation.IsCustom && oncePerDay && File.Exists(dayPath) && IsValidBackup(dayPath)) return true;

                for (var attempt = 0; attempt < 3; attempt++)
                {
                    // The day name is used only on the first try and only if free, so an existing
                    // day file is never overwritten.
                    var target = attempt == 0 && !File.Exists(dayPath)
                        ? dayPath
                        : Path.Combine(folder, $"RALRANOR-Veresiye-{DateTime.Now:yyyy-MM-dd-HHmmss-fff}-{kind}-{Guid.NewGuid():N}.db");
                    try
                    {
                        Db.Backup(target);
                        if (!BackupLocation.IsCustom) CleanOldBackups(folder);
                        return true;
                    }
                    catch (IOException) when (attempt < 2)
                    {
                        Thread.Sleep(150 * (attempt + 1));
                    }
                }

                throw new IOException("Güvenli yedek üç denemede de kaydedilemedi.");
            }
            catch (Exception error)
            {
                LastError = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {error.GetType().Name}: {error.Message}";
                try
                {
                    // Logging is best effort; a failure to write the log is swallowed so the
                    // caller still gets false.
                    Directory.CreateDirectory(DataLocations.LogDir);
                    File.AppendAllText(Path.Combine(DataLocations.LogDir, "otomatik-yedek-hatalari.log"), LastError + Environment.NewLine);
                }
                catch { }
                return false;
            }
        }
    }

    private static bool IsValidBackup(string path)
    {
        try
        {
            Db.VerifyBackup(path);
            return true;
        }
        catch { return false; }
    }

    private static void CleanOldBackups(string folder)
    {
        // Keeps the 20 most recently written files matching the pattern; older ones are deleted,
        // and locked or protected ones are left for the next run.
        foreach (var file in Directory.GetFiles(folder, "RALRANOR-Veresiye-*.db")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Skip(20))
        {
            try { File.Delete(file); }
            catch (IOException) { /* Sonraki yedekte tekrar denenir; açılış bekletilmez.*/ }
            catch (UnauthorizedAccessException) { }
        }
    }
}
