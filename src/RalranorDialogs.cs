using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace RALRANOR.Veresiye;

internal static class RalranorDialogs
{
    internal static DialogResult Show(string text, string caption = "RALRANOR | Bilgi", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        => ShowCore(null, text, caption, buttons, icon, defaultButton);

    internal static DialogResult Show(IWin32Window owner, string text, string caption = "RALRANOR | Bilgi", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        => ShowCore(owner, text, caption, buttons, icon, defaultButton);

    internal static void Info(IWin32Window? owner, string text, string caption = "RALRANOR | Bilgi")
        => ShowCore(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

    private static DialogResult ShowCore(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton requestedDefault)
    {
        // Results are listed in on-screen left-to-right order; any other enum value falls back to
        // a single OK.
        DialogResult[] definitions = buttons switch
        {
            MessageBoxButtons.OK => [DialogResult.OK],
            MessageBoxButtons.OKCancel => [DialogResult.OK, DialogResult.Cancel],
            MessageBoxButtons.YesNo => [DialogResult.Yes, DialogResult.No],
            MessageBoxButtons.YesNoCancel => [DialogResult.Yes, DialogResult.No, DialogResult.Cancel],
            MessageBoxButtons.RetryCancel => [DialogResult.Retry, DialogResult.Cancel],
            MessageBoxButtons.AbortRetryIgnore => [DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore],
            _ => [DialogResult.OK],
        };

        // True for every set except OK alone; it gates the success check and the default-button
        // rule below.
        bool hasAny = buttons != MessageBoxButtons.OK;
        // Success styling needs an OK-only dialog whose caption or text contains one of these
        // substrings, ignoring case; an OK dialog captioned "Kayıt tamamlandı" turns green, a
        // YesNo one does not.
        bool successText = !hasAny && (caption.Contains("başar", StringComparison.OrdinalIgnoreCase)
            || caption.Contains("tamamland", StringComparison.OrdinalIgnoreCase)
            || text.Contains("başarıyla", StringComparison.OrdinalIgnoreCase)
            || text.Contains("başarılı", StringComparison.OrdinalIgnoreCase));
        // The icon is checked before the success flag, so an Error dialog with success wording
        // stays red; success only swaps the fallback blue for green.
        var accent = icon == MessageBoxIcon.Error ? Color.FromArgb(192, 62, 74)
            : icon == MessageBoxIcon.Warning ? Color.FromArgb(202, 124, 39)
            : icon == MessageBoxIcon.Question ? Color.FromArgb(34, 111, 185)
            : successText ? Color.FromArgb(31, 128, 106) : Color.FromArgb(34, 111, 185);
        using var form = new Form
        {
            Text = string.IsNullOrWhiteSpace(caption) ? "RALRANOR | Bildirim" : caption,
            ClientSize = new Size(525, 285),
            MinimumSize = new Size(425, 260),
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.FromArgb(248, 250, 254),
            AutoScaleMode = AutoScaleMode.Dpi,
            Font = new Font("Segoe UI", 10F),
        };

        var head = new Panel { Dock = DockStyle.Top, Height = 67, BackColor = accent };
        // Symbol and title follow the same icon and success rules as the accent; Information and
        // None both fall to the "i" branch.
        head.Controls.Add(new Label
        {
            Text = (icon == MessageBoxIcon.Error ? "✕" : icon == MessageBoxIcon.Warning ? "!" : icon == MessageBoxIcon.Question ? "?" : "i") + "  " +
                   (icon == MessageBoxIcon.Error ? "HATA" : icon == MessageBoxIcon.Warning ? "UYARI" : icon == MessageBoxIcon.Question ? "ONAY" : successText ? "BAŞARILI" : "BİLGİ"),
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 16F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
        });
        // A read-only borderless TextBox lets long messages scroll and be selected; TabStop is off
        // so focus stays on the buttons.
        var bodyText = new TextBox
        {
            ReadOnly = true,
            Multiline = true,
            BorderStyle = BorderStyle.None,
            TabStop = false,
            ScrollBars = ScrollBars.Vertical,
            BackColor = form.BackColor,
            ForeColor = Color.FromArgb(28, 46, 73),
            Font = new Font("Segoe UI", 11F),
            Text = text ?? "",
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(26, 23, 26, 12) };
        body.Controls.Add(bodyText);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 79,
            Padding = new Padding(16, 15, 16, 10),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
        };

        // Enter goes to the least committing choice: Cancel if present, else No, else Abort. So
        // YesNo defaults to No and AbortRetryIgnore to Abort, while OK-only uses OK.
        DialogResult activeDefault = hasAny
            ? (definitions.Contains(DialogResult.Cancel) ? DialogResult.Cancel : definitions.Contains(DialogResult.No) ? DialogResult.No : definitions.Contains(DialogResult.Abort) ? DialogResult.Abort : DialogResult.Ignore)
            : definitions[0];
        Button? defaultButton = null;
        // Reversed input into a right-to-left flow puts the first added button rightmost, so the
        // row reads in definition order, e.g. Yes, No, Cancel.
        foreach (DialogResult result in definitions.Reverse())
        {
            var text2 = result switch
            {
                DialogResult.Yes => "Evet, Onayla",
                DialogResult.No => "Hayır",
                DialogResult.Cancel => "Vazgeç",
                DialogResult.Retry => "Yeniden Dene",
                DialogResult.Abort => "İşlemi Durdur",
                DialogResult.Ignore => "Yoksay",
                _ => "Tamam",
            };
            // No, Cancel, Abort and OK get a pale fill with navy text; Yes, Retry and Ignore take
            // the accent fill.
            bool destructiveLight = result is DialogResult.No or DialogResult.Cancel or DialogResult.Abort or DialogResult.OK;
            var button = new Button
            {
                Text = text2,
                Width = definitions.Length == 3 ? 145 : definitions.Length == 1 ? 170 : 202,
                Height = 43,
                Margin = new Padding(7, 0, 0, 0),
                DialogResult = result,
                Cursor = Cursors.Hand,
                BackColor = destructiveLight ? Color.FromArgb(228, 237, 248) : accent,
                ForeColor = destructiveLight ? Color.FromArgb(16, 47, 90) : Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            };
            button.FlatAppearance.BorderSize = 0;
            actions.Controls.Add(button);
            if (result == activeDefault)
            {
                defaultButton = button;
            }
            // The first match in the reversed pass wins. For YesNoCancel that is Cancel, so Escape
            // returns Cancel.
            if (form.CancelButton is null && result is DialogResult.Cancel or DialogResult.No or DialogResult.Abort)
            {
                form.CancelButton = button;
            }
        }

        // Body goes in first and head last, so docking places the Top and Bottom panels before the
        // Fill panel takes the space left between them.
        form.Controls.Add(body);
        form.Controls.Add(actions);
        form.Controls.Add(head);
        if (defaultButton is not null)
        {
            form.AcceptButton = defaultButton;
            form.ActiveControl = defaultButton;
        }

        return owner is null ? form.ShowDialog() : form.ShowDialog(owner);
    }
}
