/*
 * Builds the photo PLU grid on the sales screen. It loads active products that have a PLU number,
 * filtered by the selected category, and shows one page of them as SalesPluCard buttons with
 * thumbnails. Each card is wired for click-to-basket, right-button drag to reorder, and a context
 * menu. LoadPluButtons tears down the previous cards before rebuilding, and its finally block
 * queues a reflow. QueuePluReflow posts FitPluCards through BeginInvoke so card widths are
 * recalculated after layout has settled, and the pluReflowQueued and fittingPluCards flags stop
 * reflows from stacking up or re-entering.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static RALRANOR.Veresiye.UiStyle;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// Decodes stored image bytes into a fixed 140×110 thumbnail. Values that are not a byte array,
    /// empty arrays and any decode failure give null. The scaled Bitmap is drawn as a new image,
    /// which lets the stream and the source image be disposed on return.
    /// </summary>
    private static Image? DecodeThumb(object value)
    {
        if (value is not byte[] bytes || bytes.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            using var source = Image.FromStream(stream);
            return new Bitmap(source, new Size(140, 110));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Draws a tile the same size as DecodeThumb's output. The caller owns the returned bitmap and
    /// must dispose it.
    /// </summary>
    private static Image PlaceholderThumb()
    {
        var bitmap = new Bitmap(140, 110);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.FromArgb(231, 240, 252));
        using var brush = new SolidBrush(Blue);
        using var font = new Font("Segoe UI Symbol", 42f, FontStyle.Bold);
        g.DrawString("▣", font, brush, 42f, 23f);
        return bitmap;
    }

    private void LoadPluButtons()
    {
        // Layout is suspended while many cards are removed and added so the panel lays out once.
        // The finally block resumes it.
        pluBar.SuspendLayout();
        try
        {
            // Repeatedly removing index 0 empties the panel. Plain buttons have their image
            // disposed here, while SalesPluCard images are released by each card's own Disposed
            // handler.
            pluButtons.Clear();
            while (pluBar.Controls.Count > 0)
            {
                var existing = pluBar.Controls[0];
                pluBar.Controls.RemoveAt(0);
                if (existing is Button oldButton && existing is not SalesPluCard) oldButton.Image?.Dispose();
                existing.Dispose();
            }
            // With no selection the all-products label is used. That label maps to an empty @cat,
            // which makes the WHERE clause skip the category filter.
            var selectedCategory = pluCategories.SelectedItem?.ToString() ?? "Tüm PLU ürünleri";
            // The LEFT JOIN with COALESCE gives 0 for products that have no scale-preference row.
            var pluT = Db.Query(@"SELECT u.id,u.ad,u.satis_kurus,u.stok_milli,u.kritik_stok_milli,u.resim,u.plu,u.birim,
            COALESCE(p.otomatik_cagir,0) AS otomatik_terazi
            FROM urunler u LEFT JOIN urun_terazi_tercihleri p ON p.urun_id=u.id
            WHERE u.aktif=1 AND u.plu>0 AND (@cat='' OR u.kategori=@cat)
            ORDER BY u.plu, u.ad", ("@cat", selectedCategory == "Tüm PLU ürünleri" ? "" : selectedCategory));
            // Ceiling division. With a page size of 12, 25 rows give (25+11)/12 = 3 pages. Zero
            // rows still give 1 page, so the clamp below always has a valid range.
            var pageCount = Math.Max(1, (pluT.Rows.Count + PluPageSize - 1) / PluPageSize);
            // Keeps the page index valid when a category change or a removed PLU shrinks the list.
            pluPageIndex = Math.Clamp(pluPageIndex, 0, pageCount - 1);
            pluPageLabel.Text = $"{pluPageIndex + 1}/{pageCount}";
            pluPrevious.Enabled = pluPageIndex > 0; pluNext.Enabled = pluPageIndex + 1 < pageCount;
            var pageRows = pluT.Rows.Cast<DataRow>().Skip(pluPageIndex * PluPageSize).Take(PluPageSize);
            foreach (DataRow r in pageRows)
            {
                int id = Convert.ToInt32(r["id"]); string name = r["ad"].ToString()!;
                long price = Convert.ToInt64(r["satis_kurus"]), stock = Convert.ToInt64(r["stok_milli"]), critical = Convert.ToInt64(r["kritik_stok_milli"]);
                bool weighted = IsWeightUnit(r["birim"]?.ToString());
                // Automatic scale calls apply only to weight-unit products, whatever the
                // preference row says.
                bool automaticScale = weighted && Convert.ToInt32(r["otomatik_terazi"]) == 1;
                var image = DecodeThumb(r["resim"]);
                // Out-of-stock cards are only marked and stay clickable. AddToBasket rejects them
                // through its stock check.
                var b = new SalesPluCard { ProductName = (automaticScale ? "⚖ " : "") + name, PriceText = Money(price), StockText = "", ProductImage = image, OutOfStock = stock <= 0, LowStock = false, Font = new Font(UiFonts.Family, 10f, FontStyle.Bold), BackColor = Color.White, ForeColor = Ink, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Width = 174, Height = 194, Margin = new Padding(5), Padding = new Padding(6) };
                b.FlatAppearance.BorderColor = stock <= 0 ? Red : Color.FromArgb(216, 227, 241); b.FlatAppearance.BorderSize = 1;
                RoundCorners(b, 14);
                b.AllowDrop = true;
                // The right button starts drag tracking, so the left button stays free for the
                // normal click.
                b.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) { draggedPluId = id; dragStartPoint = e.Location; } };
                b.MouseMove += (_, e) =>
                {
                    if (e.Button != MouseButtons.Right || draggedPluId != id) return;
                    // Dragging starts only once the pointer leaves the system drag rectangle. The
                    // product id is the payload, and draggedPluId is cleared after DoDragDrop
                    // returns.
                    if (Math.Abs(e.X - dragStartPoint.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - dragStartPoint.Y) > SystemInformation.DragSize.Height)
                    { b.DoDragDrop(id, DragDropEffects.Move); draggedPluId = null; }
                };
                b.DragEnter += (_, e) => { if (e.Data?.GetDataPresent(typeof(int)) == true) e.Effect = DragDropEffects.Move; };
                // Dropping one card onto another swaps the PLU order of the dragged id and this
                // card's id.
                b.DragDrop += (_, e) => { if (e.Data?.GetData(typeof(int)) is int source) Safe(() => SwapPluOrder(source, id)); };
                var menu = new ContextMenuStrip();
                if (weighted)
                {
                    // Marks this product as the pending scale request before simulating the scale
                    // reading.
                    menu.Items.Add("⚖ Teraziden Çağır (TEST)", null, (_, _) => { pendingPluScaleProductId = id; SimulateScaleForPluProduct(id, name); });
                    if (automaticScale)
                    {
                        menu.Items.Add("⚖ Otomatik teraziden çağırmayı kapat", null, (_, _) =>
                        {
                            if (!RequirePermission("PRODUCT_EDIT", "Ürün terazi tercihi")) return;
                            if (RalranorDialogs.Show(this, name + " için otomatik terazi çağrısı kapatılsın mı?", "RALRANOR • Otomatik Terazi", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                            // Rebuilds the cards after the update so this one loses its ⚖ prefix
                            // and its click goes straight to the basket.
                            Safe(() => { Db.Execute("UPDATE urun_terazi_tercihleri SET otomatik_cagir=0 WHERE urun_id=@id", ("@id", id)); LoadPluButtons(); });
                        });
                    }
                    // Cancels only when the pending request belongs to this product. Otherwise the
                    // menu item does nothing.
                    menu.Items.Add("× Terazi Çağrısını İptal Et", null, (_, _) => { if (pendingPluScaleProductId == id) { pendingPluScaleProductId = null; RalranorDialogs.Show(this, "Bekleyen terazi TEST çağrısı iptal edildi. Sepet değişmedi.", "RALRANOR • Terazi", MessageBoxButtons.OK, MessageBoxIcon.Information); } });
                    menu.Items.Add(new ToolStripSeparator());
                }
                // Categories and cards are rebuilt after editing because the name, price, PLU or
                // category may have changed.
                menu.Items.Add("✎ PLU Düzenle / Stok Kartı", null, (_, _) => { EditProduct(true, id); ReloadPluCategories(); LoadPluButtons(); });
                menu.Items.Add("▥ Barkod Etiketi Yazdır", null, (_, _) => ShowBarcodeLabelDialog(id));
                menu.Items.Add(new ToolStripSeparator());
                // Setting plu to 0 drops the product from the query's u.plu>0 filter. The product
                // row itself is kept.
                menu.Items.Add("× PLU Kaldır", null, (_, _) => { if (RalranorDialogs.Show(this, name + " ürününü fotoğraflı PLU ekranından kaldırmak istiyor musunuz?\nÜrün ve stok kayıtları silinmeyecek.", "PLU Kaldır", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return; Safe(() => { Db.Execute("UPDATE urunler SET plu=0 WHERE id=@id", ("@id", id)); LoadPluButtons(); }); });
                b.ContextMenuStrip = menu;
                var photoTip = new ToolTip { InitialDelay = 450, ReshowDelay = 100, AutoPopDelay = 5000 };
                photoTip.SetToolTip(b, name + "\n" + Money(price) + (stock <= 0 ? "\nSTOK YOK" : ""));
                // Each card owns its menu, tooltip and image, and these are released with the
                // card, including when LoadPluButtons clears the panel.
                b.Disposed += (_, _) => { menu.Dispose(); photoTip.Dispose(); b.ProductImage?.Dispose(); };
                b.Click += (_, _) =>
                {
                    // Automatic-scale cards never add directly. They route through the scale
                    // simulation with the pending id set.
                    if (automaticScale)
                    {
                        pendingPluScaleProductId = id;
                        SimulateScaleForPluProduct(id, name);
                        return;
                    }
                    AddToBasket(id, name, price);
                };
                pluBar.Controls.Add(b); pluButtons.Add(b);
            }
            // The count shown is the total across all pages, not just the visible page.
            fastHint.Text = (pluT.Rows.Count == 0 ? "  PLU bulunamadı • Stok Yönetimi'nden ürüne PLU numarası verin" : "  FOTOĞRAFLI PLU • " + pluT.Rows.Count + " ürün • Adet* barkod • F2 Barkod / F3 Ara");
        }
        finally { pluBar.ResumeLayout(true); QueuePluReflow(); }
    }

    /// <summary>
    /// Coalesces repeated requests into one posted call. BeginInvoke needs a created handle, so
    /// nothing is queued before the handle exists.
    /// </summary>
    private void QueuePluReflow()
    {
        if (pluReflowQueued || pluBar.IsDisposed || !pluBar.IsHandleCreated) return;
        pluReflowQueued = true;
        pluBar.BeginInvoke(new Action(() =>
        {
            pluReflowQueued = false;
            if (pluBar.IsDisposed) return;
            FitPluCards();
        }));
    }

    private void FitPluCards()
    {
        // The fittingPluCards flag prevents re-entry while card widths are being changed.
        if (fittingPluCards || pluButtons.Count == 0 || pluBar.IsDisposed || !pluBar.IsHandleCreated) return;
        fittingPluCards = true;
        pluBar.SuspendLayout();
        try
        {
            // Usable width after padding, the scrollbar and 12 px of slack, never below 155.
            int clientWidth = Math.Max(155, pluBar.ClientSize.Width - pluBar.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 12);
            // For a client width of 760, 760/184 gives 4 columns and 760/4−16 gives a fitted width
            // of 174.
            int columns = Math.Max(1, clientWidth / 184);
            int fittedWidth = Math.Max(135, clientWidth / columns - 16);
            foreach (var button in pluButtons)
            {
                if (button.IsDisposed) continue;
                // Width is assigned only when it differs, which avoids extra layout passes.
                if (button.Width != fittedWidth) button.Width = fittedWidth;
                button.Invalidate();
            }
        }
        finally
        {
            pluBar.ResumeLayout(true);
            // Forces a layout after resuming so the panel rewraps the cards at their new widths.
            pluBar.PerformLayout();
            pluBar.Invalidate(true);
            fittingPluCards = false;
        }
    }
}
