/*
 * Reports as text which of the eight files the separate updater needs exist in the install's
 * Updater folder, checking existence only.
 */
namespace RALRANOR.Veresiye;

/// <summary>Updater fiziksel klasörü audit; imza/çalışma doğrulanmadan kurulum kilitlidir.</summary>
internal static class UpdaterLayout
{
    private static readonly string[] Required = { "RALRANOR.Veresiye.Updater.dll", "RALRANOR.Veresiye.Updater.deps.json", "RALRANOR.Veresiye.Updater.runtimeconfig.json",
        "Microsoft.Data.Sqlite.dll", "SQLitePCLRaw.batteries_v2.dll", "SQLitePCLRaw.core.dll", "SQLitePCLRaw.provider.e_sqlite3.dll", Path.Combine("runtimes", "win-x64", "native", "e_sqlite3.dll") };
    internal static string Inspect(string installDirectory)
    {
        var folder = Path.Combine(installDirectory, "Updater");
        if (!Directory.Exists(folder)) return "Ayrı Updater klasörü eksik";
        // The missing names keep the order of Required; for example, two absent files give 6/8
        // followed by those two names.
        var missing = Required.Where(name => !File.Exists(Path.Combine(folder, name))).ToArray();
        return missing.Length == 0 ? "Ayrı Updater klasörü: 8/8 dosya mevcut (imza/çalışma doğrulanmadı; kurulum kilitli)"
            : $"Ayrı Updater klasörü: {Required.Length - missing.Length}/8 dosya mevcut; eksik: {string.Join(", ", missing)}";
    }
}
