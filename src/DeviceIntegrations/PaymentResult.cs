/*
 * Holds the outcome of one payment request. Outcome casts Status by its number onto
 * PaymentSimulationOutcome, whose members are in the same order, and the other members are
 * aliases.
 */
namespace RALRANOR.Veresiye.DeviceIntegrations;


internal sealed record PaymentResult(
    PaymentResultState Status,
    string MerchantTransactionId,
    string? TerminalReference,
    string SafeMessage)
{
    public PaymentSimulationOutcome Outcome => (PaymentSimulationOutcome)Status;
    public string Message => SafeMessage;
    public string TransactionId => MerchantTransactionId;
    /// <summary>No result here moves real money.</summary>
    public decimal AmountCollected => 0m;
}
