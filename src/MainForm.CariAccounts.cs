/*
 * Manages current accounts (customers and suppliers) held in an SQLite database, with amounts
 * stored as whole kuruş in `long` values. A modal editor inserts or updates an account, then
 * stores its type and credit risk limit. `LoadCariler` rebuilds the account grid with balances
 * summed from movements, restores the previous selection and hands off to `SelectCari` to load
 * details and movements. The shared `selectedId` field links these steps: the editor sets it
 * before refreshing, so the saved account comes back selected. `refreshingCustomers` blocks nested
 * grid refreshes.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using Microsoft.Data.Sqlite;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Opens a modal editor for a new account (`create` true) or for the selected one. Both
    /// permission checks must pass, and editing needs an existing selection.
    /// </summary>
    private void EditCari(bool create)
    {
        if (!RequirePermission("CARİ", "Cari düzenleme") || !RequirePermission("COLLECTION", "Cari kayıt değişikliği")) return;
        if (!create && !selectedId.HasValue) { RalranorDialogs.Show("Önce bir cari seçin.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None); return; }
        // Stays null for a new account until the insert assigns the new id, so the save handler
        // uses the same variable as its target in both modes.
        int? editingId = create ? null : selectedId;
        // If the selected record no longer exists, `row` is null and every field falls back to an
        // empty string.
        var row = !create && editingId != null ? Db.Query("SELECT ad, telefon, adres, notlar FROM cariler WHERE id=@id", ("@id", editingId.Value)).Rows.Cast<DataRow>().FirstOrDefault() : null;
        using var dialog = new Form { Text = create ? "RALRANOR Veresiye | Yeni Cari" : "RALRANOR Veresiye | Cari Düzenle", Size = new Size(600, 635), MinimumSize = new Size(550, 570), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = new Font(UiFonts.Family, 10), AutoScaleMode = AutoScaleMode.Dpi, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 13, Padding = new Padding(27, 15, 27, 15), AutoScroll = true, BackColor = Color.FromArgb(247, 250, 255) };
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 61));
        // Twelve rows follow the 61-pixel header: an auto-sized label row and a 48-pixel control
        // row for each of the six fields, filled in the order of the loop below.
        for (int i = 0; i < 6; i++) { form.RowStyles.Add(new RowStyle(SizeType.AutoSize)); form.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); }
        form.Controls.Add(new Label { Text = create ? "＋  YENİ CARİ HESAP" : "✎  CARİ BİLGİLERİNİ DÜZENLE", Dock = DockStyle.Top, Height = 48, Font = new Font(UiFonts.Family, 15, FontStyle.Bold), ForeColor = Color.FromArgb(21, 48, 84), BackColor = Color.FromArgb(232, 241, 253), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Margin = new Padding(0, 0, 0, 10) });
        var nameBox = new TextBox { Text = row?["ad"].ToString() ?? "", Dock = DockStyle.Top, CharacterCasing = CharacterCasing.Normal, Font = new Font(UiFonts.Family, 12) };
        // Uppercases with Turkish rules, so "i" becomes "İ" rather than "I". The equality check
        // ends the recursion that setting `Text` triggers through `TextChanged`, and the caret is
        // clamped to the new length.
        nameBox.TextChanged += delegate { var turkish=CultureInfo.GetCultureInfo("tr-TR"); var upper=nameBox.Text.ToUpper(turkish); if(upper==nameBox.Text) return; int pos=nameBox.SelectionStart; nameBox.Text=upper; nameBox.SelectionStart=Math.Min(pos,upper.Length); };
        var phoneBox = new TextBox { Text = row?["telefon"].ToString() ?? "", Dock = DockStyle.Top, PlaceholderText = "Telefon numarası (isteğe bağlı)" };
        var addressBox = new TextBox { Text = row?["adres"].ToString() ?? "", Dock = DockStyle.Top, PlaceholderText = "Adres (isteğe bağlı)" };
        var notesBox = new TextBox { Text = row?["notlar"].ToString() ?? "", Dock = DockStyle.Top, PlaceholderText = "Cari hakkında not (isteğe bağlı)" };
        // Maps the stored type code to a list index; any unrecognised code falls back to "Müşteri"
        // (index 0).
        var typeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top }; typeBox.Items.AddRange(new object[] { "Müşteri","Toptancı / Tedarikçi","Müşteri ve Tedarikçi" }); typeBox.SelectedIndex = editingId == null ? 0 : PurchaseInvoices.TypeOf(editingId.Value) switch { "TEDARIKCI" => 1, "HER_IKISI" => 2, _ => 0 };
        long initialLimit = editingId == null ? 0 : ReadCariRiskLimit(editingId.Value);
        // The limit is stored in kuruş and shown in lira, so a stored 150000 appears as 1,500.00.
        // The label states that 0 means no limit.
        var riskBox = new NumericUpDown { Dock = DockStyle.Top, DecimalPlaces = 2, ThousandsSeparator = true, Minimum = 0, Maximum = 100000000000000m, Value = initialLimit / 100m, Font = new Font(UiFonts.Family, 11) };
        NumericEntryUx.SelectOnEnter(riskBox);
        foreach (var field in new[] { ("Ad / Ünvan (BÜYÜK HARF) *", (Control)nameBox), ("Telefon", (Control)phoneBox), ("Adres", (Control)addressBox), ("Not", (Control)notesBox), ("Cari türü", (Control)typeBox), ("Veresiye risk limiti (₺) — 0 = limitsiz", (Control)riskBox) })
        {
            form.Controls.Add(new Label { Text = field.Item1, AutoSize = true, Font = new Font(UiFonts.Family, 9, FontStyle.Bold), ForeColor = Ink, Margin = new Padding(3, 5, 3, 3) });
            field.Item2.Font = new Font(UiFonts.Family, 11); field.Item2.Margin = new Padding(3, 3, 3, 9); form.Controls.Add(field.Item2);
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var saveButton = Action("✓ Kaydet", Green, delegate
        {
            try
            {
                // Trims and uppercases again on save, because the typing handler never removes
                // surrounding spaces. The phone number is only trimmed, while address and notes
                // are also uppercased.
                var customerName = nameBox.Text.Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
                if (customerName.Length == 0) { RalranorDialogs.Show("Cari adı zorunludur.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None); nameBox.Focus(); return; }
                // The insert and `last_insert_rowid()` run in one command on one connection, so
                // the returned id is the row just inserted. Assigning it to `editingId` makes the
                // steps below apply to the new account.
                if (editingId == null) { using var connection = Db.Open(); using var command = connection.CreateCommand(); command.CommandText = "INSERT INTO cariler(ad,telefon,adres,notlar) VALUES(@a,@t,@d,@n); SELECT last_insert_rowid();"; command.Parameters.AddWithValue("@a", customerName); command.Parameters.AddWithValue("@t", phoneBox.Text.Trim()); command.Parameters.AddWithValue("@d", addressBox.Text.Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"))); command.Parameters.AddWithValue("@n", notesBox.Text.Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"))); editingId = Convert.ToInt32(command.ExecuteScalar()); }
                else Db.Execute("UPDATE cariler SET ad=@a, telefon=@t, adres=@d, notlar=@n WHERE id=@id", ("@a", customerName), ("@t", phoneBox.Text.Trim()), ("@d", addressBox.Text.Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"))), ("@n", notesBox.Text.Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"))), ("@id", editingId.Value));
                // Type and risk limit are saved only after the account row exists. `ToKurus`
                // converts the limit, so 1234.565 becomes 123457. The log entry writes the amount
                // in invariant culture.
                if (editingId is int targetId) { PurchaseInvoices.SetType(targetId, typeBox.SelectedIndex == 1 ? "TEDARIKCI" : typeBox.SelectedIndex == 2 ? "HER_IKISI" : "MUSTERI"); SaveCariRiskLimit(editingId.Value, ToKurus(riskBox.Value)); AuthService.TryRecordOperation("CARI_RISK_LIMITI", $"Cari #{editingId.Value} limit: {riskBox.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}"); }
                // Setting `selectedId` lets `LoadCariler` reselect the saved account after the
                // dialog closes.
                selectedId = editingId; dialog.DialogResult = DialogResult.OK; dialog.Close();
            }
            catch (Exception ex) { RalranorDialogs.Show(ex.Message,"Cari kayıt hatası",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        }, 143);
        var cancelButton = Action("× Vazgeç", Ink, delegate { dialog.Close(); }, 116);
        buttons.Controls.Add(saveButton); buttons.Controls.Add(cancelButton);
        // Assigning `CancelButton` makes Esc close the dialog, and `AcceptButton` below makes
        // Enter trigger save.
        dialog.Controls.Add(form); dialog.Controls.Add(buttons); dialog.CancelButton = cancelButton;
        dialog.Shown += delegate { nameBox.Focus(); };
        dialog.AcceptButton = saveButton;
        // The grid is refreshed only after a successful save. Movements reload only when an
        // account is selected.
        if (dialog.ShowDialog(this) == DialogResult.OK) { LoadCariler(); if (selectedId.HasValue) LoadHareketler(); }
    }

    /// <summary>
    /// Centres the dialog in the primary screen's working area, falling back to this form's screen,
    /// and shrinks it to fit. Example: a 2000×800 dialog in a 1920×1040 area gets width 1920, left
    /// offset 0 and top offset (1040−800)/2 = 120.
    /// </summary>
    private void ShowOnPrimaryMonitor(Form dialog)
    {
        var target = (Screen.PrimaryScreen ?? Screen.FromControl(this)).WorkingArea;
        bool wasMaximized = dialog.WindowState == FormWindowState.Maximized;
        // Switching to Normal makes `SetBounds` set the restored bounds on the chosen monitor.
        dialog.WindowState = FormWindowState.Normal;
        dialog.StartPosition = FormStartPosition.Manual;
        int width = Math.Min(dialog.Width, target.Width);
        int height = Math.Min(dialog.Height, target.Height);
        dialog.SetBounds(target.Left + Math.Max(0, (target.Width - width) / 2), target.Top + Math.Max(0, (target.Height - height) / 2), width, height);
        // A dialog that was maximized is maximized again only after it is shown, so it maximizes
        // on the monitor it was just placed on.
        if (wasMaximized) dialog.Shown += delegate { if (!dialog.IsDisposed) dialog.WindowState = FormWindowState.Maximized; };
        dialog.ShowDialog(this);
    }
    private void OpenCariReport()
    {
        if (!RequirePermission("CARİ", "Cari raporu") || !RequirePermission("REPORTS", "Cari raporu")) return;
        using var report = new CariDebtReport(GetSetting("firma","RALRANOR VERESİYE"));
        ShowOnPrimaryMonitor(report);
    }

    /// <summary>
    /// Debits (BORC) and payments (ODEME) raise the balance, and every other type lowers it,
    /// matching the CASE in the SQL queries. For example, ALACAK 5000 yields −5000.
    /// </summary>
    private static long Signed(string t, long v) => t is "BORC" or "ODEME" ? v : -v;
    /// <summary>
    /// Converts kuruş to lira in Turkish format, so 123456 becomes "1.234,56 ₺".
    /// </summary>
    private static string Money(long v) => (v / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " ₺";
    private static string TypeName(string type) => type switch { "BORC" => "Borçlandır","ALACAK" => "Alacaklandır","TAHSILAT" => "Tahsilat","ODEME" => "Ödeme", _ => type };
    /// <summary>
    /// Rounds to whole kuruş with halves away from zero: 12.345 → 1234.5 → 1235, and −0.005 → −1.
    /// </summary>
    private static long ToKurus(decimal value) => (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Appends a timestamped full exception to the log folder and tells the user where it is.
    /// </summary>
    private static void ReportUiException(Exception ex, string operation)
    {
        try
        {
            string folder = DataLocations.LogDir;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "cari-ekran-hata.log");
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {operation}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            RalranorDialogs.Show($"{operation} sırasında ekran hatası oluştu.\n{ex.Message}\n\nHata ayrıntıları: {path}",
                "RALRANOR Cari | Ekran Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
            // Reached when creating the folder, writing the log or the first dialog fails. The
            // full exception text is then shown directly instead.
            RalranorDialogs.Show($"{operation}:\n{ex}", "RALRANOR Cari | Ekran Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Routes any exception from the action to the log-and-dialog path, so it does not propagate to
    /// the caller.
    /// </summary>
    private void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            ReportUiException(ex, "Cari işlem");
        }
    }

    private void LoadCariler()
    {
        // A call made while a refresh is in progress returns at once. The flag is cleared in
        // `finally` even if the refresh fails.
        if (refreshingCustomers) return;
        refreshingCustomers = true;
        try
        {
        Safe(() =>
        {
            // Captured before the grid is rebound, so the previous account can be selected again
            // afterwards.
            int? selectedCustomer = selectedId;
            // One row per account. The LEFT JOIN keeps accounts with no movements, with balance 0
            // and an empty last date. The type defaults to MUSTERI when no type row exists.
            var d = Db.Query(@"SELECT c.id AS ID, CASE COALESCE((SELECT tur FROM ralranor_cari_turleri WHERE cari_id=c.id),'MUSTERI')
 WHEN 'TEDARIKCI' THEN 'Tedarikçi' WHEN 'HER_IKISI' THEN 'Her İkisi' ELSE 'Müşteri' END AS Tür,
 c.ad AS 'Cari Adı', c.telefon AS Telefon,
COALESCE(SUM(CASE WHEN h.tur IN ('BORC','ODEME') THEN h.tutar_kurus ELSE -h.tutar_kurus END),0) AS BakiyeKurus,
MAX(h.tarih) AS 'Son İşlem'
FROM cariler c LEFT JOIN hareketler h ON h.cari_id=c.id
GROUP BY c.id ORDER BY c.ad");
            // Filters in memory by name or phone. `Clone` copies only the schema, and `ImportRow`
            // copies each matching row.
            if (!string.IsNullOrWhiteSpace(search.Text))
            {
                var filtered = d.Clone();
                foreach (DataRow r in d.Rows)
                    if (TurkishContains(r["Cari Adı"]?.ToString(), search.Text) || TurkishContains(r["Telefon"]?.ToString(), search.Text)) filtered.ImportRow(r);
                d = filtered;
            }
            cariler.DataSource = d;
            // Unbound columns are added only once; later refreshes reuse them and only refill
            // their cells.
            if (!cariler.Columns.Contains("CariSimge"))
                cariler.Columns.Add(new DataGridViewImageColumn { Name = "CariSimge", HeaderText = "", Width = 38, MinimumWidth = 38, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ImageLayout = DataGridViewImageCellLayout.Zoom });
            cariler.Columns["CariSimge"].DisplayIndex = 0;
            foreach (DataGridViewRow r in cariler.Rows) { var t = r.Cells["Tür"].Value?.ToString(); r.Cells["CariSimge"].Value = t == "Tedarikçi" ? CariTypeIcons.Truck : t == "Her İkisi" ? CariTypeIcons.Both : CariTypeIcons.Person; }
            cariler.ClearSelection();
            // ID and BakiyeKurus stay in the grid but are hidden, because they are needed to
            // restore the selection and to fill the formatted Bakiye column.
            if (cariler.Columns.Contains("ID")) cariler.Columns["ID"].Visible=false;
            if(cariler.Columns.Contains("BakiyeKurus")) cariler.Columns["BakiyeKurus"].Visible=false;
            if (!cariler.Columns.Contains("Bakiye"))
                cariler.Columns.Add(new DataGridViewTextBoxColumn { Name="Bakiye", HeaderText="Bakiye" });
            foreach (DataGridViewRow r in cariler.Rows)
                r.Cells["Bakiye"].Value = Money(Convert.ToInt64(r.Cells["BakiyeKurus"].Value));
            if (cariler.Columns.Contains("Bakiye"))
            {
                // Moves the formatted balance column to the last display position.
                cariler.Columns["Bakiye"].DisplayIndex = cariler.Columns.Count - 1;
                cariler.Columns["Bakiye"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                cariler.Columns["Bakiye"].DefaultCellStyle.Padding = new Padding(5,0,22,0);
                cariler.Columns["Bakiye"].MinimumWidth=155;
            }
            if(cariler.Columns.Contains("Son İşlem")) { cariler.Columns["Son İşlem"].DefaultCellStyle.Format=""; cariler.Columns["Son İşlem"].MinimumWidth=113;}
            if(cariler.Columns.Contains("Tür")) { cariler.Columns["Tür"].FillWeight=94f; cariler.Columns["Tür"].MinimumWidth=98;}
            if(cariler.Columns.Contains("Cari Adı")) { cariler.Columns["Cari Adı"].FillWeight=175f; cariler.Columns["Cari Adı"].MinimumWidth=160;}
            if(cariler.Columns.Contains("Telefon")) cariler.Columns["Telefon"].FillWeight=90f;
            if(cariler.Columns.Contains("Bakiye")) cariler.Columns["Bakiye"].FillWeight=125f;
            if(cariler.Columns.Contains("Son İşlem")) cariler.Columns["Son İşlem"].FillWeight=95f;
            // If the account was filtered out, no row matches and nothing is selected.
            if (selectedCustomer.HasValue)
                foreach (DataGridViewRow r in cariler.Rows)
                    if (Convert.ToInt32(r.Cells["ID"].Value) == selectedCustomer.Value) { r.Selected = true; cariler.CurrentCell = r.Cells["Cari Adı"]; break; }
            // Totals cover every account and ignore the search filter. Balances 500, −200 and 0
            // give n=3, alacak 500 and borc 200.
            var stats = Db.Query(@"SELECT COUNT(*) AS n, COALESCE(SUM(CASE WHEN balance > 0 THEN balance ELSE 0 END),0) AS alacak,
COALESCE(SUM(CASE WHEN balance < 0 THEN -balance ELSE 0 END),0) AS borc FROM
(SELECT c.id, COALESCE(SUM(CASE WHEN h.tur IN ('BORC','ODEME') THEN h.tutar_kurus ELSE -h.tutar_kurus END),0) AS balance
FROM cariler c LEFT JOIN hareketler h ON h.cari_id=c.id GROUP BY c.id)").Rows[0];
            statCount.Text = stats["n"].ToString(); statReceivable.Text = Money(Convert.ToInt64(stats["alacak"])); statPayable.Text = Money(Convert.ToInt64(stats["borc"]));
            // The footer may be absent or already disposed, so it is updated only when present.
            if (modernCariListFooter is not null && !modernCariListFooter.IsDisposed)
                modernCariListFooter.Text = "Toplam " + stats["n"] + " kayıt    │    Toplam Alacak: " + Money(Convert.ToInt64(stats["alacak"])) + "    │    Toplam Borç: " + Money(Convert.ToInt64(stats["borc"]));
            // The first row is chosen only when no account was selected before the refresh.
            if (cariler.Rows.Count > 0 && !selectedCustomer.HasValue) { cariler.Rows[0].Selected = true; cariler.CurrentCell = cariler.Rows[0].Cells["Cari Adı"]; }
            // With an empty grid, the selection and the detail panel are cleared.
            if (cariler.Rows.Count == 0) {
                selectedId = null;
                hareketler.DataSource = null;
                balance.Text = "Cari seçiniz";
                customerName.Text = "Cari seçiniz";
                customerDetail.Text = "Henüz cari kayıt bulunmuyor.";
                RefreshHomeCustomerOverview();
            }
        });
        }
        finally { refreshingCustomers = false; }
        // Runs after the guard is released and outside `Safe`, so exceptions from `SelectCari`
        // reach the caller.
        if (cariler.CurrentRow != null) SelectCari(); else RefreshModernCariDetails();
    }

    /// <summary>
    /// Takes the id from the current grid row, fills the detail fields from the database, then
    /// loads movements and details. If the record has vanished it returns with `selectedId` already
    /// updated.
    /// </summary>
    private void SelectCari()
    {
        if (cariler.CurrentRow?.Cells["ID"].Value == null) return;
        selectedId = Convert.ToInt32(cariler.CurrentRow.Cells["ID"].Value);
        var d = Db.Query("SELECT ad, telefon, adres, notlar FROM cariler WHERE id=@id", ("@id", selectedId.Value));
        if (d.Rows.Count == 0) return;
        ad.Text=d.Rows[0]["ad"].ToString(); tel.Text=d.Rows[0]["telefon"].ToString(); adres.Text=d.Rows[0]["adres"].ToString(); not.Text=d.Rows[0]["notlar"].ToString();
        customerName.Text = ad.Text;
        customerDetail.Text = "☎  " + tel.Text + "     ⌖  " + adres.Text;
        LoadHareketler(); RefreshModernCariDetails();
    }
    /// <summary>
    /// Clears selection and fields for a new entry without touching the database.
    /// </summary>
    private void NewCari() { cariler.ClearSelection(); selectedId=null; ad.Clear(); tel.Clear(); adres.Clear(); not.Clear(); hareketler.DataSource=null; balance.Text="Yeni cari"; customerName.Text="Yeni cari"; customerDetail.Text="Cari bilgilerini girin."; }
}
