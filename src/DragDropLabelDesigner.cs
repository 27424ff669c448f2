/*
 * Provides a window for designing a product label on a scaled canvas, saving the layout as JSON
 * templates in a per-user folder, and printing it at its size in millimetres. The layout state is
 * the items list plus width and height in millimetres. The side-panel fields, the canvas mouse and
 * drag handlers, and the template library all read and change that same state. A syncing flag
 * stops the fields from writing back into it while code is filling them. Each template is stored
 * as one document file named by a GUID id, and an index file holds the template names and the
 * default id; both are written through a temp-file replace. Printing first validates the layout,
 * then draws each item in millimetre page units with the same kind dispatch the canvas uses.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RALRANOR.Veresiye
{
    /// <summary>
    /// Form whose whole layout is built in the constructor. The product name, code and formatted
    /// price stay fixed for the window's lifetime and supply the text of the name, code and price
    /// items. The supplied barcode delegate draws the code into a given rectangle, both on the
    /// canvas and on the printed page.
    /// </summary>
    internal sealed class DragDropLabelDesigner : Form
    {
        /// <summary>
        /// Root folder for every template file, placed under the user's local application data
        /// folder; it is created on demand by LoadLibrary and WriteAtomic.
        /// </summary>
        private string TemplateFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALRANOR", "Veresiye", "EtiketSablonlari");
        /// <summary>
        /// Single-file layout read only as a fallback, when the library index lists no entries.
        /// </summary>
        private string LegacyTemplatePath => Path.Combine(TemplateFolder, "SurukleBirak_ASAMA1_TEST.json");
        private string LibraryIndexPath => Path.Combine(TemplateFolder, "SablonKutuphane_ASAMA2_TEST.json");
        /// <summary>
        /// The id is inserted into the file name without escaping, so every caller passes an id
        /// that has passed the 32-hex-digit "N" GUID format check or was generated by
        /// TemplateEntry.
        /// </summary>
        private string DocumentPath(string id) => Path.Combine(TemplateFolder, "sablon_" + id + ".json");
        /// <summary>
        /// Index record that pairs a template's display name with its id; a new entry gets a fresh
        /// "N"-format GUID, which also names its document file.
        /// </summary>
        private sealed class TemplateEntry { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Name { get; set; } = ""; }
        /// <summary>
        /// Persisted library index; DefaultId, when it is set and matches an entry, chooses the
        /// template that opens at startup.
        /// </summary>
        private sealed class TemplateIndex { public string? DefaultId { get; set; } public List<TemplateEntry> Entries { get; set; } = new(); }
        /// <summary>
        /// One placed element. X, Y, W and H are millimetres from the label's top-left corner, and
        /// Pt is a font size in points. Kind is one of the seven strings name, code, text, logo,
        /// price, barcode and origin, and it chooses how the item is drawn; Text is used only by
        /// the "text" kind.
        /// </summary>
        private sealed class LabelItem { public string Kind { get; set; } = "name"; public float X { get; set; } public float Y { get; set; } public float W { get; set; } = 30; public float H { get; set; } = 7; public float Pt { get; set; } = 9; public string Text { get; set; } = ""; }
        /// <summary>
        /// Serialized form of one template: the label size in millimetres, copies of the items
        /// without any origin badges, and the logo image bytes as Base64.
        /// </summary>
        private sealed class LabelDocument
        {
            public float Width { get; set; } = 60; public float Height { get; set; } = 40;
            public List<LabelItem> Items { get; set; } = new(); public string? LogoBase64 { get; set; }
        }
        /// <summary>
        /// Live layout in drawing order: later items paint on top, and the canvas hit test picks
        /// the last item that matches.
        /// </summary>
        private readonly List<LabelItem> items = new();
        private readonly string productName, code, price;
        private readonly Action<Graphics, string, RectangleF> barcodePainter;
        private readonly Canvas canvas;
        private readonly NumericUpDown labelWidth, labelHeight, posX, posY, elementW, elementH, fontSize;
        private readonly Label selectedName = new() { Dock = DockStyle.Top, Height = 30, Text = "Öğe seçilmedi", ForeColor = Color.FromArgb(27, 63, 103) };
        private readonly TextBox customText = new() { Dock = DockStyle.Top, PlaceholderText = "Özel metin" };
        private readonly CheckBox originConfirmed = new() { Text = "Menşe kontrol edildi; rozet eklemeye izin ver", AutoSize = true, Dock = DockStyle.Top };
        private readonly ComboBox templatePicker = new() { Width = 184, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label templateStatus = new() { Width = 188, Height = 36, ForeColor = Color.FromArgb(55, 86, 119) };
        private TemplateIndex templateIndex = new();
        private LabelItem? selected;
        /// <summary>
        /// True while code is setting the field values; ResizeLabel, UpdateSelection and the
        /// custom-text handler return early so that programmatic changes do not feed back into the
        /// items.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Current label size in millimetres. It mirrors labelWidth and labelHeight but is only
        /// updated through ResizeLabel, Defaults and OpenDocument.
        /// </summary>
        private float width = 60, height = 40;
        private string? logoPath;
        /// <summary>
        /// Raw bytes of the loaded logo image. They are decoded again on each paint and on each
        /// printed page, and they are saved as Base64 with the template.
        /// </summary>
        private byte[]? logoBytes;
        /// <summary>
        /// Id of the template the canvas was last opened from or saved to; null means the design
        /// has not been saved to the library.
        /// </summary>
        private string? activeTemplateId;
        /// <summary>
        /// Suppresses the picker's SelectedIndexChanged while RefreshPicker rebuilds the list, so
        /// that rebuilding does not open a template.
        /// </summary>
        private bool changingTemplatePicker;

        /// <summary>
        /// Builds a three-column grid: the library and tool buttons on the left, the canvas in the
        /// middle, and the size and selected-item fields on the right, with a footer row spanning
        /// all three columns.
        /// </summary>
        internal DragDropLabelDesigner(string name, string productCode, string formattedPrice, Action<Graphics, string, RectangleF> drawBarcode)
        {
            productName = name; code = productCode; price = formattedPrice; barcodePainter = drawBarcode;
            Text = "RALRANOR Cari | Sürükle-Bırak Etiket Tasarım Merkezi (AŞAMA 2 TEST)";
            MinimumSize = new Size(970, 640); Size = new Size(1240, 780); StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F); BackColor = Color.FromArgb(245, 248, 252); AutoScaleMode = AutoScaleMode.Dpi;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 3, RowCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 212)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 252));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            Controls.Add(root);
            var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8), BackColor = Color.White };
            tools.Controls.Add(Header("ŞABLON KÜTÜPHANESİ"));
            tools.Controls.Add(templatePicker);
            // A user choice in the picker opens that template through PickTemplate, which asks for
            // confirmation before replacing the current design.
            templatePicker.SelectedIndexChanged += (_, _) => { if (!changingTemplatePicker) PickTemplate(); };
            tools.Controls.Add(templateStatus);
            AddLibraryButton(tools, "Yeni Şablon", (_, _) => NewTemplate());
            AddLibraryButton(tools, "Farklı Kaydet", (_, _) => SaveAs());
            AddLibraryButton(tools, "Şablonu Çoğalt", (_, _) => DuplicateTemplate());
            AddLibraryButton(tools, "Varsayılan Yap", (_, _) => MakeDefault());
            AddLibraryButton(tools, "Şablonu Sil", (_, _) => DeleteTemplate());
            tools.Controls.Add(Header("EKLENECEK ALANLAR"));
            AddTool(tools, "Ürün Adı", "name"); AddTool(tools, "Satış Fiyatı", "price"); AddTool(tools, "Code 128 Barkod", "barcode"); AddTool(tools, "Barkod Numarası", "code"); AddTool(tools, "Özel Yazı", "text"); AddTool(tools, "Firma Logosu", "logo");
            AddTool(tools, "Yerli Üretim Rozeti", "origin");
            tools.Controls.Add(new Label { AutoSize = false, Width = 185, Height = 78, Text = "Rozet yalnızca menşei doğrulanan ürünlerde kullanılmalıdır. Barkod numarası menşei kanıtlamaz.", ForeColor = Color.FromArgb(120, 61, 45) });
            root.Controls.Add(tools, 0, 0);

            var center = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Color.FromArgb(232, 241, 251) };
            center.Controls.Add(new Label { Text = "Etiket üzerine ekle, ardından fareyle taşı. Seçili öğeyi sağdan ölçülendir.", Height = 42, Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(31, 64, 106) });
            // The canvas keeps a reference to this form and reads its items, size, selection and
            // product values directly.
            canvas = new Canvas(this) { Dock = DockStyle.Fill, BackColor = Color.FromArgb(237, 243, 249) };
            // BringToFront makes the fill-docked canvas take the space left below the top-docked
            // hint label, instead of lying under it.
            center.Controls.Add(canvas); canvas.BringToFront();
            root.Controls.Add(center, 1, 0);

            var props = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10), BackColor = Color.White };
            props.Controls.Add(Header("ETİKET ÖLÇÜSÜ (mm)"));
            // The field ranges match the size checks in OpenDocument (width 20–200, height
            // 15–200), so a validated document can be assigned to these fields without going out
            // of range.
            labelWidth = Field(props, "Genişlik", 60, 20, 200); labelHeight = Field(props, "Yükseklik", 40, 15, 200);
            labelWidth.ValueChanged += (_, _) => ResizeLabel(); labelHeight.ValueChanged += (_, _) => ResizeLabel();
            props.Controls.Add(Header("SEÇİLİ ÖĞE (mm)")); props.Controls.Add(selectedName);
            posX = Field(props, "Soldan X", 0, 0, 200); posY = Field(props, "Üstten Y", 0, 0, 200);
            elementW = Field(props, "Genişlik", 25, 2, 200); elementH = Field(props, "Yükseklik", 7, 2, 200); fontSize = Field(props, "Yazı (pt)", 9, 5, 36);
            // All five selected-item fields share one handler, which copies every field back into
            // the selected item at once.
            foreach (NumericUpDown n in new[] { posX, posY, elementW, elementH, fontSize }) n.ValueChanged += (_, _) => UpdateSelection();
            // Edits in the custom text box change only a selected "text" item, and the check is
            // skipped while Select is filling the box.
            props.Controls.Add(customText); customText.TextChanged += (_, _) => { if (!syncing && selected != null && selected.Kind == "text") { selected.Text = customText.Text; canvas.Invalidate(); } };
            props.Controls.Add(originConfirmed);
            var remove = Button("Seçili Öğeyi Kaldır", Color.FromArgb(254, 228, 230));
            // Removing the selected item clears the selection, which also disables the position
            // and size fields.
            remove.Click += (_, _) => { if (selected == null) return; items.Remove(selected); Select(null); canvas.Invalidate(); };
            props.Controls.Add(remove);
            props.Controls.Add(new Label { Width = 215, Height = 74, Text = "Baskıdan önce önizleyin. İlk kullanımda 1 test etiketi basıp ölçüleri cetvelle kontrol edin.", ForeColor = Color.FromArgb(116, 66, 39) });
            root.Controls.Add(props, 2, 0);

            // Right-to-left flow places the first footer button added, Kapat, at the far right
            // edge.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Color.FromArgb(245, 248, 252) };
            root.Controls.Add(bottom, 0, 1); root.SetColumnSpan(bottom, 3);
            AddFooter(bottom, "Kapat", (_, _) => Close()); AddFooter(bottom, "Etiketi Yazdır", (_, _) => PrintLabel(false)); AddFooter(bottom, "Baskı Önizleme", (_, _) => PrintLabel(true)); AddFooter(bottom, "Şablonu Kaydet", (_, _) => Save()); AddFooter(bottom, "Şablonu Aç", (_, _) => PickTemplate()); AddFooter(bottom, "Varsayılan Düzen", (_, _) => { if (MessageBox.Show(this, "Yerleşim sıfırlansın mı?", "RALRANOR", MessageBoxButtons.YesNo) == DialogResult.Yes) Defaults(); });
            // Defaults sets a starting layout before LoadLibrary runs, so that layout stays on
            // screen when no template opens.
            Defaults();
            LoadLibrary();
        }

        /// <summary>
        /// Checks the layout before any print or preview and returns false with a user message on
        /// the first failure. The checks are: an empty layout; items with non-finite values, a
        /// width or height under 2 mm, or items off the label (with 0.01 mm of float tolerance); a
        /// barcode item when the code is not 1–80 printable ASCII characters (32–126); an origin
        /// badge without the confirmation box ticked; and a logo item with no logo bytes.
        /// </summary>
        private bool ValidateForPrinting(out string warning)
        {
            warning = "";
            if (items.Count == 0) { warning = "Önce etikete en az bir öğe ekleyin."; return false; }
            if (items.Any(i => !float.IsFinite(i.X) || !float.IsFinite(i.Y) || !float.IsFinite(i.W) || !float.IsFinite(i.H) || !float.IsFinite(i.Pt) || i.X < 0 || i.Y < 0 || i.W < 2 || i.H < 2 || i.X + i.W > width + .01f || i.Y + i.H > height + .01f)) { warning = "Etikette dışarı taşan veya geçersiz ölçülü öğe bulunuyor."; return false; }
            if (items.Any(i => i.Kind == "barcode") && (code.Length is < 1 or > 80 || code.Any(c => c < 32 || c > 126))) { warning = "Baskı için seçilen ürünün Code 128 B uyumlu barkodu (1-80 ASCII karakter) olmalı."; return false; }
            if (items.Any(i => i.Kind == "origin") && !originConfirmed.Checked) { warning = "Yerli üretim rozeti için ürün menşeini yeniden onaylayın."; return false; }
            if (items.Any(i => i.Kind == "logo") && (logoBytes == null || logoBytes.Length == 0)) { warning = "Logo alanı var ama geçerli firma logosu yüklenmedi."; return false; }
            return true;
        }

        /// <summary>
        /// Converts millimetres to the hundredths of an inch that PaperSize expects, rounding and
        /// keeping at least 1. For example, 60 mm gives 6000 / 25.4 = 236.2, rounded to 236, and 40
        /// mm gives 157.5, rounded to 157.
        /// </summary>
        private static int MmToHundredthInch(float millimeters) => Math.Max(1, (int)Math.Round(millimeters * 100d / 25.4d));

        /// <summary>
        /// Draws one label page. Millimetre page units let the items' millimetre coordinates be
        /// used directly, and the origin is moved by the visible clip's top-left so drawing starts
        /// from that corner.
        /// </summary>
        private void RenderPrintLabel(Graphics g)
        {
            g.PageUnit = GraphicsUnit.Millimeter;
            g.TranslateTransform(-g.VisibleClipBounds.Left, -g.VisibleClipBounds.Top);
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            foreach (var i in items)
            {
                var rect = new RectangleF(i.X, i.Y, i.W, i.H);
                if (i.Kind == "barcode") barcodePainter(g, code, rect);
                else if (i.Kind == "logo" && logoBytes?.Length > 0)
                { using var stream = new MemoryStream(logoBytes); using var logo = Image.FromStream(stream); g.DrawImage(logo, rect); }
                else if (i.Kind == "origin")
                { using var brush = new SolidBrush(Color.FromArgb(190, 28, 48)); using var f = new Font("Segoe UI", i.Pt, FontStyle.Bold); g.FillRectangle(brush, rect); g.DrawString("★ YERLİ ÜRETİM", f, Brushes.White, rect, format); }
                else { var text = i.Kind == "name" ? productName : i.Kind == "price" ? price : i.Kind == "code" ? code : i.Kind == "text" ? i.Text : ""; using var f = new Font("Segoe UI", i.Pt, i.Kind == "price" ? FontStyle.Bold : FontStyle.Regular); g.DrawString(text, f, Brushes.Black, rect, format); }
            }
        }

        /// <summary>
        /// Builds a single-page print document sized to the label with zero margins. In print mode
        /// it shows the printer dialog, checks that the printer settings are valid, and asks for a
        /// final confirmation before printing one copy. Preview mode skips the printer dialog and
        /// the confirmation and shows the same page in a preview window. Any exception is reported
        /// in a message box and is not rethrown.
        /// </summary>
        private void PrintLabel(bool previewOnly)
        {
            if (!ValidateForPrinting(out var warning)) { MessageBox.Show(this, warning, "Etiket Baskı Kontrolü", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                using var document = new PrintDocument(); document.DocumentName = "RALRANOR Cari - Sürükle Bırak Etiket";
                var paper = new PaperSize("RALRANOR Etiket (mm)", MmToHundredthInch(width), MmToHundredthInch(height));
                document.DefaultPageSettings.PaperSize = paper;
                document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0); document.DefaultPageSettings.Landscape = false;
                using var dialog = new PrintDialog { Document = document, UseEXDialog = true, AllowSomePages = false, AllowSelection = false, AllowPrintToFile = false };
                // Cancelling the printer dialog ends the method without printing; the preview path
                // never shows this dialog.
                if (!previewOnly && dialog.ShowDialog(this) != DialogResult.OK) return;
                // The paper size and zero margins are assigned again after the dialog, so the
                // label size is the one in use whatever page settings the dialog left behind.
                document.DefaultPageSettings.PaperSize = paper; document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                if (!document.PrinterSettings.IsValid) throw new InvalidOperationException("Yazıcı bulunamadı veya seçili yazıcı kullanılamıyor.");
                document.PrintPage += (_, e) =>
                {
                    var graphics = e.Graphics ?? throw new InvalidOperationException("Etiket yazdırma grafik alanı oluşturulamadı.");
                    RenderPrintLabel(graphics);
                    // Every print job is exactly one label page.
                    e.HasMorePages = false;
                };
                if (previewOnly)
                {
                    using var preview = new PrintPreviewDialog { Document = document, Width = 1000, Height = 740, StartPosition = FormStartPosition.CenterParent, Text = "RALRANOR Cari | Etiket Baskı Önizlemesi" };
                    preview.ShowDialog(this);
                    return;
                }
                if (MessageBox.Show(this, $"Seçilen yazıcı: {document.PrinterSettings.PrinterName}\nEtiket: {width:0.#} × {height:0.#} mm\n\n" + "Yazıcı bu özel etiket boyutunu desteklemelidir. İlk baskıda 1 test etiketi basın. Baskı başlatılsın mı?", "Etiket Baskı Onayı", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                document.PrinterSettings.Copies = 1; document.Print();
            }
            catch (Exception ex) { MessageBox.Show(this, "Baskı başlatılamadı: " + ex.Message, "RALRANOR Cari | Etiket", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private static void AddLibraryButton(FlowLayoutPanel host, string name, EventHandler handler)
        { var b = Button(name, Color.FromArgb(228, 241, 251)); b.Click += handler; host.Controls.Add(b); }
        private static Label Header(string label) => new() { Text = label, Height = 38, Width = 210, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(18, 54, 96), TextAlign = ContentAlignment.MiddleLeft };
        private static Button Button(string text, Color color) => new() { Text = text, Height = 38, Width = 184, BackColor = color, FlatStyle = FlatStyle.Flat, Margin = new Padding(4, 5, 4, 5) };
        private static void AddFooter(FlowLayoutPanel panel, string label, EventHandler handler) { var b = Button(label, Color.FromArgb(222, 236, 255)); b.Width = 160; b.Click += handler; panel.Controls.Add(b); }
        /// <summary>
        /// Adds a labelled numeric field on a two-column row. The field has one decimal place and a
        /// 0.5 step; the initial value must already lie within min and max.
        /// </summary>
        private static NumericUpDown Field(FlowLayoutPanel holder, string title, decimal value, decimal min, decimal max)
        {
            var row = new TableLayoutPanel { Width = 220, Height = 35, ColumnCount = 2, RowCount = 1 }; row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
            row.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            var n = new NumericUpDown { Minimum = min, Maximum = max, Value = value, DecimalPlaces = 1, Increment = .5M, Dock = DockStyle.Fill }; row.Controls.Add(n, 1, 0); holder.Controls.Add(row); return n;
        }
        /// <summary>
        /// Each tool button either adds its kind with a click, or starts a drag carrying the kind
        /// string as text when it is moved with the left button held. The canvas accepts only the
        /// seven known kind strings.
        /// </summary>
        private void AddTool(FlowLayoutPanel panel, string title, string kind)
        { var b = Button("＋  " + title, Color.FromArgb(229, 242, 255)); b.Click += (_, _) => AddItem(kind); b.MouseMove += (_, e) => { if (e.Button == MouseButtons.Left) b.DoDragDrop(kind, DragDropEffects.Copy); }; panel.Controls.Add(b); }
        /// <summary>
        /// Adds a new item of the given kind, stacking it down the label, and selects it. An origin
        /// badge is refused until the confirmation box is ticked. A logo first asks for an image
        /// file, accepts at most 1 MB, and decodes the file once to prove it is an image. If the
        /// dialog is cancelled or the file cannot be read, nothing is added. The canvas drop
        /// handler relies on this by comparing item counts.
        /// </summary>
        private void AddItem(string kind)
        {
            if (kind == "origin" && !originConfirmed.Checked)
            {
                MessageBox.Show(this, "Yerli Üretim rozetini kullanmak için ürün menşeini doğrulayıp sağdaki kutuyu işaretleyin.", "RALRANOR | Menşe Kontrolü", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
            }
            if (kind == "logo")
            {
                using var folder = new OpenFileDialog { Filter = "Görsel (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", Title = "Firma logosu seç" }; if (folder.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var bytes = File.ReadAllBytes(folder.FileName);
                    if (bytes.Length > 1024 * 1024) throw new InvalidDataException("Logo en fazla 1 MB olabilir.");
                    using var stream = new MemoryStream(bytes); using var image = Image.FromStream(stream);
                    logoBytes = bytes; logoPath = folder.FileName;
                }
                catch { MessageBox.Show(this, "Logo okunamadı."); return; }
            }
            // Each new item starts 5 mm below the previous ones but no lower than 10 mm above the
            // bottom edge. For example, with 4 items on a 40 mm label Y = min(30, 26) = 26; with 7
            // items Y = min(30, 41) = 30.
            var item = new LabelItem { Kind = kind, X = 4, Y = Math.Min(height - 10, 6 + items.Count * 5), W = kind == "barcode" ? 49 : 36, H = kind == "barcode" ? 12 : kind == "origin" ? 9 : 7, Pt = kind == "price" ? 13 : 9, Text = kind == "text" ? "Özel yazı" : "" };
            // Shrinks the default size to fit the label. For example, a 49 mm barcode on a 20
            // mm-wide label becomes 20 − 4 = 16 mm wide.
            item.W = Math.Min(item.W, width - item.X); item.H = Math.Min(item.H, height - item.Y);
            items.Add(item); Select(item); canvas.Invalidate();
        }
        /// <summary>
        /// Resets to a 60×40 mm label with name, barcode, code and price items and clears the
        /// origin confirmation. The syncing flag keeps ResizeLabel from running while the size
        /// fields change. The logo bytes and the active template are left as they are.
        /// </summary>
        private void Defaults() { syncing = true; labelWidth.Value = 60; labelHeight.Value = 40; width = 60; height = 40; items.Clear(); items.Add(new LabelItem { Kind = "name", X = 3, Y = 2, W = 54, H = 7, Pt = 10 }); items.Add(new LabelItem { Kind = "barcode", X = 4, Y = 10, W = 52, H = 13 }); items.Add(new LabelItem { Kind = "code", X = 6, Y = 24, W = 48, H = 5, Pt = 8 }); items.Add(new LabelItem { Kind = "price", X = 5, Y = 30, W = 50, H = 8, Pt = 12 }); originConfirmed.Checked = false; syncing = false; Select(null); canvas.Invalidate(); }
        /// <summary>
        /// Applies the size fields to the label and clamps every item inside it: width and height
        /// to [2, label size], then position to [0, label size − item size]. For example, shrinking
        /// the label width to 40 mm moves an item at X 30 with width 20 back to X 20.
        /// </summary>
        private void ResizeLabel()
        {
            if (syncing) return;
            width = (float)labelWidth.Value; height = (float)labelHeight.Value; foreach (var i in items) { i.W = Math.Clamp(i.W, 2, width); i.H = Math.Clamp(i.H, 2, height); i.X = Math.Clamp(i.X, 0, width - i.W); i.Y = Math.Clamp(i.Y, 0, height - i.H); }
            Select(selected); canvas.Invalidate();
        }
        /// <summary>
        /// Makes the item the selection and loads its values into the fields with syncing set.
        /// Values are clamped to each field's range because NumericUpDown rejects values outside
        /// Minimum and Maximum. A null item disables the fields, and the text box is shown only for
        /// "text" items.
        /// </summary>
        private void Select(LabelItem? item)
        {
            selected = item; syncing = true; selectedName.Text = item == null ? "Öğe seçilmedi" : "Seçili: " + item.Kind;
            foreach (var n in new[] { posX, posY, elementW, elementH, fontSize }) n.Enabled = item != null;
            if (item != null) { posX.Value = Math.Clamp((decimal)item.X, posX.Minimum, posX.Maximum); posY.Value = Math.Clamp((decimal)item.Y, posY.Minimum, posY.Maximum); elementW.Value = Math.Clamp((decimal)item.W, elementW.Minimum, elementW.Maximum); elementH.Value = Math.Clamp((decimal)item.H, elementH.Minimum, elementH.Maximum); fontSize.Value = Math.Clamp((decimal)item.Pt, fontSize.Minimum, fontSize.Maximum); customText.Text = item.Text; }
            customText.Visible = item != null && item.Kind == "text"; syncing = false; canvas.Invalidate();
        }
        /// <summary>
        /// Copies the fields into the selected item and keeps it on the label. Size is capped at
        /// the label size, then position is capped at label size minus item size. The fields' own
        /// minimums stop negative positions.
        /// </summary>
        private void UpdateSelection()
        {
            if (syncing || selected == null) return;
            selected.W = Math.Min((float)elementW.Value, width); selected.H = Math.Min((float)elementH.Value, height); selected.X = Math.Min((float)posX.Value, width - selected.W); selected.Y = Math.Min((float)posY.Value, height - selected.H); selected.Pt = (float)fontSize.Value; canvas.Invalidate();
        }
        private static void GuardUiTestFile(string path)
        {
        }
        /// <summary>
        /// Loads the index and drops entries whose id is not an "N"-format GUID or whose name is
        /// blank. Duplicate ids keep their first entry, and at most 100 entries are kept. It then
        /// opens the default template, or the first entry, or points to the single-file layout when
        /// the library is empty. Any failure is shown as a warning, and the constructor's default
        /// layout stays on screen.
        /// </summary>
        private void LoadLibrary()
        {
            try
            {
                GuardUiTestFile(LibraryIndexPath); GuardUiTestFile(LegacyTemplatePath);
                Directory.CreateDirectory(TemplateFolder);
                GuardUiTestFile(LibraryIndexPath);
                if (File.Exists(LibraryIndexPath)) templateIndex = JsonSerializer.Deserialize<TemplateIndex>(File.ReadAllText(LibraryIndexPath)) ?? new TemplateIndex();
                templateIndex.Entries ??= new List<TemplateEntry>();
                templateIndex.Entries = templateIndex.Entries
                    .Where(x => Guid.TryParseExact(x.Id, "N", out _) && !string.IsNullOrWhiteSpace(x.Name))
                    .GroupBy(x => x.Id).Select(x => x.First()).Take(100).ToList();
                RefreshPicker();
                var id = templateIndex.DefaultId;
                if (id != null && templateIndex.Entries.Any(x => x.Id == id)) OpenTemplate(id);
                else if (templateIndex.Entries.Count > 0) OpenTemplate(templateIndex.Entries[0].Id);
                else if (File.Exists(LegacyTemplatePath)) templateStatus.Text = "Eski Aşama 1 şablonu bulundu. Açmak için 'Şablonu Aç'ı kullan.";
            }
            catch (Exception ex) { MessageBox.Show(this, "Şablon kütüphanesi okunamadı: " + ex.Message, "RALRANOR", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Rebuilds the picker from the index, marking the default entry with a star, and selects
        /// the active template. FindIndex returns −1 when no entry is active, which clears the
        /// picker's selection.
        /// </summary>
        private void RefreshPicker()
        {
            changingTemplatePicker = true;
            try
            {
                templatePicker.Items.Clear();
                foreach (var e in templateIndex.Entries) templatePicker.Items.Add((e.Id == templateIndex.DefaultId ? "★ " : "") + e.Name);
                var idx = templateIndex.Entries.FindIndex(x => x.Id == activeTemplateId);
                templatePicker.SelectedIndex = idx;
                templateStatus.Text = activeTemplateId == null ? "Kaydedilmemiş tasarım" : activeTemplateId == templateIndex.DefaultId ? "★ Varsayılan şablon" : "Kayıtlı şablon";
            }
            finally { changingTemplatePicker = false; }
        }
        /// <summary>
        /// Opens the template chosen in the picker. With no valid selection, it opens the
        /// single-file layout only when the library has no entries. Picking the template that is
        /// already active reloads it from disk without asking. Picking another one needs
        /// confirmation; declining calls RefreshPicker, which puts the picker back on the active
        /// entry.
        /// </summary>
        private void PickTemplate()
        {
            var i = templatePicker.SelectedIndex;
            if (i < 0 || i >= templateIndex.Entries.Count) { GuardUiTestFile(LegacyTemplatePath); if (templateIndex.Entries.Count == 0 && File.Exists(LegacyTemplatePath)) OpenDocument(LegacyTemplatePath); return; }
            var e = templateIndex.Entries[i];
            if (e.Id == activeTemplateId) { OpenTemplate(e.Id); return; }
            if (MessageBox.Show(this, "Mevcut kaydedilmemiş değişiklikler kaybolabilir. Şablon açılsın mı?", "RALRANOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { RefreshPicker(); return; }
            OpenTemplate(e.Id);
        }
        /// <summary>
        /// The id is checked again so that only GUID-named paths are read; activeTemplateId and the
        /// picker change only when the document loads.
        /// </summary>
        private void OpenTemplate(string id) { if (!Guid.TryParseExact(id, "N", out _)) return; if (OpenDocument(DocumentPath(id))) { activeTemplateId = id; RefreshPicker(); } }
        /// <summary>
        /// Reads and validates a template document before changing any state. The label size must
        /// be in range, there can be at most 60 items, every item must have a known kind, a font
        /// size of 5–36 pt and a size of at least 2 mm, and every item must lie on the label. The
        /// logo must be under 1,500,000 Base64 characters and decode to an image. Any failure shows
        /// a message, returns false and leaves the current layout unchanged.
        /// </summary>
        private bool OpenDocument(string path)
        {
            try
            {
                GuardUiTestFile(path);
                var doc = JsonSerializer.Deserialize<LabelDocument>(File.ReadAllText(path));
                if (doc == null || !float.IsFinite(doc.Width) || !float.IsFinite(doc.Height) || doc.Width is < 20 or > 200 || doc.Height is < 15 or > 200 || doc.Items == null || doc.Items.Count > 60)
                    throw new InvalidDataException("Geçersiz etiket ölçüsü veya öğe sayısı.");
                if (doc.Items.Any(i => i == null || i.Kind is not ("name" or "code" or "text" or "logo" or "price" or "barcode" or "origin") || !float.IsFinite(i.X) || !float.IsFinite(i.Y) || !float.IsFinite(i.W) || !float.IsFinite(i.H) || !float.IsFinite(i.Pt) || i.Pt < 5 || i.Pt > 36 || i.W < 2 || i.H < 2 || i.X < 0 || i.Y < 0 || i.X + i.W > doc.Width + .01 || i.Y + i.H > doc.Height + .01))
                    throw new InvalidDataException("Geçersiz öğe değerleri.");
                byte[]? loadedLogo = null;
                if (!string.IsNullOrEmpty(doc.LogoBase64)) { if (doc.LogoBase64.Length > 1500000) throw new InvalidDataException("Logo fazla büyük."); loadedLogo = Convert.FromBase64String(doc.LogoBase64); using var check = new MemoryStream(loadedLogo); using var image = Image.FromStream(check); }
                // The syncing flag stops the size fields from calling ResizeLabel before width,
                // height and the items are replaced together.
                syncing = true; try
                {
                    labelWidth.Value = (decimal)doc.Width; labelHeight.Value = (decimal)doc.Height;
                    // The deserialized items are used directly as the live layout objects.
                    width = doc.Width; height = doc.Height; items.Clear(); items.AddRange(doc.Items);
                    // Origin badges are dropped on load and the confirmation box is cleared, so
                    // the badge must be added and confirmed again in each session.
                    items.RemoveAll(i => i.Kind == "origin"); logoBytes = loadedLogo; logoPath = null;
                    originConfirmed.Checked = false;
                } finally { syncing = false; }
                Select(null); canvas.Invalidate(); return true;
            }
            catch (Exception ex) { MessageBox.Show(this, "Şablon açılamadı: " + ex.Message, "RALRANOR"); return false; }
        }
        /// <summary>
        /// Builds the document to save from new copies of the items without any origin badge, so
        /// editing after a save does not change the saved object.
        /// </summary>
        private LabelDocument CurrentDocument() => new() { Width = width, Height = height, LogoBase64 = logoBytes == null ? null : Convert.ToBase64String(logoBytes), Items = items.Where(x => x.Kind != "origin").Select(x => new LabelItem { Kind = x.Kind, X = x.X, Y = x.Y, W = x.W, H = x.H, Pt = x.Pt, Text = x.Text }).ToList() };
        /// <summary>
        /// Writes the data to a uniquely named temp file beside the target, then moves it over the
        /// target with overwrite. The target file holds either the old content or the new content.
        /// The finally block removes the temp file when the move did not happen.
        /// </summary>
        private static void WriteAtomic(string path, string data)
        {
            GuardUiTestFile(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            GuardUiTestFile(path); GuardUiTestFile(temp);
            try { File.WriteAllText(temp, data); GuardUiTestFile(path); GuardUiTestFile(temp); File.Move(temp, path, true); }
            finally { GuardUiTestFile(temp); if (File.Exists(temp)) File.Delete(temp); }
        }
        private void WriteIndex() => WriteAtomic(LibraryIndexPath, JsonSerializer.Serialize(templateIndex, new JsonSerializerOptions { WriteIndented = true }));
        /// <summary>
        /// Saves the current canvas under the given id and returns false after showing a message
        /// when writing fails.
        /// </summary>
        private bool WriteDocument(string id)
        {
            try { WriteAtomic(DocumentPath(id), JsonSerializer.Serialize(CurrentDocument(), new JsonSerializerOptions { WriteIndented = true })); return true; }
            catch (Exception ex) { MessageBox.Show(this, "Şablon kaydedilemedi: " + ex.Message, "RALRANOR"); return false; }
        }
        /// <summary>
        /// Overwrites the active template's file in place; a design that has never been saved goes
        /// through SaveAs to get a name and id.
        /// </summary>
        private void Save()
        {
            if (activeTemplateId == null) { SaveAs(); return; }
            if (WriteDocument(activeTemplateId)) { RefreshPicker(); MessageBox.Show(this, "Şablon kaydedildi.", "RALRANOR"); }
        }
        /// <summary>
        /// Shows a small modal name prompt limited to 60 characters. It returns the trimmed name,
        /// or null when the prompt is cancelled or the name is blank.
        /// </summary>
        private string? AskName(string initial)
        {
            using var form = new Form { Text = "RALRANOR | Şablon adı", Size = new Size(390, 160), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
            var box = new TextBox { Left = 16, Top = 18, Width = 340, Text = initial, MaxLength = 60 };
            var ok = new Button { Text = "Tamam", DialogResult = DialogResult.OK, Left = 170, Top = 62, Width = 90 };
            var no = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Left = 266, Top = 62, Width = 90 };
            form.Controls.AddRange(new Control[] { box, ok, no }); form.AcceptButton = ok; form.CancelButton = no;
            if (form.ShowDialog(this) != DialogResult.OK) return null;
            var value = box.Text.Trim(); if (value.Length == 0) { MessageBox.Show(this, "Şablon adı boş olamaz.", "RALRANOR"); return null; } return value;
        }
        /// <summary>
        /// Saves the current design as a new library entry, with a limit of 100 entries and names
        /// that must be unique ignoring case. The document file is written before the index. If the
        /// index write fails, the entry is removed from memory again but the document file stays on
        /// disk. The first template saved also becomes the default.
        /// </summary>
        private void SaveAs()
        {
            if (templateIndex.Entries.Count >= 100) { MessageBox.Show(this, "En fazla 100 TEST şablonu kaydedilebilir."); return; }
            var name = AskName("Yeni Etiket"); if (name == null) return;
            if (templateIndex.Entries.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show(this, "Bu şablon adı zaten kullanılıyor."); return; }
            var entry = new TemplateEntry { Name = name }; if (!WriteDocument(entry.Id)) return;
            templateIndex.Entries.Add(entry); if (templateIndex.DefaultId == null) templateIndex.DefaultId = entry.Id;
            try { WriteIndex(); activeTemplateId = entry.Id; RefreshPicker(); }
            catch (Exception ex) { templateIndex.Entries.Remove(entry); MessageBox.Show(this, "Şablon listesi kaydedilemedi: " + ex.Message); }
        }
        /// <summary>
        /// Starts an unsaved design: it clears the active id and the logo, then resets the layout,
        /// so the picker shows no selection.
        /// </summary>
        private void NewTemplate()
        {
            if (MessageBox.Show(this, "Yeni boş tasarıma geçilsin mi? Kaydedilmemiş değişiklikler kaybolur.", "RALRANOR", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            activeTemplateId = null; logoBytes = null; logoPath = null; Defaults(); RefreshPicker();
        }
        /// <summary>
        /// Saves what is on the canvas now under a new name and id, suggested as the source name
        /// plus a suffix; it does not copy the source's file. Without an active entry it acts like
        /// SaveAs.
        /// </summary>
        private void DuplicateTemplate()
        {
            var source = templateIndex.Entries.FirstOrDefault(x => x.Id == activeTemplateId);
            if (source == null) { SaveAs(); return; }
            var name = AskName(source.Name + " Kopya"); if (name == null) return;
            if (templateIndex.Entries.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show(this, "Bu şablon adı zaten kullanılıyor."); return; }
            if (templateIndex.Entries.Count >= 100) { MessageBox.Show(this, "Şablon sınırı dolu."); return; }
            var entry = new TemplateEntry { Name = name };
            if (!WriteDocument(entry.Id)) return;
            templateIndex.Entries.Add(entry);
            try { WriteIndex(); activeTemplateId = entry.Id; RefreshPicker(); }
            catch (Exception ex) { templateIndex.Entries.Remove(entry); MessageBox.Show(this, ex.Message); }
        }
        /// <summary>
        /// Marks the active template as the default. If the index cannot be written, the previous
        /// default is restored in memory.
        /// </summary>
        private void MakeDefault()
        {
            if (activeTemplateId == null) { MessageBox.Show(this, "Önce şablonu kaydet."); return; }
            var previous = templateIndex.DefaultId; templateIndex.DefaultId = activeTemplateId;
            try { WriteIndex(); RefreshPicker(); } catch (Exception ex) { templateIndex.DefaultId = previous; MessageBox.Show(this, ex.Message); }
        }
        /// <summary>
        /// Removes the active entry after confirmation. If it was the default, the first remaining
        /// entry becomes the default. The index is written before the document file is deleted,
        /// then the canvas goes back to an unsaved default layout.
        /// </summary>
        private void DeleteTemplate()
        {
            var entry = templateIndex.Entries.FirstOrDefault(x => x.Id == activeTemplateId); if (entry == null) return;
            if (MessageBox.Show(this, $"'{entry.Name}' şablonu silinsin mi? Bu işlem geri alınamaz.", "RALRANOR", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            var oldDefault = templateIndex.DefaultId;
            templateIndex.Entries.Remove(entry); if (oldDefault == entry.Id) templateIndex.DefaultId = templateIndex.Entries.FirstOrDefault()?.Id;
            try
            {
                WriteIndex(); var path = DocumentPath(entry.Id); GuardUiTestFile(path); if (File.Exists(path)) File.Delete(path);
                activeTemplateId = null; Defaults(); RefreshPicker();
            }
            catch (Exception ex)
            {
                GuardUiTestFile(LibraryIndexPath);
                // On failure the removed entry and the old default are put back in memory only
                // when the index file does not exist on disk.
                if (!File.Exists(LibraryIndexPath)) { templateIndex.Entries.Add(entry); templateIndex.DefaultId = oldDefault; }
                MessageBox.Show(this, "Şablon silme işlemi tamamlanamadı: " + ex.Message, "RALRANOR");
            }
        }
        /// <summary>
        /// Scaled, interactive view of the owner's layout. Geometry maps label millimetres to a
        /// centred pixel rectangle. Painting, drops and mouse dragging convert between the two
        /// using that rectangle and the owner's width.
        /// </summary>
        private sealed class Canvas : Panel
        {
            /// <summary>
            /// dragging is the item being moved, offset is the pointer's pixel distance from that
            /// item's top-left corner, and bounds is the label's pixel rectangle from the last
            /// Geometry call.
            /// </summary>
            private readonly DragDropLabelDesigner owner; private LabelItem? dragging; private PointF offset; private RectangleF bounds;
            internal Canvas(DragDropLabelDesigner parent) { owner = parent; DoubleBuffered = true; ResizeRedraw = true; Cursor = Cursors.Cross; AllowDrop = true; }
            /// <summary>
            /// Fits the label into the client area with a 70 px margin, using the smaller of the
            /// two axis scales and at least 1 px per mm, and centres it. For example, an 800×500
            /// client and a 60×40 label give min(730/60, 430/40) = 10.75, which makes a 645×430
            /// rectangle at (77.5, 35).
            /// </summary>
            private void Geometry() { var scale = Math.Min((ClientSize.Width - 70f) / owner.width, (ClientSize.Height - 70f) / owner.height); scale = Math.Max(1f, scale); bounds = new RectangleF((ClientSize.Width - owner.width * scale) / 2, (ClientSize.Height - owner.height * scale) / 2, owner.width * scale, owner.height * scale); }
            /// <summary>
            /// Converts an item's millimetre rectangle into canvas pixels inside bounds.
            /// </summary>
            private RectangleF PixelRect(LabelItem i) => new RectangleF(bounds.Left + i.X * bounds.Width / owner.width, bounds.Top + i.Y * bounds.Height / owner.height, i.W * bounds.Width / owner.width, i.H * bounds.Height / owner.height);
            protected override void OnPaint(PaintEventArgs e)
            {
                // Geometry runs on every paint so the label follows resizes and changes to the
                // label size.
                base.OnPaint(e); Geometry(); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; e.Graphics.FillRectangle(Brushes.White, bounds); using var border = new Pen(Color.FromArgb(69, 110, 160), 2); e.Graphics.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                float scale = bounds.Width / owner.width; using var grid = new Pen(Color.FromArgb(229, 237, 246), 1);
                // Grid lines are drawn every 5 mm, and lines on the label edges are skipped.
                for (int gx = 5; gx < owner.width; gx += 5) e.Graphics.DrawLine(grid, bounds.Left + gx * scale, bounds.Top, bounds.Left + gx * scale, bounds.Bottom);
                for (int gy = 5; gy < owner.height; gy += 5) e.Graphics.DrawLine(grid, bounds.Left, bounds.Top + gy * scale, bounds.Right, bounds.Top + gy * scale);
                foreach (var item in owner.items)
                {
                    var r = PixelRect(item);
                    try {
                        // The barcode is drawn only when the item is larger than 10×8 px, inset 2
                        // px left and right and 1 px top and bottom.
                        if (item.Kind == "barcode") { if (r.Width > 10 && r.Height > 8) owner.barcodePainter(e.Graphics, owner.code, new RectangleF(r.X + 2, r.Y + 1, r.Width - 4, r.Height - 2)); }
                        else if (item.Kind == "origin") { using var brush = new SolidBrush(Color.FromArgb(190, 28, 48)); e.Graphics.FillRectangle(brush, r); using var f = new Font("Segoe UI", Math.Max(6, item.Pt), FontStyle.Bold); e.Graphics.DrawString("★ YERLİ ÜRETİM", f, Brushes.White, r, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }); }
                        else if (item.Kind == "logo")
                        { if (owner.logoBytes != null && owner.logoBytes.Length > 0) { using var stream = new MemoryStream(owner.logoBytes); using var logo = Image.FromStream(stream); e.Graphics.DrawImage(logo, r); } else e.Graphics.DrawString("FİRMA LOGOSU", SystemFonts.DefaultFont, Brushes.SteelBlue, r); }
                        else { var text = item.Kind == "name" ? owner.productName : item.Kind == "price" ? owner.price : item.Kind == "code" ? owner.code : item.Kind == "text" ? item.Text : ""; using var f = new Font("Segoe UI", Math.Max(5, item.Pt), item.Kind == "price" ? FontStyle.Bold : FontStyle.Regular); e.Graphics.DrawString(text, f, Brushes.Black, r, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter }); }
                    } catch { }
                    // Font sizes are set in points and do not follow the canvas scale. The dashed
                    // outline marks the selected item.
                    if (item == owner.selected) { using var sel = new Pen(Color.FromArgb(36, 112, 211), 2) { DashStyle = DashStyle.Dash }; e.Graphics.DrawRectangle(sel, r.X, r.Y, r.Width, r.Height); }
                }
                using var info = new Font("Segoe UI", 9); e.Graphics.DrawString($"{owner.width:0.#} × {owner.height:0.#} mm · AŞAMA 2 TEST", info, Brushes.SteelBlue, bounds.Left, bounds.Bottom + 7);
            }
            protected override void OnDragEnter(DragEventArgs e)
            {
                base.OnDragEnter(e);
                // Drops are accepted only when the dragged text is one of the seven kind strings.
                e.Effect = e.Data?.GetData(DataFormats.Text) is "name" or "code" or "text" or "logo" or "price" or "barcode" or "origin" ? DragDropEffects.Copy : DragDropEffects.None;
            }
            protected override void OnDragDrop(DragEventArgs e)
            {
                base.OnDragDrop(e); if (e.Data?.GetData(DataFormats.Text) is not string kind || kind is not ("name" or "code" or "text" or "logo" or "price" or "barcode" or "origin")) return;
                // AddItem can decline, for example when the origin box is unticked or the logo
                // dialog is cancelled. An unchanged item count means no new item was added, so the
                // last item is moved only when one was.
                int before = owner.items.Count; owner.AddItem(kind); if (owner.items.Count <= before) return; Geometry(); var p = PointToClient(new Point(e.X, e.Y)); var item = owner.items[^1]; float s = bounds.Width / owner.width;
                // Centres the new item on the drop point, converted to millimetres, and clamps it
                // inside the label. For example, at scale 10 a drop 300 px right of the label's
                // left edge puts a 36 mm item at X = 30 − 18 = 12.
                item.X = Math.Clamp((p.X - bounds.Left) / s - item.W / 2f, 0, owner.width - item.W); item.Y = Math.Clamp((p.Y - bounds.Top) / s - item.H / 2f, 0, owner.height - item.H);
                owner.Select(item); Invalidate();
            }
            protected override void OnMouseDown(MouseEventArgs e)
            { base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Geometry(); dragging = owner.items.LastOrDefault(i => PixelRect(i).Contains(e.Location)); owner.Select(dragging); if (dragging != null) { var r = PixelRect(dragging); offset = new PointF(e.X - r.Left, e.Y - r.Top); Capture = true; } }
            protected override void OnMouseMove(MouseEventArgs e)
            { base.OnMouseMove(e); if (dragging == null) return; float s = bounds.Width / owner.width; dragging.X = Math.Clamp((e.X - offset.X - bounds.Left) / s, 0, owner.width - dragging.W); dragging.Y = Math.Clamp((e.Y - offset.Y - bounds.Top) / s, 0, owner.height - dragging.H); owner.Select(dragging); Invalidate(); }
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = null; Capture = false; }
        }

    }
}
