/*
 * Covers three areas: product photo preparation with a bulk upload dialog, customer (cari) risk
 * limits, and right-click menus on customer movement and sales grids. In the upload dialog,
 * picking a folder builds a preview list through BulkProductImages.Preview, and that list is shown
 * in the grid and later passed to BulkProductImages.Apply. Risk limits are stored in kuruş, and
 * the in-sale check runs on the caller's connection and transaction. Each context menu resolves
 * the sale id in its Opening handler and keeps it in a captured local that the item click handlers
 * read. Cancelling a sale never deletes it and always routes to the full refund screen.
 */
using System.Drawing.Drawing2D;
using System.Data;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Rejects any extension outside jpg, jpeg, jfif and png (compared lower-cased), files over
    /// 15,000,000 bytes, images over 40,000,000 pixels, and encoded results over 2,000,000 bytes.
    /// Each rejection throws InvalidOperationException. The output is always JPEG bytes with the
    /// longest side at most 800 px.
    /// </summary>
    private static byte[] PrepareProductPhoto(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension != ".jpg" && extension != ".jpeg" && extension != ".jfif" && extension != ".png")
            throw new InvalidOperationException("Desteklenmeyen görsel türü.");
        if (new FileInfo(path).Length > 15_000_000) throw new InvalidOperationException("Görsel 15 MB sınırını aşıyor.");

        using var image = Image.FromFile(path);
        // The product is computed in long because int would overflow: 50,000 × 50,000 is 2.5
        // billion, which is above int.MaxValue.
        if (image.Width <= 0 || image.Height <= 0 || (long)image.Width * image.Height > 40_000_000)
            throw new InvalidOperationException("Görsel boyutu desteklenmiyor.");

        // The ratio is capped at 1, so small images are never enlarged. A 4000×3000 image gives
        // 800/4000 = 0.2 and becomes 800×600, while a 500×300 image keeps ratio 1 and stays the
        // same size.
        var ratio = Math.Min(1.0, 800.0 / Math.Max(image.Width, image.Height));
        // Math.Max keeps each side at least 1 pixel. A 10000×5 image gives ratio 0.08, and its
        // height of 0.4 truncates to 0, so it is forced to 1.
        using var resized = new Bitmap(Math.Max(1, (int)(image.Width * ratio)), Math.Max(1, (int)(image.Height * ratio)));
        using (var graphics = Graphics.FromImage(resized))
        {
            // JPEG has no alpha channel, so painting white first turns any transparent PNG areas
            // white instead of black.
            graphics.Clear(Color.White);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(image, 0, 0, resized.Width, resized.Height);
        }
        using var memory = new MemoryStream();
        resized.Save(memory, System.Drawing.Imaging.ImageFormat.Jpeg);
        // This limit applies to the re-encoded output, not to the source file, which was checked
        // against 15 MB earlier.
        if (memory.Length > 2_000_000) throw new InvalidOperationException("İşlenmiş görsel 2 MB sınırını aşıyor.");
        return memory.ToArray();
    }
    /// <summary>
    /// Requires PRODUCT_EDIT and builds a four-row modal: help text, the folder and overwrite
    /// toolbar, the preview grid, and the action bar.
    /// </summary>
    private void OpenBulkProductImages()
    {
        if (!RequirePermission("PRODUCT_EDIT", "Toplu ürün görseli düzenleme")) return;
        using var form = Modal("Toplu Ürün Görseli Yükleme", 1020, 735);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12), BackColor = Color.White };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 83));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        form.Controls.Add(layout);

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 10, FontStyle.Bold),
            Text = "TOPLU ÜRÜN FOTOĞRAFLARI\nGörsel adı ürünün tam barkodu veya stok kodu olmalı (örn. 8690000000000.jpg). Önizlemeden sonra uygulanır. Eski görseller varsayılan olarak korunur.",
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        var folderText = new Label { AutoEllipsis = true, Width = 330, Height = 38, TextAlign = ContentAlignment.MiddleLeft, Text = "Henüz klasör seçilmedi" };
        var folder = new Button { Text = "Klasör Seç / Önizle", Width = 185, Height = 37 };
        var overwrite = new CheckBox { Text = "Mevcut fotoğrafları değiştir", Width = 235, Height = 37, Checked = false };
        top.Controls.Add(folder); top.Controls.Add(overwrite); top.Controls.Add(folderText);
        layout.Controls.Add(top, 0, 1);

        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        foreach (var name in new[] { "Ürün", "Barkod / Kod", "Görsel Dosyası", "Durum" }) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = name });
        layout.Controls.Add(grid, 0, 2);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var apply = new Button { Text = "ONAYLA VE YÜKLE", Width = 175, Height = 42, Enabled = false, BackColor = Color.FromArgb(22, 128, 91), ForeColor = Color.White };
        var exit = new Button { Text = "KAPAT", Width = 105, Height = 42 };
        exit.Click += (_, _) => form.Close();
        var status = new Label { Width = 550, Height = 42, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        actions.Controls.Add(exit); actions.Controls.Add(apply); actions.Controls.Add(status);
        layout.Controls.Add(actions, 0, 3);

        // The list order matches the grid row order, and the recolouring handler below pairs them
        // by index. Picking a new folder replaces this list, and the click handlers read the new
        // one because they capture the variable itself.
        var pending = new List<BulkProductPhoto>();
        // Toggling overwrite only recolours the status cells; it does not rebuild the preview. A
        // row shows green when it can apply, amber when the product already has a photo and
        // overwrite is off, and red otherwise.
        overwrite.CheckedChanged += (_, _) =>
        {
            for (var i = 0; i < grid.Rows.Count && i < pending.Count; i++)
                grid.Rows[i].Cells[3].Style.ForeColor = pending[i].CanApply ? Ok : (pending[i].HasPhoto && !overwrite.Checked ? Warning : Danger);
        };
        folder.Click += (_, _) =>
        {
            using var picker = new FolderBrowserDialog { Description = "Ürün görsellerinin bulunduğu klasörü seçin" };
            if (picker.ShowDialog(form) != DialogResult.OK) return;
            try
            {
                // The active product count is passed along with the folder. If the scalar comes
                // back null, 0 is used.
                pending = BulkProductImages.Preview(picker.SelectedPath, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM urunler WHERE aktif=1") ?? 0L));
                grid.Rows.Clear();
                foreach (var item in pending)
                {
                    var row = grid.Rows[grid.Rows.Add(item.ProductName, item.Code, item.FileName, item.Message)];
                    row.Cells[3].Style.ForeColor = item.CanApply ? Ok : (item.HasPhoto && !overwrite.Checked ? Warning : Danger);
                }
                folderText.Text = picker.SelectedPath;
                // Apply stays disabled unless at least one previewed row can be applied. For
                // example, 3 appliable rows and 2 others give the status "3 uygulanabilir, 2
                // atlanacak/hatalı satır."
                apply.Enabled = pending.Any(x => x.CanApply);
                status.Text = $"{pending.Count(x => x.CanApply)} uygulanabilir, {pending.Count(x => !x.CanApply)} atlanacak/hatalı satır.";
            }
            catch (Exception ex) { RalranorWarningDialog.Show(form, "Klasör okunamadı", ex.Message, false, null, false); }
        };
        // The permission is checked again here, on top of the check made when the dialog opened.
        apply.Click += (_, _) =>
        {
            if (!RequirePermission("PRODUCT_EDIT", "Toplu ürün görseli düzenleme")) return;
            if (!RalranorQuestionDialog.Ask(form, "Toplu Görsel Yükleme", "Önizlenen görseller ürünlere atanacak. Devam edilsin mi?"))
                return;
            try
            {
                // The overwrite flag is read at click time, so it is the checkbox state at apply
                // time that reaches Apply, not the state during preview.
                var result = BulkProductImages.Apply(pending, overwrite.Checked);
                // The audit user label carries the number of applied photos. Master data is then
                // reloaded so the new photos appear.
                CurrentAuditUser = $"{SessionUser.Text} / Toplu görsel: {result.Applied}";
                LoadMasterData();
                MessageBox.Show($"Uygulanan: {result.Applied}" + Environment.NewLine + "Atlanan: " + result.Skipped + Environment.NewLine + "Hatalı: " + result.Errors, "Toplu Görsel Yükleme");
                // The dialog closes only after a successful apply. When an exception occurs, it
                // stays open with a warning and the pending list is kept.
                form.Close();
            }
            catch (Exception ex) { RalranorWarningDialog.Show(form, "Yükleme durduruldu", ex.Message, false, null, false); }
        };
        form.ShowDialog(this);
    }

    /// <summary>
    /// Opens its own connection and returns the limit in kuruş. When the customer has no row,
    /// COALESCE over the subquery returns 0.
    /// </summary>
    private static long ReadCariRiskLimit(int customerId)
    {
        using var connection = Db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COALESCE((SELECT limit_kurus FROM cari_risk_limitleri WHERE cari_id=@id),0)";
        cmd.Parameters.AddWithValue("@id", customerId);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
    /// <summary>
    /// Upserts the limit on cari_id, so a second save overwrites the first. Negative values throw,
    /// but 0 is accepted, and VerifyCariRiskInsideSale treats 0 as no limit.
    /// </summary>
    private static void SaveCariRiskLimit(int customerId, long cents)
    {
        if (cents < 0) throw new InvalidOperationException("Risk limiti negatif olamaz.");
        using var connection = Db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO cari_risk_limitleri(cari_id,limit_kurus) VALUES(@id,@limit)
            ON CONFLICT(cari_id) DO UPDATE SET limit_kurus=excluded.limit_kurus";
        cmd.Parameters.AddWithValue("@id", customerId);
        cmd.Parameters.AddWithValue("@limit", cents);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Runs on the caller's connection and transaction, so it also sees rows that the same
    /// transaction has written but not yet committed. Throwing leaves it to the caller to abandon
    /// the sale, and the message tells the user that nothing was saved.
    /// </summary>
    internal static void VerifyCariRiskInsideSale(SqliteConnection connection, SqliteTransaction tx, int customerId, long newDebtCents)
    {
        using var cmd = connection.CreateCommand(); cmd.Transaction = tx;
        // Both values come back in a single row. The balance is the signed sum of tutar_kurus in
        // hareketler for this customer, with the sign chosen by tur, and it is 0 when the customer
        // has no movements.
        cmd.CommandText = @"SELECT
            COALESCE((SELECT limit_kurus FROM cari_risk_limitleri WHERE cari_id=@id),0),
            COALESCE((SELECT SUM(CASE WHEN tur IN ('BORC','ODEME') THEN tutar_kurus
               ELSE -tutar_kurus END) FROM hareketler WHERE cari_id=@id),0)";
        cmd.Parameters.AddWithValue("@id", customerId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("Cari risk bilgisi alınamadı.");
        var limit = reader.GetInt64(0); var balance = reader.GetInt64(1);
        // A limit of 0 disables the check, and checked addition throws OverflowException instead
        // of wrapping. With limit 100000 and balance 80000, a new debt of 25000 gives 105000 and
        // throws, while 20000 gives exactly 100000 and passes because the test is strictly
        // greater.
        if (limit > 0 && checked(balance + newDebtCents) > limit)
            throw new InvalidOperationException($"Cari risk limiti aşılıyor. Mevcut bakiye: {Money(balance)}, yeni satış: {Money(newDebtCents)}, tanımlı limit: {Money(limit)}. Satış ve stok işlemleri kaydedilmedi.");
    }
    /// <summary>
    /// Both CARİ and SALES are required, and the second check is skipped when the first fails. The
    /// warning is owned by the detail dialog when it is visible, otherwise by the main form.
    /// </summary>
    private void OpenSelectedCariSales(bool refundMode = true)
    {
        if (!RequirePermission("CARİ", "Cari satışları") || !RequirePermission("SALES", "Cari satışları")) return;
        if (selectedId == null)
        {
            RalranorWarningDialog.Show(detailDialog != null && detailDialog.Visible ? detailDialog : this, "Cari Seçilmedi", "Önce listeden bir cari hesap seçin.", false);
            return;
        }
        ShowSalesList(refundMode, selectedId.Value);
    }
    /// <summary>
    /// A row counts as a sale only when the Açıklama cell reads exactly "Stok satışı #N" with a
    /// positive N, and exactly one VERESIYE sale with that id belongs to this customer. In every
    /// other case it returns false with saleId left at 0.
    /// </summary>
    private static bool TryGetSaleFromMovementRow(DataGridViewRow row, int customerId, out int saleId)
    {
        saleId = 0;
        if (row.DataGridView == null || !row.DataGridView.Columns.Contains("Açıklama")) return false;
        var description = Convert.ToString(row.Cells["Açıklama"].Value) ?? "";
        // The anchors reject any extra text around the pattern. int.TryParse also rejects digit
        // runs larger than int.MaxValue.
        var match = System.Text.RegularExpressions.Regex.Match(description, @"^Stok satışı #([0-9]+)$", RegexOptions.CultureInvariant);
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var id) || id <= 0) return false;

        // v7.24: Alışveriş hareketi rapor etiketlerinden değil, gerçek satış kaydından tanınır.
        var count = Convert.ToInt64(Db.Query(@"SELECT COUNT(*) AS adet FROM satislar s
                WHERE s.id=@s AND s.cari_id=@c AND s.odeme='VERESIYE'",
            ("@s", id), ("@c", customerId)).Rows[0]["adet"]);
        if (count != 1L) return false;
        saleId = id;
        return true;
    }
    /// <summary>
    /// Returns early when the grid already has a menu, so calling this again does not stack a
    /// second set of handlers.
    /// </summary>
    private void WireCariSaleMovementContextMenu(DataGridView list)
    {
        if (list.ContextMenuStrip != null) return;
        var menu = new ContextMenuStrip();
        var movementEdit = menu.Items.Add("Hareketi Düzenle");
        var movementCancel = menu.Items.Add("Hareketi Sil");
        var detail = menu.Items.Add("▣ Satış Detayı");
        var edit = menu.Items.Add("✎ Açıklamayı Düzenle");
        menu.Items.Add(new ToolStripSeparator());
        var refund = menu.Items.Add("↶ Ürün / Tam İade");
        var delete = menu.Items.Add("× Sil / İptal (İade İle)");
        int chosenSaleId = 0; int chosenCustomerId = 0;
        // A right-click selects the clicked row and moves the current cell to it, so Opening reads
        // that row instead of the previously selected one. Clicks on headers (index -1) are
        // ignored.
        list.CellMouseDown += (_, e) => { if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return; list.ClearSelection(); list.Rows[e.RowIndex].Selected = true; list.CurrentCell = list.Rows[e.RowIndex].Cells[e.ColumnIndex]; };
        menu.Opening += (_, e) =>
        {
            // Both ids are reset on every opening and then read by the click handlers. The menu is
            // cancelled when no customer is selected or no row is current.
            chosenSaleId = 0; chosenCustomerId = selectedId ?? 0;
            if (chosenCustomerId <= 0 || list.CurrentRow == null) { e.Cancel = true; return; }
            var isSale = TryGetSaleFromMovementRow(list.CurrentRow, chosenCustomerId, out chosenSaleId);
            // Movement items and sale items are mutually exclusive: a row shows one group or the
            // other, never both.
            movementEdit.Visible = movementCancel.Visible = !isSale;
            refund.Visible = delete.Visible = detail.Visible = edit.Visible = isSale;
        };
        movementEdit.Click += (_, _) => EditSelectedMovement();
        movementCancel.Click += (_, _) => CancelSelectedMovement();
        // This method creates the menu, so it is disposed together with the grid.
        list.Disposed += (_, _) => menu.Dispose();
        detail.Click += (_, _) => { if (chosenSaleId > 0) Safe(() => ShowCreditSaleDetail(chosenSaleId, chosenCustomerId)); };
        edit.Click += (_, _) => { if (chosenSaleId > 0) Safe(() => EditSaleExplanation(chosenSaleId, chosenCustomerId)); };
        refund.Click += (_, _) => { if (chosenSaleId > 0) Safe(() => ShowFullRefund(chosenSaleId, list.FindForm() ?? this)); };
        // FindForm may return null here. ConfirmSaleCancelAsRefund then falls back to the detail
        // dialog or the main form.
        delete.Click += (_, _) => { if (chosenSaleId > 0) Safe(() => ConfirmSaleCancelAsRefund(chosenSaleId, list.FindForm())); };
        list.ContextMenuStrip = menu;
    }
    /// <summary>
    /// Unlike the movement menu, this one installs itself without checking for an existing menu. A
    /// null customerId allows sales of any customer, and reload refreshes the caller's grid after
    /// an edit, refund or cancel.
    /// </summary>
    private void WireCariSalesHistoryContextMenu(DataGridView list, int? customerId, Action reload)
    {
        var menu = new ContextMenuStrip();
        var detail = menu.Items.Add("▣ Satış Detayı / Fiş");
        var edit = menu.Items.Add("✎ Açıklamayı Düzenle");
        menu.Items.Add(new ToolStripSeparator());
        var refund = menu.Items.Add("↶ Ürün / Tam İade");
        var delete = menu.Items.Add("× Sil / İptal (İade İle)");
        int saleId = 0;
        list.CellMouseDown += (_, e) => { if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return; list.ClearSelection(); list.Rows[e.RowIndex].Selected = true; list.CurrentCell = list.Rows[e.RowIndex].Cells[e.ColumnIndex]; };
        menu.Opening += (_, e) =>
        {
            // The sale id comes from the "Satış No" cell. If that cell is not an integer, the menu
            // is cancelled.
            saleId = 0; if (list.CurrentRow == null || !int.TryParse(Convert.ToString(list.CurrentRow.Cells["Satış No"].Value), out var id)) { e.Cancel = true; return; }
            // When @c is NULL, the customer filter is bypassed, so the query only checks that the
            // sale exists.
            var exists = Convert.ToInt64(Db.Query(@"SELECT COUNT(*) AS adet FROM satislar
                WHERE id=@id AND (@c IS NULL OR cari_id=@c)", ("@id", id), ("@c", customerId.HasValue ? customerId.Value : DBNull.Value)).Rows[0]["adet"]) > 0L;
            if (!exists) { e.Cancel = true; return; }
            saleId = id;
        };
        detail.Click += (_, _) => { if (saleId > 0) Safe(() => PrintReceipt(saleId)); };
        edit.Click += (_, _) => { if (saleId > 0) Safe(() => { EditSaleExplanation(saleId, customerId, list.FindForm()); reload(); }); };
        // After a refund or cancel, the customer list is also reloaded through LoadCariler, on top
        // of the grid reload.
        refund.Click += (_, _) => { if (saleId > 0) Safe(() => { ShowFullRefund(saleId, list.FindForm() ?? this); reload(); LoadCariler(); }); };
        delete.Click += (_, _) => { if (saleId > 0) Safe(() => { ConfirmSaleCancelAsRefund(saleId, list.FindForm()); reload(); LoadCariler(); }); };
        list.ContextMenuStrip = menu;
    }
    /// <summary>
    /// Requires both SALES and COLLECTION. A sale that SalesRefund.GetInfo reports as refunded is
    /// refused. Otherwise, after confirmation, the full refund screen opens and the sale record
    /// itself is left in place.
    /// </summary>
    private void ConfirmSaleCancelAsRefund(int saleId, IWin32Window? preferredOwner = null)
    {
        if (!RequirePermission("SALES", "Satış iptali") || !RequirePermission("COLLECTION", "Satış iptali")) return;
        var info = SalesRefund.GetInfo(saleId);
        var owner = preferredOwner ?? (detailDialog != null && detailDialog.Visible ? detailDialog : this);
        if (info.Refunded)
        {
            RalranorWarningDialog.Show(owner, "İşlem Zaten İade Edilmiş", "Bu satış daha önce iade edildi. Tekrar silme/iptal yapılamaz.", false);
            return;
        }
        if (RalranorActionConfirmDialog.Confirm(owner, "SATIŞ SİL / İPTAL", $"#{saleId} numaralı satış iptal edilecek.\n\n" +
            "Satış kaydı silinmez: Tam İade ekranı açılarak stok, cari ve kasa hareketleri güvenli şekilde tersine çevrilir.\n\nDevam edilsin mi?", "İade Ekranına Geç", true))
            ShowFullRefund(saleId, owner);
    }
}
