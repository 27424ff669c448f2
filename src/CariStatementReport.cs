/*
 * Builds a paginated A4 customer account statement from a table of ledger rows and draws it with
 * System.Drawing printing, shown in a print preview dialog. The constructor turns each row into a
 * signed Move and precomputes the period debit, credit and closing balance. After that, only the
 * row cursor, the page counter and the running balance change. Each print pass raises BeginPrint,
 * which rewinds that state, and then calls DrawPage once per page until it reports no more pages.
 * The first page carries contact details and a four-card summary, later pages carry a
 * brought-forward balance, and the closing-balance box appears only on the page where the last row
 * is drawn.
 */
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;

namespace RALRANOR.Veresiye;

/// <summary>
/// Native RALRANOR Veresiye A4 customer ledger/statement preview and PDF/print generation.
/// It intentionally does not depend on any HTML or print-to-file bridge.
/// </summary>
internal sealed class CariStatementReport : IDisposable
{
    /// <summary>
    /// Turkish culture for dates and for N2 grouping in Currency, so 123456 kuruş prints as
    /// "1.234,56 ₺".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly Color Navy = Color.FromArgb(16, 47, 90);
    private static readonly Color Blue = Color.FromArgb(23, 108, 202);
    private static readonly Color Green = Color.FromArgb(7, 126, 95);
    private static readonly Color Ink = Color.FromArgb(40, 57, 81);
    private static readonly Color Muted = Color.FromArgb(100, 116, 138);
    private static readonly Color Pale = Color.FromArgb(239, 246, 254);
    private static readonly Color Border = Color.FromArgb(212, 222, 236);

    /// <summary>
    /// Owned by this instance and released in Dispose; the preview dialog renders from it.
    /// </summary>
    private readonly PrintDocument document = new();
    private readonly string firm;
    private readonly string customer;
    private readonly string phone;
    private readonly string address;
    private readonly DateTime from;
    private readonly DateTime to;
    private readonly DateTime created = DateTime.Now;
    /// <summary>
    /// Kept in table row order, which is both the print order and the order in which the running
    /// balance accumulates.
    /// </summary>
    private readonly List<Move> moves = [];
    private readonly long opening;
    private readonly long totalDebit;
    private readonly long totalCredit;
    private readonly long closing;
    /// <summary>
    /// Pagination state that persists between DrawPage calls: the next move to draw, the current
    /// page number, and the balance after the last drawn row.
    /// </summary>
    private int index;
    private int pageNumber;
    private long running;

    internal CariStatementReport(string firmName, string customerName, string phoneNumber,
        string customerAddress, DateTime start, DateTime end, long openingKurus, DataTable rows)
    {
        // A blank firm name falls back to the default heading; the other text arguments are
        // trimmed as given.
        firm = string.IsNullOrWhiteSpace(firmName) ? "RALRANOR VERESİYE" : firmName.Trim();
        customer = customerName.Trim();
        phone = phoneNumber.Trim();
        address = customerAddress.Trim();
        from = start;
        to = end;
        opening = openingKurus;

        long debit = 0;
        long credit = 0;
        long balance = opening;
        foreach (DataRow row in rows.Rows)
        {
            var type = row["tur"].ToString() ?? "";
            var amount = Convert.ToInt64(row["tutar_kurus"], CultureInfo.InvariantCulture);
            // BORC and ODEME raise the balance, and every other code, including ALACAK, TAHSILAT
            // and unknown ones, lowers it; BORC 5000 gives +5000 and TAHSILAT 2000 gives -2000.
            var signed = type is "BORC" or "ODEME" ? amount : -amount;
            // ParseExact throws a FormatException unless tarih is exactly yyyy-MM-dd, so one bad
            // row aborts construction.
            DateTime date = DateTime.ParseExact(row["tarih"].ToString() ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture);
            moves.Add(new Move(date, type, row["aciklama"].ToString() ?? "", amount, signed));
            // Debit sums the non-negative moves and credit sums the magnitudes of negative ones,
            // so both stay non-negative, and checked throws on overflow instead of wrapping;
            // opening 1000 with BORC 5000 and TAHSILAT 2000 gives debit 5000, credit 2000 and
            // closing 4000.
            if (signed >= 0) debit = checked(debit + signed); else credit = checked(credit - signed);
            balance = checked(balance + signed);
        }
        totalDebit = debit;
        totalCredit = credit;
        closing = balance;

        document.DocumentName = "RALRANOR Veresiye - Cari Hesap Ekstresi";
        document.DefaultPageSettings.Landscape = false;
        // Margins and paper size are in hundredths of an inch; 827×1169 is A4 portrait.
        document.DefaultPageSettings.Margins = new Margins(48, 48, 52, 55);
        document.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
        // The preview, and any print launched from it, runs the document again, so without this
        // reset a later pass would start past the last row with stale page numbers and balance.
        document.BeginPrint += (_, _) => { index = 0; pageNumber = 0; running = opening; };
        document.PrintPage += DrawPage;
    }

    internal void ShowPreview(IWin32Window owner)
    {
        using var dialog = new PrintPreviewDialog { Document = document, Width = 1140, Height = 810, StartPosition = FormStartPosition.CenterParent, Text = "RALRANOR Veresiye | Cari Ekstre - Yazdır / PDF" };
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Divides kuruş by 100; balances are passed through Math.Abs so that their sign appears only
    /// as the Direction word.
    /// </summary>
    private static string Currency(long cents) => ((decimal)cents / 100).ToString("N2", Tr) + " ₺";
    /// <summary>
    /// Positive gives ALACAK, negative gives BORÇ and zero gives KAPALI.
    /// </summary>
    private static string Direction(long amount) => amount > 0 ? "ALACAK" : amount < 0 ? "BORÇ" : "KAPALI";
    /// <summary>
    /// Unknown codes are printed unchanged.
    /// </summary>
    private static string Type(string code) => code switch { "BORC" => "Borçlandırma", "ALACAK" => "Alacaklandırma", "TAHSILAT" => "Tahsilat", "ODEME" => "Ödeme", _ => code };

    private static void Text(Graphics g, string value, Font font, Color color, RectangleF rect,
        StringAlignment horizontal = StringAlignment.Near, bool wrap = false)
    {
        using var brush = new SolidBrush(color);
        // Text is always vertically centred; without wrap it stays on one line, with wrap it shows
        // only the lines that fully fit, and any overflow ends in a word ellipsis.
        using var format = new StringFormat
        {
            Alignment = horizontal,
            LineAlignment = StringAlignment.Center,
            FormatFlags = wrap ? StringFormatFlags.LineLimit : StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisWord
        };
        g.DrawString(value, font, brush, rect, format);
    }

    private void DrawPage(object? sender, PrintPageEventArgs e)
    {
        // Without a Graphics object nothing can be drawn, so the job ends here.
        if (e.Graphics == null)
        {
            e.HasMorePages = false;
            return;
        }

        // Incremented first so the first page is 1, which selects the first-page layout below.
        pageNumber++;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // With the constructor's page settings this gives left 48, top 52, width 731 and bottom
        // 1114 (1169 − 55).
        float left = e.MarginBounds.Left;
        float top = e.MarginBounds.Top;
        float width = e.MarginBounds.Width;
        float bottom = e.MarginBounds.Bottom;

        // Fonts and brushes are created and disposed per page.
        using var title = new Font(UiFonts.Family, 15f, FontStyle.Bold);
        using var sub = new Font(UiFonts.Family, 12.5f, FontStyle.Bold);
        using var small = new Font(UiFonts.Family, 9.2f, FontStyle.Bold);
        using var body = new Font(UiFonts.Family, 8.7f);
        using var tiny = new Font(UiFonts.Family, 8f);
        using var bold = new Font(UiFonts.Family, 8f, FontStyle.Bold);
        using var balance = new Font(UiFonts.Family, 10f, FontStyle.Bold);
        using var band = new SolidBrush(Navy);
        using var pale = new SolidBrush(Pale);
        using var pen = new Pen(Border, 0.8f);

        // Header
        g.FillRectangle(band, left, top, width, 8);
        top += 18;
        Text(g, "RALRANOR VERESİYE", title, Navy, new RectangleF(left, top, width * .44f, 35));
        Text(g, "CARİ HESAP EKSTRESİ", sub, Ink, new RectangleF(left + width * .43f, top, width * .57f, 35), StringAlignment.Far);
        top += 40;
        Text(g, "Firma: " + firm, body, Muted, new RectangleF(left, top, width * .7f, 23));
        Text(g, "Sayfa: " + pageNumber, tiny, Muted, new RectangleF(left + width * .7f, top, width * .3f, 23), StringAlignment.Far);
        top += 32;

        // The first page needs 91 units to fit the contact line at offset 56; continuation pages
        // show only the name.
        float customerHeight = pageNumber == 1 ? 91 : 58;
        g.FillRectangle(pale, left, top, width, customerHeight);
        Text(g, "CARİ HESAP", bold, Blue, new RectangleF(left + 13, top + 7, width - 26, 17));
        Text(g, customer, sub, Ink, new RectangleF(left + 13, top + 24, width - 26, 26));
        if (pageNumber == 1)
        {
            // Blank phone or address parts are left out; if both are blank the line is empty.
            var contact = (string.IsNullOrWhiteSpace(phone) ? "" : "Tel: " + phone + "     ")
                + (string.IsNullOrWhiteSpace(address) ? "" : "Adres: " + address);
            Text(g, contact, tiny, Muted, new RectangleF(left + 13, top + 56, width - 26, 23));
        }
        top += customerHeight + 13;
        Text(g, $"Dönem: {from:dd.MM.yyyy} – {to:dd.MM.yyyy}", small, Ink, new RectangleF(left, top, width * .7f, 23));
        Text(g, "Düzenleme: " + created.ToString("dd.MM.yyyy HH:mm", Tr), tiny, Muted, new RectangleF(left + width * .54f, top, width * .46f, 23), StringAlignment.Far);
        top += 32;

        if (pageNumber == 1)
        {
            // Summary strip
            string[] listLabels = ["Devir Bakiyesi", "Dönem Borç", "Dönem Alacak", "Dönem Sonu"];
            // Opening and closing are shown unsigned, with their direction in a third line on
            // those two cards.
            string[] listValues = [Currency(Math.Abs(opening)), Currency(totalDebit), Currency(totalCredit), Currency(Math.Abs(closing))];
            const float stripGap = 7;
            // Four cards share three gaps: (731 − 21) / 4 = 177.5 per card.
            float cardWidth = (width - stripGap * 3) / 4;
            for (int i = 0; i < 4; i++)
            {
                float x = left + i * (cardWidth + stripGap);
                using var card = new SolidBrush(i == 3 ? Color.FromArgb(226, 240, 255) : Color.FromArgb(244, 247, 251));
                g.FillRectangle(card, x, top, cardWidth, 69);
                Text(g, listLabels[i], bold, Muted, new RectangleF(x + 8, top + 5, cardWidth - 16, 21));
                Text(g, listValues[i], small, i == 3 ? Blue : Ink, new RectangleF(x + 8, top + 28, cardWidth - 16, 22));
                if (i == 0 || i == 3)
                    Text(g, Direction(i == 0 ? opening : closing), tiny, Muted, new RectangleF(x + 8, top + 50, cardWidth - 16, 13));
            }
            top += 83;
        }
        else
        {
            // running already holds the balance after the previous page's last row, because it is
            // advanced per drawn row.
            Text(g, "Önceki sayfadan devam — Ara bakiye: " + Currency(Math.Abs(running)) + " (" + Direction(running) + ")", bold, Blue, new RectangleF(left, top, width, 25));
            top += 34;
        }

        // Header row
        float[] pos = [0f, .125f, .29f, .565f, .71f, .855f, 1f];
        string[] headers = ["Tarih", "İşlem", "Açıklama", "Borç (+)", "Alacak (-)", "Bakiye"];
        g.FillRectangle(band, left, top, width, 34);
        for (int i = 0; i < headers.Length; i++)
        {
            float x = left + width * pos[i];
            float w = width * (pos[i + 1] - pos[i]);
            Text(g, headers[i], bold, Color.White, new RectangleF(x + 5, top + 3, w - 10, 28), i >= 3 ? StringAlignment.Far : StringAlignment.Near);
        }
        top += 34;

        const float rowHeight = 45;
        // Reserving 109 keeps the totals box (16 gap plus 49 tall) ending at or above bottom − 44,
        // clear of the footer rule at bottom − 22. On page one the rows start at 395, so 13 rows
        // fit: 395 + 13 × 45 = 980, and a fourteenth would end at 1025, past 1005.
        float available = bottom - 109; // keep room for totals
        // With no moves at all, the message replaces the rows and the totals box follows on this
        // same page.
        if (moves.Count == 0 && index == 0)
        {
            Text(g, "Seçilen tarih aralığında hareket bulunamadı.", body, Muted, new RectangleF(left + 12, top + 7, width - 24, 45));
            top += 59;
        }

        int rendered = 0;
        while (index < moves.Count && top + rowHeight <= available)
        {
            Move move = moves[index];
            // The new balance is computed with overflow checking before drawing, but running is
            // committed only after the row is drawn.
            long newBalance = checked(running + move.Signed);
            // rendered restarts on each page, so every page begins with a shaded row.
            if (rendered % 2 == 0)
            {
                using var alt = new SolidBrush(Color.FromArgb(247, 250, 254));
                g.FillRectangle(alt, left, top, width, rowHeight);
            }
            // A positive move goes in the debit column and a negative one in the credit column; a
            // zero amount shows a dash in both.
            string[] cells =
            {
                move.Date.ToString("dd.MM.yyyy", Tr), Type(move.Type), move.Description,
                move.Signed > 0 ? Currency(move.Amount) : "—",
                move.Signed < 0 ? Currency(move.Amount) : "—",
                Currency(Math.Abs(newBalance))
            };
            for (int i = 0; i < cells.Length; i++)
            {
                float x = left + width * pos[i];
                float w = width * (pos[i + 1] - pos[i]);
                // Only the description column wraps; the balance column is bold and blue.
                Text(g, cells[i], i == 5 ? bold : tiny, i == 5 ? Blue : Ink,
                    new RectangleF(x + 5, top + 4, w - 10, rowHeight - 8),
                    i >= 3 ? StringAlignment.Far : StringAlignment.Near, wrap: i == 2);
            }
            g.DrawLine(pen, left, top + rowHeight, left + width, top + rowHeight);
            running = newBalance;
            index++;
            rendered++;
            top += rowHeight;
        }

        if (index == moves.Count)
        {
            // Because rows stop at the reserved limit, top + 16 is normally the smaller value, and
            // the cap keeps the box above the footer.
            top = Math.Min(top + 16, bottom - 86);
            using var total = new SolidBrush(Color.FromArgb(229, 242, 255));
            g.FillRectangle(total, left, top, width, 49);
            Text(g, "DÖNEM SONU BAKİYESİ", balance, Navy, new RectangleF(left + 13, top + 5, width * .53f, 38));
            Text(g, Currency(Math.Abs(closing)) + "  " + Direction(closing), balance, Blue,
                new RectangleF(left + width * .48f, top + 5, width * .49f, 38), StringAlignment.Far);
        }

        // Footer
        g.DrawLine(pen, left, bottom - 22, left + width, bottom - 22);
        Text(g, "RALRANOR Veresiye • Cari Hesap Ekstresi • Bilgilendirme amaçlıdır.", tiny, Muted, new RectangleF(left, bottom - 17, width * .8f, 20));
        Text(g, "Sayfa " + pageNumber, tiny, Muted, new RectangleF(left + width * .8f, bottom - 17, width * .2f, 20), StringAlignment.Far);
        // More pages are requested while undrawn moves remain; an empty statement prints a single
        // page.
        e.HasMorePages = index < moves.Count;
    }

    public void Dispose() => document.Dispose();

    /// <summary>
    /// Amount is the stored kuruş value; Signed applies the constructor's sign rule.
    /// </summary>
    private sealed record Move(DateTime Date, string Type, string Description, long Amount, long Signed);
}
