/*
 * Manages account cards and their ledger movements on the main form: saving and deleting accounts,
 * posting debit and credit movements, linking past movements to the cash desk, reversing
 * movements, and showing statements, plus backup and restore. The shared field selectedId
 * identifies the account being worked on, and most handlers end by reloading the account list and
 * the movement grid so the screen matches the database. Amounts are handled as integer kuruş. In
 * every balance query, BORC and ODEME add to the balance and all other codes subtract from it. The
 * handlers that read or change data run inside Safe.
 */
using System.Data;
using System.Drawing;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// With an account selected, this updates that row. Otherwise it inserts a new row and makes it
    /// the selection. Name, address and notes are upper-cased with the tr-TR culture, so a dotted
    /// "i" becomes "İ". The phone number is only trimmed.
    /// </summary>
    private void SaveCari()
    {
        Safe(() =>
        {
            // Both the CARİ and the COLLECTION permission are needed. If either check fails,
            // nothing is written.
            if (!RequirePermission("CARİ", "Cari kaydı") || !RequirePermission("COLLECTION", "Cari kaydı")) return;
            if (string.IsNullOrWhiteSpace(ad.Text)) { RalranorDialogs.Show("Cari adı zorunludur.", "RALRANOR | Bilgi"); return; }
            if (selectedId.HasValue)
                Db.Execute("UPDATE cariler SET ad=@a, telefon=@t, adres=@d, notlar=@n WHERE id=@id",
                    ("@a", ad.Text.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"))), ("@t", tel.Text.Trim()), ("@d", adres.Text.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"))),
                    ("@n", not.Text.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"))), ("@id", selectedId.Value));
            else
            {
                Db.Execute("INSERT INTO cariler(ad,telefon,adres,notlar) VALUES(@a,@t,@d,@n)",
                    ("@a", ad.Text.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"))), ("@t", tel.Text.Trim()), ("@d", adres.Text.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"))),
                    ("@n", not.Text.Trim().ToUpper(new System.Globalization.CultureInfo("tr-TR"))));
                // Reads the highest id right after the insert, so the row just added becomes
                // selectedId and a second save updates it instead of inserting again.
                selectedId = Convert.ToInt32(Db.Query("SELECT MAX(id) AS id FROM cariler").Rows[0]["id"]);
            }
            // Reloads the list so the saved account appears with its upper-cased values.
            LoadCariler();
        });
    }

    private void DeleteCari()
    {
        Safe(() =>
        {
            if (!RequirePermission("CARİ", "Cari silme") || !RequirePermission("COLLECTION", "Cari silme")) return;
            // Deletion needs both a selected account and a current grid row with an ID.
            if (!selectedId.HasValue || cariler.CurrentRow?.Cells["ID"].Value is null) return;

            var deletingId = selectedId.Value;
            // If the highlighted grid row is not the selected account, the method stops without
            // deleting anything.
            if (Convert.ToInt32(cariler.CurrentRow.Cells["ID"].Value) != deletingId) return;

            var kayit = Db.Query("SELECT ad FROM cariler WHERE id=@id", ("@id", deletingId));
            if (kayit.Rows.Count != 1) return;
            var cariAdi = kayit.Rows[0]["ad"].ToString() ?? "";

            // Returns the account row only when no movements, sales, purchase invoices or purchase
            // returns refer to it. One row therefore means the account has no history.
            var guvenliSilinebilir = Db.Query(@"SELECT id FROM cariler WHERE id=@id AND NOT EXISTS (SELECT 1 FROM hareketler WHERE cari_id=@id)
            AND NOT EXISTS (SELECT 1 FROM satislar WHERE cari_id=@id)
            AND NOT EXISTS (SELECT 1 FROM ralranor_alis_faturalari WHERE tedarikci_id=@id)
            AND NOT EXISTS (SELECT 1 FROM ralranor_alis_iadeleri WHERE tedarikci_id=@id)", ("@id", deletingId));

            // Any history blocks deletion, whatever the balance.
            if (guvenliSilinebilir.Rows.Count != 1)
            {
                RalranorDialogs.Show(this,
                    "Bu carinin işlem geçmişi var. Bakiye sıfır olsa bile cari silinemez.",
                    "RALRANOR | Bilgi");
                return;
            }

            var onay = RalranorActionConfirmDialog.Confirm(this,
                "CARİ HESAP SİLİNECEK",
                cariAdi + " cari kartı kalıcı olarak silinecek.\n\nDevam edilsin mi?",
                "Evet, Cariyi Sil", destructive: true);

            if (!onay)
                return;

            // The DELETE repeats the same NOT EXISTS guard. History created while the confirmation
            // dialog was open still prevents the delete, and ExecuteNonQuery then reports 0 rows.
            using (var con = Db.Open())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"DELETE FROM cariler WHERE id=@id AND NOT EXISTS (SELECT 1 FROM hareketler WHERE cari_id=@id)
            AND NOT EXISTS (SELECT 1 FROM satislar WHERE cari_id=@id)
            AND NOT EXISTS (SELECT 1 FROM ralranor_alis_faturalari WHERE tedarikci_id=@id)
            AND NOT EXISTS (SELECT 1 FROM ralranor_alis_iadeleri WHERE tedarikci_id=@id)";
                cmd.Parameters.AddWithValue("@id", deletingId);
                if (cmd.ExecuteNonQuery() != 1)
                {
                    RalranorDialogs.Show(this,
                        "Cari bulunamadı veya işlem geçmişi oluştu. Silme yapılmadı.",
                        "RALRANOR | Bilgi");
                    return;
                }
            }

            // The operation is recorded only after exactly one row was removed.
            AuthService.TryRecordOperation("CARI_SIL", "Cari ID: " + deletingId);
            NewCari();
            LoadCariler();
            RefreshModernCariDetails();
        });
    }

    /// <summary>
    /// Posts one ledger movement for the selected account after showing the user the balance before
    /// and after it.
    /// </summary>
    private void AddHareket()
    {
        Safe(() =>
        {
            if (!RequirePermission("COLLECTION", "Borç ve tahsilat")) return;
            if (!selectedId.HasValue) { RalranorDialogs.Show("Önce bir cari seçin ve kaydedin.", "RALRANOR | Bilgi"); return; }
            if (tutar.Value <= 0)
            {
                RalranorDialogs.Show("Tutar sıfırdan büyük olmalıdır.", "RALRANOR | Bilgi");
                tutar.Focus();
                return;
            }
            // The position of each item in the tur combo box must match this array: 0 BORC, 1
            // ALACAK, 2 TAHSILAT, 3 ODEME. An index outside the array returns silently.
            var kodlar = new[] { "BORC", "ALACAK", "TAHSILAT", "ODEME" };
            if (tur.SelectedIndex < 0 || tur.SelectedIndex >= kodlar.Length) return;
            var kod = kodlar[tur.SelectedIndex];
            var cariId = selectedId.Value;
            var tutarTl = tutar.Value;
            var tarihDeger = tarih.Value.Date;
            var aciklamaMetin = aciklama.Text.Trim();

            var cariKaydi = Db.Query("SELECT ad FROM cariler WHERE id=@id", ("@id", cariId));
            if (cariKaydi.Rows.Count == 0) throw new InvalidOperationException("Cari kayıt bulunamadı.");
            var cariAdi = cariKaydi.Rows[0]["ad"].ToString() ?? "";
            // Gives the current balance over all dates. For example, BORC 15000 and TAHSILAT 5000
            // give 15000 − 5000 = 10000 kuruş.
            var eskiBakiye = Convert.ToInt64(Db.Query("SELECT COALESCE(SUM(CASE WHEN tur IN ('BORC','ODEME')\n            THEN tutar_kurus ELSE -tutar_kurus END),0) AS toplam\n            FROM hareketler WHERE cari_id=@id", ("@id", cariId)).Rows[0]["toplam"]);
            var hareketKurus = Signed(kod, ToKurus(tutarTl));
            // checked makes an overflowing sum throw instead of wrapping to a wrong balance.
            var yeniBakiye = checked(eskiBakiye + hareketKurus);

            // Uses the form that holds the amount box as the owner, which may be a detail window,
            // so the confirmation opens above it. Otherwise the main form is the owner.
            var confirmOwner = tutar.FindForm() ?? this;
            // Returns whether to proceed. Through out parameters it also returns whether to book
            // the amount as cash and an optional instalment due date.
            var kasaBaglansin = CariMovementConfirmation.Confirm(
                confirmOwner, cariAdi, TypeName(kod), kod, tutarTl, tarihDeger, aciklamaMetin,
                BalanceText(eskiBakiye), BalanceText(yeniBakiye), out var nakitKasayaBaglansin, out var taksitVadeTarihi);
            if (!kasaBaglansin)
                return;

            // Re-check permission after the confirmation dialog.
            if (!RequirePermission("COLLECTION", "Borç ve tahsilat")) return;

            // The three branches exclude each other. This method inserts into hareketler itself
            // only in the last branch; cash entries go through ReportsService and debts with a due
            // date go through DebtReminders.
            if (nakitKasayaBaglansin)
            {
                var kasaAciklama = aciklamaMetin;
                // An empty description gets a default. Only TAHSILAT counts as cash coming in; any
                // other code is booked as cash going out.
                if (string.IsNullOrWhiteSpace(kasaAciklama))
                    kasaAciklama = kod == "TAHSILAT" ? "Cari nakit tahsilatı" : "Cariye nakit ödeme";
                var girdi = kod == "TAHSILAT";
                ReportsService.AddCash(tarihDeger, girdi, tutarTl, kasaAciklama, cariId, true);
            }
            else if (kod == "BORC" && taksitVadeTarihi.HasValue)
            {
                DebtReminders.AddDebt(cariId, tarihDeger, ToKurus(tutarTl), aciklamaMetin, taksitVadeTarihi.Value);
            }
            else
            {
                // The date is stored as yyyy-MM-dd in the invariant culture. Text comparisons in
                // BETWEEN and < then follow calendar order.
                Db.Execute("INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama) VALUES(@id,@t,@k,@v,@a)",
                    ("@id", cariId), ("@t", tarihDeger.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)), ("@k", kod),
                    ("@v", ToKurus(tutarTl)), ("@a", aciklamaMetin));
            }
            // Clears the inputs only after a successful post, so a cancelled dialog keeps what the
            // user typed.
            tutar.Value = 0;
            aciklama.Clear();
            LoadCariler();
            LoadHareketler();
            RefreshReminderBadge();
            MovementNotice(kod == "BORC" ? "Borçlandırıldı" : kod == "TAHSILAT" ? "Tahsilat kaydedildi" : "İşlem kaydedildi");
        });
    }

    /// <summary>
    /// Creates a cash-desk entry for a TAHSILAT or ODEME movement that already exists. This is for
    /// administrators only.
    /// </summary>
    private void LinkExistingCashMovement()
    {
        Safe(() =>
        {
            AuthService.RequireAdmin();
            if (!selectedId.HasValue || hareketler.CurrentRow?.Cells["ID"].Value is null)
            {
                RalranorDialogs.Show(this, "Önce cari ekstresinden nakit tahsilat/ödeme satırını seçin.", "RALRANOR | Bilgi");
                return;
            }
            var hareketId = Convert.ToInt64(hareketler.CurrentRow.Cells["ID"].Value);
            // Filtering on cari_id as well ensures the chosen row belongs to the selected account.
            var hareket = Db.Query(@"SELECT tarih,tur,tutar_kurus FROM hareketler
            WHERE id=@id AND cari_id=@c", ("@id", hareketId), ("@c", selectedId.Value));
            if (hareket.Rows.Count == 0) throw new InvalidOperationException("Cari hareketi bulunamadı.");
            var tur = hareket.Rows[0]["tur"].ToString() ?? "";
            if (tur != "TAHSILAT" && tur != "ODEME")
            {
                RalranorDialogs.Show(this, "Yalnızca tahsilat veya ödeme hareketleri nakit kasaya bağlanabilir.", "RALRANOR | Bilgi");
                return;
            }
            // A kasa_hareketleri row with kaynak_tur 'CARI' and this movement's id means the
            // movement is already linked, so a second cash entry is refused.
            if (Convert.ToInt64(Db.Query("SELECT COUNT(*) AS adet FROM kasa_hareketleri WHERE kaynak_tur='CARI' AND kaynak_id=@id",
                ("@id", hareketId)).Rows[0]["adet"]) > 0)
            {
                RalranorDialogs.Show(this, "Bu hareket zaten kasaya bağlı. İkinci kayıt oluşturulmadı.", "RALRANOR | Bilgi");
                return;
            }
            var tarihText = hareket.Rows[0]["tarih"].ToString() ?? "";
            var tutar = Convert.ToInt64(hareket.Rows[0]["tutar_kurus"]);
            // TAHSILAT is entered as cash in (GİRİŞ), ODEME as cash out (ÇIKIŞ).
            var islem = tur == "TAHSILAT" ? "GİRİŞ" : "ÇIKIŞ";
            // Button2 makes "No" the default, so pressing Enter does not create a cash entry.
            var onay = RalranorDialogs.Show(this,
                tarihText + " tarihli " + Money(tutar) + " cari hareketi için kasaya nakit " + islem + " kaydı oluşturulsun mu?\n\n" +
                "SADECE GERÇEKTEN NAKİT işlem yapıldıysa onaylayın.\nBu tutarı kasaya daha önce manuel girdiyseniz tekrar eklemeyin.\nCari bakiyesi ikinci kez değiştirilmeyecek.",
                "Önceki Tahsilatı Kasaya Bağla", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (onay != DialogResult.Yes) return;
            ReportsService.LinkExistingCashMovement(hareketId, selectedId.Value);
            LoadCariler();
            LoadHareketler();
            RalranorDialogs.Show(this, "Nakit kasa bağlantısı oluşturuldu. Raporlar → Kasa Raporu bölümünde tarihi kontrol edin.",
                "Kasa Kaydı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }

    /// <summary>
    /// Nothing is removed here. Unless the movement is protected, CommercialLedger writes a
    /// reversing movement with the reason the user gives.
    /// </summary>
    private void DeleteHareket()
    {
        Safe(() =>
        {
            if (!RequirePermission("COLLECTION", "Cari ters işlem")) return;
            if (!selectedId.HasValue || hareketler.CurrentRow?.Cells["ID"].Value is null) return;
            var id = Convert.ToInt32(hareketler.CurrentRow.Cells["ID"].Value);
            if (CommercialLedger.IsProtectedMovement(id))
            {
                RalranorDialogs.Show(this, "Satışa, iadeye veya önceki ters işleme bağlı hareket değiştirilemez. Satış düzeltmesi için Ürün / Tam İade ekranını kullanın.",
                    "Korumalı Hareket");
                return;
            }
            // The reason prompt opens over the detail dialog while that dialog is visible,
            // otherwise over the main form.
            var sebep = RequestReversalReason(detailDialog is { Visible: true } ? detailDialog : this,
                "Seçili cari hareketi için ters işlem oluşturulacak.");
            // A null reason means the user cancelled.
            if (sebep is null) return;
            CommercialLedger.ReverseCustomer(id, selectedId.Value, sebep);
            // The account id is saved before LoadCariler and put back afterwards, so
            // LoadHareketler shows the same account.
            var keep = selectedId.Value;
            LoadCariler();
            selectedId = keep;
            LoadHareketler();
        });
    }

    /// <summary>
    /// Fills the statement grid for the selected account and the from–to range, then shows the
    /// account's overall balance.
    /// </summary>
    private void LoadHareketler()
    {
        Safe(() =>
        {
            if (!selectedId.HasValue) return;
            // Rows come oldest first, ordered by date and then id, so the running balance can be
            // built up one row at a time.
            var source = Db.Query(@"SELECT id AS ID, tarih AS Tarih, tur AS Kod, aciklama AS Açıklama, tutar_kurus AS Kurus
FROM hareketler WHERE cari_id=@id AND tarih BETWEEN @f AND @t ORDER BY tarih, id",
                ("@id", selectedId.Value), ("@f", from.Value.ToString("yyyy-MM-dd")), ("@t", to.Value.ToString("yyyy-MM-dd")));
            var shown = new DataTable();
            shown.Columns.Add("ID", typeof(int)); shown.Columns.Add("Tarih"); shown.Columns.Add("İşlem"); shown.Columns.Add("Açıklama"); shown.Columns.Add("Borç"); shown.Columns.Add("Alacak"); shown.Columns.Add("Bakiye");
            // The opening balance sums every movement before the from date. For example, an
            // opening of 10000, then BORC 5000 gives 15000, then TAHSILAT 3000 gives 12000.
            var start = Convert.ToInt64(Db.Query("SELECT COALESCE(SUM(CASE WHEN tur IN ('BORC','ODEME') THEN tutar_kurus ELSE -tutar_kurus END),0) AS t\nFROM hareketler WHERE cari_id=@id AND tarih < @f", ("@id", selectedId.Value), ("@f", from.Value.ToString("yyyy-MM-dd"))).Rows[0]["t"]);
            foreach (DataRow r in source.Rows)
            {
                var code = r["Kod"].ToString()!; var kurus = Convert.ToInt64(r["Kurus"]);
                var signed = Signed(code, kurus); start += signed;
                // The unsigned amount goes into Borç when the signed value is positive and into
                // Alacak when it is negative. Bakiye shows the running total so far.
                shown.Rows.Add(r["ID"], r["Tarih"], TypeName(code), r["Açıklama"], signed > 0 ? Money(kurus) : "", signed < 0 ? Money(kurus) : "", Money(start));
            }
            // The rows are copied in reverse so the newest appears on top, while each row keeps
            // the balance worked out in date order.
            var ordered = shown.Clone();
            foreach (var item in shown.AsEnumerable().Reverse()) ordered.ImportRow(item);
            hareketler.DataSource = ordered;
            hareketler.ClearSelection();
            if (hareketler.Columns.Contains("ID")) hareketler.Columns["ID"]!.Visible = false;
            if (!hareketler.IsDisposed && hareketler.Columns.Contains("Açıklama")) { var aciklamaC = hareketler.Columns["Açıklama"]; if (aciklamaC is not null) { aciklamaC.FillWeight = 270; aciklamaC.DefaultCellStyle.WrapMode = DataGridViewTriState.True; } }
            foreach (var c in new[] { "Tarih", "İşlem", "Borç", "Alacak", "Bakiye" }) if (hareketler.Columns.Contains(c)) hareketler.Columns[c].FillWeight = c == "İşlem" ? 85 : 75;
            // This total covers all dates, not just the range, so the balance labels do not change
            // when the statement range changes.
            var bakiye = Convert.ToInt64(Db.Query("SELECT COALESCE(SUM(CASE WHEN tur IN ('BORC','ODEME') THEN tutar_kurus ELSE -tutar_kurus END),0) AS t FROM hareketler WHERE cari_id=@id", ("@id", selectedId.Value)).Rows[0]["t"]);
            balance.Text = Money(Math.Abs(bakiye));
            var tedarikci = PurchaseInvoices.TypeOf(selectedId.Value) == "TEDARIKCI";
            // Supplier accounts use supplier wording. A positive balance is shown as owed by the
            // supplier and a negative one as owed to the supplier.
            detailBalanceDirection.Text = tedarikci
                ? bakiye > 0 ? "Tedarikçiden Alacak" : bakiye < 0 ? "Tedarikçiye Borç" : "Bakiye"
                : bakiye > 0 ? "Alacak" : bakiye < 0 ? "Borç" : "Bakiye";
            detailBalanceAmount.Text = Money(Math.Abs(bakiye));
            // Negative balances are shown in red. Zero and positive ones are blue here; only the
            // balance label uses Ink for zero.
            detailBalanceAmount.ForeColor = bakiye < 0 ? Red : Blue;
            detailBalanceDirection.ForeColor = bakiye < 0 ? Red : Blue;
            FitBalanceFont(detailBalanceAmount, 27);
            RefreshHomeCustomerOverview();
            balance.ForeColor = bakiye < 0 ? Red : bakiye > 0 ? Blue : Ink;
        });
    }

    /// <summary>
    /// Opens a modal window with three buttons: create a backup, restore from a file, and check the
    /// latest automatic snapshot.
    /// </summary>
    private void ShowBackupCenter()
    {
        using var d = Modal("RALRANOR Veresiye | Yedekleme ve Geri Yükleme", 680, 365);
        var p = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 3 };
        p.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        p.RowStyles.Add(new RowStyle(SizeType.Absolute, 95));
        p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        p.Controls.Add(new Label { Text = "YEDEKLEME ve GERİ YÜKLEME", Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 17, FontStyle.Bold), ForeColor = Ink }, 0, 0);
        var a = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        a.AutoScroll = true;
        a.Controls.Add(Action("↓ Yedek Dosyası Oluştur", Green, (_, _) => Backup(), 220));
        a.Controls.Add(Action("↻ Dosyadan Geri Yükle", Blue, (_, _) => Restore(), 215));
        a.Controls.Add(Action("✓ Son Otomatik Yedeği Doğrula", Ink, (_, _) => VerifyLatestAutomaticSnapshot(), 235));
        p.Controls.Add(a, 0, 1);
        p.Controls.Add(new Label { Text = "Bu .db yedeği yalnızca cari, satış, stok ve kasa verilerini içerir. Kullanıcılar için Ayarlar > Tam Sistem Yedeği (.stsbackup) kullanın. Otomatik açılış/kapanış yedekleri Yedekler\\OtomatikYedekler klasörüne kaydedilir. Geri yükleme öncesi güvenlik yedeği ayrı tutulur.", Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 10) }, 0, 2);
        d.Controls.Add(p); d.ShowDialog(this);
    }

    private void Backup()
    {
        Safe(() =>
        {
            AuthService.RequireAdmin();
            BackupLocation.RequireAvailable();
            // The file name includes the current date and time down to the second, so repeated
            // backups do not overwrite each other.
            using var d = new SaveFileDialog { Filter = "SQLite yedek (*.db)|*.db", InitialDirectory = BackupLocation.RequireAvailable(), DefaultExt = "db", AddExtension = true, FileName = "RALRANOR-Veresiye-Yedek-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".db" };
            if (d.ShowDialog(this) != DialogResult.OK)
                return;

            // Full paths are compared without regard to case, so the live database cannot be
            // chosen as the backup target.
            if (Path.GetFullPath(d.FileName).Equals(Path.GetFullPath(Db.DbPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Yedek dosyası aktif veritabanıyla aynı olamaz.");

            Db.Backup(d.FileName);
            RalranorDialogs.Show("Yedek oluşturuldu. Dosyayı ayrıca güvenli bir konumda saklayın.", "RALRANOR | Bilgi");
        });
    }

    private void Restore()
    {
        Safe(() =>
        {
            AuthService.RequireAdmin();
            using var d = new OpenFileDialog
            {
                Title = "RALRANOR Veresiye - Geri yüklenecek yedek dosyasını seçin",
                InitialDirectory = BackupLocation.RestoreStartFolder(),
                Filter = "RALRANOR SQLite Yedekleri (*.db)|*.db|Tüm Dosyalar (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false,
                RestoreDirectory = true
            };
            if (d.ShowDialog(this) != DialogResult.OK)
                return;

            if (Path.GetFullPath(d.FileName).Equals(Path.GetFullPath(Db.DbPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Çalışan veritabanı yedek dosyası olarak seçilemez.");

            // The file is checked before the user confirms, so an invalid backup is rejected
            // before any warning appears.
            Db.VerifyBackup(d.FileName);

            var mesaj = "Seçilen dosya: " + Path.GetFileName(d.FileName)
                + "\n\nMevcut cari, stok, satış ve kasa kayıtlarının tamamı bu yedekle değiştirilecek.\nÖnce otomatik güvenlik yedeği alınacak. İşleme devam edilsin mi?";
            var onay = RalranorDialogs.Show(this, mesaj, "RALRANOR Veresiye | Yedekten Geri Yükle",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            if (onay != DialogResult.Yes)
                return;

            // RestoreBackup returns the location of the safety copy taken before the restore, and
            // that path is shown to the user.
            var eskiYedek = Db.RestoreBackup(d.FileName);
            // After a restore the basket, the selection and every list are reset or reloaded,
            // because they refer to the data that was replaced.
            basket.Clear();
            RefreshBasket();
            selectedId = null;
            LoadCariler();
            LoadProducts();
            LoadHareketler();
            UpdateCompanyHeader();
            RalranorDialogs.Show(this,
                "Geri yükleme tamamlandı.\n\nİşlem öncesi güvenlik kopyası:\n" + eskiYedek,
                "RALRANOR Veresiye | Başarılı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }

    /// <summary>
    /// Makes a statement for the selected account and date range, either as a PDF file or as a
    /// print preview.
    /// </summary>
    private void PrintStatement()
    {
        Safe(() =>
        {
            if (!RequirePermission("REPORTS", "Cari ekstresi yazdırma")) return;
            if (!selectedId.HasValue) { RalranorDialogs.Show(this, "Önce cari seçin.", "RALRANOR | Bilgi"); return; }
            var tarihBaslangic = from.Value.Date;
            var tarihBitis = to.Value.Date;
            // A range that starts after it ends is rejected before any query runs.
            if (tarihBaslangic > tarihBitis) { RalranorDialogs.Show(this, "Başlangıç tarihi bitiş tarihinden sonra olamaz.", "RALRANOR | Bilgi"); return; }
            var cariId = selectedId.Value;
            var info = Db.Query("SELECT ad,telefon,adres FROM cariler WHERE id=@id", ("@id", cariId));
            if (info.Rows.Count == 0) throw new InvalidOperationException("Cari kayıt bulunamadı.");
            var rows = Db.Query(@"SELECT tarih,tur,tutar_kurus,aciklama
            FROM hareketler WHERE cari_id=@id AND tarih BETWEEN @f AND @t ORDER BY tarih,id",
                ("@id", cariId), ("@f", tarihBaslangic.ToString("yyyy-MM-dd")), ("@t", tarihBitis.ToString("yyyy-MM-dd")));
            // The carried-over balance uses the same sign rule as the grid, limited to dates
            // before the start of the range.
            var previousBalance = Db.Query(@"SELECT COALESCE(SUM(CASE WHEN tur IN ('BORC','ODEME')
            THEN tutar_kurus ELSE -tutar_kurus END),0) AS toplam
            FROM hareketler WHERE cari_id=@id AND tarih < @f", ("@id", cariId), ("@f", tarihBaslangic.ToString("yyyy-MM-dd"))).Rows[0]["toplam"];
            // Evet saves the statement as a PDF file the user names; Hayır opens the print preview.
            if (RalranorDialogs.Show(this, "Ekstre PDF dosyası olarak kaydedilsin mi?\n\nHayır: yazdırma önizlemesi açılır.", "RALRANOR | Cari Ekstre", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                // The suggested file name contains the account id and both dates, for example
                // RALRANOR-Cari-Ekstre-7-20240101-20240131.pdf.
                using var save = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", DefaultExt = "pdf", AddExtension = true, FileName = $"RALRANOR-Cari-Ekstre-{cariId}-{tarihBaslangic:yyyyMMdd}-{tarihBitis:yyyyMMdd}.pdf" };
                if (save.ShowDialog(this) != DialogResult.OK) return;
                StatementPdfExporter.Write(save.FileName, info.Rows[0]["ad"].ToString() ?? "", info.Rows[0]["telefon"].ToString() ?? "", tarihBaslangic, tarihBitis, Convert.ToInt64(previousBalance), rows);
                RalranorDialogs.Show(this, "Ekstre PDF olarak kaydedildi:\n" + save.FileName, "RALRANOR | Cari Ekstre");
                return;
            }
            // The company name comes from the "firma" setting, with a built-in default. This
            // branch is reached only when the user declines the PDF option.
            using var report = new CariStatementReport(GetSetting("firma", "RALRANOR VERESİYE"),
                info.Rows[0]["ad"].ToString() ?? "", info.Rows[0]["telefon"].ToString() ?? "", info.Rows[0]["adres"].ToString() ?? "",
                tarihBaslangic, tarihBitis, Convert.ToInt64(previousBalance), rows);
            report.ShowPreview(this);
        });
    }
}
