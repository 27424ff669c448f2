/*
 * A Windows Forms report window that lists each customer account's summed debit and credit for a
 * date range, with name/phone search and a balance-status filter. Reload queries the database,
 * converts integer kuruş sums into formatted text rows, binds them to the grid, updates four
 * summary labels and replaces the shared records table. CSV export, XLSX export and printing all
 * read records rather than the grid. Printing pages through records with the printRow cursor,
 * which must be zero at the start of every print or preview run.
 */
using System.Data;
using System.Globalization;
using System.Drawing.Printing;

namespace RALRANOR.Veresiye;

/// <summary>
/// Cari Borç / Ekstre Raporu penceresi.
/// Cari ad/telefon aramasıyla ve bakiye durumuna göre carilerin borç/alacak bakiyeleri listelenir.
/// </summary>
internal sealed class CariDebtReport : Form
{
    /// <summary>
    /// Used to uppercase the company name, to format money in Money and to parse those strings back
    /// in PrintPage, so both directions must keep using this same culture or the printed totals
    /// will not match.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly Color Navy = Color.FromArgb(16, 47, 90), Blue = Color.FromArgb(18, 102, 232);
    private readonly string company;
    /// <summary>
    /// Defaults to one year before today, and Temizle resets it to the same value. A change of
    /// value triggers a full Reload.
    /// </summary>
    private readonly DateTimePicker start = new() { Format = DateTimePickerFormat.Short, Width = 128, Value = DateTime.Today.AddYears(-1) };
    private readonly DateTimePicker end = new() { Format = DateTimePickerFormat.Short, Width = 128, Value = DateTime.Today };
    private readonly TextBox search = new() { PlaceholderText = "Cari adı veya telefon...", Width = 260 };
    /// <summary>
    /// Its items are added in the constructor, and Reload compares SelectedIndex against 1, 2 and
    /// 3, so the order of the items is what chooses the filter.
    /// </summary>
    private readonly ComboBox status = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 165
    };
    /// <summary>
    /// AutoGenerateColumns is off, so only the columns added by AddColumn appear, bound through
    /// DataPropertyName to the columns of the view table built in Reload.
    /// </summary>
    private readonly DataGridView grid = new()
    {
        Dock = DockStyle.Fill,
        BackgroundColor = Color.White,
        BorderStyle = BorderStyle.None,
        AutoGenerateColumns = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        ReadOnly = true,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        RowTemplate = { Height = 34 }
    };
    /// <summary>
    /// Each label starts with only its title and is overwritten by Reload with a two-line uppercase
    /// caption and a value.
    /// </summary>
    private readonly Label count = Summary("Cari Sayısı", Color.FromArgb(225, 240, 255));
    private readonly Label debit = Summary("Toplam Borç", Color.FromArgb(255, 232, 236));
    private readonly Label credit = Summary("Toplam Alacak", Color.FromArgb(226, 249, 238));
    private readonly Label net = Summary("Net Bakiye", Color.FromArgb(226, 239, 255));
    /// <summary>
    /// Holds the last table built by Reload, with every cell already formatted as text, not a
    /// number. It starts empty, so an export or print before a successful load outputs no data
    /// rows.
    /// </summary>
    private DataTable records = new();
    /// <summary>
    /// The paper size is in hundredths of an inch, so 827 by 1169 is 8.27 by 11.69 inches. With the
    /// margins this leaves a 737 by 1059 print area.
    /// </summary>
    private readonly PrintDocument print = new()
    {
        DocumentName = "RALRANOR Veresiye - Cari Borç / Ekstre Raporu",
        DefaultPageSettings = { Landscape = false, PaperSize = new PaperSize("A4", 827, 1169), Margins = new Margins(45, 45, 55, 55) }
    };
    /// <summary>
    /// Index of the next record to print. It carries over between PrintPage calls so each page
    /// continues where the last one stopped.
    /// </summary>
    private int printRow;

    internal CariDebtReport(string companyName)
    {
        // A blank name falls back to the fixed title. Otherwise Turkish uppercasing is used, so a
        // dotted lowercase i becomes İ rather than I.
        company = string.IsNullOrWhiteSpace(companyName) ? "RALRANOR VERESİYE" : companyName.ToUpper(Tr);
        Text = "RALRANOR Veresiye | Cari Borç / Ekstre Raporu";
        BackColor = Color.FromArgb(241, 247, 254);
        Font = new Font(UiFonts.Family, 10);
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1060, 660);
        status.Items.AddRange(new object[] { "Tümü", "Borçlu", "Alacaklı", "Sıfır Bakiye" });
        status.SelectedIndex = 0;
        SetupGrid();
        Build();
        print.PrintPage += PrintPage;
        // The first load runs when the window is shown. After that every filter change reloads, so
        // each keystroke in the search box runs the query again.
        Shown += (_, _) => Reload();
        start.ValueChanged += (_, _) => Reload();
        end.ValueChanged += (_, _) => Reload();
        status.SelectedIndexChanged += (_, _) => Reload();
        search.TextChanged += (_, _) => Reload();
    }

    /// <summary>
    /// Builds a fixed 145 by 38 flat button with white bold text and attaches the given click
    /// handler.
    /// </summary>
    private static Button Btn(string name, Color color, EventHandler click)
    {
        Button b = new() { Text = name, AutoSize = false, Height = 38, Width = 145, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font(UiFonts.Family, 10, FontStyle.Bold), Margin = new Padding(4) };
        b.FlatAppearance.BorderSize = 0;
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Builds a docked, centred summary tile. Its text is only a placeholder until Reload fills it.
    /// </summary>
    private static Label Summary(string title, Color background) => new()
    {
        Text = title,
        BackColor = background,
        ForeColor = Navy,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font(UiFonts.Family, 11, FontStyle.Bold),
        Dock = DockStyle.Fill,
        Margin = new Padding(5)
    };

    /// <summary>
    /// Styles the grid and adds its eight columns. Each column is named after its data property,
    /// which is what the CellFormatting handler matches on.
    /// </summary>
    private void SetupGrid()
    {
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersHeight = 42;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(223, 237, 252);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Navy;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(UiFonts.Family, 10, FontStyle.Bold);
        grid.DefaultCellStyle.Font = new Font(UiFonts.Family, 9.8f);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(207, 230, 255);
        grid.DefaultCellStyle.SelectionForeColor = Navy;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 251, 255);

        AddColumn("Cari Adı", "Ad", 190, DataGridViewContentAlignment.MiddleLeft);
        AddColumn("Telefon", "Telefon", 140, DataGridViewContentAlignment.MiddleLeft);
        AddColumn("Toplam Borç", "Borc", 130, DataGridViewContentAlignment.MiddleRight);
        AddColumn("Toplam Alacak", "Alacak", 130, DataGridViewContentAlignment.MiddleRight);
        AddColumn("Güncel Bakiye", "Bakiye", 150, DataGridViewContentAlignment.MiddleRight);
        AddColumn("Son İşlem", "SonIslem", 120, DataGridViewContentAlignment.MiddleLeft);
        AddColumn("Durum", "Durum", 110, DataGridViewContentAlignment.MiddleLeft);
        AddColumn("Açıklama", "Aciklama", 185, DataGridViewContentAlignment.MiddleLeft);

        grid.CellFormatting += (_, e) =>
        {
            // Rejects header cells (index -1) and out-of-range columns before the Columns lookup.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= grid.Columns.Count || e.CellStyle is null) return;
            string column = grid.Columns[e.ColumnIndex].Name;
            if (column == "Borc") e.CellStyle.ForeColor = Color.FromArgb(205, 43, 60);
            else if (column == "Alacak") e.CellStyle.ForeColor = Color.FromArgb(0, 143, 91);
            else if (column == "Bakiye") e.CellStyle.ForeColor = Blue;
            // A new bold Font is created each time one of these cells is formatted.
            if (column is "Ad" or "Borc" or "Alacak" or "Bakiye") e.CellStyle.Font = new Font(UiFonts.Family, 9.8f, FontStyle.Bold);
        };
    }

    /// <summary>
    /// Lays out four stacked rows: header 112 pixels, filters 95, summary tiles 106, and the button
    /// bar with the grid filling the rest.
    /// </summary>
    private void Build()
    {
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 4 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 95));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 106));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        TableLayoutPanel header = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White, Padding = new Padding(12, 10, 12, 10) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Panel logoHost = new() { Dock = DockStyle.Fill, BackColor = Navy, Margin = new Padding(0, 0, 12, 0) };
        string logo = Path.Combine(AppContext.BaseDirectory, "Assets", "ralranor-brand-white.png");
        // The logo is optional. If the file is missing, the navy panel stays empty.
        if (File.Exists(logo)) logoHost.Controls.Add(new PictureBox { Image = Image.FromFile(logo), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Padding = new Padding(8) });
        header.Controls.Add(logoHost, 0, 0);
        header.Controls.Add(new Label
        {
            Text = "CARİ BORÇ / EKSTRE RAPORU\n" + company,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0),
            AutoEllipsis = false,
            Font = new Font(UiFonts.Family, 17, FontStyle.Bold),
            ForeColor = Navy
        }, 1, 0);
        root.Controls.Add(header, 0, 0);

        FlowLayoutPanel filter = new() { Dock = DockStyle.Fill, WrapContents = true, BackColor = Color.White, Padding = new Padding(12, 6, 10, 0) };
        filter.Controls.Add(Captioned("Başlangıç", start));
        filter.Controls.Add(Captioned("Bitiş", end));
        filter.Controls.Add(Captioned("Cari Ara", search));
        filter.Controls.Add(Captioned("Bakiye Durumu", status));
        filter.Controls.Add(Btn("Filtrele", Blue, (_, _) => Reload()));
        // Each reset control can fire its own change event and Reload. The final explicit Reload
        // makes sure one runs even when nothing changed.
        filter.Controls.Add(Btn("Temizle", Color.FromArgb(84, 107, 142), (_, _) => { start.Value = DateTime.Today.AddYears(-1); end.Value = DateTime.Today; search.Clear(); status.SelectedIndex = 0; Reload(); }));
        root.Controls.Add(filter, 0, 1);

        TableLayoutPanel summary = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
        for (int i = 0; i < 4; i++) summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        // On screen the credit tile comes before the debit tile, which is not the field order.
        summary.Controls.Add(count, 0, 0); summary.Controls.Add(credit, 1, 0); summary.Controls.Add(debit, 2, 0); summary.Controls.Add(net, 3, 0);
        root.Controls.Add(summary, 0, 2);

        TableLayoutPanel body = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12), RowCount = 2, ColumnCount = 1 };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, WrapContents = false };
        buttons.Controls.Add(new Label { Text = "Cari Borç / Ekstre Listesi", AutoSize = false, Width = 340, Height = 40, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(UiFonts.Family, 15, FontStyle.Bold), ForeColor = Navy });
        // All three buttons open the same preview window. The actual print, PDF, XLSX or CSV
        // action is picked there.
        buttons.Controls.Add(Btn("Yazdır", Blue, (_, _) => OpenPreview()));
        buttons.Controls.Add(Btn("PDF Aktar", Color.FromArgb(226, 52, 65), (_, _) => OpenPreview()));
        buttons.Controls.Add(Btn("Excel / CSV", Color.FromArgb(0, 157, 107), (_, _) => OpenPreview()));
        buttons.Controls.Add(Btn("Kapat", Color.FromArgb(78, 101, 135), (_, _) => Close()));
        body.Controls.Add(buttons, 0, 0);
        body.Controls.Add(grid, 0, 1);
        root.Controls.Add(body, 0, 3);
    }

    /// <summary>
    /// Stacks a caption above the field in a panel 10 pixels wider than the field. It reads
    /// field.Width, so the width must be set first, and it forces the field height to 30.
    /// </summary>
    private static Control Captioned(string text, Control field)
    {
        FlowLayoutPanel panel = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = field.Width + 10, Height = 72, Margin = new Padding(5, 0, 5, 0) };
        panel.Controls.Add(new Label { Text = text, Width = field.Width, Height = 22, Font = new Font(UiFonts.Family, 9, FontStyle.Bold) });
        field.Height = 30;
        panel.Controls.Add(field);
        return panel;
    }

    /// <summary>
    /// Name and DataPropertyName are both set to the property. Fill mode shares the extra width,
    /// and the given width acts as a floor.
    /// </summary>
    private void AddColumn(string header, string property, int width, DataGridViewContentAlignment align = DataGridViewContentAlignment.MiddleLeft) =>
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = property, HeaderText = header, DataPropertyName = property, MinimumWidth = width, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, DefaultCellStyle = { Alignment = align } });

    /// <summary>
    /// Converts kuruş to lira with Turkish grouping. For example, 123456 becomes "1.234,56 ₺" and
    /// -5000 becomes "-50,00 ₺".
    /// </summary>
    private static string Money(long kurus) => ((decimal)kurus / 100m).ToString("N2", Tr) + " ₺";

    private void Reload()
    {
        // An inverted range returns silently and leaves the previous rows and totals on screen.
        if (start.Value.Date > end.Value.Date) return;
        try
        {
            // The LEFT JOIN keeps accounts with no movements in the range, and COALESCE turns
            // their sums into 0 with a null LastDate. BORC and ODEME count as debt, ALACAK and
            // TAHSILAT as credit, and any other type adds to neither. The subquery takes the
            // description of the latest movement in the range, with ties broken by the higher id.
            // The search matches the trimmed text inside the name or the phone, with a null phone
            // treated as empty.
            DataTable raw = Db.Query("""
                SELECT c.id, c.ad AS Ad, c.telefon AS Telefon,
                COALESCE(SUM(CASE WHEN h.tur IN ('BORC','ODEME') THEN h.tutar_kurus ELSE 0 END),0) AS DebtCents,
                COALESCE(SUM(CASE WHEN h.tur IN ('ALACAK','TAHSILAT') THEN h.tutar_kurus ELSE 0 END),0) AS CreditCents,
                MAX(h.tarih) AS LastDate,
                (SELECT hh.aciklama FROM hareketler hh WHERE hh.cari_id=c.id AND hh.tarih>=@start AND hh.tarih<=@end ORDER BY hh.tarih DESC, hh.id DESC LIMIT 1) AS Description
                FROM cariler c LEFT JOIN hareketler h ON h.cari_id=c.id AND h.tarih>=@start AND h.tarih<=@end
                WHERE (instr(c.ad,@text)>0 OR instr(COALESCE(c.telefon,''),@text)>0)
                GROUP BY c.id,c.ad,c.telefon ORDER BY c.ad
                """, ("@start", start.Value.ToString("yyyy-MM-dd")), ("@end", end.Value.ToString("yyyy-MM-dd")), ("@text", search.Text.Trim()));

            // Columns are added without a type, so they are string columns and every value stored
            // is display text.
            DataTable view = new();
            foreach (string column in new[] { "Ad", "Telefon", "Borc", "Alacak", "Bakiye", "SonIslem", "Durum", "Aciklama" }) view.Columns.Add(column);
            long totalDebt = 0, totalCredit = 0;
            foreach (DataRow row in raw.Rows)
            {
                // The net is debt minus credit. For example, debt 50000 and credit 20000 give net
                // 30000, shown as "300,00 ₺" with state Borçlu.
                long debt = Convert.ToInt64(row["DebtCents"]), creditValue = Convert.ToInt64(row["CreditCents"]), net2 = debt - creditValue;
                // The status filter runs in memory after the query. Skipped rows are left out of
                // the totals as well as the grid.
                if (status.SelectedIndex == 1 && net2 <= 0) continue;
                if (status.SelectedIndex == 2 && net2 >= 0) continue;
                if (status.SelectedIndex == 3 && net2 != 0) continue;
                totalDebt += debt; totalCredit += creditValue;
                // A zero balance is labelled Kapalı.
                string state = net2 > 0 ? "Borçlu" : net2 < 0 ? "Alacaklı" : "Kapalı";
                // LastDate is shown exactly as the database returns it, and a null becomes "-".
                view.Rows.Add(row["Ad"], row["Telefon"], Money(debt), Money(creditValue), Money(net2), row["LastDate"] == DBNull.Value ? "-" : row["LastDate"].ToString(), state, row["Description"] == DBNull.Value ? "" : row["Description"].ToString());
            }
            // These are only replaced after the whole table is built. If an exception occurs, the
            // old records and grid stay in place.
            records = view;
            grid.DataSource = view;
            count.Text = $"CARİ SAYISI\n{view.Rows.Count}";
            debit.Text = "TOPLAM BORÇ\n" + Money(totalDebt);
            credit.Text = "TOPLAM ALACAK\n" + Money(totalCredit);
            net.Text = "NET BAKİYE\n" + Money(totalDebt - totalCredit);
        }
        catch (Exception ex)
        {
            RalranorDialogs.Show(this, ex.Message, "Rapor yüklenemedi", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Writes records as UTF-8 with a byte order mark, separated by semicolons. Every field is
    /// quoted and inner quotes are doubled, so a"b becomes "a""b". Money fields keep their
    /// formatted text, such as "1.234,56 ₺".
    /// </summary>
    private void ExportCsv()
    {
        using SaveFileDialog dialog = new() { Filter = "Excel uyumlu CSV (*.csv)|*.csv", FileName = "RALRANOR_Cari_Borc_Raporu.csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using StreamWriter writer = new(dialog.FileName, false, new System.Text.UTF8Encoding(true));
            writer.WriteLine("Cari Adı;Telefon;Toplam Borç;Toplam Alacak;Güncel Bakiye;Son İşlem;Durum;Açıklama");
            foreach (DataRow row in records.Rows) writer.WriteLine(string.Join(";", row.ItemArray.Select(v => "\"" + (v?.ToString() ?? "").Replace("\"", "\"\"") + "\"")));
            RalranorDialogs.Show(this, "Rapor Excel uyumlu CSV olarak kaydedildi.", "RALRANOR | Bilgi", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
        catch (Exception ex)
        {
            RalranorDialogs.Show(this, ex.Message, "CSV dışa aktarma hatası", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
    }

    /// <summary>
    /// Opens a modal preview of the shared print document with the print and export actions. The
    /// PrintPreviewControl renders by running the document, which raises BeginPrint.
    /// </summary>
    private void OpenPreview()
    {
        using Form viewer = new()
        {
            Text = "RALRANOR Veresiye | Cari Borç / Ekstre - Baskı Önizleme",
            StartPosition = FormStartPosition.Manual,
            WindowState = FormWindowState.Maximized,
            MinimumSize = new Size(950, 650),
            BackColor = Color.FromArgb(239, 246, 254),
            Font = new Font(UiFonts.Family, 10)
        };
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 2, ColumnCount = 1 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        FlowLayoutPanel top = new() { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White, Padding = new Padding(8, 7, 0, 0), AutoScroll = true };
        top.Controls.Add(new Label { Text = "CARİ BORÇ / EKSTRE • BASKI ÖNİZLEME", Width = 370, Height = 42, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Navy, Font = new Font(UiFonts.Family, 13, FontStyle.Bold) });
        top.Controls.Add(Btn("Yazdır...", Blue, (_, _) => Print(false)));
        top.Controls.Add(Btn("PDF Kaydet...", Color.FromArgb(226, 52, 65), (_, _) => Print(true)));
        top.Controls.Add(Btn("Excel (.xlsx)", Color.FromArgb(0, 157, 107), (_, _) => ExportXlsx()));
        top.Controls.Add(Btn("CSV", Color.FromArgb(76, 116, 150), (_, _) => ExportCsv()));
        top.Controls.Add(Btn("Kapat", Navy, (_, _) => viewer.Close()));
        root.Controls.Add(top, 0, 0);
        PrintPreviewControl preview = new() { Dock = DockStyle.Fill, Document = print, AutoZoom = true, BackColor = Color.FromArgb(218, 230, 242), UseAntiAlias = true };
        // This handler makes each preview render start from the first record. It is removed in the
        // finally block so repeated openings do not stack handlers.
        print.BeginPrint += ResetPrintRow;
        try { root.Controls.Add(preview, 0, 1); viewer.Controls.Add(root); viewer.ShowDialog(this); }
        finally { print.BeginPrint -= ResetPrintRow; }
    }

    private void ResetPrintRow(object? sender, PrintEventArgs e) => printRow = 0;

    /// <summary>
    /// Hands the current records, the company name and the selected dates to CariDebtXlsx.Write and
    /// reports success or the exception message.
    /// </summary>
    private void ExportXlsx()
    {
        using SaveFileDialog dialog = new() { Filter = "Excel çalışma kitabı (*.xlsx)|*.xlsx", FileName = "RALRANOR_Cari_Borc_Raporu.xlsx" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            CariDebtXlsx.Write(dialog.FileName, records, company, start.Value, end.Value);
            RalranorDialogs.Show(this, "Renkli Excel raporu kaydedildi.", "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            RalranorDialogs.Show(this, ex.Message, "Excel dışa aktarma hatası", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
    }

    /// <summary>
    /// Prints either to a printer chosen in a dialog or, when pdf is true, to a file through the
    /// installed Microsoft Print to PDF printer. Any exception is shown as a message.
    /// </summary>
    private void Print(bool pdf)
    {
        try
        {
            // Resets the cursor so this job starts at the first record even if a preview already
            // advanced it.
            printRow = 0;
            if (pdf)
            {
                using SaveFileDialog dialog = new() { Filter = "PDF (*.pdf)|*.pdf", FileName = "RALRANOR_Cari_Borc_Raporu.pdf" };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Picks the first installed printer whose name contains the PDF printer name,
                // ignoring case.
                string? pdfPrinter = PrinterSettings.InstalledPrinters.Cast<string>().FirstOrDefault(p => p.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
                if (pdfPrinter is null)
                {
                    RalranorDialogs.Show(this, "Windows 'Microsoft Print to PDF' yazıcısı yüklü değil. Yazdır düğmesinden PDF yazıcısı seçebilirsiniz.", "RALRANOR | Bilgi", MessageBoxButtons.OK, MessageBoxIcon.None);
                    return;
                }
                // The printer name is saved so the finally block can restore it and turn
                // PrintToFile off, so later normal prints do not go to the PDF file.
                string previousPrinter = print.PrinterSettings.PrinterName;
                print.PrinterSettings.PrinterName = pdfPrinter;
                print.PrinterSettings.PrintToFile = true;
                print.PrinterSettings.PrintFileName = dialog.FileName;
                try { print.Print(); }
                finally
                {
                    print.PrinterSettings.PrinterName = previousPrinter;
                    print.PrinterSettings.PrintToFile = false;
                }
            }
            else
            {
                using PrintDialog dialog = new() { Document = print, UseEXDialog = true };
                // The dialog edits print.PrinterSettings directly, so the chosen printer stays set
                // for later prints and previews.
                if (dialog.ShowDialog(this) == DialogResult.OK) print.Print();
            }
        }
        catch (Exception ex) { RalranorDialogs.Show(this, ex.Message, "Yazdırma hatası", MessageBoxButtons.OK, MessageBoxIcon.None); }
    }

    /// <summary>
    /// Called once per page. Every page draws the header, period line, summary band and column
    /// headings, then as many records as fit, starting at printRow.
    /// </summary>
    private void PrintPage(object? sender, PrintPageEventArgs e)
    {
        if (e.Graphics is null) return;
        Graphics gfx = e.Graphics;
        Rectangle rect = e.MarginBounds;
        using Font title = new(UiFonts.Family, 16, FontStyle.Bold);
        using Font body = new(UiFonts.Family, 9);
        using Font bold = new(UiFonts.Family, 9, FontStyle.Bold);
        int top = rect.Top;

        string logo = Path.Combine(AppContext.BaseDirectory, "Assets", "ralranor-logo.png");
        if (File.Exists(logo))
        {
            using Image image = Image.FromFile(logo); gfx.DrawImage(image, rect.Left, top, 105, 55);
        }
        // The title box is never narrower than 100, even on a very narrow print area.
        gfx.DrawString(company, title, Brushes.DarkBlue, new RectangleF(rect.Left + 115, top + 4, Math.Max(100, rect.Width - 120), 32));
        gfx.DrawString("CARİ BORÇ / EKSTRE RAPORU", bold, Brushes.DarkBlue, rect.Left + 115, top + 32);
        top += 68;
        gfx.DrawString($"Dönem: {start.Value:dd.MM.yyyy} - {end.Value:dd.MM.yyyy}    Rapor: {DateTime.Now:dd.MM.yyyy HH:mm}", body, Brushes.Black, rect.Left, top);
        top += 25;

        // Totals are rebuilt by parsing the formatted money text. For example, "1.234,56 ₺" has ₺
        // stripped, parses as 1234.56 and becomes 123456 kuruş. They cover all records, not just
        // the current page.
        long debt = 0, credit = 0;
        foreach (DataRow row in records.Rows)
        {
            if (decimal.TryParse((row["Borc"]?.ToString() ?? "").Replace("₺", "").Trim(), NumberStyles.Number, Tr, out decimal d)) debt += (long)(d * 100);
            if (decimal.TryParse((row["Alacak"]?.ToString() ?? "").Replace("₺", "").Trim(), NumberStyles.Number, Tr, out decimal c)) credit += (long)(c * 100);
        }
        using SolidBrush summaryBack = new(Color.FromArgb(226, 239, 255));
        gfx.FillRectangle(summaryBack, rect.Left, top, rect.Width, 32);
        string summaryText = $"Cari: {records.Rows.Count}   Borç: {Money(debt)}   Alacak: {Money(credit)}   Net: {Money(debt - credit)}";
        gfx.DrawString(summaryText, bold, Brushes.DarkBlue, new RectangleF(rect.Left + 9, top + 7, rect.Width - 18, 25));
        top += 39;

        string[] headers = { "Cari", "Telefon", "Borç", "Alacak", "Bakiye", "Durum" };
        // The fractions add up to 1.00. Flooring loses the remainder, so the last column takes
        // what is left. With width 737 the first five are 169, 103, 117, 117 and 132, and the last
        // is 99.
        int[] widths = new[] { .23, .14, .16, .16, .18, .13 }.Select(part => (int)Math.Floor(rect.Width * part)).ToArray();
        widths[^1] = rect.Width - widths.Take(widths.Length - 1).Sum();
        using SolidBrush headerBack = new(Color.FromArgb(223, 237, 252));
        gfx.FillRectangle(headerBack, rect.Left, top - 5, rect.Width, 27);
        int x = rect.Left;
        for (int col = 0; col < headers.Length; col++)
        {
            gfx.DrawString(headers[col], bold, Brushes.DarkBlue, new RectangleF(x + 3, top, widths[col] - 6, 25));
            x += widths[col];
        }
        top += 28;

        // A row is drawn only while its 28-pixel band stays above the bottom margin. printRow
        // advances as each record is consumed.
        while (printRow < records.Rows.Count && top + 28 < rect.Bottom)
        {
            DataRow row = records.Rows[printRow++];
            object?[] values = { row["Ad"], row["Telefon"], row["Borc"], row["Alacak"], row["Bakiye"], row["Durum"] };
            x = rect.Left;
            using SolidBrush rowBack = new((row["Durum"]?.ToString() ?? "") == "Borçlu" ? Color.FromArgb(255, 237, 239) : (row["Durum"]?.ToString() ?? "") == "Alacaklı" ? Color.FromArgb(226, 249, 238) : Color.White);
            gfx.FillRectangle(rowBack, rect.Left, top, rect.Width, 27);
            for (int col = 0; col < values.Length; col++)
            {
                gfx.DrawString(values[col]?.ToString() ?? "", body, Brushes.Black, new RectangleF(x + 3, top, widths[col] - 6, 25));
                x += widths[col];
            }
            top += 28;
        }
        // Another page is requested while records remain, and PrintPage picks up again from
        // printRow.
        e.HasMorePages = printRow < records.Rows.Count;
    }
}
