/*
 * Builds the scale settings page and a test-only weighing flow for PLU products. The settings page
 * lays its rows into a two-column table through ScaleSettingsContext, which keeps references to
 * the inputs so its save, simulate and add-to-basket handlers can read them after this method
 * returns. The inputs start from the first stored scale profile, or from fixed defaults when there
 * is none. The weighing flow acts only for the product id held in pendingPluScaleProductId. It
 * asks for a test weight, wraps it in a ScaleReading with a simulator source id and hands it to
 * TryAddSimulatedScaleToBasket, clearing the pending id on every path that reaches a decision.
 */
using RALRANOR.Veresiye.DeviceIntegrations;
using System.Globalization;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm
{
    #region Terazi entegrasyon ayar merkezi
    void BuildScaleSettingsTab(TabPage page)
    {
        // AutoScroll on the page, together with an auto-sizing table docked at the top, lets the
        // page scroll when the rows are taller than the tab.
        page.AutoScroll = true;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2, Padding = new Padding(18), BackColor = Color.White
        };
        // Captions get a fixed 205-pixel column, and the inputs take the rest of the width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.Controls.Add(layout);
        // The context holds the layout and, later, the input controls; its handlers run long after
        // this method returns.
        var ctx = new ScaleSettingsContext { layout = layout, page = page, owner = this };
        // Both local helpers forward to the context, so rows go into the context's layout whatever
        // table is passed.
        void AddRow(TableLayoutPanel _, string caption, Control control, int height) => ctx.AddRow(caption, control, height);
        void UpdateScaleFieldState() => ctx.UpdateConnectionFields();
        var banner = new Label
        {
            Text = "TERAZİ ENTEGRASYONU  •  TEST / HAZIRLIK MODU",
            AutoSize = false, Font = new Font(UiFonts.Family, 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(23, 91, 151), TextAlign = ContentAlignment.MiddleLeft
        };
        AddRow(layout, "", banner, 52);
        AddRow(layout, "Güvenlik durumu", new Label
        {
            Text = "Gerçek terazi bağlantısı kapalı. Profil kaydetmek cihaz bağlantısı açmaz; sepet ve stok değişmez.",
            ForeColor = Color.FromArgb(150, 58, 45), TextAlign = ContentAlignment.MiddleLeft
        }, 58);
        // Only the first stored profile of kind Scale is used; with none stored, every field falls
        // back to its default.
        var existing = DeviceProfileStore.ReadSafe().Profiles.FirstOrDefault(p => p.Kind == DeviceKind.Scale);
        var vendor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        vendor.Items.AddRange(["CAS", "DIGI", "Dibal", "Bizerba", "Diğer / Özel protokol"]);
        // A stored vendor that is not in the list falls back to CAS, because a DropDownList box
        // can select only its own items.
        vendor.SelectedItem = existing?.Vendor is { } v && vendor.Items.Contains(v) ? v : "CAS";
        var model = new TextBox { Text = existing?.Model ?? "", MaxLength = 100 };
        var connection = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        connection.Items.AddRange(["COM / USB Seri", "Ethernet / TCP", "Tartılı Barkod"]);
        // Connection kinds map to list positions: Tcp is 1 and WeightedBarcode is 2. Anything
        // else, including having no profile, selects the serial entry at 0.
        connection.SelectedIndex = existing?.Connection == DeviceConnection.Tcp ? 1
            : existing?.Connection == DeviceConnection.WeightedBarcode ? 2 : 0;
        // An empty or missing port name shows COM3.
        var serial = new TextBox { Text = existing?.SerialPort is { Length: > 0 } serialPort ? serialPort : "COM3", MaxLength = 64 };
        var baud = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        baud.Items.AddRange(["2400", "4800", "9600", "19200", "38400", "57600", "115200"]);
        // Baud rates are matched as invariant text. A stored rate that is not in the list leaves
        // no selection, which the next line turns into 9600; for example, a stored 14400 shows as
        // 9600.
        baud.SelectedItem = (existing?.BaudRate ?? 9600).ToString(CultureInfo.InvariantCulture);
        if (baud.SelectedIndex < 0) baud.SelectedItem = "9600";
        var host = new TextBox { Text = existing?.Host ?? "", MaxLength = 255 };
        // The stored TCP port is clamped into 0–65535, because NumericUpDown throws when Value
        // lies outside its range. A missing port shows as 0.
        var port = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 65535,
            Value = Math.Clamp(existing?.TcpPort ?? 0, 0, 65535)
        };
        AddRow(layout, "Terazi markası", vendor, 42);
        AddRow(layout, "Model kodu", model, 42);
        AddRow(layout, "Bağlantı türü", connection, 42);
        AddRow(layout, "COM portu", serial, 42);
        AddRow(layout, "Baud hızı", baud, 42);
        AddRow(layout, "IP / Sunucu", host, 42);
        AddRow(layout, "TCP portu", port, 42);
        NumericEntryUx.SelectOnEnter(port);
        var status = new Label
        {
            Text = "Henüz test yapılmadı. Gerçek donanım bağlantısı desteklenmiyor.",
            ForeColor = Color.FromArgb(35, 95, 133), TextAlign = ContentAlignment.MiddleLeft
        };
        (ctx.vendor, ctx.model, ctx.connection, ctx.serial, ctx.baud, ctx.host, ctx.port, ctx.status) = (vendor, model, connection, serial, baud, host, port, status);
        // The inputs are handed to the context before this handler is wired and first run, so they
        // are in place for the first field-state update.
        connection.SelectedIndexChanged += (_, _) => UpdateScaleFieldState();
        // This runs once now, so the enabled fields match the initial connection choice.
        UpdateScaleFieldState();
        var save = new Button
        {
            Text = "Bağlantı Profilini Kaydet (Pasif)",
            Height = 42, BackColor = Color.FromArgb(24, 118, 174), ForeColor = Color.White
        };
        save.FlatStyle = FlatStyle.Flat;
        // The save handler belongs to the context and reads the inputs stored in it.
        save.Click += ctx.OnSaveProfileClick;
        AddRow(layout, "", save, 54);
        // The sample weight cannot be zero: the range starts at 0.001 kg, and the arrows step by
        // 25 g.
        var simWeight = new NumericUpDown
        {
            DecimalPlaces = 3, Increment = 0.025M, Minimum = 0.001M, Maximum = 999.999M,
            Value = 1.750M, ThousandsSeparator = false
        };
        var simCode = new TextBox { MaxLength = 32, Text = "PLU-001" };
        (ctx.simWeight, ctx.simCode) = (simWeight, simCode);
        AddRow(layout, "Örnek ağırlık (kg)", simWeight, 42);
        NumericEntryUx.SelectOnEnter(simWeight);
        AddRow(layout, "Örnek ürün kodu", simCode, 42);
        var createSample = new Button
        {
            Text = "Örnek Terazi Okuması Oluştur",
            BackColor = Color.FromArgb(38, 142, 105), ForeColor = Color.White
        };
        createSample.FlatStyle = FlatStyle.Flat;
        createSample.Click += ctx.OnSimulateClick;
        AddRow(layout, "", createSample, 54);
        var sendSample = new Button
        {
            Text = "Örnek Ağırlığı Sepete Aktar (Onaylı TEST)",
            BackColor = Color.FromArgb(25, 96, 158), ForeColor = Color.White
        };
        sendSample.FlatStyle = FlatStyle.Flat;
        sendSample.Click += ctx.OnAddToBasketClick;
        AddRow(layout, "", sendSample, 56);
        AddRow(layout, "Sonuç", status, 70);
        // This is called last, after every row is in the table.
        OrganizeDeviceSettings(page, layout, false);
    }
    #endregion
    #region Terazi PLU TEST / SALT YAZILIR akışı
    void SimulateScaleForPluProduct(int productId, string productName)
    {
        // The call is honoured only for the product that is waiting for a scale reading. Any other
        // id, or no pending id, returns without changing state.
        if (pendingPluScaleProductId != productId) return;
        var product = Db.Query(
            "SELECT plu,birim FROM urunler WHERE id=@id AND aktif=1",
            ("@id", productId));
        // The unit is trimmed and lower-cased, so "KG " and "Kilogram" both count as kilograms.
        string unit = product.Rows.Count == 1
            ? product.Rows[0]["birim"]?.ToString()?.Trim().ToLowerInvariant() ?? ""
            : "";
        // A missing, inactive or non-kilogram product clears the pending request before the
        // warning, so later calls are ignored until the id is set again.
        if (product.Rows.Count != 1 || unit is not ("kg" or "kilo" or "kilogram"))
        {
            pendingPluScaleProductId = null;
            RalranorDialogs.Show(this, "Terazi çağrısı yalnızca aktif kilogram ürünlerinde kullanılabilir.",
                "RALRANOR • Terazi TEST", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            return;
        }
        // A PLU of zero or below counts as none.
        int plu = Convert.ToInt32(product.Rows[0]["plu"]);
        if (plu <= 0)
        {
            pendingPluScaleProductId = null;
            RalranorDialogs.Show(this, "Üründe geçerli PLU yok.", "RALRANOR • Terazi TEST",
                MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            return;
        }
        using var form = RALRANOR.Veresiye.RalranorSaleNotice.CreateBase(this, "Terazi • TEST Ağırlık Girişi", 485, 300);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 5, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 57));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 51));
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = "⚖  " + productName,
            Font = new Font(UiFonts.Family, 15f, FontStyle.Bold), ForeColor = Color.FromArgb(16, 47, 90),
            AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = "TEST AĞIRLIĞI (kg) • DEĞİŞTİRMEK İÇİN RAKAM YAZIN",
            Font = new Font(UiFonts.Family, 10f, FontStyle.Bold), ForeColor = Color.FromArgb(38, 90, 153)
        }, 0, 1);
        // Test weights run from 0.001 to 999.999 kg with three decimals; 1.250 kg is preselected,
        // and the arrows step by 25 g.
        var weight = new NumericUpDown
        {
            Dock = DockStyle.Fill, DecimalPlaces = 3, Minimum = 0.001M, Maximum = 999.999M,
            Value = 1.250M, Increment = 0.025M, Font = new Font(UiFonts.Family, 19f, FontStyle.Bold)
        };
        weight.TextAlign = HorizontalAlignment.Center;
        layout.Controls.Add(weight, 0, 2);
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = "ℹ  GERÇEK TERAZİ BAĞLANTISI YOK. Bu yalnızca TEST ağırlığıdır; sepete aktarım ayrıca onaylanır.",
            ForeColor = Color.FromArgb(146, 55, 42), TextAlign = ContentAlignment.MiddleLeft
        }, 0, 3);
        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63));
        var cancel = new Button
        {
            Text = "Vazgeç (Esc)", DialogResult = DialogResult.Cancel, Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(16, 47, 90), ForeColor = Color.White
        };
        cancel.FlatStyle = FlatStyle.Flat;
        var accept = new Button
        {
            Text = "✓ TEST AĞIRLIĞINI ONAYLA (Enter)", DialogResult = DialogResult.OK,
            Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 118, 174), ForeColor = Color.White
        };
        accept.FlatStyle = FlatStyle.Flat;
        buttons.Controls.Add(cancel, 0, 0);
        buttons.Controls.Add(accept, 1, 0);
        layout.Controls.Add(buttons, 0, 4);
        form.Controls.Add(layout);
        // Enter confirms and Esc cancels through the accept and cancel buttons, whose DialogResult
        // values close the dialog.
        form.AcceptButton = accept;
        form.CancelButton = cancel;
        NumericEntryUx.OnDialogShown(form, weight);
        // Any close other than confirmation clears the pending id and logs the cancel under a new
        // CANCEL- id. A failure to log is swallowed, so cancelling always completes.
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            pendingPluScaleProductId = null;
            try { DeviceActivityLog.Record("TERAZI_TEST", "IPTAL", "CANCEL-" + System.Guid.NewGuid().ToString("N"), productId, productName, null, null, "TEST ağırlık penceresi kapatıldı"); } catch { }
            return;
        }
        // The pending id may have changed while the dialog was open; if it now holds a different
        // id, this reading is dropped.
        if (pendingPluScaleProductId != productId) return;
        // The reading carries the weight, a true flag and the current time. It also carries a PLU-
        // code written with invariant digits (PLU 42 gives PLU-42) and a SIMULATOR- source id that
        // is new for every reading.
        var simulated = new ScaleReading(
            weight.Value, true, DateTimeOffset.Now, "PLU-" + plu.ToString(CultureInfo.InvariantCulture),
            "SIMULATOR-" + Guid.NewGuid().ToString("N"));
        bool added = TryAddSimulatedScaleToBasket(simulated, out string message);
        // The pending id is cleared whatever the outcome, so the same request cannot add a second
        // line.
        pendingPluScaleProductId = null;
        // The exact message "Aktarım iptal edildi." is treated as a declined transfer and gets
        // neither a log entry nor a warning; every other failure gets both.
        if (!added && message != "Aktarım iptal edildi.")
        {
            try
            {
                // The error is logged under the reading's source id, tying the entry to this
                // simulated reading, and any logging failure is swallowed.
                DeviceActivityLog.Record("TERAZI_TEST", "HATA", simulated.SourceDeviceId,
                    productId, productName, null, null, message);
            }
            catch { }
            RalranorSaleNotice.Info(this, "Terazi TEST • Uyarı", message);
        }
    }

    #endregion
}
