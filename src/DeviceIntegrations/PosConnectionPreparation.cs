/*
 * Tracks payment requests as local prepared transactions, keyed by merchant transaction id,
 * without contacting any terminal. Prepare validates a request and stores it as Prepared, or
 * returns the existing record for a matching repeat. MarkUncertain moves a stored transaction to
 * Uncertain unless it is already reconciled, and QueryLocal reads a record back. State and
 * HardwareEnabled are fixed values, and DescribeProfile builds a status text from a profile.
 */
namespace RALRANOR.Veresiye.DeviceIntegrations;

using System;
using System.Collections.Generic;

internal sealed record PosPreparedTransaction(
    string MerchantTransactionId,
    long AmountKurus,
    string CurrencyCode,
    PosTransactionState Status,
    DateTimeOffset CreatedAt);

/// <summary>
/// No-SDK, no-device, disabled-by-default POS preparation.
/// It only records local preparation state.
/// </summary>
internal sealed class PosConnectionPreparation
{
    private readonly Dictionary<string, PosPreparedTransaction> _transactions = new(StringComparer.Ordinal);

    internal PosPreparationState State => PosPreparationState.Disabled; // hardware remains impossible
    internal bool HardwareEnabled => false;
    internal int UniqueTransactionCount => _transactions.Count;

    internal string DescribeProfile(DeviceProfile? profile)
    {
        if (profile is null) return "POS profili bulunamadı • gerçek bağlantı kapalı.";
        if (profile.Kind != DeviceKind.PaymentTerminal) return "Bu profil bir POS cihazına ait değil.";
        return $"{profile.Vendor} {profile.Model} • {profile.Connection} • SDK/yetki doğrulanmadı • gerçek bağlantı kapalı.";
    }

    internal PosPreparedTransaction Prepare(PaymentRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.MerchantTransactionId)
            || request.MerchantTransactionId.Length > 100 || request.AmountKurus <= 0
            || request.AmountKurus > 99_999_999_999L || request.CurrencyCode != "TRY")
            throw new ArgumentException("Geçerli işlem kimliği, pozitif kuruş tutarı ve TRY zorunludur.");
        // A repeat with the same amount and currency returns the first record with its original
        // CreatedAt and its current status, which may already be Uncertain.
        if (_transactions.TryGetValue(request.MerchantTransactionId, out var existing))
        {
            if (existing.AmountKurus != request.AmountKurus || existing.CurrencyCode != request.CurrencyCode)
                throw new InvalidOperationException("Aynı işlem kimliği farklı tutarla kullanılamaz.");
            return existing;
        }
        var transaction = new PosPreparedTransaction(
            request.MerchantTransactionId, request.AmountKurus, request.CurrencyCode,
            PosTransactionState.Prepared, DateTimeOffset.UtcNow);
        _transactions.Add(transaction.MerchantTransactionId, transaction);
        return transaction;
    }

    internal PosPreparedTransaction MarkUncertain(string transactionId)
    {
        // A null id is looked up as an empty string, which Prepare never stores, so a null id
        // always throws here.
        if (!_transactions.TryGetValue(transactionId ?? "", out var transaction))
            throw new InvalidOperationException("Bilinmeyen işlem kimliği; otomatik tekrar deneme yasak.");
        // Only Prepared or Uncertain records may become Uncertain, and repeating the call on an
        // Uncertain record is allowed.
        if (transaction.Status is PosTransactionState.ReconciledApproved or PosTransactionState.ReconciledDeclined or PosTransactionState.ReconciledCancelled)
            throw new InvalidOperationException("Sonuçlandırılmış işlem belirsiz duruma döndürülemez.");
        // Records are immutable, so the changed copy keeps CreatedAt and must be written back for
        // later lookups to see it.
        transaction = transaction with { Status = PosTransactionState.Uncertain };
        _transactions[transaction.MerchantTransactionId] = transaction;
        return transaction;
    }

    internal PosPreparedTransaction QueryLocal(string transactionId)
    {
        if (!_transactions.TryGetValue(transactionId ?? "", out var transaction))
            throw new InvalidOperationException("Yerel hazırlık kaydı bulunamadı. Terminal sorgusu yapılmadı.");
        return transaction;
    }
}
