using System.Data;
using System.Globalization;
using RALRANOR.Veresiye.Reports;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    // Report centre cards: each opens the screen that already serves it.
    void ShowDailySales() => ShowReportWindow(0, this);
    void ShowMonthlySales() => ShowReportWindow(1, this);
    void ShowCashReport() => ShowReportWindow(2, this);
    void ShowSalesDetail() => ShowReportWindow(3, this);
    void ShowProductSales() => ShowReportWindow(4, this);
    void ShowProfitCost() => ShowReportWindow(5, this);
    void ShowCariBalance() => OpenCariReport();
    void ShowStockReport() => ShowStockScreen();
    void ShowStockMovements() => new MovementForm().Show(this);
    void ShowStockAudit() => OpenStockCountComparison();
    void ShowCriticalStockReport() => OpenRestockSuggestions();
    void ShowChangedPriceTagsReport() => OpenChangedShelfLabels();
    void ShowCashReconciliationReport() => OpenDailyCashReconciliation();
    void ShowActivityLog() => OpenRetailActivityHistory();
    void ShowBackupIntegrity() => OpenBackupIntegrityCheck();
    void ShowScaleTransactionReport() => ShowDeviceActivityReport("TERAZI_TEST", "Terazi İşlemleri • TEST", false);
    void ShowScaleIssueReport() => ShowDeviceActivityReport("TERAZI_TEST", "Terazi İptal / Hata • TEST", true);
    void ShowKgProductSalesReport() => ShowKgSalesReport();
    void ShowPosTransactionReport() => ShowDeviceActivityReport("POS_TEST", "POS İşlemleri • TEST", false);
    void ShowPosIssueReport() => ShowDeviceActivityReport("POS_TEST", "POS İptal / Hata • TEST", true);
    void ShowPosEndOfDayReport() => ShowPosTestDailySummary();
    void ShowSalesReturnHistory() => ShowSalesList(false);
    void ShowSalesAudit() => ShowFinanceAudit();

    // The table and summary of the report window last loaded.
    DataTable? activeTable;
    ReportsService.Totals? totals;
    static readonly CultureInfo RetailTurkish = CultureInfo.GetCultureInfo("tr-TR");
    static readonly Color Sage = Color.FromArgb(58, 125, 86), Rust = Color.FromArgb(176, 67, 30);
    readonly I18n _i18n = new();

    /// <summary>A cash entry can post to a customer account, so the customer list is reloaded.</summary>
    void MarkDataChanged() => LoadCariler();

    /// <summary>Runs a UI change on the control's own thread.</summary>
    static void Ux(Action change, Control control) { if (control.InvokeRequired) control.Invoke(change); else change(); }

    void PrintTable(string title, DataTable rows) => PrintReport(rows, title, DateTime.Today, DateTime.Today);

    /// <summary>
    /// Shows a ready table with its note, Excel export and print. With open, a double click or the
    /// button passes the first cell of the selected row as an id.
    /// </summary>
    void ShowRetailTable(string title, DataTable table, string note, Action<int>? open = null)
    {
        using var dialog = Modal(title, 1100, 680);
        var grid = Grid(); GridTheme(grid); grid.Dock = DockStyle.Fill; BindReportGrid(grid, table, false);
        var info = new Label { Text = $"{note}   •   {table.Rows.Count} satır", Dock = DockStyle.Top, Height = 48, ForeColor = Ink, Padding = new Padding(12, 0, 12, 0), TextAlign = ContentAlignment.MiddleLeft };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 8, 0) };
        actions.Controls.Add(Action("× Kapat", Color.FromArgb(92, 108, 135), (_, _) => dialog.Close(), 99));
        actions.Controls.Add(Action("⎙ Yazdır / PDF", Ink, (_, _) => Safe(() => PrintReport(table, title, DateTime.Today, DateTime.Today)), 155));
        actions.Controls.Add(Action("↓ Excel (.xlsx)", Green, (_, _) => Safe(() => ExportReportXlsx(table, title, DateTime.Today, DateTime.Today)), 136));
        if (open is not null)
        {
            void OpenSelected() { if (int.TryParse(grid.CurrentRow?.Cells[0].Value?.ToString(), out var id)) open(id); }
            actions.Controls.Add(Action("▣ Seçileni Aç", Blue, (_, _) => Safe(OpenSelected), 130));
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Safe(OpenSelected); };
        }
        dialog.Controls.Add(grid); dialog.Controls.Add(info); dialog.Controls.Add(actions);
        dialog.ShowDialog(this);
    }

    /// <summary>Scrolls the report list so the section starts at the top.</summary>
    static void ScrollReportSectionIntoView(Control section)
    {
        if (section.Parent is { Parent: ScrollableControl scroll } stack) scroll.AutoScrollPosition = new Point(0, section.Top + stack.Top - scroll.AutoScrollPosition.Y);
    }

    /// <summary>Lays the new screen out at its final size before it is first shown.</summary>
    static void PrepareScreenForFirstPaint(Control screen) => screen.PerformLayout();

    /// <summary>Asks for a backup password; with confirm it must be typed twice. Null when cancelled.</summary>
    string? RequestBackupPassword(bool confirm)
    {
        using var form = Modal("Yedek Parolası", 480, 300);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
        var password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Yedek parolası" };
        var repeat = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Yedek parolası tekrar", Visible = confirm };
        layout.Controls.Add(Caption("Parolalı tam yedeğin parolasını girin."), 0, 0); layout.Controls.Add(password, 0, 1); layout.Controls.Add(repeat, 0, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Height = 50 };
        buttons.Controls.Add(Action("✓ Tamam", Green, (_, _) =>
        {
            if (password.Text.Length == 0) { RalranorDialogs.Show("Parola boş olamaz.", "RALRANOR"); return; }
            if (confirm && password.Text != repeat.Text) { RalranorDialogs.Show("Parolalar eşleşmiyor.", "RALRANOR"); return; }
            form.DialogResult = DialogResult.OK;
        }, 110));
        buttons.Controls.Add(Action("× İptal", Ink, (_, _) => form.DialogResult = DialogResult.Cancel, 100));
        layout.Controls.Add(buttons, 0, 3); form.Controls.Add(layout); form.AcceptButton = (Button)buttons.Controls[0];
        return form.ShowDialog(this) == DialogResult.OK ? password.Text : null;
    }
}
