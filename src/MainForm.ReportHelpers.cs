/*
 * Helper state objects for MainForm's report center, report window, cash entry dialog, report
 * printing and stock screens. Each one holds the controls and values a set of event handlers
 * needs, and those handlers call back into the owning MainForm for permission checks,
 * error-wrapped execution (Safe), dialogs and data reloads. The report window keeps one current
 * DataTable: RefreshReport rebuilds it from the chosen date range and report kind, and export,
 * print and cash reversal all read that table. Printing runs across PrintPage callbacks and uses a
 * row cursor that BeginPrint resets.
 */
using Microsoft.Win32;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    private sealed partial class ReportCenterState
    {
        /// <summary>
        /// Suspending layout means the visibility and colour changes below trigger one layout pass
        /// instead of one per control.
        /// </summary>
        internal void ShowSection(string selectedSection)
        {
            stack.SuspendLayout();
            try
            {
                foreach (KeyValuePair<string, Panel> sectionRow in sectionRows)
                {
                    // An empty key shows every section panel; any other key shows only the panel
                    // stored under that key.
                    sectionRow.Value.Visible = selectedSection.Length == 0 || sectionRow.Key == selectedSection;
                }

                foreach (KeyValuePair<string, Button> navigationButton in navigationButtons)
                {
                    // Only the button whose key equals the selected section gets the blue fill and
                    // white text. Every other button goes back to the pale background and navy
                    // text.
                    bool isSelected = navigationButton.Key == selectedSection;
                    navigationButton.Value.BackColor = isSelected ? MainForm.Blue : Color.FromArgb(247, 250, 255);
                    navigationButton.Value.ForeColor = (isSelected ? Color.White : navy);
                }

                // Scrolls back to the top so the section that has just been shown starts in view.
                scroll.AutoScrollPosition = Point.Empty;
            }
            finally
            {
                // The finally block resumes layout even if something above throws, and
                // performLayout applies the pending changes at once.
                stack.ResumeLayout(performLayout: true);
            }
        }
    }

    private sealed class ReportSectionState
    {
        public (string Title, string[] Items, Color Line, Color Back) section;

        public ReportCenterState center;

        public ReportSectionState()
        {
        }

        internal bool BelongsToSection((string Title, string Item, Color Color, string Subtitle, Action? Action) tile)
        {
            // Membership is decided only by the tile's Item string being in this section's Items.
            // Colour, title and action are not compared, so a tile whose Item appears in two
            // sections' lists matches both.
            return section.Items.Contains(tile.Item);
        }
    }

    private sealed class ReportSectionTilesState
    {
        public BufferedFlowLayoutPanel tiles;

        public Panel container;

        public ReportSectionState sectionState;

        public ReportSectionTilesState()
        {
        }

        /// <summary>
        /// Worked example: a scroll client width of 1000 gives usableWidth 968, columnCount min(3,
        /// 968/295=3)=3 and width max(205, 322-13)=309. A width of 200 gives usableWidth 230 (the
        /// floor), columnCount max(1, 0)=1 and width 217.
        /// </summary>
        internal void LayoutTiles()
        {
            int usableWidth = Math.Max(230, sectionState.center.scroll.ClientSize.Width - 32);
            int columnCount = Math.Max(1, Math.Min(3, usableWidth / 295));
            int width = Math.Max(205, usableWidth / columnCount - 13);
            foreach (Control control in tiles.Controls)
            {
                control.Width = width;
            }

            // The row count rounds up, so 7 tiles in 3 columns need 3 rows. With no tiles it is 0
            // and the container falls back to 48+14=62.
            int rowCount = (int)Math.Ceiling((double)tiles.Controls.Count / (double)columnCount);
            // Each tile row adds 117 to a fixed 48 above and 14 below, so 3 rows give 413.
            container.Height = 48 + rowCount * 117 + 14;
        }

        internal void OnResized(object? sender, EventArgs e)
        {
            // Rerunning the layout on resize lets the column count and tile width follow the
            // scroll area's current width.
            LayoutTiles();
        }
    }

    private sealed class ReportTileState
    {
        public (string Title, string Item, Color Color, string Subtitle, Action? Action) item;

        public ReportSectionTilesState tilesState;

        public ReportTileState()
        {
        }

        internal void OnTileClick(object? sender, EventArgs e)
        {
            item.Action();
        }
    }

    private sealed class ReportTileCardState
    {
        public Panel card;

        public ReportTileState tileState;

        public ReportTileCardState()
        {
        }

        /// <summary>
        /// The gradient angle of 0 runs horizontally, from white on the left to the section's Line
        /// colour on the right.
        /// </summary>
        internal void OnCardPaint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using LinearGradientBrush backgroundBrush = new LinearGradientBrush(card.ClientRectangle, Color.White, tileState.tilesState.sectionState.section.Line, 0f);
            e.Graphics.FillRectangle(backgroundBrush, card.ClientRectangle);
            using Pen borderPen = new Pen(Color.FromArgb(88, tileState.item.Color), 1f);
            // DrawRectangle covers width+1 by height+1 pixels, so subtracting 1 keeps the border
            // inside the card. Math.Max stops a zero-sized card from getting a negative size.
            e.Graphics.DrawRectangle(borderPen, 0, 0, Math.Max(0, card.Width - 1), Math.Max(0, card.Height - 1));
        }
    }

    private sealed class ReportSectionButtonState
    {
        public string sectionKey;

        public ReportCenterState center;

        public ReportSectionButtonState()
        {
        }

        internal void OnSectionButtonClick(object? sender, EventArgs e)
        {
            // Each button has its own state object holding its key, so a click shows exactly that
            // section.
            center.ShowSection(sectionKey);
        }
    }

    /// <summary>
    /// Shared by every handler of one report dialog. kind indexes titles and selects the data
    /// source, and cashPage switches the five summary figures between sales and cash-drawer values.
    /// </summary>
    private sealed class ReportWindowState
    {
        public ToolTip figureTips;

        public DateTimePicker start;

        public DateTimePicker end;

        public ReportsService.Totals totals;

        public bool cashPage;

        public Label[] figures;

        public int kind;

        public DataTable? activeTable;

        public DataGridView grid;

        public Label info;

        public Label footerInfo;

        public MainForm owner;

        public DateTime now;

        public Form dialog;

        public string[] titles;

        public Action? unusedAction;

        public Action? exportAction;

        public Action? printAction;

        public ReportWindowState()
        {
        }

        internal void RefreshReport()
        {
            DateTime pickerValue = start.Value;
            DateTime startDate = pickerValue.Date;
            pickerValue = end.Value;
            // Only the calendar dates are compared, so a start later in the day than the end on
            // the same date still passes. The exception is left for the caller's Safe wrapper to
            // report.
            if (startDate > pickerValue.Date)
            {
                throw new InvalidOperationException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
            }

            pickerValue = start.Value;
            DateTime fromDate = pickerValue.Date;
            pickerValue = end.Value;
            DateTime toDate = pickerValue.Date;
            totals = ReportsService.Summary(fromDate, toDate);
            string[] figureTexts;
            // Both branches build exactly five strings, and the loop writes figures[0..4]. The
            // figures array therefore needs at least five labels.
            if (!cashPage)
            {
                string[] salesFigures = new string[5];
                int countIndex = 0;
                long saleCount = totals.Count;
                // Uses Turkish N0 formatting, so 12345 sales show as "12.345".
                salesFigures[countIndex] = saleCount.ToString("N0", CultureInfo.GetCultureInfo("tr-TR"));
                salesFigures[1] = ReportsService.Money(totals.Sales);
                salesFigures[2] = ReportsService.Money(totals.Cash);
                salesFigures[3] = ReportsService.Money(totals.Card);
                salesFigures[4] = ReportsService.Money(totals.Credit);
                figureTexts = salesFigures;
            }
            else
            {
                figureTexts = new string[5]
                {
                    ReportsService.Money(totals.OpeningCash),
                    ReportsService.Money(totals.Cash),
                    ReportsService.Money(totals.CashIn),
                    ReportsService.Money(totals.CashOut),
                    ReportsService.Money(totals.ClosingCash)
                };
            }

            string[] shownTexts = figureTexts;
            for (int i = 0; i < shownTexts.Length; i++)
            {
                figures[i].Text = shownTexts[i];
            }

            // Kinds 0 and 1 share Periods (daily and monthly), 2 to 4 map to their own queries,
            // and every other value falls through to DailyProfit.
            DataTable reportTable = kind switch
            {
                0 => ReportsService.Periods(fromDate, toDate, monthly: false),
                1 => ReportsService.Periods(fromDate, toDate, monthly: true),
                2 => ReportsService.CashLedger(fromDate, toDate),
                3 => ReportsService.SalesDetail(fromDate, toDate),
                4 => ReportsService.ProductSales(fromDate, toDate),
                _ => ReportsService.DailyProfit(fromDate, toDate),
            };
            // Storing the table here is what export, print and reversal read later; it is replaced
            // on each refresh.
            activeTable = reportTable;
            MainForm.BindReportGrid(grid, activeTable, cashPage);
            // The cash page always shows the cash note. On sales pages kinds 0, 1, 3 and 5 have
            // their own texts, and any other kind (for example 4) gets the product-sales text.
            info.Text = cashPage ? "Kayıtlı nakit hareketleri; kasa satışları silinemez." : ((kind == 0) ? "Gün gün satış ve ödeme dağılımı" : ((kind == 1) ? "Aylara göre satış ve ödeme dağılımı" : ((kind == 3) ? "Kaydedilmiş satış fişleri" : ((kind == 5) ? "KDV hariç satış ve satış anında kaydedilmiş maliyet; eski satışlarda güncel alış fiyatıyla tahmini maliyet" : "Ürüne göre adet ve satış tutarı"))));
            // The footer shows the range as dd.MM.yyyy on both ends, followed by the row count of
            // the freshly loaded table.
            footerInfo.Text = $"{fromDate:dd.MM.yyyy} – {toDate:dd.MM.yyyy}   •   {activeTable.Rows.Count} satır";
        }

        internal void SetRange(DateTime fromDate, DateTime toDate)
        {
            start.Value = fromDate;
            end.Value = toDate;
            // Setting the pickers does not refresh anything here, so the refresh is requested
            // explicitly and routed through Safe so that errors are reported by the owner.
            owner.Safe(RefreshReport);
        }

        internal void OnTodayClick(object? sender, EventArgs e)
        {
            // Presets use the stored now value, not the live clock, so they stay relative to the
            // moment this state was filled.
            SetRange(now, now);
        }

        internal void OnThisMonthClick(object? sender, EventArgs e)
        {
            SetRange(new DateTime(now.Year, now.Month, 1), now);
        }

        internal void OnPreviousMonthClick(object? sender, EventArgs e)
        {
            // If now is in March, monthStart is 1 February and the end is 1 March minus one day,
            // which is the last day of February in both leap and non-leap years.
            DateTime monthStart = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            SetRange(monthStart, monthStart.AddMonths(1).AddDays(-1.0));
        }

        internal void OnLastTwelveMonthsClick(object? sender, EventArgs e)
        {
            // Going back 11 months from the first of the current month gives twelve calendar
            // months, with the current partial month included.
            SetRange(new DateTime(now.Year, now.Month, 1).AddMonths(-11), now);
        }

        internal void OnRefreshClick(object? sender, EventArgs e)
        {
            owner.Safe(RefreshReport);
        }

        internal void OnCashEntryClick(object? sender, EventArgs e)
        {
            // The permission check runs first, so the entry dialog opens only for allowed users. A
            // refresh and customer reload happen only when the dialog reports success.
            if (owner.RequirePermission("COLLECTION", "Kasa giriş/çıkış") && owner.CashEntryDialog(dialog))
            {
                owner.Safe(RefreshReport);
                // Customer balances are reloaded because cash entries can be linked to a customer
                // account.
                owner.LoadCariler();
            }
        }

        internal void OnReverseCashClick(object? sender, EventArgs e)
        {
            owner.Safe(ReverseSelectedCash);
        }

        internal void ReverseSelectedCash()
        {
            if (!owner.RequirePermission("COLLECTION", "Kasa ters işlem"))
            {
                return;
            }

            // With no selected row there is nothing to reverse, so the method returns without a
            // message.
            DataGridViewRow currentRow = grid.CurrentRow;
            if (currentRow == null)
            {
                return;
            }

            // An empty, non-numeric, zero or negative cash record ID means the row is not a stored
            // cash movement, such as a register sale, and it is refused with a message.
            if (!int.TryParse(currentRow.Cells["Kasa Kayıt ID"].Value?.ToString(), out var cashRecordId) || cashRecordId <= 0)
            {
                RalranorDialogs.Show("Nakit satış kaydı bu ekrandan silinemez.", "RALRANOR Kasa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                return;
            }

            string reason = owner.RequestReversalReason(dialog, "Seçili kasa hareketi ve varsa bağlı cari işlemi ters hareketle düzeltilecek.");
            // A null reason means the prompt was cancelled, and nothing is changed.
            if (reason != null)
            {
                ReportsService.DeleteCash(cashRecordId, reason);
                // RefreshReport is called directly because this method already runs inside
                // owner.Safe. The customer list reloads since a linked customer transaction is
                // reversed as well.
                RefreshReport();
                owner.LoadCariler();
            }
        }

        internal void OnExportClick(object? sender, EventArgs e)
        {
            // The delegate is created on the first click and cached in exportAction. It reads
            // activeTable, kind and the pickers when it runs, so later clicks export the current
            // state, and it does nothing before any table has loaded.
            owner.Safe(exportAction ?? (exportAction = delegate
            {
                if (activeTable != null)
                {
                    MainForm.ExportReportXlsx(activeTable, titles[kind], start.Value, end.Value);
                }
            }));
        }

        /// <summary>
        /// Same export as the click handler but without Safe, so any exception goes to the caller.
        /// </summary>
        internal void ExportActiveTable()
        {
            if (activeTable != null)
            {
                MainForm.ExportReportXlsx(activeTable, titles[kind], start.Value, end.Value);
            }
        }

        internal void OnPrintClick(object? sender, EventArgs e)
        {
            // Uses the same lazy caching as export. Printing reads the current table, title and
            // picker range each time it runs.
            owner.Safe(printAction ?? (printAction = delegate
            {
                if (activeTable != null)
                {
                    owner.PrintReport(activeTable, titles[kind], start.Value, end.Value);
                }
            }));
        }

        /// <summary>
        /// Same as the print click handler, but exceptions are not wrapped by Safe.
        /// </summary>
        internal void PrintActiveTable()
        {
            if (activeTable != null)
            {
                owner.PrintReport(activeTable, titles[kind], start.Value, end.Value);
            }
        }

        internal void OnCloseClick(object? sender, EventArgs e)
        {
            dialog.Close();
        }
    }

    private sealed class ReportFigureTipState
    {
        public Label label;

        public ReportWindowState report;

        public ReportFigureTipState()
        {
        }

        internal void UpdateFigureTip(object? sender, EventArgs e)
        {
            // Copies the label's current text into its tooltip, so hovering shows the figure as it
            // is now.
            report.figureTips.SetToolTip(label, label.Text);
        }
    }

    private sealed class CashEntryDialogState
    {
        public ComboBox customer;

        public ComboBox kind;

        public DateTimePicker when;

        public NumericUpDown amount;

        public TextBox description;

        public Form form;

        public CashEntryDialogState()
        {
        }

        /// <summary>
        /// Combo indexes 2 and above are the customer-linked kinds, and only those enable the
        /// customer picker.
        /// </summary>
        internal void UpdateCustomerEnabled()
        {
            customer.Enabled = kind.SelectedIndex >= 2;
        }

        internal void OnKindChanged(object? sender, EventArgs e)
        {
            UpdateCustomerEnabled();
        }

        internal void OnSaveClick(object? sender, EventArgs e)
        {
            try
            {
                int selectedIndex = kind.SelectedIndex;
                bool linksCustomer = selectedIndex >= 2;
                // The customer ID stays null when the kind has no link or no customer is chosen.
                // The separate linksCustomer flag still says whether a link was requested, so
                // index 2 with no selection sends null and true.
                int? customerId = ((!linksCustomer || customer.SelectedValue == null) ? ((int?)null) : Convert.ToInt32(customer.SelectedValue));
                // The second argument is true only for indexes 0 and 2. Index 1 and indexes 3 and
                // up pass false. Only the date part of the picker is stored.
                ReportsService.AddCash(when.Value.Date, selectedIndex == 0 || selectedIndex == 2, amount.Value, description.Text, customerId, linksCustomer);
                // DialogResult is set only after AddCash returns. On an exception the message is
                // shown and the form stays open for correction.
                form.DialogResult = DialogResult.OK;
                form.Close();
            }
            catch (Exception ex)
            {
                RalranorDialogs.Show(ex.Message, "Kasa", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
        }

        internal void OnCloseClick(object? sender, EventArgs e)
        {
            form.Close();
        }
    }

    /// <summary>
    /// position is the index of the next row to print and carries over from one PrintPage call to
    /// the next, and pageNumber counts the pages already produced.
    /// </summary>
    private sealed class ReportPrintJob
    {
        public int position;

        public int pageNumber;

        public MainForm owner;

        public string heading;

        public DateTime from;

        public DateTime to;

        public DataTable source;

        public DataColumn[] cols;

        public ReportPrintJob()
        {
        }

        internal void OnBeginPrint(object? sender, PrintEventArgs e)
        {
            // Resetting at the start of each print run lets the same job print again, for example
            // after a preview, from row 0 and page 1.
            position = 0;
            pageNumber = 0;
        }

        internal void OnPrintPage(object? sender, PrintPageEventArgs e)
        {
            ReportPrintPage page = new ReportPrintPage();
            page.job = this;
            // Without a Graphics object nothing is drawn and HasMorePages keeps its default of
            // false, so the run stops there without counting a page.
            if (e.Graphics == null)
            {
                return;
            }

            page.g = e.Graphics;
            page.g.SmoothingMode = SmoothingMode.AntiAlias;
            int previous = pageNumber;
            pageNumber = previous + 1;
            page.x = e.MarginBounds.Left;
            page.y = e.MarginBounds.Top;
            page.width = e.MarginBounds.Width;
            using Font titleFont = new Font(UiFonts.Family, 17f, FontStyle.Bold);
            using Font headingFont = new Font(UiFonts.Family, 10f, FontStyle.Bold);
            using Font columnHeaderFont = new Font(UiFonts.Family, 8f, FontStyle.Bold);
            using Font smallFont = new Font(UiFonts.Family, 8f);
            using SolidBrush mutedBrush = new SolidBrush(Color.FromArgb(90, 108, 135));
            // Each brush, pen and format is created inside the try whose finally disposes the
            // earlier ones. A failure part way through still releases everything created so far.
            page.navyBrush = new SolidBrush(MainForm.Ink);
            try
            {
                page.paleBrush = new SolidBrush(Color.FromArgb(233, 241, 251));
                try
                {
                    page.altBrush = new SolidBrush(Color.FromArgb(247, 250, 254));
                    try
                    {
                        page.linePen = new Pen(Color.FromArgb(215, 225, 238));
                        try
                        {
                            page.sf = new StringFormat
                            {
                                Trimming = StringTrimming.EllipsisCharacter,
                                FormatFlags = StringFormatFlags.NoWrap,
                                LineAlignment = StringAlignment.Center
                            };
                            try
                            {
                                using Image logo = owner.CompanyLogo();
                                if (logo != null)
                                {
                                    // The logo is scaled to fit a 145×50 box and keeps its aspect
                                    // ratio. A 290×50 image gives scale min(0.5, 1)=0.5, drawn at
                                    // 145×25. The layout then moves down a fixed 55 whatever the
                                    // drawn height.
                                    float scale = Math.Min(145f / (float)logo.Width, 50f / (float)logo.Height);
                                    page.g.DrawImage(logo, page.x, page.y, (float)logo.Width * scale, (float)logo.Height * scale);
                                    page.y += 55f;
                                }

                                page.g.FillRectangle(page.navyBrush, page.x, page.y, page.width, 55f);
                                // The company name comes from settings with a default and is
                                // uppercased with Turkish rules, so a lowercase i becomes İ.
                                page.g.DrawString(owner.GetSetting("firma", "RALRANOR VERESİYE").ToUpper(CultureInfo.GetCultureInfo("tr-TR")), titleFont, Brushes.White, new RectangleF(page.x + 14f, page.y + 6f, page.width - 28f, 41f));
                                page.y += 65f;
                                page.g.DrawString(heading.ToUpper(CultureInfo.GetCultureInfo("tr-TR")) + "  •  RAPOR DÖKÜMÜ", headingFont, page.navyBrush, page.x, page.y);
                                page.y += 25f;
                                page.g.DrawString($"Dönem: {from:dd.MM.yyyy} – {to:dd.MM.yyyy}    |    Düzenleme: {DateTime.Now:dd.MM.yyyy HH:mm}    |    Sayfa {pageNumber}", smallFont, mutedBrush, page.x, page.y);
                                page.y += 19f;
                                page.g.DrawString("Bilgilendirme amaçlı rapordur; mali fatura yerine geçmez.", smallFont, mutedBrush, page.x, page.y);
                                page.y += 27f;
                                page.g.DrawLine(page.linePen, page.x, page.y, page.x + page.width, page.y);
                                page.y += 9f;
                                // The total row count is printed only under the first page's
                                // header.
                                if (pageNumber == 1)
                                {
                                    page.g.DrawString($"Satır sayısı: {source.Rows.Count:N0}", headingFont, page.navyBrush, page.x, page.y);
                                    page.y += 32f;
                                }

                                float[] weights = cols.Select(delegate (DataColumn c)
                                {
                                    // Description and product columns get weight 1.8, period and
                                    // date columns 0.9, and all others 1.1.
                                    return (c.ColumnName.Contains("Açıklama") || c.ColumnName.Contains("Ürün")) ? 1.8f : ((c.ColumnName.Contains("Dönem") || c.ColumnName.Contains("Tarih")) ? 0.9f : 1.1f);
                                }).ToArray();
                                page.totalWeight = weights.Sum();
                                // Widths are proportional shares of the printable width. For
                                // columns Tarih, Ürün and Tutar the weights sum to 3.8, and at 700
                                // wide they become about 165.8, 331.6 and 202.6.
                                page.widths = weights.Select((float w) => page.width * w / page.totalWeight).ToArray();
                                // The column header row is repeated at the top of every page.
                                page.DrawRow(cols.Select((DataColumn c) => c.ColumnName).ToArray(), columnHeaderFont, 38f, header: true, alternate: false);
                                int pageStartPosition = position;
                                // Rows keep coming while 74 units remain above the bottom margin.
                                // That covers a 31-high row and leaves room for the footer line
                                // drawn at Bottom-24.
                                while (position < source.Rows.Count && page.y + 74f < (float)e.MarginBounds.Bottom)
                                {
                                    DataRow row = source.Rows[position];
                                    page.DrawRow(cols.Select((DataColumn c) => Convert.ToString(row[c], CultureInfo.GetCultureInfo("tr-TR")) ?? "").ToArray(), smallFont, 31f, header: false, position % 2 == 1);
                                    previous = position;
                                    position = previous + 1;
                                }

                                // If no row fit on this page, one row is forced out anyway.
                                // Otherwise position would never move and HasMorePages would stay
                                // true forever.
                                if (pageStartPosition == position && position < source.Rows.Count)
                                {
                                    DataRowCollection rows = source.Rows;
                                    previous = position;
                                    position = previous + 1;
                                    DataRow row = rows[previous];
                                    // This forced row uses Convert.ToString without a culture and
                                    // is never shaded as an alternate row.
                                    page.DrawRow(cols.Select((DataColumn c) => Convert.ToString(row[c]) ?? "").ToArray(), smallFont, 31f, header: false, alternate: false);
                                }

                                // Only the last page gets the closing summary line. The same flag
                                // tells the print system whether another PrintPage call follows.
                                bool isLastPage = position >= source.Rows.Count;
                                if (isLastPage)
                                {
                                    page.y += 21f;
                                    page.g.DrawString($"Dönem: {from:dd.MM.yyyy} - {to:dd.MM.yyyy}  •  Toplam {source.Rows.Count:N0} kayıt", headingFont, page.navyBrush, page.x, page.y);
                                }

                                // The footer rule and text sit at fixed offsets from the bottom
                                // margin, so they appear in the same place on every page.
                                page.g.DrawLine(page.linePen, page.x, e.MarginBounds.Bottom - 24, page.x + page.width, e.MarginBounds.Bottom - 24);
                                page.g.DrawString("RALRANOR VERESİYE  |  Cari • POS • Stok", smallFont, mutedBrush, page.x, e.MarginBounds.Bottom - 20);
                                e.HasMorePages = !isLastPage;
                            }
                            finally
                            {
                                page.sf?.Dispose();
                            }
                        }
                        finally
                        {
                            page.linePen?.Dispose();
                        }
                    }
                    finally
                    {
                        page.altBrush?.Dispose();
                    }
                }
                finally
                {
                    page.paleBrush?.Dispose();
                }
            }
            finally
            {
                page.navyBrush?.Dispose();
            }
        }
    }

    /// <summary>
    /// Drawing state for one page: DrawRow paints at x and y and moves y down, and the brushes, pen
    /// and format are owned and disposed by OnPrintPage.
    /// </summary>
    private sealed class ReportPrintPage
    {
        public float width;

        public float totalWeight;

        public Graphics? g;

        public SolidBrush paleBrush;

        public SolidBrush altBrush;

        public float x;

        public float y;

        public StringFormat sf;

        public SolidBrush navyBrush;

        public float[] widths;

        public Pen linePen;

        public ReportPrintJob job;

        public ReportPrintPage()
        {
        }

        internal float ColumnWidth(float weight)
        {
            // The weight's share of the page width, the same formula used to build widths in
            // OnPrintPage.
            return width * weight / totalWeight;
        }

        /// <summary>
        /// values needs one entry per job column, and widths must already be filled. Header rows
        /// get the pale fill, alternate rows the light fill, and other rows white.
        /// </summary>
        internal void DrawRow(string[] values, Font font, float height, bool header, bool alternate)
        {
            g.FillRectangle((!header) ? (alternate ? altBrush : Brushes.White) : paleBrush, x, y, width, height);
            float cellLeft = x;
            for (int i = 0; i < job.cols.Length; i++)
            {
                // Money-like columns, matched by name fragments plus the exact name Veresiye, are
                // right-aligned. Every other column is left-aligned.
                bool rightAligned = job.cols[i].ColumnName.Contains("Satış") || job.cols[i].ColumnName.Contains("Giriş") || job.cols[i].ColumnName.Contains("Çıkış") || job.cols[i].ColumnName.Contains("Tutar") || job.cols[i].ColumnName.Contains("Bakiye") || job.cols[i].ColumnName.Contains("Net") || job.cols[i].ColumnName == "Veresiye";
                sf.Alignment = (rightAligned ? StringAlignment.Far : StringAlignment.Near);
                // Each cell is inset by 5 on each side and 2 top and bottom. NoWrap with ellipsis
                // trimming keeps long text on one line and shortens it.
                g.DrawString(values[i], font, navyBrush, new RectangleF(cellLeft + 5f, y + 2f, widths[i] - 10f, height - 4f), sf);
                cellLeft += widths[i];
            }

            g.DrawLine(linePen, x, y + height, x + width, y + height);
            // Moving y down by the row height is what stacks the next DrawRow call underneath this
            // one.
            y += height;
        }
    }

    private sealed class ReportRowTurkishText
    {
        public DataRow row;

        public ReportRowTurkishText()
        {
        }

        internal string CellText(DataColumn column)
        {
            // Formats with Turkish culture, so decimals use a comma. The ?? guarantees a non-null
            // string.
            return Convert.ToString(row[column], CultureInfo.GetCultureInfo("tr-TR")) ?? "";
        }
    }

    private sealed class ReportRowPlainText
    {
        public DataRow row;

        public ReportRowPlainText()
        {
        }

        internal string CellText(DataColumn column)
        {
            // Formats with the current thread culture, and the ?? again guarantees a non-null
            // string.
            return Convert.ToString(row[column]) ?? "";
        }
    }

    private sealed class StockCenterDialogState
    {
        public Form dialog;

        public MainForm owner;

        public StockCenterDialogState()
        {
        }

        /// <summary>
        /// Runs a stock menu action and then returns focus to the stock center. If the action
        /// opened new forms, focus comes back only after all of them have closed.
        /// </summary>
        internal void RunMenuAction(ToolStripMenuItem action)
        {
            if (!action.Enabled || dialog.IsDisposed)
            {
                return;
            }

            // The snapshot taken before the click is what lets forms opened by the action be told
            // apart from forms that were already open.
            HashSet<Form> existingForms = Application.OpenForms.Cast<Form>().ToHashSet();
            int remaining;
            try
            {
                action.PerformClick();
            }
            finally
            {
                // The finally block tries to reactivate even when the action throws, and the
                // exception still propagates afterwards.
                if (!dialog.IsDisposed && dialog.Visible)
                {
                    Form[] openedForms = Application.OpenForms.Cast<Form>().Where((Form f) => !existingForms.Contains(f) && f != dialog && f.Visible && !f.IsDisposed).ToArray();
                    if (openedForms.Length == 0)
                    {
                        dialog.Activate();
                        dialog.BringToFront();
                    }
                    else
                    {
                        // remaining is one captured variable shared by every close handler. With
                        // two new forms the first close leaves 1 and the second reaches 0 and
                        // reactivates the dialog.
                        remaining = openedForms.Length;
                        Form[] watchedForms = openedForms;
                        foreach (Form form in watchedForms)
                        {
                            form.FormClosed += delegate
                            {
                                remaining--;
                                if (remaining == 0 && !dialog.IsDisposed && dialog.Visible)
                                {
                                    dialog.Activate();
                                    dialog.BringToFront();
                                }
                            };
                        }
                    }
                }
            }
        }

        internal void OnCloseClick(object? sender, EventArgs e)
        {
            dialog.Close();
        }

        internal void OnDialogClosed(object? sender, FormClosedEventArgs e)
        {
            // The owner's reference is cleared only if it still points at this dialog, so a newer
            // stock center stays registered.
            if (owner.modernStockCenter == dialog)
            {
                owner.modernStockCenter = null;
            }

            dialog.Dispose();
        }
    }

    private sealed class StockCenterActionState
    {
        public ToolStripMenuItem action;

        public StockCenterDialogState center;

        public StockCenterActionState()
        {
        }

        internal void OnButtonClick(object? sender, EventArgs args)
        {
            // RunMenuAction checks Enabled again and also skips the action when the dialog is
            // already disposed.
            if (action.Enabled)
            {
                center.RunMenuAction(action);
            }
        }
    }

    private sealed partial class StockListState
    {
        public FlowLayoutPanel menuButtons;

        public Button moreButton;

        public Button excelButton;

        public ComboBox categoryPicker;

        public DataGridView grid;

        public MainForm owner;

        public TextBox query;

        public CheckBox onlyLow;

        public Action onReloaded;

        public ContextMenuStrip extras;

        public ToolStripItem editMenuItem;

        public ToolStripItem pluAddItem;

        public ToolStripItem pluRemoveItem;

        public ToolStripItem inactiveItem;

        public ToolStripItem activeItem;

        public ToolStripItem deleteItem;

        public ContextMenuStrip stockRowMenu;

        public EventHandler unusedHandler1;

        public EventHandler unusedHandler2;

        public StockListState()
        {
        }

        internal void StretchMenuButtons()
        {
            // Stretching applies only to the vertical menu layout. In other flow directions
            // buttons keep the width they were created with.
            if (menuButtons.FlowDirection != FlowDirection.TopDown)
            {
                return;
            }

            // Buttons fill the panel width less 24, but never go below 140.
            int width = Math.Max(140, menuButtons.ClientSize.Width - 24);
            foreach (Control control in menuButtons.Controls)
            {
                control.Width = width;
            }
        }

        internal void OnMenuResized(object? sender, EventArgs e)
        {
            StretchMenuButtons();
        }

        internal void AddMenuButton(string title, Color bg, EventHandler action)
        {
            Button button = MainForm.Action(title, bg, action, 210);
            button.Font = new Font(UiFonts.Family, 9f, FontStyle.Bold);
            button.Height = 39;
            button.Margin = new Padding(2, 3, 2, 3);
            button.TextAlign = ContentAlignment.MiddleLeft;
            menuButtons.Controls.Add(button);
            // The More and Excel/Print buttons are kept by matching their title text, so renaming
            // those titles breaks the references.
            if (title.Contains("Diğer İşlemler"))
            {
                moreButton = button;
            }

            if (title.Contains("Excel / Yazdır"))
            {
                excelButton = button;
            }

            // Every new button triggers a restretch, so it is sized the same as the buttons
            // already there.
            StretchMenuButtons();
        }

        internal void FillCategoryPicker()
        {
            // The current selection is remembered as text so it can be restored after the list is
            // rebuilt. With no selection it falls back to the all-categories entry.
            string previousSelection = categoryPicker.SelectedItem?.ToString() ?? "Tüm Kategoriler";
            categoryPicker.Items.Clear();
            categoryPicker.Items.Add("Tüm Kategoriler");
            categoryPicker.Items.Add("(Kategorisiz)");
            // Only active products with a non-empty, non-blank category are listed, each category
            // once and sorted. The fixed "(Kategorisiz)" entry is added separately above.
            foreach (DataRow row in Db.Query("SELECT DISTINCT kategori FROM urunler WHERE aktif=1 AND TRIM(COALESCE(kategori,''))<>'' ORDER BY kategori").Rows)
            {
                categoryPicker.Items.Add(row["kategori"].ToString());
            }

            int restoredIndex = categoryPicker.Items.IndexOf(previousSelection);
            // If the previous category no longer exists, the picker returns to index 0, the
            // all-categories entry.
            categoryPicker.SelectedIndex = ((restoredIndex < 0) ? 0 : restoredIndex);
        }
    }
}
