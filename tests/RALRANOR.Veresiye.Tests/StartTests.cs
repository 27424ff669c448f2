/*
 * Tests the checks the program relies on at start: where a test root may live, the schema created
 * in it, licence key parsing and signature, expiry and machine rules, and the trial countdown kept
 * in a JSON file. Each test works on its own inputs; only the trial test touches the real per-user
 * trial file, and it puts it back afterwards.
 */
using System.Security.Cryptography;
using System.Text;

namespace RALRANOR.Veresiye.Tests;

/// <summary>
/// It shares the "data" collection, so it never runs alongside the settings tests.
/// </summary>
[Collection("data")]
public class StartTests
{
    [Fact]
    public void TestRootRefusesTheInstalledDataFolder()
    {
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALRANOR", "Veresiye");
        // A test root inside the installed data folder, under CommonApplicationData, is refused.
        var error = Assert.Throws<InvalidOperationException>(() => DataLocations.ValidateTestRoot(Path.Combine(installed, "Test")));
        Assert.Equal("Test dizini kurulu programın veri klasörüyle çakışamaz.", error.Message);
        // A relative path is refused too.
        Assert.Throws<InvalidOperationException>(() => DataLocations.ValidateTestRoot("goreli/klasor"));
    }

    [Fact]
    public void InitializeMakesTheSchemaInTheTestRoot()
    {
        var dir = TestRoot.Create();
        // Create initializes the root, so the database path starts with it.
        Assert.StartsWith(dir, Db.DbPath);
        var tables = Db.Query("SELECT name FROM sqlite_master WHERE type='table'").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToList();
        foreach (var table in new[] { "cariler", "hareketler", "urunler", "satislar", "satis_kalemleri", "stok_hareketleri", "kasa_hareketleri", "ayarlar" })
            Assert.Contains(table, tables);
        // User accounts live in a separate users_auth.db next to the main database.
        Assert.True(File.Exists(Path.Combine(dir, "Data", "users_auth.db")));
    }

    [Fact]
    public void LicenceRejectsTamperedExpiredAndForeignKeys()
    {
        var dir = TestRoot.Create(initialize: false);
        using var rsa = RSA.Create(2048);
        var pem = Path.Combine(dir, "test-public.pem");
        // The new key's public half is written as a PEM file for the validator to read.
        File.WriteAllText(pem, "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Org.BouncyCastle.Security.DotNetUtilities.GetRsaPublicKey(rsa)).GetEncoded()) + "\n-----END PUBLIC KEY-----\n");
        // The key's form is payload.signature, with unpadded base64 for the payload.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Customer\":\"A\",\"LicenseId\":\"1\",\"Expiration\":\"\",\"Product\":\"RALRANOR-VERESIYE\"}")).TrimEnd('=');
        // The signature part is not one made with this key, so the check fails on the signature
        // and returns no licence.
        Assert.False(LicenseService.TryValidateUsingPublicKey(payload + "." + Convert.ToBase64String(new byte[256]), pem, out var license, out var message));
        Assert.Null(license);
        Assert.Equal("Lisans imzası geçersiz.", message);
        // A key without the dot separator fails on its format, before any signature check.
        Assert.False(LicenseService.TryValidateUsingPublicKey("tek-parca", pem, out _, out message));
        Assert.Equal("Lisans anahtarının biçimi geçersiz.", message);

        var today = DateOnly.FromDateTime(new DateTime(2026, 12, 15));
        // An expiry one day before today is refused, the same day is still accepted, and an empty
        // expiry means no limit.
        Assert.Equal("Lisansın süresi dolmuş.", Assert.Throws<InvalidDataException>(() => LicenseUsagePolicy.RequireValidUsage("2026-12-14", today)).Message);
        LicenseUsagePolicy.RequireValidUsage("2026-12-15", today);
        LicenseUsagePolicy.RequireValidUsage("", today);
        // Only the yyyy-MM-dd form is read; a dotted day-first date is refused.
        Assert.Throws<InvalidDataException>(() => LicenseUsagePolicy.RequireValidUsage("15.12.2026", today));

        var here = LicenseService.MachineCode();
        // Machine codes are compared without regard to case.
        LicenseMachineBindingPolicy.RequireCurrentMachine(here.ToLowerInvariant(), here);
        // Changing the first character gives a code that is certain to differ from the current
        // one.
        var other = (here[0] == 'A' ? "B" : "A") + here.Substring(1);
        Assert.Equal("Bu lisans başka bir bilgisayara aittir.", Assert.Throws<InvalidDataException>(() => LicenseMachineBindingPolicy.RequireCurrentMachine(other, here)).Message);
        Assert.Throws<InvalidDataException>(() => LicenseMachineBindingPolicy.RequireCurrentMachine("", here));
    }

    [Fact]
    public void TrialCountsDownAndRefusesAClockSetBack()
    {
        // The real trial file is saved first and put back in finally, so the machine's trial state
        // survives the test.
        var trialPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALRANOR", "Veresiye", "trial.json");
        Directory.CreateDirectory(Path.GetDirectoryName(trialPath)!);
        var saved = File.Exists(trialPath) ? File.ReadAllText(trialPath) : null;
        try
        {
            string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");
            File.WriteAllText(trialPath, $"{{\"FirstRun\":\"{Day(-10)}\",\"LastRun\":\"{Day(-1)}\"}}");
            Assert.True(LicenseService.TrialAvailable(out var days, out var reason));
            // The trial runs 30 days: a first run 10 days ago leaves 20, and today's date is
            // written back as LastRun.
            Assert.Equal(20, days);
            Assert.Contains($"\"LastRun\":\"{Day(0)}\"", File.ReadAllText(trialPath));

            File.WriteAllText(trialPath, $"{{\"FirstRun\":\"{Day(-30)}\",\"LastRun\":\"{Day(-30)}\"}}");
            Assert.False(LicenseService.TrialAvailable(out days, out reason));
            Assert.Equal("30 günlük deneme süresi sona erdi.", reason);

            // A LastRun two days ahead of today means the clock was set back, so the trial is
            // refused.
            File.WriteAllText(trialPath, $"{{\"FirstRun\":\"{Day(-3)}\",\"LastRun\":\"{Day(2)}\"}}");
            Assert.False(LicenseService.TrialAvailable(out _, out reason));
            Assert.Equal("Sistem tarihi geriye alınmış görünüyor. Lisans girilmesi gerekiyor.", reason);
        }
        finally { if (saved is null) File.Delete(trialPath); else File.WriteAllText(trialPath, saved); }
    }
}
