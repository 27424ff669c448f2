namespace RALRANOR.Veresiye.DeviceIntegrations;

using System.Collections.Generic;

internal sealed class DeviceProfile
{
    public string ProfileId { get; set; } = "";
    public DeviceKind Kind { get; set; }
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public string DriverId { get; set; } = "";
    public bool Enabled { get; set; } // false by default in every stage
    public DeviceConnection Connection { get; set; } = DeviceConnection.Disabled;
    public string SerialPort { get; set; } = "";
    /// <summary>
    /// 9600 is only the default. The store rejects baud rates outside 1 to 115200.
    /// </summary>
    public int BaudRate { get; set; } = 9600;
    public string Host { get; set; } = "";
    /// <summary>
    /// The store accepts 0, so a profile with no TCP port still validates.
    /// </summary>
    public int TcpPort { get; set; }
}

internal sealed class DeviceIntegrationSettings
{
    public int SchemaVersion { get; set; } = 1;
    // Stage 1 master switch: stays false. No code path may flip it in Stage 1.
    public bool HardwareAccessEnabled { get; set; }
    public List<DeviceProfile> Profiles { get; set; } = new();
}
