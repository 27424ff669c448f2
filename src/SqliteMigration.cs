namespace RALRANOR.Veresiye.Raporlama;

/// <summary>
/// Set when the ralranor_* history tables can only be reached through a Windows elevation fallback;
/// the sales history then shows its columns without running the history query.
/// </summary>
internal static class SqliteMigration
{
    internal static bool WindowsElevationFallbackActive { get; set; }
}
