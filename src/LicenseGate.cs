/*
 * Shows a modal activation window at startup unless a valid license already exists, and returns
 * whether the program may continue. The trial check feeds both the colour of the status line and
 * whether a continue-trial button appears. Save validates and stores a pasted or loaded key.
 * Setting the window's DialogResult closes it. Only OK, from activation or the trial button, lets
 * startup proceed. The window also offers copying the machine code, opening a contact link, and
 * backing up the database before activating.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

/// <summary>Startup gate with a trial and licensed mode.</summary>
internal static class LicenseGate
{
    internal static bool CanStart()
    {
        // A valid stored license skips the window entirely; the out value is discarded because
        // only the yes/no answer matters here.
        if (LicenseService.HasValidLicense(out var _)) return true;
        // The result decides the status colour (green or red) and whether the trial button is
        // added, and days fills that button's caption.
        var trialAvailable = LicenseService.TrialAvailable(out var days, out var detail);
        using var dialog = new Form
        {
            Text = "RALRANOR Veresiye | Lisans Aktivasyonu", Width = 840, Height = 645, MinimumSize = new Size(720, 600),
            StartPosition = FormStartPosition.CenterScreen, BackColor = Color.FromArgb(239, 245, 253),
            Font = new Font(UiFonts.Family, 10), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        // Seven rows in order: title, status, machine code, key prompt, key box, contact line, and
        // button grid. Only the key box row is percentage-sized, so it takes whatever height the
        // fixed rows leave.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 7 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
        layout.Controls.Add(new Label
        {
            Text = "RALRANOR VERESİYE • LİSANS AKTİVASYONU", Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 47, 90),
            ForeColor = Color.White, Font = new Font(UiFonts.Family, 17, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter
        }, 0, 0);
        layout.Controls.Add(new Label { Text = detail, Dock = DockStyle.Fill, ForeColor = trialAvailable ? Color.FromArgb(7, 132, 73) : Color.FromArgb(193, 47, 53), Font = new Font(UiFonts.Family, 12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        var computer = new TextBox { Text = LicenseService.MachineCode(), ReadOnly = true, Dock = DockStyle.Fill, Font = new Font("Consolas", 15, FontStyle.Bold) };
        var machineRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
        machineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
        machineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        machineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21));
        machineRow.Controls.Add(new Label { Text = "Bilgisayar Kodu", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        machineRow.Controls.Add(computer, 1, 0);
        // Copies the read-only machine code so it can be sent when requesting a key bound to this
        // computer.
        var copy = Btn("Kodu Kopyala", Color.FromArgb(19, 103, 232)); copy.Click += (_, _) => Clipboard.SetText(computer.Text);
        machineRow.Controls.Add(copy, 2, 0);
        layout.Controls.Add(machineRow, 0, 2);
        layout.Controls.Add(new Label { Text = "Lisans anahtarını yapıştırın (veya .key dosyası seçin):", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
        var key = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10) };
        layout.Controls.Add(key, 0, 4);
        layout.Controls.Add(new Label { Text = "Lisans anahtarı için: 0555 010 20 30  •  WhatsApp ile iletişime geçebilirsiniz.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(61, 86, 122) }, 0, 5);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0) };
        // The button grid is three equal columns by two rows. Row 0 holds file, activate and
        // contact; row 1 holds trial, backup and exit.
        for (var index = 0; index < 3; index++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        // Loaded file text only fills the key box; nothing is activated until the activate button
        // is pressed.
        var load = Btn("Dosyadan Aç", Color.FromArgb(83, 102, 137)); load.Click += (_, _) => { using var open = new OpenFileDialog { Filter = "RALRANOR lisansı (*.key)|*.key|Metin (*.txt)|*.txt" }; if (open.ShowDialog(dialog) == DialogResult.OK) key.Text = File.ReadAllText(open.FileName); };
        // If Save throws, its message is shown and DialogResult stays unset, so the window remains
        // open for another attempt.
        var ok = Btn("✓ Lisansı Etkinleştir", Color.FromArgb(8, 166, 105)); ok.Click += (_, _) => { try { LicenseService.Save(key.Text); dialog.DialogResult = DialogResult.OK; } catch (Exception exception) { RalranorDialogs.Show(dialog, exception.Message, "Lisans Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error); } };
        actions.Controls.Add(load, 0, 0); actions.Controls.Add(ok, 1, 0);
        var whatsapp = Btn("WhatsApp: 0555 010 20 30", Color.FromArgb(8, 145, 98));
        whatsapp.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("https://wa.me/905550102030") { UseShellExecute = true }); } catch (Exception exception) { RalranorDialogs.Show(dialog, exception.Message, "WhatsApp"); } };
        actions.Controls.Add(whatsapp, 2, 0);
        // Without a trial, cell (0,1) stays empty, and exit is the only way out besides
        // activating.
        if (trialAvailable)
        {
            var trial = Btn($"Denemeye Devam Et ({days} gün)", Color.FromArgb(249, 112, 33));
            trial.Click += (_, _) => dialog.DialogResult = DialogResult.OK;
            actions.Controls.Add(trial, 0, 1);
        }
        var backup = Btn("Veriyi Yedekle", Color.FromArgb(28, 66, 120));
        backup.Click += (_, _) =>
        {
            // The database is checked first, so no save prompt appears when there is nothing to
            // back up.
            if (!File.Exists(Db.DbPath)) { RalranorDialogs.Show(dialog, "Henüz bir veritabanı bulunamadı.", "RALRANOR | Bilgi"); return; }
            // The suggested file name carries today's date as eight year-month-day digits.
            using var save = new SaveFileDialog { Filter = "SQLite yedeği (*.db)|*.db", FileName = "RALRANOR-Lisans-Oncesi-Yedek-" + DateTime.Now.ToString("yyyyMMdd") + ".db" };
            if (save.ShowDialog(dialog) != DialogResult.OK) return;
            try { Db.Backup(save.FileName); RalranorDialogs.Show(dialog, "Yedek oluşturuldu.", "RALRANOR | Bilgi"); }
            catch (Exception exception) { RalranorDialogs.Show(dialog, "Yedek alınamadı: " + exception.Message, "RALRANOR | Bilgi"); }
        };
        actions.Controls.Add(backup, 1, 1);
        var cancel = Btn("Çıkış", Color.FromArgb(145, 53, 58)); cancel.Click += (_, _) => dialog.DialogResult = DialogResult.Cancel; actions.Controls.Add(cancel, 2, 1);
        layout.Controls.Add(actions, 0, 6);
        dialog.Controls.Add(layout);
        // Closing the window with its title-bar button yields Cancel, so it counts as refusing to
        // start, just like exit.
        return dialog.ShowDialog() == DialogResult.OK;
    }

    /// <summary>
    /// Builds the window's uniform flat, borderless buttons with white bold text, each filling its
    /// grid cell.
    /// </summary>
    private static Button Btn(string text, Color color) => new()
    {
        Text = text, AutoSize = false, Height = 43, Dock = DockStyle.Fill, Margin = new Padding(4), Padding = new Padding(5, 3, 5, 3),
        TextAlign = ContentAlignment.MiddleCenter,
        BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font(UiFonts.Family, 9, FontStyle.Bold),
        FlatAppearance = { BorderSize = 0 }
    };
}
