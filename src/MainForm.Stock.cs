using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// Shared colours for report headers, tiles, buttons and backgrounds.
    /// </summary>
    private static readonly Color LightBg = Color.FromArgb(238, 243, 250), BorderLight = Color.FromArgb(199, 211, 231), Blue = Color.FromArgb(12, 93, 230), Orange = Color.FromArgb(235, 120, 0), Green = Color.FromArgb(25, 135, 84), Red = Color.FromArgb(205, 33, 55), Ink = Color.FromArgb(20, 36, 64);
    /// <summary>Reloads the built stock list with its search and filters.</summary>
    Action? reloadStockList;
}
