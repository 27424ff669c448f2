/*
 * This code sets up the main window's controls for customers and their account movements, the
 * dashboard and the quick-sale basket, and the constructor wires them together. It loads the
 * warning settings, builds and colours the UI, and starts a session check. Users without the CARİ
 * permission are sent to another screen once the form is shown. The customer search is debounced,
 * and customer-grid selection, the context menu and the date range all trigger reloads. A close
 * goes through MainForm_FormClosing, which may force a logout, back up quietly on shutdown, or ask
 * whether to switch user, exit or cancel. The static helpers at the end give grids, buttons, bars,
 * cards and stat tiles a shared style.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using RALRANOR.Veresiye.Services;
using Printing = System.Drawing.Printing;
namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Every 15 seconds the Tick handler asks AuthService.SessionIsActive(). The first time it
    /// returns false, the timer stops, a warning is shown and the form closes down the
    /// forced-logout path.
    /// </summary>
    private System.Windows.Forms.Timer securitySessionTimer = new() { Interval = 15000 };
    /// <summary>
    /// Read from the "uyari_sesi" setting in the constructor. Only the stored value "0" turns it
    /// off, and a missing setting falls back to "1", which leaves it on.
    /// </summary>
    private bool warningSoundEnabled = true;
    /// <summary>
    /// Same rule as warningSoundEnabled, but read from "uyari_konusma".
    /// </summary>
    private bool warningSpeechEnabled = true;
    /// <summary>
    /// Each keystroke in search stops and restarts this timer, so LoadCariler runs once, 220 ms
    /// after the last keystroke. Typing "abc" quickly causes one reload, not three.
    /// </summary>
    private System.Windows.Forms.Timer cariSearchDebounce = new() { Interval = 220 };
    private DataGridView cariler = Grid();
    private DataGridView hareketler = Grid();
    private TextBox search = new() { PlaceholderText = "Cari ara... (Büyük/küçük harf fark etmez)", Width = 230 };
    private TextBox ad = new() { Width = 215 };
    private TextBox tel = new() { Width = 145 };
    private TextBox adres = new() { Width = 230 };
    private TextBox @not = new() { Width = 220 };
    private TextBox aciklama = new() { Width = 290 };
    /// <summary>
    /// Accepts 0 up to 999,999,999 with two decimals, so the typed amount itself is never negative.
    /// The item texts of tur carry the (+) or (-) labels.
    /// </summary>
    private NumericUpDown tutar = new() { DecimalPlaces = 2, Maximum = 999999999m, Minimum = 0m, Value = 0m, ThousandsSeparator = true, Width = 180 };
    private ComboBox tur = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private DateTimePicker tarih = new() { Width = 125, Format = DateTimePickerFormat.Short };
    private Label balance = new() { AutoSize = false, Font = new Font(UiFonts.Family, 18f, FontStyle.Bold) };
    private Label detailBalanceDirection = new();
    private Label detailBalanceAmount = new();
    private Label summary = new() { AutoSize = true, ForeColor = Color.White, Font = new Font(UiFonts.Family, 11f, FontStyle.Bold) };
    /// <summary>
    /// The default range runs from one month back to today. Changing either picker calls
    /// LoadHareketler right away.
    /// </summary>
    private DateTimePicker from = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today.AddMonths(-1) };
    private DateTimePicker to = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
    private Label companyHeader = new() { AutoSize = false, Font = new Font(UiFonts.Family, 16f, FontStyle.Bold), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private Label statCount = new();
    private Label statReceivable = new();
    private Label statPayable = new();
    private Label statProducts = new();
    private Label statStockValue = new();
    private Label customerName = new() { Text = "Cari seçiniz", AutoSize = false, Height = 34, Font = new Font(UiFonts.Family, 15f, FontStyle.Bold) };
    private Label customerDetail = new() { Text = "Soldaki listeden bir cari seçin.", AutoSize = false, Height = 45 };
    private Label selectedSaleCustomerBanner = new();
    private Label homeCustomerName = new();
    private Label homeCustomerContact = new();
    private Label homeCustomerBalance = new();
    private Label homeBalanceDirection = new();
    private Label homeTotalReceivable = new();
    private Label homeTotalDebt = new();
    private DataGridView homeRecentMoves = Grid();
    private Label cariSaleTitle = new();
    private Label cariSaleBalance = new();
    private Label cariSaleTotal = new();
    private DataGridView cariSaleLines = Grid();
    private TextBox cariSaleBarcode = new();
    private Color cariNavy = Color.FromArgb(12, 43, 86);
    private Color cariLight = Color.FromArgb(239, 246, 255);
    private DataGridView dashboardRecentSales = DashboardGrid();
    private DataGridView dashboardLowStock = DashboardGrid();
    private Label dashboardSalesCount = new();
    private Label dashboardItemCount = new();
    private Label dashboardNet = new();
    private Label dashboardVat = new();
    private Label dashboardTotal = new();
    private Label dashboardSecondScreenStatus = new();
    private Label dashboardPrinterStatus = new();
    private Label dashboardScaleStatus = new();
    private Label dashboardPosStatus = new();
    private Label dashboardChartLabel = new();
    private ComboBox dashboardPeriod = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private ComboBox dashboardTrendPeriod = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private Panel dashboardChart = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    private decimal[] chartValues = new decimal[7];
    private Dictionary<Control, (Color, Color)> originalThemeColors = new();
    /// <summary>
    /// The ordinal comparer matches IDs exactly, character by character, with case counted.
    /// </summary>
    private HashSet<string> transferredScaleSimulationIds = new(StringComparer.Ordinal);
    private DataGridView basketGrid = Grid();
    private TextBox barcodeInput = new() { PlaceholderText = "Adet* veya adet+ → barkod okutun...", Font = new Font(UiFonts.Family, 12f) };
    /// <summary>
    /// Starts at 1. The barcodeInput placeholder describes typing a count followed by * or + before
    /// scanning.
    /// </summary>
    private decimal pendingBarcodeQuantity = 1m;
    private TextBox productSearch = new() { PlaceholderText = "Ürün adı veya stok kodu..." };
    private Label saleSubtotal = new() { Text = "0,00 ₺", Font = new Font(UiFonts.Family, 12.5f, FontStyle.Bold), ForeColor = Ink, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
    private Label saleVatTotal = new() { Text = "0,00 ₺", Font = new Font(UiFonts.Family, 12.5f, FontStyle.Bold), ForeColor = Color.FromArgb(217, 106, 12), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
    private Label saleTotal = new() { Text = "0,00 ₺", Font = new Font(UiFonts.Family, 17f, FontStyle.Bold), ForeColor = Color.FromArgb(16, 47, 90), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true };
    /// <summary>
    /// The counts of basket and parkedSales decide the text and colour of the warning in the
    /// closing dialog.
    /// </summary>
    private List<BasketItem> basket = new();
    private List<ParkedSale> parkedSales = new();
    private FlowLayoutPanel pluBar = new() { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true, Padding = new Padding(8), BackColor = Color.FromArgb(246, 249, 254) };
    private List<Button> pluButtons = new();
    private Label pluPageLabel = new() { AutoSize = true, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Ink, Font = new Font(UiFonts.Family, 9f, FontStyle.Bold), Margin = new Padding(4, 10, 4, 0) };
    private Button pluPrevious = new() { Text = "◀", Width = 39, Height = 32 };
    private Button pluNext = new() { Text = "▶", Width = 39, Height = 32 };
    private ComboBox pluCategories = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Font = new Font(UiFonts.Family, 10.5f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(230, 241, 255), ForeColor = Color.FromArgb(16, 47, 90) };
    private Label fastHint = new() { Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 9f, FontStyle.Bold), ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft };

    public MainForm()
    {
        Text = "RALRANOR Veresiye | Cari • Stok • Hızlı Satış";
        MinimumSize = new Size(1000, 660);
        Size = new Size(1460, 900);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font(UiFonts.Family, 9.5f);
        BackColor = Color.FromArgb(244, 247, 251);
        // These are the only four entries a DropDownList lets the user pick. Setting SelectedIndex
        // to 0 makes "Borçlandır (+)" the default.
        tur.Items.AddRange(["Borçlandır (+)", "Alacaklandır (-)", "Tahsilat (-)", "Ödeme (+)"]);
        tur.SelectedIndex = 0;
        warningSoundEnabled = GetSetting("uyari_sesi", "1") != "0";
        warningSpeechEnabled = GetSetting("uyari_konusma", "1") != "0";
        // Double buffering here cuts flicker when the large grids and panels repaint.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        DoubleBuffered = true;
        BuildUi();
        ApplyPastelPalette();
        // This handler does nothing while the session is still active, so it costs one check every
        // 15 seconds.
        securitySessionTimer.Tick += (_, _) =>
        {
            if (AuthService.SessionIsActive())
                return;
            securitySessionTimer.Stop();
            RalranorDialogs.Show(this, "Hesabınız veya yetkileriniz değişti. Güvenlik için yeniden giriş yapın.", "RALRANOR Veresiye | Oturum Yenileme", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            // This flag must be set before Close(). It makes FormClosing skip both
            // TryLeaveSettings and the session dialog, mark the exit as a user switch, take a
            // backup and log out.
            passwordChangeForceLogout = true;
            Close();
        };
        securitySessionTimer.Start();
        // Routing for users without CARİ. BHS without SALES opens ShowBhsScreen after Shown. Any
        // SALES permission opens ShowMainScreen(true), so BHS together with SALES lands on the
        // sales screen. A user with neither adds no extra Shown handler.
        if (!AuthService.Can("CARİ"))
        {
            if (AuthService.Can("BHS") && !AuthService.Can("SALES"))
                Shown += (_, _) => ShowBhsScreen();
            else if (AuthService.Can("SALES"))
                Shown += (_, _) => ShowMainScreen(true);
        }
        // Because of the null-conditional access, a missing CurrentUser leaves the title ending in
        // "  |   ()".
        Text += $"  |  {AuthService.CurrentUser?.Name} ({AuthService.CurrentUser?.Role})";
        cariSearchDebounce.Tick += (_, _) =>
        {
            cariSearchDebounce.Stop();
            LoadCariler();
        };
        // Stop followed by Start restarts the 220 ms countdown, so only a pause in typing lets the
        // Tick handler fire.
        search.TextChanged += (_, _) =>
        {
            cariSearchDebounce.Stop();
            cariSearchDebounce.Start();
        };
        // The timers are stopped and disposed after the form has closed, so no Tick can reach a
        // form that is being torn down.
        FormClosed += (_, _) =>
        {
            securitySessionTimer.Stop();
            securitySessionTimer.Dispose();
            cariSearchDebounce.Dispose();
            stockNavigationMenu?.Dispose();
        };
        // The refreshingCustomers guard keeps SelectCari from running for each selection change
        // that a grid reload triggers itself.
        cariler.SelectionChanged += (_, _) => { if (!refreshingCustomers) SelectCari(); };
        // Double clicks on the header (RowIndex -1) are ignored. BeginInvoke opens the detail only
        // after the double-click event has finished.
        cariler.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) BeginInvoke(OpenCariDetail); };
        ContextMenuStrip cariMenu = new();
        cariMenu.Items.Add("Satış Yap (Cari Seç)", null, (_, _) => PrepareSaleForCustomer());
        cariMenu.Items.Add("Cari Kartını Aç", null, (_, _) => OpenCariDetail());
        cariMenu.Items.Add(new ToolStripSeparator());
        cariMenu.Items.Add("↶ Satış İadesi (Seçili Cari)", null, (_, _) => OpenSelectedCariSales(true));
        cariMenu.Items.Add("▤ Seçili Cari Satışları", null, (_, _) => OpenSelectedCariSales(false));
        // On a right-click, the row under the pointer is selected and made current first, so the
        // context-menu actions apply to that customer. Header cells, which have an index of -1,
        // are skipped.
        cariler.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                cariler.ClearSelection();
                cariler.Rows[e.RowIndex].Selected = true;
                cariler.CurrentCell = cariler.Rows[e.RowIndex].Cells[e.ColumnIndex];
                SelectCari();
            }
        };
        cariler.ContextMenuStrip = cariMenu;
        // Setting Handled and SuppressKeyPress stops the grid's own Enter behaviour of moving to
        // the next row, so Enter only opens the selected customer.
        cariler.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; OpenCariDetail(); } };
        from.ValueChanged += (_, _) => LoadHareketler();
        to.ValueChanged += (_, _) => LoadHareketler();
        // The list is loaded only after the form is visible. A customer is selected only if the
        // load left a current row.
        Shown += (_, _) =>
        {
            LoadCariler();
            if (cariler.Rows.Count > 0 && cariler.CurrentRow != null) SelectCari();
        };
        FormClosing += MainForm_FormClosing;
        ConfigureReminderTimer();
    }
    /// <summary>
    /// Decides whether and how the window may close. Once an exit is confirmed, confirmedExit makes
    /// any later close pass straight through.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (confirmedExit) return;
        // For ordinary closes, TryLeaveSettings can veto the close, for example while settings are
        // being edited. The check is skipped for a forced logout, a Windows shutdown and Task
        // Manager.
        if (!passwordChangeForceLogout && e.CloseReason is not CloseReason.WindowsShutDown and not CloseReason.TaskManagerClosing && !TryLeaveSettings()) { e.Cancel = true; return; }
        if (passwordChangeForceLogout)
        {
            // A forced logout counts as a user-switch request, and no dialog is shown.
            SwitchUserRequested = true;
            confirmedExit = true;
            if (!AutomaticBackup.CreateOnExit())
                RalranorDialogs.Show(this, "Kapanış yedeği alınamadı: " + AutomaticBackup.LastError, "RALRANOR Veresiye | Yedekleme Uyarısı", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            AuthService.Logout();
            return;
        }
        // On a Windows shutdown or Task Manager close, only the exit backup runs. Its result is
        // ignored and there is no dialog and no logout, so closing is never delayed by a prompt.
        if (e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing)
        {
            AutomaticBackup.CreateOnExit();
            return;
        }
        using Form dialog = new();
        dialog.Text = "RALRANOR | Oturum İşlemleri";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = false;
        dialog.MinimizeBox = false;
        dialog.ShowInTaskbar = false;
        dialog.ClientSize = new Size(660, 438);
        dialog.BackColor = Color.FromArgb(246, 249, 253);
        dialog.Font = new Font(UiFonts.Family, 10F);
        dialog.AutoScaleMode = AutoScaleMode.Dpi;
        Panel header = new() { Dock = DockStyle.Top, Height = 103, BackColor = Color.FromArgb(16, 47, 90) };
        header.Controls.Add(new Label { Text = "RALRANOR  •  OTURUM İŞLEMLERİ", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(UiFonts.Family, 21F, FontStyle.Bold), ForeColor = Color.White });
        dialog.Controls.Add(header);
        // The wording and colour switch to an orange-red warning when the basket or the parked
        // sales hold any items, so the user can go back before leaving.
        Label warning = new()
        {
            Text = basket.Count > 0 || parkedSales.Count > 0 ? "⚠  Açık veya park edilmiş sepetler var. Çıkış öncesinde işlemlerinizi kontrol edin." : "Bir sonraki işlemi seçin. Vazgeç ile çalışmaya devam edebilirsiniz.",
            Location = new Point(46, 122),
            Size = new Size(568, 72),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = basket.Count > 0 || parkedSales.Count > 0 ? Color.FromArgb(165, 63, 36) : Color.FromArgb(48, 67, 94),
            Font = new Font(UiFonts.Family, 11F)
        };
        Panel switchButton = PowerAction("Kullanıcı\r\nDeğiştir", "ralranor-power-green.png", Color.FromArgb(24, 139, 40), Color.FromArgb(18, 115, 33));
        switchButton.Location = new Point(27, 222);
        switchButton.Size = new Size(296, 111);
        Panel closeButton = PowerAction("Programı\r\nKapat", "ralranor-power-red.png", Color.FromArgb(196, 39, 51), Color.FromArgb(160, 22, 37));
        closeButton.Location = new Point(337, 222);
        closeButton.Size = new Size(296, 111);
        // Its DialogResult is Cancel, and it is also the dialog's CancelButton, so both a click
        // and the Esc key return Cancel.
        Button cancelButton = new() { Text = "↶  Vazgeç • Programa Dön", Location = new Point(179, 359), Size = new Size(300, 49), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(224, 233, 244), ForeColor = navy, Font = new Font(UiFonts.Family, 11F) };
        cancelButton.FlatAppearance.BorderSize = 1;
        cancelButton.FlatAppearance.BorderColor = Color.FromArgb(176, 195, 220);
        // The tiles are Panels, not Buttons, so they set the result themselves: Yes means switch
        // user and No means exit the program.
        switchButton.Click += (_, _) => { dialog.DialogResult = DialogResult.Yes; dialog.Close(); };
        closeButton.Click += (_, _) => { dialog.DialogResult = DialogResult.No; dialog.Close(); };
        dialog.Controls.AddRange([warning, switchButton, closeButton, cancelButton]);
        dialog.CancelButton = cancelButton;
        DialogResult result = dialog.ShowDialog(this);
        // Any result other than Yes or No cancels the close, including Cancel from the button,
        // from Esc or from the title-bar close. The user stays in the program.
        if (result is not DialogResult.Yes and not DialogResult.No) { e.Cancel = true; return; }
        SwitchUserRequested = result == DialogResult.Yes;
        // This is set before the backup and logout, so any FormClosing that follows returns at
        // once.
        confirmedExit = true;
        // A failed backup does not stop the exit. The user is told why, with the error text, and
        // pointed to a manual backup.
        if (!AutomaticBackup.CreateOnExit())
            RalranorDialogs.Show(this, "Güncel kapanış yedeği alınamadı.\n\n" + AutomaticBackup.LastError + "\n\nAyarlar > Sistem Kontrolü bölümünü açın ve Yedekleme ve Kurtarma sekmesinden elle yedek alın.", "RALRANOR Veresiye | Yedekleme Uyarısı", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        AuthService.Logout();
        // If the image file is missing, the picture box simply stays empty. Only an IOException
        // from reading it is caught.
        PictureBox PowerPicture(string name)
        {
            PictureBox picture = new() { Dock = DockStyle.Left, Width = 93, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Margin = new Padding(7), Cursor = Cursors.Hand };
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "Assets", name);
                if (File.Exists(path)) picture.Image = Image.FromFile(path);
            }
            catch (IOException) { }
            return picture;
        }
        // Builds one coloured tile with an icon on the left and two-line white text.
        Panel PowerAction(string text, string filename, Color bg, Color border)
        {
            Panel panel = new() { BackColor = bg, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
            PictureBox picture = PowerPicture(filename);
            Label label = new() { Text = text, Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 15F, FontStyle.Bold), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            // The Fill label is added before the Left picture. WinForms docks the control added
            // last first, so the picture takes the left edge and the label fills the rest.
            panel.Controls.Add(label); panel.Controls.Add(picture);
            // The label and the picture cover the panel: a click on them is the tile's click.
            label.Click += (_, e) => InvokeOnClick(panel, e); picture.Click += (_, e) => InvokeOnClick(panel, e);
            return panel;
        }
    }
    /// <summary>
    /// Shared setup for every list grid: read-only, one full row selected at a time, no blank
    /// new-row line, and columns stretched to fill the width.
    /// </summary>
    private static DataGridView Grid() => new() { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, RowHeadersVisible = false, AlternatingRowsDefaultCellStyle = new() { BackColor = Color.FromArgb(242, 247, 252) } };
    /// <summary>
    /// A primary button is navy with white text, and any other button is white with navy text. All
    /// of them get the same light border.
    /// </summary>
    private Button Btn(string label, EventHandler click, bool primary = false)
    {
        Button b = new() { Text = label, AutoSize = true, Height = 36, Padding = new Padding(12, 3, 12, 3), FlatStyle = FlatStyle.Flat, BackColor = primary ? navy : Color.White, ForeColor = primary ? Color.White : navy };
        b.FlatAppearance.BorderColor = Color.FromArgb(194, 205, 218);
        b.Click += click;
        return b;
    }
    private static FlowLayoutPanel Bar() => new() { Dock = DockStyle.Top, Height = 49, AutoScroll = true, WrapContents = false, Padding = new Padding(6) };
    private static Label Tag(string value) => new() { Text = value, AutoSize = true, Margin = new Padding(7, 10, 4, 0) };
    private static Panel Card() => new() { BackColor = Color.White, Dock = DockStyle.Fill, Padding = new Padding(12), Margin = new Padding(6) };
    private static Label Heading(string text) => new() { Text = text, Dock = DockStyle.Top, Height = 42, Font = new Font(UiFonts.Family, 12F, FontStyle.Bold), ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Width defaults to 118. The button has no border and 12-pixel rounded corners.
    /// </summary>
    private static Button Action(string text, Color color, EventHandler handler, int width = 118)
    {
        Button button = new() { Text = text, Width = width, Height = 37, Margin = new Padding(4), FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font(UiFonts.Family, 9F, FontStyle.Bold), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        RoundCorners(button, 12);
        button.Click += handler;
        return button;
    }
    private static FlowLayoutPanel Tools(int height = 48) => new() { Dock = DockStyle.Top, Height = height, AutoScroll = true, Padding = new Padding(0, 3, 0, 3), WrapContents = false, BackColor = Color.White };
    /// <summary>
    /// The caller's value label is restyled in place, so the field it came from stays the one whose
    /// text shows on the tile.
    /// </summary>
    private static Panel Stats(string icon, string title, Label value, Color color)
    {
        Panel panel = Card(); panel.BackColor = Color.FromArgb(246, 250, 255);
        Label iconLabel = new() { Text = icon, Width = 66, Dock = DockStyle.Left, ForeColor = color, Font = new Font("Segoe UI Symbol", 26F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
        Panel textPanel = new() { Dock = DockStyle.Fill, Padding = new Padding(9, 6, 0, 0) };
        value.Dock = DockStyle.Top; value.Height = 38; value.ForeColor = color; value.Font = new Font(UiFonts.Family, 18F, FontStyle.Bold);
        // With Dock set to Top, the title label added after value docks first and sits above it.
        // The bold number therefore appears under its title.
        textPanel.Controls.Add(value); textPanel.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 25, ForeColor = Ink, Font = new Font(UiFonts.Family, 10F, FontStyle.Bold) });
        // The text panel is added before the icon, so the icon is docked first on the left and the
        // text panel fills the remaining space.
        panel.Controls.Add(textPanel); panel.Controls.Add(iconLabel); return panel;
    }
    private static Panel Surface() => new() { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(6), Padding = new Padding(14) };
}
