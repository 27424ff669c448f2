/*
 * Builds the backup and recovery tab of the main form, and supplies small factories for the
 * labels, cards, buttons and metric tiles that other parts of the form use. ModernBackupLayout
 * clears the tab and splits it 70/30. The wide left card scrolls, and its rows are added one at a
 * time by a local Put helper. The narrow right column holds a licence panel and a program info
 * panel. The caller passes in the action buttons, which ButtonBox restyles and relabels; this
 * method adds no click handler to them except a label refresh on verify.
 */
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Text.Json;
using UglyToad.PdfPig;
using Form = System.Windows.Forms.Form;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Rebuilds the whole tab on every call, because it clears the tab's controls first. Backup and
    /// licence status texts are read once here, so they show the state at build time. The only
    /// later update is the verify label, refreshed on click. Callers must pass newestBackup as
    /// display text ready to show; it goes into a label unchanged.
    /// </summary>
    private void ModernBackupLayout(TabPage tab, Button fullBackup, Button verify, Button fullRestore, Button tradeBackup, Button tradeRestore, string newestBackup)
    {
        // Makes one read-only path row: a fixed 180 px caption column, a stretching text box and a
        // fixed 130 px action button. The button runs the given open delegate on each click.
        Control PathRow(string label, string value, string actionText, Action open)
        {
            var row = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 3, 0, 3) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            row.Controls.Add(CariText(label, 10, false, cariNavy), 0, 0);
            row.Controls.Add(new TextBox { Text = value, ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(247, 250, 255), ForeColor = Color.FromArgb(33, 63, 100), Font = new Font(UiFonts.Family, 9), Margin = new Padding(3, 7, 8, 7) }, 1, 0);
            var openButton = new Button { Text = actionText, Dock = DockStyle.Fill, BackColor = Color.FromArgb(229, 239, 252), ForeColor = Color.FromArgb(18, 62, 116) };
            openButton.FlatStyle = FlatStyle.Flat; openButton.Font = new Font(UiFonts.Family, 9, FontStyle.Bold); openButton.Margin = new Padding(3, 5, 0, 5); openButton.FlatAppearance.BorderColor = Color.FromArgb(188, 209, 237);
            // The lambda captures the open delegate, so each row's button runs its own action even
            // though PathRow is called with different values.
            openButton.Click += (_, _) => open();
            row.Controls.Add(openButton, 2, 0);
            return row;
        }

        // Clearing first stops a second call from stacking a second layout under the first.
        tab.Controls.Clear();
        tab.Padding = new Padding(6);
        tab.BackColor = Color.FromArgb(239, 245, 253);

        // The single row set to 100% lets both columns fill the tab's full height; the percentages
        // apply only to width.
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(239, 245, 253), Padding = new Padding(6) };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tab.Controls.Add(host);

        // AutoScroll on the card, together with the auto-sizing body docked at the top, lets the
        // column scroll once the fixed row heights add up to more than the visible area.
        var card = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(18), Margin = new Padding(0, 0, 10, 0) };
        var side = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.FromArgb(239, 245, 253), Margin = new Padding(5, 0, 0, 0) };
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        host.Controls.Add(card, 0, 0);
        host.Controls.Add(side, 1, 0);

        // The body starts with no rows and grows by one per Put call. Its AutoSize height is the
        // sum of the absolute row heights given to Put.
        var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Color.White, Padding = new Padding(2) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        card.Controls.Add(body);
        // Appends c as a new last row with a fixed pixel height. For example, after three Put
        // calls RowCount is 3 and c lands in row index 2. Call order therefore sets the
        // top-to-bottom order on screen.
        void Put(Control c, float height) { body.RowCount++; body.RowStyles.Add(new RowStyle(SizeType.Absolute, height)); body.Controls.Add(c, 0, body.RowCount - 1); }

        Put(CariText("▤  Yedekleme ve Kurtarma", 18, false, cariNavy), 46);
        Put(new Label { Text = "Program verilerini güvenli biçimde yedekleyin, doğrulayın ve gerektiğinde geri yükleyin.", ForeColor = Color.FromArgb(68, 94, 128), Font = new Font(UiFonts.Family, 10), TextAlign = ContentAlignment.MiddleLeft }, 40);
        Put(new Panel { BackColor = Color.FromArgb(207, 220, 240), Height = 1, Margin = new Padding(0, 14, 0, 16) }, 31);
        // The data folder path is read when the tab is built; the text box does not follow later
        // changes.
        Put(PathRow("Veri Klasörü (Data)", DataLocations.DataDir, "Klasörü Aç", () => OpenExternal(DataLocations.DataDir)), 58);
        Put(BackupLocationRow(), 82);
        // The backup folder's row: the state holds its "Yedek konumu:" label and the choose / reset / open handlers.
        var backupLocation = new BackupLocationState { owner = this, label = CariText(""), row = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill } };
        var backupLocationButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        // Each tuple pairs a caption with a handler on the shared state object, so all three
        // buttons act on the same label. The flow panel does not wrap, and AutoScroll lets the
        // buttons scroll sideways when the row is narrower than they are.
        foreach (var (text, click) in new (string, EventHandler)[] { ("Yedek Konumu Seç", backupLocation.ChooseClicked), ("Varsayılan Yedek Konumu", backupLocation.ResetClicked), ("Yedek Klasörünü Aç", backupLocation.OpenClicked) }) { var button = new Button { Text = text, AutoSize = true }; button.Click += click; backupLocationButtons.Controls.Add(button); }
        // RefreshLabel runs after the label is placed, so the row shows the current backup
        // location as soon as it is built.
        backupLocation.row.Controls.Add(backupLocation.label, 0, 0); backupLocation.row.Controls.Add(backupLocationButtons, 0, 1); backupLocation.RefreshLabel();
        Put(backupLocation.row, 72);
        var statusRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 4, 0, 4) };
        statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        statusRow.Controls.Add(CariText("Son Bulunan Yedek", 10, false, cariNavy), 0, 0);
        statusRow.Controls.Add(new Label { Text = newestBackup, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(13, 125, 72), Font = new Font(UiFonts.Family, 10, FontStyle.Bold), AutoEllipsis = true }, 1, 0);
        Put(statusRow, 58);
        // These two texts are captured at build time. Only the verification line is refreshed
        // later by the handler below.
        var successful = CariText("Son başarılı yedek: " + BackupVerification.BackupStatusText(), 9, false, cariNavy);
        var verified = CariText("Son test geri yüklemesi: " + BackupVerification.VerificationStatusText(), 9, false, cariNavy);
        Put(successful, 45); Put(verified, 45);
        // This handler only rereads the verification status into the label. Whatever the verify
        // button does apart from that is attached elsewhere.
        verify.Click += (_, _) => { verified.Text = "Son test geri yüklemesi: " + BackupVerification.VerificationStatusText(); };

        Put(new Panel { BackColor = Color.FromArgb(207, 220, 240), Margin = new Padding(0, 9, 0, 12) }, 22);
        var primaryActions = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 6, 0, 6) };
        primaryActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35)); primaryActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32.5f)); primaryActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32.5f));
        // ButtonBox overwrites each incoming button's text, so the captions set here replace any
        // the caller gave.
        ButtonBox(primaryActions, fullBackup, 0, "Tam Sistem Yedeği", Color.FromArgb(13, 101, 222), Color.White);
        ButtonBox(primaryActions, verify, 1, "Yedek Doğrula", Color.FromArgb(235, 243, 255), Color.FromArgb(14, 90, 138));
        ButtonBox(primaryActions, fullRestore, 2, "Geri Yükle", Color.FromArgb(235, 223, 253), Color.FromArgb(97, 54, 172));
        Put(primaryActions, 86);
        Put(CariText("Ek yedekleme seçenekleri", 10, false, cariNavy), 34);
        var secondary = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 2, 0, 8) };
        secondary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); secondary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        ButtonBox(secondary, tradeBackup, 0, "Ticari .db Yedeği", Color.FromArgb(229, 248, 238), Color.FromArgb(5, 113, 69));
        ButtonBox(secondary, tradeRestore, 1, "Ticari .db Geri Yükle", Color.FromArgb(233, 241, 251), Color.FromArgb(38, 73, 117));
        Put(secondary, 58);
        Put(CariText("Bulut yedekleme – OneDrive (TEST)", 10, false, cariNavy), 34);
        // Admin rights are checked only when the layout is built. If they change later, the button
        // keeps its old enabled state until the tab is rebuilt.
        var cloud = new Button { Text = "☁  Şifreli Tam Yedeği OneDrive Klasörüne Kopyala", Enabled = AuthService.IsAdmin, BackColor = Color.FromArgb(224, 242, 255), ForeColor = Color.FromArgb(13, 71, 132) };
        cloud.FlatStyle = FlatStyle.Flat; cloud.Font = new Font(UiFonts.Family, 10, FontStyle.Bold); cloud.Margin = new Padding(4); cloud.FlatAppearance.BorderColor = Color.FromArgb(176, 211, 239);
        // The click handler is an async lambda, so the UI thread is not blocked while the cloud
        // copy runs.
        cloud.Click += async (_, _) => await BackupToCloudTest();
        Put(cloud, 56);
        Put(new Label { Text = "Önce yerel parolalı .stsbackup oluşturulur; OneDrive klasörü kopyası SHA-256 ile kontrol edilir. İnternete eşitlemenin tamamlandığını OneDrive uygulamasından ayrıca kontrol edin. Otomatik yedek değildir.", ForeColor = Color.FromArgb(63, 89, 118), Font = new Font(UiFonts.Family, 9), TextAlign = ContentAlignment.MiddleLeft }, 66);
        Put(new Label { Text = "⚠  Geri yükleme mevcut verileri değiştirebilir. Önce yeni tam yedek alın; geri yüklemeyi TEST ortamında doğrulayın. Yedeğin bir kopyasını farklı diskte saklayın.", BackColor = Color.FromArgb(255, 247, 222), ForeColor = Color.FromArgb(133, 85, 27), Padding = new Padding(12, 5, 12, 5), Font = new Font(UiFonts.Family, 9), TextAlign = ContentAlignment.MiddleLeft }, 74);

        // The licence panel fills the upper 55% of the right column. Its last row takes the space
        // left after the three fixed-height rows.
        var pLicence = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 0, 0, 10) };
        var lic = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        lic.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); lic.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); lic.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); lic.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        pLicence.Controls.Add(lic);
        lic.Controls.Add(CariText("Lisans Durumu", 14, false, cariNavy), 0, 0);
        // The licence status is read once and used as badge text; the card only shows it and
        // creates or changes nothing.
        var licStatus = LicenseService.Status();
        var licenceBadge = new Label { Text = "Lisans: " + licStatus, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(223, 246, 233), ForeColor = Color.FromArgb(8, 113, 62), Font = new Font(UiFonts.Family, 12, FontStyle.Bold), AutoEllipsis = true };
        lic.Controls.Add(licenceBadge, 0, 1);
        lic.Controls.Add(CariText("Gerçek lisans bilgileri", 10, false, cariNavy), 0, 2);
        lic.Controls.Add(new Label { Text = "Lisans doğrulaması mevcut RALRANOR lisans modülü üzerinden yapılır. Bu kart lisans oluşturmaz veya aktivasyonu değiştirmez.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(69, 93, 126), Font = new Font(UiFonts.Family, 9) }, 0, 3);
        side.Controls.Add(pLicence, 0, 0);

        var pInfo = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0) };
        var info = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        info.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); info.RowStyles.Add(new RowStyle(SizeType.Absolute, 65)); info.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        pInfo.Controls.Add(info);
        info.Controls.Add(CariText("Program Bilgileri", 14, false, cariNavy), 0, 0);
        info.Controls.Add(new Label { Text = "RALRANOR Veresiye\nKurulu sürüm: " + (typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "Bilinmiyor"), ForeColor = Color.FromArgb(12, 43, 83), Font = new Font(UiFonts.Family, 11, FontStyle.Bold), Dock = DockStyle.Fill }, 0, 1);
        info.Controls.Add(new Label { Text = "Otomatik güncelleme bu sürümde kapalıdır. Yeni sürümler ve destek için RALRANOR ile iletişime geçin.", ForeColor = Color.FromArgb(68, 94, 128), Font = new Font(UiFonts.Family, 9), Dock = DockStyle.Fill }, 0, 2);
        side.Controls.Add(pInfo, 0, 1);
    }

    /// <summary>
    /// Restyles a button the caller made and places it in the given column of the panel's single
    /// row. Text, colours, font and docking are overwritten, but existing click handlers are kept.
    /// </summary>
    private static void ButtonBox(TableLayoutPanel panel, Button button, int column, string label, Color background, Color foreground)
    {
        // Docking to Fill makes the table cell set the button's size, so the column percentages
        // decide the width.
        button.Text = label; button.Dock = DockStyle.Fill; button.Width = 0; button.Margin = new Padding(4, 5, 4, 5); button.FlatStyle = FlatStyle.Flat;
        button.BackColor = background; button.ForeColor = foreground; button.FlatAppearance.BorderSize = 0;
        button.Font = new Font(UiFonts.Family, 9.5f, FontStyle.Bold);
        panel.Controls.Add(button, column, 0);
    }
    /// <summary>
    /// Standard label factory: fills its cell, trims overflowing text with an ellipsis, and uses a
    /// transparent background so the parent's colour shows through. When no colour is given it
    /// falls back to cariNavy.
    /// </summary>
    private Label CariText(string text, float size = 10, bool bold = false, Color? color = null) => new() { Text = text, Dock = DockStyle.Fill, AutoEllipsis = true, Font = new Font(UiFonts.Family, size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color ?? cariNavy, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
    /// <summary>
    /// Bordered, padded panel that fills its cell, with corners rounded through RoundCorners using
    /// 14. White is used when no background is given.
    /// </summary>
    private Panel CariCard(Color? background = null) { var p = new Panel { Dock = DockStyle.Fill, BackColor = background ?? Color.White, Padding = new Padding(12), Margin = new Padding(5), BorderStyle = BorderStyle.FixedSingle }; RoundCorners(p, 14); return p; }
    /// <summary>
    /// The action runs only when RequirePermission returns true for the "CARİ" area. The button's
    /// own text is passed as the second argument, so renaming a button changes what is passed.
    /// </summary>
    private Button CariButton(string text, Color color, Action action) { var b = new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Font = new Font(UiFonts.Family, 10, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(4), UseVisualStyleBackColor = false }; b.FlatAppearance.BorderSize = 0; b.Click += (_, _) => { if (RequirePermission("CARİ", text)) action(); }; return b; }
    /// <summary>
    /// Tile with a small title taking 44% of its height and a large value label taking 56%. The
    /// value label starts as "—" and is handed back through out, so the caller can update the
    /// number later without searching the control tree.
    /// </summary>
    private Control CariMetric(string title, Color bg, Color foreground, out Label value) { var card = CariCard(bg); card.Padding = new Padding(13, 8, 9, 8); var grid = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = bg, Margin = Padding.Empty }; grid.RowStyles.Add(new RowStyle(SizeType.Percent, 44)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 56)); grid.Controls.Add(CariText(title, 9.2f, true, foreground), 0, 0); value = CariText("—", 15, true, foreground); grid.Controls.Add(value, 0, 1); card.Controls.Add(grid); return card; }
}
