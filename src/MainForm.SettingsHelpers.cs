/*
 * Holds the state and event handlers behind the settings screens and their helper windows: backup
 * status, the grouped settings navigation, theme previews and choices, secondary screen colours, a
 * disabled POS terminal profile, a payment simulator, a barcode tester and a productivity window.
 * Each class gets the controls and owner form it works on through public fields, which must be set
 * before its methods run; the methods are then hooked up as event handlers. Settings navigation
 * ties three views together: ShowGroup rebuilds the accordion and then resizes it, and SelectPage
 * keeps the tab control, the compact combo box, the header labels and the button colours in step.
 * Failures in save handlers end in a dialog, either through the owner's Safe wrapper or a local
 * try/catch that shows the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using RALRANOR.Veresiye.DeviceIntegrations;

namespace RALRANOR.Veresiye
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Backs the backup manager dialog: it stacks rows into the body table, opens the data
        /// folder, refreshes the two status labels and opens the OneDrive dialog on the owner.
        /// </summary>
        sealed class BackupManagerDialog
        {
            public TableLayoutPanel body;
            public MainForm owner;
            public Label successful;
            public Label verified;

            /// <summary>
            /// RowCount++ yields the old count, which is the index of the new row, so each call
            /// appends one full-width row in column 0 with a fixed height h. The style index
            /// matches the row only while body has one style per row.
            /// </summary>
            public void Line(Control c, int h) { int r = body.RowCount++; body.RowStyles.Add(new RowStyle(SizeType.Absolute, h)); c.Dock = DockStyle.Fill; body.Controls.Add(c, 0, r); }

            public void OpenDataFolder()
            {
                owner.OpenSafeDataFolder(DataLocations.DataDir);
            }

            /// <summary>
            /// Both labels are rebuilt from BackupVerification each time, so calling this after a
            /// backup or a test restore shows the new results.
            /// </summary>
            public void RefreshStatus(object sender, EventArgs e)
            {
                successful.Text = "Son başarılı yedek: " + BackupVerification.BackupStatusText();
                verified.Text = "Son test geri yüklemesi: " + BackupVerification.VerificationStatusText();
            }

            public void OpenOneDrive(object sender, EventArgs e)
            {
                owner.ShowOneDriveBackupDialog();
            }
        }

        /// <summary>
        /// Shared state for the settings sidebar: an accordion of group buttons with the open
        /// group's page buttons under it, and a compact combo box used when there is not enough
        /// height. activeGroup is the group the accordion was last built for.
        /// </summary>
        sealed class SettingsNavigation
        {
            public List<TabPage> pages;
            public TableLayoutPanel accordion;
            public Dictionary<string, Button> groupButtons;
            public Panel navBody;
            public Panel compactNav;
            public TableLayoutPanel shell;
            public Label navCaption;
            public ComboBox compactPages;
            public string activeGroup;
            public string[] groupNames;
            public Dictionary<string, Color> groupAccents;
            public Dictionary<string, Color> groupPastels;
            public Dictionary<TabPage, Button> menuButtons;
            public TabControl sourceTabs;
            public Label titleLabel;
            public Label subtitleLabel;

            public void UpdateNavigationMode()
            {
                // The last row style is the percent filler added by ShowGroup, so it is not
                // counted; the minimum of 1 prevents a division by zero below. With 4 groups and 3
                // pages in the open group there are 8 styles and 7 rows.
                int rows = Math.Max(1, accordion.RowStyles.Count - 1);
                // The smallest usable row is the button font height times 1.65, rounded up, plus
                // 4; a 16 px font gives ceil(26.4) + 4 = 31. First() throws if there are no group
                // buttons.
                int minimumRow = (int)Math.Ceiling(groupButtons.Values.First().Font.GetHeight() * 1.65) + 4;
                int available = Math.Max(0, navBody.ClientSize.Height);
                // Compact mode starts when the rows cannot all get their minimum: 7 rows of 31 px
                // need 217 px, so a 200 px nav body switches to the combo box.
                bool compact = available < minimumRow * rows;
                compactNav.Visible = compact;
                accordion.Visible = !compact;
                if (compact)
                {
                    compactNav.BringToFront();
                }
                else
                {
                    // The row height is capped at 37 px scaled by DPI, or less if the rows must
                    // share the space, but is never below the font minimum. At 144 DPI the cap is
                    // ceil(55.5) = 56. This overwrites the 37 and 36 px heights that ShowGroup
                    // set.
                    // The DPI is read from the screen's graphics: Mono has no Control.DeviceDpi,
                    // and the shell's own would create its handle while it is still being built.
                    using var graphics = Graphics.FromHwnd(IntPtr.Zero);
                    // At 96 DPI with 7 rows: 300 px available gives min(37, 42) = 37, while 230 px
                    // gives min(37, 32) = 32, which stays above the 31 px minimum.
                    int rowHeight = Math.Max(minimumRow, Math.Min((int)Math.Ceiling(37 * graphics.DpiX / 96d), available / rows));
                    // The last row keeps its percent style so that it takes up whatever height is
                    // left below the buttons.
                    for (int i = 0; i < accordion.RowStyles.Count - 1; i++) accordion.RowStyles[i].Height = rowHeight;
                    accordion.BringToFront();
                }
                navCaption.Text = compact ? "AYAR SAYFASI SEÇİN" : "AYAR GRUPLARI";
            }

            public void NavigationResized(object sender, EventArgs e) => UpdateNavigationMode();

            public void CompactPageChanged(object sender, EventArgs e)
            {
                // The type pattern also rejects a null selection, so clearing the combo box
                // selects nothing.
                if (compactPages.SelectedItem is TabPage page) SelectPage(page);
            }

            /// <summary>
            /// Rebuilds the accordion from scratch: each group header in groupNames order, then the
            /// open group's page buttons directly under its header, then a filler row. The buttons
            /// come from the groupButtons and menuButtons dictionaries and are re-added rather than
            /// created, so every group name and every page in the group must have an entry, or a
            /// KeyNotFoundException is thrown.
            /// </summary>
            public void ShowGroup(string group)
            {
                activeGroup = group;
                var groupPages = pages.Where(p => PageGroup(p) == group).ToList();
                accordion.SuspendLayout();
                accordion.Controls.Clear();
                accordion.RowStyles.Clear();
                // One row per group, one per page of the open group, plus the filler; 4 groups
                // with 3 pages gives 8.
                accordion.RowCount = groupNames.Length + groupPages.Count + 1;
                int row = 0;
                foreach (var name in groupNames)
                {
                    bool open = name == group;
                    var button = groupButtons[name];
                    // The down arrow marks the expanded group and the right arrow marks collapsed
                    // ones; the open header is filled with its accent colour and white text.
                    button.Text = (open ? "▾  " : "▸  ") + name;
                    button.BackColor = open ? groupAccents[name] : groupPastels[name];
                    button.ForeColor = open ? Color.White : groupAccents[name];
                    accordion.RowStyles.Add(new RowStyle(SizeType.Absolute, 37));
                    accordion.Controls.Add(button, 0, row++);
                    if (open)
                    {
                        foreach (var page in groupPages)
                        {
                            var item = menuButtons[page];
                            // The 19 px left padding indents page buttons under their group
                            // header.
                            item.Padding = new Padding(19, 0, 1, 0);
                            accordion.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                            accordion.Controls.Add(item, 0, row++);
                        }
                    }
                }
                accordion.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                accordion.ResumeLayout(true);
                // Runs after layout resumes, so the fixed 37 and 36 px heights are replaced by the
                // DPI- and space-based height, or the compact view is chosen.
                UpdateNavigationMode();
            }

            /// <summary>
            /// Each step compares before it assigns, because setting the tab or the combo selection
            /// raises events that call back into SelectPage. The nested call finds the tab already
            /// selected and does not set it again, which ends the recursion.
            /// </summary>
            public void SelectPage(TabPage page)
            {
                if (sourceTabs.SelectedTab != page) sourceTabs.SelectedTab = page;
                if (activeGroup != PageGroup(page)) ShowGroup(PageGroup(page));
                if (compactPages.SelectedItem != page) compactPages.SelectedItem = page;
                titleLabel.Text = PageIcon(page) + "   " + PageTitle(page);
                subtitleLabel.Text = PageDescription(page);
                // Every page button is recoloured with its own group's colours. Only the current
                // page gets the accent fill, white text and a 1 px accent border; the border
                // colour of the others matches their pastel fill.
                foreach (var pair in menuButtons)
                {
                    bool current = pair.Key == page;
                    string group = PageGroup(pair.Key);
                    pair.Value.BackColor = current ? groupAccents[group] : groupPastels[group];
                    pair.Value.ForeColor = current ? Color.White : groupAccents[group];
                    pair.Value.FlatAppearance.BorderSize = current ? 1 : 0;
                    pair.Value.FlatAppearance.BorderColor = current ? groupAccents[group] : groupPastels[group];
                }
            }

            public void SourceTabChanged(object sender, EventArgs e)
            {
                var page = sourceTabs.SelectedTab;
                // Pages that have no menu button, and a null selection when there are no tabs, are
                // ignored.
                if (page != null && menuButtons.ContainsKey(page)) SelectPage(page);
            }
        }

        /// <summary>
        /// One instance per group button. A click expands that group and selects its first page in
        /// pages order. A group with no pages is only expanded.
        /// </summary>
        sealed class GroupButtonClick
        {
            public string group;
            public SettingsNavigation navigation;

            public bool InGroup(TabPage p) => PageGroup(p) == group;

            public void Click(object sender, EventArgs e)
            {
                navigation.ShowGroup(group);
                var first = navigation.pages.FirstOrDefault(InGroup);
                if (first != null) navigation.SelectPage(first);
            }
        }

        /// <summary>
        /// One instance per page button; the click goes through SelectPage so the tabs, combo box
        /// and colours all change together.
        /// </summary>
        sealed class PageButtonClick
        {
            public TabPage page;
            public SettingsNavigation navigation;

            public void Click(object sender, EventArgs e)
            {
                navigation.SelectPage(page);
            }
        }

        /// <summary>
        /// Recolours a control tree to preview a palette: Item2 replaces main backgrounds, Item3
        /// replaces secondary backgrounds and Item4 replaces label ink. Colours are compared with
        /// the originals cached in owner.originalThemeColors, so previewing several palettes one
        /// after another still maps from the first colours, not from a preview already applied.
        /// </summary>
        sealed class ThemePreviewPainter
        {
            public string chosen;
            public MainForm owner;
            public Color baseBackground;
            public (string, Color, Color, Color) palette;
            public Color baseSecondary;
            public Color baseInk;

            public bool IsChosen((string, Color, Color, Color) p) => p.Item1 == chosen;

            public void Apply(Control control)
            {
                // A control tagged with this marker is skipped together with all of its children.
                if (Equals(control.Tag, "RALRANOR_THEME_PREVIEW")) return;
                if (!owner.originalThemeColors.TryGetValue(control, out var original))
                {
                    original = (control.BackColor, control.ForeColor);
                    owner.originalThemeColors[control] = original;
                    // The cache entry is removed when the control is disposed, so disposed
                    // controls do not stay in the dictionary.
                    control.Disposed += (_, _) => owner.originalThemeColors.Remove(control);
                }
                // Both baseBackground and the fixed light grey-blue count as main backgrounds. Any
                // other background, unless it equals baseSecondary, keeps its colour.
                if (original.Item1 == baseBackground || original.Item1 == Color.FromArgb(244, 247, 251)) control.BackColor = palette.Item2;
                else if (original.Item1 == baseSecondary) control.BackColor = palette.Item3;
                // Only labels whose original text colour was baseInk get the palette ink; other
                // controls keep their text colour.
                if (control is Label && original.Item2 == baseInk) control.ForeColor = palette.Item4;
                foreach (Control child in control.Controls) Apply(child);
            }
        }

        /// <summary>
        /// Edits the customer display colours. chosen is indexed in step with fields: Refresh uses
        /// index 0 for the background, 1 for the price text and 2 for the caption text, so chosen
        /// needs at least three entries. Each field's Item2 is its settings key and Item3 its
        /// default colour.
        /// </summary>
        sealed class SecondaryScreenColors
        {
            public MainForm owner;
            public Panel preview;
            public Color[] chosen;
            public Label caption;
            public Label price;
            public (string, string, Color)[] fields;

            public Color StoredColor((string, string, Color) f) => owner.GetCustomerDisplayCustomColor(f.Item2, f.Item3);

            public void Refresh() { preview.BackColor = chosen[0]; caption.BackColor = price.BackColor = chosen[0]; caption.ForeColor = chosen[2]; price.ForeColor = chosen[1]; }

            public void Save(object sender, EventArgs e) => owner.Safe(SaveColors);

            public void SaveColors()
            {
                // Each colour is saved as #RRGGBB with alpha dropped; red 255, green 128, blue 0
                // becomes "#FF8000". The loop runs over fields, so chosen must be at least as long
                // as fields.
                for (int i = 0; i < fields.Length; i++) owner.SaveThemeSelection(fields[i].Item2, $"#{chosen[i].R:X2}{chosen[i].G:X2}{chosen[i].B:X2}");
                // The colours are saved first and then pushed to a customer screen that is already
                // open, before the confirmation is shown.
                owner.ApplyCustomerPaletteToOpenScreen();
                RalranorDialogs.Show(owner, "2. ekran renkleri kaydedildi.", "RALRANOR • 2. Ekran", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Bound to one colour swatch; index says which entry of colors.chosen it edits.
        /// </summary>
        sealed class ColorChoice
        {
            public int index;
            public SecondaryScreenColors colors;

            public void Choose(object sender, EventArgs e)
            {
                using var picker = new ColorDialog { Color = colors.chosen[index], FullOpen = true, AnyColor = true, AllowFullOpen = true };
                // Rebuilding the colour from R, G and B makes it fully opaque. Cancelling the
                // picker leaves both the stored colour and the preview unchanged.
                if (picker.ShowDialog(colors.owner) == DialogResult.OK) { colors.chosen[index] = Color.FromArgb(picker.Color.R, picker.Color.G, picker.Color.B); colors.Refresh(); }
            }
        }

        /// <summary>
        /// Theme picker state: cards and themes share the same indexes, selected is the highlighted
        /// one, and key is the settings entry the theme name is saved under.
        /// </summary>
        sealed class ThemeSelection
        {
            public string current;
            public List<Panel> cards;
            public int selected;
            public string key;
            public (string, Color, Color, Color)[] themes;
            public bool mainScreen;
            public MainForm owner;

            public bool IsCurrent((string, Color, Color, Color) x) => x.Item1 == current;

            /// <summary>
            /// The selected card gets a blue background with 3 px padding; the rest get grey with 1
            /// px.
            /// </summary>
            public void Refresh() { for (int i = 0; i < cards.Count; i++) { cards[i].BackColor = i == selected ? Color.FromArgb(43, 110, 195) : Color.FromArgb(216, 225, 235); cards[i].Padding = new Padding(i == selected ? 3 : 1); } }

            public void Save(object sender, EventArgs e) => owner.Safe(SaveTheme);

            public void SaveTheme()
            {
                // Only the theme name (Item1) is stored. mainScreen decides whether the main
                // window palette or the open customer screen is re-applied.
                owner.SaveThemeSelection(key, themes[selected].Item1);
                if (mainScreen) owner.ApplyPastelPalette(); else owner.ApplyCustomerPaletteToOpenScreen();
                RalranorDialogs.Show(owner, "Tema kaydedildi.", "RALRANOR • Tema Renkleri", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// A card click only moves the highlight to card item; nothing is stored until Save runs.
        /// </summary>
        sealed class ThemeCardClick
        {
            public (string, Color, Color, Color) theme;
            public int item;
            public ThemeSelection themes;

            public bool SameTheme((string, Color, Color, Color, Color) x) => x.Item1 == theme.Item1;

            public void Choose(object sender, EventArgs e)
            {
                themes.selected = item;
                themes.Refresh();
            }
        }

        /// <summary>
        /// Settings page for a payment terminal that only records a profile. Save always stores it
        /// with Enabled false and the "not-installed" driver, and the status text says that no
        /// connection or payment took place.
        /// </summary>
        sealed class PosTerminalIntegrationTab
        {
            public TableLayoutPanel Layout;
            public TextBox Serial;
            public ComboBox Baud;
            public ComboBox Method;
            public TextBox Host;
            public NumericUpDown Port;
            public TextBox Model;
            public ComboBox Vendor;
            public Label State;
            public TabPage Page;

            /// <summary>
            /// Adds a row with a bold caption label in column 0 and the docked control in column 1;
            /// the default row height is 46 px.
            /// </summary>
            public void Row(string name, Control control, int height = 46)
            {
                int row = Layout.RowCount++;
                Layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                Layout.Controls.Add(new Label { Text = name, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(36, 62, 91), Font = new Font(UiFonts.Family, 10, FontStyle.Bold) }, 0, row);
                control.Dock = DockStyle.Fill;
                Layout.Controls.Add(control, 1, row);
            }

            public void UpdateConnectionFields()
            {
                // Method index 0 means serial and 1 means TCP/IP. Any other index turns off both
                // the serial fields and the network fields.
                bool serialModel = Method.SelectedIndex == 0;
                bool tcpModel = Method.SelectedIndex == 1;
                Serial.Enabled = Baud.Enabled = serialModel;
                Host.Enabled = Port.Enabled = tcpModel;
            }

            public void MethodChanged(object sender, EventArgs e) => UpdateConnectionFields();

            /// <summary>
            /// Checks admin rights and then validates. Each failed check throws
            /// InvalidOperationException, and its message is shown in the catch dialog, so nothing
            /// is stored.
            /// </summary>
            public void Save(object sender, EventArgs e)
            {
                try
                {
                    AuthService.RequireAdmin();
                    if (string.IsNullOrWhiteSpace(Model.Text)) throw new InvalidOperationException("POS model kodunu girin.");
                    if (Method.SelectedIndex == 0 && string.IsNullOrWhiteSpace(Serial.Text)) throw new InvalidOperationException("COM portunu girin.");
                    // A TCP port of 0 counts as missing.
                    if (Method.SelectedIndex == 1 && (string.IsNullOrWhiteSpace(Host.Text) || Port.Value == 0)) throw new InvalidOperationException("IP ve TCP portunu girin.");

                    var settings = global::RALRANOR.Veresiye.DeviceIntegrations.DeviceProfileStore.ReadSafe();
                    // Every existing payment terminal profile is removed first, so after saving
                    // there is exactly one, with the fixed id "pos-local".
                    settings.Profiles.RemoveAll(x => x.Kind == global::RALRANOR.Veresiye.DeviceIntegrations.DeviceKind.PaymentTerminal);
                    settings.Profiles.Add(new global::RALRANOR.Veresiye.DeviceIntegrations.DeviceProfile
                    {
                        ProfileId = "pos-local",
                        Kind = global::RALRANOR.Veresiye.DeviceIntegrations.DeviceKind.PaymentTerminal,
                        Enabled = false,
                        DriverId = "not-installed",
                        Vendor = Vendor.SelectedItem?.ToString() ?? "Diğer / Özel protokol",
                        Model = Model.Text.Trim(),
                        Connection = Method.SelectedIndex == 0 ? global::RALRANOR.Veresiye.DeviceIntegrations.DeviceConnection.Serial : Method.SelectedIndex == 1 ? global::RALRANOR.Veresiye.DeviceIntegrations.DeviceConnection.TcpIp : global::RALRANOR.Veresiye.DeviceIntegrations.DeviceConnection.NotConfigured,
                        SerialPort = Serial.Text.Trim(),
                        BaudRate = int.Parse(Baud.SelectedItem?.ToString() ?? "9600"),
                        Host = Host.Text.Trim(),
                        TcpPort = (int)Port.Value
                    });
                    global::RALRANOR.Veresiye.DeviceIntegrations.DeviceProfileStore.SaveDisabled(settings);
                    State.Text = "POS profili pasif kaydedildi. Cihaza bağlanılmadı, ödeme yapılmadı.";
                }
                catch (Exception ex) { RalranorDialogs.Show(Page.FindForm(), ex.Message, "POS profili", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }

            /// <summary>
            /// Shows only a status summary of the first saved payment terminal profile; the input
            /// fields are not filled from it.
            /// </summary>
            public void Load(object sender, EventArgs e)
            {
                var profile = global::RALRANOR.Veresiye.DeviceIntegrations.DeviceProfileStore.ReadSafe().Profiles.FirstOrDefault(x => x.Kind == global::RALRANOR.Veresiye.DeviceIntegrations.DeviceKind.PaymentTerminal);
                State.Text = profile == null ? "POS profili henüz kaydedilmedi. Donanım erişimi kapalı." : $"Pasif profil: {profile.Vendor} {profile.Model} • Bağlantı: KAPALI • Ödeme: KAPALI";
            }
        }

        sealed class PosSimulatorTab
        {
            public Label resultLabel;
            public PaymentSimulation simulator;
            public TextBox transactionId;
            public NumericUpDown amount;
            public ComboBox scenario;
            public TableLayoutPanel layout;

            /// <summary>
            /// Approved results are green, Unknown results are orange and every other state is red.
            /// </summary>
            public void ShowResult(PaymentResult result)
            {
                var color = result.Status == PaymentResultState.Approved ? Color.FromArgb(26, 116, 82) : result.Status == PaymentResultState.Unknown ? Color.FromArgb(161, 74, 30) : Color.FromArgb(149, 55, 55);
                resultLabel.ForeColor = color;
                resultLabel.Text = $"{result.Status} | {result.SafeMessage}\nKimlik: {result.MerchantTransactionId} | Benzersiz istek: {simulator.UniqueRequestCount}";
            }

            public void Send(object sender, EventArgs e)
            {
                try
                {
                    AuthService.RequireAdmin();
                    // The amount is converted to kuruş by multiplying by 100 and truncating toward
                    // zero: 12.34 becomes 1234 and 12.349 would also become 1234.
                    var request = new PaymentRequest(transactionId.Text.Trim(), decimal.ToInt64(amount.Value * 100), "TRY");
                    // The combo box index is cast straight to the scenario enum, so the item order
                    // must match the enum values.
                    var result = simulator.Request(request, (SimulatedPaymentScenario)scenario.SelectedIndex);
                    ShowResult(result);
                    // A logging failure does not hide the payment result; its message is appended
                    // to the result label.
                    try { DeviceActivityLog.Record("POS_TEST", result.Status.ToString(), request.MerchantTransactionId, amountKurus: request.AmountKurus, description: "Sanal ödeme senaryosu • gerçek tahsilat yok"); }
                    catch (Exception logEx) { resultLabel.Text += "\nTEST kayıt uyarısı: " + logEx.Message; }
                }
                catch (Exception ex) { RalranorDialogs.Show(layout.FindForm(), ex.Message, "POS simülatörü", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }

            public void Query(object sender, EventArgs e)
            {
                try
                {
                    AuthService.RequireAdmin();
                    ShowResult(simulator.Query(transactionId.Text.Trim()));
                }
                catch (Exception ex) { RalranorDialogs.Show(layout.FindForm(), ex.Message, "POS simülatörü", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }

            public void NewId(object sender, EventArgs e)
            {
                // Builds an id from "TEST-" and the first 12 hex digits of a new GUID without
                // dashes, in upper case, for example TEST-3F2A9C01B7DE.
                transactionId.Text = "TEST-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
                resultLabel.ForeColor = Color.FromArgb(32, 98, 139);
                resultLabel.Text = "Yeni sanal işlem kimliği oluşturuldu. Gerçek tahsilat yok.";
            }
        }

        /// <summary>
        /// Product lookup dialog; candidates and matches.Items are filled together, so a combo box
        /// index is also an index into candidates.
        /// </summary>
        sealed class BarcodeTester
        {
            public Form dialog;
            public ComboBox matches;
            public List<(int id, string name, string barcode, long priceKurus, long stockMilli, int tax)> candidates;
            public Label productName;
            public Label largePrice;
            public Label detail;
            public TextBox search;

            public void Close(object sender, EventArgs e) => dialog.Close();

            public void ShowSelected()
            {
                // The index can be out of range when the list has just been cleared.
                int index = matches.SelectedIndex; if (index < 0 || index >= candidates.Count) return;
                var item = candidates[index];
                productName.Text = item.name;
                largePrice.Text = MainForm.Money(item.priceKurus);
                // Stock is kept in thousandths: a stockMilli of 2500 shows as 2.500.
                detail.Text = $"Barkod: {item.barcode}     •     Stok: {item.stockMilli / 1000m:N3}     •     KDV: %{item.tax}";
            }

            public void Search()
            {
                var value = search.Text.Trim();
                matches.Items.Clear(); candidates.Clear();
                // Empty input clears the results and shows a prompt without running the query.
                if (value.Length == 0) { productName.Text = "Barkod veya ürün adı girin"; largePrice.Text = "—"; return; }
                var pattern = value;
                // Only active products are matched: an exact barcode, or the input as a substring
                // of the name or code, ignoring case. Exact barcode hits come first, the rest are
                // sorted by name, and at most 40 rows are returned.
                foreach (DataRow row in Db.Query(@"SELECT id,ad,COALESCE(barkod,'') AS barkod,satis_kurus,stok_milli,COALESCE(kdv_yuzde,0) AS kdv_yuzde
                FROM urunler WHERE aktif=1 AND (barkod=@exact OR instr(lower(ad),lower(@pattern))>0 OR instr(lower(kod),lower(@pattern))>0)
                ORDER BY CASE WHEN barkod=@exact THEN 0 ELSE 1 END,ad LIMIT 40",
                    ("@exact", value), ("@pattern", pattern)).Rows)
                {
                    candidates.Add((Convert.ToInt32(row["id"]), row["ad"].ToString() ?? "", row["barkod"].ToString() ?? "", Convert.ToInt64(row["satis_kurus"]), Convert.ToInt64(row["stok_milli"]), Convert.ToInt32(row["kdv_yuzde"])));
                    matches.Items.Add($"{row["ad"]}  ({row["barkod"]})");
                }
                // Selecting the first match raises the combo box selection change, which is what
                // fills the labels for it.
                if (matches.Items.Count > 0) { matches.SelectedIndex = 0; return; }
                productName.Text = "Ürün bulunamadı"; largePrice.Text = "—"; detail.Text = "Başka barkod veya ürün adı deneyin.";
            }

            public void SearchChanged(object sender, EventArgs e) => Search();

            public void MatchChanged(object sender, EventArgs e) => ShowSelected();

            /// <summary>
            /// Enter runs the search, and suppressing the key press keeps the keystroke from
            /// reaching the text box.
            /// </summary>
            public void SearchKeyDown(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); } }

            /// <summary>
            /// Text that is already in the box when the dialog opens is searched at once, and it is
            /// selected so the next scan replaces it.
            /// </summary>
            public void DialogShown(object sender, EventArgs e) { if (!string.IsNullOrWhiteSpace(search.Text)) Search(); search.Focus(); search.SelectAll(); }
        }

        sealed class ProductivityWindowScope
        {
            public MainForm owner;
            public Form window;
            public TabControl tabs;

            public void CenterOnScreen(Form form)
            {
                // PrimaryScreen can be null, so the screen holding the owner is used instead. The
                // form is shrunk to fit the working area and then centred: on a 1920x1040 area at
                // 0,0 a 1000x700 form is placed at 460,170.
                var area = (Screen.PrimaryScreen ?? Screen.FromControl(owner)).WorkingArea;
                int width = Math.Min(form.Width, area.Width);
                int height = Math.Min(form.Height, area.Height);
                form.StartPosition = FormStartPosition.Manual;
                form.SetBounds(area.Left + Math.Max(0, (area.Width - width) / 2), area.Top + Math.Max(0, (area.Height - height) / 2), width, height);
            }

            public void WindowClosed(object sender, FormClosedEventArgs e)
            {
                // The owner's reference is cleared only while it still points to this window, so a
                // newer window that replaced it stays registered.
                if (owner.productivityWindow == window) owner.productivityWindow = null;
            }

            /// <summary>
            /// The tab is added to the window's tab control and returned so the caller can fill it.
            /// </summary>
            public TabPage AddTab(string title)
            {
                var page = new TabPage(title) { BackColor = Color.White, Padding = new Padding(14) };
                tabs.TabPages.Add(page);
                return page;
            }
        }

        sealed partial class GridTab
        {
            public DataGridView grid;
            public TabPage tab;

            /// <summary>
            /// Wires a reload request from any event source to Reload.
            /// </summary>
            public void ReloadRequested(object sender, EventArgs e) => Reload();
        }
    }
}
