/*
 * Holds sale-screen helpers for the basket, the cash and credit steps, the customer screen and
 * small grid and query helpers. The pickers are modal dialogs that return a value, or null when
 * cancelled, so callers go on only after the user confirms. ChooseSaleCustomer stores the picked
 * cariler id in preferredSaleCustomerId, and RefreshSelectedSaleCustomerBanner reads the name back
 * for that id. Money is kept in kuruş and quantities in thousandths, and both are shown with the
 * tr-TR culture.
 */
using System.Data;
using System.Globalization;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    // The VAT rates the schema allows on products and sale lines.
    private static readonly int[] AllowedVatRates = [0, 1, 10, 20];

    private partial record BasketItem
    {
        // Same rounding as basketSum: unit × quantity / 1000, half away from zero.
        internal long TotalCents => (long)decimal.Round((decimal)checked(UnitCents * QuantityMilli) / 1000m, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Columns bind by name: the column's Name, DataPropertyName and header text are all the given
    /// name, so a DataTable column of the same name fills it. FillWeight sets its share of the
    /// width, and sorting by header click is turned off.
    /// </summary>
    private static void AddGridColumn(DataGridView grid, string name, int weight, DataGridViewContentAlignment alignment, bool readOnly) =>
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, DataPropertyName = name, HeaderText = name, FillWeight = weight, ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = { Alignment = alignment } });

    /// <summary>
    /// Setting ThrowException to false stops the grid from raising a formatting or parse error as
    /// an exception.
    /// </summary>
    private static void SuppressGridDataError(object? sender, DataGridViewDataErrorEventArgs e) => e.ThrowException = false;

    // "" lists every active product; "(Kategorisiz)" those without a category.
    private static DataTable ActiveProductsForCategory(string category) => Db.Query(
        "SELECT id,kod,barkod,ad,birim,stok_milli FROM urunler WHERE aktif=1 AND (@k='' OR (@k='(Kategorisiz)' AND TRIM(COALESCE(kategori,''))='') OR kategori=@k) ORDER BY ad",
        ("@k", category));

    /// <summary>
    /// The business name comes from the firma setting, or RALRANOR Veresiye when none is set, and
    /// is joined to the title with a bullet.
    /// </summary>
    private string BusinessReportTitle(string title) => GetSetting("firma", "RALRANOR Veresiye") + " • " + title;

    // A second screen removed while the customer window is open closes it; otherwise the window
    // follows the screen's new bounds.
    private void HandleCustomerDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Nothing is done when the customer window was never opened or is already closed.
        if (customerScreen is null || customerScreen.IsDisposed) return;
        // The first non-primary screen is the target; when there are several secondary screens,
        // only the first one is used.
        var secondary = Screen.AllScreens.FirstOrDefault(s => !s.Primary);
        // When no second screen is left, the window is closed and the dashboard's device status is
        // refreshed at once to show it.
        if (secondary is null) { customerScreen.Close(); RefreshDashboardDeviceStatus(); return; }
        UiFonts.MoveToScreenAndFit(customerScreen, secondary);
        // After the move, the total's display is refitted to the new bounds, when a fit callback
        // has been set.
        customerScreenFitTotal?.Invoke();
    }

    /// <summary>
    /// Asks for the cash handed over and shows the change. Returns the tendered kuruş, or null
    /// when cancelled; confirming needs at least the total.
    /// </summary>
    private long? ConfirmCashTender(List<VatLine> lines)
    {
        // total is the sum of the lines' gross kuruş; tendered is set by Update on every edit and
        // is the value returned on confirm.
        long total = lines.Sum(x => x.Gross), tendered = 0;
        using var dialog = Modal("RALRANOR | Nakit Satış", 530, 370);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), RowCount = 5 };
        foreach (var height in new[] { 60, 40, 68, 72 }) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(new Label { Text = "GENEL TOPLAM: " + Money(total), Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 19, FontStyle.Bold) }, 0, 0);
        panel.Controls.Add(new Label { Text = "ALINAN NAKİT (₺)", Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 12, FontStyle.Bold) }, 0, 1);
        // The field starts at the exact total in tr-TR form, so confirming at once gives zero
        // change: 12345 kuruş shows as 123,45.
        var input = new TextBox { Dock = DockStyle.Fill, Text = (total / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")), Font = new Font(UiFonts.Family, 22, FontStyle.Bold) };
        panel.Controls.Add(input, 0, 2);
        NumericEntryUx.OnDialogShown(dialog, input);
        var change = new Label { Dock = DockStyle.Fill, ForeColor = Blue, Font = new Font(UiFonts.Family, 17, FontStyle.Bold) };
        panel.Controls.Add(change, 0, 3);
        // The OK button sets the result before closing, and this is the only path that makes
        // ShowDialog return OK.
        var ok = Action("✓ Nakit Satışı Onayla", Green, (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); }, 235);
        void Update()
        {
            // The amount is valid when the text parses as kuruş and covers the total. For a total
            // of 10000, 150,00 gives tendered 15000 and change 5000, while 99,99 is refused.
            bool valid = CashTenderAmount.TryParseCents(input.Text, out tendered) && tendered >= total;
            change.Text = valid ? "PARA ÜSTÜ: " + Money(tendered - total) : "Alınan tutar geçersiz veya toplamdan az";
            // The confirm button is enabled only while the amount is valid, so an OK result
            // carries a tendered amount of at least the total.
            change.ForeColor = valid ? Blue : Red; ok.Enabled = valid;
        }
        // Update runs on each edit and once now, so the change line and the button state match the
        // initial text.
        input.TextChanged += (_, _) => Update(); Update();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(ok); buttons.Controls.Add(Action("× Vazgeç", Ink, (_, _) => dialog.Close(), 120));
        panel.Controls.Add(buttons, 0, 4); dialog.Controls.Add(panel); dialog.AcceptButton = ok;
        // Any close other than OK, including Vazgeç, returns null.
        return dialog.ShowDialog(this) == DialogResult.OK ? tendered : null;
    }

    /// <summary>Customer picker for a credit sale. Returns the chosen id, or null.</summary>
    private int? SelectCustomerForCredit()
    {
        using var dialog = Modal("Veresiye satış için cari seç", 720, 560);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), RowCount = 3 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        var search = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "Cari adı veya telefon...", Font = new Font(UiFonts.Family, 12) };
        var grid = NewList();
        // The hidden ID column carries the cariler id that GridId reads from the selected row.
        Col(grid, "ID", "ID", 1); Col(grid, "Cari", "Cari", 60); Col(grid, "Telefon", "Telefon", 40);
        grid.Columns["ID"].Visible = false;
        int? chosen = null;
        // Choose does nothing when no row is selected; otherwise it records the id and closes the
        // dialog with OK.
        void Choose() { if (GridId(grid) is not int id) return; chosen = id; dialog.DialogResult = DialogResult.OK; dialog.Close(); }
        var choose = Action("✓ Cariyi Seç", Green, (_, _) => Choose(), 160); choose.Dock = DockStyle.Right;
        var buttons = new Panel { Dock = DockStyle.Fill }; buttons.Controls.Add(choose);
        root.Controls.Add(search, 0, 0); root.Controls.Add(grid, 0, 1); root.Controls.Add(buttons, 0, 2); dialog.Controls.Add(root);
        // Name and phone are matched as substrings of the trimmed search text, so an empty search
        // lists every customer whose name or phone is set. SQLite's LIKE ignores case only for
        // ASCII letters, so Turkish letters such as İ and ş match only in the same case.
        void Reload() => grid.DataSource = Db.Query("SELECT id AS ID,ad AS Cari,telefon AS Telefon FROM cariler WHERE ad LIKE @q OR telefon LIKE @q ORDER BY ad", ("@q", "%" + search.Text.Trim() + "%"));
        search.TextChanged += (_, _) => Reload(); grid.CellDoubleClick += (_, _) => Choose();
        // Enter picks the selected row. The first Reload fills the list before the dialog appears,
        // and focus goes to the search box once it is shown.
        dialog.AcceptButton = choose; Reload(); dialog.Shown += (_, _) => search.Focus();
        dialog.ShowDialog(this);
        // chosen stays null unless Choose ran, so closing the window returns null.
        return chosen;
    }

    private void ChooseSaleCustomer()
    {
        // A cancelled pick leaves the previous choice and the banner unchanged.
        if (SelectCustomerForCredit() is not int id) return;
        preferredSaleCustomerId = id;
        RefreshSelectedSaleCustomerBanner();
    }

    private void RefreshSelectedSaleCustomerBanner()
    {
        // The name is read from cariler each time, so a renamed customer shows its current name.
        var customer = preferredSaleCustomerId is int id ? Db.Query("SELECT ad FROM cariler WHERE id=@id", ("@id", id)) : null;
        // No selection, and an id that has no row in cariler, both show "Cari seçilmedi".
        selectedSaleCustomerBanner.Text = customer is { Rows.Count: > 0 } ? "Cari: " + customer.Rows[0]["ad"] : "Cari seçilmedi";
    }

    /// <summary>
    /// Asks for a basket line's new quantity: whole units, or kg with up to three decimals, never
    /// above the stock. Returns false when cancelled.
    /// </summary>
    private static class BasketQuantityDialog
    {
        /// <summary>
        /// current and available are in thousandths (1500 is 1.5), and quantity is returned in the
        /// same unit.
        /// </summary>
        internal static bool TryChoose(Form owner, string name, long current, long available, bool weighted, out long quantity, bool soundEnabled, bool speechEnabled)
        {
            quantity = 0;
            var turkish = CultureInfo.GetCultureInfo("tr-TR");
            using var dialog = RalranorSaleNotice.CreateBase(owner, "Miktar • " + name, 470, 270);
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 4 };
            foreach (var height in new[] { 40, 58, 40 }) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(new Label { Text = name, Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Ink }, 0, 0);
            // The current amount is shown with up to three decimals and a comma: 1500 becomes 1,5
            // and 2000 becomes 2.
            var input = new TextBox { Dock = DockStyle.Fill, Text = (current / 1000m).ToString("0.###", turkish), Font = new Font(UiFonts.Family, 18, FontStyle.Bold) };
            panel.Controls.Add(input, 0, 1); NumericEntryUx.OnDialogShown(dialog, input);
            panel.Controls.Add(new Label { Text = (weighted ? "Kg (en fazla 3 ondalık)" : "Adet (tam sayı)") + "  •  Stok: " + (available / 1000m).ToString("0.###", turkish), Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 10) }, 0, 2);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var ok = Action("✓ Uygula", Green, (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); }, 130);
            buttons.Controls.Add(ok); buttons.Controls.Add(Action("Vazgeç", Ink, (_, _) => dialog.Close(), 110));
            panel.Controls.Add(buttons, 0, 3); dialog.Controls.Add(panel); dialog.AcceptButton = ok;
            // The dialog is shown again after each warning with the typed text kept, so it can be
            // corrected. Only a parsable amount within stock leaves the loop with true.
            while (dialog.ShowDialog(owner) == DialogResult.OK)
            {
                // TryQuantityMilli is told whether the item is weighed, and the warning matches
                // the failed rule: whole units for counted items, up to three decimals for
                // kilograms.
                if (!TryQuantityMilli(input.Text, weighted, out quantity))
                    RalranorWarningDialog.Show(dialog, "Miktar Geçersiz", weighted ? "Kilogram için en fazla 3 ondalık hane girin." : "Adetli ürünlerde yalnızca tam sayı girilebilir.", soundEnabled);
                else if (quantity > available)
                    RalranorWarningDialog.Show(dialog, "Stok Yetersiz", name + " için istenen miktarda stok yok.", soundEnabled, "Stok yetersiz", speechEnabled);
                else return true;
            }
            // Vazgeç or closing the window ends the loop with false.
            return false;
        }
    }
}
