/*
 * Shows a modal yes/no confirmation form with a coloured header, a message body and two footer
 * buttons, and returns true only when the form closes with DialogResult.Yes. The destructive flag
 * switches the header and the affirmative button between red and blue tones.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

internal static class RalranorActionConfirmDialog
{
    /// <summary>
    /// Returns false for every close other than a click on the affirmative button, including
    /// Escape, Enter and the title-bar close box.
    /// </summary>
    internal static bool Confirm(IWin32Window owner, string title, string message,
        string affirmative = "Evet, Devam Et", bool destructive = true)
    {
        using var dialog = new Form {
            Text = "RALRANOR Veresiye | İşlem Onayı", ClientSize = new Size(570, 298), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi, BackColor = Color.White, Font = new Font(UiFonts.Family, 10F) };
        // Three stacked rows: a fixed 74-pixel header, a message area that takes all remaining
        // height, and a fixed 73-pixel footer.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0), Margin = new Padding(0) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 73));
        layout.Controls.Add(new Label { Text = "⚠  " + title.ToUpperInvariant(), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(22, 0, 12, 0), Font = new Font(UiFonts.Family, 16F, FontStyle.Bold), ForeColor = Color.White,
            BackColor = destructive ? Color.FromArgb(160, 39, 50) : Color.FromArgb(16, 47, 90) }, 0, 0);
        layout.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(23, 22, 23, 6),
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font(UiFonts.Family, 11F), ForeColor = Color.FromArgb(32, 50, 71),
            AutoSize = false }, 0, 1);
        // RightToLeft flow places the first-added button (cancel) at the far right and the
        // affirmative button to its left.
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 20, 9), FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, BackColor = Color.FromArgb(239, 244, 250) };
        var cancel = new Button { Text = "Vazgeç", Width = 130, Height = 43, DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        var yes = new Button { Text = affirmative, Width = 193, Height = 43, DialogResult = DialogResult.Yes,
            BackColor = destructive ? Color.FromArgb(194, 54, 63) : Color.FromArgb(21, 108, 173), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat };
        footer.Controls.Add(cancel); footer.Controls.Add(yes);
        layout.Controls.Add(footer, 0, 2); dialog.Controls.Add(layout);
        // Enter and Escape both trigger cancel, and focus starts on it, so confirming needs a
        // deliberate click on the affirmative button.
        dialog.CancelButton = cancel; dialog.AcceptButton = cancel; dialog.ActiveControl = cancel;
        return dialog.ShowDialog(owner) == DialogResult.Yes;
    }
}
