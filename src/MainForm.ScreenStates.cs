/*
 * These nested state classes hold the controls and event handlers behind several screens of the
 * main form: general settings, sales history, backup location, top-menu ordering, debt reminders,
 * a reason prompt and bulk price changes. Each class keeps references to its controls and to the
 * owning MainForm. Most handlers either forward to an owner method or run their work through
 * owner.Safe. Database work goes through Db, and the settings screen detects unsaved edits by
 * comparing live control values with a snapshot taken at the last save. None of the public fields
 * are assigned here, so they must be set before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    private sealed partial class SettingsState
    {
        /// <summary>
        /// Reads the chosen file fully into memory, rejects it above 1 MB, and confirms it decodes
        /// as an image before storing it as Base64 in logoText, which CurrentValues saves under
        /// firma_logo_base64. Only the bytes are kept, because the decoded image is disposed at
        /// once.
        /// </summary>
        internal void ChooseLogo()
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "PNG veya JPEG|*.png;*.jpg;*.jpeg;*.jfif",
                Title = "Firma logosunu seç"
            };
            // Cancelling the dialog leaves any previously chosen logo unchanged.
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            byte[] bytes = File.ReadAllBytes(dialog.FileName);
            // The limit is inclusive: exactly 1048576 bytes passes, and one byte more throws.
            if (bytes.Length > 1048576) throw new InvalidOperationException("Logo en fazla 1 MB olabilir.");
            // If the bytes do not decode, Image.FromStream throws before logoText or the label
            // change.
            using (Image.FromStream(new MemoryStream(bytes)))
            {
                logoText = Convert.ToBase64String(bytes);
                logoLabel.Text = "Logo seçildi: " + Path.GetFileName(dialog.FileName);
            }
        }

        internal void PrintTestClicked(object sender, EventArgs e) => owner.PrintTestPage();

        internal void CategoriesClicked(object sender, EventArgs e) => owner.ManageCategories();

        internal void StockManagerClicked(object sender, EventArgs e) => owner.OpenStockManager();

        internal void FillStockCodesClicked(object sender, EventArgs e) => owner.Safe(FillMissingStockCodes);

        /// <summary>
        /// The prefix is validated before the confirmation prompt, and the prompt comes before any
        /// database work. The prefix comes from the text box as typed, not from the saved settings.
        /// </summary>
        internal void FillMissingStockCodes()
        {
            string codePrefix = prefix.Text.Trim();
            MainForm.ValidatePrefix(codePrefix);
            if (RalranorDialogs.Show("Stok kodu boş ürünlere otomatik kod atansın mı?", "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
            using var connection = Db.Open();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Each blank code becomes the prefix followed by the row id padded to six digits:
            // prefix "RL" and id 42 give "RL000042". Ids above 999999 print in full, with no
            // truncation. Rows whose kod is NULL do not match, because TRIM(NULL)='' evaluates to
            // NULL.
            command.CommandText = "UPDATE urunler SET kod=@prefix || printf('%06d', id) WHERE TRIM(kod)=''";
            command.Parameters.AddWithValue("@prefix", codePrefix);
            int updated = command.ExecuteNonQuery();
            transaction.Commit();
            RalranorDialogs.Show(updated + " ürünün stok kodu tamamlandı.", "RALRANOR | Bilgi", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            // The product list is reloaded so the newly assigned codes appear.
            owner.LoadProducts();
        }

        /// <summary>
        /// The status label is refreshed after the dialog closes, so it reflects any license change
        /// made inside it.
        /// </summary>
        internal void LicenseClicked(object sender, EventArgs e)
        {
            owner.ShowLicenseDialog();
            licenseStatus.Text = "Lisans: " + LicenseService.Status();
        }

        internal void OpenDataFolderClicked(object sender, EventArgs e) => owner.OpenSafeDataFolder(DataLocations.DataDir);

        internal void OpenBackupFolderClicked(object sender, EventArgs e) => owner.OpenSafeDataFolder(DataLocations.BackupDir);

        internal void FullBackupClicked(object sender, EventArgs e) => owner.ShowFullBackupDialog();

        internal void FullRestoreClicked(object sender, EventArgs e) => owner.ShowFullRestoreDialog();

        internal void BackupClicked(object sender, EventArgs e) => owner.Backup();

        internal void RestoreClicked(object sender, EventArgs e) => owner.Restore();

        internal void IntegrityCheckClicked(object sender, EventArgs e) => owner.OpenBackupIntegrityCheck();

        internal void CommercialHealthClicked(object sender, EventArgs e) => owner.ShowCommercialHealth();

        internal void DataMaintenanceClicked(object sender, EventArgs e) => DataMaintenance.Show(owner);

        internal void AboutClicked(object sender, EventArgs e) => owner.ShowAbout();

        internal async void CheckUpdateClicked(object sender, EventArgs e)
        {
            await owner.CheckOnlineUpdateAsync(form);
        }

        /// <summary>
        /// Builds a fresh dictionary on every call. SaveSettings uses it both to persist values and
        /// to take the comparison snapshot, and HasChanges uses it for the comparison. Checkboxes
        /// map to "1" or "0", and printer and format are stored untrimmed.
        /// </summary>
        internal Dictionary<string, string> CurrentValues()
        {
            return new Dictionary<string, string>
            {
                ["firma_logo_base64"] = logoText,
                ["firma"] = business.Text.Trim(),
                ["ust_bilgi"] = heading.Text.Trim(),
                ["alt_bilgi"] = footer.Text.Trim(),
                ["firma_telefon"] = businessPhone.Text.Trim(),
                ["firma_sahibi"] = businessOwner.Text.Trim(),
                ["yazici"] = printer.Text,
                ["format"] = format.Text,
                ["otomatik_stok_kodu"] = skuEnabled.Checked ? "1" : "0",
                ["stok_kodu_on_ek"] = prefix.Text.Trim(),
                ["uyari_sesi"] = warnSound.Checked ? "1" : "0",
                ["uyari_konusma"] = warnSpeech.Checked ? "1" : "0"
            };
        }

        /// <summary>
        /// Persists first and takes the snapshot only after the save succeeds, so a failed save
        /// leaves HasChanges reporting true. The owner's warning flags and company header are
        /// updated only on success. Any exception is shown to the user and reported as false.
        /// </summary>
        internal bool SaveSettings()
        {
            try
            {
                SettingsStore.SaveGeneral(CurrentValues());
                savedValues = CurrentValues();
                AuthService.TryRecordOperation("AYAR_DEGISIKLIGI", "Genel ayarlar kaydedildi");
                owner.warningSoundEnabled = warnSound.Checked;
                owner.warningSpeechEnabled = warnSpeech.Checked;
                owner.UpdateCompanyHeader();
                MainForm.ShowSettingsSavedToast(owner);
                return true;
            }
            catch (Exception ex)
            {
                RalranorDialogs.Show(form, ex.Message, "Ayarlar kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return false;
            }
        }

        internal bool HasChanges()
        {
            // Non-admins never report changes. savedValues must hold every key that CurrentValues
            // produces, or its indexer throws.
            return AuthService.IsAdmin && CurrentValues().Any(x => savedValues[x.Key] != x.Value);
        }

        /// <summary>
        /// If the owner does not allow leaving the settings screen, closing is cancelled and the
        /// form stays open.
        /// </summary>
        internal void SettingsClosing(object sender, FormClosingEventArgs e)
        {
            if (!owner.TryLeaveSettings()) e.Cancel = true;
        }

        /// <summary>
        /// Clears the owner's settingsHaveChanges and savePendingSettings references once the form
        /// has closed.
        /// </summary>
        internal void SettingsClosed(object sender, FormClosedEventArgs e)
        {
            owner.settingsHaveChanges = null;
            owner.savePendingSettings = null;
        }

        internal void SaveClicked(object sender, EventArgs e) => SaveSettings();

        internal void BackClicked(object sender, EventArgs e) => owner.ShowMainScreen(false);
    }

    private sealed class SalesHistoryState
    {
        public DateTimePicker since;
        public DateTimePicker until;
        public int? customerId;
        public DataGridView grid;
        public MainForm owner;
        public Form dlg;

        internal void LoadSales()
        {
            DataTable sales = Db.Query("SELECT s.id AS id,s.zaman AS zaman,s.odeme AS odeme,\n" +
                "                COALESCE(c.ad,'') AS cari,s.toplam_kurus AS kurus,\n" +
                "                CASE WHEN EXISTS(SELECT 1 FROM ralranor_iade_raporu i WHERE i.satis_id=s.id AND i.tam_iade=1) THEN 'TAM İADE' WHEN EXISTS(SELECT 1 FROM ralranor_iade_raporu i WHERE i.satis_id=s.id) THEN 'KISMİ İADE' ELSE 'Aktif' END AS durum\n" +
                "                FROM satislar s LEFT JOIN cariler c ON c.id=s.cari_id\n" +
                "                WHERE DATE(s.zaman) BETWEEN @from AND @to\n" +
                "                  AND (@cari IS NULL OR s.cari_id=@cari)\n" +
                "                ORDER BY s.id DESC LIMIT 2000",
                ("@from", since.Value.ToString("yyyy-MM-dd")),
                ("@to", until.Value.ToString("yyyy-MM-dd")),
                ("@cari", customerId.HasValue ? (object)customerId.Value : DBNull.Value));
            // The column title "Satış No" is read back by ReprintSelected and RefundSelected, so
            // renaming it breaks both methods.
            var view = new DataTable();
            foreach (string column in new[] { "Satış No", "Tarih", "Ödeme", "Cari", "Tutar (₺)", "Durum" })
                view.Columns.Add(column, typeof(string));
            foreach (DataRow row in sales.Rows)
            {
                view.Rows.Add(row["id"].ToString(), row["zaman"].ToString(), row["odeme"].ToString(), row["cari"].ToString(),
                    Money(Convert.ToInt64(row["kurus"])), row["durum"].ToString());
            }
            grid.DataSource = view;
        }

        internal void FilterChanged(object sender, EventArgs e) => LoadSales();

        internal void ReprintClicked(object sender, EventArgs e) => owner.Safe(ReprintSelected);

        /// <summary>
        /// With no row selected, nothing happens and no message is shown.
        /// </summary>
        internal void ReprintSelected()
        {
            if (grid.CurrentRow == null) return;
            int saleId = Convert.ToInt32(grid.CurrentRow.Cells["Satış No"].Value);
            owner.PrintReceipt(saleId, null);
        }

        internal void RefundClicked(object sender, EventArgs e) => owner.Safe(RefundSelected);

        /// <summary>
        /// After the refund, sales are reloaded to update the status column, then products and
        /// customer accounts are reloaded.
        /// </summary>
        internal void RefundSelected()
        {
            if (grid.CurrentRow == null)
            {
                RalranorWarningDialog.Show(owner, "Satış seçin", "İade için listeden bir satış seçiniz.", owner.warningSoundEnabled, null, false);
                return;
            }
            int saleId = Convert.ToInt32(grid.CurrentRow.Cells["Satış No"].Value);
            owner.ShowFullRefund(saleId, dlg);
            LoadSales();
            owner.LoadProducts();
            owner.LoadCariler();
        }
    }

    private sealed class BackupLocationState
    {
        public Label label;
        public MainForm owner;
        public TableLayoutPanel row;

        /// <summary>
        /// If BackupLocation.Selected throws, the error text is shown in the label in place of the
        /// path.
        /// </summary>
        internal void RefreshLabel()
        {
            try
            {
                label.Text = "Yedek konumu: " + BackupLocation.Selected;
            }
            catch (Exception ex)
            {
                label.Text = ex.Message;
            }
        }

        internal void ChooseClicked(object sender, EventArgs e) => owner.Safe(ChooseFolder);

        /// <summary>
        /// RequireAdmin runs before any dialog opens. Both dialogs are owned by the form that
        /// contains the row, falling back to the main form. The folder is saved only after the user
        /// answers Yes to the warning that automatic backups are unencrypted.
        /// </summary>
        internal void ChooseFolder()
        {
            AuthService.RequireAdmin();
            using var dialog = new FolderBrowserDialog { Description = "Yedekleme klasörünü seçin" };
            if (dialog.ShowDialog(row.FindForm() ?? owner) != DialogResult.OK) return;
            if (RalranorDialogs.Show(row.FindForm() ?? owner, "Otomatik ticari .db yedekleri şifrelenmez. Yalnızca sizin erişebildiğiniz güvenli bir klasör seçin. Devam edilsin mi?", "Yedekleme Konumu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
            BackupLocation.Save(dialog.SelectedPath);
            RefreshLabel();
        }

        internal void ResetClicked(object sender, EventArgs e) => owner.Safe(ResetLocation);

        /// <summary>
        /// Passes null to BackupLocation.Save and then shows whatever location BackupLocation now
        /// reports.
        /// </summary>
        internal void ResetLocation()
        {
            BackupLocation.Save(null);
            RefreshLabel();
        }

        internal void OpenClicked(object sender, EventArgs e) => owner.Safe(OpenFolder);

        internal void OpenFolder()
        {
            owner.OpenSafeDataFolder(BackupLocation.RequireAvailable());
        }
    }

    /// <summary>
    /// buttons is indexed by button id, order[i] is the id shown in column i, and defaults holds
    /// the default id sequence.
    /// </summary>
    private sealed class MenuOrderState
    {
        public Button[] buttons;
        public int[] defaults;
        public TableLayoutPanel panel;
        public int[] order;
        public MainForm owner;
        public string path;
        public ContextMenuStrip menu;

        /// <summary>
        /// Accepts a permutation of the ids: the length must equal the button count, and the sorted
        /// ids must equal defaults. For defaults {0,1,2}, {2,0,1} passes and {0,0,2} fails. This
        /// assumes defaults is stored in ascending order.
        /// </summary>
        internal bool IsValidOrder(int[] ids)
        {
            return ids != null && ids.Length == buttons.Length && ids.OrderBy(x => x).SequenceEqual(defaults);
        }

        /// <summary>
        /// Layout is suspended while every button is moved, so the panel lays out once at
        /// ResumeLayout. The finally block ensures ResumeLayout runs even if a move throws.
        /// </summary>
        internal void ApplyOrder()
        {
            panel.SuspendLayout();
            try
            {
                for (int i = 0; i < order.Length; i++)
                    panel.SetCellPosition(buttons[order[i]], new TableLayoutPanelCellPosition(i, 0));
            }
            finally
            {
                panel.ResumeLayout();
            }
        }

        /// <summary>
        /// Opens a modal list of the current order that the user can rearrange. On Kaydet, the new
        /// order is written to the file at path, then applied to the panel. The session is checked
        /// again after the dialog, because it may end while the dialog is open.
        /// </summary>
        internal void EditOrder()
        {
            if (!AuthService.SessionIsActive()) return;
            using var dlg = new Form
            {
                Text = "Üst Menü Sıralaması",
                ClientSize = new Size(450, 440),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };
            var list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Text" };
            // The bar starts as null because the AddButton local function captures it. It must be
            // assigned before the first AddButton call.
            FlowLayoutPanel bar = null;

            void Fill(IEnumerable<int> ids)
            {
                list.Items.Clear();
                foreach (int id in ids)
                    list.Items.Add(new HeaderMenuItem(id, buttons[id].Text));
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            }

            Button AddButton(string text, Action action)
            {
                var button = new Button { Text = text, AutoSize = true };
                button.Click += (_, _) => action();
                bar.Controls.Add(button);
                return button;
            }

            // Moves the selected item by delta and keeps it selected. Moves past either end are
            // ignored: index 0 with delta -1 gives target -1 and returns.
            void Move(int delta)
            {
                int index = list.SelectedIndex;
                int target = index + delta;
                if (index < 0 || target < 0 || target >= list.Items.Count) return;
                object item = list.Items[index];
                list.Items.RemoveAt(index);
                list.Items.Insert(target, item);
                list.SelectedIndex = target;
            }

            Fill(order);
            bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 76, WrapContents = true };
            AddButton("Yukarı", () => Move(-1));
            AddButton("Aşağı", () => Move(1));
            // Only the list is reset here; nothing is saved until Kaydet.
            AddButton("Varsayılan", () => Fill(defaults));
            AddButton("Vazgeç", () => dlg.DialogResult = DialogResult.Cancel);
            AddButton("Kaydet", () => dlg.DialogResult = DialogResult.OK);
            dlg.Controls.Add(list);
            dlg.Controls.Add(bar);
            if (dlg.ShowDialog(owner) != DialogResult.OK) return;
            owner.Safe(() =>
            {
                if (!AuthService.SessionIsActive()) return;
                int[] ids = list.Items.Cast<HeaderMenuItem>().Select(x => x.Id).ToArray();
                // An invalid list is dropped silently, keeping both the file and the on-screen
                // order.
                if (!IsValidOrder(ids)) return;
                // Writes to a uniquely named temp file beside the target, then replaces the target
                // with File.Move and overwrite, so a failed write leaves the old file intact. The
                // finally block removes the temp file only if the move did not happen.
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, JsonSerializer.Serialize(ids));
                    File.Move(temp, path, true);
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                // The in-memory order changes only after the file write has succeeded.
                order = ids;
                ApplyOrder();
            });
        }

        internal void OrderMenuClicked(object sender, EventArgs e) => EditOrder();

        internal void OrderButtonClicked(object sender, EventArgs e) => EditOrder();

        /// <summary>
        /// Disposes the context menu when its form closes.
        /// </summary>
        internal void FormClosedDisposeMenu(object sender, FormClosedEventArgs e) => menu.Dispose();
    }

    private sealed class ReminderState
    {
        public MainForm owner;
        public DataGridView grid;
        public CheckBox filter;
        public Label head;
        public FlowLayoutPanel bar;
        public Form dlg;

        /// <summary>
        /// Rebuilds the grid from DebtReminders, passing the inverse of the filter checkbox. The
        /// status compares the ISO due date with today: earlier is 'Gecikmiş', today is 'Bugün',
        /// later is 'İleri tarih', and an empty or unparsable date is 'Tarih yok'.
        /// </summary>
        internal void LoadReminders()
        {
            grid.Rows.Clear();
            foreach (DataRow row in DebtReminders.Read(!filter.Checked).Rows)
            {
                string dueText = Convert.ToString(row["odeme_tarihi"]) ?? "";
                string status = DateTime.TryParseExact(dueText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime due)
                    ? due.Date < DateTime.Today ? "Gecikmiş" : due.Date == DateTime.Today ? "Bugün" : "İleri tarih"
                    : "Tarih yok";
                // The values must follow the grid's column order. EditDueDate later reads the
                // movement id from the cell named "id".
                int index = grid.Rows.Add(row["movement_id"], row["ad"], row["telefon"], FormatIsoDate(Convert.ToString(row["tarih"])),
                    Money(Convert.ToInt64(row["tutar_kurus"])), Money(Convert.ToInt64(row["remaining"])), FormatIsoDate(dueText), status);
                // The raw yyyy-MM-dd text is kept in Tag, so EditDueDate can parse it without
                // depending on the display format.
                grid.Rows[index].Tag = dueText;
            }
            if (grid.Rows.Count == 0)
            {
                head.Text = "ÖDEME HATIRLATMALARI — Gösterilecek açık borç yok.";
                return;
            }
            head.Text = "ÖDEME HATIRLATMALARI — Kalan tutar, en eski borç önce kapanır varsayımıyla hesaplanır.";
        }

        internal void FilterChanged(object sender, EventArgs e) => owner.Safe(LoadReminders);

        internal Button AddButton(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 34 };
            button.Click += (_, _) => action();
            bar.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Requires both COLLECTION and CARİ permissions. The picker's checkbox decides the result:
        /// unchecked passes null to DebtReminders.SetDate, and checked passes the chosen date. Any
        /// exception is shown in a warning, and the grid is left as it was.
        /// </summary>
        internal void EditDueDate()
        {
            if (!AuthService.Can("COLLECTION") || !AuthService.Can("CARİ"))
            {
                RalranorDialogs.Show(dlg, "Ödeme tarihi düzenleme yetkiniz yok.", "RALRANOR | Bilgi", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                return;
            }
            if (grid.CurrentRow == null) return;
            try
            {
                long movementId = Convert.ToInt64(grid.CurrentRow.Cells["id"].Value);
                using var editor = new Form
                {
                    Text = "Ödeme tarihi",
                    ClientSize = new Size(370, 160),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ShowInTaskbar = false
                };
                var hint = new Label { Text = "İşareti kaldırırsanız hatırlatma silinir.", Location = new Point(12, 12), Width = 340, Height = 32 };
                var picker = new DateTimePicker { Location = new Point(12, PluPageSize), Width = 340, Format = DateTimePickerFormat.Short, ShowCheckBox = true };
                // When the row has no valid date, the picker opens on today with its checkbox
                // cleared, so saving without changes passes null.
                bool hasDate = DateTime.TryParseExact(Convert.ToString(grid.CurrentRow.Tag), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime current);
                picker.Value = hasDate ? current : DateTime.Today;
                picker.Checked = hasDate;
                var save = new Button { Text = "Kaydet", Location = new Point(160, 100), Size = new Size(92, 34), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Vazgeç", Location = new Point(260, 100), Size = new Size(92, 34), DialogResult = DialogResult.Cancel };
                editor.Controls.AddRange(new Control[] { hint, picker, save, cancel });
                editor.CancelButton = cancel;
                if (editor.ShowDialog(dlg) != DialogResult.OK) return;
                DebtReminders.SetDate(movementId, picker.Checked ? picker.Value.Date : default(DateTime?));
                LoadReminders();
                // After saving, the grid is reloaded and the owner refreshes its reminder badge.
                owner.RefreshReminderBadge();
            }
            catch (Exception ex)
            {
                RalranorDialogs.Show(dlg, ex.Message, "Ödeme tarihi", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
        }

        internal void RefreshReminders() => owner.Safe(LoadReminders);

        /// <summary>
        /// Closes the modal dialog with Retry, as distinct from the Cancel result of CloseDialog.
        /// </summary>
        internal void CloseWithRetry() => dlg.DialogResult = DialogResult.Retry;

        internal void CloseDialog() => dlg.DialogResult = DialogResult.Cancel;
    }

    private sealed class ReasonDialogState
    {
        public TableLayoutPanel layout;
        public TextBox reason;
        public Form dlg;

        /// <summary>
        /// Places the label in column 0 and the control in column 1 of the same row, and both fill
        /// their cells.
        /// </summary>
        internal void AddRow(string label, Control control, int index)
        {
            layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, index);
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, 1, index);
        }

        /// <summary>
        /// Sets OK, which closes the dialog, only when ValidateReason does not throw. Otherwise the
        /// message is shown and the dialog stays open.
        /// </summary>
        internal void ConfirmClicked(object sender, EventArgs e)
        {
            try
            {
                CommercialLedger.ValidateReason(reason.Text);
                dlg.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                RalranorDialogs.Show(dlg, ex.Message, "RALRANOR | Bilgi", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            }
        }
    }

    private sealed partial class BulkPriceChangeState
    {
        public Form form;
        public List<PriceAdjustment> pending;
        public DataGridView table;
        public Button apply;
        public string selectedCategory;
        public ComboBox category;
        public decimal selectedPercent;
        public NumericUpDown percent;
        public TextBox changeReason;
        public bool pricesChanged;
        public MainForm owner;

        internal void CloseClicked(object sender, EventArgs e) => form.Close();

        /// <summary>
        /// Any category or percent change discards the computed adjustments and disables apply, so
        /// apply cannot act on a stale preview.
        /// </summary>
        internal void ClearPreview()
        {
            pending.Clear();
            table.Rows.Clear();
            apply.Enabled = false;
        }

        internal void CategoryChanged(object sender, EventArgs e) => ClearPreview();

        internal void PercentChanged(object sender, EventArgs e) => ClearPreview();
    }
}
