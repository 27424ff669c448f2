/*
 * Opens the retail report windows. Each report checks a permission or admin rights first, then
 * queries the database and turns the result into a string table. Restock suggestions, changed
 * shelf prices and the activity history all go to ShowRetailTable. The cash reconciliation dialog
 * compares counted cash with the day's cash sales and recomputes whenever the date or the amount
 * changes. The backup check chooses password verification or plain database verification by file
 * extension and reports the result in a dialog. None of these reports writes to the database.
 */
using Microsoft.Win32;
using RALRANOR.Veresiye.DeviceIntegrations;
using RALRANOR.Veresiye.Doors;
using RALRANOR.Veresiye.Licensing;
using RALRANOR.Veresiye.Reports;
using System.Data;
using System.Globalization;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm
{
    #region Perakende operasyon raporları ve geçmişi
    void OpenRestockSuggestions()
    {
        if (!RequirePermission("STOCK", "Sipariş önerisi"))
            return;
        // Only active products with a positive threshold and stock at or below it are listed. The
        // suggestion is threshold minus stock, so it is zero when stock equals the threshold. Rows
        // are sorted by largest shortfall and capped at 2000.
        var suggestions = Db.Query(@"SELECT ad AS Urun, kategori AS Kategori, barkod AS Barkod,
                stok_milli AS StokMilli, kritik_stok_milli AS EsikMilli,
                CASE WHEN kritik_stok_milli > stok_milli THEN kritik_stok_milli - stok_milli ELSE 0 END AS OneriMilli
            FROM urunler WHERE aktif=1 AND kritik_stok_milli>0 AND stok_milli<=kritik_stok_milli
            ORDER BY (kritik_stok_milli-stok_milli) DESC,ad LIMIT 2000");
        var display = new DataTable();
        foreach (var c in new[]
                 {
                     "Ürün", "Kategori",
                     "Barkod",
                     "Sistem Stoğu",
                     "Kritik Eşik",
                     "Önerilen Tamamlama"
                 })
            display.Columns.Add(c, typeof(string));
        // Milli values are divided by 1000, so a threshold of 10000 and stock of 2500 give a
        // suggestion of 7500, shown as 7,500 in Turkish format.
        foreach (DataRow r in suggestions.Rows)
            display.Rows.Add(r["Urun"], r["Kategori"], r["Barkod"],
                (Convert.ToDecimal(r["StokMilli"]) / 1000m).ToString("N3", RetailTurkish),
                (Convert.ToDecimal(r["EsikMilli"]) / 1000m).ToString("N3", RetailTurkish),
                (Convert.ToDecimal(r["OneriMilli"]) / 1000m).ToString("N3", RetailTurkish));
        ShowRetailTable("Kritik Stok / Sipariş Önerisi", display,
            "Bilgilendirme amaçlı ihtiyaç listesi. Sipariş kaydı oluşturmaz, stoğu değiştirmez.", null);
    }

    void OpenChangedShelfLabels()
    {
        if (!RequirePermission("STOCK", "Raf etiketleri"))
            return;
        // For each product, only the log row with the highest id is kept, so each product appears
        // once with its latest price change.
        var changes = Db.Query(@"SELECT u.id AS UrunId,u.ad AS Urun,u.barkod AS Barkod,
                l.eski_kurus AS Eski,l.yeni_kurus AS Yeni,l.zaman AS Zaman
            FROM ralranor_fiyat_degisim_logu l JOIN urunler u ON u.id=l.urun_id
            WHERE l.id=(SELECT MAX(x.id) FROM ralranor_fiyat_degisim_logu x WHERE x.urun_id=l.urun_id)
            ORDER BY l.zaman DESC,l.id DESC LIMIT 2000");
        var display = new DataTable();
        foreach (var c in new[]
                 {
                     "Ürün ID", "Ürün",
                     "Barkod",
                     "Önceki Fiyat",
                     "Yeni Fiyat",
                     "Değişim Tarihi"
                 })
            display.Columns.Add(c, typeof(string));
        foreach (DataRow r in changes.Rows)
            display.Rows.Add(r["UrunId"], r["Urun"], r["Barkod"], Money(Convert.ToInt64(r["Eski"])),
                Money(Convert.ToInt64(r["Yeni"])), r["Zaman"]);
        // The last argument is a row action that receives a product id and opens the barcode label
        // dialog for it.
        ShowRetailTable("Fiyatı Değişen Raf Etiketleri", display,
            "Bu sürümden sonraki fiyat değişiklikleri izlenir. Etiket mevcut barkod tasarımında açılır; baskı onaylıdır.",
            id => ShowBarcodeLabelDialog(id));
    }

    void OpenRetailActivityHistory()
    {
        if (!AuthService.IsAdmin)
        {
            RalranorDialogs.Show(this, "Bu rapor yalnızca yöneticiye açıktır.", "RALRANOR | Bilgi",
                MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); return;
        }
        // Sales with no INSERT entry in the audit table are added as "Eski kayıt" rows, so every
        // sale shows up once. datetime() produces local YYYY-MM-DD HH:MM:SS text, so sorting that
        // text gives newest first. The result is capped at 2000 rows.
        var events = Db.Query(@"SELECT * FROM (
            SELECT datetime(zaman,'localtime') Zaman,kullanici Kullanici,tablo Tablo,islem Islem,
              kayit Kayit,neden Neden,onceki Onceki,sonraki Sonraki FROM ralranor_islem_gecmisi
            UNION ALL
            SELECT datetime(s.zaman,'localtime'),'Eski kayıt','satislar','SATIŞ',CAST(s.id AS TEXT),
              s.odeme || ' | ' || s.toplam_kurus || ' kuruş',NULL,NULL FROM satislar s
              WHERE NOT EXISTS(SELECT 1 FROM ralranor_islem_gecmisi a WHERE a.tablo='satislar' AND a.kayit=CAST(s.id AS TEXT) AND a.islem='INSERT')
            ) ORDER BY Zaman DESC LIMIT 2000");
        var display = ReportsService.TextTable(new[]
        {
            "Tarih", "Kullanıcı",
            "Alan", "İşlem",
            "Kayıt No",
            "Neden",
            "Önceki Değer",
            "Sonraki Değer"
        });
        // Table names, action codes and before and after values are turned into display text by
        // CommercialAudit.
        foreach (DataRow r in events.Rows)
            display.Rows.Add(r["Zaman"], r["Kullanici"], CommercialAudit.TableName(Convert.ToString(r["Tablo"]) ?? ""),
                CommercialAudit.ActionName(Convert.ToString(r["Islem"]) ?? ""), r["Kayit"], r["Neden"],
                CommercialAudit.Describe(r["Onceki"]), CommercialAudit.Describe(r["Sonraki"]));
        ShowRetailTable("Ayrıntılı İşlem Geçmişi", display,
            "Bu sürümden sonraki değişikliklerde kullanıcı, neden ve önceki/sonraki değerler birlikte kaydedilir. Eski kayıtlar ayrıca işaretlenir.",
            null);
    }

    void OpenDailyCashReconciliation()
    {
        if (!RequirePermission("REPORTS", "Gün sonu kasa kontrolü"))
            return;
        using var form = Modal("RALRANOR | Gün Sonu Kasa Mutabakatı", 710, 430);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(22) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 91));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 89));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label
        {
            Text = "GÜN SONU NAKİT KARŞILAŞTIRMA",
            Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 17f, FontStyle.Bold), ForeColor = Ink
        }, 0, 0);
        var date = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short, Width = 170
        };
        layout.Controls.Add(new FlowLayoutPanel
        { Dock = DockStyle.Fill, Controls = { new Label
        {
            Text = "Tarih:",
            AutoSize = true, Margin = new Padding(5, 10, 10, 0)
        }, date } }, 0, 1);
        var info = new Label
        {
            Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 12f, FontStyle.Bold), ForeColor = Ink
        };
        layout.Controls.Add(info, 0, 2);
        var counted = new NumericUpDown
        {
            DecimalPlaces = 2,
            Maximum = 9999999999M,
            ThousandsSeparator = true,
            Width = 190,
            Font = new Font(UiFonts.Family, 16f)
        };
        NumericEntryUx.SelectOnEnter(counted);
        layout.Controls.Add(new FlowLayoutPanel
        { Dock = DockStyle.Fill, Controls = { new Label
        {
            Text = "Sayılan nakit (₺):",
            AutoSize = true, Margin = new Padding(5, 12, 10, 0)
        }, counted } }, 0, 3);
        var balance = new Label
        {
            Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 14f, FontStyle.Bold), ForeColor = Ink
        };
        layout.Controls.Add(balance, 0, 4);
        // Shared by Refresh, which overwrites it on every call.
        decimal expected = 0;
        void Refresh()
        {
            var dayStart = date.Value.Date;
            var nextDay = dayStart.AddDays(1);
            // Sums the totals of cash sales whose local time falls in the chosen day, comparing
            // text in the same format. The start is inclusive and the next midnight exclusive.
            // Kuruş are divided by 100, so sales of 12500 and 7500 give 200.00.
            expected = Convert.ToDecimal(Db.Scalar(
                "SELECT COALESCE(SUM(toplam_kurus),0) FROM satislar WHERE odeme='NAKIT' AND datetime(zaman,'localtime') >= @start AND datetime(zaman,'localtime') < @end",
                new("@start", dayStart.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                new("@end", nextDay.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))), CultureInfo.InvariantCulture) / 100M;
            info.Text = string.Format(CultureInfo.InvariantCulture,
                _i18n.T("dialog.cashReconciliation.cashTotalFormat"), expected);
            // With 200.00 expected and 195.00 counted, the difference is -5.00, which selects the
            // shortage text and shows 5.00.
            decimal difference = counted.Value - expected;
            balance.Text = difference == 0 ? _i18n.T("dialog.cashReconciliation.balanced")
                : string.Format(CultureInfo.InvariantCulture,
                    difference > 0 ? _i18n.T("dialog.cashReconciliation.surplusFormat") : _i18n.T("dialog.cashReconciliation.shortFormat"),
                    Math.Abs(difference));
            balance.ForeColor = difference == 0 ? Sage : Rust;
        }
        date.ValueChanged += (_, _) => Refresh();
        counted.ValueChanged += (_, _) => Refresh();
        form.Controls.Add(layout);
        // Called once before the dialog opens so both labels show values straight away; after that
        // the two ValueChanged handlers run it, each time querying the database again.
        Refresh();
        form.ShowDialog(this);
    }

    void OpenBackupIntegrityCheck()
    {
        if (!AuthService.IsAdmin)
        {
            RalranorDialogs.Show(this, "Yedek doğrulama yalnızca yöneticiye açıktır.", "RALRANOR | Bilgi",
                MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); return;
        }
        using var dialog = new OpenFileDialog
        {
            Title = "Test alanında geri yüklenerek doğrulanacak yedeği seçin",
            Filter = "RALRANOR yedekleri|*.stsbackup;*.db|Parolalı tam yedek|*.stsbackup|Ticari SQLite yedeği|*.db",
            CheckFileExists = true,
            InitialDirectory = DataLocations.BackupDir
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The extension picks the route: .stsbackup files need a password and go to
            // FullSystemBackup.VerifyOnly, while any other file goes to
            // BackupVerification.VerifyCommercial.
            if (dialog.FileName.EndsWith(".stsbackup", StringComparison.OrdinalIgnoreCase))
            {
                string? password = RequestBackupPassword(false);
                // Cancelling the password prompt ends the check without any message.
                if (password is null)
                    return;
                FullSystemBackup.VerifyOnly(dialog.FileName, password);
            }
            else
                BackupVerification.VerifyCommercial(dialog.FileName);
            RalranorDialogs.Show(this,
                "Yedek ayrı test alanına geri yüklendi. Tablo ve kayıt içerikleri yedekle karşılaştırıldı; SQLite bütünlük ve ilişki kontrolleri geçti.\n\nAktif veriler değiştirilmedi.",
                "RALRANOR | Yedek Doğrulandı", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }
        catch (Exception ex)
        {
            // Any exception from either verification path is shown as a failure with its message.
            RalranorDialogs.Show(this, "Doğrulama başarısız: " + ex.Message, "RALRANOR | Yedek Kontrolü",
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
    }
    #endregion
}
