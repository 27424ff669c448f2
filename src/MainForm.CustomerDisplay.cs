/*
 * Runs a full-screen customer display on a second monitor and a stock count dialog, and supplies
 * shared form-building and stock-formatting helpers. ToggleCustomerScreen builds the display
 * window and stores the window, its grid, its total panel and a font-fitting delegate in fields.
 * UpdateCustomerScreen reads those fields on each call and returns without doing anything until
 * they are set. OpenStockCountComparison loads active products for a category into an in-memory
 * table and works out differences as counts are typed. It writes its reports as HTML files in the
 * temp folder and opens them through the shell. InventoryRows and InventoryDisplay query, filter
 * and reformat product rows into a display table.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Data;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Works as a toggle: a second call while the window is open closes it. Opening needs a
    /// non-primary monitor; the window's colors come from the customer palette, with three of them
    /// looked up under their own setting keys.
    /// </summary>
    private void ToggleCustomerScreen()
    {
        // A closed modeless form is disposed, so the IsDisposed check treats a field left over
        // from an earlier window as closed. Closing fires the FormClosed handler below, which
        // unhooks the display-settings event.
        if (customerScreen is not null && !customerScreen.IsDisposed) { customerScreen.Close(); return; }
        // Takes the first non-primary screen in AllScreens order, so with three monitors the order
        // Windows reports decides which one is used.
        var secondary = Screen.AllScreens.FirstOrDefault(s => !s.Primary);
        if (secondary is null)
        {
            RalranorWarningDialog.Show(this, "İkinci Monitör Bulunamadı",
                "Windows ekran ayarlarından ikinci monitörü 'Bu ekranları genişlet' olarak etkinleştirin.",
                warningSoundEnabled);
            return;
        }
        // Each of the three colors below is read under its own setting key, with the palette color
        // passed as the second argument.
        var customerPalette = GetCustomerPalette();
        var customerBackground = GetCustomerDisplayCustomColor("ralranor_2ekran_arkaplan", customerPalette.Background);
        var customerPrice = GetCustomerDisplayCustomColor("ralranor_2ekran_fiyat", customerPalette.Caption);
        var customerHeader = GetCustomerDisplayCustomColor("ralranor_2ekran_baslik", customerPalette.Caption);
        // The window is borderless and placed manually over the whole secondary screen. It stays
        // topmost and is kept off the taskbar so it covers that monitor like a kiosk.
        var window = new Form
        {
            Text = "RALRANOR Veresiye | Müşteri Ekranı",
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = secondary.Bounds,
            AutoScaleMode = AutoScaleMode.Dpi,
            ShowInTaskbar = false,
            Tag = "RALRANOR_CUSTOMER_FULLSCREEN",
            TopMost = true,
            BackColor = customerBackground,
            Font = new Font(UiFonts.Family, 16F)
        };
        // The four rows hold the header, the caption, the item grid and the total, at 14/9/52/25
        // percent of the height. On a 1080-pixel screen, minus the 25-pixel padding on each side,
        // the total row gets about 257 pixels.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new(25) };
        root.RowStyles.Add(new(SizeType.Percent, 14));
        root.RowStyles.Add(new(SizeType.Percent, 9));
        root.RowStyles.Add(new(SizeType.Percent, 52));
        root.RowStyles.Add(new(SizeType.Percent, 25));
        window.Controls.Add(root);
        // The title shows the "firma" setting, with the product name as the default text, and sits
        // in the header's right-hand column.
        var title = new Label { Dock = DockStyle.Fill, Text = GetSetting("firma", "RALRANOR VERESİYE"), Font = new(UiFonts.Family, 28, FontStyle.Bold), ForeColor = Color.White, BackColor = customerPalette.Background, TextAlign = ContentAlignment.MiddleCenter };
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.FromArgb(12, 43, 86)
        };
        // Column 0 is a fixed 118 pixels for the logo and the title fills the rest. If the logo
        // file is missing, that column stays empty but keeps its width.
        header.ColumnStyles.Add(new(SizeType.Absolute, 118));
        header.ColumnStyles.Add(new(SizeType.Percent, 100));

        // The logo is loaded from the Assets folder beside the executable. Image.FromFile keeps
        // the file open until the image is disposed, and a PictureBox does not dispose an assigned
        // image itself, so the header's Disposed event frees it.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "ralranor-brand-white.png");
        if (File.Exists(logoPath))
        {
            var logo = new PictureBox
            {
                Dock = DockStyle.Fill,
                Padding = new(11),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = Image.FromFile(logoPath)
            };
            header.Controls.Add(logo, 0, 0);
            header.Disposed += (_, _) => logo.Image?.Dispose();
        }
        header.Controls.Add(title, 1, 0);
        root.Controls.Add(header, 0, 0);
        root.Controls.Add(new Label { Text = "SATIŞINIZ", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = customerHeader, Font = new(UiFonts.Family, 21, FontStyle.Bold) }, 0, 1);
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            ColumnHeadersHeight = 55,
            RowTemplate = { Height = 50 },
            Font = new(UiFonts.Family, 18)
        };
        grid.DefaultCellStyle.BackColor = customerPalette.Background;
        grid.DefaultCellStyle.ForeColor = customerPalette.Amount;
        // Header colors set on ColumnHeadersDefaultCellStyle only take effect when visual styles
        // for headers are switched off.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = customerPalette.Background;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        root.Controls.Add(grid, 0, 2);
        // Starts at "0,00 ₺" so the panel shows a value before the first UpdateCustomerScreen
        // call.
        var total = new CenteredTotalPanel
        {
            Dock = DockStyle.Fill,
            BackColor = customerPalette.Background,
            PriceColor = customerPrice,
            Price = "0,00 ₺"
        };
        root.Controls.Add(total, 0, 3);

        // Sizes the price font from the total panel's height only, not from the text. The size is
        // available/2 points, clamped to 43–84. Example: a 150-pixel panel gives available 138 and
        // size 69. A 90-pixel panel gives max(86, 78) = 86 and size 43. A 200-pixel panel gives
        // 188, i.e. 94, clamped down to 84.
        customerScreenFitTotal = () =>
        {
            const int maximum = 168;
            const int minimum = 86;
            int available = Math.Max(minimum, total.ClientSize.Height - 12);
            float size = Math.Clamp(
                36F * available / 72F,
                minimum * 36F / 72F,
                maximum * 36F / 72F);

            using var font = new Font(UiFonts.Family, size, FontStyle.Bold, GraphicsUnit.Point);
            // GDI+ substitutes another family when the requested one is not installed, and a name
            // mismatch detects this. In that case the measurement font from the self-test is used,
            // but only if the self-test passed; otherwise PriceFont is left as it was.
            if (!font.Name.Equals(UiFonts.Family, StringComparison.OrdinalIgnoreCase))
            {
                font.Dispose();
                if (!UiFonts.SelfTestPassed) return;
                using var selfTestFont = UiFontSelfTest.CreateMeasurementFont(size);
                // A clone is handed over because the using declarations dispose the measuring font
                // when the lambda ends.
                total.PriceFont = (Font)selfTestFont.Clone();
                return;
            }

            total.PriceFont = (Font)font.Clone();
        };

        // These fields are how UpdateCustomerScreen reaches the window. They are not cleared on
        // close, which is why every reader checks IsDisposed.
        customerScreen = window;
        customerScreenGrid = grid;
        customerScreenTotal = total;

        // SystemEvents is static and holds a reference to this handler. Removing it on FormClosed
        // keeps each open/close cycle from leaving an extra handler behind.
        SystemEvents.DisplaySettingsChanged += HandleCustomerDisplaySettingsChanged;
        window.FormClosed += (_, _) => SystemEvents.DisplaySettingsChanged -= HandleCustomerDisplaySettingsChanged;
        // Fits the window once when it is shown, then again through BeginInvoke so a second pass
        // runs after messages already queued at that point.
        window.Shown += (_, _) =>
        {
            UiFonts.MoveToScreenAndFit(window, secondary);
            BeginInvoke(() => UiFonts.MoveToScreenAndFit(window, secondary));
        };

        // The location is set before Show and the window is fitted again right after, so it ends
        // up on the secondary screen. The basket is then pushed in straight away rather than
        // waiting for the next change.
        window.Location = secondary.Bounds.Location;
        window.Show();
        UiFonts.MoveToScreenAndFit(window, secondary);
        window.BringToFront();
        UpdateCustomerScreen();
        RefreshDashboardDeviceStatus();
    }

    /// <summary>
    /// Rebuilds a fresh three-column table from the whole basket on every call and rebinds it.
    /// Calling it while the screen is closed does nothing.
    /// </summary>
    private void UpdateCustomerScreen()
    {
        if (customerScreen is null || customerScreen.IsDisposed || customerScreenGrid is null || customerScreenTotal is null) return;
        var rows = new DataTable();
        rows.Columns.Add("ÜRÜN");
        rows.Columns.Add("ADET");
        rows.Columns.Add("TUTAR");
        foreach (var item in basket)
        {
            // Line total in cents is UnitCents × QuantityMilli / 1000, rounded half away from
            // zero. Example: 1999 cents at 1250 milli (1.25 kg) gives 2498.75, shown as 2499
            // cents.
            long lineCents = (long)decimal.Round(
                (decimal)item.UnitCents * item.QuantityMilli / 1000m,
                0,
                MidpointRounding.AwayFromZero);
            // Quantities drop trailing zeros and use a Turkish decimal comma: 1250 milli shows as
            // "1,25" and 2000 milli as "2".
            rows.Rows.Add(item.Name, (item.QuantityMilli / 1000m).ToString("0.###", Turkish), Money(lineCents));
        }
        customerScreenGrid.DataSource = rows;
        // The row to bring into view is the last touched product if one is set, otherwise the last
        // row. If that product is no longer in the basket, FindIndex gives -1 and the last row is
        // used. An empty basket leaves -1, and scrolling is skipped.
        int? scrollIndex = customerScreenLastTouchedProductId.HasValue
            ? basket.FindIndex(item => item.ProductId == customerScreenLastTouchedProductId.Value)
            : basket.Count - 1;

        if (scrollIndex is < 0)
            scrollIndex = basket.Count - 1;

        // Makes the target row current in its first visible column (falling back to column 0),
        // clears the previous current cell's selection when it sits on another row, and scrolls
        // the row to the top of the view.
        void scrollToTouchedProduct()
        {
            if (scrollIndex is null or < 0)
                return;

            var touchedRow = customerScreenGrid.Rows[scrollIndex.Value];
            var touchedColumn = customerScreenGrid.Columns.GetColumnCount(DataGridViewElementStates.Visible) > 0
                ? customerScreenGrid.Columns.GetFirstColumn(DataGridViewElementStates.Visible) ?? customerScreenGrid.Columns[0]
                : customerScreenGrid.Columns[0];

            if (customerScreenGrid.CurrentCell != null && !ReferenceEquals(customerScreenGrid.CurrentCell.OwningRow, touchedRow))
            {
                customerScreenGrid.CurrentCell.Selected = false;
            }

            customerScreenGrid.CurrentCell = touchedRow.Cells[touchedColumn.Index];
            touchedRow.Cells[touchedColumn.Index].Selected = true;
            customerScreenGrid.FirstDisplayedScrollingRowIndex = scrollIndex.Value;
        }

        scrollToTouchedProduct();
        // Runs the scroll a second time after the grid has handled the messages queued by
        // rebinding. Without a handle, BeginInvoke cannot be used, so only the direct call runs.
        if (customerScreenGrid.IsHandleCreated)
        {
            customerScreenGrid.BeginInvoke(scrollToTouchedProduct);
        }

        // basketSum is in cents and is cast to decimal before dividing. Example: 123456 gives
        // "1.234,56 ₺" in Turkish format. The fit delegate is then reapplied to the panel.
        var totalText = ((decimal)basketSum / 100).ToString("N2", Turkish);
        customerScreenTotal.Price = totalText + " ₺";
        customerScreenFitTotal?.Invoke();
    }

    /// <summary>
    /// Opens a modal counting sheet. The dialog only reads products; typed counts live in the
    /// in-memory table and are lost when it closes or when the category changes.
    /// </summary>
    private void OpenStockCountComparison()
    {
        var form = Modal("Stok Sayım ve Karşılaştırma", 1060, 700);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new(15), BackColor = Color.White };
        root.RowStyles.Add(new(SizeType.Absolute, 53));
        root.RowStyles.Add(new(SizeType.Absolute, 46));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 57));
        root.Controls.Add(new Label { Text = "Stok Sayım • Sistem stoğu ile fiziksel miktarı karşılaştır", Dock = DockStyle.Fill, Font = new(UiFonts.Family, 15, FontStyle.Bold), ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        var filter = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        filter.ColumnStyles.Add(new(SizeType.Absolute, 165));
        filter.ColumnStyles.Add(new(SizeType.Percent, 100));
        filter.Controls.Add(Caption("Kategori seçiniz:"), 0, 0);
        var categories = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new(3, 5, 200, 5) };
        categories.Items.Add("Tüm Kategoriler");
        categories.Items.Add("(Kategorisiz)");
        // Entry 0 means all categories and entry 1 is the "(Kategorisiz)" item; after those come
        // the distinct non-blank categories of active products, sorted.
        foreach (DataRow row in Db.Query("SELECT DISTINCT kategori FROM urunler WHERE aktif=1 AND TRIM(COALESCE(kategori,''))<>'' ORDER BY kategori").Rows) categories.Items.Add(row["kategori"].ToString()!);
        filter.Controls.Add(categories, 1, 0);
        root.Controls.Add(filter, 0, 1);
        var comparison = new DataTable();
        // Every column is a string, so "Sistem" holds the already formatted quantity text that the
        // edit handler parses back.
        foreach (var column in new[] { "Stok Kodu", "Barkod", "Ürün", "Birim", "Sistem", "Sayılan", "Fark", "Durum" }) comparison.Columns.Add(column);
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = true,
            DataSource = comparison,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            SelectionMode = DataGridViewSelectionMode.CellSelect
        };
        grid.DataBindingComplete += (_, _) =>
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.ReadOnly = column.Name != "Sayılan";
                if (column.Name != "Sayılan") column.DefaultCellStyle.BackColor = Color.FromArgb(236, 242, 250);
                if (column.Name == "Barkod") column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                if (column.Name is "Sistem" or "Sayılan" or "Fark") column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                if (column.Name is "Stok Kodu" or "Durum") column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
        };
        grid.CellEndEdit += (_, e) =>
        {
            if (e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Sayılan") return;
            var row = grid.Rows[e.RowIndex];
            // Takes the text before the first space of the formatted system quantity and parses it
            // with Turkish rules. If parsing fails, system stays 0.
            decimal.TryParse(row.Cells["Sistem"].Value?.ToString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0], NumberStyles.Number, Turkish, out var system);
            // Dots are removed as thousands separators and the comma becomes the decimal point
            // before an invariant parse. Example: "1.250,5" becomes "1250.5". A dot is therefore
            // never read as a decimal point: "1.5" becomes 15.
            var input = row.Cells["Sayılan"].Value?.ToString()?.Trim().Replace(".", "").Replace(",", ".");
            if (decimal.TryParse(input, NumberStyles.Number, CultureInfo.InvariantCulture, out var counted))
            {
                row.Cells["Sayılan"].Value = counted.ToString("0.###", Turkish);
                // Difference is counted minus system. Example: system 10 and counted 8,5 give
                // "-1,5" with status "Az"; equal values give "✔" and more gives "Çok".
                row.Cells["Fark"].Value = (counted - system).ToString("0.###", Turkish);
                row.Cells["Durum"].Value = counted == system ? "✔" : counted < system ? "Az" : "Çok";
            }
            else
            {
                // Input that cannot be parsed clears the count, difference and status, so the row
                // drops out of the difference report.
                ToastCenter.Show(this, "Geçerli bir sayı yazınız. Örnek: 12 veya 1,5");
                row.Cells["Sayılan"].Value = "";
                row.Cells["Fark"].Value = "";
                row.Cells["Durum"].Value = "";
            }
        };
        // Clears and refills the table from the products of the selected category. Index 0 (or no
        // selection) maps to an empty category string, and every other entry passes its own text.
        void ReloadInventoryCount()
        {
            comparison.Clear();
            string selectedCategory = categories.SelectedIndex <= 0
                ? ""
                : categories.SelectedItem?.ToString() ?? "";

            foreach (DataRow product in ActiveProductsForCategory(selectedCategory).Rows)
            {
                long stockMilli = Convert.ToInt64(product["stok_milli"]);
                string unit = product["birim"].ToString() ?? "";

                comparison.Rows.Add(
                    product["kod"].ToString(),
                    product["barkod"].ToString(),
                    product["ad"].ToString(),
                    unit,
                    FormatStockQuantity(stockMilli, unit),
                    "",
                    "",
                    ""
                );
            }

            if (grid.Columns.Contains("ID")) grid.Columns["ID"].Visible = false;
        }
        // The handler is attached before SelectedIndex is set, so setting index 0 performs the
        // first load.
        categories.SelectedIndexChanged += (_, _) => ReloadInventoryCount();
        categories.SelectedIndex = 0;
        root.Controls.Add(grid, 0, 2);
        // With right-to-left flow, the first control added (Kapat) ends up at the far right.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var close = new Button { Text = "Kapat", Width = 120, Height = 39 };
        close.Click += (_, _) => form.Close(); bottom.Controls.Add(close);
        var printButton = new Button { Text = "Fark Raporu Yazdır", Width = 185, Height = 39, BackColor = Blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var print = printButton;
        // Builds the difference report from the current table. Only rows with a count are
        // included, and cell text is escaped through EscapeHtml before it goes into the markup.
        print.Click += (_, _) =>
        {
            string reportTitle = BusinessReportTitle("Stok Sayım & Karşılaştırma");
            string filterText = categories.SelectedIndex <= 0
                ? "Tüm ürünler"
                : "Kategori: " + EscapeHtml(categories.SelectedItem?.ToString() ?? "");
            string tableRows = "";
            int productCount = 0;

            foreach (DataRow row in comparison.Rows)
            {
                string counted = row["Sayılan"]?.ToString() ?? "";
                string difference = row["Fark"]?.ToString() ?? "";
                string status = row["Durum"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(counted))
                    continue;
                tableRows += $"""
                    <tr>
                      <td class="code">{EscapeHtml(row["Stok Kodu"]?.ToString())}</td>
                      <td>{EscapeHtml(row["Ürün"]?.ToString())}</td>
                      <td class="number">{EscapeHtml(row["Sistem"]?.ToString())}</td>
                      <td class="number">{EscapeHtml(counted)}</td>
                      <td class="{(status == "Az" ? "minus" : status == "Çok" ? "plus" : "")}">{EscapeHtml(difference)} {EscapeHtml(status)}</td>
                    </tr>
                    """;
                productCount++;
            }

            // The raw string uses $$ so single braces in the CSS stay literal and only
            // double-brace holes are interpolated.
            string html = $$"""
                <!doctype html>
                <html lang="tr">
                <head>
                  <meta charset="utf-8">
                  <title>{{EscapeHtml(reportTitle)}}</title>
                  <style>
                    body { font-family: Arial, Helvetica, sans-serif; color: #142d4a; margin: 24px; }
                    header { border-bottom: 3px solid #185bb0; margin-bottom: 16px; padding-bottom: 12px; }
                    h1 { margin: 0; color: #185bb0; font-size: 26px; }
                    .divider {
                      color: #7d94aa;
                      font-size: 11px;
                      font-weight: 400;
                      margin: 6px 0 8px;
                    }
                    .divider span { color: #185bb0; font-weight: 700; }
                    table { width: 100%; border-collapse: collapse; font-size: 13px; }
                    th { background: #175aae; color: white; padding: 9px; text-align: left; }
                    td { border-bottom: 1px solid #d8e5f1; padding: 8px; }
                    .number { text-align: right; white-space: nowrap; }
                    .code { text-align: center; white-space: nowrap; }
                    .minus { color: #b74944; text-align: right; white-space: nowrap; }
                    .plus { color: #2f8f4f; text-align: right; white-space: nowrap; }
                  </style>
                </head>
                <body>
                  <header>
                    <h1>{{EscapeHtml(reportTitle)}}</h1>
                    <p><strong>Firma:</strong> {{EscapeHtml(GetSetting("firma", "RALRANOR Veresiye"))}} &nbsp; <strong>Tarih:</strong> {{DateTime.Now:dd.MM.yyyy HH:mm}} &nbsp; <strong>Filtre:</strong> {{filterText}}</p>
                  </header>
                  <table>
                    <thead><tr><th>Ürün Kodu</th><th>Ürün</th><th>Sistem</th><th>Sayılan</th><th>Fark</th></tr></thead>
                    <tbody>{{tableRows}}</tbody>
                  </table>
                </body></html>
                """;
            // The millisecond timestamp in the name keeps repeated reports from overwriting each
            // other. Only the shell launch is inside the try; writing the file is not.
            string tempHtml = Path.Combine(Path.GetTempPath(), $"ralranor-report-{DateTime.Now:yyyyMMddHHmmssfff}.html");
            File.WriteAllText(tempHtml, html);

            try
            {
                // UseShellExecute opens the file with the default handler for .html, normally a
                // browser, where it can be printed.
                Process.Start(new ProcessStartInfo(tempHtml) { UseShellExecute = true });
                ToastCenter.Show(this, "Fark raporu hazırlandı. Tarayıcıdan yazdırabilirsiniz.");
            }
            catch
            {
                ToastCenter.Show(this, "Rapor dosyası açılamadı.");
            }
        };
        bottom.Controls.Add(print);
        var count = new Button { Text = "Boş Sayım Formu Yazdır", Width = 205, Height = 39, BackColor = Color.FromArgb(32, 112, 158), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var printCount = count;
        // Builds a blank paper counting form for every active product in the selected category,
        // whatever has been typed on screen. The count and difference columns are left empty to be
        // filled in by hand.
        printCount.Click += (_, _) =>
        {
            string selectedCategory = categories.SelectedIndex <= 0
                ? ""
                : categories.SelectedItem?.ToString() ?? "";

            // An empty category string means all products, so the heading then reads "Tüm
            // Ürünler".
            string categoryTitle = string.IsNullOrWhiteSpace(selectedCategory)
                ? "Tüm Ürünler"
                : selectedCategory;

            string reportTitle = BusinessReportTitle("Stok Sayım Formu");
            string safeReportTitle = EscapeHtml(reportTitle);
            string safeCategoryTitle = EscapeHtml(categoryTitle);
            string tableRows = "";
            int productCount = 0;

            foreach (DataRow product in ActiveProductsForCategory(selectedCategory).Rows)
            {
                long stockMilli = Convert.ToInt64(product["stok_milli"]);
                string unit = product["birim"]?.ToString() ?? "";

                // The first cell is a non-breaking space so the row-number column keeps its height
                // even when empty.
                tableRows += $"""
                    <tr>
                      <td>&nbsp;</td>
                      <td>{EscapeHtml(product["kod"]?.ToString())}</td>
                      <td>{EscapeHtml(product["ad"]?.ToString())}</td>
                      <td>{EscapeHtml(FormatStockQuantity(stockMilli, unit))}</td>
                      <td>{EscapeHtml(unit)}</td>
                      <td></td>
                      <td></td>
                    </tr>
                    """;

                productCount++;
            }


            // productCount is filled in twice: in the header info row and in the first cell of the
            // summary table. The other summary cells are left empty to be written in by hand.
            string html = $$"""
                <!doctype html>
                <html lang="tr">
                <head>
                  <meta charset="utf-8">
                  <title>{{safeReportTitle}}</title>
                  <style>
                    @media print {
                      @page {
                        size: A4 portrait;
                        margin: 8.5mm;
                      }
                    }

                    * {
                      box-sizing: border-box;
                    }

                    body {
                      font-family: Arial, Helvetica, sans-serif;
                      color: #142d4a;
                      margin: 0;
                    }

                    header {
                      border-bottom: 3px solid #185bb0;
                      margin-bottom: 8px;
                      padding-bottom: 7px;
                    }

                    h1 {
                      margin: 0;
                      color: #185bb0;
                      font-size: 24px;
                      line-height: 1.1;
                    }

                    .divider {
                      color: #7d94aa;
                      font-size: 11px;
                      font-weight: 400;
                      margin: 6px 0 8px;
                    }

                    .divider span {
                      color: #185bb0;
                      font-weight: 700;
                    }

                    .info-row {
                      align-items: center;
                      font-size: 12px;
                      letter-spacing: 0.05px;
                      margin-top: 5px;
                      white-space: nowrap;
                      word-spacing: 0.25px;
                    }

                    .label {
                      color: #7b92aa;
                      font-weight: bold;
                    }

                    .value {
                      color: #14304f;
                      font-weight: 800;
                      margin-right: 18px;
                    }

                    .product-count {
                      color: #17305d;
                      font-size: 12px;
                      font-weight: 800;
                      margin-top: 2px;
                    }

                    table {
                      width: 100%;
                      border-collapse: collapse;
                      font-size: 11px;
                      table-layout: fixed;
                    }

                    th {
                      background: #175aae;
                      color: white;
                      padding: 6px;
                      text-align: center;
                    }

                    td {
                      border-bottom: 1px solid #b9c8d8;
                      padding: 5px 6px;
                      text-align: center;
                    }

                    .code {
                      width: 72px;
                    }

                    .written {
                      color: #17305d;
                      font-weight: 700;
                      text-align: left;
                    }

                    .total {
                      width: 48px;
                    }

                    .erp-input {
                      width: 92px;
                      margin: 0 auto;
                      text-align: center;
                    }

                    .comparison {
                      margin: 12px 0;
                    }

                    .comparison td {
                      border-bottom: 0;
                      text-align: center;
                    }

                    .comparison input {
                      border: 0;
                      border-bottom: 1px solid #14304f;
                      color: #14304f;
                      font: inherit;
                      font-weight: 800;
                      outline: none;
                      text-align: center;
                      width: 100%;
                    }

                    tr {
                      page-break-inside: avoid;
                    }

                    thead {
                      display: table-header-group;
                    }
                  </style>
                </head>
                <body>
                  <header>
                    <h1>{{safeReportTitle}}</h1>

                    <div class="divider">
                      <span>======</span>
                      ═══════════════════════════════════════════════
                      <span>======</span>
                    </div>

                    <div class="info-row">
                      <span class="label">Rapor Tarihi:</span>
                      <span class="value">{{DateTime.Now:dd.MM.yyyy HH:mm}}</span>

                      <span class="label">Kategori:</span>
                      <span class="value">{{safeCategoryTitle}}</span>

                      <span class="label">Ürün Sayısı:</span>
                      <span class="value">{{productCount}}</span>
                    </div>
                  </header>

                  <table class="comparison">
                    <thead>
                      <tr>
                        <th style="text-align:left">Sistem Ürün Sayısı</th>
                        <th>Sayım Sayısı</th>
                        <th>Fark</th>
                        <th>Kasa Toplam Sayısı</th>
                        <th>Kontrol</th>
                      </tr>
                    </thead>
                    <tbody>
                      <tr>
                        <td>{{productCount}}</td>
                        <td></td>
                        <td></td>
                        <td></td>
                        <td></td>
                      </tr>
                    </tbody>
                  </table>

                  <table>
                    <thead>
                      <tr>
                        <th class="total">Sıra</th>
                        <th class="code">Stok Kodu</th>
                        <th class="written">Ürün Adı</th>
                        <th>Sistem</th>
                        <th>Birim</th>
                        <th class="erp-input">Sayılan</th>
                        <th>Fark</th>
                      </tr>
                    </thead>

                    <tbody>
                      {{tableRows}}
                    </tbody>
                  </table>
                </body>
                </html>
                """;
            // This name has second resolution, so two forms produced within the same second share
            // a file name.
            string tempHtml = Path.Combine(Path.GetTempPath(), $"ralranor_stok_sayim_formu_{DateTime.Now:yyyyMMdd_HHmmss}.html");
            File.WriteAllText(tempHtml, html);

            try
            {
                Process.Start(new ProcessStartInfo(tempHtml) { UseShellExecute = true });
                ToastCenter.Show(this, "Stok sayım formu hazırlandı. Tarayıcıdan yazdırabilirsiniz.");
            }
            catch
            {
                ToastCenter.Show(this, "Rapor dosyası açılamadı.");
            }
        };
        bottom.Controls.Add(count);
        bottom.Controls.Add(new Label { Text = "Sarı hücreye sayım miktarını yazın. Stok kayıtları değişmez.", AutoSize = true, Margin = new(12, 12, 10, 0), ForeColor = Ink });
        root.Controls.Add(bottom, 0, 3); form.Controls.Add(root); form.ShowDialog(this);
    }

    /// <summary>
    /// Creates an empty dialog with the product-name title prefix, a 640×480 minimum size and
    /// centering on its parent. Callers add their own controls and show it.
    /// </summary>
    private static Form Modal(string title, int width = 900, int height = 660)
    {
        var form = new Form { Text = "RALRANOR Veresiye | " + title, Size = new(width, height), MinimumSize = new(640, 480), StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.Dpi, BackColor = LightBg, Font = new(UiFonts.Family, 9.5F) };
        return form;
    }

    /// <summary>
    /// Bold left-aligned caption that ends with an ellipsis when its cell is too narrow.
    /// </summary>
    private static Label Caption(string value) => new()
    {
        Text = value,
        Dock = DockStyle.Fill,
        Font = new(UiFonts.Family, 10, FontStyle.Bold),
        ForeColor = Ink,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true
    };

    /// <summary>
    /// Starts with no rows; AddField grows it one row per call, and AutoScroll lets long forms
    /// scroll.
    /// </summary>
    private static TableLayoutPanel Fields() { var layout = new TableLayoutPanel { ColumnCount = 2, RowCount = 0, Dock = DockStyle.Fill, Padding = new(12), AutoScroll = true, BackColor = Color.White }; return layout; }

    /// <summary>
    /// On the first call it sets up the columns: a 155-pixel caption column and an input column
    /// taking the rest. The old RowCount is the new row's index, so the first call uses row 0 and
    /// leaves RowCount at 1. The control's Dock and Margin are overwritten.
    /// </summary>
    private static void AddField(TableLayoutPanel fields, string name, Control control, int height = 42)
    {
        if (fields.ColumnStyles.Count == 0) { fields.ColumnStyles.Add(new(SizeType.Absolute, 155)); fields.ColumnStyles.Add(new(SizeType.Percent, 100)); }
        var row = fields.RowCount++;
        fields.RowStyles.Add(new(SizeType.Absolute, height));
        fields.Controls.Add(Caption(name), 0, row);
        control.Dock = DockStyle.Fill; control.Margin = new(3, 5, 3, 5);
        fields.Controls.Add(control, 1, row);
    }

    private static DataGridView NewList()
    {
        // Auto-generation is switched off so the grid shows only the columns added through Col.
        var grid = Grid(); GridTheme(grid); grid.AutoGenerateColumns = false; return grid;
    }

    /// <summary>
    /// Adds a read-only text column bound by DataPropertyName to the same field name. FillWeight
    /// sets its width relative to the other columns when the grid fills its width.
    /// </summary>
    private static void Col(DataGridView grid, string field, string title, int weight,
        DataGridViewContentAlignment alignment = DataGridViewContentAlignment.MiddleLeft)
    {
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = field,
            DataPropertyName = field,
            HeaderText = title,
            FillWeight = weight,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = alignment }
        });
    }
    /// <summary>
    /// Returns the ID cell of the current row as an int, or null when there is no current row or
    /// the cell value is null.
    /// </summary>
    private static int? GridId(DataGridView grid) => grid.CurrentRow?.Cells["ID"].Value is null ? null : Convert.ToInt32(grid.CurrentRow.Cells["ID"].Value);

    /// <summary>
    /// A blank term matches everything. Both sides are upper-cased with Turkish rules, so
    /// "istanbul" matches "İSTANBUL"; only the term is trimmed.
    /// </summary>
    private static bool TurkishContains(string? text, string term)
        => string.IsNullOrWhiteSpace(term) || (text ?? "").ToUpper(Turkish).Contains(term.Trim().ToUpper(Turkish));
    /// <summary>
    /// Decides whether a unit is shown with three decimals. Turkish upper-casing turns "kg" into
    /// "KG" and "litre" into "LİTRE"; a null unit becomes empty and is not fractional.
    /// </summary>
    private static bool UsesFractionalStock(string unit)
    {
        var normalized = (unit ?? "").Trim().ToUpper(Turkish);

        return normalized is
            "KG" or "GR" or "LT" or
            "KİLOGRAM" or "KILO" or "KİLO" or "GRAM" or
            "METRE" or "LİTRE" or "LITRE" or
            "G" or "L" or "M";
    }

    /// <summary>
    /// Stock is stored in thousandths. Non-fractional units show whole numbers without decimals and
    /// trim otherwise: 5000 gives "5" and 2500 gives "2,5". Fractional units always show three
    /// places: 2500 KG gives "2,500".
    /// </summary>
    private static string FormatStockQuantity(long quantityMilli, string unit)
    {
        bool fractional = UsesFractionalStock(unit);
        decimal value = quantityMilli / 1000m;

        if (!fractional)
            return quantityMilli % 1000 == 0
                ? value.ToString("0", Turkish)
                : value.ToString("0.###", Turkish);

        return value.ToString("0.000", Turkish);
    }

    /// <summary>
    /// Reads active products ordered by name. The critical filter keeps only products with a
    /// positive threshold whose stock is at or below it. Search is then applied in memory on name,
    /// code, barcode and category using Turkish casing.
    /// </summary>
    internal static DataTable InventoryRows(string search = "", bool criticalOnly = false)
    {
        var sql = """
            SELECT id, kod, barkod, ad, kategori, birim, stok_milli, satis_kurus,
                  alis_kurus, kritik_stok_milli, plu, kdv_yuzde FROM urunler WHERE aktif=1
            """;

        if (criticalOnly) sql += " AND kritik_stok_milli>0 AND stok_milli<=kritik_stok_milli";
        sql += " ORDER BY ad";

        var rows = Db.Query(sql);
        if (string.IsNullOrWhiteSpace(search)) return rows;

        // Clone copies only the schema, so the filtered table starts empty and ImportRow copies
        // matching rows into it.
        var filtered = rows.Clone();
        foreach (DataRow row in rows.Rows)
            if (new[] {"ad", "kod", "barkod", "kategori"}.Any(column => TurkishContains(row[column]?.ToString(), search))) filtered.ImportRow(row);
        return filtered;
    }

    /// <summary>
    /// Turns raw product rows into display text. ID stays an int column so GridId can read it back,
    /// and the critical flag uses the same rule as the SQL filter in InventoryRows.
    /// </summary>
    private static DataTable InventoryDisplay(DataTable source)
    {
        var rows = new DataTable();
        foreach (var column in new[] { "ID", "Stok Kodu", "Barkod", "Ürün", "Kategori", "Stok", "Satış Fiyatı", "KDV", "PLU", "Kritik" })
            rows.Columns.Add(column, column == "ID" ? typeof(int) : typeof(string));
        foreach (DataRow source_row in source.Rows)
        {
            long stock = Convert.ToInt64(source_row["stok_milli"]); long min = Convert.ToInt64(source_row["kritik_stok_milli"]);
            rows.Rows.Add(Convert.ToInt32(source_row["id"]), source_row["kod"].ToString(), source_row["barkod"].ToString(),
                source_row["ad"].ToString(), source_row["kategori"].ToString(), FormatStockQuantity(stock, source_row["birim"].ToString()!), Money(Convert.ToInt64(source_row["satis_kurus"])),
                source_row["kdv_yuzde"] == DBNull.Value ? "SEÇİLMEDİ" : "%" + source_row["kdv_yuzde"], Convert.ToInt32(source_row["plu"]).ToString(),
                min > 0 && stock <= min ? "⚠ Düşük stok" : "");
        }
        return rows;
    }
}
