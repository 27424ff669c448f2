namespace RALRANOR.Veresiye.DeviceIntegrations;


/// <summary>
/// In the simulator, TerminalReference is set only for Approved results.
/// </summary>
internal sealed record PaymentResult(
    PaymentResultState Status,
    string MerchantTransactionId,
    string? TerminalReference,
    string SafeMessage);
