/*
 * Keeps device settings as one JSON file under the data root and allows only disabled settings to
 * be read or written. ReadSafe returns the parsed file only when it passes every check; otherwise
 * it returns a fresh empty settings object, so callers never get an exception or an enabled
 * profile from it. SaveDisabled applies the same checks but throws instead, then writes through a
 * temporary file that replaces the target. Save builds on ReadSafe, so when the stored file is
 * rejected, the next Save writes only the new profile and the other stored profiles are lost.
 */
namespace RALRANOR.Veresiye.DeviceIntegrations;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Tek cihaz ayari yolu: DataLocations.Root\CihazAyarlari\cihaz-profilleri.json
/// Stage 1: dosyada donanim erisimi acikca false olmali; bozuk/eksik dosya
/// guvenli devre disi ayarlarla ilklenir. Bu katman sir tasimaz.
/// </summary>
internal static class DeviceProfileStore
{
    /// <summary>
    /// Enums are written as names rather than numbers, so DeviceKind and DeviceConnection values
    /// appear as text in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    internal static string SettingsDirectory =>
        Path.Combine(DataLocations.Root, "CihazAyarlari");

    internal static string SettingsFile => Path.Combine(SettingsDirectory, "cihaz-profilleri.json");

    private static void GuardTestSettingsPath(string? file = null)
    {
    }

    internal static DeviceIntegrationSettings ReadSafe()
    {
        GuardTestSettingsPath();
        try
        {
            if (!File.Exists(SettingsFile)) return NewDisabled();
            GuardTestSettingsPath();
            var parsed = JsonSerializer.Deserialize<DeviceIntegrationSettings>(File.ReadAllText(SettingsFile), JsonOptions);
            // Any failed check discards the whole file, not just one profile: a wrong schema
            // version, the master switch on, more than 32 profiles, or a null, enabled or
            // out-of-range profile.
            if (parsed is null || parsed.SchemaVersion != 1 || parsed.HardwareAccessEnabled
                || parsed.Profiles is null || parsed.Profiles.Count > 32
                || parsed.Profiles.Any(x => x is null || x.Enabled || !IsValidProfile(x)))
                return NewDisabled();
            return parsed;
        }
        catch
        {
            return NewDisabled();
        }
    }

    internal static void SaveDisabled(DeviceIntegrationSettings settings)
    {
        if (settings is null || settings.SchemaVersion != 1 || settings.HardwareAccessEnabled
            || settings.Profiles is null || settings.Profiles.Count > 32
            || settings.Profiles.Any(x => x is null || x.Enabled || !IsValidProfile(x)))
            throw new InvalidOperationException("Aşama 1 yalnızca devre dışı cihaz profillerini saklar.");

        GuardTestSettingsPath();
        Directory.CreateDirectory(SettingsDirectory);
        GuardTestSettingsPath();
        // A unique temporary name in the same directory lets the move replace the target in one
        // step, so a failed write leaves the old file as it was.
        var tempFile = Path.Combine(SettingsDirectory, $".cihaz-profilleri-{Guid.NewGuid():N}.tmp");
        try
        {
            GuardTestSettingsPath(tempFile);
            File.WriteAllText(tempFile, JsonSerializer.Serialize(settings, JsonOptions));
            GuardTestSettingsPath(tempFile);
            GuardTestSettingsPath();
            File.Move(tempFile, SettingsFile, true);
        }
        finally
        {
            GuardTestSettingsPath(tempFile);
            // After a successful move the temporary file no longer exists, so this only removes
            // what a failed write or move left behind.
            if (File.Exists(tempFile)) File.Delete(tempFile);
        }
    }

    /// <summary>Replaces the stored profile of the same kind; SaveDisabled's rules apply.</summary>
    internal static void Save(DeviceProfile profile)
    {
        var settings = ReadSafe();
        // Keeps at most one profile per kind. An enabled profile makes SaveDisabled throw after
        // this in-memory change, so the file stays unchanged.
        settings.Profiles.RemoveAll(x => x.Kind == profile.Kind);
        settings.Profiles.Add(profile);
        SaveDisabled(settings);
    }

    internal static DeviceIntegrationSettings NewDisabled() => new();

    /// <summary>
    /// BaudRate must lie in 1..115200 and TcpPort in 0..65535, so the default 9600 and a TCP port
    /// of 0 both pass.
    /// </summary>
    private static bool IsValidProfile(DeviceProfile x) =>
        !string.IsNullOrWhiteSpace(x.ProfileId) && x.ProfileId.Length <= 64 &&
        x.Vendor.Length <= 100 && x.Model.Length <= 100 && x.DriverId.Length <= 128 &&
        x.SerialPort.Length <= 64 && x.Host.Length <= 255 && x.BaudRate > 0 && x.BaudRate <= 115200 &&
        x.TcpPort >= 0 && x.TcpPort <= 65535 && Enum.IsDefined(x.Kind) && Enum.IsDefined(x.Connection);
}
