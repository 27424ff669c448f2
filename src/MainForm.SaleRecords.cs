/*
 * Declares the form's nested record types for purchase invoice drafts, parked sales, basket items
 * and VAT breakdowns, with prices in cents and quantities in thousandths.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    private sealed partial record PurchaseInvoiceDraft(
        long? SupplierId,
        string SupplierName,
        string InvoiceNumber,
        DateTime InvoiceDate,
        bool PaidCash,
        List<PurchaseInvoices.Line> Lines);

    /// <summary>
    /// Keeps a basket set aside under a label, together with its discount percentage, optional
    /// customer and the time it was parked.
    /// </summary>
    private sealed record ParkedSale(
        string Label,
        List<BasketItem> Items,
        decimal DiscountPercent,
        int? CustomerId,
        DateTime ParkedAt);

    private partial record BasketItem(
        int ProductId,
        string Name,
        long UnitCents,
        long QuantityMilli,
        int VatRate)
    {
        // Indirim veresinden sonraki efektif birim fiyat (KDV dahil, kurus).
        // Brut = UnitCents * QuantityMilli / 1000. OriginalUnitCents/LineDiscountCents
        // sadece indirim gosterimi icin; UnitCents zaten indirimli gross.
        public long OriginalUnitCents { get; init; }
        /// <summary>
        /// Defaults to zero, so an item built without a discount reports none; as a worked gross,
        /// 1250 unit cents at QuantityMilli 2500 gives 1250 * 2500 / 1000 = 3125 cents.
        /// </summary>
        public long LineDiscountCents { get; init; } = 0;
    }

    /// <summary>
    /// Ties one basket item to its rate and its gross, net and VAT amounts.
    /// </summary>
    private record VatLine(
        BasketItem Item,
        int Rate,
        long Gross,
        long Net,
        long Vat);

    /// <summary>
    /// Carries the same gross, net and VAT split without an item reference, identified only by
    /// rate.
    /// </summary>
    private record VatBand(
        int Rate,
        long Gross,
        long Net,
        long Vat);
}
