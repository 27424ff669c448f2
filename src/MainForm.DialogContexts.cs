/*
 * Backs MainForm's dialogs with small context objects: purchase line entry and invoice saving, the
 * purchase invoice list and detail views with full refunds, table row drawing for printing, daily
 * cash reconciliation, scale profile and simulated readings, password change, security event
 * filtering, and report center card wiring. Each context holds references to the dialog's controls
 * and usually to the owning MainForm, and its handlers are attached as event callbacks. When a
 * purchase invoice is saved or refunded, the owner's cari, product and movement lists are reloaded
 * so the main views pick up stock and account changes. Most handlers that call services catch
 * exceptions and show the message in a warning dialog.
 */
using System.Data;
using System.Globalization;
using DrawingFont = System.Drawing.Font;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    partial class PurchaseEntry
    {
        /// <summary>
        /// Builds one purchase line from the entry controls and appends it. Any failure, such as no
        /// product picked or an unparsable VAT text, is shown as a warning and no line is added.
        /// </summary>
        internal void AddLine()
        {
            try
            {
                if (!SelectProduct(product.Text, out var pick) || pick is null) throw new InvalidOperationException("Ürün veya barkod seçiniz.");
                // Quantity is stored as a whole number of thousandths, rounded half away from
                // zero. For example, 2.5005 becomes 2500.5 and rounds to 2501.
                var base1000 = (long)decimal.Round(quantity.Value * 1000m, 0, MidpointRounding.AwayFromZero);
                var cost = ToKurus(unitPrice.Value);
                // With no VAT item selected the rate falls back to 0. int.Parse uses the current
                // culture and throws on non-integer text, which the catch reports.
                var rate = int.Parse(vat.SelectedItem?.ToString() ?? "0");
                var line = new PurchaseInvoices.Line(pick.Id, base1000, cost, rate);
                // The line is calculated before it is added to items, so every stored line has
                // already been through CalculateLine.
                PurchaseInvoices.CalculateLine(line);
                items.Add(line);
                RefreshLines();
                // Quantity is reset to 1 and focus returns to the product box, ready for the next
                // line.
                quantity.Value = 1m;
                FocusAndSelect(product);
            }
            catch (Exception ex) { RalranorDialogs.Show(form, ex.Message, "Ürün satırı", icon: MessageBoxIcon.Warning); }
        }
        internal void RemoveLine()
        {
            // The grid row index is used directly as the index into items, so the grid rows must
            // stay in the same order as the list. The range check covers both the no-row case (-1)
            // and a stale index.
            var i = linesGrid.CurrentRow?.Index ?? -1;
            if (i >= 0 && i < items.Count)
            {
                items.RemoveAt(i);
                RefreshLines();
            }
        }
        /// <summary>
        /// Steps run in this order: check the supplier, compute totals, reject an empty invoice,
        /// ask for confirmation, then save. If the confirmation is declined, nothing is saved and
        /// the dialog stays open.
        /// </summary>
        internal void SaveInvoice()
        {
            try
            {
                if (!SelectSupplier(suppliers.Text) || suppliers.SelectedItem is not PurchasePick supplier) throw new InvalidOperationException("Önce tedarikçi tanımlayıp seçiniz.");
                // Totals are computed before the empty check, so Calculate can receive an empty
                // list. In that case the next line still throws.
                var totals = PurchaseInvoices.Calculate(items);
                if (items.Count == 0) throw new InvalidOperationException("En az bir ürün giriniz.");
                if (!mainForm.ShowPurchaseInvoiceConfirmDialog(form, supplier.Name, number.Text.Trim(), date.Value, payment.SelectedIndex == 1, totals, items.Count)) return;
                var id = PurchaseInvoices.Save(supplier.Id, number.Text, date.Value, payment.SelectedIndex == 1, items);
                // After the save, the operation is recorded and the owner's cari, product and
                // movement lists are reloaded so the new stock and supplier balance are visible.
                // The dialog then closes with OK.
                AuthService.TryRecordOperation("ALIS_FATURASI", "Fatura #" + id); RalranorDialogs.Show(form, "Alış faturası #" + id + " kaydedildi. Ürünler stoğa aktarıldı.", "Alış Faturası"); mainForm.LoadCariler(); mainForm.LoadProducts(); mainForm.LoadHareketler(); form.DialogResult = DialogResult.OK; form.Close();
            }
            catch (Exception ex) { RalranorDialogs.Show(form, "Fatura kaydedilmedi; işlem geri alındı.\n" + ex.Message, "Alış Faturası", icon: MessageBoxIcon.Warning); }
        }
        internal void FocusProduct(object? a, EventArgs b) => FocusAndSelect(product);
    }

    /// <summary>
    /// Drives the purchase invoice list window. It reads the selected invoice number from the grid
    /// and opens its detail or refunds it in full.
    /// </summary>
    class PurchaseInvoiceListContext
    {
        public Form window;
        public DataGridView grid;
        public MainForm owner;
        internal void OnDetailClick(object? a, EventArgs b) => OpenSelected();
        internal void OnRefundClick(object? a, EventArgs b) => RefundSelected();
        internal void OnRefreshClick(object? a, EventArgs b) => LoadInvoices();
        internal void OnCloseClick(object? a, EventArgs b) => window.Close();
        /// <summary>
        /// Returns null when there is no current row or the No cell is empty or DBNull. Otherwise
        /// it converts the cell to a long invoice id.
        /// </summary>
        internal long? SelectedId()
        {
            var value = grid.CurrentRow?.Cells["No"].Value;
            return value is null || value is DBNull ? null : Convert.ToInt64(value);
        }
        internal void LoadInvoices()
        {
            // Durum is not a stored column. An invoice shows as refunded whenever any row in
            // ralranor_alis_iadeleri points to it. Amounts are stored in kuruş and divided by 100.0
            // so SQLite returns a real number. Only the newest 1000 invoices are listed.
            var table = Db.Query("SELECT f.id AS 'No',c.ad AS 'Tedarikçi',f.fatura_no AS 'Fatura No',f.tarih AS 'Tarih',\n                CASE WHEN f.odeme='PESIN' THEN 'Peşin' ELSE 'Vadeli' END AS 'Ödeme',\n                CASE WHEN EXISTS(SELECT 1 FROM ralranor_alis_iadeleri i WHERE i.fatura_id=f.id) THEN 'İade Edildi' ELSE 'Açık' END AS 'Durum',\n                f.net_kurus/100.0 AS 'Net (₺)', f.kdv_kurus/100.0 AS 'KDV (₺)', f.toplam_kurus/100.0 AS 'Toplam (₺)'\n                FROM ralranor_alis_faturalari f JOIN cariler c ON c.id=f.tedarikci_id\n                ORDER BY f.id DESC LIMIT 1000");
            // Rows are cleared and refilled by hand instead of binding a data source. The value
            // order must therefore match the grid's column order.
            grid.Rows.Clear();
            foreach (DataRow r in table.Rows) grid.Rows.Add(r["No"], r["Tedarikçi"], r["Fatura No"], r["Tarih"], r["Ödeme"], r["Durum"], r["Net (₺)"], r["KDV (₺)"], r["Toplam (₺)"]);
            // Clears the highlight so that, after a reload, no row looks selected.
            grid.ClearSelection();
        }
        internal void OpenSelected()
        {
            var id = SelectedId();
            if (!id.HasValue) { RalranorDialogs.Show(window, "Önce bir alış faturası seçin.", "Alış Faturaları", icon: MessageBoxIcon.Information); return; }
            // The list is reloaded after the detail dialog returns, so a refund made there shows
            // up in the Durum column.
            owner.OpenPurchaseInvoiceDetail(window, id.Value);
            LoadInvoices();
        }
        /// <summary>
        /// Unlike the detail view, this reads the header fresh from the database before checking
        /// Refunded. The grid's Durum text is therefore not the source of the check.
        /// </summary>
        internal void RefundSelected()
        {
            var id = SelectedId();
            if (!id.HasValue) { RalranorDialogs.Show(window, "Önce bir alış faturası seçin.", "Alış Faturaları", icon: MessageBoxIcon.Information); return; }
            try
            {
                var h = PurchaseInvoices.GetHeader(id.Value);
                if (h.Refunded) { RalranorDialogs.Show(window, "Bu alış faturası daha önce iade edilmiş.", "Alış İadesi", icon: MessageBoxIcon.Information); return; }
                if (RalranorDialogs.Show(window, h.SupplierName + " tedarikçisine ait " + h.Number + " numaralı alış faturası TAM iade edilecek.\nStok girişleri geri alınacak, cari hareketleri terslenecek ve gerekirse kasa girişi oluşacaktır. Devam edilsin mi?", "Alış Faturası Tam İade", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // The refund is dated today. The returned refund id is used in the audit record
                // and in the confirmation message.
                var refundId = PurchaseInvoices.RefundFull(id.Value, DateTime.Today);
                AuthService.TryRecordOperation("ALIS_IADESI", $"Fatura #{id.Value} / İade #{refundId}");
                // The owner's lists are reloaded because a refund reverses stock and account
                // movements.
                owner.LoadCariler(); owner.LoadProducts(); owner.LoadHareketler();
                RalranorDialogs.Show(window, $"Alış faturası tam iade edildi. İade kayıt no: #{refundId}", "Alış İadesi", icon: MessageBoxIcon.Information);
                LoadInvoices();
            }
            catch (Exception ex) { RalranorDialogs.Show(window, "Alış iadesi kaydedilemedi: " + ex.Message, "Alış İadesi", icon: MessageBoxIcon.Warning); }
        }
        internal void OnCellDoubleClick(object? a, DataGridViewCellEventArgs b) => OpenSelected();
    }

    /// <summary>
    /// Holds the data and controls of one invoice detail dialog: the loaded header and lines, the
    /// info card, and the id used for refunding.
    /// </summary>
    class PurchaseInvoiceDetailContext
    {
        public PurchaseInvoices.InvoiceHeader header;
        public List<PurchaseInvoices.InvoiceLineView> lines;
        public MainForm owner;
        public TableLayoutPanel infoCard;
        public long invoiceId;
        public Form form;
        internal void AddInfoRow(string label, string value)
        {
            // RowCount++ returns the old count, which becomes the new row's index. For example,
            // with RowCount at 3 the label pair goes into row 3 and RowCount becomes 4. Each call
            // appends one fixed 29-pixel row.
            var r = infoCard.RowCount++; infoCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
            infoCard.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = Ink, Font = new DrawingFont(UiFonts.Family, 10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, r);
            infoCard.Controls.Add(new Label { Text = value, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(34, 57, 90), Font = new DrawingFont(UiFonts.Family, 10.5f), TextAlign = ContentAlignment.MiddleLeft }, 1, r);
        }
        /// <summary>
        /// Closing this way returns Cancel, while a completed refund closes with OK.
        /// </summary>
        internal void OnCloseClick(object? a, EventArgs b) { form.DialogResult = DialogResult.Cancel; form.Close(); }
        internal void OnPreviewClick(object? a, EventArgs b) => owner.ShowPurchaseInvoiceA4Preview(form, header, lines);
        internal void OnRefundClick(object? a, EventArgs b) => RefundInvoice();
        /// <summary>
        /// header.Refunded reflects the state when the dialog was loaded. After a successful refund
        /// the dialog closes with OK, and the list caller then reloads.
        /// </summary>
        internal void RefundInvoice()
        {
            if (header.Refunded) { RalranorDialogs.Show(form, "Bu alış faturası daha önce iade edilmiş.", "Alış İadesi", icon: MessageBoxIcon.Information); return; }
            if (RalranorDialogs.Show(form, $"{header.Number} numaralı alış faturası tam iade edilecek.\nBu işlem stok ve cari hareketlerini tersler. Devam edilsin mi?", "Alış Faturası Tam İade", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try { long refundId = PurchaseInvoices.RefundFull(invoiceId, DateTime.Today); AuthService.TryRecordOperation("ALIS_IADESI", $"Fatura #{invoiceId} / İade #{refundId}"); owner.LoadCariler(); owner.LoadProducts(); owner.LoadHareketler(); RalranorDialogs.Show(form, $"Tam iade tamamlandı. İade kayıt no: #{refundId}", "Alış İadesi", icon: MessageBoxIcon.Information); form.DialogResult = DialogResult.OK; form.Close(); }
            catch (Exception ex) { RalranorDialogs.Show(form, "Alış iadesi kaydedilemedi: " + ex.Message, "Alış İadesi", icon: MessageBoxIcon.Warning); }
        }
    }

    /// <summary>
    /// Draws one table row at a time onto a Graphics target within box. Widths are pixel column
    /// widths.
    /// </summary>
    class PrintTableContext
    {
        public Rectangle box;
        public Graphics g;
        public int[] widths;
        /// <summary>
        /// Turns a fraction of the box width into whole pixels, rounded down. For example, a
        /// 700-pixel box and 0.25 give 175.
        /// </summary>
        internal int ColumnWidth(double v) => (int)Math.Floor(v * box.Width);
        internal void DrawRow(string[] cells, DrawingFont font, Brush brush, int top, int height)
        {
            var x = box.Left;
            // Each cell is drawn inside its column with 4 pixels of padding on every side, then x
            // advances by that column's width. widths needs at least as many entries as cells.
            for (int c = 0; c < cells.Length; c++) { g.DrawString(cells[c], font, brush, new RectangleF(x + 4, top + 4, widths[c] - 8, height - 8)); x += widths[c]; }
        }
    }

    class CashReconciliationContext
    {
        public DateTimePicker date;
        public decimal expected;
        public Label info;
        public NumericUpDown counted;
        public Label bottom;
        /// <summary>
        /// Summarises a single day, using the picker's date as both start and end. All summary
        /// amounts are in kuruş and are divided by 100.
        /// </summary>
        internal void Recalculate()
        {
            var t = ReportsService.Summary(date.Value.Date, date.Value.Date);
            var opening = t.OpeningCash / 100m;
            var cashOut = t.CashOut / 100m;
            // Cash in is not read directly; it comes from closing = opening + in − out. For
            // example, opening 50000, out 20000 and closing 80000 give (80000 − 50000 + 20000) /
            // 100 = 500.00.
            var cashIn = (t.ClosingCash - t.OpeningCash + t.CashOut) / 100m;
            expected = t.ClosingCash / 100m;
            info.Text = $"Devreden: {opening:N2} ₺   |   Nakit giriş: {cashIn:N2} ₺{Environment.NewLine}Nakit çıkış: {cashOut:N2} ₺   |   Beklenen: {expected:N2} ₺";
            // Expected cash is the day's closing figure, so the difference is counted minus
            // closing.
            var difference = counted.Value - expected;
            // The format prints an explicit sign, such as +1.50 or -2.00, and plain 0.00 for zero.
            // The label then names equal, over or short.
            bottom.Text = $"Fark: {difference:+0.00;-0.00;0.00} ₺  ({(difference == 0m ? "Eşit" : difference > 0m ? "Fazla" : "Eksik")})";
            // Only an exact zero difference is green; any surplus or shortage is red.
            bottom.ForeColor = difference == 0m ? Green : Red;
        }
        internal void OnDateChanged(object? a, EventArgs b) => Recalculate();
        internal void OnCountedChanged(object? a, EventArgs b) => Recalculate();
    }

    /// <summary>
    /// Holds the scale settings tab controls, the passive profile save, and a simulated reading
    /// that can be pushed into the basket.
    /// </summary>
    class ScaleSettingsContext
    {
        public TableLayoutPanel layout;
        public TextBox serial;
        public ComboBox baud;
        public ComboBox connection;
        public TextBox host;
        public NumericUpDown port;
        public TextBox model;
        public ComboBox vendor;
        public Label status;
        public TabPage page;
        public RALRANOR.Veresiye.DeviceIntegrations.ScaleReading? lastSimulation;
        public NumericUpDown simWeight;
        public TextBox simCode;
        public MainForm owner;
        /// <summary>
        /// Appends an absolute-height row with a bold caption in column 0 and the docked control in
        /// column 1. The new row's index comes from RowCount++, as in the info card.
        /// </summary>
        internal void AddRow(string caption, Control control, int h = 42) { var r = layout.RowCount++; layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h)); layout.Controls.Add(new Label { Text = caption, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, Font = new DrawingFont(UiFonts.Family, 10, FontStyle.Bold), ForeColor = Color.FromArgb(36, 62, 91) }, 0, r); control.Dock = DockStyle.Fill; layout.Controls.Add(control, 1, r); }
        /// <summary>
        /// Index 0 enables only the serial fields and index 1 only the network fields. Any other
        /// index, such as 2, disables both groups.
        /// </summary>
        internal void UpdateConnectionFields() { serial.Enabled = baud.Enabled = connection.SelectedIndex == 0; host.Enabled = port.Enabled = connection.SelectedIndex == 1; }
        internal void OnConnectionChanged(object? a, EventArgs b) => UpdateConnectionFields();
        /// <summary>
        /// Checks permission first, then the model text, then the fields required by the chosen
        /// connection. The first failure is shown as a warning and nothing is written.
        /// </summary>
        internal void OnSaveProfileClick(object? a, EventArgs b)
        {
            try
            {
                if (!AuthService.Can("DEVICE_SETTINGS")) throw new UnauthorizedAccessException("Cihaz ayarlarını değiştirme yetkisi gerekli.");
                if (model.Text.Trim().Length == 0) throw new InvalidOperationException("Terazi modelini yazın; sadece marka seçmek yeterli değildir.");
                if (connection.SelectedIndex == 0 && string.IsNullOrWhiteSpace(serial.Text)) throw new InvalidOperationException("COM portu boş bırakılamaz.");
                if (connection.SelectedIndex == 1 && (string.IsNullOrWhiteSpace(host.Text) || port.Value == 0)) throw new InvalidOperationException("Ethernet bağlantısı için IP ve TCP portunu doldurun.");
                var settings = DeviceIntegrations.DeviceProfileStore.ReadSafe();
                // Any existing scale profiles are removed first, so after the save exactly one
                // scale profile exists.
                settings.Profiles.RemoveAll(p => p.Kind == DeviceIntegrations.DeviceKind.Scale);
                // Connection index 1 maps to Ethernet, 2 to UsbHid and anything else to Serial.
                // Baud falls back to 9600 and is parsed with the invariant culture. The profile is
                // stored with Enabled set to false.
                settings.Profiles.Add(new DeviceIntegrations.DeviceProfile { ProfileId = "scale-local", Kind = DeviceIntegrations.DeviceKind.Scale, Enabled = false, Vendor = vendor.SelectedItem?.ToString() ?? "Diğer / Özel protokol", Model = model.Text.Trim(), DriverId = "not-installed", Connection = connection.SelectedIndex == 1 ? DeviceIntegrations.DeviceConnection.Ethernet : connection.SelectedIndex == 2 ? DeviceIntegrations.DeviceConnection.UsbHid : DeviceIntegrations.DeviceConnection.Serial, SerialPort = serial.Text.Trim(), BaudRate = int.Parse(baud.SelectedItem?.ToString() ?? "9600", CultureInfo.InvariantCulture), Host = host.Text.Trim(), TcpPort = (int)port.Value });
                DeviceIntegrations.DeviceProfileStore.SaveDisabled(settings);
                AuthService.TryRecordOperation("TERAZI_PROFIL", "Pasif profil kaydedildi");
                status.Text = "Profil pasif olarak kaydedildi. Gerçek cihaz bağlantısı açılmadı.";
            }
            catch (Exception ex) { RalranorDialogs.Show(page.FindForm(), ex.Message, "Terazi profili", icon: MessageBoxIcon.Warning); }
        }
        internal void OnSimulateClick(object? a, EventArgs b)
        {
            // The simulated reading is always marked stable. Each click gets a new source id from
            // a GUID in N format, which is 32 hex digits with no dashes.
            lastSimulation = new DeviceIntegrations.ScaleReading(simWeight.Value, true, DateTimeOffset.Now, simCode.Text.Trim(), "SIMULATOR-" + Guid.NewGuid().ToString("N"));
            status.Text = $"SİMÜLASYON • {lastSimulation.NetKilograms:N3} kg • Sabit: Evet • Ürün: {lastSimulation.ProductCode} • Henüz sepete eklenmedi";
        }
        internal void OnAddToBasketClick(object? a, EventArgs b)
        {
            if (lastSimulation is null) { RalranorDialogs.Show(page.FindForm(), "Önce örnek terazi okuması oluşturun.", "RALRANOR • Terazi TEST", icon: MessageBoxIcon.Information); return; }
            if (!owner.TryAddSimulatedScaleToBasket(lastSimulation, out var message))
            {
                // A cancelled transfer is not logged. Logging failures are swallowed so they do
                // not hide the original message.
                if (message != "Aktarım iptal edildi.")
                    try { DeviceActivityLog.Record("TERAZI_TEST", "HATA", lastSimulation.SourceDeviceId, null, "", null, null, message); } catch { }
                status.Text = "Aktarım yapılmadı: " + message;
                RalranorDialogs.Show(page.FindForm(), message, "RALRANOR • Terazi TEST", icon: MessageBoxIcon.Warning);
                return;
            }
            // The reading is cleared after a successful transfer, so the same simulation cannot be
            // added to the basket twice.
            lastSimulation = null;
            status.Text = message;
            owner.ShowMainScreen(true);
            RalranorDialogs.Show(owner, message + "\nBu işlem yalnızca sepete ekledi; satış kaydı ve stok düşümü yapılmadı.", "RALRANOR • Terazi TEST", icon: MessageBoxIcon.Information);
        }
    }

    class ChangePasswordContext
    {
        public TableLayoutPanel layout;
        public TextBox fresh;
        public TextBox repeat;
        public Form form;
        public MainForm owner;
        public TextBox old;
        /// <summary>
        /// Puts the label at the given row and the password box at the row below it, both in column
        /// 0. The caller must therefore reserve two rows per field.
        /// </summary>
        internal TextBox AddPasswordField(int row, string text) { layout.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill }, 0, row); var t = new TextBox { Dock = DockStyle.Fill, MaxLength = 256, UseSystemPasswordChar = true }; layout.Controls.Add(t, 0, row + 1); return t; }
        internal void OnSaveClick(object? a, EventArgs b)
        {
            // Checks run in order: both entries must match, must not be empty, and may be shorter
            // than 8 characters only if the user confirms.
            if (this.fresh.Text != this.repeat.Text) { RalranorDialogs.Show(form, "Yeni şifreler eşleşmiyor.", "RALRANOR | Bilgi"); return; }
            if (this.fresh.Text.Length == 0) { RalranorDialogs.Show(form, "Şifre boş olamaz.", "RALRANOR | Bilgi"); return; }
            if (this.fresh.Text.Length < 8 && RalranorDialogs.Show(form, "Bu şifre kolay tahmin edilebilir. Yine de kullanmak istiyor musunuz?", "RALRANOR | Zayıf şifre uyarısı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Changing the password renews the session. If any basket or parked sale exists, the
            // user must confirm losing them first.
            if ((owner.basket.Count > 0 || owner.parkedSales.Count > 0) && RalranorDialogs.Show(form, "Açık/park edilmiş sepetler kullanıcı oturumu yenilenirken kaybolacak. Devam edilsin mi?", "RALRANOR | Oturum Yenileme", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // On success the dialog closes with OK. Failures from ChangeOwnPassword, such as a
            // rejected old password, are shown as warnings.
            try { AuthService.ChangeOwnPassword(old.Text, this.fresh.Text); RalranorDialogs.Show(form, "Şifreniz değiştirildi. Güvenlik için yeniden giriş yapacaksınız.", "RALRANOR", icon: MessageBoxIcon.Information); form.DialogResult = DialogResult.OK; form.Close(); }
            catch (Exception ex) { RalranorDialogs.Show(form, ex.Message, "RALRANOR | Şifre değiştirme", icon: MessageBoxIcon.Warning); }
        }
    }

    class SecurityEventsContext
    {
        public List<AuthService.SecurityEvent> events;
        public TextBox search;
        public DataGridView grid;
        /// <summary>
        /// An empty term shows all events. Otherwise an event is kept when its time, action, actor
        /// or target contains the term, ignoring case. A new list is bound on every call.
        /// </summary>
        internal void ApplyFilter() { var term = search.Text.Trim(); grid.DataSource = events.Where(e => term.Length == 0 || e.When.Contains(term, StringComparison.OrdinalIgnoreCase) || e.Action.Contains(term, StringComparison.OrdinalIgnoreCase) || e.Actor.Contains(term, StringComparison.OrdinalIgnoreCase) || e.Target.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList(); }
        internal void OnSearchChanged(object? a, EventArgs b) => ApplyFilter();
    }

    partial class ReportCenterState
    {
        /// <summary>
        /// Each card stores its title, a group derived from the title, accent colour, detail text
        /// and the action that opens it.
        /// </summary>
        public List<(string Title, string Group, Color Accent, string Detail, Action Open)> reportCards;
        public MainForm owner;
        public ToolTip cardTip;
        public Panel scroll;
        public BufferedTableLayoutPanel stack;
        public Dictionary<string, Panel> sectionRows;
        public Dictionary<string, Button> navigationButtons;
        public Color navy;
        /// <summary>
        /// The group is derived from the name through ReportGroupForName, so renaming a card can
        /// move it to another group.
        /// </summary>
        internal void AddCard(string name, string detail, Color accent, Action show) { reportCards.Add((name, ReportGroupForName(name), accent, detail, show)); }
        internal void OpenReportWindow0() => owner.ShowReportWindow(0, owner);
        internal void OpenReportWindow1() => owner.ShowReportWindow(1, owner);
        internal void OpenReportWindow2() => owner.ShowReportWindow(2, owner);
        internal void OpenReportWindow3() => owner.ShowReportWindow(3, owner);
        internal void OpenReportWindow4() => owner.ShowReportWindow(4, owner);
        internal void OpenReportWindow5() => owner.ShowReportWindow(5, owner);
        internal void OpenCariReport() => owner.OpenCariReport();
        internal void OpenPurchaseInvoiceReport() => owner.ShowPurchaseInvoiceReport();
        internal void OpenStockScreen() => owner.ShowStockScreen();
        internal void OpenStockMovementCenter() => owner.OpenStockMovementCenter();
        internal void OpenStockCountComparison() => owner.OpenStockCountComparison();
        internal void OpenRestockSuggestions() => owner.OpenRestockSuggestions();
        internal void OpenChangedShelfLabels() => owner.OpenChangedShelfLabels();
        internal void OpenDailyCashReconciliation() => owner.OpenDailyCashReconciliation();
        internal void OpenRetailActivityHistory() => owner.OpenRetailActivityHistory();
        internal void OpenBackupIntegrityCheck() => owner.OpenBackupIntegrityCheck();
        /// <summary>
        /// These two cards share the TERAZI_TEST source and differ only in title and the boolean
        /// flag. The POS pair below follows the same pattern.
        /// </summary>
        internal void OpenScaleActivity() => owner.ShowDeviceActivityReport("TERAZI_TEST", "Terazi İşlemleri • TEST", false);
        internal void OpenScaleErrors() => owner.ShowDeviceActivityReport("TERAZI_TEST", "Terazi İptal / Hata • TEST", true);
        internal void OpenKgSalesReport() => owner.ShowKgSalesReport();
        internal void OpenPosActivity() => owner.ShowDeviceActivityReport("POS_TEST", "POS İşlemleri • TEST", false);
        internal void OpenPosErrors() => owner.ShowDeviceActivityReport("POS_TEST", "POS İptal / Hata • TEST", true);
        internal void OpenPosDailySummary() => owner.ShowPosTestDailySummary();
        internal void OpenSalesHistory() => owner.ShowSalesList(false);
        internal void OpenFinanceAudit() => owner.ShowFinanceAudit();
        /// <summary>
        /// The tooltip is disposed together with its owner, through the Disposed event.
        /// </summary>
        internal void OnDisposed(object? a, EventArgs b) => cardTip.Dispose();
    }
}
