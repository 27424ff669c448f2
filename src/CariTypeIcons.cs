/*
 * Draws three 26×26 antialiased outline badges, a person, a truck and a combined person-and-truck,
 * when the class is first used. Each one is kept in a static field and shared by every caller.
 * Draw picks the badge from its two flags, and the combined case returns early.
 */
using System.Drawing.Drawing2D;

namespace RALRANOR.Veresiye;

/// <summary>
/// Small premium vector-style type badges for customer / supplier / both records.
/// Drawn once as static bitmaps to keep scrolling lightweight.
/// </summary>
internal static class CariTypeIcons
{
    internal static readonly Bitmap Person = Draw(supplier: false, both: false);
    internal static readonly Bitmap Truck = Draw(supplier: true, both: false);
    internal static readonly Bitmap Both = Draw(supplier: true, both: true);

    /// <summary>
    /// The main pen is teal for supplier and blue otherwise, 2.1 units wide.
    /// </summary>
    private static Bitmap Draw(bool supplier, bool both)
    {
        var size = 26;
        var bitmap = new Bitmap(size, size);
        using var graph = Graphics.FromImage(bitmap);
        graph.SmoothingMode = SmoothingMode.AntiAlias;

        var blue = Color.FromArgb(28, 105, 213);
        var teal = Color.FromArgb(11, 133, 112);
        using var pen = new Pen(supplier ? teal : blue, 2.1f);
        if (both)
        {
            // Customer person + supplier truck, compact dual icon.
            graph.DrawEllipse(pen, 1, 3, 10, 10);
            // The person here is drawn with pen, which is teal because Both passes supplier: true;
            // the truck uses a thinner 1.8-unit pen.
            graph.DrawArc(pen, 0, 14, 12, 9, 190, 160);
            using var tealPen = new Pen(Color.FromArgb(11, 133, 112), 1.8f);
            graph.DrawRectangle(tealPen, 13, 9, 8, 9);
            graph.DrawLine(tealPen, 21, 12, 24, 14);
            graph.DrawLine(tealPen, 24, 14, 24, 18);
            graph.DrawEllipse(tealPen, 14, 18, 3, 3);
            graph.DrawEllipse(tealPen, 20, 18, 3, 3);
            return bitmap;
        }

        if (supplier)
        {
            // Cargo box, then cab outline, then two wheels along the bottom edge.
            graph.DrawRectangle(pen, 2, 6, 14, 12);
            graph.DrawLine(pen, 16, 9, 22, 9);
            graph.DrawLine(pen, 22, 9, 25, 14);
            graph.DrawLine(pen, 25, 14, 25, 18);
            graph.DrawEllipse(pen, 5, 18, 5, 5);
            graph.DrawEllipse(pen, 18, 18, 5, 5);
        }
        else
        {
            // Head circle above an upper half-ellipse for the shoulders.
            graph.DrawEllipse(pen, 8, 3, 10, 10);
            graph.DrawArc(pen, 4, 14, 18, 11, 180, 180);
        }
        return bitmap;
    }
}
