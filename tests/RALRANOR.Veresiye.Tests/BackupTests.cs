/*
 * Tests backup, restore, offline update and recovery by driving the real forms. Answer scripts the
 * replies to the windows the program opens, and Ui.Call runs form methods by name. The tests cover
 * the once-a-day startup backup and manual backup and restore. They also cover a
 * password-protected full backup that is staged and then applied at the next start, and integrity
 * checks on good and damaged copies. The rest check the backup location setting, the signature and
 * hash checks of offline update packages, the update safety tab, and refusal of a forged recovery
 * response.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye.Tests;

[Collection("data")]
public class BackupTests
{
    /// <summary>
    /// Answers the program's windows: a file dialog gets <paramref name="file"/>, the backup password window
    /// gets <paramref name="password"/>; every other window is closed with Yes/OK.
    /// </summary>
    static Dialogs Answer(Func<string> file, Func<string> password) => new(f =>
    {
        // File dialogs are recognised by type name rather than by type.
        if (f.GetType().Name == "DialogForm")
        {
            Ui.AnswerFileDialog(f, file());
            return null;
        }
        if (f.Text.EndsWith("Yedek Parolası"))
        {
            // Every text box gets the same password, so any confirmation box matches the first.
            foreach (var box in Ui.Descendants(f).OfType<TextBox>()) box.Text = password();
            Ui.Button(f, "Tamam").PerformClick();
            return null;
        }
        // Windows with a Yes button are answered Yes, so confirmation questions go ahead. All
        // other windows, message boxes included, get OK.
        return f.Controls.Count > 0 && Ui.Descendants(f).OfType<Button>().Any(b => b.DialogResult == DialogResult.Yes) ? DialogResult.Yes : DialogResult.OK;
    });

    static void AddCustomer(string name) => Db.Execute("INSERT INTO cariler(ad) VALUES(@n)", ("@n", name));
    /// <summary>
    /// Returns customer names in insertion order, used to compare the data before and after a
    /// restore.
    /// </summary>
    static string[] Customers() => Db.Query("SELECT ad FROM cariler ORDER BY id").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToArray();

    [Fact]
    public void StartupBackupIsWrittenOnceADay()
    {
        var dir = TestRoot.WithAdmin();
        Assert.True(AutomaticBackup.CreateOnStartup());
        // A second call on the same day still reports success but writes no second file.
        Assert.True(AutomaticBackup.CreateOnStartup());
        var folder = Path.Combine(dir, "Yedekler", "OtomatikYedekler");
        var file = Assert.Single(Directory.GetFiles(folder));
        // The file name holds today's date and the ACILIS suffix.
        Assert.Equal($"RALRANOR-Veresiye-{DateTime.Now:yyyy-MM-dd}-ACILIS.db", Path.GetFileName(file));
        Db.VerifyBackup(file);

        // A damaged copy of the day is not taken for today's backup: a new one is written beside it.
        File.WriteAllBytes(file, new byte[4096]);
        Assert.True(AutomaticBackup.CreateOnStartup());
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void ManualBackupAndRestoreBringBackTheData()
    {
        var dir = TestRoot.WithAdmin();
        var path = Path.Combine(dir, "elle-yedek.db");
        AddCustomer("Ayşe Yılmaz");
        // A plain .db backup asks for no password, so the password answer is empty.
        using var dialogs = Answer(() => path, () => "");
        using var main = Ui.OpenMain();
        Ui.Call(main, "Backup");
        Assert.Contains(dialogs.Seen, s => s.Contains("Yedek oluşturuldu."));
        // This customer is added after the backup, so a correct restore removes it.
        AddCustomer("Sonradan Eklenen");

        Ui.Call(main, "Restore");
        Assert.Contains(dialogs.Seen, s => s.StartsWith("RALRANOR Veresiye | Başarılı") && s.Contains("Geri yükleme tamamlandı."));
        // Only the customer that existed at backup time remains.
        Assert.Equal(new[] { "Ayşe Yılmaz" }, Customers());
        main.Close();
    }

    [Fact]
    public void FullEncryptedBackupIsRestoredAtTheNextStartWithTheRightPassword()
    {
        var dir = TestRoot.WithAdmin();
        var path = Path.Combine(dir, "tam.stsbackup");
        var password = "Dogru-Parola-2026";
        AddCustomer("Ayşe Yılmaz");
        using var dialogs = Answer(() => path, () => password);
        using var main = Ui.OpenMain();
        Ui.Call(main, "ShowFullBackupDialog");
        Assert.Contains(dialogs.Seen, s => s.Contains("Parolalı tam sistem yedeği oluşturuldu"));
        AddCustomer("Sonradan Eklenen");

        // The lambda reads password on each call, so the next restore dialog types the wrong one.
        password = "Yanlis-Parola-2026";
        Ui.Call(main, "ShowFullRestoreDialog");
        Assert.Contains(dialogs.Seen, s => s.Contains("Yedek parolası yanlış veya dosya değiştirilmiş/bozulmuş."));
        // A wrong password leaves no pending restore folder behind.
        Assert.False(Directory.Exists(FullSystemBackup.PendingFolder));

        password = "Dogru-Parola-2026";
        Ui.Call(main, "ShowFullRestoreDialog");
        Assert.Contains(dialogs.Seen, s => s.Contains("doğrulandı ve geri yüklemeye hazırlandı"));
        // The right password only stages the restore, so the running database still has both
        // customers.
        Assert.Equal(2, Customers().Length);
        main.Close();

        // The next start, as Program.Main runs it after the gates.
        SqliteConnection.ClearAllPools();
        // The result is non-null when a staged restore was applied. Db.Initialize then opens the
        // restored data.
        Assert.NotNull(FullSystemBackup.ApplyPendingRestore());
        Db.Initialize();
        Assert.Equal(new[] { "Ayşe Yılmaz" }, Customers());
        // The staged restore was used up by the first call, so a second call finds nothing to
        // apply.
        Assert.Null(FullSystemBackup.ApplyPendingRestore());
    }

    [Fact]
    public void IntegrityCheckFindsAGoodAndADamagedBackup()
    {
        var dir = TestRoot.WithAdmin();
        var good = Path.Combine(dir, "iyi.db");
        var damaged = Path.Combine(dir, "bozuk.db");
        Db.Backup(good);
        var bytes = File.ReadAllBytes(good);
        // The second half of the copy is overwritten with one repeated byte value, giving a file
        // that no longer passes verification.
        for (var i = bytes.Length / 2; i < bytes.Length; i++) bytes[i] = 0x5A;
        File.WriteAllBytes(damaged, bytes);
        // The dialog lambda captures file, so reassigning it later points the next check at the
        // damaged copy.
        var file = good;
        using var dialogs = Answer(() => file, () => "");
        using var main = Ui.OpenMain();
        Ui.Call(main, "OpenBackupIntegrityCheck");
        // The verdict is read from the last dialog shown.
        Assert.StartsWith("RALRANOR | Yedek Doğrulandı", dialogs.Seen.Last());
        file = damaged;
        Ui.Call(main, "OpenBackupIntegrityCheck");
        Assert.Contains("Doğrulama başarısız: ", dialogs.Seen.Last());
        main.Close();
    }

    [Fact]
    public void BackupLocationRowShowsTheFolderAndTheIsolatedTestRefusesAChange()
    {
        var dir = TestRoot.WithAdmin();
        // Every window is agreed to, so a refusal can only come from the program itself.
        using var dialogs = new Dialogs(f => Ui.Descendants(f).OfType<Button>().Any(b => b.DialogResult == DialogResult.Yes) ? DialogResult.Yes : DialogResult.OK);
        using var main = Ui.OpenMain();
        Ui.Button(main, "Ayarlar").PerformClick(); Ui.Pump();
        // The settings form is embedded in the main window and is reached through its field.
        var page = Ui.Descendants(Ui.Field<Form>(main, "embeddedSettings")).OfType<TabPage>().Single(p => p.Text == "Yedekleme ve Kurtarma");
        Assert.Contains(Ui.Descendants(page).OfType<Label>(), l => l.Text == "Yedek konumu: " + Path.Combine(dir, "Yedekler"));
        // The folder dialog and the warning are agreed to; the program refuses the change itself.
        Ui.Call(Ui.Button(page, "Yedek Konumu Seç"), "OnClick", EventArgs.Empty);
        Assert.Contains(dialogs.Seen, s => s.Contains("İzole testte dış yedek konumu kapalıdır."));
        // The backup location stays at the default folder.
        Assert.False(BackupLocation.IsCustom);
        main.Close();
    }

    /// <summary>A package with every file of the layout; <paramref name="sign"/> gives manifest.sig for the manifest bytes.</summary>
    static string UpdatePackage(string dir, Func<byte[], byte[]> sign, string tamperedFile = "")
    {
        // A random file name keeps the several packages built in one test from clashing.
        var package = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".stsupdate");
        var files = OfflineUpdatePackage.RequiredLayout.ToDictionary(p => p, p => System.Text.Encoding.UTF8.GetBytes("içerik " + p));
        // The manifest records the product, version 99.0.0, and each file's length and uppercase
        // hex SHA-256. These values are computed from the untouched contents.
        var manifest = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { Product = "RALRANOR.Veresiye", Version = "99.0.0", Files = files.Select(f => new { Path = f.Key, Length = f.Value.Length, Sha256 = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(f.Value)).Replace("-", "") }) });
        // Tampering happens after the manifest is built: the named file is replaced with zeroes of
        // the same length, so only the hash check can catch it.
        if (tamperedFile.Length > 0) files[tamperedFile] = new byte[files[tamperedFile].Length];
        using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
        // The manifest bytes are signed exactly as serialized. Both manifest.json and manifest.sig
        // are stored next to the layout files.
        foreach (var file in files.Append(new("manifest.json", manifest)).Append(new("manifest.sig", sign(manifest))))
            using (var stream = zip.CreateEntry(file.Key).Open()) stream.Write(file.Value, 0, file.Value.Length);
        return package;
    }

    [Fact]
    public void UnsignedOfflineUpdatePackageIsRefused()
    {
        var dir = TestRoot.Create();
        // A signature that the publisher key did not make is refused before any file is checked.
        var error = Assert.Throws<System.Security.Cryptography.CryptographicException>(() => OfflineUpdatePackage.Verify(UpdatePackage(dir, _ => new byte[384]), new Version(1, 0, 0)));
        Assert.Equal("Güncelleme paketinin yayıncı imzası geçersiz.", error.Message);

        // Signed with a test key (RSA-PSS, SHA-256): the signature passes, and then the files are checked.
        var keys = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
        // Generates a fresh 2048-bit RSA key pair for this test only.
        keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 2048));
        var pair = keys.GenerateKeyPair();
        byte[] Sign(byte[] data)
        {
            // Signs with RSA-PSS over SHA-256, using a 32-byte salt.
            var signer = new Org.BouncyCastle.Crypto.Signers.PssSigner(new Org.BouncyCastle.Crypto.Engines.RsaEngine(), new Org.BouncyCastle.Crypto.Digests.Sha256Digest(), 32);
            signer.Init(true, pair.Private); signer.BlockUpdate(data, 0, data.Length); return signer.GenerateSignature();
        }
        // The public key is passed as base64 of its DER SubjectPublicKeyInfo encoding.
        var publicKey = Convert.ToBase64String(Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded());
        Assert.Equal(new Version(99, 0, 0), OfflineUpdatePackage.VerifyIsolatedTestPackage(UpdatePackage(dir, Sign), new Version(1, 0, 0), publicKey).Version);
        // Once the signature is valid, a file whose contents differ from its manifest hash is
        // named in the error.
        Assert.Equal("Güncelleme dosya özeti uyuşmuyor: app/RALRANOR.Veresiye.exe", Assert.Throws<InvalidDataException>(() => OfflineUpdatePackage.VerifyIsolatedTestPackage(UpdatePackage(dir, Sign, "app/RALRANOR.Veresiye.exe"), new Version(1, 0, 0), publicKey)).Message);
        // A 99.0.0 package is refused when the installed version is also 99.0.0, because the
        // package must be newer.
        Assert.Equal("Ürün, sürüm veya içerik bilgisi geçersiz. Daha yeni sürüm gerekir.", Assert.Throws<InvalidDataException>(() => OfflineUpdatePackage.VerifyIsolatedTestPackage(UpdatePackage(dir, Sign), new Version(99, 0, 0), publicKey)).Message);
        // Verify takes no key argument, and it refuses the package signed with the test key.
        Assert.Throws<System.Security.Cryptography.CryptographicException>(() => OfflineUpdatePackage.Verify(UpdatePackage(dir, Sign), new Version(1, 0, 0)));
    }

    [Fact]
    public void UpdateSafetyTabReportsTheInstallation()
    {
        TestRoot.WithAdmin();
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        // Opens the productivity center with argument 4, then pumps messages so the window can
        // build its pages.
        Ui.Call(main, "OpenProductivityCenter", 4);
        Ui.Pump(300);
        var window = Ui.Field<Form>(main, "productivityWindow");
        var output = Ui.Descendants(window).OfType<TabPage>().Single(t => t.Text == "Güncelleme Güvenliği").Controls.OfType<TextBox>().Single();
        Assert.Contains("Veri klasörü: " + Db.DataDir, output.Text);
        // No startup backup was made in this test, so the report says none was found.
        Assert.Contains("Otomatik yedek: Bulunamadı", output.Text);
        window.Close();
        main.Close();
    }

    [Fact]
    public void RecoveryRequestIsMadeAndAForgedResponseIsRefused()
    {
        TestRoot.WithAdmin();
        using var dialogs = new Dialogs();
        using var form = new RecoveryForm();
        form.Show();
        Ui.Pump(200);
        var boxes = Ui.Descendants(form).OfType<TextBox>().ToList();
        // The request code is ready as soon as the form opens and starts with STSREQ1.
        Assert.StartsWith("STSREQ1.", boxes[0].Text);
        // This response has the right prefix, but its signature bytes were not made by any signing
        // key, so it must be refused.
        boxes[1].Text = "STSRSP1." + Convert.ToBase64String(new byte[384]);
        boxes[2].Text = boxes[3].Text = "YeniParola123";
        Ui.Button(form, "YENİ ŞİFREYİ KAYDET").PerformClick();
        var seen = Assert.Single(dialogs.Seen);
        Assert.StartsWith("Kurtarma Hatası |", seen);
        Assert.Contains("Kurtarma yanıtı doğrulanamadı.", seen);
        // The refused reset leaves the old password working.
        Assert.True(AuthService.Login("yonetici", "Parola123!"));
        // A response without the STSRSP1. form is refused by RecoveryService.Reset itself with a
        // format error.
        Assert.Equal("Yanıt kodu biçimi geçersiz.", Assert.Throws<InvalidOperationException>(() => RecoveryService.Reset(boxes[0].Text, "yanlis", "YeniParola123")).Message);
    }
}
