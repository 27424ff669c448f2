namespace RALRANOR.Veresiye;

/// <summary>A verified copy of the database taken before a change that cannot be undone otherwise.</summary>
internal static class LocalBackup
{
    /// <summary>
    /// Writes the copy to the backup location's IslemOncesiYedekler folder and the reason beside it in
    /// islem-oncesi-yedekler.log; throws when the copy fails, so the change does not start. With notify the
    /// path is shown.
    /// </summary>
    internal static string Create(string reason, bool notify)
    {
        var folder = Path.Combine(BackupLocation.RequireAvailable(), "IslemOncesiYedekler");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, $"RALRANOR-Veresiye-{DateTime.Now:yyyy-MM-dd-HHmmss-fff}-{Guid.NewGuid():N}.db");
        Db.Backup(target);
        File.AppendAllText(Path.Combine(folder, "islem-oncesi-yedekler.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {Path.GetFileName(target)} | {reason}{Environment.NewLine}");
        if (notify) RalranorDialogs.Show("İşlem öncesi yedek alındı:\n" + target, "RALRANOR | Yedek");
        return target;
    }
}
