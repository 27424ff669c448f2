/*
 * Runs the checkout side of the sales screen: line and basket discounts, parking and recalling
 * baskets, clearing, split cash/card entry and completing a sale. The actions share the form's
 * basket list, basketDiscountPercent, preferredSaleCustomerId and parkedSales, and each one
 * changes that state and then calls RefreshBasket to redraw. Sell checks permissions, resolves the
 * credit customer and checks the VAT lines against basketSum. It then asks for payment details by
 * mode and passes the lines to SaleWriter.Save, resetting the basket only after the save returns.
 * GetSetting reads one settings row, and CompanyLogo uses it to rebuild a logo image from base64
 * text.
 */
using System.Data;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The grid's current row index is used directly as the basket index, so grid rows and basket
    /// entries must stay in the same order. The discount is stored as LineDiscountCents, and
    /// UnitCents is recomputed by EffectiveDiscountedUnit, which also takes the basket percentage
    /// into account.
    /// </summary>
    private void ApplySelectedLineDiscount()
    {
        if (!RequirePermission("DISCOUNT", "Satır iskontosu")) return;
        // With no current row the index becomes -1, and the range check below makes the method
        // return without doing anything.
        var index = basketGrid.CurrentRow?.Index ?? -1;
        if (index < 0 || index >= basket.Count) return;
        var item = basket[index];
        using var dialog = RalranorSaleNotice.CreateBase(this, "Satır İskontosu • " + item.Name, 540, 350);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 5 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 53));
        panel.Controls.Add(new Label { Text = item.Name + "  •  Orijinal birim: " + Money(item.OriginalUnitCents), Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 11, FontStyle.Bold) }, 0, 0);
        var mode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        mode.Items.AddRange(new object[] { "Satır iskontosu (%)", "Birim başına indirim (₺)" });
        mode.SelectedIndex = 0;
        panel.Controls.Add(mode, 0, 1);
        var input = new NumericUpDown { Dock = DockStyle.Fill, DecimalPlaces = 2, Minimum = 0, Maximum = 100000000, Font = new Font(UiFonts.Family, 16, FontStyle.Bold) };
        // Prefills the existing cent discount as a percentage of the original unit price, e.g. 300
        // off 2000 gives 15.00. A zero original price yields 0 instead of dividing by zero. This
        // is set while Maximum is still large, before the 99 ceiling below applies.
        input.Value = item.OriginalUnitCents > 0 ? decimal.Round((decimal)item.LineDiscountCents * 100m / item.OriginalUnitCents, 2) : 0;
        // Switching the mode clears the entry and changes the ceiling, because the same number
        // means a percentage (at most 99) in one mode and a lira amount in the other.
        mode.SelectedIndexChanged += (_, _) => { input.Value = 0; input.Maximum = mode.SelectedIndex == 0 ? 99 : 100000000; };
        input.Maximum = 99;
        panel.Controls.Add(input, 0, 2); NumericEntryUx.OnDialogShown(dialog, input);
        panel.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = Ink, Text = "0 = satır indirimini kaldır. Sepet iskontosu varsa önce o uygulanır. Adet/Kg hesabı ve KDV indirimli birim fiyat üzerinden yapılır." }, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = Action("✓ Uygula", Green, (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); }, 140);
        buttons.Controls.Add(ok); buttons.Controls.Add(Action("Vazgeç", Ink, (_, _) => dialog.Close(), 110)); panel.Controls.Add(buttons, 0, 4); dialog.Controls.Add(panel); dialog.AcceptButton = ok;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // In percent mode the discount is OriginalUnitCents × percent / 100, rounded half away
            // from zero; e.g. 1999 at 12.5% is 249.875, which becomes 250 kuruş. In amount mode
            // the lira value goes through ToKurus. A decimal-to-long cast that is out of range
            // throws OverflowException, which the catch below reports.
            var discount = mode.SelectedIndex == 0 ? (long)decimal.Round(item.OriginalUnitCents * input.Value / 100m, 0, MidpointRounding.AwayFromZero) : ToKurus(input.Value);
            var updated = item with { LineDiscountCents = discount };
            var effective = EffectiveDiscountedUnit(updated, basketDiscountPercent);
            // A result of zero or below is rejected before the basket is touched, so the row keeps
            // its previous price and discount.
            if (effective <= 0) { RalranorSaleNotice.Info(this, "İskonto", "İndirim birim fiyatı sıfır veya negatif yapamaz."); return; }
            // The stored record keeps both the new LineDiscountCents and the recomputed UnitCents,
            // so a later basket discount can recalculate from the original price.
            basket[index] = updated with { UnitCents = effective };
            AuthService.TryRecordOperation("SATIR_ISKONTOSU", "Ürün #" + item.ProductId + ", birim indirim " + Money(discount));
            customerScreenLastTouchedProductId = item.ProductId;
            RefreshBasket();
        }
        catch (OverflowException) { RalranorSaleNotice.Info(this, "İskonto", "İskonto tutarı hesaplanamadı."); }
    }
    /// <summary>
    /// Has two roles: on an empty basket it opens the parked list for recall, otherwise it moves
    /// the current sale into parkedSales.
    /// </summary>
    private void ParkCurrentBasket()
    {
        if (basket.Count == 0)
        {
            OpenParkedSales();
            return;
        }
        // The label numbers by current count, e.g. with two baskets parked it reads "Sepet 3 •
        // 14:05". It is display text, not a key.
        var label = "Sepet " + (parkedSales.Count + 1) + " • " + DateTime.Now.ToString("HH:mm");
        // A new collection is built from basket rather than passing basket itself, since basket is
        // cleared on the next line. The discount percent and preferred customer are saved with it
        // and reset afterwards.
        parkedSales.Add(new ParkedSale(label, new(basket), basketDiscountPercent, preferredSaleCustomerId, DateTime.Now));
        basket.Clear(); basketDiscountPercent = 0; preferredSaleCustomerId = null;
        RefreshBasket(); UpdateParkCount(); barcodeInput.Focus();
        RalranorSaleNotice.Info(this, "Sepet Park Edildi", "Sepet beklemeye alındı. Boş sepette PARK ET düğmesini kullanarak geri çağırabilirsiniz.");
    }

    /// <summary>
    /// Builds a modal list of parked baskets. The form is disposed in finally whether it closes by
    /// recall, delete or cancel.
    /// </summary>
    private void OpenParkedSales()
    {
        var dlg = new Form { Text = "RALRANOR • Park Edilen Sepetler", StartPosition = FormStartPosition.CenterParent, Size = new(590, 430), MinimumSize = new(520, 350), BackColor = Color.FromArgb(239, 245, 252) };
        try
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new(14) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 59));

            panel.Controls.Add(new Label
            {
                Text = "Bekleyen Sepetler",
                Dock = DockStyle.Fill,
                Font = new Font(UiFonts.Family, 17, FontStyle.Bold),
                ForeColor = Ink,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);

            var list = new ListBox { Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 12), IntegralHeight = false };

            // Rebuilds the list in parkedSales order, so list.SelectedIndex can be used as an
            // index into parkedSales. It is called again after a deletion to keep the two aligned.
            void RefreshParkedList()
            {
                list.Items.Clear();
                foreach (var parked in parkedSales)
                {
                    // The shown total is the sum of each parked item's TotalCents, which reflect
                    // the discounts in effect when the basket was parked.
                    var total = parked.Items.Sum(x => x.TotalCents);
                    list.Items.Add(parked.Label + "   •   " + parked.Items.Count + " kalem   •   " + Money(total));
                }
            }

            RefreshParkedList();
            panel.Controls.Add(list, 0, 1);

            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            for (var i = 0; i < 3; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            var recall = Action("Sepeti Geri Çağır", Color.FromArgb(14, 143, 104), (_, _) =>
            {
                // A missing selection gives SelectedIndex -1 and is ignored.
                if (list.SelectedIndex < 0 || list.SelectedIndex >= parkedSales.Count) return;
                // Recall is refused while the screen basket has items, so two sales are never
                // merged into one basket.
                if (basket.Count > 0)
                {
                    RalranorSaleNotice.Info(this, "Önce Mevcut Sepeti Park Edin", "Ekranda kayıtlı bir satış varken başka bir sepetin geri çağırılması durumunda ödeme kaydı yalnızca ekrandaki sepeti işaret edebilir. Sanal klavyedeki PARK ET düğmesiyle mevcut satışı park edin, sonra bekleyen satışı geri çağırın.");
                    return;
                }
                var parked = parkedSales[list.SelectedIndex];
                // Restores items, basket discount and customer together, then drops the entry. The
                // dialog closes right away, so the list is not rebuilt after this removal.
                basket.AddRange(parked.Items);
                basketDiscountPercent = parked.DiscountPercent;
                preferredSaleCustomerId = parked.CustomerId;
                parkedSales.RemoveAt(list.SelectedIndex);
                RefreshBasket(); UpdateParkCount(); dlg.DialogResult = DialogResult.OK; dlg.Close();
            }, 150);
            var remove = Action("Parkı Sil", Color.FromArgb(202, 55, 70), (_, _) =>
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= parkedSales.Count) return;
                var parked = parkedSales[list.SelectedIndex];
                // Nothing is removed unless the user confirms; the parked items are discarded
                // without creating stock movements.
                if (RalranorSaleNotice.Confirm(this, "Park Silinsin mi?", parked.Label + " kaydedilecek. Sepetteki ürünler stok hareketine dönüşmeyecektir.", "Sil") != DialogResult.Yes) return;
                parkedSales.RemoveAt(list.SelectedIndex);
                RefreshParkedList(); UpdateParkCount();
            }, 100);
            var close = Action("Kapat", Ink, (_, _) => dlg.Close(), 100);
            buttons.Controls.Add(recall, 0, 0); buttons.Controls.Add(remove, 1, 0); buttons.Controls.Add(close, 2, 0);
            panel.Controls.Add(buttons, 0, 2);
            dlg.Controls.Add(panel);
            dlg.ShowDialog(this);
            // Focus returns to the barcode field however the dialog was closed.
            barcodeInput.Focus();
        }
        finally { dlg.Dispose(); }
    }

    /// <summary>
    /// An empty basket is reset without a prompt; a non-empty one is cleared only after
    /// confirmation. Both paths reset the basket discount and the pending barcode quantity to 1.
    /// </summary>
    private void ClearBasketWithConfirmation()
    {
        if (basket.Count == 0)
        {
            basketDiscountPercent = 0;
            pendingBarcodeQuantity = 1;
            RefreshBasket();
            barcodeInput.Focus();
            return;
        }
        if (RalranorSaleNotice.Confirm(this, "Sepeti Temizle", "Sepetteki tüm ürünler kaldırılacak. Devam etmek istiyor musunuz?", "Temizle") != DialogResult.Yes) return;
        basket.Clear();
        basketDiscountPercent = 0;
        pendingBarcodeQuantity = 1;
        RefreshBasket();
        barcodeInput.Focus();
    }
    /// <summary>
    /// Applies one percentage to every basket item through EffectiveDiscountedUnit. The change is
    /// all-or-nothing: the new prices are built into a separate list first, and the basket and
    /// basketDiscountPercent change only if every unit price stays above zero.
    /// </summary>
    private void ApplyBasketDiscount()
    {
        if (!RequirePermission("DISCOUNT", "Sepet iskontosu")) return;
        if (basket.Count == 0) { RalranorSaleNotice.Info(this, "Sepet Boş", "İskonto için önce sepete ürün ekleyin."); return; }
        using var dialog = RalranorSaleNotice.CreateBase(this, "Sepete Yüzde İskonto", 520, 310);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new(16) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        panel.Controls.Add(new Label { Text = "TÜM SEPETE İSKONTO (%)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(UiFonts.Family, 13, FontStyle.Bold), ForeColor = Ink }, 0, 0);
        var input = new NumericUpDown { Minimum = 0, Maximum = 99, DecimalPlaces = 2, Increment = 1, Value = basketDiscountPercent, Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 20, FontStyle.Bold) };
        panel.Controls.Add(input, 0, 1);
        NumericEntryUx.OnDialogShown(dialog, input);
        panel.Controls.Add(new Label { Text = "0 = İskontoyu kaldır. Fiyatlar ve KDV indirimli birim fiyat üzerinden yeniden hesaplanır.", Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 9) }, 0, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = Action("✓ Uygula", Green, (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); }, 130);
        buttons.Controls.Add(ok); buttons.Controls.Add(Action("Vazgeç", Ink, (_, _) => dialog.Close(), 110));
        panel.Controls.Add(buttons, 0, 3); dialog.Controls.Add(panel); dialog.AcceptButton = ok;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var requested = input.Value;
        try
        {
            // ToList forces every price to be calculated here, so an OverflowException surfaces
            // inside the try before any state changes.
            var updated = basket.Select(item => item with { UnitCents = EffectiveDiscountedUnit(item, requested) }).ToList();
            if (updated.Any(item => item.UnitCents <= 0))
            {
                RalranorSaleNotice.Info(this, "İskonto", "İndirim sonucunda ürün fiyatı sıfır olamaz.");
                return;
            }
            // The percentage is committed only after validation. The basket list is refilled in
            // place rather than replaced.
            basketDiscountPercent = requested;
            AuthService.TryRecordOperation("ISKONTO_DEGISIKLIK", "Sepet yüzde: " + requested.ToString(System.Globalization.CultureInfo.InvariantCulture));
            basket.Clear(); basket.AddRange(updated); RefreshBasket(); barcodeInput.Focus();
        }
        catch (OverflowException) { RalranorSaleNotice.Info(this, "İskonto", "İskonto tutarı hesaplanamadı."); }
    }

    /// <summary>
    /// Removes the current grid row through RemoveBasketRow, relying on the same row-to-basket
    /// index alignment as the line discount.
    /// </summary>
    private void RemoveBasket()
    {
        var index = basketGrid.CurrentRow?.Index ?? -1;
        if (index >= 0 && index < basket.Count) RemoveBasketRow(index);
    }

    /// <summary>
    /// Returns the cash part of a split payment in kuruş, or null when cancelled; the card part is
    /// whatever remains. The input's Maximum is the total in lira with a floor of 1, e.g. sum 12550
    /// allows up to 125.50.
    /// </summary>
    private long? AskSplitCash(long sum)
    {
        using var dialog = Modal("RALRANOR | Nakit + Kart Parçalı Ödeme", 530, 370);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), RowCount = 5 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(new Label { Text = "GENEL TOPLAM: " + Money(sum), Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 19, FontStyle.Bold) }, 0, 0);
        panel.Controls.Add(new Label { Text = "NAKİT ÖDENEN (₺)", Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 12, FontStyle.Bold) }, 0, 1);
        var input = new NumericUpDown { DecimalPlaces = 2, ThousandsSeparator = true, Minimum = 0, Maximum = Math.Max(1, (decimal)sum / 100m), Font = new Font(UiFonts.Family, 22, FontStyle.Bold), Dock = DockStyle.Fill };
        panel.Controls.Add(input, 0, 2);
        NumericEntryUx.OnDialogShown(dialog, input);
        var remainder = new Label { Dock = DockStyle.Fill, ForeColor = Blue, Font = new Font(UiFonts.Family, 17, FontStyle.Bold) };
        // Cash is converted to kuruş and the card remainder is clamped at zero; e.g. sum 12550
        // with 100.00 cash shows 2550 as 25.50. It runs once immediately so the label is filled
        // before the first edit.
        void Update() { var cash = (long)(input.Value * 100m); remainder.Text = "KARTTAN TAHSİL EDİLECEK: " + Money(Math.Max(0, sum - cash)); }
        input.ValueChanged += (_, _) => Update(); Update();
        panel.Controls.Add(remainder, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = Action("✓ Parçalı Satışı Onayla", Green, (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); }, 235);
        buttons.Controls.Add(ok); buttons.Controls.Add(Action("× Vazgeç", Ink, (_, _) => dialog.Close(), 120));
        panel.Controls.Add(buttons, 0, 4); dialog.Controls.Add(panel); dialog.AcceptButton = ok;
        // Uses the same ×100 conversion as the live label, so the returned cash matches what was
        // displayed.
        return dialog.ShowDialog(this) == DialogResult.OK ? (long)(input.Value * 100m) : null;
    }

    /// <summary>
    /// The mode string selects the flow: "VERESIYE" needs a customer and two extra permissions,
    /// "PARCALI" asks for the cash split, and "NAKIT" asks for the tendered cash. Any other mode
    /// goes through ConfirmStyledSale. The base permission depends on bhsActive.
    /// </summary>
    private void Sell(string mode)
    {
        if (!RequirePermission(bhsActive ? "BHS" : "SALES", bhsActive ? "Basit Hızlı Satış" : "Hızlı Satış"))
            return;
        if (mode == "VERESIYE")
        {
            if (!RequirePermission("CARİ", "Cari görüntüleme") || !RequirePermission("COLLECTION", "Veresiye satış"))
                return;
        }

        if (basket.Count == 0)
        {
            RalranorWarningDialog.Show(this, "Satış Sepeti Boş", "Ödeme almadan önce barkod okutarak veya hızlı ürünlerden seçim yaparak sepete ürün ekleyin.", warningSoundEnabled, null, false);
            barcodeInput.Focus();
            return;
        }

        int? cariId = null;
        if (mode == "VERESIYE")
        {
            // A customer already attached to the basket (e.g. restored from a parked sale) is used
            // without asking. Otherwise the picker runs, and a null result cancels the sale.
            cariId = preferredSaleCustomerId ?? SelectCustomerForCredit();
            if (cariId is null) return;
        }

        var vatLines = new List<VatLine>();
        try
        {
            // CurrentVatLines can throw when a VAT choice is still needed; its message is shown
            // and nothing is saved.
            vatLines = CurrentVatLines();
        }
        catch (Exception ex)
        {
            RalranorDialogs.Show(ex.Message, "KDV seçimi gerekli", icon: MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Enumerable.Sum over long throws OverflowException on overflow, and the per-line
            // check is explicitly checked. The sale goes on only if the gross lines add up exactly
            // to basketSum and each line's net plus VAT equals its gross.
            var vatTotal = vatLines.Sum(line => line.Gross);
            if (vatTotal != basketSum || vatLines.Any(line => checked(line.Net + line.Vat) != line.Gross))
                throw new InvalidOperationException("Sepet ve KDV toplamları uyuşmuyor. Satış kaydedilmedi.");
        }
        catch (Exception ex) when (ex is OverflowException || ex is InvalidOperationException)
        {
            RalranorSaleNotice.Info(this, "Satış toplamı kontrolü", ex.Message);
            return;
        }

        // The customer name is looked up only for credit sales and is used in the confirmation
        // text.
        var customerName = cariId is null ? "" : Db.Query("SELECT ad FROM cariler WHERE id=@id", ("@id", cariId.Value)).Rows[0][0].ToString() ?? "";
        long? splitCash = null;
        if (mode == "PARCALI")
        {
            // A split sale uses its own dialog as confirmation and so skips ConfirmStyledSale
            // below.
            splitCash = AskSplitCash(basketSum);
            if (splitCash is null) return;
        }
        long? cashTendered = null;
        if (mode == "NAKIT")
        {
            // A cash sale returns the amount handed over; a null result cancels.
            cashTendered = ConfirmCashTender(vatLines);
            if (cashTendered is null) return;
        }
        else if (mode != "PARCALI")
        {
            if (!ConfirmStyledSale(mode, customerName, vatLines)) return;
        }
        try
        {
            // Each VAT line becomes a SaleWriter.Line carrying product, quantity, unit price and
            // the gross/net/VAT split. If Save throws, the basket is left intact so the sale can
            // be retried.
            var id = SaleWriter.Save(mode, cariId, basketSum, cashTendered, splitCash, vatLines.Select(t => new SaleWriter.Line(t.Item.ProductId, t.Item.Name, t.Item.QuantityMilli, t.Item.UnitCents, t.Gross, t.Rate, t.Net, t.Vat)).ToList());
            AuthService.TryRecordOperation("SATIS_TAMAMLANDI", "Fis #" + id);
            basket.Clear(); basketDiscountPercent = 0;
            preferredSaleCustomerId = null;
            RefreshBasket(); LoadProducts(); LoadCariler();
            // A receipt failure is reported on its own, so a sale that is already saved is not
            // shown as failed.
            try { PrintReceipt(id, null); }
            catch (Exception printEx) { RalranorDialogs.Show("Satış kaydedildi (Fiş #" + id + ") fakat fiş ekranı açılamadı: " + printEx.Message, "Fiş önizleme uyarısı", icon: MessageBoxIcon.Warning); }
        }
        catch (Exception ex)
        {
            // Stock shortages are detected by message text and shown with the warning dialog,
            // which can play a sound and speech; other errors use a plain error box.
            if (ex.Message.Contains("Stok yetersiz", StringComparison.OrdinalIgnoreCase))
                RalranorWarningDialog.Show(this, "Stok Yetersiz", ex.Message, warningSoundEnabled, "Stok yetersiz", warningSpeechEnabled);
            else RalranorDialogs.Show(ex.Message, "Satış hatası", icon: MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns the first matching row's value, or fallback when the key has no row. A database NULL
    /// becomes "" through DBNull.ToString.
    /// </summary>
    string GetSetting(string key, string fallback = "")
    {
        var table = Db.Query("SELECT deger FROM ayarlar WHERE anahtar=@k", ("@k", key));
        return table.Rows.Count > 0 ? table.Rows[0][0].ToString()! : fallback;
    }
    void ShowSettings() => ShowSettingsV17();

    /// <summary>
    /// Decodes the base64 logo setting and copies it into a new Bitmap. Image.FromStream needs its
    /// stream to stay open for the image's lifetime, and the copy makes the returned image
    /// independent of the stream disposed here. Empty text or any decoding failure returns null.
    /// </summary>
    Image? CompanyLogo()
    {
        try
        {
            var text = GetSetting("firma_logo_base64");
            if (string.IsNullOrWhiteSpace(text)) return null;
            using var memory = new MemoryStream(Convert.FromBase64String(text));
            using var image = Image.FromStream(memory);
            return new Bitmap(image);
        }
        catch { return null; }
    }
}
