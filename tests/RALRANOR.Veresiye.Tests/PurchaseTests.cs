/*
 * Drives supplier purchase invoices through the main window and checks what they leave in the
 * database. Each test seeds accounts and products directly, opens the account workspace, and
 * clicks a button that opens modal windows. Those windows are handled by a Script callback given
 * to Dialogs. Script matches each window's title against a table of actions and queues the
 * matching action with BeginInvoke, so it runs once the window's message loop is live. Any
 * exception is parked in the failure field and rethrown after the click returns. Assertions then
 * read stock in thousandths of a unit, amounts in kuruş, and the message texts collected in Seen.
 */
using System.Data;
using System.Drawing.Printing;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace RALRANOR.Veresiye.Tests;

/// <summary>Supplier purchase invoices: entry, list, detail, A4 preview, report, return and PDF import.</summary>
[Collection("data")]
public class PurchaseTests
{
    /// <summary>
    /// First exception thrown by any scripted action; ??= keeps the earliest one. Entry and the
    /// tests rethrow it only after the blocking click has returned, because throwing inside the
    /// queued action would not reach the test.
    /// </summary>
    Exception? failure;

    /// <summary>Runs an action once on the first modal window whose title contains a key; other windows: Yes where asked, else OK.</summary>
    Func<Form, DialogResult?> Script(Dictionary<string, Action<Form>> acts)
    {
        // The callback can be asked about the same form more than once; adding to this set makes
        // sure the action is queued only on the first ask.
        var done = new HashSet<Form>();
        return f =>
        {
            // The first key contained in the title wins, so a key that is part of another window's
            // title must not appear earlier in the dictionary.
            var key = acts.Keys.FirstOrDefault(k => f.Text.Contains(k));
            // Windows without a scripted action are answered at once: the titles "Son Kontrol" and
            // "Aktarım", and any window offering a Yes button, get Yes so confirmations go ahead;
            // all others get OK.
            if (key is null) return f.Text is "Son Kontrol" or "Aktarım" || Ui.Descendants(f).OfType<Button>().Any(b => b.DialogResult == DialogResult.Yes) ? DialogResult.Yes : DialogResult.OK;
            // BeginInvoke defers the action until the form is pumping messages. On an exception
            // the form is closed so the blocking click can return and the stored failure can be
            // rethrown.
            if (done.Add(f)) f.BeginInvoke(new Action(() => { try { acts[key](f); } catch (Exception ex) { failure ??= ex; f.Close(); } }));
            // Null leaves the window open for the queued action to drive and close.
            return null;
        };
    }

    /// <summary>
    /// The id is read back by name, so account names must be unique within a test; the account type
    /// is then set through PurchaseInvoices.SetType.
    /// </summary>
    static long Cari(string name, string type)
    {
        Db.Exec("INSERT INTO cariler(ad) VALUES(@a)", ("@a", name));
        var id = Convert.ToInt64(Db.Scalar("SELECT id FROM cariler WHERE ad=@a", ("@a", name)));
        PurchaseInvoices.SetType(id, type);
        return id;
    }
    /// <summary>
    /// Every product gets the same 1000 kuruş sale price and is looked up again by barcode, which
    /// must be unique.
    /// </summary>
    static long Product(string barcode, string name)
    {
        Db.Exec("INSERT INTO urunler(barkod,ad,satis_kurus) VALUES(@b,@a,1000)", ("@b", barcode), ("@a", name));
        return Convert.ToInt64(Db.Scalar("SELECT id FROM urunler WHERE barkod=@b", ("@b", barcode)));
    }
    /// <summary>
    /// Stock is kept in thousandths, so 12 units read back as 12000 and 2,5 units as 2500.
    /// </summary>
    static long Stock(long id) => Convert.ToInt64(Db.Scalar("SELECT stok_milli FROM urunler WHERE id=@i", ("@i", id)));
    static long Sum(string sql, long cari) => Convert.ToInt64(Db.Scalar(sql, ("@c", cari)) ?? 0L);

    /// <summary>The input that sits under the caption <paramref name="caption"/> in the entry form.</summary>
    static T In<T>(Form f, string caption) where T : Control => Ui.Descendants(Ui.Descendants(f).OfType<Label>().First(l => l.Text == caption).Parent!).OfType<T>().First();

    /// <summary>
    /// product is an index into the product list, not an id, so it depends on the list's order.
    /// Quantity and price go in as decimals; price is the net unit price before VAT.
    /// </summary>
    static void AddLine(Form f, int product, decimal quantity, decimal price)
    {
        In<ComboBox>(f, "Ürün / Barkod Ara").SelectedIndex = product;
        In<NumericUpDown>(f, "Miktar").Value = quantity;
        In<NumericUpDown>(f, "Birim Alış (KDV hariç ₺)").Value = price;
        Ui.Button(f, "Ürün Ekle").PerformClick();
    }

    /// <summary>
    /// The supplier is chosen by its displayed text, and First throws if no item matches. Payment
    /// index 1 is the cash choice and 0 the other.
    /// </summary>
    static void Header(Form f, string supplier, string number, bool cash)
    {
        var box = In<ComboBox>(f, "Tedarikçi Ara");
        box.SelectedItem = box.Items.Cast<object>().First(i => i.ToString() == supplier);
        In<TextBox>(f, "Fatura No").Text = number;
        In<ComboBox>(f, "Ödeme Türü").SelectedIndex = cash ? 1 : 0;
    }

    /// <summary>
    /// The purchase invoice entry button is reached from the account workspace, so tests show it
    /// before clicking.
    /// </summary>
    MainForm Open()
    {
        TestRoot.WithAdmin();
        var main = Ui.OpenMain();
        Ui.Call(main, "ShowCariWorkspace");
        return main;
    }

    /// <summary>Opens the entry form from the account screen and runs <paramref name="act"/> on it.</summary>
    List<string> Entry(MainForm main, Action<Form> act, Dictionary<string, Action<Form>>? more = null)
    {
        // A copy of more is taken so the caller's dictionary is untouched; the indexer then adds
        // or replaces the entry window's action under its title.
        var acts = new Dictionary<string, Action<Form>>(more ?? new()) { ["Tedarikçi Alış Faturaları"] = act };
        using var dialogs = new Dialogs(Script(acts));
        // The click returns only after the scripted windows have closed, which is why failure is
        // checked right after it.
        Ui.Button(main, "Alış Faturası Gir").PerformClick();
        if (failure is not null) throw failure;
        return dialogs.Seen;
    }

    [Fact]
    public void InvoiceWithSeveralLinesRaisesStockAndPostsLedgerAndCashPayment()
    {
        using var main = Open();
        var supplier = Cari("Anadolu Gıda", "TEDARIKCI");
        long water = Product("8690000000011", "Su"), flour = Product("8690000000028", "Un");
        Ui.Call(main, "LoadCariler");
        var seen = Entry(main, f =>
        {
            // With cash set, confirming also posts a payment equal to the invoice total.
            Header(f, "Anadolu Gıda", "AG-1", cash: true);
            AddLine(f, 0, 12, 4.5m);      // Su (products are listed by name: Su, Un)
            AddLine(f, 1, 2.5m, 20m);     // Un
            Ui.Button(f, "Faturayı Onayla").PerformClick();
        });
        Assert.Contains(seen, s => s.Contains("Alış Faturası Onayı"));
        Assert.Contains(seen, s => s.Contains("kaydedildi. Ürünler stoğa aktarıldı."));
        // 12 units of Su and 2,5 of Un raise stock from 0 to 12000 and 2500 thousandths.
        Assert.Equal(12000, Stock(water));
        Assert.Equal(2500, Stock(flour));
        // 12 × 4,50 = 54,00 + %20 KDV = 64,80; 2,5 × 20 = 50,00 + 10,00 = 60,00 → 124,80
        Assert.Equal(12480, Sum("SELECT tutar_kurus FROM hareketler WHERE cari_id=@c AND tur='ALACAK'", supplier));
        // The cash choice adds an ODEME movement of the full total against the supplier, next to
        // the ALACAK movement of the invoice.
        Assert.Equal(12480, Sum("SELECT tutar_kurus FROM hareketler WHERE cari_id=@c AND tur='ODEME'", supplier));
        // The @c parameter is unused here; the sum covers every cash-out row whose source is an
        // account.
        Assert.Equal(12480, Sum("SELECT SUM(tutar_kurus) FROM kasa_hareketleri WHERE tur='CIKIS' AND kaynak_tur='CARI'", 0));
        // The product's purchase price takes the entered net unit price: 4,50 ₺ is stored as 450
        // kuruş.
        Assert.Equal(450, Sum("SELECT alis_kurus FROM urunler WHERE id=@c", water));
        var cariler = Ui.Field<DataGridView>(main, "cariler");
        // Selecting the supplier's row and calling SelectCari loads that account's ledger into the
        // hareketler grid.
        cariler.CurrentCell = cariler.Rows.Cast<DataGridViewRow>().First(r => Convert.ToInt64(r.Cells["ID"].Value) == supplier).Cells["Cari Adı"];
        Ui.Call(main, "SelectCari");
        var ledger = (DataTable)Ui.Field<DataGridView>(main, "hareketler").DataSource;
        // The ledger lists the payment first as a Borç row and the invoice second as an Alacak
        // row, each for 124,80 ₺.
        Assert.Equal(new[] { "Alış faturası #AG-1 peşin ödeme|124,80 ₺|", "Alış faturası AG-1||124,80 ₺" }, ledger.Rows.Cast<DataRow>().Select(r => $"{r["Açıklama"]}|{r["Borç"]}|{r["Alacak"]}"));
    }

    [Fact]
    public void EntryRefusesEmptyInvoiceUnknownProductCustomerAndRepeatedNumber()
    {
        using var main = Open();
        var supplier = Cari("Anadolu Gıda", "TEDARIKCI");
        Cari("Ali Veli", "MUSTERI");
        long water = Product("8690000000011", "Su");
        // A saved invoice "AG-1" for 1 unit (1000 thousandths) at 1,00 ₺ with no VAT sets stock to
        // 1000 and gives the duplicate check below something to hit.
        PurchaseInvoices.Save(supplier, "AG-1", DateTime.Today, false, new[] { new PurchaseInvoices.Line(water, 1000, 100, 0) });
        var seen = Entry(main, f =>
        {
            Header(f, "Anadolu Gıda", "AG-2", cash: false);
            // Confirming with no lines must be refused and rolled back.
            Ui.Button(f, "Faturayı Onayla").PerformClick();
            var product = In<ComboBox>(f, "Ürün / Barkod Ara");
            product.Text = "Ekmek";
            // Enter on an unknown name reports that no product or barcode matches the typed text.
            Ui.Call(product, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            // A line is added so the next refusals are not the empty-invoice one.
            AddLine(f, 0, 5, 1);
            var suppliers = In<ComboBox>(f, "Tedarikçi Ara");
            // Clearing the selection and typing a customer's name leaves no supplier chosen, so
            // confirming is refused.
            suppliers.SelectedIndex = -1; suppliers.Text = "Ali Veli";
            Ui.Button(f, "Faturayı Onayla").PerformClick();
            // "ag-1" differs from the saved "AG-1" only in case, yet it is refused as a repeated
            // number for the same supplier.
            Header(f, "Anadolu Gıda", "ag-1", cash: false);
            Ui.Button(f, "Faturayı Onayla").PerformClick();
            // Closing without a saved invoice lets the click in Entry return.
            f.Close();
        });
        Assert.Contains(seen, s => s.Contains("Fatura kaydedilmedi; işlem geri alındı.") && s.Contains("En az bir ürün giriniz."));
        Assert.Contains(seen, s => s.Contains("Ürün / barkod bulunamadı: Ekmek"));
        Assert.Contains(seen, s => s.Contains("Önce tedarikçi tanımlayıp seçiniz."));
        Assert.Contains(seen, s => s.Contains("Bu tedarikçinin aynı numaralı alış faturası zaten var."));
        // None of the refused attempts may touch stock or add an invoice row.
        Assert.Equal(1000, Stock(water));
        Assert.Equal(1L, Db.Scalar("SELECT COUNT(*) FROM ralranor_alis_faturalari"));
    }

    /// <summary>Stand-in for a printer: runs the document's own page handlers onto an A4 bitmap and counts the pages.</summary>
    static int PrintPages(PrintDocument document)
    {
        // 827 × 1169 pixels is A4 at 100 dpi; the margins below leave a 100-pixel border on every
        // side.
        using var sheet = new Bitmap(827, 1169); using var g = Graphics.FromImage(sheet);
        Ui.Call(document, "OnBeginPrint", new PrintEventArgs());
        int pages = 0; PrintPageEventArgs page;
        // The same Graphics is reused for every page, and the loop runs until the document's page
        // handler clears HasMorePages.
        do { page = new PrintPageEventArgs(g, new Rectangle(100, 100, 627, 969), new Rectangle(0, 0, 827, 1169), new PageSettings()); Ui.Call(document, "OnPrintPage", page); pages++; } while (page.HasMorePages);
        return pages;
    }

    [Fact]
    public void InvoiceListDetailA4PreviewAndReportByDateAndSupplier()
    {
        using var main = Open();
        // The second account has type HER_IKISI, so it must still be offered as a supplier in the
        // report filter.
        long a = Cari("Anadolu Gıda", "TEDARIKCI"), b = Cari("Boğaziçi Toptan", "HER_IKISI");
        long water = Product("8690000000011", "Su");
        // Forty identical lines of 1 unit at 1,00 ₺ with 20 % VAT give 40,00 net + 8,00 VAT =
        // 48,00 and are long enough to need a second A4 page.
        var many = Enumerable.Repeat(new PurchaseInvoices.Line(water, 1000, 100, 20), 40).ToList();
        PurchaseInvoices.Save(a, "AG-1", DateTime.Today, true, many);
        // Dated 40 days back, this invoice lies outside the report's default range; 2 × 2,50 =
        // 5,00 net + 10 % = 5,50.
        PurchaseInvoices.Save(b, "BT-7", DateTime.Today.AddDays(-40), false, new[] { new PurchaseInvoices.Line(water, 2000, 250, 10) });
        var list = new List<string>(); var info = ""; var pages = 0;
        using (var dialogs = new Dialogs(Script(new()
        {
            ["Kayıtlı Alış Faturaları"] = f =>
            {
                var grid = Ui.Descendants(f).OfType<DataGridView>().First();
                // Each row is read as number|payment|state before the detail is opened.
                list.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells["Fatura No"].Value}|{r.Cells["Ödeme"].Value}|{r.Cells["Durum"].Value}"));
                // Selecting AG-1 and clicking Detay opens the window whose title starts with "Alış
                // Faturası #".
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Fatura No"].Value == "AG-1").Cells[0];
                Ui.Button(f, "Detay / A4").PerformClick();
                Ui.Button(f, "Kapat").PerformClick();
            },
            ["Alış Faturası #"] = f =>
            {
                // The detail fields sit in the white TableLayoutPanel as alternating caption and
                // value controls, so joining their texts gives caption|value pairs.
                info = string.Join("|", Ui.Descendants(f).OfType<TableLayoutPanel>().First(t => t.BackColor == Color.White).Controls.Cast<Control>().Select(c => c.Text));
                Ui.Button(f, "A4 Önizleme").PerformClick();
                Ui.Button(f, "Kapat").PerformClick();
            },
            ["A4 Önizleme"] = f =>
            {
                // The preview's own document is printed through PrintPages instead of being shown.
                pages = PrintPages(((PrintPreviewDialog)f).Document);
                f.Close();
            },
        })))
            Ui.Button(main, "Kayıtlı Alış Faturaları").PerformClick();
        if (failure is not null) throw failure;
        // BT-7 is listed before AG-1 and both start in the open state.
        Assert.Equal(new[] { "BT-7|Vadeli|Açık", "AG-1|Peşin|Açık" }, list);
        Assert.Contains("Tedarikçi|Anadolu Gıda|Fatura No|AG-1", info);
        Assert.Contains("Ödeme Türü|Peşin|Tutar|Net: 40,00 ₺   KDV: 8,00 ₺   Genel Toplam: 48,00 ₺|Durum|Açık", info);
        // The forty lines of AG-1 fill two pages.
        Assert.Equal(2, pages);

        var report = new List<string>(); var summary = "";
        using (var dialogs = new Dialogs(Script(new()
        {
            ["Alış Faturası Raporları"] = f =>
            {
                var grid = Ui.Descendants(f).OfType<DataGridView>().First();
                var pickers = Ui.Descendants(f).OfType<DateTimePicker>().ToList();
                var suppliers = Ui.Descendants(f).OfType<ComboBox>().First();
                report.Add(grid.Rows.Count.ToString());                      // this month only: AG-1
                // Moving the start date 60 days back takes in BT-7, so the count rises from 1 to
                // 2.
                pickers[0].Value = DateTime.Today.AddDays(-60);
                Ui.Button(f, "Raporu Göster").PerformClick();
                report.Add(grid.Rows.Count.ToString());
                // Filtering on the second supplier leaves only BT-7, whose totals are 5,00 net and
                // 0,50 VAT.
                suppliers.SelectedIndex = suppliers.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Boğaziçi Toptan");
                Ui.Button(f, "Raporu Göster").PerformClick();
                report.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells["Tedarikçi"].Value}|{r.Cells["Fatura No"].Value}|{r.Cells["Toplam (₺)"].Value}"));
                summary = Ui.Descendants(f).OfType<Label>().First(l => l.Text.StartsWith("Fatura:")).Text;
                // A start date after the end date must be refused with the message checked below.
                pickers[0].Value = DateTime.Today.AddDays(1);
                Ui.Button(f, "Raporu Göster").PerformClick();
                f.Close();
            },
        })))
        {
            Ui.Call(main, "ShowPurchaseInvoiceReport");
            if (failure is not null) throw failure;
            Assert.Contains(dialogs.Seen, s => s.Contains("Başlangıç tarihi bitiş tarihinden sonra olamaz."));
        }
        Assert.Equal(new[] { "1", "2", "Boğaziçi Toptan|BT-7|5,50 ₺" }, report);
        Assert.Equal("Fatura: 1     Net: 5,00 ₺     KDV: 0,50 ₺     Genel Toplam: 5,50 ₺", summary);
    }

    [Fact]
    public void FullReturnReversesStockLedgerAndCashOnceAndIsRefusedWhenStockWasSold()
    {
        using var main = Open();
        long a = Cari("Anadolu Gıda", "TEDARIKCI");
        long water = Product("8690000000011", "Su"), flour = Product("8690000000028", "Un");
        // AG-1 is paid in cash. Its return must therefore put the total back into the drawer as
        // well as reverse the ledger.
        PurchaseInvoices.Save(a, "AG-1", DateTime.Today, true, new[] { new PurchaseInvoices.Line(water, 3000, 400, 20), new PurchaseInvoices.Line(flour, 1000, 1000, 1) });
        // AG-2 adds 2 more units of Un on account, so Un stock is 1000 + 2000 = 3000 before the
        // sale below.
        PurchaseInvoices.Save(a, "AG-2", DateTime.Today, false, new[] { new PurchaseInvoices.Line(flour, 2000, 1000, 1) });
        Db.Exec("UPDATE urunler SET stok_milli=stok_milli-1500 WHERE id=@i", ("@i", flour));   // 1,5 Un sold since
        var states = new List<string>();
        using var dialogs = new Dialogs(Script(new()
        {
            ["Kayıtlı Alış Faturaları"] = f =>
            {
                var grid = Ui.Descendants(f).OfType<DataGridView>().First();
                // Selects the row with the given invoice number and clicks the full-return button;
                // the confirmation is answered Yes by Script.
                void Return(string number) { grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Fatura No"].Value == number).Cells[0]; Ui.Button(f, "Tam İade").PerformClick(); }
                // The first return succeeds and the second on AG-1 is refused as already done.
                // AG-2 needs 2 units of Un, but only 1,5 − 1 = 0,5 remain after AG-1's return, so
                // it fails.
                Return("AG-1"); Return("AG-1"); Return("AG-2");
                states.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells["Fatura No"].Value}|{r.Cells["Durum"].Value}"));
                Ui.Button(f, "Kapat").PerformClick();
            },
        }));
        Ui.Button(main, "Kayıtlı Alış Faturaları").PerformClick();
        if (failure is not null) throw failure;
        Assert.Contains(dialogs.Seen, s => s.Contains("AG-1 numaralı alış faturası TAM iade edilecek."));
        Assert.Contains(dialogs.Seen, s => s.Contains("Alış faturası tam iade edildi. İade kayıt no: #1"));
        Assert.Contains(dialogs.Seen, s => s.Contains("Bu alış faturası daha önce iade edilmiş."));
        Assert.Contains(dialogs.Seen, s => s.Contains("Alış iadesi kaydedilemedi: Un için yeterli stok yok."));
        // Only AG-1 changes state; the failed AG-2 return leaves it open.
        Assert.Equal(new[] { "AG-2|Açık", "AG-1|İade Edildi" }, states);
        // Stock check: Su goes 3000 − 3000 = 0, and Un goes 3000 − 1500 sold − 1000 returned =
        // 500.
        Assert.Equal(0, Stock(water));
        Assert.Equal(500, Stock(flour));
        // 3 × 4,00 + %20 = 14,40; 1 × 10,00 + %1 = 10,10 → 24,50 back as BORC, cash back as TAHSILAT and a cash GIRIS
        Assert.Equal(2450, Sum("SELECT SUM(tutar_kurus) FROM hareketler WHERE cari_id=@c AND tur='BORC'", a));
        Assert.Equal(2450, Sum("SELECT SUM(tutar_kurus) FROM hareketler WHERE cari_id=@c AND tur='TAHSILAT'", a));
        // The drawer gets back what AG-1's cash payment took out.
        Assert.Equal(2450, Sum("SELECT SUM(tutar_kurus) FROM kasa_hareketleri WHERE tur='GIRIS'", 0));
    }

    /// <summary>
    /// Writes one A4 page with each string as its own line of 11-point Helvetica, 20 points below
    /// the previous one, to a fixed file in the data folder. Each call overwrites that file.
    /// </summary>
    static string Pdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // The first line sits at y = 780, the second at 760, and so on.
        for (int i = 0; i < lines.Length; i++) page.AddText(lines[i], 11, new PdfPoint(50, 780 - 20 * i), font);
        var path = Path.Combine(DataLocations.DataDir, "tedarikci.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public void SupplierPdfIsReadPreviewedAndItsLinesBroughtIntoANewInvoice()
    {
        using var main = Open();
        Cari("Anadolu Gıda", "TEDARIKCI");
        long water = Product("8690000000011", "Su"), flour = Product("8690000000028", "Un"), salt = Product("8690000000035", "Kaya Tuzu");
        // Each item line reads barcode, description, quantity, net unit price and VAT. The Tuz
        // barcode matches no product, and "Kaya Tuzu" has a different one, so that row needs a
        // manual match.
        var file = Pdf("ANADOLU GIDA - SATIS FATURASI", "8690000000011 Su Pet 0.5 L 12 4,50 10 %", "8690000000028 Un 2,5 20 1", "8690000009999 Tuz 3 2 20", "8690000000042 Bulgur 1.000 3 10", "Genel Toplam 138,99");
        // Bulgur's "1.000" has a thousands separator, so its row is left out.
        Assert.DoesNotContain(PurchaseDocumentImporter.Load(file).Lines, l => l.Description == "Bulgur");
        var preview = new List<string>(); var entryLines = 0;
        var seen = Entry(main, f =>
        {
            var drop = Ui.Descendants(f).OfType<Label>().First(l => l.Text.StartsWith("PDF / UBL-TR XML"));
            // Dropping the file on the PDF/UBL label opens the preview window, which is scripted
            // separately below.
            Ui.Call(drop, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            entryLines = Ui.Descendants(f).OfType<DataGridView>().First().Rows.Count;
            Header(f, "Anadolu Gıda", "PDF-1", cash: false);
            Ui.Button(f, "Faturayı Onayla").PerformClick();
        }, new()
        {
            ["Fatura Belgesi Önizleme"] = f =>
            {
                // The preview is edited through its DataTable, so changes go straight to the rows
                // the apply button reads.
                var table = (DataTable)Ui.Descendants(f).OfType<DataGridView>().First().DataSource;
                preview.AddRange(table.Rows.Cast<DataRow>().Select(r => $"{r["StokÜrün"]}|{r["FaturaÜrünü"]}|{r["Miktar"]}|{r["BirimNet"]}|{r["KDV"]}"));
                var apply = Ui.Button(f, "Satırlara Aktar");
                apply.PerformClick();                                   // Tuz has no stock product yet
                // Tuz is matched to the salt product by hand, and Su's quantity is set to 0 to
                // make the next apply fail.
                table.Rows[2]["StokÜrün"] = salt; table.Rows[0]["Miktar"] = 0m;
                apply.PerformClick();                                   // zero quantity
                table.Rows[0]["Miktar"] = 12m;
                // With the quantity back at 12, all three rows are applied to the entry grid.
                apply.PerformClick();
            },
        });
        // Barcode matches fill StokÜrün with the product id; the unmatched Tuz row shows an empty
        // id.
        Assert.Equal(new[] { $"{water}|Su Pet 0.5 L|12|4,50|10", $"{flour}|Un|2,5|20|1", "|Tuz|3|2|20" }, preview);
        Assert.Contains(seen, s => s.Contains("Satırlar aktarılmadı: Eşleşmeyen stok ürünü var: Tuz"));
        Assert.Contains(seen, s => s.Contains("Satırlar aktarılmadı: Miktar veya fiyat geçersiz."));
        // The three applied rows are in the entry grid before the invoice is confirmed.
        Assert.Equal(3, entryLines);
        Assert.Contains(seen, s => s.Contains("kaydedildi. Ürünler stoğa aktarıldı."));
        // Su 12, Un 2,5 and salt 3 units are added from 0 stock.
        Assert.Equal(new long[] { 12000, 2500, 3000 }, new[] { Stock(water), Stock(flour), Stock(salt) });
    }
}
