/*
 * A WinForms label that paints its own bold text. It shrinks the font in half-point steps from the
 * preferred size until the text fits on one line inside an inset area, and it never goes below 10
 * points.
 */
namespace RALRANOR.Veresiye;

internal sealed class StableBalanceLabel : Label
{
    private readonly float preferredPoints;

    public StableBalanceLabel(float preferredPoints)
    {
        this.preferredPoints = preferredPoints;
        AutoSize = false;
        AutoEllipsis = false;
        TextAlign = ContentAlignment.MiddleCenter;
        UseCompatibleTextRendering = false;
        // With UserPaint and AllPaintingInWmPaint, OnPaint draws both the background and the text,
        // and OptimizedDoubleBuffer avoids flicker while the size search runs.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint,
            true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var background = new SolidBrush(BackColor);
        e.Graphics.FillRectangle(background, ClientRectangle);
        // Under 8 pixels in either dimension, the insets below would leave no drawable area, so
        // only the background is painted.
        if (ClientSize.Width < 8 || ClientSize.Height < 8 || string.IsNullOrEmpty(Text))
            return;

        // Insets are 4 pixels left and right and 2 pixels top and bottom; a 200x40 client area
        // gives 192x36.
        Rectangle bounds = new(4, 2, ClientSize.Width - 8, ClientSize.Height - 4);
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter
            | TextFormatFlags.HorizontalCenter;

        Font? chosen = null;
        // With preferredPoints 24 this tries 24, 23.5 and so on down to 10, at most 29 fonts. A
        // preferredPoints below 10 skips the loop and falls back to 10 points, which may overflow.
        for (float size = preferredPoints; size >= 10; size -= .5f)
        {
            var candidate = new Font(UiFonts.Family, size, FontStyle.Bold);
            // Measuring against an unbounded size reports the full single-line extent, so the fit
            // test compares the true text width.
            var measured = TextRenderer.MeasureText(e.Graphics, Text, candidate, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            if (measured.Width <= bounds.Width && measured.Height <= bounds.Height)
            {
                // The accepted font is disposed by the using declaration after drawing; rejected
                // candidates are disposed in the loop.
                chosen = candidate;
                break;
            }

            candidate.Dispose();
        }

        using Font font = chosen ?? new Font(UiFonts.Family, 10, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, Text, font, bounds, ForeColor, flags);
    }
}
