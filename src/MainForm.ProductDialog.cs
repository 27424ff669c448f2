/*
 * Builds the modal dialogs that MainForm opens for staff accounts and their permissions,
 * soft-deleted products, stock search and the product card. Each method creates a Form, wires
 * local functions and event lambdas that capture its controls, loads data once and then blocks in
 * ShowDialog until the user closes it. Data goes through AuthService for accounts and through Db
 * queries on the urunler table for products. In that table, prices are stored as integer kurus and
 * stock as integer milli units. Dialogs end either with Close or with DialogResult set to OK after
 * a successful write; any exception from a write is caught and shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows staff accounts in a grid on the left and the selected account's permissions as a
    /// checklist on the right. A footer holds buttons for saving permissions, resetting passwords,
    /// toggling active state, deleting and adding staff, and viewing security records.
    /// </summary>
    private void ShowUsersAndRights()
    {
        using var form = new Form
        {
            Text = "RALRANOR | Personeller ve Yetkiler",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(1120, 740),
            MinimumSize = new Size(940, 620),
            BackColor = Palette.App,
            Font = new Font("Segoe UI", 10.5f)
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 2,
            RowCount = 2
        };
        // Two columns at 57/43 percent share the width, and the second row is a fixed 82-pixel
        // footer band that spans both columns.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));

        // The grid binds to AuthService.UserEntry objects. AutoGenerateColumns is off, so only the
        // five columns added below appear, each mapped by DataPropertyName.
        var users = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AutoGenerateColumns = false,
            BorderStyle = BorderStyle.None
        };
        Theme.Grid(users);
        users.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ad Soyad", DataPropertyName = "DisplayName", FillWeight = 30 });
        users.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kullanıcı", DataPropertyName = "Username", FillWeight = 20 });
        users.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Rol", DataPropertyName = "Role", FillWeight = 18 });
        users.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Durum", DataPropertyName = "ActiveText", FillWeight = 16 });
        users.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Son giriş", DataPropertyName = "LastLogin", FillWeight = 26 });

        var rights = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            Font = new Font("Segoe UI", 11f),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        // The checklist items are built from AuthService.PermissionKeys in the same order. Sync
        // and the save handler rely on item index i matching PermissionKeys[i], so the two lists
        // must keep identical order.
        rights.Items.AddRange(AuthService.PermissionKeys.Select(AuthService.PermissionName).Cast<object>().ToArray());

        FlowLayoutPanel footer = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // Creates a footer button and adds it to the panel. Because the footer flows right to
        // left, the first button added ends up rightmost.
        Button Add(string caption, Color color)
        {
            var b = new Button { Text = caption, Width = 148, Height = 40, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            footer.Controls.Add(b);
            return b;
        }

        var save = Add("YETKİLERİ KAYDET", Palette.Primary);
        // Stays disabled until Sync sees a PERSONEL account selected.
        save.Enabled = false;
        Button passwordReset = Add("ŞİFRE YENİLE", Color.FromArgb(22, 105, 206));
        var toggle = Add("AKTİF / PASİF", Palette.Warning);
        Button deletePersonel = Add("PERSONELİ SİL", Palette.Danger);
        var add = Add("PERSONEL EKLE", Palette.Success);
        var close = Add("KAPAT", Color.Gray);
        Button history = Add("GÜVENLİK KAYITLARI", Color.FromArgb(71, 85, 105));

        var selected = new Label { Dock = DockStyle.Top, Height = 38, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Palette.Dark, TextAlign = ContentAlignment.MiddleLeft };
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16), BorderStyle = BorderStyle.FixedSingle };
        panel.Controls.Add(rights);
        panel.Controls.Add(selected);
        layout.Controls.Add(users, 0, 0);
        layout.Controls.Add(panel, 1, 0);
        layout.SetColumnSpan(footer, 2);
        layout.Controls.Add(footer, 0, 1);
        form.Controls.Add(layout);

        // Reads the selected account from the current row's bound item. It returns null when there
        // is no current row.
        AuthService.UserEntry? Selected() => users.CurrentRow?.DataBoundItem as AuthService.UserEntry;
        // Rebinds the grid to a fresh AuthService.ListUsers result and, when an id is given, moves
        // the current cell to that user's row. Setting DataSource to null first makes the grid
        // drop the old binding before the new list is assigned.
        void Reload(long? selectId = null)
        {
            var data = AuthService.ListUsers();
            users.DataSource = null;
            users.DataSource = data;
            if (selectId.HasValue)
                foreach (DataGridViewRow row in users.Rows)
                    if (row.DataBoundItem is AuthService.UserEntry u && u.Id == selectId.Value)
                    {
                        row.Selected = true;
                        // Setting CurrentCell also raises SelectionChanged, which runs Sync for
                        // the reselected user.
                        users.CurrentCell = row.Cells[0];
                        break;
                    }
        }

        // Refreshes the right-hand panel for the selected user. Permissions are editable only for
        // role PERSONEL. An ADMIN is shown with every permission checked, and any other role shows
        // its effective permissions read-only.
        void Sync()
        {
            var u = Selected();
            rights.Enabled = u?.Role == "PERSONEL";
            save.Enabled = rights.Enabled;
            selected.Text = u is null ? "Kullanıcı seçin" : u.DisplayName + "  (" + u.Username + ")  •  " + (u.Active ? "AKTİF" : "PASİF");
            // All items are cleared first, so with no selection the list ends up empty and the
            // earlier user's checks never linger.
            for (int i = 0; i < rights.Items.Count; i++) rights.SetItemChecked(i, false);
            if (u is null) return;
            // Example: an ADMIN gets the full key set, so every box is checked. A PERSONEL user
            // gets only the keys returned by GetEffectivePermissions.
            var permissions = u.Role == "ADMIN" ? AuthService.PermissionKeys.ToHashSet() : AuthService.GetEffectivePermissions(u.Id);
            for (int i = 0; i < AuthService.PermissionKeys.Length; i++)
                rights.SetItemChecked(i, permissions.Contains(AuthService.PermissionKeys[i]));
        }

        // Any exception while syncing is shown in the header label instead of a message box, so a
        // failed permission read does not interrupt the user while they move through the grid.
        users.SelectionChanged += (_, _) => { try { Sync(); } catch (Exception ex) { selected.Text = ex.Message; } };
        save.Click += (_, _) =>
        {
            var user = Selected();
            // Re-checks the role at click time, so only PERSONEL accounts can have their
            // permissions written.
            if (user?.Role != "PERSONEL") return;
            try
            {
                // Maps each checked index back to its permission key. For example, checked indices
                // 0 and 3 save PermissionKeys[0] and PermissionKeys[3].
                AuthService.SetPermissions(user.Id, rights.CheckedIndices.Cast<int>().Select(i => AuthService.PermissionKeys[i]));
                RalranorDialogs.Show("Yetkiler kaydedildi.", "RALRANOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { RalranorDialogs.Show(ex.Message, "RALRANOR"); }
        };
        toggle.Click += (_, _) =>
        {
            var u = Selected();
            if (u is null) return;
            // Asks for confirmation with wording that depends on the current state. Any answer
            // other than Yes leaves the account unchanged.
            if (RalranorDialogs.Show(u.Username + " hesabı " + (u.Active ? "pasife alınsın" : "aktif edilsin") + " mı?", "RALRANOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                AuthService.SetActive(u.Id, !u.Active);
                // Reloads with the same id, so the toggled user stays selected and the header's
                // AKTİF/PASİF text updates through Sync.
                Reload(u.Id);
            }
            catch (Exception ex) { RalranorDialogs.Show(ex.Message, "RALRANOR"); }
        };
        // Opens a small nested dialog to set a new password for a PERSONEL account. Other roles
        // are refused with a prompt to select staff first.
        passwordReset.Click += (_, _) =>
        {
            var who = Selected();
            if (who?.Role != "PERSONEL")
            {
                RalranorDialogs.Show("Önce bir personel seçin.", "RALRANOR");
                return;
            }
            using var dialog = new Form
            {
                Text = "RALRANOR | Personel Şifresini Yenile",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(440, 255),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(242, 247, 253),
                Font = new Font("Segoe UI", 11f)
            };
            // The first three rows are fixed at 57 pixels for the caption and the two password
            // boxes. The last row takes the remaining height for the button.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), RowCount = 4, ColumnCount = 1 };
            for (var i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 57));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label { Text = who.DisplayName + " için yeni şifre", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            var password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Yeni şifre (1–256 karakter)" };
            var repeat = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Yeni şifre tekrar" };
            layout.Controls.Add(password, 0, 1);
            layout.Controls.Add(repeat, 0, 2);
            var save = new Button { Text = "ŞİFREYİ YENİLE", Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 105, 206), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            layout.Controls.Add(save, 0, 3);
            dialog.Controls.Add(layout);
            save.Click += (_, _) =>
            {
                // Checks run in a fixed order: the two entries must match, then must not be empty,
                // then passwords under 8 characters need an explicit Yes. For example, matching
                // five-character entries reach the weak-password question, and No cancels the
                // reset.
                if (password.Text != repeat.Text) { RalranorDialogs.Show("Şifreler eşleşmiyor.", "RALRANOR"); return; }
                if (password.Text.Length == 0) { RalranorDialogs.Show("Şifre boş olamaz.", "RALRANOR"); return; }
                if (password.Text.Length < 8 && RalranorDialogs.Show("Bu şifre kolay tahmin edilebilir. Yine de kaydedilsin mi?", "RALRANOR | Zayıf şifre", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                try
                {
                    AuthService.ResetStaffPassword(who.Id, password.Text);
                    // The dialog closes only after ResetStaffPassword returns. If it throws, the
                    // message is shown and the dialog stays open so the user can retry.
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
                catch (Exception ex) { RalranorDialogs.Show(ex.Message, "RALRANOR"); }
            };
            dialog.ShowDialog(form);
        };
        deletePersonel.Click += (_, _) =>
        {
            var u = Selected();
            // Deletion is limited to PERSONEL, so a null selection and administrator accounts both
            // get the same refusal.
            if (u?.Role != "PERSONEL") { RalranorDialogs.Show("Silmek için bir personel seçin. Yönetici hesabı silinemez.", "RALRANOR"); return; }
            if (RalranorDialogs.Show(u.DisplayName + " (" + u.Username + ") kullanıcı hesabı ve yetkileri kalıcı olarak silinecek.\nCari, stok ve satış kayıtlarına dokunulmayacak. Devam edilsin mi?", "RALRANOR | Personel sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                AuthService.DeleteStaff(u.Id);
                // Reloads without an id because the deleted row no longer exists to reselect.
                Reload();
            }
            catch (Exception ex) { RalranorDialogs.Show(ex.Message, "RALRANOR"); }
        };
        close.Click += (_, _) => form.Close();
        // ShowAddStaff is modal, so Reload runs only after that dialog has closed, and it runs
        // whether or not a user was added.
        add.Click += (_, _) => { ShowAddStaff(form); Reload(); };
        history.Click += (_, _) => ShowSecurityHistory(form);
        // Enter triggers the permission save button, which is disabled unless a PERSONEL row is
        // selected.
        form.AcceptButton = save;
        form.CancelButton = close;
        // The initial load tries to select the signed-in user's row. When CurrentUser is null, the
        // grid loads with no explicit selection.
        Reload(AuthService.CurrentUser?.Id);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Lists products marked aktif=0 and lets the user restore the selected one. After a restore
    /// the list is reloaded so the restored product disappears.
    /// </summary>
    private void ShowDeletedProducts()
    {
        using var dlg = new Form
        {
            Text = "RALRANOR | Silinen Ürünler",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(1050, 610),
            MinimumSize = new(900, 520),
            BackColor = Palette.App,
            Font = new("Segoe UI", 10.5f)
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), RowCount = 2 };
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 70));
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BorderStyle = BorderStyle.None
        };
        Theme.Grid(grid);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var restore = new Button { Text = "ÜRÜNÜ GERİ AL", Width = 155, Height = 42, BackColor = Palette.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var close = new Button { Text = "KAPAT", Width = 130, Height = 42, BackColor = Color.Gray, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        buttons.Controls.AddRange([close, restore]);
        layout.Controls.Add(grid, 0, 0);
        layout.Controls.Add(buttons, 0, 1);
        dlg.Controls.Add(layout);
        void Load()
        {
            // Only inactive products are read, sorted by name. The stock column is raw milli
            // units, which is formatted below together with the unit.
            var dt = Db.Query("SELECT id,kod,barkod,ad,kategori,birim,stok_milli FROM urunler WHERE aktif=0 ORDER BY ad");
            var table = new DataTable();
            // The ID column is typed as int so GridId can read the selected row's id. The other
            // columns are plain strings used only for display.
            table.Columns.Add("ID", typeof(int));
            foreach (var c in new[] { "Stok Kodu", "Barkod", "Ürün", "Kategori", "Stok" }) table.Columns.Add(c);
            foreach (DataRow r in dt.Rows)
                table.Rows.Add(Convert.ToInt32(r["id"]), r["kod"].ToString(), r["barkod"].ToString(), r["ad"].ToString(),
                    r["kategori"].ToString(), FormatStockQuantity(Convert.ToInt64(r["stok_milli"]), r["birim"].ToString()));
            grid.DataSource = table;
        }
        close.Click += (_, _) => dlg.Close();
        restore.Click += (_, _) =>
        {
            // GridId yields no int when nothing usable is selected, and in that case the click
            // does nothing.
            if (GridId(grid) is not int id) return;
            RestoreInventoryProduct(id);
            Load();
        };
        Load();
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Searches stock with a live filter and adds the chosen product to the sale basket. The search
    /// box starts with whatever is already typed in the main productSearch box.
    /// </summary>
    private void ShowInventorySearch()
    {
        using var dlg = new Form
        {
            Text = "RALRANOR | Stokta Ürün Ara",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(1040, 640),
            MinimumSize = new(900, 560),
            BackColor = Palette.App,
            Font = new("Segoe UI", 10.5f)
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), RowCount = 3 };
        layout.RowStyles.Add(new(SizeType.Absolute, 62));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 92));
        var searchBox = new TextBox
        {
            Text = productSearch.Text,
            Dock = DockStyle.Fill,
            Font = new("Segoe UI", 14f),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White
        };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BorderStyle = BorderStyle.None
        };
        Theme.Grid(grid);
        var buttons = new Panel { Dock = DockStyle.Fill };
        // The buttons sit at fixed coordinates inside a plain Panel rather than a flow layout, so
        // they keep their position when the dialog is resized.
        var add = new Button { Text = "+  SEPETE EKLE", Left = 460, Top = 18, Width = 150, Height = 48, BackColor = Palette.Success, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var close = new Button { Text = "KAPAT", Left = 625, Top = 18, Width = 130, Height = 48, BackColor = Color.Gray, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        buttons.Controls.Add(close);
        buttons.Controls.Add(add);
        layout.Controls.Add(searchBox, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        layout.Controls.Add(buttons, 0, 2);
        dlg.Controls.Add(layout);

        // Re-queries the inventory on every call using the current search text. Because
        // TextChanged calls it, every keystroke reruns the query.
        void Load() => grid.DataSource = InventoryDisplay(InventoryRows(searchBox.Text, false));
        // Looks up the selected product's name and sale price in kurus by id and passes them to
        // AddToBasket. The dialog closes and the main search box is cleared only when AddToBasket
        // returns true.
        void Add()
        {
            if (GridId(grid) is not int id) return;
            var rows = Db.Query("SELECT ad,satis_kurus FROM urunler WHERE id=@id", ("@id", id)).Rows;
            // A product that no longer exists returns no rows, and the add is silently skipped.
            if (rows.Count == 0) return;
            var row = rows[0];
            if (AddToBasket(id, row["ad"].ToString()!, Convert.ToInt64(row["satis_kurus"]))) { dlg.Close(); productSearch.Clear(); }
        }
        add.Click += (_, _) => Add();
        close.Click += (_, _) => dlg.Close();
        searchBox.TextChanged += (_, _) => Load();
        // RowIndex is -1 for the column header, so double-clicking the header does not add
        // anything.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Add(); };
        dlg.Shown += (_, _) => searchBox.Focus();
        Load();
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Creates a new product when edit is false, or edits the given urunler row when edit is true.
    /// It reserves a barcode number and stock code, lays out absolutely positioned fields, and
    /// writes one INSERT or UPDATE on save. In edit mode row must be non-null, and it must carry
    /// the columns read below.
    /// </summary>
    private void ShowProductDialog(DataRow? row, bool edit)
    {
        using var form = new Form
        {
            Text = edit ? "RALRANOR | Ürün Düzenle" : "RALRANOR | Yeni Ürün",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new(560, 780),
            MinimumSize = new(560, 780),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            BackColor = Palette.App,
            Font = new("Segoe UI", 11f)
        };
        var panel = new Panel { Dock = DockStyle.Fill, ForeColor = Palette.Dark, Padding = new(22) };
        form.Controls.Add(panel);

        // The current year is passed to the barcode-number and stock-code generators.
        var year = DateTime.Now.Year;
        // existingId stays 0 for new products. The barcode uniqueness checks use it as the id to
        // exclude, so an edited product does not clash with its own barcode.
        int existingId = edit ? Convert.ToInt32(row!["id"]) : 0;
        byte[]? photo = edit ? row!["gorsel"] as byte[] : null;
        // A barcode number is reserved for new products and for edited products whose stored
        // barcode is blank. Edited products that already have a barcode skip the call, and
        // barcodeNumber stays 0.
        bool barcodeSeed = !edit || string.IsNullOrWhiteSpace(row?["barkod"]?.ToString());
        var barcodeNumber = barcodeSeed ? Db.NextBarcodeNumber(year) : 0;
        var initialSku = edit ? row!["kod"].ToString()! : Db.NextSku(year);

        TextBox name = new() { Left = 22, Top = 80, Width = 505, Height = 34, CharacterCasing = CharacterCasing.Upper, Font = new("Segoe UI", 13f, FontStyle.Bold) };
        ComboBox unit = new() { Left = 22, Top = 170, Width = 115, Height = 34, DropDownStyle = ComboBoxStyle.DropDownList, Font = new("Segoe UI", 13f) };
        CheckBox autoScale = new() { Left = 152, Top = 172, Width = 390, Height = 36, Text = "Tartı bağlıysa gramı otomatik oku", Checked = false, Font = new("Segoe UI", 10f), ForeColor = Palette.Muted };
        NumericUpDown sale = new() { Left = 22, Top = 260, Width = 245, Height = 34, DecimalPlaces = 2, Maximum = 999999999, Increment = .5M, Font = new("Segoe UI", 13f) };
        ComboBox vat = new() { Left = 282, Top = 260, Width = 245, Height = 34, DropDownStyle = ComboBoxStyle.DropDownList, Font = new("Segoe UI", 13f) };
        NumericUpDown buy = new() { Left = 22, Top = 350, Width = 245, Height = 34, DecimalPlaces = 2, Maximum = 999999999, Increment = .5M, Font = new("Segoe UI", 13f) };
        TextBox sku = new() { Left = 282, Top = 350, Width = 245, Height = 34, Text = initialSku, ReadOnly = edit, BackColor = edit ? Color.WhiteSmoke : Color.White, Font = new("Segoe UI", 13f), BorderStyle = BorderStyle.FixedSingle };
        // Pre-fills the reserved barcode. In edit mode this text is overwritten later with the
        // stored barkod value.
        TextBox barcode = new() { Left = 22, Top = 440, Width = 252, Height = 34, Text = barcodeSeed ? MainForm.BarcodeText(year, barcodeNumber) : "", Font = new("Segoe UI", 13f), BorderStyle = BorderStyle.FixedSingle };
        DarkButton barcodeGen = new() { Text = "BARKOD OLUŞTUR", Left = 282, Top = 439, Width = 120, Height = 37, BackColor = Palette.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        Button barcodePrint = new() { Text = "YAZDIR", Left = 407, Top = 439, Width = 120, Height = 37, BackColor = Palette.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        NumericUpDown critical = new() { Left = 22, Top = 530, Width = 245, Height = 34, Minimum = 0, Maximum = 999999999, DecimalPlaces = 0, Font = new("Segoe UI", 13f) };
        ComboBox category = new() { Left = 282, Top = 530, Width = 245, Height = 34, DropDownStyle = ComboBoxStyle.DropDown, Font = new("Segoe UI", 13f) };
        CheckBox pluActive = new() { Left = 22, Top = 625, Width = 505, Height = 30, Text = "Bu ürünü PLU kısayol tuşlarında göster", Font = new("Segoe UI", 11f), ForeColor = Color.FromArgb(71, 85, 105) };
        NumericUpDown plu = new() { Left = 22, Top = 665, Width = 115, Height = 34, Minimum = 1, Maximum = 999, Font = new("Segoe UI", 13f) };
        // The change-reason box is hidden here and is added to the panel only in edit mode, where
        // Save requires it.
        TextBox changeReason = new() { Left = 22, Top = 533, Width = 505, Height = 32, PlaceholderText = "Değişiklik sebebi (yönetici/admin zorunlu)", BorderStyle = BorderStyle.FixedSingle, Visible = false, Font = new("Segoe UI", 10.5f) };
        PictureBox photoPreview = new()
        {
            Left = 22,
            Top = 710,
            Width = 112,
            Height = 56,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            AllowDrop = true
        };
        Button photoFromFile = new() { Text = "Dosyadan", Left = 146, Top = 710, Width = 104, Height = 32, BackColor = Color.FromArgb(232, 240, 254), ForeColor = Palette.Primary, FlatStyle = FlatStyle.Flat };
        Button photoFromCamera = new() { Text = "Kameradan", Left = 146, Top = 748, Width = 104, Height = 32, BackColor = Color.FromArgb(232, 240, 254), ForeColor = Palette.Primary, FlatStyle = FlatStyle.Flat };
        Button photoRemove = new() { Text = "Kaldır", Left = 260, Top = 748, Width = 104, Height = 32, BackColor = Color.FromArgb(255, 231, 231), ForeColor = Color.FromArgb(185, 28, 28), FlatStyle = FlatStyle.Flat };
        Label photoHint = new() { Left = 260, Top = 710, Width = 267, Height = 32, Text = "Ürün resmi sürükleyip bırakın. Yalnızca JPG / PNG kullanın.", ForeColor = Palette.Muted, Font = new("Segoe UI", 9.5f) };
        Button save = new() { Text = "KAYDET", Left = 22, Top = 766, Width = 245, Height = 52, BackColor = Palette.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new("Segoe UI", 15f, FontStyle.Bold) };
        int[] vatOptions = [0, 10, 20];

        // Rebuilds the VAT list from the standard rates plus active custom codes from kdv_kodlari,
        // and refreshes the category suggestions. The current VAT choice and the typed category
        // text are kept across the rebuild.
        void LoadCategories()
        {
            // Remembers the current VAT item's Key. When nothing is selected yet, it falls back to
            // the name Ürün.
            var selected = vat.SelectedItem is null ? "Ürün" : ((KeyValuePair<string, string>)vat.SelectedItem).Key;
            var categoryText = category.Text;
            vat.Items.Clear();
            // Standard rates are added with the same Key and Value (the rate as text). Because
            // their Value has no '|' separator, Save treats them as unnamed.
            foreach (var item in VatCatalog.Standard.OrderBy(x => x))
                vat.Items.Add(new KeyValuePair<string, string>(item.ToString(), item.ToString()));
            // A custom code is listed only when its rate, cast to int, is not a supported standard
            // rate. Its Value is encoded as C, id, '|', name, for example C7|Name; Save decodes
            // that format.
            foreach (DataRow custom in Db.Query("SELECT id,ad,oran FROM kdv_kodlari WHERE aktif=1 ORDER BY oran,ad").Rows)
                if (!VatCatalog.IsSupported((int)Convert.ToDecimal(custom["oran"])))
                    vat.Items.Add(new KeyValuePair<string, string>(custom["ad"].ToString()!, "C" + custom["id"] + "|" + custom["ad"]));
            // Reselects the item whose Key equals the remembered value, or whose Value ends with
            // '|' plus that name. When nothing matches, FindIndex returns -1, and setting
            // SelectedIndex to -1 leaves no VAT selected.
            vat.SelectedIndex = vat.Items.Cast<KeyValuePair<string, string>>().ToList().FindIndex(x => x.Key == selected || x.Value.EndsWith("|" + selected, StringComparison.OrdinalIgnoreCase));
            category.Items.Clear();
            foreach (var item in InventoryCategories()) category.Items.Add(item);
            category.Text = categoryText;
        }
        LoadCategories();

        // Uppercases the name as it is typed using the Turkish culture. Assigning Text moves the
        // caret, so the old caret position is restored and clamped to the new length. The early
        // return stops the handler from running again on its own assignment.
        void ToUpperKeepCaret(object? _, EventArgs __)
        {
            var upper = name.Text.ToUpper(Turkish);
            if (name.Text == upper) return;
            var position = name.SelectionStart;
            name.Text = upper;
            name.SelectionStart = Math.Min(position, upper.Length);
        }
        // The auto-scale option is enabled only for kilogram units, matched case-insensitively
        // after trimming (kg, kilo, kilogram). Switching to any other unit also unchecks it.
        void RefreshUnitControls()
        {
            var normalized = (unit.Text ?? "").Trim().ToLowerInvariant();
            bool supportsAutoScale = normalized is "kg" or "kilo" or "kilogram";
            autoScale.Enabled = supportsAutoScale;
            if (!supportsAutoScale) autoScale.Checked = false;
        }
        // Uses three decimal places with a 0.001 step when the unit allows fractional stock or the
        // current value already has a fraction. For example, a critical stock of 2.5 keeps its
        // decimals even under a whole-number unit.
        void RefreshCriticalDecimals()
        {
            bool fractional = UsesFractionalStock(unit.Text) || critical.Value != decimal.Truncate(critical.Value);
            critical.DecimalPlaces = fractional ? 3 : 0;
            critical.Increment = fractional ? .001M : 1M;
        }
        void AssignBarcode()
        {
            // Asks before replacing a non-empty barcode. A blank box is filled without asking.
            if (!string.IsNullOrWhiteSpace(barcode.Text) && RalranorDialogs.Show(form, "Mevcut barkod değiştirilsin mi?", "Barkod Oluştur", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            barcode.Text = GenerateUniqueBarcode(edit ? existingId : 0);
        }
        void ShowPhoto()
        {
            // Disposes the previous preview bitmap before replacing it, so repeated photo changes
            // do not keep old GDI images alive.
            photoPreview.Image?.Dispose();
            photoPreview.Image = photo is null ? null : MainForm.DecodeThumb(photo);
        }
        // Validates an image file, scales it so its longer side is at most 800 pixels, and
        // re-encodes it as JPEG into photo. Every rejection is thrown as an
        // InvalidOperationException, caught below and shown, and in that case photo keeps its
        // previous value.
        void UsePhotoFile(string filename)
        {
            try
            {
                var extension = Path.GetExtension(filename).ToLowerInvariant();
                if (extension is not (".jpg" or ".jpeg" or ".png" or ".jfif")) throw new InvalidOperationException("Yalnızca JPG, JPEG veya PNG resmi seçin.");
                var filesize = new FileInfo(filename);
                if (filesize.Length > 15_000_000) throw new InvalidOperationException("Resim dosyası 15 MB sınırını aşıyor.");
                using var source = System.Drawing.Image.FromFile(filename);
                // The width is cast to long before multiplying, so the 40-million-pixel check
                // cannot overflow int.
                if (source.Width <= 0 || source.Height <= 0 || (long)source.Width * source.Height > 40_000_000) throw new InvalidOperationException("Resim boyutları desteklenmiyor.");
                // Example: 3200x1600 gives ratio 0.25 and an 800x400 output. 640x480 gives min(1,
                // 1.25) = 1, so small images are never enlarged.
                var ratio = Math.Min(1.0, 800.0 / Math.Max(source.Width, source.Height));
                using var output = new Bitmap(Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)));
                using (var graphics = Graphics.FromImage(output))
                {
                    // Fills the canvas white before drawing, so transparent PNG areas come out
                    // white in the JPEG.
                    graphics.Clear(Color.White);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 0, 0, output.Width, output.Height);
                }
                using var target = new MemoryStream();
                output.Save(target, System.Drawing.Imaging.ImageFormat.Jpeg);
                // The limit applies to the re-encoded bytes, not the source file. This is what
                // gets stored in the gorsel column.
                if (target.Length > 2_000_000) throw new InvalidOperationException("İşlenmiş görsel çok büyük.");
                photo = target.ToArray();
                ShowPhoto();
            }
            catch (Exception exception)
            {
                RalranorDialogs.Show(form, exception.Message, "Resim hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // CharacterCasing is switched back to Normal, so uppercasing is done only by
        // ToUpperKeepCaret with the Turkish culture. Both unit events refresh the scale option and
        // the decimal places, so typing a unit and picking one from the list behave the same.
        name.CharacterCasing = CharacterCasing.Normal; name.TextChanged += ToUpperKeepCaret; unit.SelectedIndexChanged += (_, _) => RefreshUnitControls(); unit.TextChanged += (_, _) => RefreshUnitControls(); unit.SelectedIndexChanged += (_, _) => RefreshCriticalDecimals(); unit.TextChanged += (_, _) => RefreshCriticalDecimals();
        photoPreview.DragEnter += (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
        photoPreview.DragDrop += (_, e) =>
        {
            // Only a drop of exactly one file is processed. Dropping several files does nothing.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths && paths.Length == 1) UsePhotoFile(paths[0]);
        };
        photoFromFile.Click += (_, _) =>
        {
            using var picker = new OpenFileDialog { Filter = "Resim dosyaları|*.png;*.jpg;*.jpeg;*.jfif" };
            if (picker.ShowDialog(form) == DialogResult.OK) UsePhotoFile(picker.FileName);
        };
        photoFromCamera.Click += (_, _) =>
        {
            using var picker = new OpenFileDialog { Filter = "Resim dosyaları|*.png;*.jpg;*.jpeg;*.jfif" };
            if (picker.ShowDialog(form) == DialogResult.OK) UsePhotoFile(picker.FileName);
        };
        photoRemove.Click += (_, _) =>
        {
            photo = null;
            ShowPhoto();
        };
        barcodeGen.Click += (_, _) => AssignBarcode();
        barcodePrint.Click += (_, _) =>
        {
            // Labels can be printed only for a saved product opened in edit mode, because
            // ShowBarcodeLabelDialog works from the stored product id.
            if (!edit || existingId <= 0)
            {
                RalranorDialogs.Show(form, "Etiket yazdırmak için önce yeni ürünü kaydedin, sonra ürün kartını Düzenle ile açın.", "Barkod Yazdır", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Compares the on-screen barcode with the stored one after trimming, using ordinal
            // comparison. Any unsaved edit blocks printing, so the printed label always matches
            // the database.
            if (!string.Equals(barcode.Text.Trim(), row?["barkod"]?.ToString()?.Trim(), StringComparison.Ordinal))
            {
                RalranorDialogs.Show(form, "Barkod değişti. Etiket yazdırmadan önce ürünü kaydedin ve yeniden açın.", "Barkod Yazdır", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ShowBarcodeLabelDialog(existingId);
        };

        unit.Items.AddRange(["Adet", "Paket", "Kutu", "Koli", "Düzine", "Şişe", "Dilim", "Porsiyon", "Plaka", "Kg"]);
        if (edit)
        {
            name.Text = row!["ad"].ToString();
            category.Text = row["kategori"].ToString();
            foreach (var item in InventoryCategories()) category.Items.Add(item);
            // Prices are stored in kurus and shown in lira. For example, a stored 1250 becomes
            // 12.50.
            sale.Value = row["satis_fiyati"].ToString()!.ToDecimal() / 100;
            buy.Value = row["alis_fiyati"].ToString()!.ToDecimal() / 100;
            // Finds the VAT item for the stored row. First it tries a custom item whose name
            // matches kdv_adi. When kdv_adi is empty, it tries items named Ürün, Market or Alkol
            // paired with rates 0, 10 and 20, or a standard item whose Key equals the stored rate.
            var matchingVat = vat.Items.Cast<KeyValuePair<string, string>>().ToList().FindIndex(x => x.Value.EndsWith("|" + row["kdv_adi"], StringComparison.OrdinalIgnoreCase) 
                || (x.Value.EndsWith("|Ürün") && System.Convert.ToInt32(row["kdv"]) == 0 && string.IsNullOrEmpty(row["kdv_adi"].ToString()))
                || (x.Value.EndsWith("|Market") && System.Convert.ToInt32(row["kdv"]) == 10 && string.IsNullOrEmpty(row["kdv_adi"].ToString()))
                || (x.Value.EndsWith("|Alkol") && System.Convert.ToInt32(row["kdv"]) == 20 && string.IsNullOrEmpty(row["kdv_adi"].ToString()))
                || (string.IsNullOrEmpty(row["kdv_adi"].ToString()) && x.Key == System.Convert.ToInt32(row["kdv"]).ToString()));
            // Falls back to the first VAT item when no entry matches the stored values.
            vat.SelectedIndex = matchingVat >= 0 ? matchingVat : 0;
            barcode.Text = row["barkod"].ToString();
            sku.Text = row["kod"].ToString();
            unit.Text = row["birim"].ToString();
            // tarti_okutma and plu_aktif may be DBNull, which is read as unchecked.
            autoScale.Checked = row["tarti_okutma"] is not DBNull && System.Convert.ToInt32(row["tarti_okutma"]) == 1;
            critical.Value = row["kritik_stok_milli"].ToString()!.ToMilli();
            pluActive.Checked = row["plu_aktif"] is not DBNull && Convert.ToInt32(row["plu_aktif"]) == 1;
            // A null PLU code becomes 1, and other values are clamped to 1–999. For example, 0
            // becomes 1 and 1500 becomes 999.
            plu.Value = row["plu_kodu"] is DBNull ? 1 : Math.Max(plu.Minimum, Math.Min(plu.Maximum, Convert.ToDecimal(row["plu_kodu"])));
        }
        else
        {
            // New products start with a minimum sale price of 0.01, so the sale price cannot be
            // set to zero. Critical stock starts at 0, the PLU at 1 and the unit at Adet.
            sale.Value = .01M; sale.Minimum = .01M; critical.Value = 0; plu.Value = 1; sku.Text = Db.NextSku(DateTime.Now.Year);
            unit.Text = "Adet";
        }
        // New products default to the second VAT entry whenever the list is not empty.
        if (!edit && vat.Items.Count > 0) vat.SelectedIndex = 1;
        ShowPhoto();
        photoFromCamera.Visible = photoRemove.Visible = photoHint.Visible = true;
        // Runs both refresh functions once after loading, because assigning values above does not
        // guarantee the unit events reflect the final state.
        RefreshCriticalDecimals();
        RefreshUnitControls();

        void AddLabel(string text, int x, int top, int width) => panel.Controls.Add(new Label { Text = text, Left = x, Top = top, Width = width, Font = new("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Palette.Muted });
        AddLabel("Ürün Adı (*)", 22, 50, 505);
        AddLabel("Birim", 22, 140, 115); AddLabel("Satış (₺)", 22, 232, 110); AddLabel("KDV Kodu", edit ? 282 : 137, 232, edit ? 245 : 122); AddLabel("Alış (₺)", 22, 322, 110); AddLabel(edit ? "Stok Kodu (otomatik)" : "Stok Kodu", 282, 322, 245); AddLabel("Barkod (boş bırakılabilir)", 22, 412, 185); AddLabel("Kritik Stok", 22, 502, 120); AddLabel("Kategori", 282, 502, 245);
        panel.Controls.Add(name); panel.Controls.Add(unit); panel.Controls.Add(autoScale); panel.Controls.Add(sale); panel.Controls.Add(vat); panel.Controls.Add(barcode); panel.Controls.Add(barcodeGen); panel.Controls.Add(barcodePrint); panel.Controls.Add(buy); panel.Controls.Add(sku); panel.Controls.Add(critical); panel.Controls.Add(category);
        // Edit mode inserts the required change-reason box at top 525 and moves the stock,
        // category, PLU and photo controls down to make room. The photo controls are added to the
        // panel only in this branch.
        if (edit) { AddLabel("Değişiklik Sebebi", 22, 500, 505); panel.Controls.Add(changeReason); changeReason.Top = 525; critical.Top = 610; category.Top = 610; pluActive.Top = 615; plu.Top = 655; AddLabel("Ürün Resmi", 22, 700, 300); panel.Controls.Add(photoPreview); photoPreview.Top = 730; panel.Controls.Add(photoFromFile); photoFromFile.Top = 730; panel.Controls.Add(photoFromCamera); photoFromCamera.Top = 768; panel.Controls.Add(photoRemove); photoRemove.Top = 768; panel.Controls.Add(photoHint); photoHint.Top = 730; }
        panel.Controls.Add(pluActive); panel.Controls.Add(plu); panel.Controls.Add(save);
        // Validates the form and writes one row. A failed check shows a message and returns with
        // the dialog still open, and only a completed write sets DialogResult to OK.
        void Save()
        {
            try
            {
                // Derives the integer VAT rate. A custom item such as C7|Name parses id 7 from the
                // text between C and '|' and reads its oran from kdv_kodlari. A standard item
                // parses its Key, for example "10" gives 10, and no selection gives 0.
                int v = Math.Max(0, vat.SelectedItem is KeyValuePair<string, string> selectedVat ? (selectedVat.Value.StartsWith("C") && selectedVat.Value.Contains('|') ? (int)Convert.ToDecimal(Db.Query("SELECT oran FROM kdv_kodlari WHERE id=@id", ("@id", Convert.ToInt32(selectedVat.Value[1..selectedVat.Value.IndexOf('|')]))).Rows[0]["oran"]) : Convert.ToInt32(selectedVat.Key)) : 0);
                // The VAT name is the text after '|' for custom items. Standard items have no '|',
                // so they store DBNull.
                object kdvName = vat.SelectedItem is KeyValuePair<string, string> kv && kv.Value.Contains('|') ? kv.Value[(kv.Value.IndexOf('|') + 1)..] : DBNull.Value;
                // Prices are converted to kurus and critical stock to milli units, each clamped at
                // 0.
                long c = Math.Max(0, ToKurus(sale.Value)), veri = Math.Max(0, ToKurus(buy.Value)), k = Math.Max(0, ToMilli(critical.Value));
                string? barkod = null;
                if (!string.IsNullOrWhiteSpace(barcode.Text))
                {
                    barkod = barcode.Text.Trim();
                    // The uniqueness check excludes the product's own id when editing. A new
                    // product passes 0.
                    if (Db.BarcodeExists(barkod, edit ? existingId : 0)) { RalranorDialogs.Show("Bu barkod başka bir ürüne ait.", "RALRANOR"); return; }
                }
                var oldUnit = edit ? row!["birim"].ToString() : null;
                // Blocks changing an edited product from a fractional unit to a whole-number one
                // while stock has a fraction. For example, stok_milli 1500 is refused, while 2000
                // is allowed.
                if (edit && UsesFractionalStock(oldUnit ?? "") && !UsesFractionalStock(unit.Text) && Convert.ToInt64(row!["stok_milli"]) % 1000 != 0)
                { RalranorDialogs.Show("Bu ürüne hareket geçmiş, küsuratlı stok netleştirilmeden adet biriminden gram birimine çevrilemez.", "RALRANOR"); return; }
                // The permission check runs only for edits and after the input checks, so invalid
                // data is reported before the user is asked for permission.
                if (edit && !RequirePermission("safe", "Ürün kartını düzenle")) return;
                // The change reason must be 3–256 characters after trimming. For example, "ok" is
                // rejected and the reason box gets focus.
                if (edit && !changeReason.Text.Trim().Length.Between(3, 256)) { RalranorDialogs.Show("Lütfen ürünü neden düzelttiğinizi 3–256 karakter arasında açıklayın.", "RALRANOR"); changeReason.Focus(); return; }
                // The UPDATE matches only active rows (aktif=1). A VAT rate of 0 always stores a
                // null kdv_adi, whatever item is selected.
                if (edit) Db.Exec("UPDATE urunler SET ad=@ad,kategori=@k,barkod=@b,kod=@kod,birim=@b2,alis_fiyati=@ap,satis_fiyati=@sp,kritik_stok_milli=@ks,kdv=@v,kdv_adi=@kdv,plu_kodu=@pluCode,plu_aktif=@pluOn,gorsel=@img,tarti_okutma=@auto WHERE id=@id AND aktif=1",
                    ("@ad", name.Text.Trim()), ("@k", category.Text.Trim()), ("@b", barkod), ("@kod", sku.Text.Trim()), ("@b2", unit.Text.Trim()), ("@ap", veri), ("@sp", c), ("@ks", k), ("@v", v), ("@kdv", v == 0 ? DBNull.Value : kdvName), ("@pluCode", System.Convert.ToInt32(plu.Value)), ("@pluOn", pluActive.Checked ? 1 : 0), ("@img", photo ?? (object)DBNull.Value), ("@auto", autoScale.Checked ? 1 : 0), ("@id", existingId));
                else Db.Exec("INSERT INTO urunler(ad,kategori,barkod,kod,birim,alis_fiyati,satis_fiyati,stok_milli,kritik_stok_milli,kdv,kdv_adi,plu_kodu,plu_aktif,gorsel,tarti_okutma) VALUES(@ad,@k,@b,@kod,@b2,@ap,@sp,0,@ks,@kdv,@kdvAd,@pluCode,@pluOn,@img,@auto)", ("@ad", name.Text.Trim()), ("@k", category.Text.Trim()), ("@b", barkod), ("@kod", sku.Text.Trim()), ("@b2", unit.Text.Trim()), ("@ap", veri), ("@sp", c), ("@ks", k), ("@kdv", v), ("@kdvAd", v == 0 ? DBNull.Value : kdvName), ("@pluCode", System.Convert.ToInt32(plu.Value)), ("@pluOn", pluActive.Checked ? 1 : 0), ("@img", photo ?? (object)DBNull.Value), ("@auto", autoScale.Checked ? 1 : 0));
                form.DialogResult = DialogResult.OK; form.Close();
            }
            catch (Exception ex) { RalranorDialogs.Show(ex.Message, "RALRANOR"); }
        }
        // Clicking the preview does the same as the Dosyadan button.
        photoPreview.Click += (_, _) => photoFromFile.PerformClick();
        // Save is passed to Safe, and this handler is also the dialog's AcceptButton, so pressing
        // Enter runs the same checks.
        save.Click += (_, _) => Safe(Save);
        form.AcceptButton = save;
        StyleOperationalDialogLayout(form, save, photoRemove);
        form.ShowDialog();
    }
}
