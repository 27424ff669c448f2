namespace RALRANOR.Veresiye;

/// <summary>Shared style helpers, imported with <c>using static</c> by the sales files.</summary>
static class UiStyle { }

/// <summary>Double-buffered panel; ApplyPastelPalette keeps the text colour of these.</summary>
class BasePanel : Panel
{
    public BasePanel() { DoubleBuffered = true; ResizeRedraw = true; }
}

sealed class BufferedPanel : BasePanel { }

sealed class BufferedTableLayoutPanel : TableLayoutPanel
{
    public BufferedTableLayoutPanel() => DoubleBuffered = true;
}

sealed class BufferedFlowLayoutPanel : FlowLayoutPanel
{
    public BufferedFlowLayoutPanel() => DoubleBuffered = true;
}

/// <summary>The outer shell of a dashboard card; it fills its grid cell.</summary>
sealed class DashboardShell : BasePanel
{
    public DashboardShell() { Dock = DockStyle.Fill; Margin = new Padding(5); Padding = new Padding(1); }
}

/// <summary>Draws one price text centred in the panel, e.g. the total on the customer display.</summary>
sealed class CenteredTotalPanel : BasePanel
{
    string price = "";
    Color priceColor = Color.White;
    Font? priceFont;

    public string Price { get => price; set { price = value ?? ""; Invalidate(); } }
    public Color PriceColor { get => priceColor; set { priceColor = value; Invalidate(); } }
    /// <summary>The panel owns the font it is given and disposes the one it replaces.</summary>
    public Font PriceFont { get => priceFont ?? Font; set { if (!ReferenceEquals(priceFont, value)) priceFont?.Dispose(); priceFont = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, price, PriceFont, ClientRectangle, priceColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    protected override void Dispose(bool disposing) { if (disposing) priceFont?.Dispose(); base.Dispose(disposing); }
}

/// <summary>Flat button for dark backgrounds: no border, hand cursor.</summary>
sealed class DarkButton : Button
{
    public DarkButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; }
}

/// <summary>One entry of the customer action menu; Key names it in the saved menu order.</summary>
sealed class CariActionTile : Button
{
    public CariActionTile(string key, string text, Color accent)
    {
        Key = key; Accent = accent; Text = text;
        FlatStyle = FlatStyle.Flat; TextAlign = ContentAlignment.MiddleLeft; Height = 38; Margin = new Padding(0, 2, 0, 2);
        Font = new Font(UiFonts.Family, 9, FontStyle.Bold); BackColor = Color.White; ForeColor = accent; Cursor = Cursors.Hand;
        FlatAppearance.BorderColor = Color.FromArgb(214, 225, 240);
    }

    public string Key { get; }
    public Color Accent { get; }
}

/// <summary>A header button in the menu-order list: its index and its one-line text.</summary>
sealed class HeaderMenuItem
{
    public HeaderMenuItem(int id, string text) { Id = id; Text = text.Replace("\r", "").Replace('\n', ' '); }
    public int Id { get; }
    public string Text { get; }
    public override string ToString() => Text;
}

/// <summary>A short notice at the bottom of the owner's window that closes by itself.</summary>
static class ToastCenter
{
    internal static void Show(Control owner, string text)
    {
        var form = owner.FindForm() ?? owner as Form;
        var toast = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false, TopMost = true, BackColor = Color.FromArgb(16, 47, 90), ClientSize = new Size(460, 58) };
        toast.Controls.Add(new Label { Dock = DockStyle.Fill, Text = text, ForeColor = Color.White, Font = new Font(UiFonts.Family, 11, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter });
        var area = form is { IsDisposed: false } ? form.Bounds : Screen.FromControl(owner).WorkingArea;
        toast.Location = new Point(area.Left + (area.Width - toast.Width) / 2, area.Bottom - toast.Height - 40);
        var timer = new Timer { Interval = 2500 };
        timer.Tick += (_, _) => { timer.Stop(); toast.Close(); };
        toast.FormClosed += (_, _) => timer.Dispose();
        toast.Shown += (_, _) => timer.Start();
        if (form is { IsDisposed: false }) toast.Show(form); else toast.Show();
    }
}
