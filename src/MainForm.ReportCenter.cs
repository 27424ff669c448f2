/*
 * Builds the report center screen once and then reuses it. The first call creates report cards
 * filtered by the current user's permissions. Each card gets a group string derived from its
 * report name, and cards are placed into titled sections whose prefix lists match those groups. A
 * left column of buttons scrolls to each section that has cards. Later calls only hide the sibling
 * screens (home, dashboard, cari sale, sale, stock) and bring the stored reportScreen forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    void ShowReports()
    {
        // Both guards must pass before anything changes. If either returns false, the layout is
        // left untouched and no screen is built or shown.
        if (!RequirePermission("REPORTS", "Raporlar")) return;
        if (!HideEmbeddedSettings()) return;
        SetQuickSaleLayout(false);

        // The report screen is hosted in the same parent as homeScreen. Without that parent there
        // is nowhere to add it, so the method does nothing.
        var host = homeScreen?.Parent; if (host is null) return;
        // Reuse path. The card set was fixed when the screen was first built, so permissions are
        // not re-checked for the card list here.
        if (reportScreen is { IsDisposed: false })
        {
            host.SuspendLayout();
            try
            {
                homeScreen.Visible = false;
                if (dashboardScreen != null) dashboardScreen.Visible = false;
                if (cariSaleScreen != null) cariSaleScreen.Visible = false;
                if (saleScreen != null) saleScreen.Visible = false;
                if (stockScreen != null) stockScreen.Visible = false;
                reportScreen.Visible = true;
                reportScreen.BringToFront();
            }
            finally { host.ResumeLayout(true); }
            return;
        }

        Color navy = Color.FromArgb(15, 43, 83);
        Color pageBg = Color.FromArgb(239, 246, 255), mintBg = Color.FromArgb(232, 249, 241), purpleBg = Color.FromArgb(242, 236, 255), warmBg = Color.FromArgb(255, 246, 229);
        // The screen is created hidden. It becomes visible only after it is added to the host,
        // sized and prepared.
        reportScreen = new BufferedPanel { Dock = DockStyle.Fill, BackColor = pageBg, Visible = false };
        var page = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = pageBg, Padding = new Padding(10, 8, 10, 9) };
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 73F));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(222, 236, 253), Margin = new Padding(0, 0, 0, 10) }; RoundCorners(header, 13);
        header.Controls.Add(new Label { Text = "▥  RAPOR MERKEZİ    │    İşletme raporlarını görüntüleyin, analiz edin ve yazdırın.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = navy, AutoEllipsis = true, Padding = new Padding(17, 0, 8, 0), Font = new Font(UiFonts.Family, 14, FontStyle.Bold) });
        page.Controls.Add(header, 0, 0);

        var body = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = pageBg };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 244F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        var nav = new BufferedFlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.FromArgb(248, 251, 255), Padding = new Padding(11, 14, 11, 10), Margin = new Padding(0, 0, 12, 0) }; RoundCorners(nav, 12);
        var reportScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = pageBg, Padding = new Padding(8, 2, 8, 10) };
        body.Controls.Add(nav, 0, 0); body.Controls.Add(reportScroll, 1, 0);
        page.Controls.Add(body, 0, 1);
        reportScreen.Controls.Add(page);

        // reportStack auto-sizes inside the AutoScroll panel, so the scroll range follows its
        // height. RowCount starts at 0 and grows by one per section added.
        var reportStack = new BufferedTableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, RowCount = 0, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = pageBg, Padding = new Padding(0, 0, 4, 8) };
        reportStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        reportScroll.Controls.Add(reportStack);

        var reportCards = new List<(string Name, string Group, Color Color, string Description, Action Handler)>();
        // The group comes from ReportGroupForName. For example, "Kasa Raporu" gets "Kasa" and
        // lands in the finance section.
        void Card(string name, string desc, Color c, Action handler) => reportCards.Add((name, ReportGroupForName(name), c, desc, handler));
        Card("Günlük Satış", "Günlük satış, ödeme dağılımı", Blue, ShowDailySales);
        Card("Aylık Satış", "Aylık satış karşılaştırmaları", Color.FromArgb(103, 69, 191), ShowMonthlySales);
        Card("Kasa Raporu", "Nakit giriş çıkış ve kapanış", Green, ShowCashReport);
        Card("Satış Detayları", "Fiş ve ödeme türü dökümü", Ink, ShowSalesDetail);
        Card("Ürün Satışları", "Ürün bazlı satış detayları", Orange, ShowProductSales);
        Card("Günlük Kâr / Maliyet", "KDV hariç maliyet / brüt kâr", Green, ShowProfitCost);
        if (AuthService.Can("CARİ")) Card("Cari Bakiye Raporu", "Cari borç ve alacak bakiyeleri", Blue, ShowCariBalance);
        // This card is added directly with group "Alış" because ReportGroupForName never returns
        // "Alış". Through Card, this name would fall through to "Satış".
        if (AuthService.Can("CARİ") && AuthService.Can("STOCK") && AuthService.Can("PURCHASE_REPORT")) reportCards.Add(("Alış Faturası Raporları", "Alış", Color.FromArgb(15, 130, 115), "Tedarikçi ve tarih bazlı fatura, net, KDV ve toplam tutar", ShowPurchaseInvoiceReport));
        if (AuthService.Can("STOCK"))
        {
            Card("Kategori / Stok Raporu", "Kategori seçerek yazdırma ve Excel", Orange, ShowStockReport);
            Card("Stok Hareketleri", "Ürün stok giriş çıkış geçmişi", Blue, ShowStockMovements);
            Card("Stok Sayım / Fark", "Eksik-fazla stok sayım raporu", Color.FromArgb(103, 69, 191), ShowStockAudit);
        }
        if (AuthService.Can("STOCK"))
        {
            Card("Kritik Stok / Sipariş Önerisi", "Stok eşiğine göre ihtiyaç listesi; stok değiştirmez", Orange, ShowCriticalStockReport);
            Card("Fiyatı Değişen Raf Etiketleri", "Değişen fiyatları listele ve ürün etiketini yazdır", Blue, ShowChangedPriceTagsReport);
        }
        Card("Gün Sonu Kasa Mutabakatı", "Sayılan nakit ile beklenen kasa bakiyesini karşılaştır", Green, ShowCashReconciliationReport);
        if (AuthService.IsAdmin) { Card("İşlem Geçmişi", "Satış, stok ve kasa hareketlerini izle", Ink, ShowActivityLog); Card("Yedek Kontrolü", "Yedek dosyasını salt-okunur doğrula", Blue, ShowBackupIntegrity); }
        Card("Terazi İşlem Raporu (TEST)", "Simülatör çağrıları ve kg işlemleri; gerçek tartı değildir", Blue, ShowScaleTransactionReport);
        Card("Terazi İptal / Hata (TEST)", "İptal edilen veya başarısız simülatör çağrıları", Red, ShowScaleIssueReport);
        Card("Kg Ürün Satış Özeti", "Tamamlanan satışlardaki gerçek kg ürün kalemleri", Green, ShowKgProductSalesReport);
        Card("POS İşlem Raporu (TEST)", "Sanal ödeme senaryoları; banka tahsilatı değildir", Blue, ShowPosTransactionReport);
        Card("POS İptal / Hata (TEST)", "Reddedilen, iptal ve sonucu belirsiz testler", Red, ShowPosIssueReport);
        Card("POS Gün Sonu (TEST)", "Sadece sanal işlem sayıları; gerçek kasa toplamı değildir", Ink, ShowPosEndOfDayReport);
        Card("Satış / İade Geçmişi", "Satış fişleri ve iade durumu", Ink, ShowSalesReturnHistory);
        if (AuthService.IsAdmin) Card("Satış / Kasa Denetimi", "Finansal tutarlılık kontrolleri", Red, ShowSalesAudit);

        // Array order is display order. A card goes into the first section whose Prefixes contain
        // its Group. "Kasa" and "Cari" share one section, as do "Terazi" and "POS".
        var sections = new (string Title, string[] Prefixes, Color Tint, Color Accent)[]{
            ("Satış Raporları", ["Satış"], pageBg, Blue),
            ("Ürün ve Stok Raporları", ["Stok"], mintBg, Green),
            ("Alış Faturası Raporları", ["Alış"], mintBg, Green),
            ("Finans ve Cari Raporları", ["Kasa", "Cari"], warmBg, Orange), ("Cihaz ve Entegrasyon Raporları  •  TEST", ["Terazi", "POS"], purpleBg, Color.FromArgb(107, 68, 192)), ("Sistem Raporları", ["Sistem"], pageBg, Blue)};
        // One tooltip serves every card and is disposed together with the screen.
        var cardTip = new ToolTip { ShowAlways = true, AutoPopDelay = 12000 };
        reportScreen.Disposed += (_, _) => cardTip?.Dispose();
        var prefixGroup = new Dictionary<string, FlowLayoutPanel>();
        // Keyed by section title. The navigation keys below must match these titles exactly,
        // including the "  •  TEST" spacing.
        var sectionRows = new Dictionary<string, Panel>();
        foreach (var section in sections)
        {
            // Sections with no permitted cards are skipped. They get no panel here and no
            // navigation button later.
            var rows = reportCards.Where(c => section.Prefixes.Contains(c.Group)).ToList(); if (rows.Count == 0) continue;
            // The 170 height is only a starting value that FitTiles replaces.
            var group = new Panel { Dock = DockStyle.Top, Height = 170, BackColor = Color.White, Margin = new Padding(0, 0, 0, 13), Padding = new Padding(0, 0, 0, 4) }; RoundCorners(group, 12);
            var title = new Label { Dock = DockStyle.Top, Height = 46, BackColor = section.Tint, ForeColor = navy, Font = new Font(UiFonts.Family, 12.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(15, 0, 8, 0), Text = "▣   " + section.Title };
            var tiles = new BufferedFlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = false, BackColor = Color.White, Padding = new Padding(8, 10, 4, 5) };
            // The Fill panel is added before the Top label, so the label claims its strip first
            // and the tiles take the rest. Post-increment RowCount++ supplies the index of the new
            // row.
            group.Controls.Add(tiles); group.Controls.Add(title); reportStack.RowStyles.Add(new RowStyle(SizeType.AutoSize)); reportStack.Controls.Add(group, 0, reportStack.RowCount++); sectionRows[section.Title] = group;
            foreach (var p in section.Prefixes) prefixGroup[p] = tiles;
            foreach (var item in rows)
            {
                var card = new Panel { Size = new Size(245, 105), BackColor = section.Tint, Margin = new Padding(5), Padding = new Padding(9, 7, 9, 7), Cursor = Cursors.Hand }; RoundCorners(card, 13);
                var shadow = new Panel { Dock = DockStyle.Left, Width = 67, BackColor = Color.Transparent, Padding = new Padding(4, 8, 10, 8) };
                var circle = new Panel { Dock = DockStyle.Fill, BackColor = item.Color }; RoundCorners(circle, 11);
                // "Alış" and "POS" share an icon. "Terazi" has no case of its own and gets the
                // fallback glyph.
                var icon = new Label { Text = item.Group == "Satış" ? "▥" : item.Group == "Stok" ? "▣" : item.Group == "Cari" ? "♟" : item.Group == "Kasa" ? "₺" : item.Group == "Alış" ? "▤" : item.Group == "Sistem" ? "◉" : item.Group == "POS" ? "▤" : "◈", Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 21f, FontStyle.Bold), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
                circle.Controls.Add(icon); shadow.Controls.Add(circle);
                var arrow = new Label { Text = "›", Dock = DockStyle.Right, Width = 19, Font = new Font(UiFonts.Family,20,FontStyle.Bold), ForeColor=item.Color,TextAlign=ContentAlignment.MiddleCenter,BackColor=Color.Transparent };
                var text = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Padding = new Padding(3, 11, 0, 5) }; text.RowStyles.Add(new RowStyle(SizeType.Percent, 48F)); text.RowStyles.Add(new RowStyle(SizeType.Percent, 52F));
                var lblName = new Label { Text = item.Name, Dock = DockStyle.Fill, AutoEllipsis=true,Font = new Font(UiFonts.Family, 10.5f, FontStyle.Bold), ForeColor = navy, TextAlign = ContentAlignment.MiddleLeft, BackColor=Color.Transparent };
                var lblDescription = new Label { Text = item.Description, Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 8.2f), ForeColor = Ink, TextAlign = ContentAlignment.TopLeft, AutoEllipsis=true, BackColor=Color.Transparent };
                cardTip.SetToolTip(card,item.Name+"\n"+item.Description);cardTip.SetToolTip(lblName,item.Name);cardTip.SetToolTip(lblDescription,item.Description);
                text.Controls.Add(lblName, 0, 0); text.Controls.Add(lblDescription, 0, 1);
                // Same docking rule as the section: the Fill text goes first, then the Right arrow
                // and the Left icon column reserve their edges.
                card.Controls.Add(text); card.Controls.Add(arrow); card.Controls.Add(shadow);
                // A click on a child control does not reach the card, so every child gets the same
                // handler to make the whole tile clickable.
                card.Click += (_, _) => item.Handler(); shadow.Click += (_, _) => item.Handler(); circle.Click += (_, _) => item.Handler(); icon.Click += (_, _) => item.Handler(); arrow.Click += (_, _) => item.Handler(); text.Click += (_, _) => item.Handler(); lblName.Click += (_, _) => item.Handler(); lblDescription.Click += (_, _) => item.Handler();
                tiles.Controls.Add(card);
            }
            // Sizes tiles to one or two columns and sets the section height from the line count.
            // Example: client width 800 gives pad 34 and available 766, which is at least 510, so
            // two columns of 372. With 5 cards that is 3 lines, so height = 46 + 4 + 15 + 3 × 115
            // = 410. At width 400, available is 366, which gives one column of 360. Available
            // width never drops below 230.
            void FitTiles() { int pad = tiles.Padding.Horizontal + 22, availableWidth = Math.Max(230, tiles.ClientSize.Width - pad); bool two = availableWidth >= 510; int width = two ? (availableWidth - 22) / 2 : Math.Min(360, availableWidth); foreach (Control c in tiles.Controls) c.Width = width; int cols = two ? 2 : 1, lines = (tiles.Controls.Count + cols - 1) / cols; group.Height = title.Height + group.Padding.Vertical + tiles.Padding.Vertical + lines * (105 + 10); }
            // Each section subscribes its own closure over its own tiles, group and title. Every
            // resize of the scroll panel refits all sections.
            reportScroll.SizeChanged += (_, _) => FitTiles();
            FitTiles();
        }

        // An empty Key marks the top "Rapor Merkezi" entry, which scrolls back to the start
        // instead of to a section.
        var sectionButtons = new (string Label, string Key)[] { ("Rapor Merkezi", ""), ("Satış Raporları", "Satış Raporları"), ("Stok Raporları", "Ürün ve Stok Raporları"), ("Alış Faturaları", "Alış Faturası Raporları"), ("Finans / Cari", "Finans ve Cari Raporları"), ("Cihaz Raporları (TEST)", "Cihaz ve Entegrasyon Raporları  •  TEST"), ("Sistem Raporları", "Sistem Raporları") };
        var reportNavigationButtons = new Dictionary<string, Button>();
        foreach (var item in sectionButtons)
        {
            // Buttons appear only for sections that were actually built, so sectionRows[key] in
            // the click handler always finds an entry.
            if (item.Key.Length != 0 && !sectionRows.ContainsKey(item.Key)) continue;
            var button = new Button { Text = "   " + item.Label, Width = 204, Height = 48, Margin = new Padding(0, 0, 0, 7), TextAlign = ContentAlignment.MiddleLeft, Font = new Font(UiFonts.Family, 10, FontStyle.Bold), BackColor = item.Key.Length == 0 ? Blue : Color.FromArgb(247,250,255), ForeColor = item.Key.Length == 0?Color.White:navy, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            // The key is copied to a local before the lambda captures it. Point.Empty sets the
            // scroll position to the top-left.
            button.FlatAppearance.BorderSize = 0; RoundCorners(button, 8); string key = item.Key; reportNavigationButtons[key] = button; button.Click += (_, _) => { if (key.Length == 0) reportScroll.AutoScrollPosition = Point.Empty; else ScrollReportSectionIntoView(sectionRows[key]); }; nav.Controls.Add(button);
        }
        host.SuspendLayout();
        try
        {
            // The screen is added, given the host's full client area and prepared before it is
            // made visible, all inside one suspended layout pass.
            host.Controls.Add(reportScreen);
            reportScreen.Bounds = host.ClientRectangle;
            PrepareScreenForFirstPaint(reportScreen);
            homeScreen.Visible = false;
            if (dashboardScreen != null) dashboardScreen.Visible = false;
            if (cariSaleScreen != null) cariSaleScreen.Visible = false;
            if (saleScreen != null) saleScreen.Visible = false;
            if (stockScreen != null) stockScreen.Visible = false;
            reportScreen.Visible = true;
            reportScreen.BringToFront();
        }
        finally
        {
            host.ResumeLayout(true);
        }
        // Runs only on the first build, since the reuse path returns earlier.
        ApplyPastelPalette();
    }

    /// <summary>
    /// Maps a report name to a section group, and the first matching check wins. "POS İptal / Hata
    /// (TEST)" gives "POS". "Kg Ürün Satış Özeti" gives "Terazi", not "Satış". "Cari Bakiye Raporu"
    /// gives "Cari" because that check comes before the "Stok" test.
    /// </summary>
    static string ReportGroupForName(string name)
    {
        if (name.StartsWith("POS ", StringComparison.Ordinal)) return "POS";
        if (name.StartsWith("Terazi ", StringComparison.Ordinal) || name.StartsWith("Kg Ürün", StringComparison.Ordinal)) return "Terazi";
        if (name.StartsWith("Cari ", StringComparison.Ordinal)) return "Cari";
        // Case-insensitive substring tests. "Kategori / Stok Raporu" and "Fiyatı Değişen Raf
        // Etiketleri" both give "Stok".
        if (name.Contains("Stok", StringComparison.OrdinalIgnoreCase) || name.Contains("Kategori", StringComparison.OrdinalIgnoreCase) || name.Contains("Raf Etiket", StringComparison.OrdinalIgnoreCase)) return "Stok";
        // Any name containing "Kasa" gives "Kasa" unless it starts with "Satış / İade". So "Satış
        // / Kasa Denetimi" and "Gün Sonu Kasa Mutabakatı" both land in the finance section.
        if (name.Contains("Kasa", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("Satış / İade", StringComparison.Ordinal)) return "Kasa";
        if (name.StartsWith("İşlem Geçmişi", StringComparison.Ordinal) || name.StartsWith("Yedek", StringComparison.Ordinal)) return "Sistem";
        // All other names, such as "Günlük Kâr / Maliyet" and "Satış / İade Geçmişi", fall into
        // the sales section.
        return "Satış";
    }
}
