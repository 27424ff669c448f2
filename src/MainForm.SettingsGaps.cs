/*
 * Holds MainForm's smaller dialogs and helpers: fixed colour sets and a grid style, modal dialogs
 * for adding staff, showing system checks, asking for one value and browsing sales, and the
 * builder that wraps the settings tab control in a grouped side navigation. Each dialog is built
 * in code and shown modally, and per-dialog state lives in helper objects whose methods are wired
 * to the controls as event handlers. The lower part is SQLite helpers that take an optional
 * transaction and write stock invoices and movements, with quantities in thousandths and prices in
 * kuruş.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    private static readonly Color DarkBlue = Color.FromArgb(16, 47, 90);

    /// <summary>Colours of the staff, product and search dialogs.</summary>
    private static class Palette
    {
        internal static readonly Color App = Color.FromArgb(242, 247, 253), Dark = Color.FromArgb(20, 36, 64), Muted = Color.FromArgb(96, 112, 134),
            Primary = Color.FromArgb(12, 93, 230), Success = Color.FromArgb(25, 135, 84), Warning = Color.FromArgb(235, 120, 0), Danger = Color.FromArgb(205, 33, 55);
    }

    private static class Theme
    {
        internal static void Grid(DataGridView grid)
        {
            // Header colours only take effect when EnableHeadersVisualStyles is false, so that
            // line must stay with the header styling below.
            grid.BackgroundColor = Color.White; grid.EnableHeadersVisualStyles = false; grid.RowHeadersVisible = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Palette.Dark; grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(208, 229, 255); grid.DefaultCellStyle.SelectionForeColor = Palette.Dark;
        }
    }

    private static void StyleOperationalDialogLayout(Form form, params Button[] buttons)
    {
        // AutoScroll lets the content scroll instead of being cut off when the dialog is smaller
        // than its layout.
        form.AutoScroll = true;
        foreach (var button in buttons) { button.FlatAppearance.BorderSize = 0; button.Cursor = Cursors.Hand; }
    }

    /// <summary>In-store barcode of a year: 2, two year digits and a nine-digit serial (see Db.NextBarcodeNumber).</summary>
    internal static string BarcodeText(int year, int number) => "2" + (year % 100).ToString("D2") + number.ToString("D9");

    /// <summary>
    /// Returns category names sorted by name.
    /// </summary>
    private static IEnumerable<string> InventoryCategories() => Db.Query("SELECT ad FROM stok_kategorileri ORDER BY ad").Rows.Cast<DataRow>().Select(r => r["ad"].ToString()!);

    /// <summary>
    /// Scales to thousandths and rounds half away from zero, so 1.2345 gives 1234.5 and then 1235,
    /// and -0.0005 gives -1.
    /// </summary>
    private static long ToMilli(decimal value) => (long)decimal.Round(value * 1000M, 0, MidpointRounding.AwayFromZero);

    /// <summary>Adds a PERSONEL account without rights; the rights are ticked afterwards in the list.</summary>
    private static void ShowAddStaff(Form owner)
    {
        using var dialog = new Form { Text = "RALRANOR | Personel Ekle", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(440, 320), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Palette.App, Font = new Font("Segoe UI", 11f) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 5 };
        // Five fixed 55 px rows hold the four text fields and the save button.
        for (var i = 0; i < 5; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        // Each call adds its box to the layout, so the order of the calls below sets the row
        // order.
        TextBox Field(string hint, bool secret) { var box = new TextBox { Dock = DockStyle.Fill, PlaceholderText = hint, UseSystemPasswordChar = secret }; layout.Controls.Add(box); return box; }
        var name = Field("Ad soyad", false); var user = Field("Kullanıcı adı", false); var password = Field("Şifre (1–256 karakter)", true); var repeat = Field("Şifre tekrar", true);
        var save = new Button { Text = "PERSONELİ EKLE", Dock = DockStyle.Fill, BackColor = Palette.Success, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        layout.Controls.Add(save); dialog.Controls.Add(layout); dialog.AcceptButton = save;
        save.Click += (_, _) =>
        {
            // Only the match of the two password fields is checked here; a mismatch keeps the
            // dialog open.
            if (password.Text != repeat.Text) { RalranorDialogs.Show("Şifreler eşleşmiyor.", "RALRANOR"); return; }
            // The empty array creates the account with no rights. Setting DialogResult closes the
            // modal dialog only on success; on an exception the message is shown and the form
            // stays open for correction.
            try { AuthService.AddStaff(user.Text, name.Text, password.Text, []); dialog.DialogResult = DialogResult.OK; }
            catch (Exception ex) { RalranorDialogs.Show(ex.Message, "RALRANOR"); }
        };
        dialog.ShowDialog(owner);
    }

    /// <summary>Shows CommercialHealth's read-only checks, one row per check.</summary>
    private void ShowCommercialHealth()
    {
        using var dialog = Modal("Sistem Kontrolü / Satışa Hazırlık", 980, 620);
        var grid = Grid(); grid.Dock = DockStyle.Fill;
        dialog.Controls.Add(grid);
        // The checks run on Shown, after the window is visible, and inside Safe. Each result is
        // mapped to a row whose status reads either done or warning depending on Passed.
        dialog.Shown += (_, _) => Safe(() => grid.DataSource = CommercialHealth.Run().Select(c => new { Kontrol = c.Item, Durum = c.Passed ? "✓ Tamam" : "⚠ Uyarı", Ayrıntı = c.Detail }).ToList());
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// The settings navigation (SettingsNavigation): on the left the groups, the open one showing
    /// its pages, or a page list when the column is too short; on the right the page's icon,
    /// title and description over the settings tab control.
    /// </summary>
    private Control BuildModernSettingsNavigation(TabControl tabs)
    {
        // Pages are taken in tab order. Distinct keeps first-appearance order, so the groups
        // appear in the order their first page appears.
        var pages = tabs.TabPages.Cast<TabPage>().ToList();
        // Accents are assigned by group index modulo five, so a sixth group reuses the first
        // colour.
        Color[] accents = [Color.FromArgb(20, 115, 200), Color.FromArgb(31, 143, 105), Color.FromArgb(107, 99, 142), Color.FromArgb(215, 124, 35), Color.FromArgb(167, 63, 87)];
        var nav = new SettingsNavigation
        {
            pages = pages, sourceTabs = tabs, groupNames = pages.Select(PageGroup).Distinct().ToArray(), groupButtons = new(), groupAccents = new(), groupPastels = new(), menuButtons = new(),
            shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 }, accordion = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Color.White },
            navBody = new Panel { Dock = DockStyle.Fill }, compactNav = new Panel { Dock = DockStyle.Fill, Visible = false },
            navCaption = new Label { Dock = DockStyle.Top, Height = 32, ForeColor = Ink, Font = new Font(UiFonts.Family, 9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft },
            compactPages = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Text" },
            titleLabel = Heading("", 15), subtitleLabel = new Label { Dock = DockStyle.Fill, ForeColor = Ink, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft }
        };
        Button NavButton(bool bold) { var b = new Button { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 0, 1), FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(UiFonts.Family, 10, bold ? FontStyle.Bold : FontStyle.Regular) }; b.FlatAppearance.BorderSize = 0; return b; }
        for (int i = 0; i < nav.groupNames.Length; i++)
        {
            // The pastel is the accent mixed five parts white to one.
            string group = nav.groupNames[i]; var accent = accents[i % accents.Length];
            // Integer division truncates; for the accent 20,115,200 the pastel is 215,231,245.
            nav.groupAccents[group] = accent; nav.groupPastels[group] = Color.FromArgb((accent.R + 5 * 255) / 6, (accent.G + 5 * 255) / 6, (accent.B + 5 * 255) / 6);
            // Each button gets its own handler object carrying its group name, so the click knows
            // which group to open.
            var button = NavButton(true); button.Click += new GroupButtonClick { group = group, navigation = nav }.Click; nav.groupButtons[group] = button;
        }
        foreach (var page in pages)
        {
            // Each page is both a menu button and an item of the compact combo; the combo shows
            // the page's Text through DisplayMember.
            var button = NavButton(false); button.Text = PageTitle(page); button.Click += new PageButtonClick { page = page, navigation = nav }.Click;
            nav.menuButtons[page] = button; nav.compactPages.Items.Add(page);
        }
        nav.accordion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The caption is added after navBody so that it docks to the top first and navBody fills
        // the rest. navBody stacks the accordion and the compact panel, and only one of them is
        // visible at a time.
        nav.compactNav.Controls.Add(nav.compactPages); nav.navBody.Controls.Add(nav.accordion); nav.navBody.Controls.Add(nav.compactNav);
        var left = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 0) }; left.Controls.Add(nav.navBody); left.Controls.Add(nav.navCaption);
        // The left column is a fixed 250 px and spans all three rows. On the right are a 44 px
        // title row, a 28 px subtitle row and the tabs filling the rest.
        nav.shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250)); nav.shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        nav.shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); nav.shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); nav.shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        nav.shell.Controls.Add(left, 0, 0); nav.shell.SetRowSpan(left, 3); nav.shell.Controls.Add(nav.titleLabel, 1, 0); nav.shell.Controls.Add(nav.subtitleLabel, 1, 1); nav.shell.Controls.Add(tabs, 1, 2);
        // The handlers are attached before the first SelectPage, so the initial selection also
        // builds the accordion and syncs the combo.
        nav.navBody.Resize += nav.NavigationResized; nav.compactPages.SelectedIndexChanged += nav.CompactPageChanged; tabs.SelectedIndexChanged += nav.SourceTabChanged;
        // With no selected tab the first page is used; a tab control with no pages would fail at
        // pages[0].
        nav.SelectPage(tabs.SelectedTab ?? pages[0]);
        return nav.shell;
    }

    /// <summary>Asks for one value; null when cancelled. The hint line is shown under the field.</summary>
    private string? InputDialog(string title, string label, string value, string hint = "", string accept = "Tamam")
    {
        // The fixed border and the cleared minimum size make this a small, non-resizable dialog.
        using var dialog = Modal(title, 520, 260); dialog.MinimumSize = Size.Empty; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        var fields = Fields(); var box = new TextBox { Text = value, Dock = DockStyle.Fill };
        // The hint goes in a second row with an empty label, under the field.
        AddField(fields, label, box); AddField(fields, "", Caption(hint));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
        var ok = Action(accept, Green, (_, _) => dialog.DialogResult = DialogResult.OK, 150); var cancel = Action("Vazgeç", Ink, (_, _) => dialog.DialogResult = DialogResult.Cancel);
        buttons.Controls.AddRange([ok, cancel]); dialog.Controls.Add(fields); dialog.Controls.Add(buttons);
        dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        // Any close other than OK, including the window's close box, returns null. An OK with an
        // empty box returns an empty string, not null.
        return dialog.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
    }

    /// <summary>The sales list on satislar (SalesHistoryState): date filter, reprint and refund of the selected sale.</summary>
    void ShowSalesList(bool refundMode = false, int? customerId = null)
    {
        // The title depends on two choices, whether a customer is given and whether refund mode is
        // on, which gives four possible titles.
        using var dlg = Modal(customerId.HasValue ? refundMode ? "Seçili Cari | Satış İadesi" : "Seçili Cari | Satış Geçmişi" : refundMode ? "Tam Satış İadesi" : "Satış Geçmişi", 1040, 700);
        // The date filter starts at one month before today and ends today.
        var state = new SalesHistoryState { owner = this, dlg = dlg, customerId = customerId, grid = Grid(), since = new DateTimePicker { Value = DateTime.Today.AddMonths(-1), Format = DateTimePickerFormat.Short, Width = 140 }, until = new DateTimePicker { Value = DateTime.Today, Format = DateTimePickerFormat.Short, Width = 140 } };
        GridTheme(state.grid); state.grid.Dock = DockStyle.Fill;
        var head = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54 };
        head.Controls.AddRange([Caption("Başlangıç"), state.since, Caption("Bitiş"), state.until, Action("⎙ Fişi Yeniden Yazdır", Ink, state.ReprintClicked, 196), Action(refundMode ? "↶ İadeyi Uygula" : "↶ Tam İade", Color.FromArgb(200, 58, 68), state.RefundClicked, 180)]);
        // Both pickers share one handler, so changing either date reruns the filter.
        state.since.ValueChanged += state.FilterChanged; state.until.ValueChanged += state.FilterChanged;
        // The grid is added before the header so that the top-docked header is laid out first and
        // the grid fills only the space below it.
        dlg.Controls.Add(state.grid); dlg.Controls.Add(head);
        state.LoadSales();
        // When a detail window is open and visible it becomes the owner, so the list stays above
        // it.
        dlg.ShowDialog(detailDialog != null && detailDialog.Visible ? detailDialog : this);
    }

    // The sales history's refund path works on the ralranor_* stock tables and shares one
    // connection, so its commands can join the same transaction.
    SqliteConnection? salesHistoryConnection;
    /// <summary>
    /// Opened on first use and then reused, so every helper called with db works on the same
    /// connection.
    /// </summary>
    SqliteConnection db => salesHistoryConnection ??= Db.Open();
    /// <summary>
    /// Converts thousandths to units with two decimals, so 1234567 is shown as 1234.57 in Turkish
    /// number format.
    /// </summary>
    static string Miktar(long milli) => (milli / 1000M).ToString("N2", Turkish);
    /// <summary>A Turkish amount text ("1.234,56", also as the grid shows it: "1.234,56 ₺") as kuruş.</summary>
    static long[] Tutar(string? text) => [(long)decimal.Round(decimal.Parse(string.IsNullOrWhiteSpace(text) ? "0" : text.Replace("₺", ""), System.Globalization.NumberStyles.Number, Turkish) * 100M)];
    /// <summary>
    /// A null transaction runs the command outside any transaction. Parameters are bound by the
    /// names used in the SQL.
    /// </summary>
    static object? Value(SqliteConnection db, SqliteTransaction? tx, string sql, params (string, object)[] args)
    {
        using var command = new SqliteCommand(sql, db, tx);
        foreach (var (k, v) in args) command.Parameters.AddWithValue(k, v);
        return command.ExecuteScalar();
    }
    /// <summary>
    /// A null scalar, as when a query returns no row, becomes 0.
    /// </summary>
    static long Number(SqliteConnection db, SqliteTransaction? tx, string sql, params (string, object)[] args) => Convert.ToInt64(Value(db, tx, sql, args) ?? 0L);
    /// <summary>
    /// Outgoing movements always count as negative whatever sign they were stored with, and the
    /// other types count with their stored sign. For example, an entry of 5000 and an outgoing 2000
    /// give 3000.
    /// </summary>
    static int StockMilli(SqliteConnection db, string code, SqliteTransaction tx) =>
        (int)Number(db, tx, "SELECT COALESCE(SUM(CASE WHEN movement_type='Çıkış' THEN -ABS(quantity_milli) ELSE quantity_milli END),0) FROM ralranor_stock_movements WHERE stock_code=@c", ("@c", code));
    /// <summary>
    /// The code uses the next id after the highest invoice id, padded to six digits: with a highest
    /// id of 41 it is IADE-000042. It is read without a transaction.
    /// </summary>
    static string MissionCode(SqliteConnection db) => "IADE-" + Number(db, null, "SELECT COALESCE(MAX(id),0)+1 FROM ralranor_stock_invoices").ToString("D6");
    /// <summary>
    /// The invoice number is also stored as its reference. last_insert_rowid in the same command
    /// returns the new invoice's id.
    /// </summary>
    static int SaleMissionId(SqliteConnection db, SqliteTransaction tx, string code, string warehouse) =>
        (int)Number(db, tx, "INSERT INTO ralranor_stock_invoices(invoice_no,direction,reference,warehouse_code) VALUES(@n,'Giriş',@n,@w); SELECT last_insert_rowid();", ("@n", code), ("@w", warehouse));
    /// <summary>The customer code that the ralranor_* tables use for a customer id.</summary>
    string CustomerCode(int customerId) => Value(db, null, "SELECT code FROM ralranor_customers WHERE id=@id", ("@id", customerId))?.ToString() ?? "";
    /// <summary>Writes one stock movement on the given (or a new) stock invoice and returns its id.</summary>
    static int Movement(SqliteConnection db, string mission, string date, string type, string code, int quantity, string description, long price, long salesPrice, int vat, ref int invoice, bool _, string warehouse, string? invoiceNo = null, string? customerCode = null, string? customerOrderNo = null, SqliteTransaction? tx = null)
    {
        // invoice is passed by ref: 0 creates a new invoice and writes its id back, so later calls
        // with the same variable add to that invoice.
        if (invoice == 0) invoice = SaleMissionId(db, tx!, invoiceNo ?? mission, warehouse);
        // customer_id is looked up by code in a subquery. A null or unknown customer code matches
        // no row, so customer_id is stored as NULL.
        return (int)Number(db, tx, @"INSERT INTO ralranor_stock_movements(invoice_id,date,movement_type,stock_code,quantity_milli,description,price_kurus,sales_price_kurus,sales_vat_rate,warehouse_code,customer_id,customer_order_no)
VALUES(@i,@d,@t,@c,@q,@desc,@p,@sp,@v,@w,(SELECT id FROM ralranor_customers WHERE code=@cc),@o); SELECT last_insert_rowid();",
            ("@i", invoice), ("@d", date), ("@t", type), ("@c", code), ("@q", quantity), ("@desc", description), ("@p", price), ("@sp", salesPrice), ("@v", vat), ("@w", warehouse), ("@cc", (object?)customerCode ?? DBNull.Value), ("@o", (object?)customerOrderNo ?? DBNull.Value));
    }
}
