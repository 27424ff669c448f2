/*
 * Drives the sales screen end to end and checks both what it shows and what it writes to the
 * database. Each test seeds products and customers straight into the tables, opens the main form,
 * calls its private handlers, and fills in the modal windows they raise through scripted acts.
 * Scan, Sell and Refund wrap the common flows, and each returns the texts of the windows seen so a
 * test can assert a refusal by its message. Money is kept in kurus and quantities in milli units,
 * so 1250 is 12,50 ₺ and 3000 is three pieces. Counts such as a single satislar row assume each
 * test starts without earlier sales.
 */
using System.Data;
using System.Drawing.Printing;

namespace RALRANOR.Veresiye.Tests;

/// <summary>Sales: barcode/PLU sale, quick sale, basket, payments, parking, refunds, receipt, scale, customer display.</summary>
[Collection("data")]
public class SalesTests
{
    /// <summary>
    /// Seeds a product whose barcode doubles as its code, with a purchase price of half the sale
    /// price and a 20 percent VAT rate. The SELECT last_insert_rowid() in the same batch yields the
    /// new row id. stockMilli is in thousandths of a unit, so 10000 is ten pieces or ten kg.
    /// </summary>
    static int Product(string barcode, string name, long cents, long stockMilli, int plu = 0, string unit = "Adet", string category = "") =>
        Convert.ToInt32(Db.Scalar("INSERT INTO urunler(barkod,kod,ad,kategori,birim,satis_kurus,alis_kurus,stok_milli,plu,kdv_yuzde) VALUES(@b,@b,@a,@c,@u,@p,@p/2,@s,@n,20); SELECT last_insert_rowid();",
            ("@b", barcode), ("@a", name), ("@c", category), ("@u", unit), ("@p", cents), ("@s", stockMilli), ("@n", plu)));

    /// <summary>
    /// Adds a customer and, only when limitCents is positive, a risk limit row for it. A customer
    /// made without a limit gets no cari_risk_limitleri row at all.
    /// </summary>
    static int Customer(string name, long limitCents = 0)
    {
        int id = Convert.ToInt32(Db.Scalar("INSERT INTO cariler(ad) VALUES(@a); SELECT last_insert_rowid();", ("@a", name)));
        if (limitCents > 0) Db.Execute("INSERT INTO cari_risk_limitleri(cari_id,limit_kurus) VALUES(@c,@l)", ("@c", id), ("@l", limitCents));
        return id;
    }

    /// <summary>
    /// Signs in as admin and opens the main form on its sales screen, the starting point of most
    /// tests.
    /// </summary>
    static MainForm OpenSale()
    {
        TestRoot.WithAdmin();
        var main = Ui.OpenMain();
        Ui.Call(main, "ShowMainScreen", true);
        return main;
    }

    /// <summary>Closes a modal window: Yes where it asks, OK otherwise.</summary>
    static DialogResult? Agree(Form f) => Ui.Descendants(f).OfType<Button>().Any(b => b.DialogResult == DialogResult.Yes) ? DialogResult.Yes : DialogResult.OK;

    /// <summary>Runs an act once on the first modal window whose title contains the key; the act closes it. Others are agreed to.</summary>
    static Dialogs Script(Dictionary<string, Action<Form>> acts)
    {
        // Remembers the forms already given their act. A window the callback sees again gets null
        // instead of a second act.
        var done = new HashSet<Form>();
        Dialogs? dialogs = null;
        // dialogs is assigned before the callback can run, which lets the lambda reach its own
        // Seen list.
        return dialogs = new Dialogs(f =>
        {
            // A window whose title holds no key is answered by Agree, which picks Yes where the
            // window offers it.
            var key = acts.Keys.FirstOrDefault(k => f.Text.Contains(k));
            if (key is null) return Agree(f);
            if (!done.Add(f)) return null;
            dialogs!.Seen.Add(f.Text + " | " + Dialogs.Texts(f));
            // The act is queued with BeginInvoke, so it runs after the callback returns, inside
            // the window's own message loop. An exception is printed and becomes Abort, so the
            // modal closes rather than leaving the test waiting.
            f.BeginInvoke(new Action(() => { try { acts[key](f); } catch (Exception ex) { Console.WriteLine(ex); f.DialogResult = DialogResult.Abort; } }));
            return null;
        });
    }

    /// <summary>
    /// Puts the text into the barcode box, runs AddBarcode and agrees to any window it raises. A
    /// prefix such as 2* or 1,5* gives the quantity, as the tests below use it.
    /// </summary>
    static List<string> Scan(MainForm main, string text)
    {
        using var dialogs = new Dialogs(Agree);
        Ui.Field<TextBox>(main, "barcodeInput").Text = text;
        Ui.Call(main, "AddBarcode");
        return dialogs.Seen;
    }

    static string Total(MainForm main) => Ui.Field<Label>(main, "saleTotal").Text;
    /// <summary>
    /// The newest sale is the one with the highest id.
    /// </summary>
    static DataRow LastSale() => Db.Query("SELECT * FROM satislar ORDER BY id DESC LIMIT 1").Rows[0];
    /// <summary>
    /// Stock is read in milli units, where 1000 is one piece.
    /// </summary>
    static long Stock(int id) => Convert.ToInt64(Db.Scalar("SELECT stok_milli FROM urunler WHERE id=@id", ("@id", id)));

    static List<string> Sell(MainForm main, string mode, Dictionary<string, Action<Form>>? acts = null)
    {
        // Copies the caller's acts into a new dictionary and adds the confirmation step. The
        // caller's dictionary stays untouched, and every sale clicks Satışı Onayla when asked.
        acts = new(acts ?? new()) { ["Satış Onayı"] = f => Ui.Button(f, "Satışı Onayla").PerformClick() };
        using var dialogs = Script(acts);
        Ui.Call(main, "Sell", mode);
        return dialogs.Seen;
    }

    [Fact]
    public void BarcodeCashSaleShowsChangeAndWritesSaleLinesStockAndCash()
    {
        using var main = OpenSale();
        int id = Product("8690000000011", "ÇAY", 1250, 10000);
        Scan(main, "8690000000011");
        // A second scan of the same barcode with a 2* prefix adds to the same line: 1 + 2 = 3
        // pieces, and 3 x 1250 = 3750, shown as 37,50 ₺.
        Scan(main, "2*8690000000011");
        Assert.Equal("37,50 ₺", Total(main));
        string? change = null;
        var seen = Sell(main, "NAKIT", new() { ["Nakit Satış"] = f =>
        {
            // A tender of 50 leaves 5000 - 3750 = 1250 kurus of change. The texts are read before
            // confirming, while the change line is still on screen.
            Ui.Descendants(f).OfType<TextBox>().First().Text = "50";
            change = Dialogs.Texts(f);
            Ui.Button(f, "Nakit Satışı Onayla").PerformClick();
        } });
        Assert.Contains("PARA ÜSTÜ: 12,50 ₺", change);
        var sale = LastSale();
        Assert.Equal(("NAKIT", 3750L, 5000L, 1250L), (sale["odeme"].ToString(), Convert.ToInt64(sale["toplam_kurus"]), Convert.ToInt64(sale["alinan_kurus"]), Convert.ToInt64(sale["para_ustu_kurus"])));
        var line = Db.Query("SELECT * FROM satis_kalemleri WHERE satis_id=@s", ("@s", sale["id"])).Rows.Cast<DataRow>().Single();
        // VAT is inside the price: 3750 x 20 / 120 = 625 kurus on the single merged line.
        Assert.Equal((3000L, 3750L, 625L), (Convert.ToInt64(line["miktar_milli"]), Convert.ToInt64(line["toplam_kurus"]), Convert.ToInt64(line["kdv_kurus"])));
        // Selling 3000 milli from 10000 leaves 7000, matched by a SATIS stock movement of -3000.
        Assert.Equal(7000, Stock(id));
        Assert.Equal(-3000L, Convert.ToInt64(Db.Scalar("SELECT miktar_milli FROM stok_hareketleri WHERE satis_id=@s AND tur='SATIS'", ("@s", sale["id"]))));
        // The cash book reads cash sales from satislar: the sale is its cash movement.
        var cash = ReportsService.CashLedger(DateTime.Today, DateTime.Today).Rows.Cast<DataRow>().Single();
        Assert.Equal(("NAKİT SATIŞ", "37,50 ₺"), (cash["İşlem"].ToString(), cash["Nakit Giriş"].ToString()));
        // The receipt window has no act here, so it is agreed to; afterwards the basket is empty.
        Assert.Contains(seen, s => s.Contains("Satış Fişi"));
        Assert.Equal("0,00 ₺", Total(main));
    }

    [Fact]
    public void UnknownBarcodeIsRefused()
    {
        using var main = OpenSale();
        var seen = Scan(main, "123456");
        Assert.Contains(seen, s => s.Contains("Barkod bulunamadı: 123456"));
        // The basket list stays empty, so a refused barcode adds nothing.
        Assert.Empty(Ui.Field<System.Collections.IList>(main, "basket"));
    }

    [Fact]
    public void PluButtonsPageFilterByCategoryAndAddToTheBasket()
    {
        TestRoot.WithAdmin();
        // Fifty products get PLU numbers 1 to 50, priced at 100 x i. Only the first three go in
        // İÇECEK, which is also added as a stock category.
        for (int i = 1; i <= 50; i++) Product("869" + i.ToString("D10"), "ÜRÜN " + i.ToString("D2"), 100 * i, 5000, i, category: i <= 3 ? "İÇECEK" : "");
        Db.Execute("INSERT INTO stok_kategorileri(ad) VALUES('İÇECEK')");
        using var main = Ui.OpenMain();
        Ui.Call(main, "ShowMainScreen", true);
        var page = Ui.Field<Label>(main, "pluPageLabel");
        var cards = Ui.Field<List<Button>>(main, "pluButtons");
        // 48 cards fit on a page, so 50 products give two pages, and the second page holds 2.
        Assert.Equal(("1/2", 48), (page.Text, cards.Count));
        Ui.Field<Button>(main, "pluNext").PerformClick();
        Assert.Equal(("2/2", 2), (page.Text, cards.Count));
        // Picking the category leaves products 1 to 3 on a single page.
        Ui.Field<ComboBox>(main, "pluCategories").SelectedItem = "İÇECEK";
        Assert.Equal(("1/1", 3), (page.Text, cards.Count));
        // The second card is product 2 at 200 kurus. Two clicks give 400, shown as 4,00 ₺.
        cards[1].PerformClick(); cards[1].PerformClick();
        Assert.Equal("4,00 ₺", Total(main));
    }

    [Fact]
    public void SearchAddsTheChosenProduct()
    {
        using var main = OpenSale();
        Product("8690000000028", "BEYAZ PEYNİR", 9000, 3000);
        Product("8690000000035", "KAŞAR", 15000, 3000);
        // Only BEYAZ PEYNİR matches PEYN, so the chooser's first row is that product and the total
        // becomes 9000 kurus.
        Ui.Field<TextBox>(main, "productSearch").Text = "PEYN";
        using (Script(new() { ["Sepete ürün seç"] = f => { var grid = Ui.Descendants(f).OfType<DataGridView>().First(); grid.CurrentCell = grid.Rows[0].Cells["Ürün"]; Ui.Button(f, "Sepete Ekle").PerformClick(); } }))
            Ui.Call(main, "OpenProductChooser");
        Assert.Equal("90,00 ₺", Total(main));
    }

    [Fact]
    public void QuantityLineDiscountBasketDiscountAndRemovalChangeTheTotals()
    {
        using var main = OpenSale();
        Product("1001", "SU", 1000, 10000);
        Product("1002", "EKMEK", 500, 10000);
        Scan(main, "1001"); Scan(main, "1002");
        Assert.Equal("15,00 ₺", Total(main));
        // Row 0 is SU, so a quantity of 3 gives 3 x 1000 + 500 = 3500.
        using (Script(new() { ["Miktar"] = f => { Ui.Descendants(f).OfType<TextBox>().First().Text = "3"; Ui.Button(f, "Uygula").PerformClick(); } }))
            Ui.Call(main, "ChangeBasketQuantity", 0);
        Assert.Equal("35,00 ₺", Total(main));
        var grid = Ui.Field<DataGridView>(main, "basketGrid");
        grid.CurrentCell = grid.Rows[0].Cells["Ürün"];
        // A 10 percent line discount on SU takes 100 per piece: 3500 - 300 = 3200.
        using (Script(new() { ["Satır İskontosu"] = f => { Ui.Descendants(f).OfType<NumericUpDown>().First().Value = 10; Ui.Button(f, "Uygula").PerformClick(); } }))
            Ui.Call(main, "ApplySelectedLineDiscount");
        Assert.Equal("32,00 ₺", Total(main));
        // The 50 percent basket discount halves the list prices, while the line discount keeps its
        // 100 per piece.
        using (Script(new() { ["Yüzde İskonto"] = f => { Ui.Descendants(f).OfType<NumericUpDown>().First().Value = 50; Ui.Button(f, "Uygula").PerformClick(); } }))
            Ui.Call(main, "ApplyBasketDiscount");
        Assert.Equal("14,50 ₺", Total(main));   // 3 x (500 - 100 line discount) + 250
        // Removing EKMEK's row drops its 250, which leaves 3 x (500 - 100) = 1200.
        Ui.Call(main, "RemoveBasketRow", 1);
        Assert.Equal("12,00 ₺", Total(main));
    }

    [Fact]
    public void CreditSalePostsToTheChosenCustomerAndRespectsTheRiskLimit()
    {
        using var main = OpenSale();
        Product("2001", "UN", 4000, 10000);
        // A second customer makes the chooser pick VELİ by name rather than by row position.
        Customer("AYŞE");
        int id = Customer("VELİ", 6000);
        Dictionary<string, Action<Form>> choose = new() { ["cari seç"] = f =>
        {
            var grid = Ui.Descendants(f).OfType<DataGridView>().First();
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["Cari"].Value.ToString() == "VELİ").Cells["Cari"];
            Ui.Button(f, "Cariyi Seç").PerformClick();
        } };
        Scan(main, "2001");
        Sell(main, "VERESIYE", choose);
        var sale = LastSale();
        Assert.Equal(("VERESIYE", (long)id), (sale["odeme"].ToString(), Convert.ToInt64(sale["cari_id"])));
        var debt = Db.Query("SELECT tur,tutar_kurus FROM hareketler WHERE cari_id=@c", ("@c", id)).Rows.Cast<DataRow>().Single();
        Assert.Equal(("BORC", 4000L), (debt["tur"].ToString(), Convert.ToInt64(debt["tutar_kurus"])));
        // A second 4000 sale would bring VELİ to 8000, over the 6000 limit, so it is refused. No
        // new satislar row is written and the basket keeps its 40,00 ₺.
        Scan(main, "2001");
        var seen = Sell(main, "VERESIYE", choose);
        Assert.Contains(seen, s => s.Contains("Cari risk limiti aşılıyor"));
        Assert.Equal(1L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM satislar")));
        Assert.Equal("40,00 ₺", Total(main));
    }

    [Fact]
    public void CardSaleIsConfirmedAndSaved()
    {
        using var main = OpenSale();
        int id = Product("3001", "PİL", 2500, 2000);
        Scan(main, "3001");
        var seen = Sell(main, "KART");
        Assert.Contains(seen, s => s.Contains("Satış Onayı") && s.Contains("ÖDEME: KART"));
        var sale = LastSale();
        // A card sale stores no tendered amount, so alinan_kurus is NULL. Selling 1000 milli from
        // 2000 leaves 1000.
        Assert.Equal(("KART", 2500L, true), (sale["odeme"].ToString(), Convert.ToInt64(sale["toplam_kurus"]), sale["alinan_kurus"] == DBNull.Value));
        Assert.Equal(1000, Stock(id));
    }

    [Fact]
    public void QuickSaleScreenSellsTheSameWay()
    {
        TestRoot.WithAdmin();
        int id = Product("4001", "SİMİT", 750, 5000);
        using var main = Ui.OpenMain();
        // The quick sale screen hides the PLU area, yet scanning and Sell work as they do on the
        // main screen.
        Ui.Call(main, "ShowBhsScreen");
        Assert.False(Ui.Field<Control>(main, "salesPluArea").Visible);
        Scan(main, "4001");
        Sell(main, "KART");
        Assert.Equal(("KART", 750L), (LastSale()["odeme"].ToString(), Convert.ToInt64(LastSale()["toplam_kurus"])));
        Assert.Equal(4000, Stock(id));
    }

    [Fact]
    public void ParkedBasketIsRecalled()
    {
        using var main = OpenSale();
        Product("5001", "SÜT", 3000, 5000);
        Product("5002", "YUMURTA", 200, 5000);
        Scan(main, "5001");
        // Parking empties the basket, and the park button shows how many baskets are parked.
        using (new Dialogs(Agree)) Ui.Call(main, "ParkCurrentBasket");
        Assert.Equal(("0,00 ₺", "Park Et 1"), (Total(main), Ui.Field<Button>(main, "parkCountButton").Text));
        Scan(main, "5002");
        void Recall()
        {
            using var dialogs = Script(new() { ["Park Edilen"] = f =>
            {
                Ui.Descendants(f).OfType<ListBox>().First().SelectedIndex = 0;
                Ui.Button(f, "Geri Çağır").PerformClick();
                // When the recall is refused the window stays open, so Kapat closes it and the act
                // still ends with the window shut.
                if (f.Visible) Ui.Button(f, "Kapat").PerformClick();
            } });
            Ui.Call(main, "OpenParkedSales");
        }
        Recall();   // refused while another basket is on screen
        Assert.Equal(("2,00 ₺", "Park Et 1"), (Total(main), Ui.Field<Button>(main, "parkCountButton").Text));
        // Emptying the basket lets the recall go through. The parked SÜT comes back as 30,00 ₺,
        // and the count leaves the button.
        Ui.Call(main, "RemoveBasketRow", 0);
        Recall();
        Assert.Equal(("30,00 ₺", "Park Et"), (Total(main), Ui.Field<Button>(main, "parkCountButton").Text));
    }

    /// <summary>
    /// Opens the full refund window for a sale and selects all that remains. pick may then change
    /// the selection before a reason is given and the refund is confirmed.
    /// </summary>
    static List<string> Refund(MainForm main, int saleId, Action<DataGridView> pick)
    {
        using var dialogs = Script(new() { ["Tam Satış İadesi"] = f =>
        {
            var grid = Ui.Descendants(f).OfType<DataGridView>().First();
            Ui.Button(f, "Kalanın Tamamını Seç").PerformClick();
            pick(grid);
            Ui.Descendants(f).OfType<TextBox>().First().Text = "Müşteri iade etti";
            Ui.Button(f, "İadeyi Kesinleştir").PerformClick();
            // A refused refund leaves the window open, so Cancel ends the modal and lets
            // ShowFullRefund return.
            if (f.Visible) f.DialogResult = DialogResult.Cancel;
        } });
        Ui.Call(main, "ShowFullRefund", saleId, null);
        return dialogs.Seen;
    }

    [Fact]
    public void PartialAndFullRefundReturnStockAndMoneyAndRefuseMoreThanRemains()
    {
        using var main = OpenSale();
        int id = Product("6001", "DETERJAN", 1000, 5000);
        // Selling 3 x 1000 in cash takes 3000 milli, leaving 2000 in stock.
        Scan(main, "3*6001");
        Sell(main, "NAKIT");
        int saleId = Convert.ToInt32(LastSale()["id"]);
        // A typed quantity that is no number counts as none until a number replaces it.
        void Type(DataGridView g, object text) { g.Rows[0].Cells[5].Value = text; Ui.Call(g, "OnCellEndEdit", new DataGridViewCellEventArgs(5, 0)); }
        // The word is typed first and then 1, so one piece is refunded. Stock rises to 3000 and a
        // 1000 kurus cash-out row is written.
        Refund(main, saleId, g => { Type(g, "bir"); Type(g, "1"); });
        Assert.Equal(3000, Stock(id));
        Assert.Equal(1000L, Convert.ToInt64(Db.Scalar("SELECT tutar_kurus FROM kasa_hareketleri WHERE tur='CIKIS' AND kaynak_tur='URUN_IADE'")));
        // Asking for 3 pieces when only 2 remain, 30,00 ₺ against 20,00 ₺, is refused, and stock
        // stays at 3000.
        var seen = Refund(main, saleId, g => g.Rows[0].Cells[5].Value = 3m);
        Assert.Contains(seen, s => s.Contains("Seçilen iade 30,00 ₺; kalan iade 20,00 ₺."));
        Assert.Equal(3000, Stock(id));
        // Keeping the full remaining selection refunds the last 2 pieces. Stock returns to 5000,
        // cash refunds total 1000 + 2000 = 3000, and that refund is flagged tam_iade.
        Refund(main, saleId, _ => { });
        Assert.Equal(5000, Stock(id));
        Assert.Equal((3000L, 1L), (Convert.ToInt64(Db.Scalar("SELECT SUM(nakit_kurus) FROM satis_urun_iadeleri")), Convert.ToInt64(Db.Scalar("SELECT MAX(tam_iade) FROM satis_urun_iadeleri"))));
        // A further refund finds nothing left and is refused.
        seen = Refund(main, saleId, _ => { });
        Assert.Contains(seen, s => s.Contains("Bu satışın tamamı daha önce iade edildi."));
    }

    [Fact]
    public void ReceiptPrintsToThePreviewAndThenToThePrinter()
    {
        using var main = OpenSale();
        Product("7001", "KALEM", 1500, 5000);
        Scan(main, "2*7001");
        PrintPageEventArgs? page = null;
        // The bitmap matches the 315 x 700 page bounds given to the print event below.
        using var paper = new Bitmap(315, 700);
        // The virtual PDF printer that .ci/run makes the default writes each job to ~/PDF.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
        var seen = Sell(main, "NAKIT", new() { ["Satış Fişi"] = f =>
        {
            // The page is also drawn onto a bitmap to read what it holds.
            var document = Ui.Descendants(f).OfType<PrintPreviewControl>().Single().Document;
            using var g = Graphics.FromImage(paper);
            g.Clear(Color.White);
            // Margins of 8 and 10 leave a 299 x 680 area inside the 315 x 700 page.
            page = new PrintPageEventArgs(g, new Rectangle(8, 10, 299, 680), new Rectangle(0, 0, 315, 700), new PageSettings());
            Ui.Call(document, "OnPrintPage", page);
            Ui.Pump(300);   // the preview has drawn its page
            Ui.Button(f, "Fişi Yazdır").PerformClick();
            f.Close();
        } });
        // One page holds the whole receipt. Some pixel in column 150 is dark, with red under 100,
        // so something was drawn there.
        Assert.False(page!.HasMorePages);
        Assert.Contains(Enumerable.Range(0, 700), y => paper.GetPixel(150, y).R < 100);
        Assert.Contains(seen, s => s.Contains("Fiş yazıcıya gönderildi."));
        // The folder is polled every 200 ms for up to 20 seconds, waiting for a file that was not
        // there before the sale.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < until && !(Directory.Exists(folder) && Directory.GetFiles(folder).Except(before).Any())) Thread.Sleep(200);
        Assert.NotEmpty(Directory.GetFiles(folder).Except(before));
    }

    [Fact]
    public void KgProductTakesItsWeightFromTheScaleSimulation()
    {
        TestRoot.WithAdmin();
        // A kg product costs 4000 kurus per kg and has PLU 7. The preference row with
        // otomatik_cagir set makes its button ask the scale.
        int id = Product("8001", "DOMATES", 4000, 5000, plu: 7, unit: "kg");
        Db.Execute("INSERT INTO urun_terazi_tercihleri(urun_id,otomatik_cagir) VALUES(@u,1)", ("@u", id));
        using var main = Ui.OpenMain();
        Ui.Call(main, "ShowMainScreen", true);
        // 0.75 kg x 4000 = 3000 kurus, and the device log records 750 milli for the transferred
        // weighing.
        using (Script(new() { ["TEST Ağırlık"] = f => { Ui.Descendants(f).OfType<NumericUpDown>().First().Value = 0.75m; f.DialogResult = DialogResult.OK; } }))
            Ui.Field<List<Button>>(main, "pluButtons").Single().PerformClick();
        Assert.Equal("30,00 ₺", Total(main));
        Assert.Equal(750L, Convert.ToInt64(Db.Scalar("SELECT miktar_milli FROM cihaz_islem_gunlugu WHERE durum='AKTARILDI'")));
    }

    [Fact]
    public void CustomerDisplayReportsNotConnectedWithOneScreen()
    {
        using var main = OpenSale();
        using var dialogs = new Dialogs(Agree);
        // With a single screen, toggling the customer display reports the missing second monitor.
        // The dashboard status then reads not connected.
        Ui.Call(main, "ToggleSecondMonitorScreen");
        Assert.Contains(dialogs.Seen, s => s.Contains("İKİNCİ MONİTÖR BULUNAMADI"));
        Ui.Call(main, "RefreshDashboardDeviceStatus");
        Assert.Equal("— Bağlı değil", Ui.Field<Label>(main, "dashboardSecondScreenStatus").Text);
    }

    [Fact]
    public void BasketRefusesWhatCannotBeSold()
    {
        using var main = OpenSale();
        // Each of the first three products breaks one rule: a zero price, a NULL VAT rate, or only
        // 2000 milli of stock against a request for 3.
        Product("9001", "HEDİYE", 0, 5000);
        Db.Execute("UPDATE urunler SET kdv_yuzde=NULL WHERE id=@id", ("@id", Product("9002", "KİTAP", 2000, 5000)));
        Product("9003", "PİL", 1000, 2000);
        Assert.Contains(Scan(main, "9001"), s => s.Contains("HEDİYE ürününün satış fiyatı tanımlı değil (0,00 ₺)."));
        Assert.Contains(Scan(main, "9002"), s => s.Contains("KİTAP için KDV oranı seçilmemiş."));
        Assert.Contains(Scan(main, "3*9003"), s => s.Contains("PİL için istenen miktarda stok yok. Ürün sepete eklenmedi."));
        // A fractional quantity is refused for a product counted in Adet.
        Assert.Contains(Scan(main, "1,5*9003"), s => s.Contains("Adetli ürünlerde yalnızca tam sayı girilebilir."));
        Assert.Empty(Ui.Field<System.Collections.IList>(main, "basket"));
        // Two pieces fit the 2000 milli in stock: 2 x 1000 = 20,00 ₺.
        Scan(main, "2*9003");
        Assert.Equal("20,00 ₺", Total(main));
    }

    [Fact]
    public void SaleIsNotWrittenWhenTheTenderIsShortOrTheStockRanOut()
    {
        using var main = OpenSale();
        int id = Product("9101", "KAHVE", 4000, 1000);
        Scan(main, "9101");
        string? text = null; bool? enabled = null;
        Sell(main, "NAKIT", new() { ["Nakit Satış"] = f =>
        {
            // 39,99 is one kurus short of 40,00, so the confirm button is disabled and Vazgeç
            // closes the window without a sale.
            Ui.Descendants(f).OfType<TextBox>().First().Text = "39,99";
            text = Dialogs.Texts(f); enabled = Ui.Button(f, "Nakit Satışı Onayla").Enabled;
            Ui.Button(f, "Vazgeç").PerformClick();
        } });
        Assert.Contains("Alınan tutar geçersiz veya toplamdan az", text);
        Assert.False(enabled);
        // Stock is emptied after the product is already in the basket, so the refusal comes when
        // the sale is saved. Nothing is written and the basket stays.
        Db.Execute("UPDATE urunler SET stok_milli=0 WHERE id=@id", ("@id", id));
        var seen = Sell(main, "KART");
        Assert.Contains(seen, s => s.Contains("Stok yetersiz: KAHVE. Satış kaydedilmedi."));
        Assert.Equal(0L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM satislar")));
        Assert.Equal("40,00 ₺", Total(main));
    }

    [Fact]
    public void CashTenderReadsTheCommonNotations()
    {
        // Accepted forms include a comma or dot as the decimal mark, grouping with the other mark
        // as in 1.250,00 ₺ and 1,250.00, a lone dot group (1.250 = 125000), and a leading decimal
        // mark (,50 = 50).
        foreach (var (text, cents) in new[] { ("120", 12000L), ("120,5", 12050L), ("120.50", 12050L), ("1.250,00 ₺", 125000L), ("1,250.00", 125000L), ("1.250", 125000L), (",50", 50L) })
            Assert.True(CashTenderAmount.TryParseCents(text, out var value) && value == cents, text);
        // Refused forms include empty, negative and letters, as well as a comma followed by three
        // digits, two dot groups before a decimal, and a two-digit group before comma decimals.
        foreach (var text in new[] { "", "-5", "1,250", "1.250.50", "12.34,00", "12,345", "abc" })
            Assert.False(CashTenderAmount.TryParseCents(text, out _), text);
    }

    [Fact]
    public void RefundsFollowThePaymentOfTheSale()
    {
        using var main = OpenSale();
        Product("9201", "ŞEKER", 3000, 9000);
        int customer = Customer("HASAN");
        Scan(main, "9201");
        // HASAN is the only customer, so row 0 of the chooser is his.
        Sell(main, "VERESIYE", new() { ["cari seç"] = f => { var g = Ui.Descendants(f).OfType<DataGridView>().First(); g.CurrentCell = g.Rows[0].Cells["Cari"]; Ui.Button(f, "Cariyi Seç").PerformClick(); } });
        Refund(main, Convert.ToInt32(LastSale()["id"]), _ => { });
        // Refunding a credit sale posts an ALACAK equal to the earlier BORC instead of paying out
        // cash.
        Assert.Equal(new[] { "BORC 3000", "ALACAK 3000" }, Db.Query("SELECT tur||' '||tutar_kurus FROM hareketler WHERE cari_id=@c ORDER BY id", ("@c", customer)).Rows.Cast<DataRow>().Select(r => r[0].ToString()));
        Scan(main, "9201");
        Sell(main, "KART");
        // A card refund requires a POS or bank reference, which the Refund helper never gives. The
        // refund is therefore refused, and only the credit refund row exists.
        var seen = Refund(main, Convert.ToInt32(LastSale()["id"]), _ => { });
        Assert.Contains(seen, s => s.Contains("Kart tutarının iadesi için POS/banka iade referansı zorunludur."));
        Assert.Equal(1L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM satis_urun_iadeleri")));
    }
}
