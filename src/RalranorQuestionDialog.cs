/*
 * Shows a fixed-size modal question with a blue header, the message and two buttons, and returns
 * the DialogResult of the answer. Ask wraps Decide with stock Turkish button texts and turns the
 * answer into a bool.
 */
namespace RALRANOR.Veresiye;

/// <summary>
/// A question with two named answers. Enter and Escape give the "no" answer and closing the window
/// gives Cancel, so a stray keystroke never confirms.
/// </summary>
internal static class RalranorQuestionDialog
{
    /// <summary>
    /// Returns true only for Yes. No, Enter, Escape and closing the window all give false.
    /// </summary>
    internal static bool Ask(IWin32Window owner, string title, string message) => Decide(owner, title, message, "Evet, Devam Et", "Vazgeç") == DialogResult.Yes;

    internal static DialogResult Decide(IWin32Window owner, string title, string message, string yesText, string noText)
    {
        using var dialog = new Form { Text = "RALRANOR | " + title, ClientSize = new Size(560, 270), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi, BackColor = Color.White, Font = new Font(UiFonts.Family, 10F) };
        var head = new Label { Text = "?  " + title, Dock = DockStyle.Top, Height = 64, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(20, 0, 10, 0),
            Font = new Font(UiFonts.Family, 15F, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.FromArgb(34, 111, 185) };
        var text = new Label { Text = message, Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 6), TextAlign = ContentAlignment.MiddleLeft, Font = new Font(UiFonts.Family, 11F), ForeColor = Color.FromArgb(32, 50, 71) };
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(16, 12, 18, 8), FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Color.FromArgb(239, 244, 250) };
        var no = new Button { Text = noText, Width = 180, Height = 43, DialogResult = DialogResult.No, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        var yes = new Button { Text = yesText, Width = 180, Height = 43, DialogResult = DialogResult.Yes, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(21, 108, 173), ForeColor = Color.White };
        // The footer flows right to left, so the no button, added first, sits at the far right and
        // the yes button sits to its left.
        footer.Controls.Add(no); footer.Controls.Add(yes);
        // Docked controls are laid out starting from the last one added. The header takes the top,
        // the footer takes the bottom, and the message, added first, fills the space that is left.
        dialog.Controls.Add(text); dialog.Controls.Add(footer); dialog.Controls.Add(head);
        // Focus also starts on the no button, so pressing Space as soon as the window opens
        // declines as well.
        dialog.AcceptButton = no; dialog.CancelButton = no; dialog.ActiveControl = no;
        return dialog.ShowDialog(owner);
    }
}
