using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye.Tests;

/// <summary>
/// Each test gets its own data root behind the start gates, as Program.Main prepares it after them.
/// xunit runs the classes of this collection one after another: the data root is one static.
/// </summary>
[CollectionDefinition("data", DisableParallelization = true)]
public sealed class DataCollection { }

public static class TestRoot
{
    /// <summary>A fresh root with the schema that Main builds after the gates.</summary>
    public static string Create(bool initialize = true)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralranor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Ui.CloseAll();
        // The culture Program.Main sets before anything else.
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        SqliteConnection.ClearAllPools();
        AuthService.Logout();
        DataLocations.ConfigureTestRoot(new[] { "--test-data", dir });
        if (initialize) { Db.Initialize(); PurchaseInvoices.EnsureSchema(); AuthService.Initialize(); RecoveryService.Initialize(); }
        return dir;
    }

    /// <summary>A root with a signed-in administrator.</summary>
    public static string WithAdmin()
    {
        var dir = Create();
        AuthService.CreateFirstAdmin("yonetici", "Parola123!");
        Assert.True(AuthService.Login("yonetici", "Parola123!"));
        return dir;
    }
}
