/*
 * Produces fixed payment results for testing, with no terminal involved, keyed by merchant
 * transaction id. Request validates the request. A repeat of a known id with the same amount and
 * currency gets back the stored result. A new id has the chosen scenario mapped to a state, and
 * both the request and the result are recorded. Start converts lira to kuruş, calls Request and
 * logs the outcome, while Query only looks up stored results.
 */
namespace RALRANOR.Veresiye.DeviceIntegrations;

using System;
using System.Collections.Generic;

internal enum SimulatedPaymentScenario
{
    Approved,
    Declined,
    Cancelled,
    ConnectionLost
}

/// <summary>Deterministic lab-only result source; no terminal SDK or hardware.</summary>
internal sealed class PaymentSimulation
{
    private readonly Dictionary<string, PaymentResult> _results = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PaymentRequest> _requests = new(StringComparer.Ordinal);
    internal int UniqueRequestCount => _requests.Count;

    internal PaymentResult Request(PaymentRequest request, SimulatedPaymentScenario scenario)
    {
        // The amount must be 1..99,999,999,999 kuruş, and the currency must be exactly "TRY",
        // compared case-sensitively.
        if (request is null || string.IsNullOrWhiteSpace(request.MerchantTransactionId)
            || request.MerchantTransactionId.Length > 100 || request.AmountKurus <= 0
            || request.AmountKurus > 99_999_999_999L || request.CurrencyCode != "TRY")
            throw new ArgumentException("Geçerli bir işlem kimliği, pozitif kuruş tutarı ve TRY para birimi gerekli.");
        // A repeated id ignores the scenario argument and returns the first result, so a retry
        // cannot turn a declined payment into an approved one.
        if (_requests.TryGetValue(request.MerchantTransactionId, out var previous))
        {
            if (previous.AmountKurus != request.AmountKurus || previous.CurrencyCode != request.CurrencyCode)
                throw new InvalidOperationException("Aynı işlem kimliği farklı tutarla kullanılamaz.");
            return _results[request.MerchantTransactionId];
        }
        var state = scenario switch
        {
            SimulatedPaymentScenario.Approved => PaymentResultState.Approved,
            SimulatedPaymentScenario.Declined => PaymentResultState.Declined,
            SimulatedPaymentScenario.Cancelled => PaymentResultState.Cancelled,
            _ => PaymentResultState.Unknown
        };
        var result = new PaymentResult(
            state,
            request.MerchantTransactionId,
            state == PaymentResultState.Approved ? $"SIM-{_requests.Count:D6}" : null,
            state switch
            {
                PaymentResultState.Approved => "SIMÜLASYON: onaylandı, gerçek tahsilat yok.",
                PaymentResultState.Declined => "SIMÜLASYON: banka reddi, gerçek işlem yok.",
                PaymentResultState.Cancelled => "SIMÜLASYON: iptal, gerçek işlem yok.",
                _ => "SIMÜLASYON: bağlantı kesildi, sonuç belirsiz; satış kesinleştirilmemeli."
            });
        _requests.Add(request.MerchantTransactionId, request);
        _results.Add(request.MerchantTransactionId, result);
        return result;
    }

    /// <summary>
    /// Request for an amount in lira, written to the device activity log as a POS test.
    /// </summary>
    internal PaymentResult Start(string transactionId, decimal amount, PaymentSimulationScenario scenario)
    {
        // Multiplying by 100 and truncating toward zero turns 12.345 lira into 1234 kuruş. The
        // scenario cast depends on both enums keeping the same order.
        var request = new PaymentRequest(transactionId, decimal.ToInt64(amount * 100), "TRY");
        var result = Request(request, (SimulatedPaymentScenario)scenario);
        // Logging errors are swallowed, so a logging failure never changes the returned result.
        try { DeviceActivityLog.Record("POS_TEST", result.Status.ToString(), request.MerchantTransactionId, amountKurus: request.AmountKurus, description: "Sanal ödeme senaryosu • gerçek tahsilat yok"); } catch { }
        return result;
    }

    internal PaymentResult Query(string transactionId) =>
        _results.TryGetValue(transactionId ?? "", out var result)
            ? result
            : new(PaymentResultState.Unknown, transactionId ?? "", null,
                "Simülatörde işlem bulunamadı; gerçek cihaz sorgusu yapılmadı.");
}
