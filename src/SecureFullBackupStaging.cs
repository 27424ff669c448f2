using System.Security.AccessControl;
using System.Security.Principal;

namespace RALRANOR.Veresiye;

/// <summary>Working folders for backups and restores that no other user can read or write into.</summary>
internal static class SecureFullBackupStaging
{
    /// <summary>
    /// Creates a new folder, refusing one that already exists. On Windows only the current user gets access
    /// and inherited rights are cut; elsewhere the folder is created as the system allows.
    /// </summary>
    internal static void CreatePrivateDirectory(string path)
    {
        if (Directory.Exists(path) || File.Exists(path)) throw new IOException("Geçici yedek klasörü zaten mevcut: " + path);
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) { Directory.CreateDirectory(path); return; }
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(path, security);
    }
}
