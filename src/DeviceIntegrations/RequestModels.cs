namespace RALRANOR.Veresiye.DeviceIntegrations;

using System;

/// <summary>Amount in kuruş; the simulator and the POS preparation accept only "TRY".</summary>
internal sealed record PaymentRequest(string MerchantTransactionId, long AmountKurus, string CurrencyCode);

/// <summary>One net weight from a scale or the scale simulation; SourceDeviceId starts with "SIMULATOR-" there.</summary>
internal sealed record ScaleReading(decimal NetKilograms, bool IsStable, DateTimeOffset CapturedAt, string ProductCode, string SourceDeviceId);

internal enum DeviceKind
{
    Scale,
    PaymentTerminal
}

internal enum DeviceLinkState
{
    Disconnected,
    Connecting,
    Connected,
    Faulted
}

/// <summary>
/// Disabled is the default Connection for a new DeviceProfile.
/// </summary>
internal enum DeviceConnection
{
    Disabled,
    Serial,
    Tcp,
    WeightedBarcode,
    // Other names the settings screens use for the same connections: an SDK link is still pending, and
    // a weighted-barcode scale reaches the till through a USB HID barcode reader.
    NotConfigured = Disabled,
    Sdk = Disabled,
    TcpIp = Tcp,
    Ethernet = Tcp,
    UsbHid = WeightedBarcode
}

internal enum PaymentResultState
{
    Approved,
    Declined,
    Cancelled,
    /// <summary>The result must be queried, never guessed.</summary>
    Unknown
}

/// <summary>Same order as SimulatedPaymentScenario.</summary>
internal enum PaymentSimulationScenario { Approved, Declined, Cancelled, ConnectionLost }

/// <summary>Same order as PaymentResultState.</summary>
internal enum PaymentSimulationOutcome { Approved, Declined, Cancelled, Unknown }

internal enum PosPreparationState
{
    /// <summary>Default state: no SDK/driver, no hardware calls, no settlement.</summary>
    Disabled,
    AwaitingApproval,
    ReadyForVendorTests,
    Faulted
}

/// <summary>
/// PosConnectionPreparation never takes any of the three Reconciled states back to Uncertain.
/// </summary>
internal enum PosTransactionState
{
    Prepared,
    Uncertain,
    ReconciledApproved,
    ReconciledDeclined,
    ReconciledCancelled
}
