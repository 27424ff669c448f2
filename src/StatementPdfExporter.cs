/*
 * Renders an account statement as one bitmap per page and encodes each page as a JPEG. It then
 * wraps the JPEGs in a small hand-built PDF and writes the file through a temporary copy. The
 * running balance and the debit and credit totals live outside the page loop, so they carry from
 * page to page and only the last page prints the final figures. All pages are rendered first, then
 * the PDF bytes are built, and only then is anything written to disk.
 */
using System.Data;
using System.Globalization;

namespace RALRANOR.Veresiye;

internal static class StatementPdfExporter
{
    /// <summary>
    /// Used for number formatting, so amounts come out with a dot for thousands and a comma for
    /// decimals.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly System.Drawing.Color Navy = System.Drawing.Color.FromArgb(13, 45, 87);
    private static readonly System.Drawing.Color Orange = System.Drawing.Color.FromArgb(247, 112, 26);
    /// <summary>
    /// At the 150 dpi set on each page, 1240 x 1754 pixels is A4 size.
    /// </summary>
    private const int PaperWidth = 1240;
    private const int PaperHeight = 1754;
    private const int RowsPerPage = 24;

    internal static void Write(string outputFile, string customer, string phone, DateTime start, DateTime end, long opening, DataTable movements)
    {
        if (start.Date > end.Date) throw new ArgumentException("Tarih aralığı geçersiz.");
        ArgumentNullException.ThrowIfNull(movements);
        // Ceiling division: 50 rows gives (50 + 23) / 24 = 3 pages. Zero rows still produces one
        // page carrying the header and the opening balance.
        var pageCount = Math.Max(1, (movements.Rows.Count + RowsPerPage - 1) / RowsPerPage);
        var pages = new List<byte[]>(pageCount);
        // Starts from the opening balance and is updated row by row across all pages, so each page
        // continues from the previous page's last balance.
        var balance = opening;
        long debit = 0, credit = 0;
        try
        {
        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            using var page = new System.Drawing.Bitmap(PaperWidth, PaperHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            page.SetResolution(150, 150);
            using var graphics = System.Drawing.Graphics.FromImage(page);
            graphics.Clear(System.Drawing.Color.White);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Pixel-unit fonts make sizes map directly to bitmap pixels, independent of the
            // resolution set above.
            using var title = new System.Drawing.Font(UiFonts.Family, 40, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var small = new System.Drawing.Font(UiFonts.Family, 20, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            using var smallBold = new System.Drawing.Font(UiFonts.Family, 22, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var cell = new System.Drawing.Font(UiFonts.Family, 19, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            using var footFont = new System.Drawing.Font(UiFonts.Family, 17, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            using var total = new System.Drawing.Font(UiFonts.Family, 28, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var navyBrush = new System.Drawing.SolidBrush(Navy);
            using var stripeBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(234, 241, 250));
            using var grayBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(93, 108, 128));
            using var zebraBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(247, 250, 254));
            using var rulePen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(224, 233, 245), 1);
            using var orangeBrush = new System.Drawing.SolidBrush(Orange);
            graphics.FillRectangle(navyBrush, 0, 0, PaperWidth, 160);
            graphics.FillRectangle(orangeBrush, 0, 160, PaperWidth, 9);
            graphics.DrawString("RALRANOR VERESİYE", title, System.Drawing.Brushes.White, 62, 38);
            graphics.DrawString("CARİ HESAP EKSTRESİ", smallBold, System.Drawing.Brushes.White, 65, 102);
            DrawRight(graphics, $"Sayfa {pageIndex + 1} / {pageCount}", small, System.Drawing.Brushes.White, 1175, 110, 240);
            graphics.FillRectangle(stripeBrush, 62, 205, 1115, 148);
            graphics.DrawString("CARİ ADI", footFont, grayBrush, 83, 220);
            graphics.DrawString(customer, smallBold, navyBrush, new System.Drawing.RectangleF(83, 245, 1050, 37));
            graphics.DrawString("Telefon: " + (string.IsNullOrWhiteSpace(phone) ? "-" : phone), footFont, navyBrush, 83, 302);
            graphics.DrawString($"Dönem: {start:dd.MM.yyyy} - {end:dd.MM.yyyy}", footFont, navyBrush, 730, 302);
            graphics.DrawString("Dönem başı devir bakiyesi:", small, grayBrush, 64, 381);
            DrawRight(graphics, Money(opening), smallBold, navyBrush, 1174, 374, 400);
            graphics.FillRectangle(navyBrush, 62, 435, 1115, 49);
            // Columns 3 to 5 (Borç, Alacak, Bakiye) are right-aligned through the i >= 3 test,
            // here and in the row loop.
            int[] columnX = [74, 212, 375, 747, 889, 1021], columnWidth = [133, 155, 365, 137, 125, 145];
            string[] heads = ["Tarih", "İşlem", "Açıklama", "Borç", "Alacak", "Bakiye"];
            for (var i = 0; i < heads.Length; i++) DrawCell(graphics, heads[i], smallBold, System.Drawing.Brushes.White, columnX[i], 442, columnWidth[i], 37, i >= 3);
            // Slices rows per page: page index 1 covers rows 24 to 47, and the last page stops at
            // the row count.
            var firstRow = pageIndex * RowsPerPage;
            var endRow = Math.Min(movements.Rows.Count, firstRow + RowsPerPage);
            for (var i = firstRow; i < endRow; i++)
            {
                var row = movements.Rows[i];
                var type = row["tur"]?.ToString() ?? "";
                var amount = Convert.ToInt64(row["tutar_kurus"], Tr);
                // BORC and ODEME raise the balance; every other code lowers it, including ALACAK,
                // TAHSILAT and unknown codes. Amounts are in kuruş: opening 10000 plus BORC 2500
                // gives 12500, and a following TAHSILAT of 1000 gives 11500.
                var change = type is "BORC" or "ODEME" ? amount : -amount;
                // checked makes an overflowing balance throw OverflowException instead of wrapping
                // around.
                balance = checked(balance + change);
                // The total is chosen by the sign of change, so a zero-amount row adds nothing to
                // either total and is left out of both amount columns.
                if (change > 0) debit += amount; else credit += amount;
                // 43-pixel rows start right under the header band (435 + 49 = 484). Twenty-four
                // rows end at 1516, above the footer rule at 1585.
                var y = 484 + (i - firstRow) * 43;
                if ((i - firstRow) % 2 == 0) graphics.FillRectangle(zebraBrush, 62, y, 1115, 43);
                graphics.DrawLine(rulePen, 62, y + 43, 1177, y + 43);
                // Parses with the current culture; text that does not parse is printed as stored.
                var date = DateTime.TryParse(row["tarih"]?.ToString(), out var parsed) ? parsed.ToString("dd.MM.yyyy", Tr) : row["tarih"]?.ToString() ?? "";
                // Unrecognised type codes are shown unchanged.
                var typeText = type switch { "BORC" => "Borç", "ALACAK" => "Alacak", "TAHSILAT" => "Tahsilat", "ODEME" => "Ödeme", _ => type };
                var values = new[] { date, typeText, row["aciklama"]?.ToString() ?? "", change > 0 ? Money(amount) : "", change < 0 ? Money(amount) : "", Money(balance) };
                for (var c = 0; c < values.Length; c++) DrawCell(graphics, values[c], cell, navyBrush, columnX[c], y + 8, columnWidth[c], 27, c >= 3);
            }
            var footY = 1585;
            using (var ending = new System.Drawing.Pen(Navy, 2)) graphics.DrawLine(ending, 62, footY, 1177, footY);
            // Only the last page has the complete debit, credit and balance figures; earlier pages
            // show a continuation note instead.
            if (pageIndex == pageCount - 1)
            {
                graphics.DrawString("Toplam Borç: " + Money(debit) + "     Toplam Alacak: " + Money(credit), footFont, grayBrush, 64, footY + 14);
                graphics.DrawString("DÖNEM SONU BAKİYE", small, navyBrush, 64, footY + 58);
                DrawRight(graphics, Money(balance), total, navyBrush, 1175, footY + 50, 480);
            }
            else graphics.DrawString("Devamı sonraki sayfada...", footFont, grayBrush, 64, footY + 38);
            graphics.DrawString("RALRANOR VERESİYE  •  Bilgilendirme amaçlı cari hesap ekstresidir; mali belge değildir.", footFont, grayBrush, 64, 1715);
            using var jpegStream = new MemoryStream();
            // First throws InvalidOperationException if no JPEG encoder is installed.
            var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var qualityParams = new System.Drawing.Imaging.EncoderParameters(1);
            qualityParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
            page.Save(jpegStream, jpeg, qualityParams);
            pages.Add(jpegStream.ToArray());
        }
        var bytes = BuildImagePdf(pages);
        var parent = Path.GetDirectoryName(Path.GetFullPath(outputFile)); if (parent == null) throw new InvalidOperationException("PDF yolu geçersiz.");
        // Writing to a ".partial" file and then moving it with overwrite means the target is only
        // replaced by complete bytes. The finally block removes the temporary file if the write or
        // the move fails.
        Directory.CreateDirectory(parent); var temp = outputFile + ".partial"; try { File.WriteAllBytes(temp, bytes); File.Move(temp, outputFile, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { pages.Clear(); }
    }

    /// <summary>
    /// Converts kuruş to lira in decimal: 123456 becomes "1.234,56 ₺".
    /// </summary>
    private static string Money(long amount) => (amount / 100m).ToString("N2", Tr) + " ₺";
    /// <summary>
    /// Anchors text at its right edge by placing a box of the given width that ends at rightX.
    /// </summary>
    private static void DrawRight(System.Drawing.Graphics g, string text, System.Drawing.Font font, System.Drawing.Brush color, float rightX, float y, float width) => DrawCell(g, text, font, color, rightX - width, y, width, 46, true);
    /// <summary>
    /// Draws one line of text, vertically centred in the box, cut with an ellipsis when it does not
    /// fit.
    /// </summary>
    private static void DrawCell(System.Drawing.Graphics g, string text, System.Drawing.Font font, System.Drawing.Brush brush, float x, float y, float width, float height, bool right = false)
    {
        using var fmt = new System.Drawing.StringFormat { Trimming = System.Drawing.StringTrimming.EllipsisCharacter, FormatFlags = System.Drawing.StringFormatFlags.NoWrap };
        fmt.Alignment = right ? System.Drawing.StringAlignment.Far : System.Drawing.StringAlignment.Near; fmt.LineAlignment = System.Drawing.StringAlignment.Center;
        g.DrawString(text, font, brush, new System.Drawing.RectangleF(x, y, width, height), fmt);
    }

    /// <summary>
    /// Numbers the objects as 1 = catalog, 2 = page tree, then three per image: page, image XObject
    /// and content stream. Two images give objects 3 to 8, with pages at 3 and 6. offsets records
    /// each object's byte position for the cross-reference table.
    /// </summary>
    private static byte[] BuildImagePdf(IReadOnlyList<byte[]> images)
    {
        using var pdf = new MemoryStream();
        long[] offsets;
        void Put(string ascii) { var bytes = System.Text.Encoding.ASCII.GetBytes(ascii); pdf.Write(bytes, 0, bytes.Length); }
        // The offset must be taken before the object header is written, because the xref entry has
        // to point at the "N 0 obj" line.
        void Begin(int number) { offsets[number] = pdf.Position; Put($"{number} 0 obj\n"); }
        void End() => Put("\nendobj\n");
        var lastObject = 2 + images.Count * 3; offsets = new long[lastObject + 1];
        Put("%PDF-1.4\n% RALRANOR Veresiye\n");
        Begin(1); Put("<< /Type /Catalog /Pages 2 0 R >>"); End();
        Begin(2); Put($"<< /Type /Pages /Count {images.Count} /Kids [ "); for (var i = 0; i < images.Count; i++) Put($"{3 + i * 3} 0 R "); Put("] >>"); End();
        for (var i = 0; i < images.Count; i++)
        {
            var page = 3 + 3 * i; var image = page + 1; var contents = page + 2;
            // MediaBox 595.28 x 841.89 points is A4, matching the bitmap's proportions.
            Begin(page); Put($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] " + $"/Resources << /XObject << /Im0 {image} 0 R >> >> /Contents {contents} 0 R >>"); End();
            Begin(image); var data = images[i];
            // DCTDecode lets the JPEG bytes be embedded unchanged. Width and Height must equal the
            // bitmap's pixel size, and Length must equal the byte count.
            Put($"<< /Type /XObject /Subtype /Image /Width {PaperWidth} /Height {PaperHeight} " + $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {data.Length} >>\nstream\n");
            pdf.Write(data, 0, data.Length); Put("\nendstream"); End();
            // The cm matrix stretches the unit-square image over the whole page; q and Q save and
            // restore the graphics state around the drawing.
            Begin(contents); var content = System.Text.Encoding.ASCII.GetBytes("q\n595.28 0 0 841.89 0 0 cm\n/Im0 Do\nQ\n");
            Put($"<< /Length {content.Length} >>\nstream\n"); pdf.Write(content, 0, content.Length); Put("endstream"); End();
        }
        // Entry 0 is the required free-list head. Each entry line is exactly 20 bytes, including
        // the trailing space and newline.
        var xref = pdf.Position; Put($"xref\n0 {lastObject + 1}\n0000000000 65535 f \n");
        for (var i = 1; i <= lastObject; i++) Put(offsets[i].ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
        // startxref gives the byte position of the xref table recorded above, so readers can
        // locate every object.
        Put($"trailer\n<< /Size {lastObject + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }
}
