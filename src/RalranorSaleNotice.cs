/*
 * Builds small fixed-size modal sale notices. CreateBase makes the window and MakeButton the flat
 * button. Confirm and Info place a title, a message and a button row in a three-row table. Each
 * disposes its form after ShowDialog returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

internal static class RalranorSaleNotice
{
    private static readonly Color Navy = Color.FromArgb(16, 47, 90);
    private static readonly Color Background = Color.FromArgb(242, 247, 253);

    /// <summary>
    /// Returns an undisposed form; the caller owns it, as Confirm and Info show by wrapping it in
    /// using.
    /// </summary>
    internal static Form CreateBase(Form owner, string title, int width = 480, int height = 255)
    {
        var form = new Form
        {
            Text = $"RALRANOR Veresiye | {title}",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(width, height),
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Background,
            ForeColor = Navy,
            Font = new Font(UiFonts.Family, 11, FontStyle.Bold),
        };
        
        return form;
    }

    /// <summary>
    /// A click closes the dialog with the given result because the form takes the button's
    /// DialogResult.
    /// </summary>
    private static Button MakeButton(string caption, Color background, DialogResult result) => new()
    {
        Text = caption,
        DialogResult = result,
        Width = 138,
        Height = 46,
        FlatStyle = FlatStyle.Flat,
        BackColor = background,
        ForeColor = Color.White,
        Font = new Font(UiFonts.Family, 10.5f, FontStyle.Bold),
        Margin = new Padding(7),
    };

    internal static DialogResult Confirm(Form owner, string title, string message, string confirmText)
    {
        using var form = CreateBase(owner, title, 480, 255);
        // Title band, message row taking the rest, button band: with 255 client height and 22
        // padding the message gets 255−44−46−60=105 pixels.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(22) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Navy, Font = new Font(UiFonts.Family, 17, FontStyle.Bold) }, 0, 0);
        layout.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Navy, Font = new Font(UiFonts.Family, 11.5f, FontStyle.Bold) }, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // Added first into the right-to-left flow, the red confirm button sits far right with
        // Vazgeç to its left.
        var yesButton = MakeButton(confirmText, Color.FromArgb(222, 57, 71), DialogResult.Yes);
        var noButton = MakeButton("Vazgeç", Navy, DialogResult.No);
        actions.Controls.Add(yesButton);
        actions.Controls.Add(noButton);
        layout.Controls.Add(actions, 0, 2);
        // Enter, Escape and initial focus all land on Vazgeç, so only a deliberate click on the
        // confirm button returns Yes.
        form.AcceptButton = noButton;
        form.CancelButton = noButton;
        form.Controls.Add(layout);
        form.ActiveControl = noButton;
        return form.ShowDialog(owner);
    }

    internal static void Info(Form owner, string title, string message)
    {
        using var form = CreateBase(owner, title, 480, 255);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(22) };
        // Same table as Confirm except a 44-pixel title band.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Navy, Font = new Font(UiFonts.Family, 17, FontStyle.Bold) }, 0, 0);
        layout.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Navy, Font = new Font(UiFonts.Family, 11.5f, FontStyle.Bold) }, 0, 1);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var okButton = MakeButton("Tamam", Color.FromArgb(21, 105, 225), DialogResult.OK);
        actions.Controls.Add(okButton);
        layout.Controls.Add(actions, 0, 2);
        // The single button answers both Enter and Escape, and the result is discarded, so Info
        // only blocks until dismissed.
        form.AcceptButton = okButton;
        form.CancelButton = okButton;
        form.Controls.Add(layout);
        form.ShowDialog(owner);
    }
}
