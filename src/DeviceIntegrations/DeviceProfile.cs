namespace RALRANOR.Veresiye.DeviceIntegrations;

using System.Collections.Generic;

internal sealed class DeviceProfile
{
    public DeviceProfile() { }

    /// <summary>The one profile of its kind: ProfileId is "scale-local" or "pos-local".</summary>
    public DeviceProfile(DeviceKind kind, string vendor, string model, DeviceConnection connection, string serialPort,
        int baudRate, string host, int tcpPort, string driverId, bool enabled)
    {
        ProfileId = kind == DeviceKind.Scale ? "scale-local" : "pos-local";
        (Kind, Vendor, Model, Connection, SerialPort, Host, TcpPort, DriverId, Enabled) =
            (kind, vendor, model.Trim(), connection, serialPort.Trim(), host.Trim(), tcpPort, driverId, enabled);
        if (baudRate > 0) BaudRate = baudRate; // a TCP profile passes 0 and keeps the default the store accepts
    }

    [System.Text.Json.Serialization.JsonIgnore] public string DisplayName => $"{Vendor} {Model}".Trim();
    /// <summary>Real payment needs an enabled profile, which no stage-1 store keeps.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool RealPaymentEnabled => Enabled;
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
