using System.Data;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm : Form
{
    private sealed partial class AlertsPage
    {
        /// <summary>
        /// Builds a two-column table of alerts the current user may see and binds it to the grid.
        /// Each section is added only when its permission check passes. Any exception goes to
        /// CenterError for the tab instead of propagating.
        /// </summary>
        internal void Load()
        {
            try
            {
                DataTable result = new DataTable();
                result.Columns.Add("Tür"); result.Columns.Add("Açıklama");
                // Stock and critical level are stored in thousandths, so they are divided by 1000
                // and shown with N3; for example stok_milli 2500 and kritik_stok_milli 3000
                // display as 2.500 / 3.000. A threshold of 0 never qualifies because of
                // kritik_stok_milli>0. The query returns at most 100 active products, by name.
                if (AuthService.Can("STOCK"))
                    foreach (DataRow row in Db.Query("SELECT ad, stok_milli, kritik_stok_milli FROM urunler\n                        WHERE aktif=1 AND kritik_stok_milli>0 AND stok_milli<=kritik_stok_milli ORDER BY ad LIMIT 100").Rows)
                        result.Rows.Add("Kritik Stok", $"{row["ad"]}: {(decimal)Convert.ToInt64(row["stok_milli"])/1000m:N3} / {(decimal)Convert.ToInt64(row["kritik_stok_milli"])/1000m:N3}");
                if (AuthService.IsAdmin)
                {
                    string dir = AutomaticBackup.Folder;
                    // A missing folder yields an empty array instead of an exception from
                    // GetFiles, so it falls into the no-backup row below.
                    string[] backups = Directory.Exists(dir) ? Directory.GetFiles(dir, "RALRANOR-Veresiye-*.db") : Array.Empty<string>();
                    if (backups.Length == 0) result.Rows.Add("Yedek", "Otomatik yedek bulunamadı; yedekleme ayarlarını kontrol edin.");
                    else { DateTime last = backups.Max(path => File.GetLastWriteTime(path)); if (last < DateTime.Now.AddDays(-1)) result.Rows.Add("Yedek", "Son otomatik yedek 24 saatten eski: " + last.ToString("dd.MM.yyyy HH:mm")); }
                    // The error row is checked separately from the age check, so a stale backup
                    // and a stored error can both appear.
                    if (!string.IsNullOrWhiteSpace(AutomaticBackup.LastError)) result.Rows.Add("Yedek Hatası", AutomaticBackup.LastError);
                }
                // A placeholder row keeps the grid from being empty. It also appears for users
                // with neither stock nor admin rights.
                if (result.Rows.Count == 0) result.Rows.Add("Bilgi", "Görüntüleme yetkinizde güncel kritik uyarı bulunamadı.");
                grid.DataSource = result;
            }
            catch (Exception ex) { MainForm.CenterError(tab, ex); }
        }

        internal void OnRefresh(object sender, EventArgs e)
        {
            Load();
        }
    }

    private sealed class SearchPage
    {
        public TextBox input;
        public DataGridView grid;
        public Label info;
        public TabPage tab;

        internal void OnSearchClick(object sender, EventArgs e)
        {
            Search();
        }

        internal void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); }
        }

        /// <summary>
        /// Runs up to three permission-gated lookups and merges them into one Tür/Numara/Açıklama
        /// table. Errors are shown through CenterError on the tab.
        /// </summary>
        internal void Search()
        {
            try
            {
                string term = input.Text.Trim();
                DataTable result = new DataTable();
                result.Columns.Add("Tür"); result.Columns.Add("Numara"); result.Columns.Add("Açıklama");
                // Terms shorter than two characters bind an empty table and return before the info
                // label is updated, so the label keeps its previous count.
                if (term.Length < 2) { grid.DataSource = result; return; }
                // Backslash is escaped first so the backslashes added for % and _ are not doubled
                // again; this matches the ESCAPE '\' clause in each query. Example: 10%_a becomes
                // 10\%\_a and then the pattern %10\%\_a%.
                string escaped = term.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
                string like = "%" + escaped + "%"; 
                // Each category is capped at 60 rows, and each permission gates only its own
                // category.
                if (AuthService.Can("CARİ"))
                    foreach (DataRow r in Db.Query("SELECT id, ad, telefon FROM cariler\n                        WHERE ad LIKE @q ESCAPE '\\' OR telefon LIKE @q ESCAPE '\\' ORDER BY ad LIMIT 60", ("@q", like)).Rows)
                        result.Rows.Add("Cari", r["id"], $"{r["ad"]}  {r["telefon"]}");
                if (AuthService.Can("STOCK"))
                    foreach (DataRow r in Db.Query("SELECT id, ad, barkod FROM urunler\n                        WHERE ad LIKE @q ESCAPE '\\' OR barkod LIKE @q ESCAPE '\\' OR kod LIKE @q ESCAPE '\\' ORDER BY ad LIMIT 60", ("@q", like)).Rows)
                        result.Rows.Add("Ürün", r["id"], $"{r["ad"]}  [{r["barkod"]}]");
                // Sale lookup runs only when the whole term parses as a long and matches an id
                // exactly. toplam_kurus is divided by 100, so 12550 shows as 125.50 TL.
                if (AuthService.Can("REPORTS") && long.TryParse(term, out long saleId))
                    foreach (DataRow r in Db.Query("SELECT id, zaman, toplam_kurus FROM satislar WHERE id=@id LIMIT 1", ("@id", saleId)).Rows)
                        result.Rows.Add("Satış", r["id"], $"{r["zaman"]}  {(decimal)Convert.ToInt64(r["toplam_kurus"])/100m:N2} TL");
                grid.DataSource = result;
                // The count covers all categories together, at most 60 + 60 + 1 = 121 rows.
                info.Text = $"{result.Rows.Count} sonuç (kategori başına en fazla 60).";
            }
            catch (Exception ex) { MainForm.CenterError(tab, ex); }
        }
    }

    private sealed class DayEndPage
    {
        public TextBox output;
        public DateTimePicker day;
        public TabPage tab;

        internal void OnRefreshClick(object sender, EventArgs e)
        {
            Build();
        }

        /// <summary>
        /// Produces a read-only day-end text for the picker's date. The same date is used as both
        /// start and end of the summary range.
        /// </summary>
        internal void Build()
        {
            if (!AuthService.Can("REPORTS")) { output.Text = "Rapor görüntüleme yetkisi gereklidir."; return; }
            try
            {
                ReportsService.Totals t = ReportsService.Summary(day.Value.Date, day.Value.Date);
                // checked makes an overflow throw; the catch below reports it instead of letting
                // the sum wrap.
                long payments = checked(t.Cash + t.Card + t.Credit);
                // Difference is net sales minus the three payment kinds. Example: Sales 10000,
                // Cash 6000, Card 3000, Credit 500 gives 500, which selects the warning sentence.
                long difference = t.Sales - payments;
                output.Text = $"GÜN SONU KONTROLÜ  |  {day.Value:dd.MM.yyyy}\r\n" +
                    "------------------------------------------------\r\n" +
                    "Net satış       : " + MainForm.Money(t.Sales) + "\r\n" +
                    "Nakit satış     : " + MainForm.Money(t.Cash) + "\r\n" +
                    "Kart satış      : " + MainForm.Money(t.Card) + "\r\n" +
                    "Veresiye satış  : " + MainForm.Money(t.Credit) + "\r\n" +
                    "Satış/ödeme farkı: " + MainForm.Money(difference) + "\r\n\r\n" +
                    "Kasa giriş      : " + MainForm.Money(t.CashIn) + "\r\n" +
                    "Kasa çıkış      : " + MainForm.Money(t.CashOut) + "\r\n" +
                    "Devir nakit     : " + MainForm.Money(t.OpeningCash) + "\r\n" +
                    "Hesaplanan kasa : " + MainForm.Money(t.ClosingCash) + "\r\n\r\n" +
                    (difference == 0 ? "Satış ve ödeme toplamları uyumlu.\r\n" : "UYARI: Satış ve ödeme toplamlarında fark var.\r\n") +
                    "\r\nNOT: İadelerin kasa hareketlerine yansıması mevcut\r\nrapor kurallarıyla hesaplanır. Fiili kasa sayımı\r\nyapılmadığı için fiziksel kasa mutabakatı değildir.\r\nVerilerde hiçbir değişiklik yapılmaz.";
            }
            catch (Exception ex) { MainForm.CenterError(tab, ex); }
        }

        internal void OnDayChanged(object sender, EventArgs e)
        {
            Build();
        }
    }

    private sealed class InstallCheckPage
    {
        public TextBox output;
        public TabPage tab;

        internal void OnRefreshClick(object sender, EventArgs e)
        {
            Build();
        }

        internal void Build()
        {
            // The check runs only for admins; everyone else gets a fixed message and no file
            // system access.
            if (!AuthService.IsAdmin) { output.Text = "Bu kontrol yalnızca yöneticiye açıktır."; return; }
            try
            {
                string app = AppContext.BaseDirectory;
                string layout = UpdaterLayout.Inspect(app);
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // The trailing separator stops a sibling folder from matching by prefix, and the
                // comparison ignores case. Example: with C:\Program Files, an app in C:\Program
                // Files (x86)\App is not matched, because the prefix tested is C:\Program Files\.
                bool insideProgramFiles = !string.IsNullOrWhiteSpace(programFiles) && app.StartsWith(programFiles.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                // Any() on EnumerateFiles stops at the first matching file. Only presence is
                // reported here, not age, unlike the alerts page.
                bool autoBackup = Directory.Exists(AutomaticBackup.Folder) && Directory.EnumerateFiles(AutomaticBackup.Folder, "RALRANOR-Veresiye-*.db").Any();
                output.Text = $"Kurulu sürüm: {typeof(MainForm).Assembly.GetName().Version}\r\n" +
                    $"Program klasörü: {app}\r\n" +
                    $"Veri klasörü: {Db.DataDir}\r\n" +
                    $"Güncelleyici: {layout}\r\n" +
                    $"Otomatik yedek: {(autoBackup ? "Dosya mevcut (geri yükleme testi yapılmalı)" : "Bulunamadı")}\r\n" +
                    $"Program Files: {(insideProgramFiles ? "Evet: veri yazma yolunu kontrol edin" : "Hayır")}\r\n\r\n" +
                    "Güvenli güncelleme: yalnızca mevcut imzalı paket\r\ndoğrulama akışıyla yapılmalıdır. Bu ekran dosya\r\nkopyalamaz, yedek silmez veya sürüm yüklemez.\r\nWindows kurulum/geri dönüş testi hâlâ gereklidir.";
            }
            catch (Exception ex) { MainForm.CenterError(tab, ex); }
        }

        internal void OnReload(object sender, EventArgs e)
        {
            Build();
        }
    }

    private sealed class DocumentPreview
    {
        public Form preview;
        public DataGridView grid;
        public DataTable table;
        public List<MainForm.PurchasePick> productOptions;
        public List<PurchaseInvoices.Line> items;
        public PurchaseDocumentImporter.Draft document;
        public TextBox invoiceNo;
        public DateTimePicker invoiceDate;
        public ComboBox suppliers;
        public Form owner;
        public Action refresh;

        internal void OnCancelClick(object sender, EventArgs e)
        {
            preview.Close();
        }

        internal void OnApplyClick(object sender, EventArgs e)
        {
            ApplyLines();
        }

        /// <summary>
        /// Turns the edited preview rows into purchase lines. Every row is validated before
        /// anything is appended, so one bad row leaves items unchanged. Any exception is shown on
        /// the preview, which stays open.
        /// </summary>
        internal void ApplyLines()
        {
            try
            {
                // EndEdit commits the cell being edited so its value reaches the DataTable before
                // the rows are read.
                grid.EndEdit();
                var result = new List<PurchaseInvoices.Line>();
                foreach (DataRow row in table.Rows)
                {
                    // A row without a matched stock product aborts the whole transfer and names
                    // the invoice product.
                    if (row["StokÜrün"] is DBNull) throw new InvalidOperationException("Eşleşmeyen stok ürünü var: " + row["FaturaÜrünü"]);
                    long productId = Convert.ToInt64(row["StokÜrün"]);
                    // The chosen id must be one of the offered product options; any other value is
                    // rejected.
                    if (!productOptions.Any(p => p.Id == productId)) throw new InvalidOperationException("Stok ürün eşleşmesini kontrol edin.");
                    decimal quantity = Convert.ToDecimal(row["Miktar"]), unit = Convert.ToDecimal(row["BirimNet"]); int vat = Convert.ToInt32(row["KDV"]);
                    // Quantity must be positive and prices non-negative. Both have upper bounds
                    // that keep the scaled long values well within range.
                    if (quantity <= 0 || quantity > 99999999 || unit < 0 || unit > 999999999) throw new InvalidOperationException("Miktar veya fiyat geçersiz.");
                    // Quantity is stored in thousandths with away-from-zero rounding: 1.2345
                    // becomes 1234.5, which rounds to 1235.
                    long qty = (long)decimal.Round(quantity*1000, 0, MidpointRounding.AwayFromZero); long price = MainForm.ToKurus(unit);
                    var line = new PurchaseInvoices.Line(productId, qty, price, vat); PurchaseInvoices.CalculateLine(line); result.Add(line);
                }
                if (result.Count == 0) throw new InvalidOperationException("Aktarılacak ürün yok.");
                // The 500-line limit counts lines already on the form plus the new ones.
                if (items.Count + result.Count > 500) throw new InvalidOperationException("Toplam 500 ürün satırı sınırı aşıldı.");
                // When lines already exist, answering No returns with the preview still open and
                // nothing added. A second confirmation follows in every case.
                if (items.Count > 0 && MessageBox.Show(preview, "Mevcut " + items.Count + " satır korunacak; " + result.Count + " belge satırı bunlara eklenecek. Devam edilsin mi?", "Aktarım", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (MessageBox.Show(preview, result.Count + " satır fatura girişine aktarılacak. Bu adım stok veya cari kaydı yapmaz.\n\nFaturadaki ürün/miktar/fiyat/KDV bilgilerini kontrol ettiniz mi?", "Son Kontrol", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Lines are appended only after both confirmations. Header fields are updated
                // after that.
                items.AddRange(result);
                // An empty invoice number or a missing date leaves the form's current value in
                // place.
                if (document.InvoiceNumber.Length>0) invoiceNo.Text=document.InvoiceNumber;
                if (document.Date.HasValue) invoiceDate.Value=document.Date.Value;
                if (document.Supplier.Length>0)
                {
                    int found=-1;
                    // A supplier matches only on the full name, ignoring case in the current
                    // culture; the first match wins.
                    for(int i=0;i<suppliers.Items.Count;i++) if(suppliers.Items[i] is MainForm.PurchasePick p && string.Equals(p.Name,document.Supplier,StringComparison.CurrentCultureIgnoreCase)){found=i;break;}
                    // With no match, SelectedIndex -1 clears the selection. The warning is shown
                    // on the owner form, and the transfer still completes.
                    suppliers.SelectedIndex=found; if(found<0) MessageBox.Show(owner,"Belgedeki tedarikçi eşleşmedi: "+document.Supplier+"\nKaydetmeden önce doğru tedarikçiyi seçin.","Tedarikçi Eşleştirme",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                }
                // The refresh callback redraws the entry form before the preview closes with OK.
                refresh(); preview.DialogResult=DialogResult.OK; preview.Close();
            }
            catch (Exception ex) { RalranorDialogs.Show(preview, "Satırlar aktarılmadı: " + ex.Message, "Belge Kontrolü", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    private sealed class PurchaseReport
    {
        public DateTimePicker from;
        public DateTimePicker to;
        public Form form;
        public ComboBox suppliers;
        public DataGridView grid;
        public Label summary;

        internal void OnListClick(object sender, EventArgs e)
        {
            LoadReport();
        }

        /// <summary>
        /// Lists purchase invoices for a date range and an optional supplier. It also totals net,
        /// VAT and gross in kuruş for the summary label. An inverted range only warns and returns
        /// without querying.
        /// </summary>
        internal void LoadReport()
        {
            if (from.Value.Date > to.Value.Date) { RalranorDialogs.Show(form, "Başlangıç tarihi bitiş tarihinden sonra olamaz.", "Alış Raporu", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                using var con = Db.Open(); using var cmd = con.CreateCommand();
                // BETWEEN includes both end dates. Durum becomes İade Edildi when any return row
                // references the invoice. With LIMIT 5000, the grid and the totals cover only the
                // listed rows.
                cmd.CommandText = @"SELECT f.id AS 'No', c.ad AS 'Tedarikçi', f.fatura_no AS 'Fatura No',
                    f.tarih AS 'Tarih', CASE WHEN f.odeme='PESIN' THEN 'Peşin' ELSE 'Vadeli' END AS 'Ödeme',
                    CASE WHEN EXISTS(SELECT 1 FROM ralranor_alis_iadeleri i WHERE i.fatura_id=f.id) THEN 'İade Edildi' ELSE 'Açık' END AS 'Durum',
                    f.net_kurus AS NetKurus, f.kdv_kurus AS KdvKurus, f.toplam_kurus AS ToplamKurus
                    FROM ralranor_alis_faturalari f JOIN cariler c ON c.id=f.tedarikci_id
                    WHERE f.tarih BETWEEN @from AND @to
                    AND (@supplier=0 OR f.tedarikci_id=@supplier)
                    ORDER BY f.tarih DESC,f.id DESC LIMIT 5000";
                // Invariant culture keeps the parameter text in yyyy-MM-dd whatever the UI culture
                // is.
                cmd.Parameters.AddWithValue("@from", from.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@to", to.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // With no supplier selected, or an item that is not a PurchasePick, 0 is bound,
                // which the @supplier=0 branch treats as all suppliers.
                cmd.Parameters.AddWithValue("@supplier", (suppliers.SelectedItem as MainForm.PurchasePick)?.Id ?? 0L);
                DataTable dt = new DataTable(); using (var r=cmd.ExecuteReader()) dt.Load(r);
                // Totals are summed in integer kuruş before formatting. checked turns an overflow
                // into an exception, which is reported by the catch.
                long net=0,vat=0,gross=0; foreach(DataRow row in dt.Rows){net=checked(net+Convert.ToInt64(row["NetKurus"]));vat=checked(vat+Convert.ToInt64(row["KdvKurus"]));gross=checked(gross+Convert.ToInt64(row["ToplamKurus"]));}
                // Each kuruş column is replaced by a formatted string column added at the end. The
                // money columns therefore end up after Durum in the order Net, KDV, Toplam.
                foreach (var c in new[]{("NetKurus","Net (₺)"),("KdvKurus","KDV (₺)"),("ToplamKurus","Toplam (₺)")}) {
                    string source=c.Item1,target=c.Item2; dt.Columns.Add(target,typeof(string));
                    foreach(DataRow row in dt.Rows) row[target]=MainForm.Money(Convert.ToInt64(row[source])); dt.Columns.Remove(source);
                }
                grid.DataSource=dt; summary.Text=$"Fatura: {dt.Rows.Count:N0}     Net: {MainForm.Money(net)}     KDV: {MainForm.Money(vat)}     Genel Toplam: {MainForm.Money(gross)}";
            }
            catch(Exception ex){RalranorDialogs.Show(form,"Rapor okunamadı: "+ex.Message,"Alış Raporu",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        }
    }

    private sealed partial class PurchaseEntry
    {
        public ComboBox suppliers;
        public ComboBox product;
        public Dictionary<string, long> barcodeLookup;
        public Dictionary<string, long> productNameLookup;
        public MainForm mainForm;
        public Form form;
        public DataTable productDt;
        public NumericUpDown unitPrice;
        public TextBox number;
        public DateTimePicker date;
        public List<PurchaseInvoices.Line> items;
        public Dictionary<long, string> nameLookup;
        public DataGridView linesGrid;
        public Label sum;
        public NumericUpDown quantity;
        public ComboBox vat;
        public ComboBox payment;

        /// <summary>
        /// An empty query succeeds only if a supplier is already selected. Otherwise the first
        /// supplier, in list order, whose name contains the query (case-insensitive, current
        /// culture) is selected.
        /// </summary>
        internal bool SelectSupplier(string query)
        {
            query=(query??"").Trim();
            if(query.Length==0) return suppliers.SelectedItem is MainForm.PurchasePick;
            for(int i=0;i<suppliers.Items.Count;i++) if(suppliers.Items[i] is MainForm.PurchasePick p && p.Name.Contains(query,StringComparison.CurrentCultureIgnoreCase)){suppliers.SelectedIndex=i;return true;}
            return false;
        }

        /// <summary>
        /// Resolution order is exact barcode, then exact name, then the first product whose name
        /// contains the query. A successful step also selects the item in the combo box.
        /// </summary>
        internal bool SelectProduct(string query, out MainForm.PurchasePick pick)
        {
            query = (query ?? "").Trim();
            pick = null;
            if (query.Length == 0) { pick = product.SelectedItem as MainForm.PurchasePick; return pick != null; }
            // Barkod okuyucu ürün adı yerine barkod gönderir; exact lookup yanlış ürün seçmek yerine doğru ürünü doğrudan bulur.
            if (barcodeLookup.TryGetValue(query, out long barcodeId))
            {
                pick = product.Items.OfType<MainForm.PurchasePick>().FirstOrDefault(x => x.Id == barcodeId);
                if (pick != null) { product.SelectedItem = pick; return true; }
            }
            // If a looked-up id has no item in the combo box, the code falls through to the next
            // step instead of failing.
            if (productNameLookup.TryGetValue(query, out long nameId))
            {
                pick = product.Items.OfType<MainForm.PurchasePick>().FirstOrDefault(x => x.Id == nameId);
                if (pick != null) { product.SelectedItem = pick; return true; }
            }
            // Substring matching takes the first item in list order, so a short query can pick an
            // unintended product.
            pick = product.Items.OfType<MainForm.PurchasePick>().FirstOrDefault(x => x.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase));
            if (pick != null) { product.SelectedItem = pick; return true; }
            return false;
        }

        internal void OnAddClick(object sender, EventArgs e)
        {
            AddLine();
        }

        internal void OnRemoveClick(object sender, EventArgs e)
        {
            RemoveLine();
        }

        internal void OnImportClick(object sender, EventArgs e)
        {
            ChooseDocument();
        }

        internal void OnFormDragDrop(object sender, DragEventArgs e)
        {
            // Only a single dropped file is imported; dropping several files does nothing.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths && paths.Length == 1) ImportDocument(paths[0]);
        }

        internal void OnGridDragDrop(object sender, DragEventArgs e)
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths && paths.Length == 1) ImportDocument(paths[0]);
        }

        internal void OnSaveClick(object sender, EventArgs e)
        {
            SaveInvoice();
        }

        internal void OnHistoryClick(object sender, EventArgs e)
        {
            mainForm.ShowPurchaseHistory(form);
        }

        internal void OnProductChanged(object sender, EventArgs e)
        {
            if (product.SelectedItem is not MainForm.PurchasePick picked) return;
            DataRow row = productDt.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToInt64(r["id"]) == picked.Id);
            // alis_kurus is divided by 100, so 150000 becomes 1500.00. It is capped at the
            // control's Maximum because NumericUpDown throws when Value exceeds it.
            if (row != null) unitPrice.Value = Math.Min(unitPrice.Maximum, (decimal)Convert.ToInt64(row["alis_kurus"]) / 100m);
        }

        internal void OnNumberEnter(object sender, EventArgs e)
        {
            number.SelectAll();
        }

        internal void OnNumberMouseUp(object sender, MouseEventArgs e)
        {
            number.SelectAll();
        }

        internal void OnSupplierEnter(object sender, EventArgs e)
        {
            // Selecting the whole text lets typing replace the current supplier name.
            suppliers.SelectionStart = 0;
            suppliers.SelectionLength = suppliers.Text.Length;
        }

        internal void OnProductEnter(object sender, EventArgs e)
        {
            product.SelectionStart = 0;
            product.SelectionLength = product.Text.Length;
        }

        internal void OnSupplierKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            if (!SelectSupplier(suppliers.Text)) RalranorDialogs.Show(form, "Tedarikçi bulunamadı: " + suppliers.Text, "Tedarikçi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        internal void OnProductKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            // Enter adds the line at once when a product is found. The out value is discarded
            // because the combo selection is already set.
            if (SelectProduct(product.Text, out _)) AddLine();
            else RalranorDialogs.Show(form, "Ürün / barkod bulunamadı: " + product.Text, "Ürün", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        internal void OnQuantityKeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus from quantity to unit price with the price text selected, for
            // keyboard-only entry.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; MainForm.SelectNumericText(unitPrice); unitPrice.Focus(); }
        }

        internal void OnUnitPriceKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddLine(); }
        }

        internal void OnVatKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddLine(); }
        }

        internal void OnHistoryMenuClick(object sender, EventArgs e)
        {
            mainForm.ShowPurchaseHistory(form);
        }

        internal void ChooseDocument()
        {
            // The same permission is checked again in ImportDocument, because the drag-drop
            // handlers call it without going through this method.
            if (!mainForm.RequirePermission("PURCHASE_IMPORT", "Fatura PDF/XML aktarma")) return;
            using var d = new OpenFileDialog { Filter = "Fatura belgeleri (*.xml;*.pdf)|*.xml;*.pdf|UBL XML (*.xml)|*.xml|PDF (*.pdf)|*.pdf", Title = "Alış faturası PDF / XML belgesini seç", CheckFileExists = true, Multiselect = false };
            if (d.ShowDialog(form) == DialogResult.OK) ImportDocument(d.FileName);
        }

        internal void ImportDocument(string path)
        {
            if (!mainForm.RequirePermission("PURCHASE_IMPORT", "Fatura PDF/XML aktarma")) return;
            // Hands over this form's own controls, the items list it displays, and RefreshLines as
            // the redraw callback.
            mainForm.PreviewPurchaseDocument(path, form, suppliers, number, date, items, RefreshLines);
        }

        internal void RefreshLines()
        {
            var dt=new DataTable(); dt.Columns.Add("Ürün"); dt.Columns.Add("Miktar"); dt.Columns.Add("Birim Net"); dt.Columns.Add("KDV %"); dt.Columns.Add("Toplam");
            // Quantity is kept in thousandths, so 1500 shows as 1.500. A product id missing from
            // nameLookup shows as Ürün # followed by the id.
            foreach(var line in items){var t=PurchaseInvoices.CalculateLine(line);dt.Rows.Add(nameLookup.GetValueOrDefault(line.ProductId,"Ürün #"+line.ProductId),((decimal)line.QuantityMilli/1000).ToString("N3"),MainForm.Money(line.UnitNetKurus),line.VatPercent,MainForm.Money(t.Gross));}
            linesGrid.DataSource=dt;
            // Footer totals are recomputed over all lines on each refresh.
            var ht=PurchaseInvoices.Calculate(items);sum.Text="Net: "+MainForm.Money(ht.Net)+"     KDV: "+MainForm.Money(ht.Vat)+"     Genel Toplam: "+MainForm.Money(ht.Gross);
        }
    }
}
