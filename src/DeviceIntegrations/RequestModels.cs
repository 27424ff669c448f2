namespace RALRANOR.Veresiye.DeviceIntegrations;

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
    WeightedBarcode
}

internal enum PaymentResultState
{
    Approved,
    Declined,
    Cancelled,
    /// <summary>A3-3: result must be queried, never guessed.</summary>
    Unknown
}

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
