/*
 * Describes a payment-terminal driver with async disposal: connect, request a payment, look up an
 * earlier payment by its merchant transaction id, then disconnect.
 */
namespace RALRANOR.Veresiye.DeviceIntegrations;

using System;
using System.Threading;
using System.Threading.Tasks;

internal interface IPaymentTerminal : IAsyncDisposable
{
    string DriverId { get; }
    DeviceLinkState State { get; }

    Task ConnectAsync(CancellationToken ct);

    Task<PaymentResult> RequestPaymentAsync(PaymentRequest request, CancellationToken ct);

    Task<PaymentResult> QueryPaymentAsync(string merchantTransactionId, CancellationToken ct);

    Task DisconnectAsync(CancellationToken ct);
}
