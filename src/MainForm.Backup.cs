/*
 * Runs the admin-only backup, restore, cloud copy and update-check actions behind the main window,
 * and each starts with AuthService.RequireAdmin. The two dialog actions run inside Safe, while the
 * two async methods catch their own exceptions and show a warning. Backups are written by
 * FullSystemBackup only after the password has passed ValidatePassword. A restore is only staged
 * here and takes effect at the next start. The OneDrive action builds a fresh local backup, copies
 * it, and keeps the copy only if both files have equal SHA-256 digests.
 */
using System.Security.Cryptography;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm
{
    /// <summary>Password-protected .stsbackup of the commercial and user databases, opened again before it is kept.</summary>
    void ShowFullBackupDialog() => Safe(() =>
    {
        AuthService.RequireAdmin();
        // The suggested name carries the time to the second, so repeated backups do not collide,
        // and OverwritePrompt is off. The start folder comes from BackupLocation.RequireAvailable.
        using var dialog = new SaveFileDialog { Filter = "RALRANOR tam sistem yedeği (*.stsbackup)|*.stsbackup", DefaultExt = "stsbackup", AddExtension = true, OverwritePrompt = false, InitialDirectory = BackupLocation.RequireAvailable(), FileName = "RALRANOR-TamYedek-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".stsbackup" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The password prompt is called with true when creating a backup and with false when
        // restoring or verifying; null means the user cancelled.
        var password = RequestBackupPassword(true); if (password is null) return;
        // Checking the password first means a rejected password fails before any archive file is
        // written.
        FullSystemBackup.ValidatePassword(password);
        FullSystemBackup.Create(dialog.FileName, password);
        RalranorDialogs.Show(this, "Parolalı tam sistem yedeği oluşturuldu ve açılarak doğrulandı.\n" + dialog.FileName + "\n\nParolayı güvenli yerde saklayın; kaybedilen parola geri getirilemez.", "RALRANOR | Tam Sistem Yedeği", MessageBoxButtons.OK, MessageBoxIcon.Information);
    });

    /// <summary>Checks the archive with its password and stages it; FullSystemBackup.ApplyPendingRestore applies it at the next start.</summary>
    void ShowFullRestoreDialog() => Safe(() =>
    {
        AuthService.RequireAdmin();
        using var dialog = new OpenFileDialog { Title = "Geri yüklenecek tam sistem yedeğini seçin", Filter = "RALRANOR tam sistem yedeği (*.stsbackup)|*.stsbackup", CheckFileExists = true, InitialDirectory = BackupLocation.RestoreStartFolder() };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var password = RequestBackupPassword(false); if (password is null) return;
        if (RalranorDialogs.Show(this, "Tüm ticari kayıtlar ve kullanıcı hesapları bu yedekle değiştirilecek. Geri yükleme programın bir sonraki açılışında, güvenlik kopyası alındıktan sonra uygulanır.\n\nDevam edilsin mi?", "RALRANOR | Tam Geri Yükleme", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // StageRestore returns the archive's creation time, which the message shows in local time.
        var created = FullSystemBackup.StageRestore(dialog.FileName, password);
        RalranorDialogs.Show(this, "Yedek (" + created.LocalDateTime.ToString("dd.MM.yyyy HH:mm") + ") doğrulandı ve geri yüklemeye hazırlandı.\nProgramı kapatıp yeniden açın; geri yükleme açılışta uygulanır.", "RALRANOR | Tam Geri Yükleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
    });

    /// <summary>
    /// The returned task is discarded; BackupToCloudTest catches every exception itself and reports
    /// it in a dialog.
    /// </summary>
    void ShowOneDriveBackupDialog() => _ = BackupToCloudTest();

    /// <summary>
    /// A new local .stsbackup copied into the OneDrive folder the user picks; the copy must have the same
    /// SHA-256 as the local file. Syncing to the internet is left to the OneDrive program.
    /// </summary>
    async Task BackupToCloudTest()
    {
        try
        {
            AuthService.RequireAdmin();
            // Preselects the folder named by the OneDrive environment variable, or no folder when
            // that variable is unset.
            using var folderDialog = new FolderBrowserDialog { Description = "Yedeğin kopyalanacağı OneDrive klasörünü seçin", SelectedPath = Environment.GetEnvironmentVariable("OneDrive") ?? "" };
            if (folderDialog.ShowDialog(this) != DialogResult.OK) return;
            var password = RequestBackupPassword(true); if (password is null) return;
            FullSystemBackup.ValidatePassword(password);
            // The local backup goes to the usual backup location, and the OneDrive copy reuses its
            // timestamped file name.
            var local = Path.Combine(BackupLocation.RequireAvailable(), "RALRANOR-TamYedek-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".stsbackup");
            var copy = Path.Combine(folderDialog.SelectedPath, Path.GetFileName(local));
            // Creating, copying and hashing run off the UI thread; the success dialog appears
            // after the await returns.
            await Task.Run(() =>
            {
                FullSystemBackup.Create(local, password);
                // Passing false means an existing file of the same name in the chosen folder makes
                // the copy throw rather than be replaced.
                File.Copy(local, copy, false);
                static string Hash(string file) { using var stream = File.OpenRead(file); using var sha = SHA256.Create(); return Convert.ToHexString(sha.ComputeHash(stream)); }
                // On a digest mismatch only the copy is deleted and the local backup stays; the
                // thrown IOException reaches the catch below.
                if (Hash(local) != Hash(copy)) { File.Delete(copy); throw new IOException("OneDrive kopyasının SHA-256 özeti yerel yedekle uyuşmadı; kopya silindi."); }
            });
            RalranorDialogs.Show(this, "Şifreli tam yedek OneDrive klasörüne kopyalandı ve SHA-256 ile doğrulandı.\nYerel: " + local + "\nOneDrive: " + copy + "\n\nİnternete eşitlemenin tamamlandığını OneDrive uygulamasından kontrol edin.", "RALRANOR | OneDrive Yedeği", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { RalranorDialogs.Show(this, "OneDrive yedeği alınamadı: " + ex.Message, "RALRANOR | OneDrive Yedeği", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Asks the update feed for a newer release; installing stays closed (UpdateTrust.Stage4InstallEnabled).</summary>
    async Task CheckOnlineUpdateAsync(Form owner)
    {
        try
        {
            AuthService.RequireAdmin();
            // The running assembly's version is compared, with 0.0.0 used when it has none; a null
            // release means nothing newer was found.
            var release = await OnlineUpdateCatalog.CheckAsync(typeof(MainForm).Assembly.GetName().Version ?? new Version(0, 0, 0));
            RalranorDialogs.Show(owner, release is null ? "Program güncel." : "Yeni sürüm yayında: " + release.Version + "\nBu sürümde otomatik kurulum kapalıdır; imzalı güncelleme paketi için RALRANOR ile iletişime geçin.", "RALRANOR | Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { RalranorDialogs.Show(owner, "Güncelleme kontrolü yapılamadı: " + ex.Message, "RALRANOR | Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
