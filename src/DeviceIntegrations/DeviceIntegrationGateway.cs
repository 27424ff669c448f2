namespace RALRANOR.Veresiye.DeviceIntegrations;

using System;
using System.Collections.Generic;

/// <summary>
/// Stage 1 role list and factories only. No driver is registered in production,
/// no device is opened and no payment is initiated.
/// </summary>
internal sealed class DeviceIntegrationGateway
{
    /// <summary>
    /// Both factory maps are created empty and nothing adds to them, so no driver ID can be
    /// resolved.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Func<IScaleDevice>> _scaleFactories;
    private readonly IReadOnlyDictionary<string, Func<IPaymentTerminal>> _terminalFactories;

    internal DeviceIntegrationGateway()
    {
        _scaleFactories = new Dictionary<string, Func<IScaleDevice>>();
        _terminalFactories = new Dictionary<string, Func<IPaymentTerminal>>();
    }

    /// <summary>
    /// The profile is ignored, so even an Enabled profile is reported as unopenable.
    /// </summary>
    internal bool CanOpen(DeviceProfile profile) => false; // Stage 1: never

    internal IScaleDevice OpenScale(DeviceProfile profile) =>
        throw new NotSupportedException("Terazi bağlantısı Aşama 1'de kapalıdır. Cihaz profili tek başına bağlantı sağlamaz.");

    internal IPaymentTerminal OpenTerminal(DeviceProfile profile) =>
        throw new NotSupportedException("POS ödeme bağlantısı Aşama 1'de kapalıdır. Gerçek tahsilat yapılamaz.");
}
