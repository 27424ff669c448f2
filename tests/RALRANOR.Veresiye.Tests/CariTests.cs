/*
 * Drives the account (cari) screens of the main window from start to finish. Each test logs in as
 * admin and opens the window. It works the window's controls through private members reached by
 * Ui.Call and Ui.Field, then checks both the on-screen texts and the database rows. Modal windows
 * are answered by handlers given to a Dialogs scope: Script turns a title-to-action map into such
 * a handler, and Card nests one to work inside the account card. Helpers build state in a fixed
 * order: NewCari creates an account, Select makes it current, Post records a movement against it,
 * and Balance and IdOf read the results. Amounts are stored in kuruş, so 75m entered is read back
 * as 7500.
 */
using System.Data;
using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace RALRANOR.Veresiye.Tests;

/// <summary>Customer and supplier accounts: cards, ledger, statements, debt report, reminders, risk limits.</summary>
[Collection("data")]
public class CariTests
{
    /// <summary>Closes a modal window: Yes where it asks, OK otherwise.</summary>
    static DialogResult? Agree(Form f) => Ui.Descendants(f).OfType<Button>().Any(b => b.DialogResult == DialogResult.Yes) ? DialogResult.Yes : DialogResult.OK;

    /// <summary>Runs <paramref name="act"/> once on the first modal window whose title contains <paramref name="title"/>, after the window has opened.</summary>
    static Func<Form, DialogResult?> Script(Dictionary<string, Action<Form>> acts, Func<Form, DialogResult?>? other = null)
    {
        // Holds the windows whose action is already queued, so a window that is seen again while
        // it is still open does not get its action queued a second time.
        var done = new HashSet<Form>();
        return f =>
        {
            // The first key found in the title wins, so a title holding two keys runs only one
            // action.
            var key = acts.Keys.FirstOrDefault(k => f.Text.Contains(k));
            // A window whose title matches no key goes to the other handler, or to Agree when none
            // is given.
            if (key is null) return (other ?? Agree)(f);
            // BeginInvoke queues the action on the window's message loop, so it runs once the
            // window is shown rather than inside this callback.
            if (done.Add(f)) f.BeginInvoke(new Action(() => acts[key](f)));
            // Null gives no answer and leaves the window open; the queued action is what closes
            // it, through its buttons or Close.
            return null;
        };
    }

    /// <summary>
    /// Every account test starts from an admin session on the account workspace, which holds the
    /// grid read as cariler.
    /// </summary>
    static MainForm Open()
    {
        TestRoot.WithAdmin();
        var main = Ui.OpenMain();
        Ui.Call(main, "ShowCariWorkspace");
        return main;
    }

    /// <summary>New account through the card the "＋ Yeni Cari" button opens; returns the dialogs' texts.</summary>
    static List<string> NewCari(MainForm main, string name, int type = 0, decimal limit = 0)
    {
        // The card is saved twice. The first click comes with the name still empty, so the
        // required-name message ends up in Seen. The second comes after the name, type index and
        // risk limit are filled in.
        using var dialogs = new Dialogs(Script(new() { ["Yeni Cari"] = f =>
        {
            var boxes = Ui.Descendants(f).ToList();
            Ui.Button(f, "Kaydet").PerformClick();   // empty name first
            // Only the first control of each kind is set, so the card's first TextBox, ComboBox
            // and NumericUpDown are taken as name, type and limit.
            boxes.OfType<TextBox>().First().Text = name;
            boxes.OfType<ComboBox>().First().SelectedIndex = type;
            boxes.OfType<NumericUpDown>().First().Value = limit;
            Ui.Button(f, "Kaydet").PerformClick();
        } }));
        // True asks EditCari for a new account; the edit test passes false to change the selected
        // one instead.
        Ui.Call(main, "EditCari", true);
        return dialogs.Seen;
    }

    static void Select(MainForm main, int id)
    {
        var grid = Ui.Field<DataGridView>(main, "cariler");
        // Finds the row by its ID cell and makes its name cell current. SelectCari then takes that
        // row as the working account, which Post, Card and DeleteCari act on.
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToInt32(r.Cells["ID"].Value) == id);
        grid.CurrentCell = row.Cells["Cari Adı"];
        Ui.Call(main, "SelectCari");
    }

    /// <summary>
    /// A Dialogs scope is open during Close so any question the window asks while closing is
    /// answered by the default handler.
    /// </summary>
    static void Done(MainForm main) { using var dialogs = new Dialogs(); main.Close(); }

    /// <summary>
    /// Names are stored upper-cased under Turkish rules, so callers pass the stored form: "ali
    /// veli" is looked up as "ALİ VELİ". Rows[0] throws when no account has that name.
    /// </summary>
    static int IdOf(string name) => Convert.ToInt32(Db.Query("SELECT id FROM cariler WHERE ad=@a", ("@a", name)).Rows[0]["id"]);

    /// <summary>Posts a movement through the entry row of the account card (type index: debit, credit, collection, payment).</summary>
    static List<string> Post(MainForm main, int type, decimal amount, DateTime? date = null, Func<Form, DialogResult?>? answer = null)
    {
        // Fills the entry row and then runs AddHareket against the selected account. The date
        // defaults to today, and a custom answer lets a caller handle the windows the posting
        // opens.
        Ui.Field<ComboBox>(main, "tur").SelectedIndex = type;
        Ui.Field<NumericUpDown>(main, "tutar").Value = amount;
        Ui.Field<DateTimePicker>(main, "tarih").Value = date ?? DateTime.Today;
        using var dialogs = new Dialogs(answer ?? Agree);
        Ui.Call(main, "AddHareket");
        return dialogs.Seen;
    }

    /// <summary>
    /// Signed sum over the movements: BORC and ODEME count up and every other type counts down.
    /// Debit 100, credit 30, collection 20 and payment 5 give 10000 - 3000 - 2000 + 500 = 5500
    /// kuruş. An account with no movements gives 0 through COALESCE.
    /// </summary>
    static long Balance(int id) => Convert.ToInt64(Db.Query("SELECT COALESCE(SUM(CASE WHEN tur IN ('BORC','ODEME') THEN tutar_kurus ELSE -tutar_kurus END),0) FROM hareketler WHERE cari_id=@id", ("@id", id)).Rows[0][0]);

    [Fact]
    public void CustomerAndSupplierAreCreatedAndAnEmptyNameIsRefused()
    {
        using var main = Open();
        // Typed in lower case; the row check below expects "AHMET YILMAZ".
        var seen = NewCari(main, "ahmet yılmaz");
        Assert.Contains(seen, s => s.Contains("Cari adı zorunludur."));
        NewCari(main, "Toptan Gıda", type: 1);
        // The LEFT JOIN with COALESCE reads an account that has no type row as MUSTERI. Type index
        // 1 is expected to be stored as TEDARIKCI.
        var rows = Db.Query("SELECT c.ad, COALESCE(t.tur,'MUSTERI') tur FROM cariler c LEFT JOIN ralranor_cari_turleri t ON t.cari_id=c.id ORDER BY c.id").Rows;
        Assert.Equal(new[] { "AHMET YILMAZ|MUSTERI", "TOPTAN GIDA|TEDARIKCI" }, rows.Cast<DataRow>().Select(r => r["ad"] + "|" + r["tur"]));
        Assert.Equal(2, Ui.Field<DataGridView>(main, "cariler").Rows.Count);
        Done(main);
    }

    /// <summary>Opens the account card of the selected account (the "↓ Tahsilat" button) and runs <paramref name="work"/> in it; other windows follow <paramref name="acts"/>.</summary>
    static void Card(MainForm main, Action<Form> work, Dictionary<string, Action<Form>>? acts = null)
    {
        // Failures inside the card are kept here because the work runs from the card's own message
        // loop. They are rethrown once OpenCariDetail has returned.
        Exception? failure = null;
        acts ??= new();
        // The finally closes the card even when the work throws; that close is what lets
        // OpenCariDetail return.
        acts["Cari Hesap Kartı"] = f => { try { work(f); } catch (Exception ex) { failure = ex; } finally { f.Close(); } };
        // Windows not named in acts get no answer from this outer handler. Movements posted inside
        // the work get their answers from Post's own Dialogs scope.
        using (new Dialogs(Script(acts, _ => null))) Ui.Call(main, "OpenCariDetail");
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    [Fact]
    public void AccountIsEditedAndFoundWithTurkishCaseInsensitiveSearch()
    {
        using var main = Open();
        NewCari(main, "ali veli");
        Select(main, IdOf("ALİ VELİ"));
        // The edit card is filled by position: its first TextBox takes the name and its second the
        // phone.
        using (new Dialogs(Script(new() { ["Cari Düzenle"] = f => { var t = Ui.Descendants(f).OfType<TextBox>().ToList(); t[0].Text = "ışık çiçekçilik"; t[1].Text = "05321234567"; Ui.Button(f, "Kaydet").PerformClick(); } })))
            Ui.Call(main, "EditCari", false);
        // A second account gives the searches something to filter out.
        NewCari(main, "Başka Cari");
        Assert.Equal("05321234567", Db.Query("SELECT telefon FROM cariler WHERE ad='IŞIK ÇİÇEKÇİLİK'").Rows[0][0]);
        var grid = Ui.Field<DataGridView>(main, "cariler"); var search = Ui.Field<TextBox>(main, "search");
        // Messages are pumped for half a second after the text changes, so the grid has refreshed
        // before its names are read.
        IEnumerable<string> Found(string text) { search.Text = text; Ui.Pump(500); return grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Cari Adı"].Value); }
        // Matching ignores case under Turkish rules: "ışık ÇİÇEK" finds "IŞIK ÇİÇEKÇİLİK", and a
        // part of the phone number also finds it.
        Assert.Equal(new[] { "IŞIK ÇİÇEKÇİLİK" }, Found("ışık ÇİÇEK"));
        Assert.Equal(new[] { "IŞIK ÇİÇEKÇİLİK" }, Found("1234"));
        // Dotted and dotless i stay distinct, so "işik" does not match IŞIK.
        Assert.Empty(Found("işik"));
        // An empty search lists both accounts again.
        Assert.Equal(2, Found("").Count());
        Done(main);
    }

    [Fact]
    public void AccountWithoutMovementsIsDeletedAndOneWithMovementsIsRefused()
    {
        using var main = Open();
        NewCari(main, "Boş Cari"); NewCari(main, "Borçlu Cari");
        // One 10,00 debit is enough for the refusal; the message says that even a zero balance
        // would not change the outcome.
        Select(main, IdOf("BORÇLU CARİ")); Post(main, 0, 10m);
        using (var dialogs = new Dialogs(Agree)) { Ui.Call(main, "DeleteCari"); Assert.Contains(dialogs.Seen, s => s.Contains("Bu carinin işlem geçmişi var. Bakiye sıfır olsa bile cari silinemez.")); }
        Select(main, IdOf("BOŞ CARİ"));
        // The account with no movements is removed once Agree accepts the confirmation.
        using (new Dialogs(Agree)) Ui.Call(main, "DeleteCari");
        Assert.Equal(new object[] { "BORÇLU CARİ" }, Db.Query("SELECT ad FROM cariler").Rows.Cast<DataRow>().Select(r => r[0]));
        Done(main);
    }

    [Fact]
    public void DebitCreditCollectionAndPaymentGiveTheBalanceAndItsDirection()
    {
        using var main = Open();
        NewCari(main, "Müşteri"); NewCari(main, "Tedarikçi", type: 1);
        int customer = IdOf("MÜŞTERİ"), supplier = IdOf("TEDARİKÇİ");
        Select(main, customer);
        Card(main, f =>
        {
            // Only the first posting's dialogs are checked. They mention 0,00 ₺ and 100,00 ₺, the
            // balances before and after that debit.
            var seen = Post(main, 0, 100m); Post(main, 1, 30m); Post(main, 2, 20m); Post(main, 3, 5m);
            Assert.Contains(seen, s => s.Contains("0,00 ₺") && s.Contains("100,00 ₺"));
            Assert.Equal(5500, Balance(customer));
            // A positive balance on a customer shows the direction Alacak with the amount 55,00 ₺.
            Assert.Equal("Alacak", Ui.Field<Label>(main, "detailBalanceDirection").Text);
            Assert.Equal("55,00 ₺", Ui.Field<Label>(main, "detailBalanceAmount").Text);
            // One grid row per posting: four movements.
            Assert.Equal(4, Ui.Field<DataGridView>(main, "hareketler").Rows.Count);
        });
        Select(main, supplier);
        Card(main, f =>
        {
            // Credit 80 then payment 30 give -8000 + 3000 = -5000 kuruş, which on a supplier reads
            // as Tedarikçiye Borç, 50,00 ₺.
            Post(main, 1, 80m); Post(main, 3, 30m);
            Assert.Equal("Tedarikçiye Borç", Ui.Field<Label>(main, "detailBalanceDirection").Text);
            Assert.Equal("50,00 ₺", Ui.Field<Label>(main, "detailBalanceAmount").Text);
        });
        Done(main);
    }

    static void ChooseMovement(MainForm main, string description)
    {
        var grid = Ui.Field<DataGridView>(main, "hareketler");
        // Makes the movement with this description current, with the focus on its Tarih cell.
        // First throws when no row carries the description.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Açıklama"].Value == description).Cells["Tarih"];
    }

    [Fact]
    public void MovementIsEditedAndDeletedWithAReason()
    {
        using var main = Open();
        NewCari(main, "Ayşe");
        int id = IdOf("AYŞE");
        var seen = new List<string>();
        // Tries each reason in turn against the same window and re-reads its controls each time.
        // The last TextBox takes the reason. The button is Kalıcı Sil in a delete window and
        // Kaydet otherwise, and an amount of 0 leaves the amount as it is.
        void Change(Form f, decimal amount, params string[] reasons)
        {
            foreach (var reason in reasons)
            {
                var boxes = Ui.Descendants(f).ToList();
                if (amount > 0) boxes.OfType<NumericUpDown>().First().Value = amount;
                boxes.OfType<TextBox>().Last().Text = reason;
                Ui.Button(f, f.Text.Contains("Sil") ? "Kalıcı Sil" : "Kaydet").PerformClick();
            }
        }
        Card(main, f =>
        {
            Ui.Field<TextBox>(main, "aciklama").Text = "ilk"; Post(main, 0, 100m);
            Ui.Field<TextBox>(main, "aciklama").Text = "ikinci"; Post(main, 0, 40m);
            ChooseMovement(main, "ilk");
            // "kısa" has four letters and falls under the five-letter minimum, so the window stays
            // open. The second reason then saves the amount as 75,00.
            using (var d = new Dialogs(Script(new() { ["Cari Hareket Düzenle"] = g => Change(g, 75m, "kısa", "yanlış tutar girildi") }))) { Ui.Call(main, "EditSelectedMovement"); seen.AddRange(d.Seen); }
            ChooseMovement(main, "ikinci");
            // Deleting also asks for a reason and warns that the row is removed for good.
            using (var d = new Dialogs(Script(new() { ["Cari Hareket Sil"] = g => Change(g, 0, "mükerrer kayıt") }))) { Ui.Call(main, "CancelSelectedMovement"); seen.AddRange(d.Seen); }
        });
        Assert.Contains(seen, s => s.Contains("değişiklik nedeni en az 5 karakter olmalı"));
        Assert.Contains(seen, s => s.Contains("kalıcı silinecek"));
        // Only the edited row remains, at 7500 kuruş: the edit replaced the amount and the delete
        // left no row behind.
        Assert.Equal(new object[] { 7500L }, Db.Query("SELECT tutar_kurus FROM hareketler WHERE cari_id=@c", ("@c", id)).Rows.Cast<DataRow>().Select(r => r[0]));
        Done(main);
    }

    [Fact]
    public void ReversedMovementIsCancelledWithAReasonAndThenProtected()
    {
        using var main = Open();
        NewCari(main, "Fatma");
        int id = IdOf("FATMA");
        var seen = new List<string>();
        Card(main, f =>
        {
            Ui.Field<TextBox>(main, "aciklama").Text = "hatalı"; Post(main, 0, 60m);
            ChooseMovement(main, "hatalı");
            // The reversal window needs a reason before Ters İşlem Yap goes through.
            using (var d = new Dialogs(Script(new() { ["Ters İşlem"] = g => { Ui.Descendants(g).OfType<TextBox>().First().Text = "müşteri itiraz etti"; Ui.Button(g, "Ters İşlem Yap").PerformClick(); } }))) { Ui.Call(main, "DeleteHareket"); seen.AddRange(d.Seen); }
            ChooseMovement(main, "hatalı");
            // The movement is now linked to its reversal, so editing it is refused with a message
            // instead of opening the edit form.
            using (var d = new Dialogs(Agree)) { Ui.Call(main, "EditSelectedMovement"); seen.AddRange(d.Seen); }
        });
        // The 60,00 debit and its reversal cancel out to 0, and both rows stay in the table.
        Assert.Equal(0, Balance(id));
        Assert.Equal(2L, Db.Query("SELECT COUNT(*) FROM hareketler WHERE cari_id=@c", ("@c", id)).Rows[0][0]);
        Assert.Contains(seen, s => s.Contains("ters işlem bağlantılı hareket doğrudan değiştirilemez"));
        Done(main);
    }

    [Fact]
    public void RiskLimitWarnsDuringACreditSale()
    {
        using var main = Open();
        // A risk limit of 50,00 set against the 60,00 credit sale below.
        NewCari(main, "Limitli", limit: 50m);
        int id = IdOf("LİMİTLİ");
        // Price 6000 kuruş, with 10000 milli units in stock.
        Db.Execute("INSERT INTO urunler(barkod,ad,satis_kurus,stok_milli,kdv_yuzde) VALUES('8690000000011','ÇAY',6000,10000,20)");
        Assert.True((bool)Ui.Call(main, "AddToBasket", 1, "ÇAY", 6000L)!);
        // The sale's customer is set through the private preferredSaleCustomerId field instead of
        // being picked on screen.
        typeof(MainForm).GetField("preferredSaleCustomerId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(main, id);
        // The sale confirmation gets Yes and every other window gets OK, including the risk
        // warning. After that the test expects no sale to be recorded.
        using (var dialogs = new Dialogs(f => f.Text.Contains("Satış Onayı") ? DialogResult.Yes : DialogResult.OK))
        {
            Ui.Call(main, "Sell", "VERESIYE");
            Assert.True(dialogs.Seen.Any(s => s.Contains("Cari risk limiti aşılıyor") && s.Contains("tanımlı limit: 50,00 ₺")), string.Join("\n", dialogs.Seen));
        }
        Assert.Equal(0L, Db.Query("SELECT COUNT(*) FROM satislar").Rows[0][0]);
        Select(main, id);
        // A 60,00 debit posted on the card hits the same limit: it is refused and the balance
        // stays 0.
        Assert.Contains(Post(main, 0, 60m), s => s.Contains("Cari risk limiti asildi; borc hareketi kaydedilmedi."));
        Assert.Equal(0, Balance(id));
        Done(main);
    }

    [Fact]
    public void StatementForADateRangeGoesToPdfAndToTheStatementReport()
    {
        using var main = Open();
        NewCari(main, "Ekstre Cari");
        int id = IdOf("EKSTRE CARİ");
        var from = DateTime.Today.AddDays(-10);
        // Movements fall at from-5, from+2 and from+3 days. The first lies before the range, so
        // the statement query returns 2 rows and the 100,00 becomes an opening balance of 10000
        // kuruş.
        Post(main, 0, 100m, from.AddDays(-5)); Post(main, 0, 40m, from.AddDays(2)); Post(main, 2, 15m, from.AddDays(3));
        // PrintStatement's query; the report is drawn onto a bitmap to read what it holds.
        var rows = Db.Query("SELECT tarih,tur,tutar_kurus,aciklama FROM hareketler WHERE cari_id=@id AND tarih BETWEEN @f AND @t ORDER BY tarih,id", ("@id", id), ("@f", from.ToString("yyyy-MM-dd")), ("@t", DateTime.Today.ToString("yyyy-MM-dd")));
        Assert.Equal(2, rows.Rows.Count);
        // 10000 is passed as the opening balance, matching the debit dated before the range.
        using var report = new CariStatementReport("FİRMA", "EKSTRE CARİ", "", "", from, DateTime.Today, 10000, rows);
        var document = Ui.Field<System.Drawing.Printing.PrintDocument>(report, "document");
        // The begin-print step runs first, as PrintDocument does before its first page.
        Ui.Call(document, "OnBeginPrint", new System.Drawing.Printing.PrintEventArgs());
        int pages = 0; System.Drawing.Printing.PrintPageEventArgs page;
        do
        {
            using var bitmap = new Bitmap(827, 1169); using var g = Graphics.FromImage(bitmap);
            // Page and margin bounds are given in the bitmap's size. The loop keeps drawing until
            // the report sets HasMorePages to false.
            page = new(g, new Rectangle(48, 52, 731, 1062), new Rectangle(0, 0, 827, 1169), new System.Drawing.Printing.PageSettings());
            Ui.Call(report, "DrawPage", document, page); pages++;
        } while (page.HasMorePages);
        // One page, and the running balance ends at 10000 + 4000 - 1500 = 12500 kuruş.
        Assert.Equal((1, 12500L), (pages, Ui.Field<long>(report, "running")));
        // The card's "🖨 Yazdır / PDF": Evet saves the statement as the PDF file named in the file dialog.
        var pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        // The card's range pickers are set to the same range before PrintStatement runs.
        Select(main, id); Ui.Field<DateTimePicker>(main, "from").Value = from; Ui.Field<DateTimePicker>(main, "to").Value = DateTime.Today;
        // The save dialog is matched by either an English or a Turkish title, and both answer with
        // the temp PDF path.
        using (var dialogs = new Dialogs(Script(new() { ["Save"] = SaveAs(pdf), ["Kaydet"] = SaveAs(pdf) }))) { Ui.Call(main, "PrintStatement"); Assert.Contains(dialogs.Seen, s => s.Contains("Ekstre PDF olarak kaydedildi")); }
        using var file = PdfDocument.Open(pdf);
        Assert.Equal(1, file.NumberOfPages);
        // The exporter draws each page as one JPEG: there is no text layer for PdfPig to read.
        var image = Assert.Single(file.GetPage(1).GetImages());
        // A single image of 1240 by 1754 samples fills the only page.
        Assert.Equal((1240, 1754), (image.WidthInSamples, image.HeightInSamples));
        Assert.Empty(file.GetPage(1).Letters);
        Done(main);
    }

    [Fact]
    public void DebtReportListsDebtorsAndExportsXlsx()
    {
        using var main = Open();
        NewCari(main, "Borçlu"); NewCari(main, "Alacaklı"); NewCari(main, "Kapalı");
        Select(main, IdOf("BORÇLU")); Post(main, 0, 120m);
        // Borçlu gets a 120,00 debit, Alacaklı a 30,00 credit and Kapalı nothing, giving a
        // positive, a negative and a zero balance.
        Select(main, IdOf("ALACAKLI")); Post(main, 1, 30m);
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        List<string> names = new(), debtors = new();
        // The report is worked from its own message loop, so any failure is stored and asserted
        // after the window closes.
        Exception? failure = null;
        using (new Dialogs(Script(new()
        {
            ["Cari Borç / Ekstre Raporu"] = f =>
            {
                try
                {
                    var grid = Ui.Descendants(f).OfType<DataGridView>().First();
                    // All three accounts are read in name order before any filter is applied.
                    names.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Ad"].Value));
                    // Filter index 1 keeps only accounts that owe money; the same grid is read
                    // again after the change.
                    Ui.Descendants(f).OfType<ComboBox>().First().SelectedIndex = 1;
                    debtors.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Ad"].Value + " " + r.Cells["Bakiye"].Value));
                    // ExportXlsx opens a save dialog, which the Save and Kaydet entries answer
                    // with the temp path.
                    Ui.Call(f, "ExportXlsx");
                }
                catch (Exception ex) { failure = ex; }
                finally { f.Close(); }
            },
            ["Save"] = SaveAs(file), ["Kaydet"] = SaveAs(file)
        }))) Ui.Call(main, "OpenCariReport");
        Assert.Null(failure);
        Assert.Equal(new[] { "ALACAKLI", "BORÇLU", "KAPALI" }, names);
        Assert.Equal(new[] { "BORÇLU 120,00 ₺" }, debtors);
        using var zip = ZipFile.OpenRead(file);
        using var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open();
        // Collects the text of every element named t in the first worksheet, whatever its
        // namespace.
        var cells = XDocument.Load(sheet).Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value).ToList();
        // The export follows the filter: ALACAKLI is absent.
        Assert.Contains("BORÇLU", cells); Assert.Contains("120,00 ₺", cells); Assert.DoesNotContain("ALACAKLI", cells);
        Done(main);
    }

    /// <summary>
    /// Fills the file dialog with the given path.
    /// </summary>
    static Action<Form> SaveAs(string path) => f => Ui.AnswerFileDialog(f, path);

    [Fact]
    public void DebtRemindersShowACustomerWhoseReminderDateHasCome()
    {
        using var main = Open();
        NewCari(main, "Vadeli"); NewCari(main, "Vadesiz");
        // Vadesiz gets a debit with no reminder date, so it must not count among the reminders.
        Select(main, IdOf("VADESİZ")); Post(main, 0, 20m);
        Select(main, IdOf("VADELİ"));
        // For Vadeli, any window the posting opens that has a date picker gets it ticked and set
        // to today. The reminder date has therefore come, although the debit is dated 30 days
        // back.
        Post(main, 0, 90m, DateTime.Today.AddDays(-30), f =>
        {
            var due = Ui.Descendants(f).OfType<DateTimePicker>().FirstOrDefault();
            if (due is not null) { due.Checked = true; due.Value = DateTime.Today; }
            return Agree(f);
        });
        // RefreshReminderBadge returns the count the badge shows: only Vadeli.
        Assert.Equal(1, (int)Ui.Call(main, "RefreshReminderBadge")!);
        Assert.Equal("🔔 Ödemeler (1)", Ui.Field<Button>(main, "reminderBadge").Text);
        var listed = new List<string>();
        // Reads the reminder grid through its ad and remaining columns, then closes the window.
        using (new Dialogs(Script(new() { ["Ödeme Hatırlatmaları"] = f => { listed.AddRange(Ui.Descendants(f).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>().Select(r => r.Cells["ad"].Value + " " + r.Cells["remaining"].Value)); f.Close(); } })))
            Ui.Call(main, "ShowReminderList", false);
        Assert.Equal(new[] { "VADELİ 90,00 ₺" }, listed);
        Done(main);
    }
}
