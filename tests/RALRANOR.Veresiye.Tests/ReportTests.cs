/*
 * Checks the report centre and its related windows against one small data set. MakeData writes
 * products, three sales, a partial refund and two drawer entries through the app's own services.
 * Each test then opens a report card from the main window and reads the DataTable behind the first
 * grid, together with the texts shown. OpenCard passes every window that opens to a callback,
 * which either reads the window and returns a result to close it, or returns null and drives it
 * later through BeginInvoke. Money shows as formatted ₺ text and quantities as three-decimal
 * numbers.
 */
using System.Data;
using System.Drawing.Printing;
using System.IO.Compression;

namespace RALRANOR.Veresiye.Tests;

/// <summary>
/// Shares the xUnit "data" collection, so these tests do not run in parallel with others that use
/// the same database.
/// </summary>
[Collection("data")]
public class ReportTests
{
    /// <summary>Two products, a cash, a card and a split sale, a partial refund of the cash sale, cash in 150 and out 40.</summary>
    static void MakeData()
    {
        // Elma starts with 10 units against a critical level of 20 and costs 6,00 to buy and 10,00
        // to sell; Peynir starts with 5 kg, costs 120,00 and sells for 200,00.
        TestRoot.WithAdmin();
        Db.Execute("INSERT INTO urunler(barkod,kod,ad,kategori,birim,alis_kurus,satis_kurus,stok_milli,kdv_yuzde,kritik_stok_milli) VALUES('111','E1','Elma','Meyve','Adet',600,1000,10000,20,20000),('222','P1','Peynir','Şarküteri','Kg',12000,20000,5000,10,0)");
        // Each line's net and VAT parts add up to its total: 1667 + 333 = 2000 kuruş for 2 Elma at
        // 10,00 ₺.
        var cash = SaleWriter.Save("NAKIT", null, 2000, 5000, null, new[] { new SaleWriter.Line(1, "Elma", 2000, 1000, 2000, 20, 1667, 333) });
        // Half a kilo (500 thousandths) of Peynir at 200,00 gives 100,00, split 9091 + 909.
        SaleWriter.Save("KART", null, 10000, null, null, new[] { new SaleWriter.Line(2, "Peynir", 500, 20000, 10000, 10, 9091, 909) });
        SaleWriter.Save("PARCALI", null, 1000, null, 400, new[] { new SaleWriter.Line(1, "Elma", 1000, 1000, 1000, 20, 833, 167) });
        // One unit of the cash sale's only line is refunded, so that sale stays partly sold and
        // the refund takes 10,00 from the drawer.
        SalesRefund.RefundItems((int)cash, new[] { new SalesRefund.RequestLine(SalesRefund.GetLines((int)cash)[0].Id, 1000) }, "Müşteri iadesi", "");
        ReportsService.AddCash(DateTime.Today, true, 150, "Açılış kasası", null, false);
        ReportsService.AddCash(DateTime.Today, false, 40, "Kira", null, false);
    }

    /// <summary>Clicks the report centre's card; the window it opens goes to <paramref name="read"/> (return null to leave it open).</summary>
    static List<string> OpenCard(MainForm main, string card, Func<Form, DialogResult?> read)
    {
        // The callback applies to every window opened while the card is shown, including windows
        // opened from it.
        using var dialogs = new Dialogs(read);
        Ui.Call(main, "ShowReports");
        // The card is found by its exact label text inside reportScreen and clicked through
        // OnClick.
        var label = Ui.Descendants(Ui.Field<Control>(main, "reportScreen")).OfType<Label>().First(l => l.Text == card);
        Ui.Call(label, "OnClick", EventArgs.Empty);
        return dialogs.Seen;
    }

    /// <summary>
    /// Assumes the first grid in the window is bound to a DataTable.
    /// </summary>
    static DataTable Table(Control form) => (DataTable)Ui.Descendants(form).OfType<DataGridView>().First().DataSource;
    /// <summary>
    /// Cells are read as their ToString text, so formatted amounts stay as shown.
    /// </summary>
    static string[] Row(DataTable table, int index) => table.Rows[index].ItemArray.Select(v => v.ToString()).ToArray();

    [Fact]
    public void ReportCentreShowsTheFiguresOfTheSalesRefundStockAndCash()
    {
        MakeData();
        using var main = Ui.OpenMain();
        var tables = new Dictionary<string, DataTable>();
        var texts = new Dictionary<string, string>();
        // Each listed card's grid and texts are stored, and Cancel closes its window.
        foreach (var card in new[] { "Günlük Satış", "Aylık Satış", "Kasa Raporu", "Satış Detayları", "Ürün Satışları", "Günlük Kâr / Maliyet", "Stok Hareketleri" })
            OpenCard(main, card, f => { tables[card] = Table(f); texts[card] = Dialogs.Texts(f); return DialogResult.Cancel; });

        // 3 sales (the refund is partial), 20+100+10-10 = 120 ₺; cash 20+4-10, card 100+6.
        Assert.Contains("Satış Adedi  3 ", texts["Günlük Satış"]);
        foreach (var figure in new[] { "Toplam Ciro  120,00 ₺", "Nakit Satış  14,00 ₺", "Kart Satış  106,00 ₺", "Veresiye Satış  0,00 ₺" }) Assert.Contains(figure, texts["Günlük Satış"]);
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // Columns 0–5 are date, sale count, turnover, cash, card and credit; column 6 is not
        // checked.
        Assert.Equal(new[] { today, "3", "120,00 ₺", "14,00 ₺", "106,00 ₺", "0,00 ₺" }, Row(tables["Günlük Satış"], 0).Take(6));
        // In 150, out 50 (40 rent + 10 refund), and a closing of 24 + 150 − 50 = 124.
        Assert.Equal(new[] { "150,00 ₺", "50,00 ₺", "124,00 ₺" }, Row(tables["Günlük Satış"], 0).Skip(7));
        Assert.Equal(today.Substring(0, 7), Row(tables["Aylık Satış"], tables["Aylık Satış"].Rows.Count - 1)[0]);
        Assert.Equal("124,00 ₺", Row(tables["Aylık Satış"], tables["Aylık Satış"].Rows.Count - 1)[9]);

        // The drawer: 20 + 4 cash sales, 150 in, 40 rent and the 10 refund out.
        foreach (var figure in new[] { "Açılış Devri  0,00 ₺", "Nakit Satış  14,00 ₺", "Tahsilat / Giriş  150,00 ₺", "Ödeme / Çıkış  50,00 ₺", "Kasa Kapanış  124,00 ₺" }) Assert.Contains(figure, texts["Kasa Raporu"]);
        var ledger = tables["Kasa Raporu"];
        // Three drawer entries follow the first two rows, and the running balance on the last row
        // equals the closing figure.
        Assert.Equal(5, ledger.Rows.Count);
        Assert.Equal("124,00 ₺", ledger.Rows[4]["Bakiye"]);
        Assert.Equal(new[] { "KASA ÇIKIŞ", "KASA GİRİŞ", "KASA ÇIKIŞ" }, ledger.Rows.Cast<DataRow>().Skip(2).Select(r => r["İşlem"].ToString()));

        var detail = tables["Satış Detayları"];
        Assert.Equal(4, detail.Rows.Count);
        // Three sales plus the refund make 4 rows; the refund row points back to sale 1 with a
        // negative net of 10,00.
        Assert.Contains(detail.Rows.Cast<DataRow>(), r => r["Ödeme Türü"].ToString() == "KISMİ İADE" && r["Net Tutar"].ToString() == "-10,00 ₺" && r["Satış No"].ToString() == "1");
        Assert.Contains(detail.Rows.Cast<DataRow>(), r => r["Ödeme Türü"].ToString() == "Parçalı (Nakit+Kart)" && r["Net Tutar"].ToString() == "10,00 ₺");

        var products = tables["Ürün Satışları"];
        // Peynir's 0,5 kg for 100,00 comes first. Elma shows 3 sold − 1 returned = 2 units for
        // 20,00.
        Assert.Equal(new[] { "P1", "222", "Peynir", "Şarküteri", "0,500", "100,00 ₺" }, Row(products, 0));
        Assert.Equal(new[] { "E1", "111", "Elma", "Meyve", "2,000", "20,00 ₺" }, Row(products, 1));

        var profit = Row(tables["Günlük Kâr / Maliyet"], 0);
        Assert.Equal(new[] { today, "120,00 ₺" }, profit.Take(2));
        Assert.Equal("72,00 ₺", profit[3]); // 2×6 + 0,5×120 - 1×6 returned

        var stock = tables["Stok Hareketleri"];
        // The rows are sorted first so the check does not depend on the order the report lists
        // them in.
        Assert.Equal(new[] { "IADE", "SATIS", "SATIS", "SATIS" }, stock.Rows.Cast<DataRow>().Select(r => r["İşlem"].ToString()).OrderBy(s => s));
        Assert.Contains(stock.Rows.Cast<DataRow>(), r => r["İşlem"].ToString() == "IADE" && r["Ürün"].ToString() == "Elma" && Convert.ToDecimal(r["Miktar"]) == 1);

        // Every other card opens its window on the same data without an error.
        var names = Ui.Descendants(Ui.Field<Control>(main, "reportScreen")).OfType<Label>().Where(l => l.Parent is TableLayoutPanel && l.Font.Size > 10).ToList();
        // Each card lies inside its section, however many rows the section's cards take.
        Assert.All(names, l => Assert.InRange(l.Parent!.Parent!.Bottom, 0, l.Parent.Parent.Parent!.ClientSize.Height));
        var cards = names.Select(l => l.Text).ToList();
        // 24 titles exist, so every card not opened above is opened here.
        Assert.Equal(24, cards.Count);
        // Each remaining card is opened and closed with Cancel, and no shown text may contain an
        // error message.
        foreach (var card in cards.Except(tables.Keys)) Assert.DoesNotContain(OpenCard(main, card, _ => DialogResult.Cancel), s => s.Contains("hatası oluştu"));
    }

    [Fact]
    public void MonthlyReportOverPartOfAMonthCountsOnlyItsDays()
    {
        MakeData();
        // The sales and the drawer move to another day of this month; the refund and its cash out
        // stay on today, outside the report's one day.
        var day = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day == 1 ? 2 : 1);
        // Every sale and every drawer entry except the one from the product refund moves to that
        // day.
        Db.Execute("UPDATE satislar SET zaman=@z; UPDATE kasa_hareketleri SET tarih=@d WHERE kaynak_tur IS NOT 'URUN_IADE'", ("@z", day.ToString("yyyy-MM-dd 12:00:00")), ("@d", day.ToString("yyyy-MM-dd")));
        var row = Row(ReportsService.Periods(day, day, monthly: true), 0);
        // With the refund left on today, the day's turnover is 20 + 100 + 10 = 130.
        Assert.Equal(new[] { day.ToString("yyyy-MM"), "3", "130,00 ₺" }, row.Take(3));
        // Column 9 is 24 cash sales + 150 in − 40 rent = 134, because the refund's cash-out is not
        // on that day.
        Assert.Equal(("14,09 ₺", "134,00 ₺"), (row[6], row[9]));
    }

    /// <summary>Opens the Yardımcı window with its key; the tabs of the window.</summary>
    static TabControl HelperWindow(MainForm main, Keys key)
    {
        // The key goes through ProcessCmdKey as if pressed. The window is then read from the
        // productivityWindow field, which must hold exactly one TabControl.
        Ui.Call(main, "ProcessCmdKey", new Message(), key); Ui.Pump(300);
        return Ui.Field<Form>(main, "productivityWindow").Controls.OfType<TabControl>().Single();
    }
    /// <summary>
    /// Each row's values are joined with " | " into one string.
    /// </summary>
    static string[] Lines(Control tab) => Table(tab).Rows.Cast<DataRow>().Select(r => string.Join(" | ", r.ItemArray)).ToArray();

    [Fact]
    public void HelperWindowShowsWhatTheRightsAllowTheOldBackupAndTheDayEndTotals()
    {
        MakeData();
        Db.Execute("INSERT INTO cariler(ad,telefon) VALUES('Elmas Kaya','05320000000')");
        // A 10,00 ₺ credit sale to account 1 adds to the day-end credit figure and takes one more
        // Elma from stock.
        SaleWriter.Save("VERESIYE", 1, 1000, null, null, new[] { new SaleWriter.Line(1, "Elma", 1000, 1000, 1000, 20, 833, 167) });
        // The "kasa" user gets only SALES; the "depo" user gets SALES and STOCK.
        AuthService.AddStaff("kasa", "Kasa", "Kasa12345", ["SALES"]); AuthService.AddStaff("depo", "Depo", "Depo12345", ["SALES", "STOCK"]);
        Assert.True(AutomaticBackup.CreateOnStartup(), AutomaticBackup.LastError);
        // Every backup file's time is set two days back, so the last automatic backup counts as
        // older than 24 hours.
        foreach (var file in Directory.GetFiles(AutomaticBackup.Folder)) File.SetLastWriteTime(file, DateTime.Now.AddDays(-2));
        using (var main = Ui.OpenMain())
        {
            var tabs = HelperWindow(main, Keys.F8);
            var alerts = Lines(tabs.TabPages[0]);
            // Elma stock: 10 − 2 − 1 + 1 − 1 = 7 units, below the critical level of 20.
            Assert.Contains("Kritik Stok | Elma: 7,000 / 20,000", alerts);
            Assert.Contains(alerts, a => a.StartsWith("Yedek | Son otomatik yedek 24 saatten eski: " + DateTime.Now.AddDays(-2).ToString("dd.MM.yyyy")));
            // 120 ₺ of MakeData and the 10 ₺ credit sale.
            HelperWindow(main, Keys.Control | Keys.Shift | Keys.G);
            // The same window, reached through the tabs variable, now shows its day-end tab with a
            // single text box.
            var dayEnd = Ui.Descendants(tabs.TabPages[2]).OfType<TextBox>().Single().Text;
            foreach (var figure in new[] { "Net satış       : 130,00 ₺", "Nakit satış     : 14,00 ₺", "Kart satış      : 106,00 ₺", "Veresiye satış  : 10,00 ₺", "Kasa giriş      : 150,00 ₺", "Satış ve ödeme toplamları uyumlu." }) Assert.Contains(figure, dayEnd);
        }
        // A cashier finds the product only with STOCK, and "Elmas Kaya" never without CARİ.
        var found = new List<string>();
        foreach (var (user, password) in new[] { ("kasa", "Kasa12345"), ("depo", "Depo12345") })
        {
            // Each user starts from a fresh login with no windows left open from the previous
            // pass.
            Ui.CloseAll(); AuthService.Logout(); Assert.True(AuthService.Login(user, password));
            using var main = Ui.OpenMain();
            var search = HelperWindow(main, Keys.Control | Keys.F).TabPages[1];
            Ui.Descendants(search).OfType<TextBox>().Single().Text = "Elma"; Ui.Button(search, "Ara").PerformClick();
            found.Add(string.Join(", ", Lines(search)));
        }
        // The SALES-only user finds nothing, which gives an empty string; the user with STOCK
        // finds the product.
        Assert.Equal(new[] { "", "Ürün | 1 | Elma  [111]" }, found);
    }

    [Fact]
    public void ReportExportsToXlsxAndPrintsToThePreview()
    {
        MakeData();
        var path = Path.Combine(DataLocations.BackupDir, "gunluk.xlsx");
        using var main = Ui.OpenMain();
        bool started = false; int pages = 0; string title = "";
        var seen = OpenCard(main, "Günlük Satış", f =>
        {
            // Only the report window is driven here; the flag stops the Excel, print and close
            // actions from being queued twice.
            if (f.Text.EndsWith("Günlük Satış"))
            {
                if (!started) { started = true; f.BeginInvoke(new Action(() => { Ui.Button(f, "Excel").PerformClick(); Ui.Button(f, "Yazdır").PerformClick(); f.Close(); })); }
                return null;
            }
            // The file dialog is answered with the chosen path, and Tag is set to "answered".
            if (f.GetType().Name == "DialogForm") { f.Tag = "answered"; Ui.AnswerFileDialog(f, path); return null; }
            if (f is PrintPreviewDialog preview)
            {
                // Mono has no printer here: the preview's own document draws its pages on a bitmap.
                var page = new PrintPageEventArgs(Graphics.FromImage(new Bitmap(850, 1100)), new Rectangle(50, 50, 750, 1000), new Rectangle(0, 0, 850, 1100), null);
                Ui.Call(preview.Document, "OnBeginPrint", new PrintEventArgs());
                // The same event args are reused and HasMorePages comes from the document. The
                // count is capped at 10 so a document that never ends cannot hang the test.
                do { pages++; Ui.Call(preview.Document, "OnPrintPage", page); } while (page.HasMorePages && pages < 10);
                title = preview.Document.DocumentName;
                return DialogResult.Cancel;
            }
            // Any other window is answered No.
            return DialogResult.No;
        });
        Assert.Contains(seen, s => s.Contains("Excel (.xlsx) dosyası oluşturuldu ve yapısı doğrulandı.") && s.Contains(path));
        // An .xlsx file is a zip archive, so the first sheet's XML is read straight from the entry
        // xl/worksheets/sheet1.xml.
        using (var zip = ZipFile.OpenRead(path))
        using (var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()))
        {
            var xml = sheet.ReadToEnd();
            foreach (var text in new[] { "Günlük Satış", "Toplam Satış", DateTime.Today.ToString("yyyy-MM-dd"), "120,00 ₺", "124,00 ₺" }) Assert.Contains(text, xml);
        }
        Assert.Equal(1, pages);
        Assert.Equal("RALRANOR Veresiye - Günlük Satış", title);
    }

    [Fact]
    public void DailyCashReconciliationShowsBalancedSurplusAndShort()
    {
        MakeData();
        using var main = Ui.OpenMain();
        var shown = new List<string>();
        OpenCard(main, "Gün Sonu Kasa Mutabakatı", f =>
        {
            var counted = Ui.Descendants(f).OfType<NumericUpDown>().Single();
            var labels = Ui.Descendants(f).OfType<Label>().ToList();
            shown.Add(labels.First(l => l.Text.StartsWith("Beklenen")).Text);
            // Counting 20,00 matches the expected cash. 25,50 gives a surplus of 25,50 − 20,00 =
            // 5,50, and 12,25 a shortage of 20,00 − 12,25 = 7,75. The last label's text and colour
            // are recorded, with the colour as its ARGB hex name.
            foreach (var value in new[] { 20m, 25.5m, 12.25m }) { counted.Value = value; shown.Add(labels[^1].Text + " | " + labels[^1].ForeColor.Name); }
            return DialogResult.Cancel;
        });
        Assert.Equal(new[] { "Beklenen nakit (günün nakit satışları): 20.00 ₺", "Kasa dengede: sayılan nakit beklenenle aynı. | ff3a7d56", "Kasa fazlası: 5.50 ₺ | ffb0431e", "Kasa açığı: 7.75 ₺ | ffb0431e" }, shown);
    }

    [Fact]
    public void RestockShelfLabelsAndActivityHistoryOpenWithTheirData()
    {
        MakeData();
        // Raising Elma's price from 10,00 to 12,50 makes it appear in the shelf labels for changed
        // prices.
        Db.Execute("UPDATE urunler SET satis_kurus=1250 WHERE id=1");
        using var main = Ui.OpenMain();
        var tables = new Dictionary<string, DataTable>();
        foreach (var card in new[] { "Kritik Stok / Sipariş Önerisi", "Fiyatı Değişen Raf Etiketleri", "İşlem Geçmişi" })
            OpenCard(main, card, f => { tables[card] = Table(f); return DialogResult.Cancel; });
        // Elma has 8 units against a critical level of 20, so 20 − 8 = 12 are suggested. Peynir's
        // critical level of 0 keeps it off the list.
        Assert.Equal(new[] { "Elma", "Meyve", "111", "8,000", "20,000", "12,000" }, Row(tables["Kritik Stok / Sipariş Önerisi"], 0));
        Assert.Equal(1, tables["Kritik Stok / Sipariş Önerisi"].Rows.Count);
        Assert.Equal(new[] { "1", "Elma", "111", "10,00 ₺", "12,50 ₺" }, Row(tables["Fiyatı Değişen Raf Etiketleri"], 0).Take(5));
        var history = tables["İşlem Geçmişi"].Rows.Cast<DataRow>().Select(r => string.Join(" | ", r.ItemArray)).ToList();
        Assert.Contains(history, h => h.Contains("| yonetici | Satış | Eklendi | 1 | Satış tamamlandı: NAKIT |"));
        Assert.Contains(history, h => h.Contains("| yonetici | Kasa | Eklendi |") && h.Contains("Açıklama: Açılış kasası"));
        // The price change is logged as a product change whose details end with the new price and
        // the current stock.
        Assert.Contains(history, h => h.Contains("| Ürün / Stok | Değiştirildi | 1 |") && h.EndsWith("Satış fiyatı: 12,50 ₺ | Stok: 8,000 | Aktif: 1"));
    }

    [Fact]
    public void CashReportPostsEntriesToTheDrawerAndTheCustomerAndRefusesWhatItMayNot()
    {
        TestRoot.WithAdmin();
        Db.Execute("INSERT INTO cariler(ad) VALUES('Ayşe Yılmaz')");
        Db.Execute("INSERT INTO urunler(barkod,ad,birim,satis_kurus,stok_milli,kdv_yuzde) VALUES('111','Elma','Adet',1000,10000,20)");
        // A single 20,00 ₺ cash sale gives the report a NAKİT SATIŞ row to try to reverse.
        SaleWriter.Save("NAKIT", null, 2000, 2000, null, new[] { new SaleWriter.Line(1, "Elma", 2000, 1000, 2000, 20, 1667, 333) });
        using var main = Ui.OpenMain();
        string report = ""; int entries = 0;
        var seen = OpenCard(main, "Kasa Raporu", f =>
        {
            if (f.Text.EndsWith("Kasa Raporu"))
            {
                // After the first pass, report is no longer empty, so later asks about the report
                // window only leave it open.
                if (report.Length > 0) return null;
                report = "…";
                f.BeginInvoke(new Action(() =>
                {
                    // Each click opens one cash-entry window, which the second branch below fills
                    // and saves.
                    Ui.Button(f, "Kasa Giriş / Çıkış").PerformClick(); Ui.Button(f, "Kasa Giriş / Çıkış").PerformClick();
                    // Setting the start to tomorrow and clicking Göster must be refused; Bugün
                    // then resets the range before the texts are read.
                    Ui.Descendants(f).OfType<DateTimePicker>().First().Value = DateTime.Today.AddDays(1); Ui.Button(f, "Göster").PerformClick();
                    Ui.Button(f, "Bugün").PerformClick(); report = Dialogs.Texts(f);
                    var grid = Ui.Descendants(f).OfType<DataGridView>().First();
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["İşlem"].Value.ToString() == "NAKİT SATIŞ").Cells["İşlem"];
                    // Reversing the cash sale's row must be refused with the message checked at
                    // the end.
                    Ui.Button(f, "Kasa Ters İşlem").PerformClick(); f.Close();
                }));
                return null;
            }
            if (f.Text.EndsWith("Nakit Kasa Hareketi"))
            {
                var boxes = Ui.Descendants(f).OfType<ComboBox>().ToList();
                // entries counts the saved entry windows. The first uses choice 2 for 75 ₺ dated
                // yesterday and becomes a collection from account 1; the second uses choice 1 for
                // 5 ₺ and becomes a manual cash-out.
                boxes[0].SelectedIndex = entries++ == 0 ? 2 : 1; boxes[1].SelectedIndex = 0;
                Ui.Descendants(f).OfType<NumericUpDown>().Single().Value = entries == 1 ? 75 : 5;
                // The NumericUpDown contains its own text box, so boxes whose parent is an
                // UpDownBase are skipped to reach the description field.
                if (entries == 1) { Ui.Descendants(f).OfType<DateTimePicker>().Single().Value = DateTime.Today.AddDays(-1); Ui.Descendants(f).OfType<TextBox>().First(t => t.Parent is not UpDownBase).Text = "Ayşe tahsilat"; }
                f.Tag = "answered"; Ui.Button(f, "Kaydet").PerformClick();
                return null;
            }
            // Messages from the refused steps are answered OK.
            return DialogResult.OK;
        });
        var yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        var debt = Db.Query("SELECT id,cari_id,tarih,tur,tutar_kurus,aciklama FROM hareketler").Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)).ToList();
        // Only the collection reaches the account ledger, as a TAHSILAT of 7500 kuruş dated
        // yesterday.
        Assert.Equal(new[] { $"1 1 {yesterday} TAHSILAT 7500 Ayşe tahsilat" }, debt);
        var drawer = Db.Query("SELECT tarih,tur,tutar_kurus,aciklama,kaynak_tur,kaynak_id FROM kasa_hareketleri ORDER BY id").Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)).ToList();
        // The collection is linked to the account as source CARI 1, while the manual cash-out has
        // no source id.
        Assert.Equal(new[] { $"{yesterday} GIRIS 7500 Ayşe tahsilat CARI 1", $"{DateTime.Today:yyyy-MM-dd} CIKIS 500 Kasadan nakit çıkış MANUEL " }, drawer);
        // Today alone: yesterday's collection is the opening balance.
        foreach (var figure in new[] { "Açılış Devri  75,00 ₺", "Nakit Satış  20,00 ₺", "Tahsilat / Giriş  0,00 ₺", "Ödeme / Çıkış  5,00 ₺", "Kasa Kapanış  90,00 ₺" }) Assert.Contains(figure, report);
        Assert.Contains(seen, s => s.Contains("Başlangıç tarihi bitiş tarihinden sonra olamaz."));
        Assert.Contains(seen, s => s.Contains("Nakit satış kaydı bu ekrandan silinemez."));
    }
}
