/*
 * Decides at launch whether this build may run, and shows a warning box and returns false on the
 * first failed check. The process must get no command-line arguments and must run from
 * RALRANOR\Cari under Program Files. It needs a public key file whose SHA-256 matches a fixed
 * value and that holds an RSA public key of at least 2048 bits. The old user data folder must hold
 * no data, and the data root must contain a marker file with fixed text. It then walks the data
 * subfolders, rejecting reparse points and any NTFS rule outside the current user, SYSTEM and
 * Administrators.
 */
namespace RALRANOR.Veresiye;

/// <summary>B489 yalnız dogrulanmis ticari adaya ozels kurulum kapisi.</summary>
internal static class B489StartupGate
{
    const string ExpectedLicensePublicSha256 = "5BE94CFD5E01816BD96B1ED573BD6CE8373E95D2A64D5FBA190DB400DEACA11E";
    const string MarkerText = "RALRANOR-B489-COMMERCIAL-CANDIDATE-FRESH-INSTALL";

    /// <summary>
    /// Every check throws on failure, so the single catch turns any failure, including unexpected
    /// I/O or ACL read errors, into the same warning and a false result.
    /// </summary>
    internal static bool Check(string[] args)
    {
        try
        {
            if (ExpectedLicensePublicSha256.Length != 64) throw new InvalidOperationException("Ticari lisans acik anahtari henuz dogrulanmadi.");
            if (args.Length != 0) throw new InvalidOperationException("Ticari aday komut satiri test parametresi kabul etmez.");
            var app = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RALRANOR", "Cari"));
            // BaseDirectory normally ends with a separator, so it is trimmed before the
            // case-insensitive comparison with the combined install path.
            var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
            if (!string.Equals(app, current, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Yalnizca dogrulanmis ticari kurulum yolundan acilabilir.");
            NoReparse(app);
            var keyPath = Path.Combine(app, "Assets", "license-public.pem");
            // The hash covers the raw file bytes, so any change to the file, even whitespace,
            // fails the match.
            NoReparse(keyPath); var keyBytes = File.ReadAllBytes(keyPath);
            if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(keyBytes)), ExpectedLicensePublicSha256, StringComparison.OrdinalIgnoreCase)) throw new System.Security.Cryptography.CryptographicException("Ticari lisans acik anahtari ozeti eslesmedi.");
            var keyText = System.Text.Encoding.UTF8.GetString(keyBytes);
            // Text with any private key marker is refused, and a PEM public key header must be
            // present before the import below.
            if (keyText.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase) || (!keyText.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal) && !keyText.Contains("-----BEGIN RSA PUBLIC KEY-----", StringComparison.Ordinal))) throw new System.Security.Cryptography.CryptographicException("Yalniz RSA acik anahtari kabul edilir.");
            // ImportFromPem throws on malformed PEM, which also ends in the warning; keys under
            // 2048 bits are refused.
            using (var rsa = System.Security.Cryptography.RSA.Create()) { rsa.ImportFromPem(keyText.AsSpan()); if (rsa.KeySize < 2048) throw new System.Security.Cryptography.CryptographicException("RSA anahtari cok kisa."); }
            var data = DataLocations.Root; var legacy = DataLocations.OldUserDataDir;
            NoReparse(data); NoReparse(legacy);
            // Any of these names in the old folder, as a file or a directory, stops startup
            // instead of starting a data migration.
            foreach (var name in new[] { "ralranor_veresiye.db", "users_auth.db", "technical_service.db", "TamGeriYuklemeBekleyen" })
                if (File.Exists(Path.Combine(legacy, name)) || Directory.Exists(Path.Combine(legacy, name))) throw new InvalidOperationException("Eski veri bulundu. B489 ilk-kurulum adayi veri aktarimi yapmaz.");
            var marker = Path.Combine(data, "B489_RC.marker"); NoReparse(marker);
            // Trim lets the marker carry surrounding whitespace or a trailing newline.
            if (!File.Exists(marker) || File.ReadAllText(marker).Trim() != MarkerText) throw new InvalidOperationException("Ticari aday veri klasoru kurulum tarafindan hazirlanmamis.");
            // Only the data root must have protected, non-inherited rules; CheckTree applies the
            // same test when it reaches the root.
            CheckDataAcl(data);
            foreach (var path in new[] { DataLocations.DataDir, DataLocations.BackupDir, DataLocations.LogDir })
            { NoReparse(path); if (!Directory.Exists(path)) throw new IOException("Kurulum veri alt klasoru eksik."); CheckTree(path); }
            // A pending full-restore folder in the data root also blocks startup.
            if (Directory.Exists(Path.Combine(data, "TamGeriYuklemeBekleyen"))) throw new InvalidOperationException("Bekleyen geri yukleme mevcut; aday acilisi durduruldu.");
            // These license and trial files need not exist; only a reparse point on them or on a
            // parent folder fails.
            foreach (var name in new[] { "license.key", "license.key.tmp", "trial.json" }) NoReparse(Path.Combine(legacy, name));
            return true;
        }
        catch (Exception ex)
        { System.Windows.Forms.MessageBox.Show(ex.Message + "\n\nVeri olusturulmadi ve lisans degistirilmedi.", "RALRANOR Cari | B489 Ticari Aday", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return false; }
    }
    /// <summary>
    /// Walks from the path up to its drive root; missing entries are skipped so a not-yet-created
    /// file passes, but any existing ancestor that is a reparse point throws.
    /// </summary>
    static void NoReparse(string full)
    {
        for (var current = Path.GetFullPath(full); current != null; current = Path.GetDirectoryName(current))
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Baglanti noktasi kabul edilmez: " + current); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
    }
    /// <summary>
    /// Iterative depth-first walk: directories get the directory rule check, files get the rule
    /// check without the protection or inherit-only handling, and any reparse point stops the walk.
    /// </summary>
    static void CheckTree(string directory)
    {
        var stack = new Stack<string>(); stack.Push(directory);
        while (stack.Count > 0)
        {
            var current = stack.Pop(); CheckDataAcl(current, current == DataLocations.Root);
            foreach (var entry in Directory.EnumerateFileSystemEntries(current))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Veri klasorunde baglanti noktasi bulundu.");
                if ((attributes & FileAttributes.Directory) != 0) stack.Push(entry);
                else CheckRules(new FileInfo(entry).GetAccessControl(), false, false);
            }
        }
    }
    static void CheckDataAcl(string directory, bool requireProtected = true) => CheckRules(new DirectoryInfo(directory).GetAccessControl(), requireProtected, true);
    static void CheckRules(System.Security.AccessControl.FileSystemSecurity acl, bool requireProtected, bool directory)
    {
        if (requireProtected && !acl.AreAccessRulesProtected) throw new UnauthorizedAccessException("Veri koku ozel NTFS izinleriyle korunmuyor.");
        var currentSid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? throw new UnauthorizedAccessException("Windows SID okunamadi.");
        var user = currentSid;
        // Each rule, inherited or explicit, must be an Allow for the current user, SYSTEM
        // (S-1-5-18) or Administrators (S-1-5-32-544); a Deny entry or any other account fails.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { user, "S-1-5-18", "S-1-5-32-544" };
        var modify = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            var value = rule.IdentityReference.Value;
            if (!allowed.Contains(value) || rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow) throw new UnauthorizedAccessException("Veri klasorunde izin disi NTFS erisimi var.");
            // A rule counts only if it grants every Modify bit; on directories an inherit-only
            // rule does not count because it applies to children, not the folder itself.
            if ((rule.FileSystemRights & System.Security.AccessControl.FileSystemRights.Modify) == System.Security.AccessControl.FileSystemRights.Modify && (!directory || (rule.PropagationFlags & System.Security.AccessControl.PropagationFlags.InheritOnly) == 0)) modify.Add(value);
        }
        // Each of the three accounts must hold at least one such Modify rule.
        if (!allowed.IsSubsetOf(modify)) throw new UnauthorizedAccessException("Gerekli kullanici/SYSTEM/yonetici veri izinleri eksik.");
    }
}
