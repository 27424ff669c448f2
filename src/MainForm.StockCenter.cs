/*
 * Builds a non-modal stock operations window that re-presents the items of an existing context
 * menu as clickable tiles, split between a barcode and label group and a group for other
 * operations. ShowModernStockExtras keeps a single open instance through the modernStockCenter
 * field, which is set when the window is shown and cleared again on FormClosed. Each tile closes
 * the window and then clicks the matching menu item, so the menu's own handlers do the actual
 * work. StockCenterVectorIcon draws every tile and group icon as line art on a 32-unit grid,
 * scaled to the panel. OpenStockManager forwards to ShowStockScreen.
 */
using Microsoft.Data.Sqlite;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.Net.Http;
using System.Text.Json;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds and shows the tile window for the given menu, or focuses the one already open. The
    /// tiles mirror the menu's items by position.
    /// </summary>
    private void ShowModernStockExtras(ContextMenuStrip originalMenu)
    {
        // modernStockCenter is nulled in FormClosed, so after a close this check fails and a fresh
        // window is built. IsDisposed covers a reference to a form that is already disposed.
        if (modernStockCenter is not null && !modernStockCenter.IsDisposed)
        {
            modernStockCenter.Activate();
            modernStockCenter.BringToFront();
            return;
        }

        // Only ToolStripMenuItem entries are taken, so separators and other item kinds are dropped
        // and every index below counts menu items only. With no such items, no window is created.
        List<ToolStripMenuItem> items = originalMenu.Items.OfType<ToolStripMenuItem>().ToList();
        if (items.Count == 0) return;

        Form dialog = new()
        {
            Text = "RALRANOR Cari | Stok - Stok İşlem Merkezi",
            StartPosition = FormStartPosition.CenterScreen,
            Size = new Size(1180, 760),
            MinimumSize = new Size(1020, 675),
            AutoScaleMode = AutoScaleMode.Dpi,
            BackColor = Color.FromArgb(245, 249, 254),
            Font = new Font(UiFonts.Family, 9.5f),
            ShowInTaskbar = false
        };

        BufferedTableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(14, 12, 14, 12),
            BackColor = dialog.BackColor
        };
        // The header and footer rows have fixed heights of 93 and 59 px, and the middle row takes
        // all remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 93F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 59F));
        dialog.Controls.Add(root);

        Panel header = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(17, 46, 87),
            Margin = new Padding(0, 0, 0, 10)
        };
        header.Controls.Add(new Label
        {
            Text = "STOK İŞLEM MERKEZİ",
            Font = new Font(UiFonts.Family, 19F, FontStyle.Bold),
            ForeColor = Color.White,
            Dock = DockStyle.Top,
            Height = 54,
            Padding = new Padding(26, 12, 0, 0),
            AutoEllipsis = true
        });
        header.Controls.Add(new Label
        {
            Text = "Arşiv · Barkod ve raf etiketi · Fiyat · Excel ve stok araçları",
            Font = new Font(UiFonts.Family, 9.5F),
            ForeColor = Color.FromArgb(218, 232, 254),
            Dock = DockStyle.Bottom,
            Height = 28,
            Padding = new Padding(21, 0, 0, 6),
            AutoEllipsis = true
        });
        root.Controls.Add(header, 0, 0);

        TableLayoutPanel groups = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        // The 40/60 split gives the single-column barcode group less width than the two-column
        // group beside it.
        groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
        groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
        groups.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.Controls.Add(groups, 0, 1);

        Panel barcodeGroup = MakeGroup("BARKOD VE ETİKET İŞLEMLERİ", "Barkod, raf etiketi ve etiket tasarım araçları",
            Color.FromArgb(245, 244, 255), Color.FromArgb(224, 224, 255), 4);
        Panel otherGroup = MakeGroup("DİĞER İŞLEMLER", "Arşiv, liste, rapor, görsel, stok ve fiyat araçları",
            Color.FromArgb(241, 250, 250), Color.FromArgb(207, 246, 239), 7);
        groups.Controls.Add(barcodeGroup, 0, 0);
        groups.Controls.Add(otherGroup, 1, 0);

        // Builds a group panel whose header holds a title, a subtitle and a large icon. The
        // parameter id is used as the group's background colour, and iconKind selects a case in
        // StockCenterVectorIcon (4 and 7 here).
        Panel MakeGroup(string title, string subTitle, Color id, Color titleBg, int iconKind)
        {
            Panel g = new() { Dock = DockStyle.Fill, Margin = new Padding(4), BackColor = id, Padding = new Padding(3) };
            Panel top = new() { Dock = DockStyle.Top, Height = 91, BackColor = titleBg };
            Panel txt = new() { Dock = DockStyle.Fill, Padding = new Padding(0, 13, 8, 6) };
            txt.Controls.Add(new Label { Text = subTitle, Dock = DockStyle.Bottom, Height = 43,
                Font = new Font(UiFonts.Family, 9.5F), ForeColor = Color.FromArgb(18, 45, 86), TextAlign = ContentAlignment.TopLeft, AutoEllipsis = true });
            txt.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 27,
                Font = new Font(UiFonts.Family, 12F, FontStyle.Bold), ForeColor = Color.FromArgb(18, 45, 86), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true });
            top.Controls.Add(txt);
            // The icon is added after the Fill text panel. WinForms docks the later-added control
            // first, so the icon reserves its left strip before txt fills the rest.
            top.Controls.Add(StockCenterVectorIcon(iconKind, 68));
            g.Controls.Add(top);
            return g;
        }

        // titles, subtitles and backs are read by the item's position, not by its text. A tile's
        // visible title comes from here, and item.Text is only used in tooltips.
        string[] titles =
        {
            "Ürünü Arşivle", "Arşivdekiler", "Liste Yazdır", "Kategori Excel Raporu",
            "Barkod Etiketi Yazdır", "Etiket Tasarım Merkezi", "Toplu Ürün Görselleri",
            "Kritik Stok / Sipariş", "Fiyatsız Ürünler", "Toplu Fiyat Güncelle", "Değişen Raf Etiketleri", "Ana Sayfa"
        };

        string[] subtitles =
        {
            "Seçili ürünü arşive taşı", "Arşivdeki ürünleri göster", "Ürün listesini yazdır",
            "Kategori raporunu dışa aktar", "Etiket baskı ekranını aç", "Etiket şablonlarını düzenle",
            "Ürün resimlerini yönet", "Eksik stokları incele", "Eksik fiyatları listele",
            "Ürünlerin fiyatını değiştir", "Güncellenen etiketleri yazdır", "Stok ekranından çık"
        };
        // Background colours cycle with modulo, while titles and subtitles are clamped with
        // Math.Min. For example, a 14th item (i = 13) gets the title "Ana Sayfa" and the colour
        // backs[1].
        Color[] backs =
        {
            Color.FromArgb(255, 236, 234), Color.FromArgb(231, 240, 255), Color.FromArgb(225, 247, 246),
            Color.FromArgb(227, 247, 234), Color.FromArgb(237, 232, 255), Color.FromArgb(220, 236, 255),
            Color.FromArgb(247, 235, 255), Color.FromArgb(255, 244, 226), Color.FromArgb(255, 235, 232),
            Color.FromArgb(225, 249, 233), Color.FromArgb(239, 232, 255), Color.FromArgb(220, 234, 255)
        };

        TableLayoutPanel barcodeTiles = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8, 9, 8, 8), BackColor = barcodeGroup.BackColor };
        barcodeTiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Three equal rows hold the three barcode tiles.
        for (int i = 0; i < 3; i++) barcodeTiles.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333333F));

        TableLayoutPanel otherTiles = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(8, 9, 8, 8), BackColor = otherGroup.BackColor };
        otherTiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        otherTiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        // Five rows and two columns give ten slots. With twelve items, nine of them land here.
        for (int i = 0; i < 5; i++) otherTiles.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
        barcodeGroup.Controls.Add(barcodeTiles);
        // Moving the Fill tile grid to child index 0 makes it dock last, so it fills the space
        // under the group's Top header instead of being covered by it.
        barcodeGroup.Controls.SetChildIndex(barcodeTiles, 0);
        otherGroup.Controls.Add(otherTiles);
        otherGroup.Controls.SetChildIndex(otherTiles, 0);

        // barcodeIndex is the next free row in the barcode grid. otherIndex is a running slot
        // number that is turned into a column and row below.
        int barcodeIndex = 0;
        int otherIndex = 0;
        for (int i = 0; i < items.Count; i++)
        {
            ToolStripMenuItem item = items[i];
            Color back = backs[i % backs.Length];
            Panel h = new()
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(5),
                BackColor = back,
                Padding = new Padding(3),
                Cursor = Cursors.Hand
            };
            // The icon kind equals the item's position, so tile i draws case i. Positions past 11
            // fall to the default drawing.
            Control icon = StockCenterVectorIcon(i, 53);
            icon.Cursor = Cursors.Hand;

            TableLayoutPanel textGrid = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = back,
                Margin = Padding.Empty,
                Padding = new Padding(3, 7, 3, 6),
                Cursor = Cursors.Hand
            };
            textGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 53F));
            textGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 47F));

            Label ltitle = new()
            {
                Dock = DockStyle.Fill,
                Text = titles[Math.Min(i, titles.Length - 1)],
                Font = new Font(UiFonts.Family, 9.3F, FontStyle.Bold),
                ForeColor = Color.FromArgb(21, 47, 88),
                TextAlign = ContentAlignment.BottomLeft,
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            Label lsub = new()
            {
                Dock = DockStyle.Fill,
                Text = subtitles[Math.Min(i, subtitles.Length - 1)],
                Font = new Font(UiFonts.Family, 8.5F),
                ForeColor = Color.FromArgb(52, 73, 102),
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            textGrid.Controls.Add(ltitle, 0, 0);
            textGrid.Controls.Add(lsub, 0, 1);

            h.Controls.Add(textGrid);
            // As in MakeGroup, the icon is added last so it docks to the left before textGrid
            // fills the remainder.
            h.Controls.Add(icon);

            // Each tile gets its own ToolTip. The panel shows the menu text and the subtitle,
            // while the title label and the icon show only the menu text.
            ToolTip descriptionTip = new() { AutoPopDelay = 8500, InitialDelay = 350, ReshowDelay = 100 };
            descriptionTip.SetToolTip(h, item.Text + "\n" + subtitles[Math.Min(i, subtitles.Length - 1)]);
            descriptionTip.SetToolTip(ltitle, item.Text);
            descriptionTip.SetToolTip(lsub, subtitles[Math.Min(i, subtitles.Length - 1)]);
            descriptionTip.SetToolTip(icon, item.Text);

            // A disabled menu item disables the whole tile panel and its children, so none of the
            // click handlers below can fire for it.
            if (!item.Enabled) h.Enabled = false;
            // The window closes before the menu action runs. Because FormClosed has already nulled
            // modernStockCenter by then, an action that calls ShowModernStockExtras again builds a
            // new window. The handler is attached to every child as well, since a click on a label
            // or icon does not reach the panel.
            EventHandler invoke = (_, _) => { dialog.Close(); item.PerformClick(); };
            h.Click += invoke;
            textGrid.Click += invoke;
            ltitle.Click += invoke;
            lsub.Click += invoke;
            icon.Click += invoke;

            // Placement goes by position: items 4, 5 and 10 (label printing, label design, changed
            // shelf labels) go to the barcode group. Reordering the menu therefore moves tiles
            // between groups.
            if (i is 4 or 5 or 10)
                barcodeTiles.Controls.Add(h, 0, barcodeIndex++);
            else
            {
                // Slots fill row by row across two columns. otherIndex 0 goes to (0,0), 1 to
                // (1,0), 2 to (0,1), and 8 to (0,4).
                otherTiles.Controls.Add(h, otherIndex % 2, otherIndex / 2);
                otherIndex++;
            }
        }

        // The footer shows a fixed note on the left and a right-docked close button.
        Panel footer = new() { Dock = DockStyle.Fill, BackColor = dialog.BackColor };
        footer.Controls.Add(new Label
        {
            Text = "Mevcut işlemler korunur. TEST görünümü.",
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            ForeColor = Color.FromArgb(90, 108, 136),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(UiFonts.Family, 8.5F)
        });
        Button close = new()
        {
            Text = "Kapat",
            Dock = DockStyle.Right,
            Width = 145,
            BackColor = Color.FromArgb(25, 54, 94),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font(UiFonts.Family, 10F, FontStyle.Bold)
        };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => dialog.Close();
        footer.Controls.Add(close);
        root.Controls.Add(footer, 0, 2);
        // Setting CancelButton lets the Escape key close the window through the same button.
        dialog.CancelButton = close;
        // The field is assigned before Show so the reuse check at the top sees this window for as
        // long as it stays open.
        modernStockCenter = dialog;
        dialog.FormClosed += (_, _) => modernStockCenter = null;
        // Show with this as owner keeps the window non-modal and tied to the main form.
        // ShowInTaskbar is false, so it has no taskbar entry of its own.
        dialog.Show(this);
    }

    /// <summary>
    /// Returns a left-docked, transparent panel of the given width that redraws its icon on every
    /// Paint. Its height comes from docking, so the scale is computed at paint time.
    /// </summary>
    private static Control StockCenterVectorIcon(int kind, int width)
    {
        Panel icon = new() { Dock = DockStyle.Left, Width = width, BackColor = Color.Transparent };
        icon.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The scale fits the 32-unit grid inside an 8 px margin on each side. For a 53-wide,
            // 80-high panel, min(37/32, 64/32) gives about 1.156. A panel 16 px or smaller gives a
            // scale of zero or less and draws nothing.
            float scale = Math.Min((icon.Width - 16f) / 32f, (icon.Height - 16f) / 32f);
            if (scale <= 0) return;
            // The graphics state is saved so the translate and scale transforms are undone by
            // Restore at the end of the handler.
            System.Drawing.Drawing2D.GraphicsState state = e.Graphics.Save();
            // This centres the scaled square. In the example above the icon spans about 37 px, so
            // the x offset is (53 − 37) / 2 = 8.
            e.Graphics.TranslateTransform((icon.Width - scale * 32f) / 2f, (icon.Height - scale * 32f) / 2f);
            e.Graphics.ScaleTransform(scale, scale);
            // The pen width is in grid units, so after ScaleTransform the strokes grow with the
            // icon. The pen is disposed at the end of each paint.
            using var pen = new Pen(Color.FromArgb(20, 67, 116), 2.15F)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };
            void Line(float x1, float y1, float x2, float y2) => e.Graphics.DrawLine(pen, x1, y1, x2, y2);
            void Rect(float x, float y, float w, float h) => e.Graphics.DrawRectangle(pen, x, y, w, h);
            void Ellipse(float x, float y, float w, float h) => e.Graphics.DrawEllipse(pen, x, y, w, h);
            switch (kind)
            {
                case 0: Rect(6, 10, 20, 17); Rect(4, 6, 24, 5); Line(13, 17, 19, 17); break; // archive
                case 1: Ellipse(5, 5, 22, 22); Line(16, 9, 16, 16); Line(16, 16, 21, 19); break; // archived
                case 2: Rect(8, 4, 16, 8); Rect(6, 13, 20, 10); Rect(10, 20, 12, 8); break; // print
                case 3: Rect(5, 5, 22, 22); Line(5, 13, 27, 13); Line(5, 20, 27, 20); Line(13, 5, 13, 27); break; // excel
                case 4:
                    float[] xs = { 5, 9, 13, 19, 24, 27 };
                    // Bars at even x stop at 23 and bars at odd x stop at 26, giving the uneven
                    // lengths of a barcode. Only x = 24 is even here.
                    for (int i = 0; i < xs.Length; i++) Line(xs[i], 8, xs[i], xs[i] % 2 == 0 ? 23 : 26);
                    Line(5, 5, 27, 5); break; // barcode
                case 5: Rect(4, 7, 24, 18); Line(9, 12, 18, 12); Line(9, 17, 15, 17); Line(18, 24, 27, 15); Line(17, 27, 18, 24); break; // design
                case 6: Rect(4, 5, 24, 22); Ellipse(19, 9, 4, 4); Line(7, 24, 14, 16); Line(14, 16, 18, 20); Line(18, 20, 22, 15); Line(22, 15, 27, 22); break; // images
                case 7: e.Graphics.DrawPolygon(pen, new[] { new PointF(16, 4), new PointF(29, 27), new PointF(3, 27) }); Line(16, 12, 16, 19); Ellipse(15.2f, 23, 1.5f, 1.5f); break; // critical
                case 8: e.Graphics.DrawPolygon(pen, new[] { new PointF(5,11), new PointF(16,4), new PointF(28,16), new PointF(17,28), new PointF(5,16) }); Ellipse(10, 10, 3, 3); break; // missing price
                case 9: Line(5, 26, 5, 6); Line(5, 26, 27, 26); Line(9, 21, 15, 16); Line(15,16,20,19); Line(20,19,28,8); Line(23,8,28,8); Line(28,8,28,13); break; // batch price
                case 10: e.Graphics.DrawPolygon(pen, new[] { new PointF(5,5), new PointF(24,5), new PointF(28,16), new PointF(24,27), new PointF(5,27) }); Line(10,13,21,13); Line(10,19,18,19); break; // changed labels / tag
                case 11: Line(4, 16, 16, 5); Line(16, 5, 28, 16); Line(8, 14, 8, 27); Line(24, 14, 24, 27); Line(8, 27, 24, 27); break; // home
                // Any kind outside 0 to 11, such as an item past the twelfth, draws this generic
                // ring and cross shape.
                default: Ellipse(5, 5, 22, 22); Ellipse(12, 12, 8, 8); Line(16,1,16,5); Line(16,27,16,31); Line(1,16,5,16); Line(27,16,31,16); break;
            }
            e.Graphics.Restore(state);
        };
        return icon;
    }

    /// <summary>
    /// Opens the stock screen directly through ShowStockScreen, bypassing the tile window.
    /// </summary>
    private void OpenStockManager()
    {
        ShowStockScreen();
    }
}
