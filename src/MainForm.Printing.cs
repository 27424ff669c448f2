/*
 * Builds the report window for six report kinds, records manual cash movements, and exports or
 * prints the shown table. The date pickers and preset buttons drive one local loader. It calls
 * ReportsService.Summary for the five tiles and a kind-specific query for the grid. That table is
 * kept in the shared activeTable field, which the Excel and print buttons later read. The cash
 * kind adds entry and reversal buttons; both reload the report after a change and mark the data as
 * changed. Printing pages through the rows with counters that persist between page events.
 */
using System.Data;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    private void ShowReportWindow(int kind, Form owner)
    {
        string[] titles = ["Günlük Satış", "Aylık Satış", "Kasa Raporu", "Satış Detayları", "Ürün Satışları", "Günlük Kâr / Maliyet"];
        // Kinds 0–5 index the title array, and any other value returns before a dialog is created.
        // The size is the screen's working area less a margin, clamped: a 1920-wide area gives
        // 1880, capped at 1310, and an 800-wide area gives 760, raised to 820. Kind 2 is the cash
        // page. It changes the tile labels, hides the record id column and adds the cash buttons.
        if (kind is < 0 or >= 6) return; Form dialog = Modal(titles[kind], Math.Min(1310, Math.Max(820, Screen.FromControl(owner).WorkingArea.Width - 40)), Math.Min(815, Math.Max(575, Screen.FromControl(owner).WorkingArea.Height - 35))); bool cashPage = kind == 2; try
        {
            dialog.MinimumSize = new Size(790, 555);
            // Six rows, from top to bottom: header, date filters, the five stat tiles, the info
            // line, the grid (which takes all remaining height) and the footer with actions.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = LightBg, Padding = new Padding(12, 9, 12, 9) }; root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 69)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 119)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 63)); dialog.Controls.Add(root);
            var header = new Panel { Dock = DockStyle.Fill, BackColor = Ink, Padding = new Padding(17, 6, 17, 6), Margin = new Padding(3) }; RoundCorners(header, 13); header.Controls.Add(new Label { Text = titles[kind].ToUpperInvariant(), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Font = new Font(UiFonts.Family, 17, FontStyle.Bold), ForeColor = Color.White }); header.Controls.Add(new Label { Text = "RALRANOR VERESİYE  |  RAPORLAR", Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleRight, Width = 250, ForeColor = Color.FromArgb(197, 214, 237) }); root.Controls.Add(header, 0, 0);
            var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, BackColor = Color.White, Padding = new Padding(11, 10, 7, 0), Margin = new Padding(3, 4, 3, 4) };
            var now = DateTime.Today;
            // The start date depends on the kind. Kind 0 starts today. Kind 1 starts on the first
            // day of the month eleven months back, which with the current month gives twelve
            // months. The other kinds start on the first day of the current month. The end date is
            // always today.
            var start = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 126, Value = kind == 0 ? now : kind == 1 ? new DateTime(now.Year, now.Month, 1).AddMonths(-11) : new DateTime(now.Year, now.Month, 1), Margin = new Padding(4, 8, 7, 1) }; var end = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 126, Value = now, Margin = new Padding(4, 8, 7, 1) }; filters.Controls.Add(Tag("Başlangıç")); filters.Controls.Add(start); filters.Controls.Add(Tag("Bitiş")); filters.Controls.Add(end);
            root.Controls.Add(filters, 0, 1);
            // These five labels hold the tile values and are rewritten on every load; their order
            // must match the label, icon and colour arrays.
            var figures = new[] { new Label(), new Label(), new Label(), new Label(), new Label() };
            var totals = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1 }; for (int i = 0; i < 5; i++) totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            string[] labels = cashPage ? ["Açılış Devri", "Nakit Satış", "Tahsilat / Giriş", "Ödeme / Çıkış", "Kasa Kapanış"] : ["Satış Adedi", "Toplam Ciro", "Nakit Satış", "Kart Satış", "Veresiye Satış"];
            string[] labelIcons = cashPage ? ["↪", "₺", "+", "−", "◉"] : ["#", "₺", "↗", "▣", "↘"];
            var labelColors = new[] { Blue, Green, Color.FromArgb(112,70,203), Red, Color.FromArgb(194,112,0) };
            var lightColors = new[] { Color.FromArgb(229,240,255), Color.FromArgb(231,250,242), Color.FromArgb(242,237,255), Color.FromArgb(255,236,238), Color.FromArgb(255,246,228) };
            // The tooltip follows each label's text, so a value cut off by the tile width can
            // still be read in full. Copying the array item into a local gives each handler its
            // own label.
            var tips = new ToolTip(); for (int i = 0; i < figures.Length; i++) { figures[i].Font = new Font(UiFonts.Family, 12.7f, FontStyle.Bold); tips.SetToolTip(figures[i], "-"); var label = figures[i]; label.TextChanged += (_, _) => tips.SetToolTip(label, label.Text); totals.Controls.Add(StatTile(labelIcons[i], labels[i], figures[i], labelColors[i], lightColors[i]), i, 0); }
            root.Controls.Add(totals, 0, 2);
            var situation = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(3), BackColor = Color.White }; situation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); situation.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var boxInfo = new Label { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 4, 0), ForeColor = Ink, Font = new Font(UiFonts.Family, 9, FontStyle.Bold), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft }; situation.Controls.Add(boxInfo, 0, 0);
            // The button strip is created on every page but only placed in the layout on the cash
            // page, so elsewhere the info label uses the full width.
            var cashButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoSize = true, BackColor = Color.White, Margin = Padding.Empty }; if (cashPage) situation.Controls.Add(cashButtons, 1, 0);
            root.Controls.Add(situation, 0, 3);
            var grid = Grid(); GridTheme(grid); grid.AutoGenerateColumns = false; grid.ReadOnly = true; grid.Dock = DockStyle.Fill; grid.Margin = new Padding(3); var gridHolder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Color.White, Margin = new Padding(3, 1, 3, 3) }; gridHolder.Controls.Add(grid); root.Controls.Add(gridHolder, 0, 4);
            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.White, Margin = new Padding(3) }; footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var footerInfo = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 5, 0) }; footer.Controls.Add(footerInfo, 0, 0);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 6, 5, 0), BackColor = Color.White }; footer.Controls.Add(actions, 1, 0);
            root.Controls.Add(footer, 0, 5);
            // Rows are filled later by the shared report functions.
            activeTable = null; this.totals = null;
            // Fills the tiles, the grid and both info lines for the pickers' range.
            void LoadReport() => Safe(() =>
            {
                // The range runs from the start date to the end date, by date only. A start after
                // the end throws before any query, so the previous figures and grid stay as they
                // were.
                DateTime from = start.Value.Date, to = end.Value.Date; if (from > to) throw new InvalidOperationException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
                // The summary is also stored in the form's totals field, where other code can read
                // the last loaded figures.
                var t = ReportsService.Summary(from, to); this.totals = t;
                // The value order follows the labels chosen above. The cash page shows opening,
                // cash sales, cash in, cash out and closing. The other pages show count, turnover,
                // then cash, card and credit sales.
                string[] values = cashPage ? [ReportsService.Money(t.OpeningCash), ReportsService.Money(t.Cash), ReportsService.Money(t.CashIn), ReportsService.Money(t.CashOut), ReportsService.Money(t.ClosingCash)] : [t.Count.ToString("N0", RetailTurkish), ReportsService.Money(t.Sales), ReportsService.Money(t.Cash), ReportsService.Money(t.Card), ReportsService.Money(t.Credit)];
                for (int i = 0; i < figures.Length; i++) figures[i].Text = values[i];
                // The default branch only serves kind 5, because out-of-range kinds were rejected
                // before the dialog was built.
                activeTable = kind switch { 0 => ReportsService.Periods(from, to, false), 1 => ReportsService.Periods(from, to, true), 2 => ReportsService.CashLedger(from, to), 3 => ReportsService.SalesDetail(from, to), 4 => ReportsService.ProductSales(from, to), _ => ReportsService.DailyProfit(from, to) };
                // The grid is rebuilt from the new table's columns on every load, since the column
                // set differs by kind.
                BindReportGrid(grid, activeTable, cashPage);
                boxInfo.Text = cashPage ? "Kayıtlı nakit hareketleri; kasa satışları silinemez." : kind == 0 ? "Gün gün satış ve ödeme dağılımı" : kind == 1 ? "Aylara göre satış ve ödeme dağılımı" : kind == 3 ? "Kaydedilmiş satış fişleri" : kind == 5 ? "KDV hariç satış ve satış anında kaydedilmiş maliyet; eski satışlarda güncel alış fiyatıyla tahmini maliyet" : "Ürüne göre adet ve satış tutarı";
                // The footer repeats the loaded range and its row count. For example, one month of
                // daily rows gives a count equal to the days in that range.
                footerInfo.Text = $"{from:dd.MM.yyyy} – {to:dd.MM.yyyy}   •   {activeTable.Rows.Count} satır";
            });
            // Reverses the selected manual cash row with a reason; cash sale rows carry no record id.
            void ReverseFromReport() => Safe(() =>
            {
                // A missing permission, or no current row, ends the action silently.
                if (!RequirePermission("COLLECTION", "Kasa ters işlem") || grid.CurrentRow is not { } row) return;
                // The id column is hidden in the grid but its cells still hold values. Cash-sale
                // rows carry no parsable positive id, so they get an explanation instead of a
                // reversal.
                if (!int.TryParse(row.Cells["Kasa Kayıt ID"].Value?.ToString(), out var id) || id <= 0) { RalranorDialogs.Show("Nakit satış kaydı bu ekrandan silinemez.", "RALRANOR Kasa", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1); return; }
                // A null reason means the operator cancelled, so nothing is reversed.
                if (RequestReversalReason(dialog, "Seçili kasa hareketi ve varsa bağlı cari işlemi ters hareketle düzeltilecek.") is not { } reason) return;
                // The reversal is written first, then the report is reloaded so the grid and tiles
                // show the correcting movement.
                ReportsService.DeleteCash(id, reason); LoadReport(); MarkDataChanged();
            });

            // Each preset sets the pickers and loads at once, so no separate press of the show
            // button is needed.
            filters.Controls.Add(Action("Bugün", Blue, (_, _) => { start.Value = end.Value = DateTime.Today; LoadReport(); }, 80));
            filters.Controls.Add(Action("Bu Ay", Blue, (_, _) => { start.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); end.Value = DateTime.Today; LoadReport(); }, 86));
            // From the first day of the current month, start moves back one month and end moves
            // back one day, covering exactly the whole previous month.
            filters.Controls.Add(Action("Geçen Ay", Ink, (_, _) => { DateTime d = new(DateTime.Today.Year, DateTime.Today.Month, 1); start.Value = d.AddMonths(-1); end.Value = d.AddDays(-1); LoadReport(); }, 107));
            filters.Controls.Add(Action("Son 12 Ay", Ink, (_, _) => { end.Value = DateTime.Today; start.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11); LoadReport(); }, 111));
            filters.Controls.Add(Action("↻ Göster", Orange, (_, _) => LoadReport(), 108));
            // The report is reloaded only when the entry form closed with OK and a table has
            // already been loaded once.
            if (cashPage) { cashButtons.Controls.Add(Action("＋ Kasa Giriş / Çıkış", Green, (_, _) => { if (CashEntryDialog(dialog) && activeTable is not null) { LoadReport(); MarkDataChanged(); } }, 182)); cashButtons.Controls.Add(Action("↶ Kasa Ters İşlem", Red, (_, _) => ReverseFromReport(), 155)); }
            // With no table loaded yet, an empty table is exported rather than null. The file name
            // and range come from the title and the current picker values.
            actions.Controls.Add(Action("↓ Excel (.xlsx)", Green, (_, _) => ExportReportXlsx(activeTable ?? new(), titles[kind], start.Value.Date, end.Value.Date), 136));
            actions.Controls.Add(Action("⎙ Yazdır / PDF", Ink, (_, _) => PrintReport(activeTable ?? new(), titles[kind], start.Value.Date, end.Value.Date), 155));
            actions.Controls.Add(Action("× Kapat", Color.FromArgb(92, 108, 135), (_, _) => dialog.Close(), 99));
            // The first load runs before the modal is shown, so the window opens with the default
            // range already filled.
            Safe(LoadReport); dialog.ShowDialog(owner);
        }
        finally { dialog?.Dispose(); }
    }

    /// <summary>
    /// Rebuilds the grid's columns from the table's own columns rather than auto-generating them.
    /// This lets each column get its own alignment, width weight and visibility.
    /// </summary>
    private static void BindReportGrid(DataGridView grid, DataTable data, bool cash)
    {
        // The old source is detached before the columns are cleared, so the grid does not try to
        // bind old data against the new column set.
        grid.DataSource = null;
        grid.AutoGenerateColumns = false;
        grid.Columns.Clear();
        foreach (DataColumn source in data.Columns)
        {
            // Only the cash page hides its record id column. The column still exists in the grid,
            // so the reversal code can read it from the current row.
            bool hidden = cash && source.ColumnName == "Kasa Kayıt ID";
            // Money-like columns are chosen by name and right-aligned; for example "Nakit Satış"
            // matches "Satış". Every other column is left-aligned.
            bool value = source.ColumnName.Contains("Satış") || source.ColumnName.Contains("Giriş") || source.ColumnName.Contains("Çıkış") || source.ColumnName.Contains("Net") || source.ColumnName.Contains("Tutar") || source.ColumnName.Contains("Bakiye") || source.ColumnName == "Veresiye" || source.ColumnName == "Kart Satış";
            // Fill weights make the description column widest (180), product next (150) and all
            // others equal (95).
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = source.ColumnName, HeaderText = source.ColumnName, DataPropertyName = source.ColumnName, ReadOnly = true, Visible = !hidden, FillWeight = source.ColumnName == "Açıklama" ? 180 : source.ColumnName == "Ürün" ? 150 : 95, DefaultCellStyle = new DataGridViewCellStyle { Alignment = value ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft } });
        }
        // The data is attached last, after every column's DataPropertyName is set, so each cell
        // binds to its matching table column.
        grid.DataSource = data;
    }

    /// <summary>
    /// Records a manual cash movement. Indexes 0–1 write only a cash row. Indexes 2–3 with a customer
    /// also write a customer ledger row. Returns true only when the form closes with OK.
    /// </summary>
    private bool CashEntryDialog(Form owner)
    {
        using var form = Modal("Nakit Kasa Hareketi", 610, 480);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(15), BackColor = Color.White };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 59)); form.Controls.Add(root);
        // The kind index drives the whole save: 0 and 1 are cash-only, while 2 and 3 can link a
        // customer.
        var fields = Fields(); var kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; kind.Items.AddRange(["Kasaya nakit giriş", "Kasadan nakit çıkış", "Cari nakit tahsilatı", "Cariye nakit ödeme"]); kind.SelectedIndex = 0;
        // The amount must be between 0.01 and 999,999,999 with two decimals; it starts at 1.
        var date = new DateTimePicker { Value = DateTime.Today, Format = DateTimePickerFormat.Short }; var amount = new NumericUpDown { DecimalPlaces = 2, Minimum = 0.01M, Maximum = 999999999, ThousandsSeparator = true, Value = 1 }; NumericEntryUx.SelectOnEnter(amount); var description = new TextBox { PlaceholderText = "Örn. Açılış kasası, kira, cari tahsilatı" };
        // The customer list is read once when the form opens, sorted by name, and bound by id.
        var customers = Db.Query("SELECT id,ad FROM cariler ORDER BY ad"); var customer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = customers, DisplayMember = "ad", ValueMember = "id" };
        // The customer box is usable only for indexes 2 and 3. Switching back to 0 or 1 disables
        // it again.
        kind.SelectedIndexChanged += (_, _) => Ux(() => customer.Enabled = kind.SelectedIndex >= 2, customer);
        AddField(fields, "İşlem Türü", kind, 52); AddField(fields, "İşlem Tarihi", date, 52); AddField(fields, "Tutar (₺)", amount, 52); AddField(fields, "Açıklama", description, 52); AddField(fields, "Cari", customer, 52);
        AddField(fields, "Bilgi", new Label { Text = "Cari tahsilatı veya ödemesi seçerseniz ilgili cari hareketi de aynı anda kaydedilir.", ForeColor = Color.FromArgb(95, 113, 143), Dock = DockStyle.Fill }, 75);
        // It starts disabled because the default kind, index 0, takes no customer.
        Ux(() => customer.Enabled = false, customer);
        root.Controls.Add(fields, 0, 0);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(Action("✓ Kaydet", Green, (_, _) =>
        {
            if (!RequirePermission("CASH_MANAGE", "nakit kasa girişi/çıkışı")) return;
            // A customer id is passed only for indexes 2 and 3 with a positive selected id;
            // otherwise it is null. The save passes true as the direction flag for indexes 0 and
            // 2, and false for 1 and 3.
            int selected = kind.SelectedIndex; int? customerId = selected >= 2 && Convert.ToInt32(customer.SelectedValue) > 0 ? Convert.ToInt32(customer.SelectedValue) : null; string description2 = description.Text.Trim();
            // A cash receipt/payment should normally be linked to the customer it affects. A kasa-only cash movement requires
            // an explicit confirmation so the operator does not accidentally create an uninvolved "manual" cash receipt.
            if ((selected == 2 || selected == 3) && customerId is null && RalranorDialogs.Show("Cari seçilmedi; yalnız kasa kaydı oluşturulacak. Bu işleme bir cari karşılık gelmiyorsa devam edin.", "RALRANOR Nakit Kasa", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            // With no description the kind's own text is saved as the explanation.
            ReportsService.AddCash(date.Value.Date, selected is 0 or 2, amount.Value, description2.Length > 0 ? description2 : kind.Text, customerId, customerId is not null);
            // Setting the result closes the modal form, and the caller's ShowDialog then returns
            // OK.
            form.DialogResult = DialogResult.OK;
        }, 126)); buttons.Controls.Add(Action("× İptal", Ink, (_, _) => form.DialogResult = DialogResult.Cancel, 110));
        root.Controls.Add(buttons, 0, 1);
        // Any result other than OK, including closing the window, makes the method return false.
        return form.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// File name example: heading "Kasa Raporu" gives RALRANOR-Kasa-Raporu-&lt;start
    /// yyyyMMdd&gt;-&lt;end yyyyMMdd&gt;.xlsx.
    /// </summary>
    private static void ExportReportXlsx(DataTable source, string heading, DateTime start, DateTime end)
    {
        // Spaces in the heading become hyphens, and the date range is stamped into the suggested
        // name.
        using var dialog = new SaveFileDialog { Filter = "Excel Çalışma Kitabı (*.xlsx)|*.xlsx", DefaultExt = "xlsx", AddExtension = true, FilterIndex = 1, OverwritePrompt = true, FileName = $"RALRANOR-{heading.Replace(' ', '-')}-{start:yyyyMMdd}-{end:yyyyMMdd}.xlsx" };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        // The extension is forced to .xlsx, even if the operator typed a name with another
        // extension.
        string path = Path.ChangeExtension(dialog.FileName, ".xlsx");
        // If writing or validating throws, the exception leaves this method and no success message
        // is shown.
        XlsxReportWriter.Write(path, source, heading, start, end);
        // Never tell an operator that an Excel export is finished until we
        // have opened it and verified that it contains the workbook parts that
        // Excel needs. This catches truncated/locked-file failures at export
        // time, not when the shop sends its daily report to the bookkeeper.
        XlsxReportWriter.ValidateWorkbook(path);
        // The open-file question appears only after both steps succeeded. Opening uses the shell's
        // file association, and an opening failure is reported without undoing the export.
        if (RalranorDialogs.Show($"Excel (.xlsx) dosyası oluşturuldu ve yapısı doğrulandı.\n{path}\n\nDosyayı şimdi açmak ister misiniz? (Excel kurulu olmalıdır.)", "RALRANOR Raporlar", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true }); } catch (Exception ex) { RalranorDialogs.Show($"Dosya açılırken hata oluştu: {ex.Message}\nWindows'ta dosyayı Excel ile açmayı deneyin.", "RALRANOR Raporlar", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
    }

    private void PrintReport(DataTable source, string heading, DateTime from, DateTime to)
    {
        using var document = new System.Drawing.Printing.PrintDocument { DocumentName = "RALRANOR Veresiye - " + heading };
        // The record id column is never printed; every other column is.
        DataColumn[] cols = source.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "Kasa Kayıt ID").ToArray();
        // More than five printed columns switch the page to landscape.
        document.DefaultPageSettings.Landscape = cols.Length > 5;
        // A saved printer name replaces the default printer; the stored default text keeps the
        // Windows default printer.
        string printer = GetSetting("yazici", "Windows varsayılan yazıcı"); if (printer != "Windows varsayılan yazıcı") document.PrinterSettings.PrinterName = printer;
        // These counters live outside the page handler, because each page event must continue from
        // the row where the previous page stopped.
        int position = 0, pageNumber = 0;
        // Resetting when printing begins lets the preview render, and printing from the preview
        // start again at row zero and page one.
        document.BeginPrint += (_, _) => { position = 0; pageNumber = 0; };
        document.PrintPage += (_, e) =>
        {
            // Every page repeats the title, the period line and the column header above its rows.
            pageNumber++; Rectangle b = e.MarginBounds; float y = b.Y;
            using var title = new Font(UiFonts.Family, 15, FontStyle.Bold); using var label = new Font(UiFonts.Family, 9, FontStyle.Bold); using var small = new Font(UiFonts.Family, 8, FontStyle.Regular); using var thin = new Pen(Color.Gainsboro, 1);
            e.Graphics.DrawString("RALRANOR VERESİYE - " + heading, title, Brushes.Black, b.X, y); y += 29;
            e.Graphics.DrawString($"Rapor Dönemi: {from:dd.MM.yyyy} - {to:dd.MM.yyyy}    Hazırlanma: {DateTime.Now:dd.MM.yyyy HH:mm}", small, Brushes.DimGray, b.X, y); y += 22;
            // Fixed base widths are set per column name: description 230, product 180, time and
            // date 92, selected totals 112, and all others 104.
            float[] w = cols.Select(c => c.ColumnName switch { "Açıklama" => 230f, "Ürün" => 180f, "Saat" or "Tarih" => 92f, "Cari" or "Kasa Açılış" or "Kasa Kapanış" or "Net Nakit" or "Net Kâr" => 112f, _ => 104f }).ToArray();
            // The widths only shrink, never grow. Six columns of 230 plus 5×104 give 750. With a
            // 650-wide margin and 15 for gaps, the ratio is 635/750 ≈ 0.85; on a wider page it
            // stays 1. The Max guards a zero sum.
            float available = Math.Max(1, w.Sum()), ratio = Math.Min(1f, (b.Width - ((cols.Length - 1) * 3f)) / available), x = b.X;
            for (int i = 0; i < cols.Length; i++) { e.Graphics.FillRectangle(Brushes.WhiteSmoke, x, y, w[i] * ratio, 21); e.Graphics.DrawRectangle(thin, x, y, w[i] * ratio, 21); e.Graphics.DrawString(cols[i].ColumnName, label, Brushes.Black, new RectangleF(x + 4, y + 4, w[i] * ratio - 8, 15)); x += (w[i] * ratio) + 3; }
            // The rows per page are what fits above the bottom margin after a 38-unit reserve,
            // with a floor of ten rows.
            y += 24; float rowHeight = 20; int perPage = Math.Max(10, (int)((b.Bottom - y - 38) / rowHeight));
            using var body = new Font(UiFonts.Family, 8);
            while (position < source.Rows.Count)
            {
                x = b.X;
                // Description and product text may wrap inside their cells; every other column is
                // drawn on a single line.
                for (int c = 0; c < cols.Length; c++) { e.Graphics.DrawRectangle(thin, x, y, w[c] * ratio, rowHeight); e.Graphics.DrawString(source.Rows[position][cols[c]].ToString(), body, Brushes.Black, new RectangleF(x + 4, y + 4, w[c] * ratio - 8, rowHeight - 7), cols[c].ColumnName is "Açıklama" or "Ürün" ? StringFormat.GenericDefault : new StringFormat(StringFormatFlags.NoWrap)); x += (w[c] * ratio) + 3; }
                // After every perPage rows, while rows remain, the page footer is drawn and
                // another page is requested. For example, with 30 rows per page, a break comes
                // after rows 30 and 60. When the last row falls exactly on a multiple, no empty
                // page is added.
                y += rowHeight; position++; if (position % perPage == 0 && position < source.Rows.Count) { e.Graphics.DrawString($"{pageNumber}. sayfa / RALRANOR Veresiye", small, Brushes.DimGray, b.X, b.Bottom + 14); e.HasMorePages = true; return; }
            }
            // The last page, or the only one when there are no rows, gets its page number here and
            // ends the print job.
            e.Graphics.DrawString($"{pageNumber}. sayfa / RALRANOR Veresiye", small, Brushes.DimGray, b.X, b.Bottom + 14);
            e.HasMorePages = false;
        };
        // Nothing is sent to the printer directly. The preview window shows the pages, and
        // printing can be started from there.
        using var preview = new PrintPreviewDialog { Document = document, Width = 1150, Height = 785 }; preview.ShowDialog(this);
    }
}
