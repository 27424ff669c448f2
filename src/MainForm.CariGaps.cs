/*
 * Holds small helpers for the main window's account and product screens. The home overview sums an
 * account's movements into debit and credit totals and shows the signed balance along with the
 * last ten movements. The reversal-reason dialog and the sale-note editor collect text from the
 * user and enforce length limits. BulkProductImages works in two steps. Preview matches image
 * files in a folder to active products by file name, and Apply writes the accepted images in one
 * transaction. The caller passes the preview list back to Apply, so rows rejected in preview are
 * only counted there.
 */
using System.Data;
using System.Globalization;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    static readonly Color Ok = Color.FromArgb(0, 143, 91), Warning = Palette.Warning, Danger = Palette.Danger;
    /// <summary>Last bulk action written by the photo import, shown nowhere else.</summary>
    string CurrentAuditUser = "";
    /// <summary>
    /// Falls back to the fixed name "Sistem" when no user is signed in.
    /// </summary>
    static class SessionUser { internal static string Text => AuthService.CurrentUser?.Name ?? "Sistem"; }
    void LoadMasterData() => LoadProducts();
    static string UserMessage(Exception ex) => ex.Message;
    /// <summary>Balance text for the movement confirmation: positive is receivable, negative payable.</summary>
    static string BalanceText(long kurus) => Money(kurus);
    /// <summary>The reminder timer's tick; the badge check returns at once unless this window is active.</summary>
    void RunPeriodicChecks() => CheckReminderBadge();

    /// <summary>Fills the home screen's selected-account summary and its last 10 movements.</summary>
    private void RefreshHomeCustomerOverview()
    {
        // The LEFT JOIN and COALESCE still return one row with zero totals for an account without
        // movements. BORC and ODEME add to the debit total; ALACAK and TAHSILAT add to the credit
        // total.
        var c = selectedId is int id ? Db.Query(@"SELECT c.ad, c.telefon, COALESCE(SUM(CASE WHEN h.tur IN ('BORC','ODEME') THEN h.tutar_kurus ELSE 0 END),0) AS borc,
COALESCE(SUM(CASE WHEN h.tur IN ('ALACAK','TAHSILAT') THEN h.tutar_kurus ELSE 0 END),0) AS alacak FROM cariler c LEFT JOIN hareketler h ON h.cari_id=c.id WHERE c.id=@id GROUP BY c.id", ("@id", id)) : null;
        // No selection, or an id with no account row, resets every summary field to its
        // placeholder.
        if (c is not { Rows.Count: 1 })
        {
            homeCustomerName.Text = "Soldan bir cari seçiniz"; homeCustomerContact.Text = "Telefon"; homeBalanceDirection.Text = "";
            homeTotalReceivable.Text = homeTotalDebt.Text = homeCustomerBalance.Text = "—"; homeRecentMoves.DataSource = null; return;
        }
        // With borc 15000 and alacak 5000, the balance is 10000 kuruş: the text reads "Alacak" in
        // blue and the amount shows as Money(10000).
        var r = c.Rows[0]; long debit = Convert.ToInt64(r["borc"]), credit = Convert.ToInt64(r["alacak"]), balance = debit - credit;
        homeCustomerName.Text = Convert.ToString(r["ad"]); homeCustomerContact.Text = "☎  " + Convert.ToString(r["telefon"]);
        homeTotalReceivable.Text = Money(debit); homeTotalDebt.Text = Money(credit);
        // Supplier accounts get supplier wording for the same sign, and a zero balance reads
        // "Bakiye" for both kinds of account.
        homeBalanceDirection.Text = PurchaseInvoices.TypeOf(selectedId!.Value) == "TEDARIKCI"
            ? balance > 0 ? "Tedarikçiden Alacak" : balance < 0 ? "Tedarikçiye Borç" : "Bakiye"
            : balance > 0 ? "Alacak" : balance < 0 ? "Borç" : "Bakiye";
        homeCustomerBalance.Text = Money(Math.Abs(balance)); homeCustomerBalance.ForeColor = homeBalanceDirection.ForeColor = balance < 0 ? Red : Blue;
        FitBalanceFont(homeCustomerBalance);
        var moves = new DataTable(); foreach (var col in new[] { "Tarih", "İşlem", "Açıklama", "Tutar" }) moves.Columns.Add(col);
        // Ordering by id after tarih keeps movements on the same date newest first, and only ten
        // rows are loaded.
        foreach (DataRow m in Db.Query("SELECT tarih,tur,aciklama,tutar_kurus FROM hareketler WHERE cari_id=@id ORDER BY tarih DESC,id DESC LIMIT 10", ("@id", selectedId.Value)).Rows)
            moves.Rows.Add(FormatIsoDate(Convert.ToString(m["tarih"])), TypeName(Convert.ToString(m["tur"])!), m["aciklama"], Money(Convert.ToInt64(m["tutar_kurus"])));
        homeRecentMoves.DataSource = moves;
    }

    /// <summary>Asks why a movement is reversed; null when cancelled. OK closes only for a reason ValidateReason accepts.</summary>
    private string? RequestReversalReason(IWin32Window owner, string message)
    {
        // ReasonDialogState holds the form, layout and text box so its ConfirmClicked handler can
        // reach them. The text box caps input at 500 characters.
        var s = new ReasonDialogState { dlg = new Form { Text = "RALRANOR | Ters İşlem", ClientSize = new(540, 250), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = new(UiFonts.Family, 10), BackColor = Color.White },
            layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(14), ColumnCount = 2, RowCount = 3 }, reason = new TextBox { Multiline = true, MaxLength = 500, PlaceholderText = "Neden (en az 5 karakter)" } };
        // Disposing the form when the method returns also releases the controls built below.
        using var dlg = s.dlg;
        s.layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); s.layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        s.layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); s.layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); s.layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var confirm = new Button { Text = "Ters İşlem Yap", AutoSize = true, BackColor = Red, ForeColor = Color.White }; confirm.Click += s.ConfirmClicked;
        // This button and the CancelButton assignment let both the button and the Esc key close
        // the dialog with Cancel, which yields null.
        var cancel = new Button { Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(confirm); buttons.Controls.Add(cancel);
        s.AddRow("İşlem", new Label { Text = message }, 0); s.AddRow("Neden", s.reason, 1); s.AddRow("", buttons, 2);
        dlg.Controls.Add(s.layout); dlg.CancelButton = cancel;
        // The returned reason is trimmed, so surrounding spaces never reach the caller.
        return dlg.ShowDialog(owner) == DialogResult.OK ? s.reason.Text.Trim() : null;
    }

    /// <summary>Edits the note of a sale that belongs to the given account (any account when null).</summary>
    private void EditSaleExplanation(int saleId, int? customerId, IWin32Window? owner = null)
    {
        if (!RequirePermission("SALES", "Satış açıklaması")) return;
        // A null customerId is sent as DBNull, which makes "@c IS NULL" true so the sale matches
        // under any account.
        var sale = Db.Query("SELECT aciklama FROM satislar WHERE id=@id AND (@c IS NULL OR cari_id=@c)", ("@id", saleId), ("@c", customerId.HasValue ? customerId.Value : DBNull.Value));
        // Also raised when the sale exists but belongs to a different account than the one given.
        if (sale.Rows.Count == 0) throw new InvalidOperationException("Satış kaydı bulunamadı.");
        var text = InputDialog("Satış Açıklaması", "Açıklama", Convert.ToString(sale.Rows[0]["aciklama"]) ?? "", $"#{saleId} numaralı satış", "Kaydet");
        // A null result means the user cancelled, and nothing is written.
        if (text is null) return;
        if (text.Length > 500) throw new InvalidOperationException("Açıklama en fazla 500 karakter olabilir.");
        // The update filters only by id because the select above has already checked which account
        // the sale belongs to.
        Db.Execute("UPDATE satislar SET aciklama=@a WHERE id=@id", ("@a", text), ("@id", saleId));
    }

    /// <summary>Matches photo files to active products by exact barcode or stock code, then writes them.</summary>
    static class BulkProductImages
    {
        internal static List<BulkProductPhoto> Preview(string folder, long activeProducts)
        {
            // activeProducts is used only for this empty check; matching reads the product table
            // itself.
            if (activeProducts == 0) throw new InvalidOperationException("Aktif ürün bulunmuyor.");
            // Taking 251 files is enough to detect more than 250 without enumerating the whole
            // folder.
            var files = Directory.EnumerateFiles(folder).Where(x => Path.GetExtension(x).ToLowerInvariant() is ".jpg" or ".jpeg" or ".jfif" or ".png").Take(251).ToArray();
            if (files.Length > 250) throw new InvalidOperationException("Tek seferde en çok 250 fotoğraf seçilebilir.");
            var byCode = new Dictionary<string, List<DataRow>>(StringComparer.OrdinalIgnoreCase);
            // Each non-blank barcode and stock code of an active product becomes a
            // case-insensitive key. Distinct stops a product whose barcode equals its code from
            // being listed twice under one key.
            foreach (DataRow row in Db.Query("SELECT id,ad,barkod,kod,resim FROM urunler WHERE aktif=1").Rows)
                foreach (var code in new[] { Convert.ToString(row["barkod"]) ?? "", Convert.ToString(row["kod"]) ?? "" }.Where(x => x.Trim().Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                    (byCode.TryGetValue(code, out var list) ? list : byCode[code] = new()).Add(row);
            var seen = new HashSet<int>(); var result = new List<BulkProductPhoto>();
            foreach (var file in files)
            {
                var code = Path.GetFileNameWithoutExtension(file);
                // The file name without its extension must equal one key exactly. No key gives "no
                // match", and a key shared by several products is refused as ambiguous.
                if (!byCode.TryGetValue(code, out var rows) || rows.Count != 1) { result.Add(new(0, "", code, file, false) { CanApply = false, Message = rows is null ? "Eşleşen ürün yok" : "Birden çok ürün eşleşiyor" }); continue; }
                var p = rows[0]; var id = Convert.ToInt32(p["id"]);
                // The first file for a product is accepted and the rest are refused. For example,
                // 123.jpg and 123.png both matching product 12 leave only the first one enumerated
                // applicable. The last argument records whether the product already has a
                // non-empty image.
                result.Add(seen.Add(id) ? new(id, Convert.ToString(p["ad"]) ?? "", code, file, p["resim"] is byte[] { Length: > 0 }) : new(id, Convert.ToString(p["ad"]) ?? "", code, file, false) { CanApply = false, Message = "Bu ürün için başka dosya var" });
            }
            return result;
        }

        internal static (int Applied, int Skipped, int Errors) Apply(List<BulkProductPhoto> pending, bool overwrite)
        {
            // Rows refused in preview start the skipped count, so the three totals always add up
            // to pending.Count.
            int applied = 0, skipped = pending.Count(x => !x.CanApply), errors = 0;
            using var c = Db.Open(); using var tx = c.BeginTransaction();
            foreach (var photo in pending.Where(x => x.CanApply))
            {
                // A file that PrepareProductPhoto cannot process counts as an error and is not
                // written; the other files go on.
                byte[] image; try { image = PrepareProductPhoto(photo.File); } catch { errors++; continue; }
                using var cmd = c.CreateCommand(); cmd.Transaction = tx;
                // Without overwrite, only products with no image are updated. A product that has
                // since gained an image, or is no longer active, updates zero rows and counts as
                // skipped.
                cmd.CommandText = "UPDATE urunler SET resim=@image WHERE id=@id AND aktif=1" + (overwrite ? "" : " AND (resim IS NULL OR length(resim)=0)");
                cmd.Parameters.AddWithValue("@image", image); cmd.Parameters.AddWithValue("@id", photo.Id);
                if (cmd.ExecuteNonQuery() == 1) applied++; else skipped++;
            }
            // All updates become visible together at Commit. If a command throws, the transaction
            // is disposed uncommitted and none of the updates are kept.
            tx.Commit(); return (applied, skipped, errors);
        }
    }
}
