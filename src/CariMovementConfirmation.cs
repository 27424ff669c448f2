/*
 * Builds a modal two-column form that lists the movement's fields. Depending on the movement code
 * it adds a cash option or a reminder date. Those choices are read back only when the user presses
 * the confirm button.
 */
using System.Globalization;

namespace RALRANOR.Veresiye;

/// <summary>Shows a cari movement with the balance before and after it; true only when the user confirms.</summary>
internal static class CariMovementConfirmation
{
    /// <summary>
    /// cash is offered for TAHSILAT and ODEME only, the reminder date for BORC only; both start off.
    /// </summary>
    internal static bool Confirm(IWin32Window owner, string customer, string typeName, string code, decimal amount, DateTime date, string note,
        string oldBalance, string newBalance, out bool cash, out DateTime? due)
    {
        // Fixed-size, centred on the owner and kept off the taskbar.
        using var dlg = new Form { Text = "RALRANOR Cari | İşlem Onayı", ClientSize = new(560, 420), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = new(UiFonts.Family, 10), BackColor = Color.White };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(16), ColumnCount = 2, RowCount = 10 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call fills the next row: a bold label in the 160-pixel column, with the value
        // stretched over the rest.
        void Row(string label, Control value) { value.Dock = DockStyle.Fill; layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new(UiFonts.Family, 10, FontStyle.Bold) }); layout.Controls.Add(value); }
        Label Text(string t) => new() { Text = t, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Height = 30 };
        // Amounts use Turkish grouping, so 1234.5 shows as 1.234,50 ₺.
        Row("Cari", Text(customer)); Row("İşlem", Text(typeName)); Row("Tutar", Text(amount.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " ₺"));
        Row("Tarih", Text(date.ToString("dd.MM.yyyy"))); Row("Açıklama", Text(note)); Row("Önceki bakiye", Text(oldBalance)); Row("Yeni bakiye", Text(newBalance));
        // Any code other than TAHSILAT gets the payment wording; the box is shown only for
        // TAHSILAT or ODEME.
        var cashBox = new CheckBox { Text = code == "TAHSILAT" ? "Nakit tahsilat: kasaya giriş olarak işle" : "Nakit ödeme: kasadan çıkış olarak işle", Height = 30 };
        // The optional date starts unchecked and one month after the movement date.
        var duePicker = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Value = date.Date.AddMonths(1) };
        if (code is "TAHSILAT" or "ODEME") Row("Kasa", cashBox);
        if (code == "BORC") Row("Ödeme günü", duePicker);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Height = 46 };
        var ok = new Button { Text = "Onayla ve Kaydet", AutoSize = true, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(18, 102, 232), ForeColor = Color.White };
        var cancel = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel); Row("", buttons);
        // Enter confirms and Esc cancels.
        dlg.Controls.Add(layout); dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        var confirmed = dlg.ShowDialog(owner) == DialogResult.OK;
        // After a cancel both outputs stay false or null, whatever the controls show.
        cash = confirmed && code is "TAHSILAT" or "ODEME" && cashBox.Checked;
        // Only the date part is returned.
        due = confirmed && code == "BORC" && duePicker.Checked ? duePicker.Value.Date : null;
        return confirmed;
    }
}
