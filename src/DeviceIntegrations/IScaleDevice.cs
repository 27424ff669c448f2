/*
 * Describes a scale driver with async disposal: connect, take weight readings, then disconnect.
 */
namespace RALRANOR.Veresiye.DeviceIntegrations;

using System;
using System.Threading;
using System.Threading.Tasks;

internal interface IScaleDevice : IAsyncDisposable
{
    string DriverId { get; }
    DeviceLinkState State { get; }
    Task ConnectAsync(CancellationToken ct);
    Task<ScaleReading> ReadAsync(CancellationToken ct);
    Task DisconnectAsync(CancellationToken ct);
}
