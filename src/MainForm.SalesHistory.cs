/*
 * Supplies several of the main form's dialogs and printouts: a short save notice, stock-code
 * prefix validation, a printer test page, a paginated A4 stock list, the sales history window with
 * its refund actions, the license dialog, the data-location settings row and the user-reorderable
 * header menu. The sales history dialog carries most of the logic. Its load routine rebuilds a
 * grid from one SQLite UNION query over sales lines and refund movements and stores per-row keys
 * in each row's Tag. The refund action reads those keys back and writes a stock movement, plus a
 * balance entry for customer sales, inside one database transaction. The printing paths share the
 * "yazici" setting and show a PrintPreviewDialog.
 */
using System.Data;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using RALRANOR.Veresiye.Raporlama;
namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows a borderless green notice in the bottom-right corner of the owner's screen and closes
    /// it after about one second; Show is non-modal, so the caller is not blocked.
    /// </summary>
    static void ShowSettingsSavedToast(Form owner)
    {
        // TopMost keeps the notice above other windows, and ShowInTaskbar false keeps this
        // transient confirmation out of the taskbar.
        var toast = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ClientSize = new Size(290, 62), BackColor = Color.FromArgb(12, 157, 103), ShowInTaskbar = false, TopMost = true };
        toast.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "✓  Başarıyla kaydedildi", Font = new Font(UiFonts.Family, 13, FontStyle.Bold), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter });
        // WorkingArea excludes the taskbar, so the 290×62 notice sits 24 pixels inside the right
        // and bottom edges of the usable area on the monitor showing the owner.
        var area = Screen.FromControl(owner).WorkingArea;
        toast.Location = new Point(area.Right - toast.Width - 24, area.Bottom - toast.Height - 24);
        // A WinForms timer ticks on the UI thread, so closing the form from its Tick handler needs
        // no marshalling.
        var closeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // The timer is stopped before Close so it cannot tick again while the form is being torn
        // down.
        closeTimer.Tick += (_, _) => { closeTimer.Stop(); toast.Close(); };
        // The timer is disposed when the notice closes, which ties its lifetime to the form rather
        // than to this method, since the method returns right after Show.
        toast.FormClosed += (_, _) => closeTimer.Dispose();
        // Starting on Shown means the one-second countdown begins once the notice is actually on
        // screen.
        toast.Shown += (_, _) => closeTimer.Start();
        toast.Show(owner);
    }

    /// <summary>
    /// Accepts 1 to 10 characters from ASCII letters, digits, hyphen and underscore. For example
    /// "STK-01" passes, while an empty string, an 11-character text or anything containing "Ü"
    /// throws with the user-facing message.
    /// </summary>
    static void ValidatePrefix(string text) { if (!Regex.IsMatch(text, "^[A-Za-z0-9_-]{1,10}$")) throw new Exception("Stok kodu ön eki 1-10 karakter olmalı; yalnızca harf, sayı, - ve _ kullanılabilir."); }

    /// <summary>
    /// Builds a one-page test document and shows it in a print preview; it goes to the printer only
    /// if the user prints from the preview.
    /// </summary>
    void PrintTestPage()
    {
        using var document = new System.Drawing.Printing.PrintDocument { DocumentName = "RALRANOR Yazıcı Test Sayfası" };
        // The default text also acts as a marker: while the stored setting equals it, PrinterName
        // is left alone and the Windows default printer is used.
        string printerName = GetSetting("yazici", "Windows varsayılan yazıcı");
        if (printerName != "Windows varsayılan yazıcı") document.PrinterSettings.PrinterName = printerName;
        document.PrintPage += (_, e) =>
        {
            // Graphics can be null in the event arguments; drawing is then skipped instead of
            // throwing.
            if (e.Graphics == null) return;
            using var title = new Font(UiFonts.Family, 16, FontStyle.Bold);
            using var text = new Font(UiFonts.Family, 11);
            e.Graphics.DrawString("RALRANOR VERESİYE – YAZICI TESTİ", title, Brushes.Black, 35, 45);
            e.Graphics.DrawString("Tarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"), text, Brushes.Black, 35, 91);
            // Prints Turkish upper- and lower-case letters so the user can check that the printer
            // and font render them.
            e.Graphics.DrawString("Türkçe karakter testi: ÇĞİÖŞÜ / çğıöşü", text, Brushes.Black, 35, 124);
            // Setting HasMorePages to false ends the job after this single page.
            e.HasMorePages = false;
        };
        using var preview = new PrintPreviewDialog { Document = document, Width = 850, Height = 650 };
        preview.ShowDialog(this);
    }

    // Prints the complete stock list, or one category-filtered stock report.
    void PrintStockList(DataTable data, string? reportCategory = null)
    {
        // An empty table is reported to the user and no document is built, so the preview never
        // opens on a blank page.
        if (data.Rows.Count == 0) { RalranorDialogs.Show("Yazdırılacak ürün yok.", "RALRANOR | Bilgi"); return; }
        // A4 portrait, repeated table header and page numbers.
        using var document = new System.Drawing.Printing.PrintDocument { DocumentName = "RALRANOR Veresiye - " + (reportCategory == null ? "Stok Listesi" : "Kategori Stok Raporu") };
        string printerName = GetSetting("yazici", "Windows varsayılan yazıcı");
        if (printerName != "Windows varsayılan yazıcı") document.PrinterSettings.PrinterName = printerName;
        document.DefaultPageSettings.Landscape = false;
        // Paper sizes are in hundredths of an inch, so 827×1169 is A4. With margins of 23
        // left/right and 27 top/bottom, the printable width is 827 − 46 = 781.
        document.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("A4", 827, 1169);
        document.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(23, 23, 27, 27);
        // position is the index of the next DataTable row to draw and page is the running page
        // number. Both live outside the PrintPage handler so their values carry from one page to
        // the next within a run.
        int position = 0;
        int page = 0;
        var reportTime = DateTime.Now;
        string company = GetSetting("firma", "RALRANOR VERESİYE");
        // BeginPrint fires at the start of every print run. Resetting here lets the preview
        // render, and a later print from the preview, each start again at row 0 and page 1.
        document.BeginPrint += (_, _) => { position = 0; page = 0; };
        document.PrintPage += (_, e) =>
        {
            if (e.Graphics == null) return;
            var graphics = e.Graphics;
            var bounds = e.MarginBounds;
            int left = bounds.Left, right = bounds.Right;
            float width = bounds.Width;
            float y = bounds.Top;
            // page is incremented before drawing, so the first footer reads "Sayfa 1".
            page++;
            using var small = new Font(UiFonts.Family, 10, FontStyle.Bold);
            using var title = new Font(UiFonts.Family, 17, FontStyle.Bold);
            using var regular = new Font(UiFonts.Family, 8.5f);
            using var header = new Font(UiFonts.Family, 7f, FontStyle.Bold);
            using var cellFont = new Font(UiFonts.Family, 7.2f);
            using var blue = new SolidBrush(Color.FromArgb(18, 47, 89));
            using var white = new SolidBrush(Color.White);
            using var ink = new SolidBrush(Color.FromArgb(37, 55, 79));
            using var muted = new SolidBrush(Color.FromArgb(96, 112, 134));
            using var pale = new SolidBrush(Color.FromArgb(237, 244, 253));
            using var stripe = new SolidBrush(Color.FromArgb(247, 250, 254));
            using var line = new Pen(Color.FromArgb(218, 229, 242));
            // NoWrap with ellipsis trimming keeps every cell on one line; text wider than its
            // column is cut with "…" instead of running into the next column.
            using var center = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // The 65-unit blue band holds the company name and title; the following y += 77 leaves
            // a 12-unit gap before the date line.
            graphics.FillRectangle(blue, left, y, width, 65);
            graphics.DrawString(company.ToUpper(Turkish), small, white, left + 14, y + 8);
            graphics.DrawString(reportCategory == null ? "STOK LİSTESİ" : "KATEGORİ STOK RAPORU", title, white, left + 13, y + 26);
            y += 77;
            graphics.DrawString((reportCategory == null ? "" : "Kategori: " + reportCategory + "   •   ") + "Rapor tarihi: " + reportTime.ToString("dd.MM.yyyy HH:mm"), regular, ink, left, y);
            // The item count is anchored 142 units left of the right margin so it shares the line
            // with the date text.
            graphics.DrawString("Toplam ürün: " + data.Rows.Count.ToString("N0", Turkish), regular, ink, right - 142, y);
            y += 27;
            string[] headers = ["STOK KODU", "BARKOD", "ÜRÜN ADI", "KATEGORİ", "MEVCUT", "KDV", "SATIŞ FİYATI", "PLU"];
            // The shares add up to exactly 1.0, so the columns fill the margin width; with width
            // 781 the STOK KODU column is 0.115 × 781 ≈ 89.8 units. headers, shares and the values
            // array below must keep the same count and order.
            float[] shares = [0.115f, 0.150f, 0.215f, 0.135f, 0.095f, 0.060f, 0.160f, 0.070f];
            float[] xs = new float[headers.Length]; float[] widths = new float[headers.Length]; float current = left;
            // Each column starts where the previous one ends, accumulating rightwards from the
            // left margin.
            for (int i = 0; i < headers.Length; i++) { xs[i] = current; widths[i] = width * shares[i]; current += widths[i]; }
            graphics.FillRectangle(pale, left, y, width, 30);
            // Header text is inset 5 units and its box is 8 units narrower than the column,
            // leaving padding on both sides.
            for (int i = 0; i < headers.Length; i++) graphics.DrawString(headers[i], header, blue, new RectangleF(xs[i] + 5, y + 7, widths[i] - 8, 20), center);
            y += 30;
            // 39 units are kept free for the footer. Tracing page 1 on the A4 setup above: y
            // starts at 27, becomes 104 after the band, 131 after the info line and 161 after the
            // header row. The bottom margin is at 1142, so the limit is 1103 and (1103 − 161) / 25
            // gives 37 full rows per page.
            int bottomLimit = bounds.Bottom - 39;
            // A row is drawn only if its whole 25-unit height fits above the limit; the loop stops
            // when all rows are used or the page is full.
            while (position < data.Rows.Count && y + 25 <= bottomLimit)
            {
                var row = data.Rows[position];
                // Striping follows the global row index rather than the row's place on the page,
                // so the alternation continues across page breaks.
                if (position % 2 == 1) graphics.FillRectangle(stripe, left, y, width, 25);
                // The table must have kod, barkod, ad, kategori, stok_milli, birim, kdv_yuzde,
                // satis_kurus and plu columns. A DBNull VAT rate prints as "-", while stok_milli
                // and satis_kurus go through Convert.ToInt64, which throws on DBNull.
                string[] values = [row["kod"].ToString() ?? "", row["barkod"].ToString() ?? "", row["ad"].ToString() ?? "", row["kategori"].ToString() ?? "", FormatStockQuantity(Convert.ToInt64(row["stok_milli"]), row["birim"].ToString()), row["kdv_yuzde"] == DBNull.Value ? "-" : "%" + row["kdv_yuzde"], Money(Convert.ToInt64(row["satis_kurus"])), row["plu"].ToString() ?? ""];
                for (int i = 0; i < values.Length; i++) graphics.DrawString(values[i], cellFont, ink, new RectangleF(xs[i] + 5, y + 5, widths[i] - 9, 18), center);
                graphics.DrawLine(line, left, y + 25, right, y + 25);
                y += 25;
                position++;
            }
            // The footer sits at a fixed distance from the bottom margin on every page, however
            // many rows fit.
            graphics.DrawLine(line, left, bounds.Bottom - 27, right, bounds.Bottom - 27);
            graphics.DrawString("RALRANOR VERESİYE  •  Stok Yönetimi", regular, muted, left, bounds.Bottom - 22);
            graphics.DrawString("Sayfa " + page, regular, muted, right - 75, bounds.Bottom - 22);
            // Requesting another page while rows remain makes the handler run again, continuing
            // from the saved position.
            e.HasMorePages = position < data.Rows.Count;
        };
        // Only a preview is shown; printing happens when the user prints from the preview window.
        using var preview = new PrintPreviewDialog { Document = document, Width = 1150, Height = 790, StartPosition = FormStartPosition.CenterParent };
        preview.ShowDialog(this);
    }

    /// <summary>
    /// Opens a modal list of sales and refunds for a date range, optionally limited to one
    /// customer. refundMode changes only the title, the header height, a banner and a button
    /// caption; refunds can be applied in both modes.
    /// </summary>
    void ShowSalesHistory(bool refundMode = false, int? customerId = null)
    {
        using var dlg = Modal(
            customerId.HasValue
                ? refundMode ? "Seçili Cari | Satış İadesi" : "Seçili Cari | Satış Geçmişi"
                : refundMode ? "Tam Satış İadesi" : "Satış Geçmişi",
            1040, 700);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 2 };
        // The taller header row in refund mode makes room for the 38-high red banner above the
        // wrapping filter and action controls.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, refundMode ? 104 : 54));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var head = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = false };
        if (refundMode)
        {
            head.Controls.Add(new Label
            {
                Text = "TAM SATIŞ İADESİ   •   Önce satış satırını seçin, ardından iadeyi uygulayın",
                AutoSize = false,
                Width = 990,
                Height = 38,
                Font = new Font(UiFonts.Family, 13, FontStyle.Bold),
                ForeColor = Color.FromArgb(173, 41, 50),
                TextAlign = ContentAlignment.MiddleLeft
            });
        }
        // The default range covers the last month up to today. Only the date part matters, because
        // the pickers are sent as yyyy-MM-dd and compared with SQLite date() values.
        var since = new DateTimePicker { Value = DateTime.Today.AddMonths(-1), Format = DateTimePickerFormat.Short, Width = 140 };
        var until = new DateTimePicker { Value = DateTime.Today, Format = DateTimePickerFormat.Short, Width = 140 };
        head.Controls.Add(Caption("Başlangıç"));
        head.Controls.Add(since);
        head.Controls.Add(Caption("Bitiş"));
        head.Controls.Add(until);
        var grid = Grid();
        GridTheme(grid);
        // load clears and rebuilds both the grid's columns and its rows on every call. It runs
        // once before the dialog opens, from the Listele button, and is also handed to the
        // context-menu wiring.
        Action load = () =>
        {
            // The customer filter is appended only when a customer is given. The other branches
            // test "@cid2 IS NULL" themselves, so they work with or without a customer.
            string salesWhere = "date(s.created_at) >= @since AND date(s.created_at) <= @until" + (customerId == null ? "" : " AND s.customer_id = @cid2");
            string postedRefundOrigins = "";
            // Used as origin_invoice_no in the sales branch: it gives the invoice number of the
            // stock invoice owning the line's movement, or NULL when the line has no movement.
            string originFallback = @"(SELECT i.invoice_no FROM ralranor_stock_invoices i JOIN ralranor_stock_movements m ON m.invoice_id=i.id WHERE m.id=l.movement_id LIMIT 1)";
            // Admins get an extra refund branch from the movement-entries table; for other users
            // the string stays empty and adds nothing to the UNION.
            if (AuthService.IsAdmin)
            {
                // The total_kurus expression splits the amount into VAT and non-VAT parts and
                // rounds each. Because the two rate factors add up to 100/(100+vat), the result is
                // the net amount. Example: 2000 milli refunded at 1200 kuruş with 20% VAT gives
                // round(400) + round(1600) = 2000 kuruş.
                postedRefundOrigins = @"
                 UNION ALL
                 SELECT NULL document_id, NULL sales_line_id, 'IADE' event_type, m.date event_date, i.invoice_no, p.name customer_name, w.code warehouse_code,
                 (SELECT origin.invoice_no FROM ralranor_stock_movements reversal JOIN ralranor_sales_lines sold_line ON sold_line.movement_id=reversal.id JOIN ralranor_sales origin_sale ON origin_sale.id=sold_line.sales_id JOIN ralranor_stock_invoices origin ON origin.id=origin_sale.invoice_id WHERE m.source_movement_id=reversal.id LIMIT 1) origin_invoice_no,
                 c.code code, c.name product_name, c.category, s.unit,
                 COALESCE(m.refunded_quantity_milli,0) quantity_milli, COALESCE(m.sales_price_kurus,0) price_kurus,
                 ROUND((CAST(m.refunded_quantity_milli AS REAL)*c.vat_rate/(100.0+c.vat_rate))*m.sales_price_kurus/1000.0)+ROUND((CAST(m.refunded_quantity_milli AS REAL)*(100.0-c.vat_rate)/(100.0+c.vat_rate))*m.sales_price_kurus/1000.0) total_kurus,
                 c.vat_rate vat, 0 original_quantity_milli, COALESCE(m.refunded_quantity_milli,0) refunded_quantity_milli
                 FROM ralranor_stock_movement_entries m JOIN ralranor_stock_invoices i ON i.id=m.invoice_id JOIN ralranor_cards c ON c.id=m.card_id JOIN ralranor_warehouses w ON w.id=m.warehouse_id LEFT JOIN ralranor_customers p ON p.id=m.customer_id JOIN ralranor_units s ON s.code=COALESCE(c.unit,'Adet')
                 WHERE (@since IS NULL OR date(m.date) >= @since) AND (@until IS NULL OR date(m.date) <= @until) AND (@cid2 IS NULL OR m.customer_id=@cid2) AND COALESCE(m.refunded_quantity_milli,0) > 0";
            }
            // Admins also see sales lines with no stock movement yet (movement_id IS NULL, tagged
            // 'EKSILI-SATIS') plus refund entries labelled 'SATIS-IADE'. For other users the WHERE
            // 1=0 query returns no rows but still supplies the column list that UNION ALL needs.
            string unpostedSalesSql = AuthService.IsAdmin
                ? @"SELECT s.id document_id, l.id sales_line_id, 'EKSILI-SATIS' event_type, s.created_at event_date, s.invoice_no, p.name customer_name, w.code warehouse_code, '' origin_invoice_no,
                 c.code code, c.name product_name, c.category, COALESCE(u.code,l.unit) unit, l.quantity_milli quantity_milli, l.price_kurus price_kurus, l.total_kurus total_kurus, COALESCE(l.vat_rate,c.vat_rate,0) vat, 0 original_quantity_milli, 0 refunded_quantity_milli
                 FROM ralranor_sales_lines l LEFT JOIN ralranor_sales s ON s.id=l.sales_id LEFT JOIN ralranor_customers p ON p.id=s.customer_id LEFT JOIN ralranor_warehouses w ON w.id=s.warehouse_id
                 LEFT JOIN ralranor_cards c ON c.id=l.card_id LEFT JOIN ralranor_units u ON u.id=c.unit_id
                 WHERE l.movement_id IS NULL AND " + salesWhere + @"
                 UNION ALL
                 SELECT NULL document_id, NULL sales_line_id, 'IADE' event_type, m.date event_date, 'SATIS-IADE' invoice_no, p.name customer_name, w.code warehouse_code, (SELECT o.invoice_no FROM ralranor_stock_movements r JOIN ralranor_sales_lines sl ON sl.movement_id=r.id JOIN ralranor_sales srs ON srs.id=sl.sales_id JOIN ralranor_stock_invoices o ON o.id=srs.invoice_id WHERE m.source_movement_id=r.id LIMIT 1) origin_invoice_no,
                 c.code code, c.name product_name, c.category, s.unit,
                 COALESCE(m.refunded_quantity_milli,0) quantity_milli, COALESCE(m.sales_price_kurus,0) price_kurus,
                 ROUND((CAST(m.refunded_quantity_milli AS REAL)*c.vat_rate/(100.0+c.vat_rate))*m.sales_price_kurus/1000.0)+ROUND((CAST(m.refunded_quantity_milli AS REAL)*(100.0-c.vat_rate)/(100.0+c.vat_rate))*m.sales_price_kurus/1000.0) total_kurus,
                 c.vat_rate vat, 0 original_quantity_milli, COALESCE(m.refunded_quantity_milli,0) refunded_quantity_milli
                 FROM ralranor_stock_movement_entries m LEFT JOIN ralranor_stock_invoices i ON i.id=m.invoice_id LEFT JOIN ralranor_cards c ON c.id=m.card_id LEFT JOIN ralranor_warehouses w ON w.id=m.warehouse_id LEFT JOIN ralranor_customers p ON p.id=m.customer_id JOIN ralranor_units s ON s.code=COALESCE(c.unit,'Adet')
                 WHERE (@since IS NULL OR date(m.date) >= @since) AND (@until IS NULL OR date(m.date) <= @until) AND (@cid2 IS NULL OR m.customer_id=@cid2) AND COALESCE(m.refunded_quantity_milli,0) > 0
                 "
                : @"SELECT s.id document_id, l.id sales_line_id, 'EKSILI-SATIS' event_type, s.created_at event_date, s.invoice_no, p.name customer_name, w.code warehouse_code, '' origin_invoice_no,
                 c.code code, c.name product_name, c.category, COALESCE(u.code,l.unit) unit, 0 quantity_milli, 0 price_kurus, 0 total_kurus, 0 vat, 0 original_quantity_milli, 0 refunded_quantity_milli
                 FROM ralranor_sales_lines l LEFT JOIN ralranor_sales s ON s.id=l.sales_id LEFT JOIN ralranor_customers p ON p.id=s.customer_id LEFT JOIN ralranor_warehouses w ON w.id=s.warehouse_id
                 LEFT JOIN ralranor_cards c ON c.id=l.card_id LEFT JOIN ralranor_units u ON u.id=c.unit_id WHERE 1=0";
            // The history grid is hidden while it is being rebuilt. Keep the entire refresh inline and
            // paint it exactly once at the end; this avoids a temporarily shrunken table rendering over
            // its neighbouring columns until a later focus event triggers another paint.
            grid.Visible = false;
            // Columns are recreated on every load. Their Add order fixes the positional order of
            // the values passed to Rows.Add below, so the two must change together.
            grid.Columns.Clear();
            grid.Columns.Add("quantity", "Miktar");
            grid.Columns.Add("price", "Birim Fiyat");
            grid.Columns.Add("net_total", "Net Toplam");
            grid.Columns.Add("vat", "KDV");
            grid.Columns.Add("gross_total", "KDV Dahil Toplam");
            grid.Columns.Add("event_type", "İşlem");
            grid.Columns.Add("date", "Tarih");
            grid.Columns.Add("document", "Belge");
            // Add returns the new column's index, which is used directly to hide the
            // origin-invoice column from non-admin users.
            grid.Columns[grid.Columns.Add("origin_invoice", "Bağlı Alış Faturası")].Visible = AuthService.IsAdmin;
            grid.Columns.Add("customer", "Cari");
            grid.Columns.Add("warehouse", "Depo");
            grid.Columns.Add("code", "Kod");
            grid.Columns.Add("product", "Ürün");
            grid.Columns.Add("category", "Kategori");
            grid.Columns.Add("unit", "Birim");
            grid.Columns.Add("returned", "İade Edilen");
            grid.Columns.Add("remaining", "İadeden Kalan");
            grid.DefaultCellStyle.Format = "N2";

            // Every UNION branch must return the same 18 columns in the same order, because the
            // loop reads them by position. Index 3 is event_date, 4 invoice_no, 7
            // origin_invoice_no, 12 quantity_milli, 13 price_kurus, 14 total_kurus, 15 vat and 17
            // refunded_quantity_milli. When WindowsElevationFallbackActive is set, no command is
            // built and the grid ends up with columns but no rows.
            using var historyReader = SqliteMigration.WindowsElevationFallbackActive
                ? null
                : new SqliteCommand(@"SELECT * FROM (
                 SELECT l.sales_id document_id, l.id sales_line_id, 'SATIS' event_type, s.created_at event_date, s.invoice_no, p.name customer_name,
                 w.code warehouse_code, " + originFallback + $@" origin_invoice_no,
                 c.code code, c.name product_name, c.category, COALESCE(u.code,l.unit) unit,
                 l.quantity_milli quantity_milli, l.price_kurus price_kurus, l.total_kurus total_kurus, COALESCE(l.vat_rate,c.vat_rate,0) vat,
                 l.quantity_milli original_quantity_milli, COALESCE(l.refunded_quantity_milli,0) refunded_quantity_milli
                 FROM ralranor_sales_lines l JOIN ralranor_sales s ON s.id=l.sales_id
                 LEFT JOIN ralranor_customers p ON p.id=s.customer_id LEFT JOIN ralranor_warehouses w ON w.id=s.warehouse_id LEFT JOIN ralranor_cards c ON c.id=l.card_id
                 LEFT JOIN ralranor_units u ON u.id=c.unit_id WHERE {salesWhere}
                 UNION ALL
                 SELECT m.invoice_id document_id, NULL sales_line_id, 'IADE' event_type, m.date event_date, i.invoice_no invoice_no, p.name customer_name,
                 w.code warehouse_code, (SELECT o.invoice_no FROM ralranor_stock_movements r JOIN ralranor_sales_lines sl ON sl.movement_id=r.id JOIN ralranor_sales srs ON srs.id=sl.sales_id JOIN ralranor_stock_invoices o ON o.id=srs.invoice_id WHERE m.source_movement_id=r.id LIMIT 1) origin_invoice_no,
                 c.code code, c.name product_name, c.category, s.unit, m.quantity_milli quantity_milli, m.price_kurus price_kurus,
                 ROUND((CAST(ABS(m.quantity_milli) AS REAL)*c.vat_rate/(100.0+c.vat_rate))*m.price_kurus/1000.0)+ROUND((CAST(ABS(m.quantity_milli) AS REAL)*(100.0-c.vat_rate)/(100.0+c.vat_rate))*m.price_kurus/1000.0) total_kurus,
                 c.vat_rate vat, 0 original_quantity_milli, 0 refunded_quantity_milli
                 FROM ralranor_stock_movements m JOIN ralranor_stock_invoices i ON i.id=m.invoice_id JOIN ralranor_cards c ON c.id=m.card_id JOIN ralranor_warehouses w ON w.id=m.warehouse_id LEFT JOIN ralranor_customers p ON p.id=m.customer_id JOIN ralranor_units s ON s.code=COALESCE(c.unit,'Adet')
                 WHERE m.movement_type='Giriş' AND m.description='Satıştan İade' AND (@since IS NULL OR date(m.date) >= @since) AND (@until IS NULL OR date(m.date) <= @until) AND (@cid2 IS NULL OR m.customer_id=@cid2)
                 {postedRefundOrigins}
                 UNION ALL
                 {unpostedSalesSql}
                ) ORDER BY event_date DESC LIMIT 500", db);
            // Dates go in as yyyy-MM-dd text, the same format SQLite date() returns, so the
            // comparisons are textual; until set to today includes all of today's records.
            historyReader?.Parameters.AddWithValue("@since", since.Value.ToString("yyyy-MM-dd"));
            historyReader?.Parameters.AddWithValue("@until", until.Value.ToString("yyyy-MM-dd"));
            // A null customer is sent as DBNull so every "@cid2 IS NULL" test passes; the
            // parameter is added even when salesWhere does not reference it.
            historyReader?.Parameters.AddWithValue("@cid2", (object?)customerId ?? DBNull.Value);
            using var reader = historyReader?.ExecuteReader();
            grid.Rows.Clear();
            if (reader != null) while (reader.Read()) {
                // NULL price, total and VAT fall back to 0 below, while quantity (12) and refunded
                // quantity (17) are read directly, so those two must be non-NULL in every branch.
                int qty = reader.GetInt32(12); long returned = reader.GetInt64(17);
                long price = reader.IsDBNull(13) ? 0 : reader.GetInt64(13);
                long total = reader.IsDBNull(14) ? 0 : reader.GetInt64(14);
                int vat = reader.IsDBNull(15) ? 0 : reader.GetInt32(15);
                // A NULL event type is treated as a sale.
                string eventType = reader.IsDBNull(2) ? "SATIS" : reader.GetString(2);
                // A missing or blank invoice number shows as "-".
                string document = reader.IsDBNull(4) || string.IsNullOrWhiteSpace(reader.GetString(4)) ? "-" : reader.GetString(4);
                // For EKSILI-SATIS rows, a non-blank origin invoice number is appended after a
                // slash, giving "document / origin".
                if (eventType == "EKSILI-SATIS" && !reader.IsDBNull(7) && !string.IsNullOrWhiteSpace(reader.GetString(7)))
                    document += " / " + reader.GetString(7);
                // VAT is shown with three digits, so 20 becomes "%020". The gross total is negated
                // when quantity is negative. The remaining amount is max(0, qty) − returned: a
                // sale of 5000 with 2000 returned leaves 3000, and a negative-quantity row gives 0
                // − returned.
                int o = grid.Rows.Add(Miktar(qty), Money(price), Money(total), "%" + vat.ToString("000"), Money(qty < 0 ? -total : total),
                    eventType == "IADE" || eventType == "EKSILI-SATIS" ? "↩ İADE" : "● SATIŞ",
                    (reader.IsDBNull(3) ? "" : reader.GetString(3)).Replace("T"," "), document,
                    AuthService.IsAdmin && !reader.IsDBNull(7) ? reader.GetString(7) : "",
                    reader.IsDBNull(5) ? "Standart Cari" : reader.GetString(5),
                    reader.IsDBNull(6) ? "" : reader.GetString(6), reader.IsDBNull(8) ? "" : reader.GetString(8),
                    reader.IsDBNull(9) ? "" : reader.GetString(9), reader.IsDBNull(10) ? "" : reader.GetString(10),
                    reader.IsDBNull(11) ? "" : reader.GetString(11),
                    Miktar(returned), Miktar(Math.Max(0,qty) - returned));
                // applyRefund and the receipt reprint read this array by index. [1] is the
                // document id and [2] the sales line id (empty for refund rows). [3] is the origin
                // invoice (admins only), [4] the product code and [5] the quantity, negated for
                // IADE and EKSILI-SATIS rows. [6] is the unit price in kuruş, [7] the VAT rate,
                // [8] the warehouse code and [9] the event type.
                grid.Rows[o].Tag = new[] {
                    "POSTED",
                    reader["document_id"].ToString(),
                    reader["sales_line_id"].ToString(),
                    AuthService.IsAdmin ? reader["origin_invoice_no"].ToString() : "",
                    reader["code"].ToString(),
                    eventType == "IADE" || eventType=="EKSILI-SATIS" ? (-qty).ToString() : qty.ToString(),
                    reader["price_kurus"].ToString(),
                    reader["vat"].ToString(),
                    reader["warehouse_code"].ToString(),
                    eventType };
                // Refunds, unposted sales and negative quantities are drawn green; ordinary sales
                // are drawn dark red.
                grid.Rows[o].DefaultCellStyle.ForeColor = (qty < 0 || eventType == "IADE" || eventType == "EKSILI-SATIS") ? Color.FromArgb(0,94,55) : Color.FromArgb(92,16,24);
            }
            // Clearing the selection leaves no row highlighted after a reload; the refund button
            // still acts on CurrentRow.
            grid.ClearSelection();
            grid.Visible = true;
        };
        // Applies a refund for the given row inside one SQLite transaction, after taking a local
        // backup. The path depends on the event type stored at Tag[9].
        void applyRefund(DataGridViewRow row)
        {
            if (row.Tag is not string[] tag) return;
            // The prompt is prefilled with the row's remaining-to-refund value, so a full refund
            // needs no typing; a null result means the user cancelled.
            var q = InputDialog("Satış İadesi", "Miktar", row.Cells["remaining"].Value?.ToString() ?? "1,00", "İptal Edilecek" , "Tam İade");
            if (q == null) return;
            // A Tag with fewer than ten entries counts as having no event type and takes the
            // posted-sale path.
            string eventType = tag.Length > 9 ? tag[9] : "";
            if (eventType == "EKSILI-SATIS")
            {
                // For an unposted sale, tag[1] holds the sale id; the count looks for due records
                // attached to that sale's customer transaction.
                using var due = new SqliteCommand("SELECT COUNT(1) FROM ralranor_sales_due_records WHERE transaction_id=(SELECT customer_transaction_id FROM ralranor_sales WHERE id=@id)", db);
                due.Parameters.AddWithValue("@id", tag[1]);
                // Any such record blocks the refund until it is removed, so a balance that
                // payments already depend on is not changed underneath them.
                if (Convert.ToInt32(due.ExecuteScalar()) > 0)
                    throw new Exception("Bu satışın ödeme/vade işlemi var. Liste sürümü bozulmasın diye önce ödeme, tahsilat veya vade kaydını silin; sonra iade uygulayın.");
                // The backup is taken before the transaction starts, so it reflects the data
                // before this refund.
                LocalBackup.Create("RALRANOR veresiye listesiz satış iade işlemi", false);
                using var refundTx = db.BeginTransaction();
                // Turkish input is normalised by removing thousands dots, turning the decimal
                // comma into a dot, then multiplying by 10 and rounding to an integer. So "1,50"
                // becomes 15 and "1.234,5" becomes 12345; text that is not a number makes
                // Convert.ToDecimal throw.
                int q10=Convert.ToInt32(Convert.ToDecimal(q.Replace(".","").Replace(",","."),System.Globalization.CultureInfo.InvariantCulture)*10);
                // Parse failures leave price and VAT at 0 rather than throwing.
                long.TryParse(tag[6], out long price);
                int.TryParse(tag[7], out int vat);
                // The stock balance is read inside the transaction; a negative balance for the
                // product rejects the refund.
                int currentStock = StockMilli(db,tag[4],refundTx);
                if (currentStock < 0) throw new Exception("Satış iadesi alınamıyor çünkü bu stokta zaten eksili bakiye var.");
                string missionCode = MissionCode(db); int missionId=SaleMissionId(db,refundTx,missionCode,tag[8]);
                // The refund goes through Movement with type "Satış İadesi", the refunded
                // quantity, the row's price as both prices, its VAT and its warehouse. The
                // customer code is passed only when the row is not the "Standart Cari"
                // placeholder.
                Movement(db, missionCode, DateTime.Now.ToString("s"),
                    "Satış İadesi", tag[4], q10, "Satıştan İade " + row.Cells["document"].Value,
                    price, price, vat, ref missionId, false, tag[8], customerCode: row.Cells["customer"].Value?.ToString()!="Standart Cari"?row.Cells["customer"].Value?.ToString():null, tx: refundTx);
                // The commit happens before DialogResult is set, so the dialog closes only after
                // the movement is stored.
                refundTx.Commit();
                // The unposted path returns here and never reaches the posted-sale logic below.
                dlg.DialogResult = DialogResult.OK; return;
            }
            object? movementValue = null;
            // Refund rows carry no sales line id, so tag[2] is empty, movementValue stays null and
            // the check below throws.
            if (int.TryParse(tag[2], out int lineId))
            {
                using var lookup = new SqliteCommand("SELECT movement_id FROM ralranor_sales_lines WHERE id=@id", db);
                lookup.Parameters.AddWithValue("@id", lineId);
                movementValue = lookup.ExecuteScalar();
            }
            // A sales line whose movement_id is NULL also ends here, because DBNull converts to an
            // empty string and the parse fails.
            if (!int.TryParse(movementValue?.ToString(),out int movementId))
                throw new Exception("Bu satışın stok hareket kimliği bulunamadı. Listeyi yenileyip tekrar deneyin.");
            // Same conversion as on the unposted path: "2,00" becomes 2.00 × 10 = 20.
            int requested=Convert.ToInt32(Convert.ToDecimal(q.Replace(".","").Replace(",","."),System.Globalization.CultureInfo.InvariantCulture)*10);
            long.TryParse(tag[6], out long unit);
            int vatRate=int.TryParse(tag[7],out int selectedVat)?selectedVat:0;
            // If anything below throws, disposing the uncommitted SqliteTransaction rolls it back,
            // leaving the data as the backup recorded it.
            LocalBackup.Create("RALRANOR veresiye OBS cari/belge iadesi", false);
            using var tx = db.BeginTransaction();
            // The original movement is read inside the transaction, so the checks and the rows
            // written below share one consistent view.
            using var movement = new SqliteCommand("SELECT stock_code,movement_type,quantity_milli,description,warehouse_code,sales_price_kurus,sales_vat_rate,customer_id,invoice_id FROM ralranor_stock_movements WHERE id=@id", db, tx);
            movement.Parameters.AddWithValue("@id",movementId);
            using var movementReader = movement.ExecuteReader(); if (!movementReader.Read()) throw new Exception("Satış hareketi bulunamadı.");
            string code=movementReader.GetString(0), direction=movementReader.GetString(1), description=movementReader.GetString(3), warehouse=movementReader.GetString(4);
            // A missing or zero stored sale price falls back to the grid's price; a missing stored
            // VAT falls back to the grid's VAT.
            long originalUnit=movementReader.IsDBNull(5)||movementReader.GetInt64(5)==0?unit:movementReader.GetInt64(5);
            int originalVat=movementReader.IsDBNull(6)?vatRate:movementReader.GetInt32(6);
            int? customerId=movementReader.IsDBNull(7)?null:movementReader.GetInt32(7);
            int? originalInvoice=movementReader.IsDBNull(8)?null:movementReader.GetInt32(8);
            int saleQuantity=movementReader.GetInt32(2);
            // Only outgoing ("Çıkış") movements can be refunded here.
            if (direction!="Çıkış") throw new Exception("Seçilen satır satış çıkış hareketi değil.");
            bool linkedPurchaseExists = false;
            // Yields 1 when the sale movement's source movement exists and itself has a
            // source_movement_id, and 0 or no row otherwise. The flag decides whether an existing
            // incoming invoice is reused and how the customer order number is built.
            using (var linked = new SqliteCommand(@"SELECT CASE WHEN m.source_movement_id IS NULL THEN 0 ELSE 1 END
                FROM ralranor_sales_lines l LEFT JOIN ralranor_stock_movements s ON s.id=l.movement_id
                LEFT JOIN ralranor_stock_movements m ON m.id=s.source_movement_id
                WHERE l.movement_id=@movement", db, tx))
            {
                linked.Parameters.AddWithValue("@movement", movementId);
                using var linkedReader = linked.ExecuteReader();
                if (linkedReader.Read())
                    linkedPurchaseExists = !linkedReader.IsDBNull(0) && linkedReader.GetInt32(0) != 0;
            }
            // Sums the absolute quantities of earlier "Satıştan İade" movements that point back to
            // this sale, so partial refunds accumulate.
            using var existing = new SqliteCommand("SELECT COALESCE(SUM(ABS(quantity_milli)),0) FROM ralranor_stock_movements WHERE source_movement_id=@id AND description='Satıştan İade'",db,tx);
            existing.Parameters.AddWithValue("@id",movementId); int already=Convert.ToInt32(existing.ExecuteScalar());
            // Example: a sale of 5000 with 2000 already refunded accepts up to 3000 more; a
            // request of 3010 throws.
            if (already+requested>saleQuantity) throw new Exception("İade miktarı kalan miktarı aşıyor.");
            int stock=StockMilli(db,code,tx); if(stock<0) throw new Exception("Satış iadesi alınamıyor çünkü bu stokta zaten eksili bakiye var.");
            // A sale without an invoice uses 0 as its origin.
            int mission=originalInvoice ?? 0;
            string refundMission=MissionCode(db);
            int origin=mission;
            // The reference joins the new mission code and the origin id. When a linked purchase
            // exists, the newest non-voided incoming invoice with that reference becomes the
            // origin instead.
            string reversalReference = "OBS-" + refundMission + "/" + origin;
            if (linkedPurchaseExists)
            {
                using var reuse = new SqliteCommand(@"SELECT id FROM ralranor_stock_invoices WHERE direction='Giriş' AND reference=@reference AND voided_at IS NULL ORDER BY id DESC LIMIT 1", db, tx);
                reuse.Parameters.AddWithValue("@reference", reversalReference);
                object? found = reuse.ExecuteScalar();
                if (found != null && int.TryParse(found.ToString(), out int existingReversal)) origin=existingReversal;
            }
            // The refund is recorded as an incoming "Satıştan İade" movement at the original unit
            // price and VAT in the original warehouse. That description is what the history query
            // and the earlier-refund sum search for. origin is passed by ref, and the returned row
            // id is used below.
            int movementRow=Movement(db,refundMission,DateTime.Now.ToString("s"),"Giriş",code,requested,"Satıştan İade",originalUnit,originalUnit,originalVat,ref origin,false,warehouse,invoiceNo:reversalReference,customerCode:customerId==null?null:CustomerCode(customerId.Value),customerOrderNo:(linkedPurchaseExists || originalInvoice==null)?origin.ToString():"SATIŞ-"+originalInvoice+"/"+origin,tx:tx);
            try
            {
                // Sets the new movement's unit cost from its own server_unit_cost_kurus and its
                // total cost to |qty × cost| / 1000, rounded; 1500 at 2000 kuruş gives 3000.
                using var postStockCost = new SqliteCommand(@"UPDATE ralranor_stock_movements SET unit_cost_kurus=(SELECT server_unit_cost_kurus FROM ralranor_stock_movements WHERE id=@reversal),
                    total_cost_kurus=ROUND(ABS(CAST(@qty AS REAL)*(SELECT server_unit_cost_kurus FROM ralranor_stock_movements WHERE id=@reversal))/1000.0) WHERE id=@id", db, tx);
                postStockCost.Parameters.AddWithValue("@reversal", movementRow);
                postStockCost.Parameters.AddWithValue("@id", movementRow);
                postStockCost.Parameters.AddWithValue("@qty", requested);
                postStockCost.ExecuteNonQuery();
                // A customer balance entry is written only when the sale had a customer and a
                // product code.
                if (customerId != null && !string.IsNullOrWhiteSpace(code))
                {
                    // The sale movement id is padded to eight digits, so 42 becomes
                    // "SFT-00000042"; it is used as both reference and reference_key.
                    string customerReference = "SFT-" + movementId.ToString().PadLeft(8, '0');
                    // INSERT OR IGNORE turns a constraint conflict into a skipped row instead of
                    // an error that would abort the transaction.
                    using var acc = new SqliteCommand(@"INSERT OR IGNORE INTO ralranor_transactions(happened_at,amount_kurus,kind,card_id,description,user,reference,reference_key,source,external_id,external_seen_at)
                        VALUES(date('now'),@am,1,(SELECT id FROM ralranor_cards WHERE code=@cd),'Satış İadesi • '||@kat||' • '||@fb||'/'||@sr,@user,@ref,@ref,'obs-refund',@oid,datetime('now'))",db,tx);
                    // The amount is the grid's net total scaled by the refunded share of the sale:
                    // a net of 10000 with 2500 of 5000 refunded gives 5000.
                    var pair=Tutar(row.Cells["net_total"].Value?.ToString());
                    acc.Parameters.AddWithValue("@am",pair[0]*requested/saleQuantity);acc.Parameters.AddWithValue("@cd",CustomerCode((int)customerId));
                    acc.Parameters.AddWithValue("@user",AuthService.CurrentUser!.Username);acc.Parameters.AddWithValue("@ref",customerReference);
                    acc.Parameters.AddWithValue("@kat",row.Cells["category"].Value?.ToString()??"");
                    acc.Parameters.AddWithValue("@fb",origin);
                    acc.Parameters.AddWithValue("@sr",movementId.ToString().PadLeft(4,'0'));
                    BackupServerRecordIdentity.AssignCurrentUser(acc);
                    // Each inserted entry gets a fresh GUID as its external_id.
                    acc.Parameters.AddWithValue("@oid",Guid.NewGuid().ToString());
                    acc.ExecuteNonQuery();
                }
            }
            catch
            {
                throw;
            }
            // The commit comes only after the movement, cost update and balance entry have all
            // run; setting DialogResult then closes the history dialog.
            tx.Commit(); dlg.DialogResult=DialogResult.OK;
        }
        // Reprints the receipt of the selected row's sale document.
        void PrintReceiptLine() { if (grid.CurrentRow?.Tag is string[] tag && long.TryParse(tag[1], out long saleId)) PrintReceipt(saleId, dlg); }
        head.Controls.Add(Action("↻ Listele", Blue, (_, _) => load(), 105));
        head.Controls.Add(Action("⎙ Fişi Yeniden Yazdır", Ink, (_, _) => PrintReceiptLine(), 196));
        // Clicks with no current row are ignored; otherwise the current row goes to applyRefund,
        // and its exceptions leave this handler.
        head.Controls.Add(Action(refundMode ? "↶ İadeyi Uygula" : "↶ Ürün / Tam İade", Color.FromArgb(200,58,68), (_, _) => {
            if (grid.CurrentRow == null) return;
            applyRefund(grid.CurrentRow);
        }, 180));
        WireCariSalesHistoryContextMenu(grid, customerId, load);
        root.Controls.Add(head, 0, 0);
        root.Controls.Add(grid, 0, 1);
        dlg.Controls.Add(root);
        // load runs before ShowDialog so the grid is already filled when the window appears.
        load();
        // When a detail dialog is open and visible it becomes the owner, keeping this window above
        // it.
        dlg.ShowDialog(detailDialog != null && detailDialog.Visible ? detailDialog : this);
    }

    /// <summary>
    /// Shows the license status and machine code and lets the user paste, load or save a license
    /// key; LicenseService does the validation and storage.
    /// </summary>
    void ShowLicenseDialog()
    {
        using var dialog = new Form { Text = "RALRANOR Veresiye - Lisans", Size = new Size(730, 490), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Color.White, MinimumSize = new Size(620,420) };
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), RowCount = 6, ColumnCount = 1 };
        // The six rows hold title, status, machine code, key box (which takes the remaining
        // height), buttons and note, in that order.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));root.RowStyles.Add(new RowStyle(SizeType.Absolute,65));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,50));root.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
        root.Controls.Add(new Label { Text = "Lisans ve Aktivasyon Bilgileri", Dock = DockStyle.Fill, Font = new Font(UiFonts.Family,16,FontStyle.Bold), ForeColor = Ink }, 0, 0);
        var status = new Label { Text = LicenseService.StatusDetail(), Dock = DockStyle.Fill, ForeColor = Ink, AutoEllipsis = true };
        root.Controls.Add(status,0,1);
        var idRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
        idRow.Controls.Add(new Label { Text = "Bilgisayar Kodu: " + LicenseService.MachineCode(), AutoSize = true, Font = new Font("Consolas",10,FontStyle.Bold) });
        idRow.Controls.Add(Action("Kodu Kopyala",Blue,(_,_)=>Clipboard.SetText(LicenseService.MachineCode()),140));
        root.Controls.Add(idRow,0,2);
        var key = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, PlaceholderText = "Lisans anahtarınızı buraya yapıştırın.", Font=new Font("Consolas",9.5f) };
        root.Controls.Add(key,0,3);
        // RightToLeft flow places the first button added at the right edge.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection=FlowDirection.RightToLeft, WrapContents = false, AutoScroll = true };
        // Saving goes through LicenseService.Save. On success the status label is refreshed; on
        // any exception its message is shown as an invalid-license error and the dialog stays
        // open.
        actions.Controls.Add(Action("✓ Lisansı Kaydet",Green,(_,_)=>{try{LicenseService.Save(key.Text);status.Text=LicenseService.StatusDetail();RalranorDialogs.Show(dialog,"Lisans etkinleştirildi.","RALRANOR | Bilgi");}catch(Exception ex){RalranorDialogs.Show(dialog,ex.Message,"Geçersiz Lisans",icon:MessageBoxIcon.Error);}},192));
        // This button only focuses the key box and explains the renewal steps; it saves nothing.
        actions.Controls.Add(Action("Lisans Yenile / Gir",Orange,(_,_)=>{key.Focus();RalranorDialogs.Show(dialog,"Yeni lisansınızı bu alana yapıştırıp 'Lisansı Kaydet' seçeneğini kullanın. Yenileme için cihaz kodunu lisans sağlayıcınıza iletin.","RALRANOR Veresiye | Lisans Yenileme");},165));
        // Loading a file only fills the text box; nothing is stored until "Lisansı Kaydet" is
        // pressed.
        var fileButton = Action("Dosyadan Yükle", Blue, (_, _) => { using var fileDialog=new OpenFileDialog{Filter="RALRANOR Lisans (*.key)|*.key|Metin (*.txt)|*.txt"}; if(fileDialog.ShowDialog(dialog)==DialogResult.OK)key.Text=File.ReadAllText(fileDialog.FileName);}, 160);
        actions.Controls.Add(fileButton);
        root.Controls.Add(actions,0,4);
        root.Controls.Add(new Label { Text="Lisans, SQLite yedeklerinden ayrı saklanır. Lisans üretme aracı ve gizli anahtar yalnızca program sahibinde kalmalıdır.", ForeColor=Ink, Dock=DockStyle.Fill },0,5);
        dialog.Controls.Add(root);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Returns a two-row panel that shows the current data locations and offers buttons to choose,
    /// reset or open the data root.
    /// </summary>
    Control BackupLocationRow()
    {
        var row = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill };
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        var location = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        // Called again after every change so the label shows DataLocations' current values;
        // whether the marker file exists decides which status text appears.
        void RefreshLocation()
        {
            string marker = DataLocations.RootMarkerPath;
            location.Text = "Kurulum verisi: " + DataLocations.Root + (File.Exists(marker) ? "   •   Sabit ayar aktif" : "   •   Ortak ayar bekleniyor") +
                "\nVeritabanı: " + DataLocations.Database + "\nAyar kök konumu: " + DataLocations.ConfigRoot + "\nGerçek sunucu ayarları: LAN paylaşımı → Sunucu Ayarları";
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        // Choosing or resetting the root needs an admin and is disabled in test mode; opening the
        // folder needs only an admin.
        var choose = new Button { Text = "Klasör Seç", AutoSize = true, Enabled = AuthService.IsAdmin && !DataLocations.IsTestMode };
        var reset = new Button { Text = "Varsayılana Dön", AutoSize = true, Enabled = choose.Enabled };
        var openLocation = new Button { Text = "Klasörü Aç", AutoSize = true, Enabled = AuthService.IsAdmin };
        choose.Click += (_,_) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "RALRANOR müşteri verisi ve yedeklerinin saklanacağı kök klasörü seçin. Veriler marka klasörüyle birlikte kaydedilir.",
                InitialDirectory = DataLocations.Root,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };
            // Cancelling the folder dialog changes nothing.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            DataLocations.SetRootAndCopyIfRequested(dialog.SelectedPath);
            MessageBox.Show("Veri konumu ayarlandı. Yeni konuma kopyalanan SQLite gerçeği doğrulandı. Programdaki Çıkış düğmesiyle kapatıp tekrar açın.", "RALRANOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshLocation();
        };
        reset.Click += (_,_) =>
        {
            if (MessageBox.Show(this, "Uygulama klasöründeki veri ve lisans konumuna dönülsün mü? Mevcut veri başka klasörde kalır; kopyalanmaz.", "RALRANOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Per the confirmation text, resetting does not copy the existing data; the user is
            // told to restart afterwards.
            DataLocations.ResetRootAndCopyIfRequested(false);
            MessageBox.Show("Veri konumu sıfırlandı. Programdaki Çıkış düğmesiyle kapatıp tekrar açın.", "RALRANOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshLocation();
        };
        openLocation.Click += (_,_) =>
        {
            // The folder is created first so the shell always has a directory to open.
            Directory.CreateDirectory(DataLocations.Root);
            // UseShellExecute makes Windows open the folder path in the file explorer instead of
            // trying to run it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DataLocations.Root)
            {
                UseShellExecute = true
            });
        };
        buttons.Controls.AddRange([choose, reset, openLocation]);
        row.Controls.Add(location, 0, 0);
        row.Controls.Add(buttons, 0, 1);
        RefreshLocation();
        return row;
    }

    /// <summary>
    /// Lets each user reorder the header buttons. The order is a permutation of button indexes
    /// stored as JSON per user, applied immediately, and editable from the utility menu or a
    /// right-click menu.
    /// </summary>
    void ConfigureHeaderOrder(TableLayoutPanel panel, Button[] buttons, ContextMenuStrip utility)
    {
        // The file name uses the current user's id, or 0 when no user is signed in.
        string path = Path.Combine(DataLocations.Root, "header-order-" + (AuthService.CurrentUser?.Id ?? 0) + ".json");
        var defaults = Enumerable.Range(0, buttons.Length).ToArray();
        int[] order = defaults.ToArray();
        // A valid order has one entry per button and, once sorted, equals 0..n−1, so each index
        // appears exactly once.
        bool ValidOrder(int[]? candidate) =>
            candidate != null && candidate.Length == buttons.Length && candidate.OrderBy(value => value).SequenceEqual(defaults);
        try
        {
            if (File.Exists(path))
            {
                int[]? saved = JsonSerializer.Deserialize<int[]>(File.ReadAllText(path));
                // A saved order one entry short that is otherwise a permutation is extended by
                // putting the last button at the end. With 9 buttons, [2,0,1,3,4,5,6,7] becomes
                // [2,0,1,3,4,5,6,7,8]; any other content keeps the default order.
                if (ValidOrder(saved)) order = saved!;
                else if (saved != null && saved.Length == buttons.Length - 1 &&
                    Enumerable.Range(0, buttons.Length - 1).SequenceEqual(saved.OrderBy(value => value)))
                    order = saved.Append(buttons.Length - 1).ToArray();
            }
        }
        catch { /* bozuk bir tercih kaydı ana menüyü engellememeli */ }
        void Apply()
        {
            panel.SuspendLayout();
            try
            {
                // order[i] is the index of the button placed in column i.
                for (int i = 0; i < order.Length; i++) panel.SetColumn(buttons[order[i]], i);
                // Equal width assignment guarantees that every module remains inside
                // the fixed 9 × 10% visual grid regardless of image/summary collapse.
                for (int column = 0; column < panel.ColumnCount; column++) panel.ColumnStyles[column].Width = 10F;
            }
            finally { panel.ResumeLayout(true); }
            // Refresh forces an immediate repaint once layout has resumed.
            panel.Refresh();
        }
        void Save()
        {
            // The directory is created first so a missing data root does not make the write fail.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(order));
        }
        // The stored or default order takes effect as soon as this method runs.
        Apply();
        void Edit()
        {
            using var dialog = Modal("Üst Menüyü Sırala", 720, 230);
            var list = new ListView { Dock = DockStyle.Top, Height = 300, View = View.Details, FullRowSelect = true, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = UiFonts.CreateUi(14.5f) };
            list.Columns.Add("Modül", 220); list.Columns.Add("Mevcut sıra", 120); list.Columns.Add("Açıklama", 360);
            // Items are listed in the current order, and each item's Tag keeps its original button
            // index.
            foreach (int sourceIndex in order)
            {
                // Descriptions are picked by original index 0 to 7; any other index gets the last
                // text.
                string description = sourceIndex == 0 ? "Stok kataloğu ve barkodlar" : sourceIndex == 1 ? "Cihaz programlama verileri" : sourceIndex == 2 ? "Kasa satışı, tahsilat ve yazdırma" : sourceIndex == 3 ? "Cari bakiyeleri" : sourceIndex == 4 ? "Faturalar ve stok hareketleri" : sourceIndex == 5 ? "Cihaz eşleştirmeleri" : sourceIndex == 6 ? "Kategori stok raporu" : sourceIndex == 7 ? "Okuma, yazma ve eşleştirme ayarları" : "Parmak izi okuyucu ve fabrika sıfırlama";
                list.Items.Add(new ListViewItem([buttons[sourceIndex].Text.Replace("\r\n", " / "), "#" + (list.Items.Count + 1), description]) { Tag = sourceIndex });
            }
            Button moveUp = Action("Yukarı", Blue, (_, _) => MoveSelection(-1)); Button moveDown = Action("Aşağı", DarkBlue, (_, _) => MoveSelection(1));
            // Saving reads the indexes back from the Tags in list order, writes them, reapplies
            // them and closes the dialog; a missing Tag counts as 0.
            Button ok = Action("Kaydet", Green, (_, _) => { order = list.Items.Cast<ListViewItem>().Select(item => (int)(item.Tag ?? 0)).ToArray(); Save(); Apply(); dialog.DialogResult = DialogResult.OK; });
            Button cancel = Action("İptal", Red, (_, _) => dialog.DialogResult = DialogResult.Cancel);
            moveUp.Width = 150; moveDown.Width = 150; ok.Width = 150; cancel.Width = 150;
            moveUp.Location = new Point(20, 320); moveDown.Location = new Point(185, 320); ok.Location = new Point(420, 320); cancel.Location = new Point(555, 320);
            void MoveSelection(int delta)
            {
                // With nothing selected, or a move past either end, the list stays unchanged.
                if (list.SelectedItems.Count == 0) return;
                int from = list.SelectedItems[0].Index, to = from + delta;
                if (to < 0 || to >= list.Items.Count) return;
                // Removing and reinserting moves the item one place; reselecting it lets repeated
                // clicks keep moving the same item.
                var item = list.Items[from]; list.Items.RemoveAt(from); list.Items.Insert(to, item);
                item.Selected = true; item.EnsureVisible();
            }
            dialog.Controls.AddRange([list, moveUp, moveDown, ok, cancel]);
            // Enter saves and Escape cancels.
            dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            dialog.ShowDialog(this);
        }
        // The utility menu and the shared right-click menu open the same editor.
        utility.Items.Add("Üst Menüyü Sırala", null, (_, _) => Edit());
        var menu = new ContextMenuStrip();
        menu.Items.Add("Üst Menüyü Sırala", null, (_, _) => Edit());
        // Buttons that already have their own context menu keep it.
        foreach (var button in buttons)
            if (button.ContextMenuStrip == null)
                button.ContextMenuStrip = menu;
        panel.ContextMenuStrip = menu;
        // The shared menu belongs to no single control, so it is disposed when the form closes.
        FormClosed += (_, _) => menu.Dispose();
    }
}
