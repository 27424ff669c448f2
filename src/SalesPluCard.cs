/*
 * Draws a product tile as a fully custom-painted button: a rounded card, a photo area clipped to
 * rounded corners, then centred name and price rows, plus a badge and focus outline when those
 * apply. Every paint recomputes the layout from the current Width and Height and reads the public
 * properties, so the property setters hold no layout state. They also do not call Invalidate, so
 * the card shows new values only on its next repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

internal sealed class SalesPluCard : Button
{
    private const int CornerRadius = 13;

    public SalesPluCard()
    {
        // UserPaint hands all drawing to OnPaint instead of the standard button look, and double
        // buffering keeps repaints from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public string ProductName { get; set; } = "";

    public string PriceText { get; set; } = "";

    public string StockText { get; set; } = "";

    public Image? ProductImage { get; set; }

    public bool OutOfStock { get; set; }

    public bool LowStock { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's background colours the corners outside the rounded path so they
        // blend into the container; a fixed colour is used when there is no parent.
        graphics.Clear(Parent?.BackColor ?? Color.FromArgb(244, 248, 253));

        // The card is inset by 1 px and shrunk by 3 so its 1 px border stays inside the client
        // area; Math.Max keeps the size at least 1 on tiny controls.
        Rectangle cardRect = new(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        using GraphicsPath cardPath = new();
        int diameter = CornerRadius * 2;
        // Four 90-degree arcs, each in a 26x26 box, trace the corners clockwise from top-left, and
        // CloseFigure joins them with straight edges.
        cardPath.AddArc(cardRect.Left, cardRect.Top, diameter, diameter, 180, 90);
        cardPath.AddArc(cardRect.Right - diameter, cardRect.Top, diameter, diameter, 270, 90);
        cardPath.AddArc(cardRect.Right - diameter, cardRect.Bottom - diameter, diameter, diameter, 0, 90);
        cardPath.AddArc(cardRect.Left, cardRect.Bottom - diameter, diameter, diameter, 90, 90);
        cardPath.CloseFigure();

        // The card colour is reused below to fill the photo background, so an empty photo area
        // matches the card.
        Color cardColor = OutOfStock ? Color.FromArgb(255, 235, 239) : Color.White;
        using (var fillBrush = new SolidBrush(cardColor))
        {
            graphics.FillPath(fillBrush, cardPath);
        }

        using (var borderPen = new Pen(OutOfStock
            ? Color.FromArgb(220, 100, 110)
            : Color.FromArgb(211, 225, 241)))
        {
            graphics.DrawPath(borderPen, cardPath);
        }

        // The photo takes all but the bottom 78 px, which holds the name and price rows; a 120x150
        // button gets a 100x72 photo at (9,8). The minimums are 16x35.
        Rectangle photoRect = new(9, 8, Math.Max(16, Width - 20), Math.Max(35, Height - 78));
        using (var photoPath = new GraphicsPath())
        {
            // The corner radius is capped at 10 and at a third of the shorter side: 100x72 gives
            // diameter 20, while 16x35 gives min(10,5)*2 = 10.
            int photoDiameter = Math.Min(10, Math.Min(photoRect.Width, photoRect.Height) / 3) * 2;
            photoPath.AddArc(photoRect.Left, photoRect.Top, photoDiameter, photoDiameter, 180, 90);
            photoPath.AddArc(photoRect.Right - photoDiameter, photoRect.Top, photoDiameter, photoDiameter, 270, 90);
            photoPath.AddArc(photoRect.Right - photoDiameter, photoRect.Bottom - photoDiameter, photoDiameter, photoDiameter, 0, 90);
            photoPath.AddArc(photoRect.Left, photoRect.Bottom - photoDiameter, photoDiameter, photoDiameter, 90, 90);
            photoPath.CloseFigure();

            // Save and Restore undo the clip and interpolation changes, so the text and focus
            // outline drawn later are not clipped to the photo.
            GraphicsState state = graphics.Save();
            graphics.SetClip(photoPath);
            using (var photoBrush = new SolidBrush(cardColor))
            {
                graphics.FillRectangle(photoBrush, photoRect);
            }

            if (ProductImage is not null)
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Taking the larger ratio scales the image to cover the whole area, and the clip
                // crops the overflow around the centre. For example, a 200x100 image in 100x72
                // scales by 0.72 to 144x72 and is drawn at x offset -22.
                double scale = Math.Max(
                    photoRect.Width / (double)ProductImage.Width,
                    photoRect.Height / (double)ProductImage.Height);
                int drawWidth = Math.Max(1, (int)Math.Ceiling(ProductImage.Width * scale));
                int drawHeight = Math.Max(1, (int)Math.Ceiling(ProductImage.Height * scale));
                graphics.DrawImage(
                    ProductImage,
                    new Rectangle(
                        photoRect.Left + ((photoRect.Width - drawWidth) / 2),
                        photoRect.Top + ((photoRect.Height - drawHeight) / 2),
                        drawWidth,
                        drawHeight));
            }
            else
            {
                // With no image, a fixed 36x27 frame with a zigzag line inside is centred in the
                // photo area.
                using var photoPen = new Pen(Color.FromArgb(149, 174, 204), 2.5F);
                Rectangle icon = new(
                    photoRect.Left + ((photoRect.Width - 36) / 2),
                    photoRect.Top + ((photoRect.Height - 27) / 2),
                    36,
                    27);
                graphics.DrawRectangle(photoPen, icon);
                graphics.DrawLine(photoPen, icon.Left + 4, icon.Bottom - 5, icon.Left + 14, icon.Top + 13);
                graphics.DrawLine(photoPen, icon.Left + 14, icon.Top + 13, icon.Left + 22, icon.Bottom - 6);
                graphics.DrawLine(photoPen, icon.Left + 22, icon.Bottom - 6, icon.Right - 4, icon.Top + 10);
            }

            graphics.Restore(state);
        }

        // The name row is 37 px high, so with WordBreak it can wrap to about two lines before the
        // ellipsis applies; the price row sits directly below it.
        Rectangle nameRect = new(7, photoRect.Bottom + 3, Math.Max(10, Width - 14), 37);
        Rectangle priceRect = new(7, nameRect.Bottom, Math.Max(10, Width - 14), 20);

        using var nameFont = new Font(Font.FontFamily, 10.0F, FontStyle.Bold);
        using var priceFont = new Font(Font.FontFamily, 10.0F, FontStyle.Bold);
        TextRenderer.DrawText(
            graphics,
            ProductName,
            nameFont,
            nameRect,
            Color.FromArgb(18, 47, 84),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(
            graphics,
            PriceText,
            priceFont,
            priceRect,
            Color.FromArgb(16, 70, 144),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        if (OutOfStock)
        {
            using var badgeFont = new Font(Font.FontFamily, 8.0F, FontStyle.Bold);
            // The badge is right-aligned in a strip across the top of the photo. It is drawn after
            // Restore, so it is not clipped and appears over the image.
            Rectangle badgeRect = new(9, 10, Math.Max(20, Width - 18), 18);
            TextRenderer.DrawText(
                graphics,
                "STOK YOK",
                badgeFont,
                badgeRect,
                Color.FromArgb(185, 24, 45),
                TextFormatFlags.Right);
        }

        if (Focused)
        {
            // The focus outline is inset 5 px so it sits inside the rounded border.
            ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(cardRect, -5, -5));
        }
    }
}
