/*
 * Builds the stock management screen in two layers. BuildLegacyStockManagerPanel creates the
 * product grid, the search, category and critical-stock filters, the menu buttons and two context
 * menus. Each filter change reloads the grid through InventoryRows, FilterStockCategory and
 * InventoryDisplay. BuildStockManagerPanel builds that legacy panel first, lifts its search row,
 * grid and buttons out by their position in each parent's Controls collection, and re-hosts them
 * with summary cards, a product preview card and a toolbar. The two layers are joined by the
 * onReloaded callback, the StockListState and StockPageState objects, and the MainForm fields
 * selectingRow, pluSetNo, reloadStockList and bulkGeneration.
 */
using System.Data;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns a Panel whose only child is the workspace table, and BuildStockManagerPanel relies
    /// on that layout. onReloaded runs after every full refresh, after search text changes and
    /// after a double-click edit, so the host can update views that depend on the stock list.
    /// </summary>
    private Control BuildLegacyStockManagerPanel(Action? onReloaded = null)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        // The three rows hold a 62 px title, a 56 px search row and the grid, which takes all
        // remaining height.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(10, 8, 10, 10), BackColor = Color.White };
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.Controls.Add(new Label { Text = "▣  Stok Yönetimi   •   Ürünler, stok hareketleri ve raporlar", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Font = new Font(UiFonts.Family, 14, FontStyle.Bold), ForeColor = Ink }, 0, 0);
        FlowLayoutPanel menuButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8, 4, 8, 8), BackColor = Color.White };
        // Keeps every menu button between 92 and 154 px wide. A 200 px client width gives min(154,
        // 164) = 154, and a 110 px client width gives 74, which is raised to 92.
        menuButtons.SizeChanged += (_, _) => { foreach (Control child in menuButtons.Controls) child.Width = Math.Max(92, Math.Min(154, menuButtons.ClientSize.Width - 36)); };
        Button? moreButton = null;
        Button? excelButton = null;
        TextBox query = new TextBox { PlaceholderText = "Ürün adı / barkod / stok kodu / kategori ara", Font = new Font(UiFonts.Family, 12), Dock = DockStyle.Fill };
        CheckBox onlyLow = new CheckBox { Text = "Yalnız kritik stok", AutoSize = true, ForeColor = Red, Margin = new Padding(9, 10, 5, 0) };
        ComboBox categoryPicker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190, Font = new Font(UiFonts.Family, 9), FlatStyle = FlatStyle.Flat };
        DataGridView grid = NewList();
        // The stock list's state and handlers live in StockListState; the helpers below use it.
        StockListState state = new() { owner = this, menuButtons = menuButtons, query = query, onlyLow = onlyLow, categoryPicker = categoryPicker, grid = grid, onReloaded = onReloaded! };
        // Button creation is delegated to the shared state. After each call the state's moreButton
        // and excelButton values are copied back into the locals.
        void Menu(string text, Color color, EventHandler action) { state.AddMenuButton(text, color, action); moreButton = state.moreButton; excelButton = state.excelButton; }
        // Each handler below acts only when GridId yields an int for the grid.
        int? SelectedId() => GridId(grid);
        // The pipeline first queries rows with the search text and the critical-only flag, then
        // narrows them to the picked category's text, then shapes them for display. The whole
        // reassignment runs inside PreserveGrid.
        void ToggleRefresh() => PreserveGrid(grid, () => grid.DataSource = InventoryDisplay(FilterStockCategory(InventoryRows(query.Text, onlyLow.Checked), categoryPicker.SelectedItem?.ToString()!)));
        // selectingRow is raised while the picker is refilled so the SelectedIndexChanged and
        // TextChanged handlers skip their refreshes. The finally block lowers it again even if
        // filling throws.
        void UpdateItemCategoryPicker() { selectingRow = true; try { state.FillCategoryPicker(); } finally { selectingRow = false; } }
        // The picker is refilled before the grid reloads so the category filter reads the current
        // list. onReloaded runs last, after the grid holds fresh rows.
        void RefreshAll() { UpdateItemCategoryPicker(); ToggleRefresh(); onReloaded?.Invoke(); }
        // pluSetNo follows the selected product's PLU number; 0 means it has none.
        grid.SelectionChanged += (_, _) => pluSetNo = int.TryParse(grid.CurrentRow?.Cells["PLU"].Value?.ToString(), out int n) ? n : 0;
        // Column names such as "ID", "Ürün", "PLU" and "Kritik" are looked up by name in the
        // handlers below and in BuildStockManagerPanel, so renaming one breaks those lookups.
        Col(grid, "ID", "ID", 1);
        Col(grid, "Stok Kodu", "Stok Kodu", 14);
        Col(grid, "Barkod", "Barkod", 16);
        Col(grid, "Ürün", "Ürün Adı", 29);
        Col(grid, "Kategori", "Kategori", 16);
        Col(grid, "Stok", "Mevcut", 10, DataGridViewContentAlignment.MiddleRight);
        Col(grid, "Satış Fiyatı", "KDV Dahil Fiyat", 16, DataGridViewContentAlignment.MiddleRight);
        Col(grid, "KDV", "KDV", 9, DataGridViewContentAlignment.MiddleCenter);
        Col(grid, "PLU", "PLU", 6, DataGridViewContentAlignment.MiddleCenter);
        Col(grid, "Kritik", "Uyarı", 11, DataGridViewContentAlignment.MiddleLeft);
        // The ID column is hidden, but it stays in the grid's columns.
        grid.Columns["ID"]!.Visible = false;
        grid.RowTemplate.Height = 35;
        grid.ColumnHeadersHeight = 37;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // Shows the full product name as a tooltip for the product column only, because long names
        // may be cut off by the column width.
        grid.CellToolTipTextNeeded += (_, e) => { if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "Ürün") e.ToolTipText = grid.Rows[e.RowIndex].Cells["Ürün"].Value?.ToString(); };
        // Paints alternating row backgrounds before the cells are drawn, light blue for even rows
        // and white for odd rows. A 1 px separator line is drawn along each row's bottom edge.
        grid.RowPrePaint += (_, e) => { e.Graphics.FillRectangle(new SolidBrush(e.RowIndex % 2 == 0 ? Color.FromArgb(249, 252, 255) : Color.White), e.RowBounds); e.Graphics.DrawLine(new Pen(Color.FromArgb(226, 235, 250)), e.RowBounds.Left, e.RowBounds.Bottom - 1, e.RowBounds.Right, e.RowBounds.Bottom - 1); };
        // Header cells and row headers have negative indexes and are skipped. In the warning
        // column, text containing "Kritik" is painted red, otherwise text containing "YOK" is
        // painted orange, and anything else is green. "Kritik" is checked first, so it wins if
        // both words appear.
        grid.CellFormatting += (_, e) => { if (e.RowIndex < 0 || e.ColumnIndex < 0) return; var c = grid.Rows[e.RowIndex].Cells[e.ColumnIndex]; c.Style.SelectionBackColor = Color.FromArgb(208, 229, 255); c.Style.SelectionForeColor = Ink; if (grid.Columns[e.ColumnIndex].Name == "Kritik") { var text = c.Value?.ToString() ?? ""; c.Style.ForeColor = text.Contains("Kritik") ? Red : text.Contains("YOK") ? Orange : Green; c.Style.Font = new Font(UiFonts.Family, 10, FontStyle.Bold); } };
        // The dialog is modal, so the refresh waits until it closes. The refresh is skipped if the
        // form has been disposed or hidden in the meantime.
        Menu("＋ Ürün Ekle", Green, (_, _) => { using var f = new ProductForm(0, false); f.ShowDialog(this); if (!IsDisposed && Visible) RefreshAll(); });
        Menu("✎ Düzenle", Blue, (_, _) => { if (SelectedId() is int id) { using var f = new ProductForm(id, false); f.ShowDialog(this); if (!IsDisposed && Visible) RefreshAll(); } });
        Menu("↕ Stok Giriş/Çıkış", Orange, (_, _) => { if (SelectedId() is int id) { using var f = new StockMoveForm(id); f.ShowDialog(this); if (!IsDisposed && Visible) RefreshAll(); } });
        // The form opens non-modally, so no refresh follows.
        Menu("🛒 Satışa Ekle", Green, (_, _) => { if (SelectedId() is int id) new ProductForm(id, true).Show(this); });
        Menu("⚙ Kategoriler", Ink, (_, _) => { using var f = new CategoryManagerForm(); f.ShowDialog(this); if (!IsDisposed && Visible) RefreshAll(); });
        Menu("◷ Hareket Geçmişi", Blue, (_, _) => new MovementForm().Show(this));
        Menu("▥ Kategori Raporu", Orange, (_, _) => new CategoryReportForm().Show(this));
        Menu("▤ Stok Sayım", Color.FromArgb(92, 57, 194), (_, _) => { using var f = new StockCountForm(); f.ShowDialog(this); if (!IsDisposed && Visible) RefreshAll(); });
        Menu("⇄ Sayım Karşılaştırma", Color.FromArgb(0, 128, 155), (_, _) => new StockCountComparisonForm().Show(this));
        // If CheckPathRequired returns false or the answer is not Yes, only the finance export
        // runs. On Yes the path is checked again, and the filtered rows are read once, using the
        // critical flag and search text but not the category picker. Those rows then feed both the
        // Excel export and the printout after the finance export.
        Menu("↓ Excel / Yazdır", Color.FromArgb(38, 68, 108), (_, _) => { if (!CheckPathRequired("Stok listesi dışa aktarma", Path.Combine(AppData.Root, "exports")) || MessageBox.Show("Finans Excel’e (Mevcut Stok, Sipariş Listesi, Maliyet / Kar Marjı) ve Genel Maliyet Dökümü'ne ek olarak filtreli stok listesini de yazdıralım mı? (Hayır = yalnız diğer dışa aktarımlar)", "Stok", MessageBoxButtons.YesNo) != DialogResult.Yes) { ExportAction("Finans Excel’e Aktar (Mevcut Stok · Sipariş Listesi · Maliyet / Kar Marjı · Genel Maliyet Dökümü)", Services.FinanceTemplateService.Export); return; } if (!CheckPathRequired("Finans Excel’e (Mevcut Stok, Sipariş Listesi, Maliyet / Kar Marjı) ve Genel Maliyet Dökümü’ne aktarma", Path.Combine(AppData.Root, "exports"))) return; var rows = Db.InventoryItems(onlyLow.Checked, query.Text); ExportAction("Finans Excel’e (Mevcut Stok, Sipariş Listesi, Maliyet / Kar Marjı) ve Genel Maliyet Dökümü’ne Aktar", () => Services.FinanceTemplateService.Export()); ExportAction("Filtreli Stok Listesi Excel’e Aktar", () => Export("Stok Listesi", rows)); PrintTable("Filtreli Stok Listesi", rows); });
        // Secondary actions, which the "Diğer İşlemler" button opens as a popup.
        ContextMenuStrip extras = new ContextMenuStrip();
        // The archive call runs inside RunWithServiceClosed, and the list refreshes afterwards.
        extras.Items.Add("▣ Seçili Ürünü Arşivle", null, (_, _) => { if (SelectedId() is int id) { RunWithServiceClosed(() => Db.ArchiveProduct(id)); RefreshAll(); } });
        // The list refreshes only when the archive dialog returns OK.
        extras.Items.Add("↩ Arşivdekiler", null, (_, _) => { using var f = new ArchivedProductsForm(); if (f.ShowDialog(this) == DialogResult.OK) RefreshAll(); });
        extras.Items.Add(new ToolStripSeparator());
        extras.Items.Add("⎙ Liste Yazdır", null, (_, _) => PrintTable("Filtreli Stok Listesi", Db.InventoryItems(onlyLow.Checked, query.Text)));
        // The suggested file name carries today's date in yyyy-MM-dd form. The report is written
        // inside RunWithServiceClosed, and only after the save dialog returns OK.
        extras.Items.Add("↓ Kategori Excel Raporu", null, (_, _) => { if (!CheckPathRequired("Kategori raporunu dışa aktarma", Path.Combine(AppData.Root, "exports"))) return; using SaveFileDialog save = new() { FileName = $"Kategori_Urun_Raporu_{DateTime.Now:yyyy-MM-dd}.xlsx", Filter = "Excel dosyası|*.xlsx", InitialDirectory = Path.Combine(AppData.Root, "exports") }; if (save.ShowDialog() == DialogResult.OK) RunWithServiceClosed(() => ExcelReportService.ExportCategoryReport(save.FileName)); });
        // The barcode is passed as a callback rather than a value, while the label info is read
        // immediately.
        extras.Items.Add("▥ Barkod Etiketi Yazdır", null, (_, _) => { if (SelectedId() is int id) LabelPrinting.Print(id, () => Db.LabeledBarcode(id), Db.ProductLabelInfo(id)); });
        // The list refreshes after this dialog whatever result it returns.
        extras.Items.Add("▣ Etiket Tasarım Merkezi (TEST)", null, (_, _) => { using var f = new LabelTemplateStudioForm(SelectedId()); f.ShowDialog(this); RefreshAll(); });
        extras.Items.Add("🖼 Toplu Ürün Görselleri (Önizlemeli)", null, (_, _) => { using var f = new BatchImageManagerForm(); if (f.ShowDialog(this) == DialogResult.OK) RefreshAll(); });
        extras.Items.Add("⚠ Kritik Stok / Sipariş Önerisi", null, (_, _) => new ReplenishmentForm().Show(this));
        // Lists active products whose sale price is null or zero. Stock is stored in thousandths,
        // so a stok_milli of 2500 shows as 2.5. An empty result shows a message instead of a
        // printout.
        extras.Items.Add("₺ Fiyatsız Ürünler", null, (_, _) => { var rows = Db.Query("SELECT p.id '0',p.ad 'ÜRÜN ADI',p.barkod 'BARKOD',p.stok_milli/1000.0 'STOK' FROM urunler p WHERE p.aktif=1 AND (p.satis_kurus IS NULL OR p.satis_kurus=0) ORDER BY p.ad"); if (rows.Rows.Count == 0) MessageBox.Show("Tüm ürünlerin satış fiyatı var.", "RALRANOR Veresiye"); else PrintTable("Fiyatsız Ürünler", rows); });
        extras.Items.Add("% Toplu Satış Fiyatı Güncelle", null, (_, _) => new BulkPriceForm(query.Text).Show(this));
        extras.Items.Add("▥ Fiyatı Değişen Raf Etiketleri", null, (_, _) => { string categories = Db.Scalar("SELECT group_concat(deger,'\u001f') FROM ayarlar WHERE anahtar='price_change_label_categories'")?.ToString() ?? ""; string[] allowed = categories.Split('\u001f', StringSplitOptions.RemoveEmptyEntries); DataRow[] rows = Db.PriceChangeReviewRows().Where(r => allowed.Length == 0 || allowed.Contains(r["KATEGORİ"]?.ToString() ?? "")).ToArray(); if (rows.Length == 0) { MessageBox.Show("Seçili kategorilerde yeni '3 ay içinde fiyatı değişenler' bulunmuyor.", "RALRANOR Veresiye"); return; } bool first = BarcodeTemplateExporter.Export(rows, "price_change_label", true); if (first && MessageBox.Show("'Fiyatı Değişen Ürünler' raf etiketleri hazırlandı.\n\nTest baskısını hemen açalım mı?", "Fiyat Değişim Etiketi", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) BarcodeTemplateExporter.TestPrint(rows, "price_change_label"); });
        extras.Items.Add("⌂ Ana Sayfa", null, (_, _) => ShowHome());
        // Opens the popup below the button, or at most menu height + 4 down, and shifts it left so
        // the right edges line up. A 220 px menu on a 154 px button opens at x = -66. A menu
        // narrower than the button opens at x = 0.
        Menu("⋯ Diğer İşlemler", Color.FromArgb(102, 120, 150), (sender, _) => { if (sender is Control c) { int y = Math.Min(c.Height, extras!.Height + 4); extras.Show(c, -Math.Max(0, extras.Width - c.Width), y); } });
        ContextMenuStrip stockRowMenu = new ContextMenuStrip();
        ToolStripItem editMenuItem = stockRowMenu.Items.Add("✎ Ürünü Düzenle");
        editMenuItem.Click += (_, _) => { if (SelectedId() is int id) { using var f = new ProductForm(id, false); f.ShowDialog(this); if (!IsDisposed && Visible) RefreshAll(); } };
        ToolStripItem pluAddItem = stockRowMenu.Items.Add("＋ Fotoğraflı PLU'ya Ekle");
        // The product is added only when a row is selected, EnsurePluSetForSelection succeeds and
        // AddToPluSet returns true. On success the PLU products and the grid reload, but the
        // category picker does not.
        pluAddItem.Click += (_, _) => { if (SelectedId() is int id && EnsurePluSetForSelection() && Db.AddToPluSet(pluSetNo, id)) { PopulatePluProducts(); ToggleRefresh(); } };
        ToolStripItem pluRemoveItem = stockRowMenu.Items.Add("× Fotoğraflı PLU'dan Kaldır");
        // Removes the product from the set in pluSetNo, which the SelectionChanged handler keeps
        // matched to the selected row's PLU value.
        pluRemoveItem.Click += (_, _) => { if (SelectedId() is int id) { Db.RemoveFromPluSet(pluSetNo, id); PopulatePluProducts(); ToggleRefresh(); } };
        stockRowMenu.Items.Add(new ToolStripSeparator());
        ToolStripItem inactiveItem = stockRowMenu.Items.Add("◯ Ürünü Pasife Al");
        inactiveItem.Click += (_, _) => { if (SelectedId() is int id) { Db.SetProductInactive(id, true); RefreshAll(); } };
        ToolStripItem activeItem = stockRowMenu.Items.Add("✓ Ürünü Aktif Et");
        activeItem.Click += (_, _) => { if (SelectedId() is int id) { Db.SetProductInactive(id, false); RefreshAll(); } };
        ToolStripItem deleteItem = stockRowMenu.Items.Add("× Sil (Güvenli Arşivle)");
        deleteItem.Click += (_, _) => { if (SelectedId() is int id && MessageBox.Show("Seçili ürün arşivlenecek. Önceki fatura ve stok geçmişi korunacak; ürün sipariş önerisinden ve normal satış listesinden çıkar. Devam edilsin mi?", "Güvenli arşivle", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { RunWithServiceClosed(() => Db.ArchiveProduct(id)); RefreshAll(); } };
        // Every row action is enabled only while a product id is selected, so an empty grid opens
        // the menu with every row action disabled.
        stockRowMenu.Opening += (_, _) => { bool working = SelectedId() is not null; editMenuItem.Enabled = pluAddItem.Enabled = pluRemoveItem.Enabled = inactiveItem.Enabled = activeItem.Enabled = deleteItem.Enabled = working; };
        // A right-click first selects the clicked row, so the context menu acts on that row. The
        // current cell is placed in column 1 because column 0 (ID) is hidden, and WinForms rejects
        // an invisible current cell.
        grid.CellMouseDown += (_, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) { grid.ClearSelection(); grid.Rows[e.RowIndex].Selected = true; grid.CurrentCell = grid.Rows[e.RowIndex].Cells[1]; } };
        grid.ContextMenuStrip = stockRowMenu;
        // Increments the shared bulkGeneration counter when the grid is disposed.
        grid.Disposed += (_, _) => { bulkGeneration++; };

        // The search row splits into a text box that takes the free width, a 195 px category
        // picker and a 150 px checkbox.
        TableLayoutPanel top = new() { Dock = DockStyle.Fill, ColumnCount = 3 };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 195));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        query.Margin = new Padding(3, 7, 7, 7);
        categoryPicker.Dock = DockStyle.Fill;
        categoryPicker.Margin = new Padding(3, 7, 3, 7);
        top.Controls.Add(query, 0, 0);
        top.Controls.Add(categoryPicker, 1, 0);
        top.Controls.Add(onlyLow, 2, 0);
        table.Controls.Add(top, 0, 1);
        table.Controls.Add(grid, 0, 2);
        // The left column stacks the 255 px dashboard above the menu panel, which fills the rest.
        // The order controls are added in fixes their Controls indexes.
        TableLayoutPanel main = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.FromArgb(239, 245, 254), Padding = new Padding(5, 6, 3, 6) };
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 255));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.Controls.Add(BuildStockDashboardSide(), 0, 0);
        TableLayoutPanel menuPanel = new() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = Color.White, Margin = new Padding(3, 4, 3, 3) };
        menuPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        menuPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        menuPanel.Controls.Add(Heading("⚙  İşlem Menüsü"), 0, 0);
        menuPanel.Controls.Add(menuButtons, 0, 1);
        main.Controls.Add(menuPanel, 0, 1);
        // The 320 px left column holds main and the right column holds table. main is added first,
        // so it is Controls[0] and table is Controls[1].
        TableLayoutPanel workspace = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White };
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        workspace.Controls.Add(main, 0, 0);
        workspace.Controls.Add(table, 1, 0);
        panel.Controls.Add(workspace);
        // Search changes refresh the grid and notify the host. Changes made while selectingRow is
        // raised are skipped.
        query.TextChanged += (_, _) => { if (!selectingRow) { ToggleRefresh(); onReloaded?.Invoke(); } };
        // The critical-only toggle reloads only the grid and does not call onReloaded.
        onlyLow.CheckedChanged += (_, _) => ToggleRefresh();
        categoryPicker.SelectedIndexChanged += (_, _) => { if (!selectingRow) ToggleRefresh(); };
        // The picker is filled with selectingRow raised, so the handler just attached to it does
        // not fire a refresh.
        UpdateItemCategoryPicker();
        grid.CellDoubleClick += (_, _) => { if (SelectedId() is int id) { using var f = new ProductForm(id, false); f.ShowDialog(this); if (!IsDisposed && Visible) RefreshAll(); onReloaded?.Invoke(); } };
        // Exposes this panel's RefreshAll to the rest of MainForm. Each build of the panel
        // replaces the previous delegate.
        reloadStockList = RefreshAll;
        // This first load runs before the caller has wired its own callback. Its onReloaded call
        // still executes, but in BuildStockManagerPanel refreshStockSummary is still null at that
        // point, so nothing happens.
        RefreshAll();
        return panel;
    }

    /// <summary>
    /// Stok / ürün yönetimi görünümü: üstte özet kartları (Toplam Ürün / Stokta Olan /
    /// Stok Altında / Stokta Olmayan / Toplam Stok Değeri), ortada ürün listesi, sağda seçili
    /// ürün bilgisi (fotoğraf + alanlar), altta işlem çubuğu. Liste, arama satırı ve işlem
    /// butonları eski stok ekranından (LegacyStockManagerPanel) alınır.
    /// </summary>
    private Control BuildStockManagerPanel()
    {
        // Builds one summary card from an icon label docked left and a two-row text table (45%
        // caption, 55% value). The caller supplies the value label, so it can update the number
        // later. The icon is added after the fill table; WinForms docks in reverse z-order, so the
        // left dock is resolved first and the text takes the remaining space.
        Control Stat(string label, string symbol, Label value, Color color, Color tint)
        {
            Panel card = new() { Dock = DockStyle.Fill, BackColor = tint, Padding = new Padding(12, 6, 8, 6), Margin = new Padding(4) };
            Label icon = new() { Dock = DockStyle.Left, Width = 48, Text = symbol, Font = new Font(UiFonts.Family, 21, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = color };
            TableLayoutPanel text = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = new Padding(0, 5, 0, 5) };
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            text.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = color, Font = new Font(UiFonts.Family, 9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = Padding.Empty }, 0, 0);
            value.Dock = DockStyle.Fill;
            value.ForeColor = color;
            value.Font = new Font(UiFonts.Family, 16, FontStyle.Bold);
            value.Margin = Padding.Empty;
            value.AutoEllipsis = true;
            value.TextAlign = ContentAlignment.MiddleLeft;
            text.Controls.Add(value, 0, 1);
            card.Controls.Add(text);
            card.Controls.Add(icon);
            return card;
        }

        // Declared before the legacy panel is built so its onReloaded lambda can capture the
        // variable. The real delegate is assigned near the end of the method.
        Action? refreshStockSummary = null;
        // 1) Veri kaynağı: eski stok ekranı; arama satırı, liste ve işlem butonları yeni görünüme taşınır.
        TableLayoutPanel horizontalWorkspace = (TableLayoutPanel)BuildLegacyStockManagerPanel(() => refreshStockSummary?.Invoke()).Controls[0];
        TableLayoutPanel leftActions = (TableLayoutPanel)horizontalWorkspace.Controls[0];
        TableLayoutPanel mainTable = (TableLayoutPanel)horizontalWorkspace.Controls[1];
        TableLayoutPanel topPanel = (TableLayoutPanel)mainTable.Controls[1];
        DataGridView grid = (DataGridView)mainTable.Controls[2];
        TableLayoutPanel menuRoot = (TableLayoutPanel)leftActions.Controls[1];
        FlowLayoutPanel oldAdapter = (FlowLayoutPanel)menuRoot.Controls[1];

        // The controls are detached from their old parents so they can be placed on the new page.
        // Their event handlers and the legacy closures stay attached to them.
        mainTable.Controls.Remove(topPanel);
        mainTable.Controls.Remove(grid);
        menuRoot.Controls.Remove(oldAdapter);

        // 2) Üretim görünümü: stabil veri kaynağı, belirgin kartlar ve daha okunaklı tablo.
        TableLayoutPanel page = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(244, 248, 255),
            Padding = new Padding(12, 8, 12, 8),
            ColumnCount = 1,
            RowCount = 5
        };
        // The page rows hold a 47 px title, 92 px cards, a 58 px search row, the body with all
        // remaining height and an 80 px toolbar.
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 47));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));

        Label title = new()
        {
            Dock = DockStyle.Fill,
            Text = "⬡  STOK / ÜRÜN YÖNETİMİ     •     Ürün tanımlama, stok takibi, fiyat ve kategori yönetimi",
            Font = new Font(UiFonts.Family, 14.5f, FontStyle.Bold),
            ForeColor = Ink,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        page.Controls.Add(title, 0, 0);

        TableLayoutPanel summary = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            BackColor = page.BackColor
        };
        // Five equal 20% columns, one for each summary card.
        for (int i = 0; i < 5; i++) summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        Label totalLabel = new Label();
        Label availableLabel = new Label();
        Label lowLabel = new Label();
        Label emptyLabel = new Label();
        Label worthLabel = new Label();
        summary.Controls.Add(Stat("Toplam Ürün", "▣", totalLabel, Color.FromArgb(20, 83, 166), Color.FromArgb(229, 241, 255)), 0, 0);
        summary.Controls.Add(Stat("Stokta Olan", "⬡", availableLabel, Color.FromArgb(0, 136, 83), Color.FromArgb(232, 249, 240)), 1, 0);
        summary.Controls.Add(Stat("Stok Altında", "⚠", lowLabel, Color.FromArgb(181, 29, 45), Color.FromArgb(255, 235, 240)), 2, 0);
        summary.Controls.Add(Stat("Stokta Olmayan", "◇", emptyLabel, Color.FromArgb(109, 49, 201), Color.FromArgb(243, 235, 255)), 3, 0);
        summary.Controls.Add(Stat("Toplam Stok Değeri", "₺", worthLabel, Color.FromArgb(161, 96, 0), Color.FromArgb(255, 248, 231)), 4, 0);
        page.Controls.Add(summary, 0, 1);

        topPanel.Margin = new Padding(5, 8, 5, 8);
        topPanel.BackColor = Color.White;
        page.Controls.Add(topPanel, 0, 2);

        TableLayoutPanel body = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = page.BackColor
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        grid.Margin = new Padding(4, 4, 8, 4);
        grid.BackgroundColor = Color.White;
        // The grid's row height is derived from PluPageSize.
        grid.RowTemplate.Height = PluPageSize - 11;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(245, 249, 255);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(220, 235, 255);
        // Kullanıcı isteği: Barkod, KDV ve PLU sütunları tablodan kalksın (alanlar korunur,
        // veri kaynağı değişmez; Kod/Ürün/Kategori/Stok/Fiyat/Uyarı yerinde kalır).
        foreach (string hiddenCol in new[] { "Barkod", "KDV", "PLU" })
            if (grid.Columns.Contains(hiddenCol)) grid.Columns[hiddenCol]!.Visible = false;
        body.Controls.Add(grid, 0, 0);
        TableLayoutPanel rightCard = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.White,
            Padding = new Padding(12),
            Margin = new Padding(4)
        };
        rightCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        rightCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 172));
        rightCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 115));
        rightCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        rightCard.Controls.Add(new Label
        {
            Text = "ⓘ  ÜRÜN BİLGİLERİ     •     Seçili ürün",
            Dock = DockStyle.Fill,
            Font = new Font(UiFonts.Family, 12f, FontStyle.Bold),
            ForeColor = Color.FromArgb(16, 66, 140),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        // Sağ taraf: seçili ürünün görseli + ürün adı + kompakt bilgi blokları.
        PictureBox pic = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(249, 251, 255),
            Margin = new Padding(8)
        };
        rightCard.Controls.Add(pic, 0, 1);
        Label productName = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font(UiFonts.Family, 13f, FontStyle.Bold),
            ForeColor = Ink,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true
        };
        rightCard.Controls.Add(productName, 0, 2);
        TableLayoutPanel info = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            BackColor = Color.FromArgb(243, 247, 255),
            Padding = new Padding(8),
            Margin = new Padding(3)
        };
        info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Three equal rows, each one third of the info block's height.
        for (int i = 0; i < 3; i++) info.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333332f));
        Label[] fields = new Label[6];
        for (int i = 0; i < fields.Length; i++)
        {
            fields[i] = new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(3),
                BackColor = i % 2 == 0 ? Color.White : Color.FromArgb(232, 241, 253),
                ForeColor = Ink,
                Padding = new Padding(8, 3, 3, 3),
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(UiFonts.Family, 9, FontStyle.Bold)
            };
            // Places the six fields two per row: column i % 2, row i / 2, so field 3 goes to
            // column 1, row 1. Backgrounds alternate by i, which makes the left column white and
            // the right column light blue.
            info.Controls.Add(fields[i], i % 2, i / 2);
        }
        rightCard.Controls.Add(info, 0, 3);
        // Collects the summary labels, preview controls and grid so the summary and preview
        // refreshes can reach them from one object.
        StockPageState state = new() { totalLabel = totalLabel, availableLabel = availableLabel, lowLabel = lowLabel, emptyLabel = emptyLabel, worthLabel = worthLabel, pic = pic, grid = grid, productName = productName, fields = fields, page = page };
        // Updates the preview when the selection moves.
        grid.SelectionChanged += (_, _) => Selected();
        // Updates the preview again after each rebind, because every refresh reassigns the grid's
        // DataSource.
        grid.DataBindingComplete += (_, _) => Selected();
        rightCard.Disposed += (_, _) =>
        {
            // The preview image is disposed and cleared when the card is disposed.
            pic.Image?.Dispose();
            pic.Image = null;
        };
        body.Controls.Add(rightCard, 1, 0);
        page.Controls.Add(body, 0, 3);

        // Takes the legacy buttons in the order the Menu calls created them. Cast throws if the
        // flow panel holds anything other than Buttons.
        Button[] stockButtons = oldAdapter.Controls.Cast<Button>().ToArray();
        foreach (Button old in stockButtons)
        {
            // The buttons are detached from the old flow panel but keep their Click handlers, so
            // the toolbar runs the same legacy actions.
            oldAdapter.Controls.Remove(old);
        }
        // These short names match the buttons by position, eleven of each in the order of the
        // legacy Menu calls. Reordering either list mismatches the captions.
        string[] shortNames = { "Ürün Ekle", "Düzenle", "Stok Giriş/Çıkış", "Satışa Ekle", "Kategoriler", "Hareket Geçmişi", "Kategori Raporu", "Stok Sayım", "Sayım Karşılaştır", "Excel / Yazdır", "Diğer İşlemler" };
        // The original button texts are captured before any relabeling. They are kept in state
        // alongside the short names and the ToolTip.
        string[] fullLabels = stockButtons.Select(b => b.Text).ToArray();
        ToolTip hints = new ToolTip();
        TableLayoutPanel toolbar = new() { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(4), Padding = new Padding(2, 5, 2, 5) };
        bool? twoRows = null;
        state.toolbar = toolbar; state.stockButtons = stockButtons; state.shortNames = shortNames; state.fullLabels = fullLabels; state.hints = hints;
        // The toolbar buttons are laid out again whenever the toolbar is resized.
        toolbar.SizeChanged += (_, _) => RelayoutButtons();
        page.Controls.Add(toolbar, 0, 4);

        // Refreshes the summary cards each time the page becomes visible.
        page.VisibleChanged += (_, _) => { if (page.Visible) refreshStockSummary?.Invoke(); };
        // From here on the legacy panel's onReloaded callback updates the summary cards.
        refreshStockSummary = RefreshStockSummary;
        // Fills the cards once now, because the legacy panel's first load ran while the callback
        // was still null.
        RefreshStockSummary();

        page.VisibleChanged += (_, _) => { if (page.Visible) RefreshStockSummary(); };
        return page;
        // These local functions only forward to StockPageState, which holds the preview, toolbar
        // layout and summary logic.
        void Selected() => state.ShowPreview();
        void RelayoutButtons() => state.LayoutToolbar();
        void RefreshStockSummary() => state.RefreshSummary();
    }
}
