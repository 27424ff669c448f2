/*
 * Starts the desktop app in a fixed order. It passes the startup gate, sets Turkish culture and UI
 * error logging, selects the data root, then takes a single-instance mutex. Under the mutex it
 * checks the license, prepares and migrates data, applies any pending full restore, initializes
 * storage and services, and makes the daily backup. It then loops through login and the main
 * window until the user exits without asking to switch users.
 */
using System.Globalization;

namespace RALRANOR.Veresiye;
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // When the gate refuses, Main returns before culture, handlers or any window are set up.
        if (!B489StartupGate.Check(args)) return;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("tr-TR");
        // Routes UI-thread exceptions to the ThreadException handler below instead of ending the
        // process. It has to run before any form is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Appends the exception to a log and shows its message. If logging or that dialog fails,
        // the fallback shows the full exception text without a log path.
        Application.ThreadException += (_, e) =>
        {
            try
            {
                Directory.CreateDirectory(DataLocations.LogDir);
                string logPath = Path.Combine(DataLocations.LogDir, "cari-ekran-hata.log");
                File.AppendAllText(logPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | Windows Forms olay hatası" +
                    Environment.NewLine + e.Exception + Environment.NewLine + Environment.NewLine);
                RalranorDialogs.Show("Ekran hatası: " + e.Exception.Message +
                    "\n\nDetaylı hata kaydı: " + logPath,
                    "RALRANOR Cari | Ekran Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { RalranorDialogs.Show(e.Exception.ToString(), "RALRANOR Cari | Ekran Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        ApplicationConfiguration.Initialize();
        ResponsiveWindows.Enable();
        // The test root is configured before InstanceMutexName is read. Any failure here warns and
        // exits before the mutex exists.
        try { DataLocations.ConfigureTestRoot(args); }
        catch (Exception ex) { RalranorDialogs.Show(ex.Message, "RALRANOR | Test Dizini", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // single is false when another process already holds a mutex of this name. That return
        // happens before the try, so the finally release only runs when this process owns the
        // mutex.
        using var instance = new Mutex(true, DataLocations.InstanceMutexName, out bool single);
        if (!single)
        {
            RalranorDialogs.Show("RALRANOR Veresiye zaten açık. Tam yedek/geri yükleme için diğer pencereyi kapatın.", "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            if (!LicenseGate.CanStart()) return;
            StandaloneDataMigration.EnsureReady();
            // The pending restore is applied before Db.Initialize. It returns the path of the
            // safety copy of the old data, or null when there was nothing to restore.
            string? restoreBackupPath = FullSystemBackup.ApplyPendingRestore();
            Db.Initialize();
            PurchaseInvoices.EnsureSchema();
            AuthService.Initialize();
            RecoveryService.Initialize();
            if (restoreBackupPath != null)
                RalranorDialogs.Show("Tam sistem geri yüklemesi tamamlandı.\n\n" +
                    "Eski ticari ve kullanıcı verilerinizin güvenlik kopyası:\n" + restoreBackupPath +
                    "\n\nLisans anahtarı cihaz doğrulamasına bağlı olarak ayrı tutulmuştur.",
                    "RALRANOR Veresiye | Geri Yükleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Runs after any restore, so restored customer names are backed up and normalized too.
            CustomerNames.BackupPriorToMigration();
            CustomerNames.NormalizeExisting();
            // A failed startup backup only warns, and startup continues.
            if (!AutomaticBackup.CreateOnStartup())
            {
                RalranorDialogs.Show("Günlük açılış yedeği oluşturulamadı.\n\n" + AutomaticBackup.LastError +
                    "\n\nAyarlar > Sistem Kontrolü bölümünden kontrol yapın.",
                    "RALRANOR Veresiye | Yedekleme Uyarısı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Each round logs out first, so no earlier session survives into the next login.
            // Cancelling the login returns from Main, and the finally still releases the mutex.
            while (true)
            {
                AuthService.Logout();
                // Declared inside the loop, so the icon is loaded and disposed once per login
                // round.
                using var appIcon = new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "ralranor-app.ico"));
                using (var login = new LoginForm { Icon = appIcon })
                {
                    if (login.ShowDialog() != DialogResult.OK) return;
                }
                using var main = new MainForm { Icon = appIcon };
                if (DataLocations.IsTestMode) main.Text += " [AYRI TEST VERİSİ]";
                Application.Run(main);
                // Only an explicit user-switch request starts another round, and any other close
                // of the main window ends the program.
                if (!main.SwitchUserRequested) break;
            }
        }
        catch (Exception ex)
        { RalranorDialogs.Show("Program başlatılamadı:\n" + ex.Message, "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { instance.ReleaseMutex(); }
    }
}
