/*
 * Adds a price lookup dialog and a helper-operations window to the main form, plus the keyboard
 * shortcuts that open that window. The price lookup is a modal dialog: it queries active products
 * on a background thread and lists the matches in a drop-down. It shows the chosen product's sale
 * price in large type and prefills its search from the basket selection or the main input boxes.
 * The helper window is kept as a single instance in productivityWindow, so a repeat call only
 * raises it and switches tab, and closing it clears the field so the next call builds it anew. Its
 * tabs are wired from page objects and shared factories for labels, buttons, grids and error
 * boxes. The Build*Tab methods assemble the same kinds of tabs from local closures.
 */
using System.Drawing.Drawing2D;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns at once unless the user holds PRICE_VIEW. The dialog is modal and is disposed by the
    /// using declaration when ShowDialog returns. Every handler below closes over its controls and
    /// the candidates list, so they live only for this call.
    /// </summary>
    private void ShowPriceLookup()
    {
        if (!RequirePermission("PRICE_VIEW", "Fiyat gör")) return;
        using var dialog = new Form { Text = "RALRANOR Veresiye | Fiyat Gör", ClientSize = new Size(540, 490), MinimumSize = new Size(500, 480), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White, Font = new Font(UiFonts.Family, 10f), ShowInTaskbar = false };
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(17), RowCount = 7, ColumnCount = 1 };
        // Seven rows from top to bottom: title, search row, match list, product name, price,
        // detail and close button. Only the detail row is a percent row, so it takes whatever
        // height the fixed rows leave.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        var title = new Label { Text = "⌕  FİYAT GÖR", Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 47, 90), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(UiFonts.Family, 19f, FontStyle.Bold) };
        var search = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "Barkod / ürün adı / stok kodu ara...", Font = new Font(UiFonts.Family, 14f), Margin = new Padding(0, 7, 0, 3) };
        var matches = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font(UiFonts.Family, 11f), Margin = new Padding(0, 5, 0, 3) };
        var productName = new Label { Text = "Ürün seçin veya barkod okutun", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(16, 47, 90), Font = new Font(UiFonts.Family, 14f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        var largePrice = new Label { Text = "—", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(21, 94, 191), Font = new Font(UiFonts.Family, 34f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
        var detail = new Label { Text = "Fiyatlar KDV dahil satış fiyatıdır.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(70, 85, 109), Font = new Font(UiFonts.Family, 11f), TextAlign = ContentAlignment.MiddleCenter };
        var close = new Button { Text = "Kapat (Esc)", Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 47, 90), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font(UiFonts.Family, 12f, FontStyle.Bold) };
        // Making close both the CancelButton and a Cancel DialogResult lets Esc close the dialog,
        // as the button text promises.
        close.FlatAppearance.BorderSize = 0; close.Click += (_, _) => dialog.Close(); close.DialogResult = DialogResult.Cancel; dialog.CancelButton = close;
        var searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78)); searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
        var find = new Button { Text = "Ara", Dock = DockStyle.Fill, Margin = new Padding(5), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(20, 106, 221), ForeColor = Color.White, Font = new Font(UiFonts.Family, 11f, FontStyle.Bold) };
        find.FlatAppearance.BorderSize = 0;
        searchRow.Controls.Add(search, 0, 0); searchRow.Controls.Add(find, 1, 0);
        root.Controls.Add(title, 0, 0); root.Controls.Add(searchRow, 0, 1); root.Controls.Add(matches, 0, 2); root.Controls.Add(productName, 0, 3); root.Controls.Add(largePrice, 0, 4); root.Controls.Add(detail, 0, 5); root.Controls.Add(close, 0, 6); dialog.Controls.Add(root);
        NumericEntryUx.OnDialogShown(dialog, search);
        // Search fills this list and ShowCurrentPrice reads it. Combo item indexes line up with
        // list indexes, which is how a selection maps back to a product. Multiplier always comes
        // from the constant 1 in the query.
        var candidates = new List<(int Id, string Code, string Name, long Price, long StockMilli, int Multiplier)>();
        async Task Search()
        {
            // An exact barcode hit sorts ahead of every partial name, barcode or stock-code match. At
            // most 100 rows come back.
            const string sql = "SELECT u.id,u.barkod,u.ad,COALESCE(u.satis_kurus,0),COALESCE(u.stok_milli,0),1 FROM urunler u WHERE u.aktif=1 AND (u.ad LIKE @q OR u.barkod LIKE @q OR u.kod LIKE @q) ORDER BY CASE WHEN u.barkod=@exact THEN 0 ELSE 1 END, u.ad LIMIT 100";
            // The query runs on a pool thread and the await resumes on the UI thread before any
            // control is touched. @q gets the Like-wrapped text while @exact gets the raw trimmed
            // text. Values are unboxed as long and narrowed to int for id and multiplier. A value
            // of another type throws and lands in the catch, leaving the previous candidates in
            // place.
            try { var rows = await Task.Run(() => Db.Query(sql, ("@q", Like(search.Text.Trim())), ("@exact", search.Text.Trim()))); candidates = rows.Rows.Cast<System.Data.DataRow>().Select(Row => ((int)(long)Row[0]!, Row[1]?.ToString() ?? "", Row[2]?.ToString() ?? "", (long)Row[3]!, (long)Row[4]!, (int)(long)Row[5]!)).ToList(); }
            catch (Exception error) { CenterError(dialog, error); return; }
            // Each entry shows the barcode, name and stock in whole units, e.g. StockMilli 2500
            // reads as 2.500 in three-decimal culture formatting. Clearing resets the selection to
            // -1, which ShowCurrentPrice ignores.
            matches.BeginUpdate(); matches.Items.Clear(); foreach (var item in candidates) matches.Items.Add($"{item.Code} · {item.Name} · {item.StockMilli/1000d:N3}"); matches.EndUpdate();
            // A single hit is shown straight away. Selecting index 0 also raises
            // SelectedIndexChanged, so ShowCurrentPrice can run twice with the same result.
            if (candidates.Count == 1) { matches.SelectedIndex = 0; ShowCurrentPrice(); return; }
            productName.Text = candidates.Count == 0 ? "Kayıt bulunamadı" : "Listeden ürün seçin";
            largePrice.Text = candidates.Count == 0 ? "—" : "Seçim gerekli";
            detail.Text = candidates.Count == 0 ? "Aramayı değiştirerek tekrar deneyebilirsiniz." : "Aynı aramaya uyan birden fazla ürün bulundu.";
            // Several hits open the drop-down so the user must pick one. Zero hits leave it
            // closed, with the not-found texts set above.
            if (candidates.Count > 1) matches.DroppedDown = true;
        }
        void ShowCurrentPrice()
        {
            // Guards against -1 (nothing chosen or a just-cleared list) and against an index
            // beyond the current candidates.
            if (matches.SelectedIndex < 0 || matches.SelectedIndex >= candidates.Count) return;
            var p = candidates[matches.SelectedIndex];
            // Price is held in kuruş: 12345 becomes 123.45, formatted with two decimals in the
            // current culture and followed by TL.
            productName.Text = p.Name; largePrice.Text = (p.Price / 100m).ToString("N2") + " TL";
            detail.Text = $"Birim fiyatı · Stok: {p.StockMilli / 1000d:N3}";
        }
        // The button and Enter both need at least two non-space characters. Shorter input is
        // ignored silently.
        find.Click += async (_, _) => { if (search.Text.Trim().Length >= 2) await Search(); };
        matches.SelectedIndexChanged += (_, _) => ShowCurrentPrice();
        // SuppressKeyPress keeps the Enter key from reaching the text box itself.
        search.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (search.Text.Trim().Length >= 2) await Search(); } };
        // Prefill order is the product on the basket grid's current row, then the barcode box,
        // then the product search box. The range check relies on grid row n being basket item n.
        // If that product id finds no barcode, search stays empty and the other boxes are not
        // tried.
        int selectedRow = basketGrid.CurrentRow?.Index ?? -1;
        if (selectedRow >= 0 && selectedRow < basket.Count)
        {
            var selected = Db.Query("SELECT barkod FROM urunler WHERE id=@id", ("@id", basket[selectedRow].ProductId));
            if (selected.Rows.Count > 0) search.Text = selected.Rows[0][0]?.ToString() ?? "";
        }
        else if (!string.IsNullOrWhiteSpace(barcodeInput.Text)) search.Text = barcodeInput.Text.Trim();
        else if (!string.IsNullOrWhiteSpace(productSearch.Text)) search.Text = productSearch.Text.Trim();
        // The prefilled text is searched only once the dialog is on screen, under the same
        // two-character rule.
        dialog.Shown += async (_, _) => { if (search.Text.Trim().Length >= 2) await Search(); };
        dialog.ShowDialog(this);
    }
    /// <summary>
    /// page is the tab index: 0 alerts, 1 quick search, 2 day end, 3 shortcuts, 4 update safety.
    /// Out-of-range values are clamped, e.g. 9 opens tab 4. Nothing happens without an active
    /// session.
    /// </summary>
    private void OpenProductivityCenter(int page = 0)
    {
        if (!AuthService.SessionIsActive()) return;
        // A live window is retitled, reshown and switched to the requested tab instead of building
        // a second one.
        if (productivityWindow is { IsDisposed: false })
        {
            RefreshProductivityWindowTitle(productivityWindow); productivityWindow.Show(); productivityWindow.BringToFront();
            if (productivityWindow.Controls.OfType<TabControl>().FirstOrDefault() is { } existingTabs)
                existingTabs.SelectedIndex = Math.Clamp(page, 0, existingTabs.TabCount - 1);
            return;
        }
        var window = new Form { Text = "RALRANOR Cari | Yardımcı İşlemler", StartPosition = FormStartPosition.CenterScreen, Size = new Size(1000, 720), MinimumSize = new Size(820, 560), BackColor = Color.FromArgb(237, 244, 252), Font = new Font(UiFonts.Family, 9.5f), AutoScaleMode = AutoScaleMode.Dpi };
        // Clearing the field on close is what lets the next call build a fresh window. The pattern
        // above also treats a disposed form as absent.
        productivityWindow = window; window.FormClosed += (_, _) => productivityWindow = null;
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 7) }; window.Controls.Add(tabs);
        TabPage NewCenterTab(string text) { var tabPage = new TabPage(text); tabs.TabPages.Add(tabPage); return tabPage; }
        // The order in which tabs are created fixes the indexes used by page and by ProcessCmdKey.
        var alerts = NewCenterTab("Uyarılar"); var search = NewCenterTab("Hızlı Arama"); var dayEnd = NewCenterTab("Gün Sonu"); var shortcuts = NewCenterTab("Kısayollar"); var health = NewCenterTab("Güncelleme Güvenliği");
        // Alerts, search, day end and the install check are AlertsPage, SearchPage, DayEndPage and InstallCheckPage: each shows
        // only what the signed-in user's rights allow. Controls dock last-added first, so the
        // grid or output added first fills what the bar and label above it leave.
        var alertsPage = new AlertsPage { grid = CenterGrid(), tab = alerts };
        var alertBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45 }; alertBar.Controls.Add(CenterButton("Uyarıları Yenile", alertsPage.OnRefresh));
        // The alerts page refreshes on tab entry and on its button, and loads once here so the
        // first view is filled.
        alerts.Controls.Add(alertsPage.grid); alerts.Controls.Add(alertBar); alerts.Controls.Add(CenterLabel("Kritik stok ve otomatik yedekleme durumu. Veriler değiştirilmez.")); alerts.Enter += alertsPage.OnRefresh; alertsPage.Load();
        var searchPage = new SearchPage { input = new TextBox { Width = 430, Height = 34, PlaceholderText = "Cari adı, ürün adı, barkod veya satış numarası" }, grid = CenterGrid(), info = CenterLabel("En az 2 karakter girin. Sonuçlar yalnızca okuma amaçlıdır."), tab = search };
        // Searching runs from the button or from keys in the input, both through SearchPage
        // handlers.
        var searchBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46 }; searchBar.Controls.Add(searchPage.input); searchBar.Controls.Add(CenterButton("Ara", searchPage.OnSearchClick)); searchPage.input.KeyDown += searchPage.OnInputKeyDown;
        search.Controls.Add(searchPage.grid); search.Controls.Add(searchBar); search.Controls.Add(searchPage.info);
        var dayEndPage = new DayEndPage { output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BackColor = Color.White, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 11f), BorderStyle = BorderStyle.None }, day = new DateTimePicker { Value = DateTime.Today, Format = DateTimePickerFormat.Short, Width = 150 }, tab = dayEnd };
        // The day-end page reacts to a date change, to its button and to entering the tab. Build
        // fills it at construction.
        var dayBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48 }; dayBar.Controls.Add(dayEndPage.day); dayBar.Controls.Add(CenterButton("Kontrol Et", dayEndPage.OnRefreshClick)); dayEndPage.day.ValueChanged += dayEndPage.OnDayChanged;
        dayEnd.Controls.Add(dayEndPage.output); dayEnd.Controls.Add(dayBar); dayEnd.Enter += dayEndPage.OnRefreshClick; dayEndPage.Build();
        BuildShortcutTab(shortcuts);
        var installPage = new InstallCheckPage { output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font(UiFonts.Family, 10f), ScrollBars = ScrollBars.Vertical }, tab = health };
        var healthBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44 }; healthBar.Controls.Add(CenterButton("Yeniden Kontrol Et", installPage.OnRefreshClick));
        // Entering the tab calls OnReload while the button calls OnRefreshClick.
        health.Controls.Add(installPage.output); health.Controls.Add(healthBar); health.Controls.Add(CenterLabel("Güncelleme başlatmaz; mevcut kurulumun durumunu yalnızca kontrol eder.")); health.Enter += installPage.OnReload; installPage.Build();
        // Show(this) opens the window modeless but owned by the main form. The title is refreshed
        // after the first tab is chosen.
        tabs.SelectedIndex = Math.Clamp(page, 0, tabs.TabCount - 1); RefreshProductivityWindowTitle(window);
        window.Show(this); window.BringToFront();
    }
    /// <summary>
    /// Bold labels are taller (43 instead of 34) with a 12-point font. All of them dock to the top,
    /// so several stack in reverse order of adding.
    /// </summary>
    private static Label CenterLabel(string text, bool bold = false) => new() { Text = text, Dock = DockStyle.Top, Height = bold ? 43 : 34, ForeColor = Color.FromArgb(22, 58, 100), Font = new Font(UiFonts.Family, bold ? 12f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private static Button CenterButton(string text, EventHandler onClick)
    {
        var button = new Button { Text = text, Height = 38, Width = 175, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(229, 239, 252), ForeColor = Color.FromArgb(19, 60, 105), Font = new Font(UiFonts.Family, 9f, FontStyle.Bold) };
        button.FlatAppearance.BorderColor = Color.FromArgb(193, 212, 235); button.Click += onClick; return button;
    }
    /// <summary>
    /// Grids are read-only and select one full row at a time, with columns stretched to the grid
    /// width and no new-row line.
    /// </summary>
    private static DataGridView CenterGrid() => new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Color.White, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ColumnHeadersHeight = 38, RowTemplate = { Height = 34 } };
    /// <summary>
    /// Shows the exception message in a warning box owned by the form that hosts the control.
    /// </summary>
    private static void CenterError(Control control, Exception error) => RalranorDialogs.Show(control.FindForm(), "İşlem gerçekleştirilemedi: " + error.Message, "RALRANOR Cari | Kontrol", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
    /// <summary>
    /// Builds an alerts tab from local closures. The refresh runs on entering the tab, on the
    /// button and once at build time. The discarded task is acceptable because errors are caught
    /// inside.
    /// </summary>
    private void BuildAlertTab(TabPage tab)
    {
        var grid = CenterGrid(); var info = CenterLabel("Kritik stok ve otomatik yedekleme durumu. Veriler değiştirilmez."); var refresh = CenterButton("Uyarıları Yenile", async (_, _) => await refreshAsync());
        async Task refreshAsync()
        {
            try
            {
                // The branches use the first branch's column names. They cover active products at
                // or below critical stock (thousandths, so 2500 shows as 2.5), and active
                // price-message rows grouped by name with a count. A backup row appears only for a
                // failed integrity check, an unsafe shutdown, no backup, or a last-backup string
                // sorting before a fixed cutoff. ord lists price messages, then stock, then
                // backup, with larger values first in each group.
                const string sql = "SELECT 1 alert,'Kritik Stok' Kontrol,u.ad Kaynak,u.improved_code Kod,CAST(u.stok AS REAL)/1000 Değer,u.aciklama Durum,2 ord FROM urunler u WHERE u.aktif=1 AND u.stok<=u.kritik_stok UNION ALL SELECT 2,'Fiyat Defteri'Kontrol,m.ad Kaynak,m.yedek_kaynak_yolu Kod,COUNT(*)Değer,MIN(COALESCE(u.aciklama,'Kayıtlı dosya başlığı kullanılmıyor'))Durum,1 ord FROM urun_fiyat_mesajlari m LEFT JOIN urunler u ON u.id=m.urun_id AND u.aktif=1 WHERE m.aktif=1 GROUP BY m.ad UNION ALL SELECT 3,'Yedekleme',CASE WHEN last_backup IS NULL THEN 'Henüz yedek yok - Durum Paneli' ELSE 'Son yedek: '||last_backup||'; ölçüm: '||measure_hash||' - Durum Paneli' END,integrity_status,(SELECT COUNT(*) FROM backup_files),update_status,3 FROM veritabani_durumu WHERE integrity_status<>'ok' OR safe_shutdown=0 OR last_backup IS NULL OR last_backup<'2020-01-01' ORDER BY ord,Değer DESC,Kaynak";
                var rows = await Task.Run(() => Db.Query(sql));
                // The grid is bound on the UI thread after the await. alert and ord exist only for
                // ordering, so they are hidden once the columns are generated.
                grid.DataSource = rows; grid.Columns["alert"].Visible = false; grid.Columns["ord"].Visible = false;
            }
            catch (Exception error) { CenterError(tab, error); }
        }
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45 }; bottom.Controls.Add(refresh); tab.Controls.Add(grid); tab.Controls.Add(bottom); tab.Controls.Add(info);
        tab.Enter += async (_, _) => await refreshAsync(); _ = refreshAsync();
    }
    /// <summary>
    /// Builds a quick search from closures. Input under two characters clears the grid instead of
    /// querying.
    /// </summary>
    private void BuildSearchTab(TabPage tab)
    {
        var grid = CenterGrid(); var input = new TextBox { Width = 430, Height = 34, PlaceholderText = "Cari adı, ürün adı, barkod veya satış numarası" }; var info = CenterLabel("En az 2 karakter girin. Sonuçlar yalnızca okuma amaçlıdır.");
        async Task searchAsync()
        {
            var text = input.Text.Trim(); if (text.Length < 2) { grid.DataSource = null; info.Text = "Arama için en az iki karakter girin."; return; }
            // Every branch takes its column names from the first, so for sales the invoice number
            // sits under Ad and the customer name under Kod. Balances and totals are kuruş divided
            // by 100 and stock is thousandths divided by 1000. Rows sort as customers, products,
            // then sales, each by Ad.
            try { var rows = await Task.Run(() => Db.Query("SELECT 'Cari' Tür,c.adi Ad,COALESCE(c.tax_no,'') Kod,CAST(c.bakiye AS REAL)/100 'Değer',1 ord FROM cariler c WHERE c.sync_deleted=0 AND (c.adi LIKE @q OR COALESCE(c.tax_no,'') LIKE @q) UNION ALL SELECT 'Ürün',u.ad,COALESCE(u.barkod,''),CAST(u.stok AS REAL)/1000,2 FROM urunler u WHERE u.aktif=1 AND (u.ad LIKE @q OR u.barkod LIKE @q OR u.marka LIKE @q) UNION ALL SELECT 'Satış',s.fatura_no,c.adi,CAST(s.net_toplam AS REAL)/100,3 FROM satislar s LEFT JOIN cariler c ON c.id=s.cari_id WHERE s.iptal=0 AND (s.fatura_no LIKE @q) ORDER BY ord,Ad", ("@q", Like(text)))); grid.DataSource = rows; info.Text = rows.Rows.Count == 0 ? "Eşleşen kayıt bulunamadı." : $"{rows.Rows.Count} yalnız okuma sonucu listelendi."; }
            catch (Exception error) { CenterError(tab, error); }
        }
        // Enter and the Ara button both run the search. The grid is added first so it fills the
        // space below the bar and label.
        input.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) await searchAsync(); }; var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46 }; bar.Controls.Add(input); bar.Controls.Add(CenterButton("Ara", async (_, _) => await searchAsync())); tab.Controls.Add(grid); tab.Controls.Add(bar); tab.Controls.Add(info);
    }
    /// <summary>
    /// Counts the chosen day's non-cancelled sales. Changing the date alone does not recount; the
    /// button, entering the tab or the first call does.
    /// </summary>
    private void BuildDayEndTab(TabPage tab)
    {
        var output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BackColor = Color.White, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 11f), BorderStyle = BorderStyle.None }; var day = new DateTimePicker { Value = DateTime.Today, Format = DateTimePickerFormat.Short, Width = 150 };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48 }; bar.Controls.Add(day); bar.Controls.Add(CenterButton("Kontrol Et", async (_, _) => await calculate()));
        async Task calculate()
        {
            // The picker value is sent as yyyy-MM-dd and compared with date(tarih), so a time part
            // in tarih does not stop a sale on that day from counting. Errors go to the output box
            // rather than a dialog.
            try { var count = await Task.Run(() => Db.Query("SELECT COUNT(*) FROM satislar WHERE iptal=0 AND date(tarih)=date(@d)", ("@d", day.Value.ToString("yyyy-MM-dd"))).Rows[0][0]); output.Text = $"Seçili Gün: {day.Value:dd.MM.yyyy}{Environment.NewLine}Satış kaydı: {count}{Environment.NewLine}{Environment.NewLine}Bu kontrol satış, kasa, iade veya fiş kaydı değiştirmez."; }
            catch (Exception error) { output.Text = "Gün sonu kontrolü satır bütünlüğünü korudu: " + error.Message; }
        }
        tab.Controls.Add(output); tab.Controls.Add(bar); tab.Enter += async (_, _) => await calculate(); _ = calculate();
    }
    private void BuildShortcutTab(TabPage tab)
    {
        var heading = CenterLabel("Mevcut menüler korunur. Kısayollar yalnızca ana programda çalışır.", true);
        // The listed keys match the bindings in ProcessCmdKey.
        var keys = CenterLabel("F8: Yardımcı İşlemler Merkezi" + Environment.NewLine + "Ctrl + F: Genel Hızlı Arama" + Environment.NewLine + "Ctrl + Shift + U: Akıllı Uyarılar" + Environment.NewLine + "Ctrl + Shift + G: Gün Sonu Kontrolü" + Environment.NewLine + "F1: Kısayol Yardımı" + Environment.NewLine + Environment.NewLine + "Yetkisi olmayan işlemler için veri görüntülenmez.", false);
        // A 230-pixel height fits the seven text lines, and top alignment keeps them directly
        // under the heading.
        keys.Height = 230; keys.TextAlign = ContentAlignment.TopLeft;
        // The heading is added after the list, so with top docking it lands above it.
        tab.Controls.Add(keys); tab.Controls.Add(heading);
    }
    private void BuildUpdateHealthTab(TabPage tab)
    {
        var output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, Font = new Font(UiFonts.Family, 10f), ScrollBars = ScrollBars.Vertical };
        var refresh = CenterButton("Yeniden Kontrol Et", async (_, _) => await updateHealth());
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44 }; bar.Controls.Add(refresh);
        // Each check builds a fresh UpdateEngine and shows the text VerifyAsync returns. It runs
        // on tab entry, on the button and once at build.
        async Task updateHealth() { var engine = new UpdateEngine(); output.Text = await engine.VerifyAsync(); }
        tab.Controls.Add(output); tab.Controls.Add(bar); tab.Controls.Add(CenterLabel("Güncelleme başlatmaz; mevcut kurulumun durumunu yalnızca kontrol eder.")); tab.Enter += async (_, _) => await updateHealth(); _ = updateHealth();
    }
    /// <summary>
    /// This runs before the focused control sees the key, so the shortcuts work anywhere on the
    /// main form. keyData includes modifiers and the tests are exact, so Ctrl+Shift+F does not
    /// match Ctrl+F. Returning true consumes the key; every other key goes to the base handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F8)
        {
            // F8 opens the default tab, 0, the alerts.
            OpenProductivityCenter();
            return true;
        }
        if (keyData == (Keys.Control | Keys.F))
        {
            OpenProductivityCenter(1);
            return true;
        }
        if (keyData == (Keys.Control | Keys.Shift | Keys.U))
        {
            OpenProductivityCenter(0);
            return true;
        }
        if (keyData == (Keys.Control | Keys.Shift | Keys.G))
        {
            OpenProductivityCenter(2);
            return true;
        }
        if (keyData == Keys.F1)
        {
            // F1 opens tab 3, the shortcut list in the same window.
            OpenProductivityCenter(3);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
