/*
 * Drives the stock screen end to end through its real forms and checks the database and grid
 * afterwards. Each test resets the data with TestRoot.WithAdmin and seeds products with the
 * Product helper, which takes prices in kuruş and stock in thousandths of a unit. It opens the
 * main form and answers every dialog through a Dialogs callback. Editors are usually filled inside
 * that callback and saved through a click queued with BeginInvoke. A "busy" Tag keeps a form from
 * being filled twice, and clearing that Tag lets the next pass fill it again. Private members of
 * the forms are reached through reflection helpers.
 */
using System.ComponentModel;
using System.Data;
using System.Reflection;

namespace RALRANOR.Veresiye.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another, so these tests never touch the shared
/// database at the same time.
/// </summary>
[Collection("data")]
public class StockTests
{
    /// <summary>
    /// Binding flags that reach private and static members as well as public ones; every reflection
    /// lookup below uses them.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// A counter shared by every test in the run, so each default barcode ("8691", "8692", …) is
    /// new even though the database is reset.
    /// </summary>
    static int serial;
    /// <summary>
    /// Inserts a product row directly: price in kuruş (1000 = 10,00 ₺), stock and critical level in
    /// thousandths (2000 = 2 units), code "K"+name. It returns the id by looking the name up again,
    /// so names within one test must differ.
    /// </summary>
    static long Product(string name, long price, string category = "", long stock = 0, long critical = 0, string? barcode = null)
    {
        // With no barcode given, "869" is joined to the pre-incremented counter, so the first call
        // gets "8691".
        Db.Exec("INSERT INTO urunler(barkod,kod,ad,kategori,satis_kurus,stok_milli,kritik_stok_milli) VALUES(@b,@k,@a,@c,@p,@s,@kr)",
            ("@b", barcode ?? "869" + ++serial), ("@k", "K" + name), ("@a", name), ("@c", category), ("@p", price), ("@s", stock), ("@kr", critical));
        // The id comes back from the name, which is why each test gives its products distinct
        // names.
        return Convert.ToInt64(Db.Scalar("SELECT id FROM urunler WHERE ad=@a", ("@a", name)));
    }
    /// <summary>
    /// Shorthand for a single value read from the database, used by the assertions.
    /// </summary>
    static object? Value(string sql, params (string, object?)[] args) => Db.Scalar(sql, args);

    /// <summary>The stock screen as the navigation opens it.</summary>
    static Control StockScreen(MainForm main) { main.ShowStockScreen(); Ui.Pump(); return Ui.Field<Control>(main, "stockScreen"); }
    /// <summary>
    /// The screen can hold more than one grid; the stock list is the one with a "Kritik" column.
    /// </summary>
    static DataGridView StockGrid(Control screen) => Ui.Descendants(screen).OfType<DataGridView>().First(g => g.Columns.Contains("Kritik"));
    /// <summary>
    /// Makes the named product's row current, because the screen's buttons and menus act on the
    /// current row.
    /// </summary>
    static void Select(DataGridView grid, string product)
    {
        // Matches the displayed name exactly, so it must match the case the grid shows; it throws
        // when the product is absent.
        var row = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["Ürün"].Value?.ToString() == product);
        grid.CurrentCell = row.Cells["Ürün"];
    }
    /// <summary>An item of the stock screen's "Diğer İşlemler" menu, read from the button's click handler.</summary>
    static ToolStripItem Extra(Control screen, string text)
    {
        // The menu behind this button is not reachable from the button itself, so it is found
        // through the button's Click handlers.
        var more = Ui.Button(screen, "Diğer İşlemler");
        // The key of the Click event in Control's event list has a different field name on
        // different runtimes, so both names are tried.
        var key = typeof(Control).GetField("EventClick", All)?.GetValue(null) ?? typeof(Control).GetField("ClickEvent", All)!.GetValue(null);
        // The button's handler list is read from Component's non-public Events property, keyed by
        // that Click key.
        var handlers = ((EventHandlerList)typeof(Component).GetProperty("Events", All)!.GetValue(more)!)[key]!;
        // Each handler's target is the object behind the delegate; its fields are scanned for the
        // ContextMenuStrip the handler shows.
        var menu = handlers.GetInvocationList().Select(d => d.Target).SelectMany(t => t!.GetType().GetFields(All).Select(f => f.GetValue(t)))
            .OfType<ContextMenuStrip>().First();
        // Items are matched by a part of their text, so the first item whose text contains it
        // wins.
        return menu.Items.Cast<ToolStripItem>().First(i => i.Text.Contains(text));
    }
    /// <summary>
    /// Calls MainForm's private static DrawCode128 through reflection; a null target is passed
    /// because the method is static, and its errors come back wrapped in TargetInvocationException.
    /// </summary>
    static readonly Action<Graphics, string, RectangleF> Draw = (g, v, r) => typeof(MainForm).GetMethod("DrawCode128", All)!.Invoke(null, new object[] { g, v, r });
    /// <summary>
    /// The Code 128 pattern table from MainForm's static field, handed to the label designer as it
    /// stands.
    /// </summary>
    static readonly string[] Patterns = (string[])typeof(MainForm).GetField("Code128Patterns", All)!.GetValue(null)!;
    /// <summary>
    /// An xlsx file is a zip of XML parts. Joining the text of every entry lets a plain Contains
    /// find any cell text, whichever part holds it.
    /// </summary>
    static string XlsxText(string path) { using var zip = System.IO.Compression.ZipFile.OpenRead(path); return string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd())); }
    /// <summary>Without a printer Mono's print preview warns on every repaint: the preview is hidden before it closes.</summary>
    static DialogResult NoPreview(Form f) { if (f is PrintPreviewDialog preview) preview.PrintPreviewControl.Visible = false; return DialogResult.OK; }
    /// <summary>The control in the caption's row of an AddField layout.</summary>
    static T Field<T>(Control root, string caption) where T : Control
    {
        // The caption must match exactly; the first label with that text is used.
        var label = Ui.Descendants(root).OfType<Label>().First(l => l.Text == caption);
        var table = (TableLayoutPanel)label.Parent!;
        // Captions sit in column 0 and their controls in column 1 of the same row, so the row of
        // the label finds the control.
        return (T)table.GetControlFromPosition(1, table.GetPositionFromControl(label).Row)!;
    }
    /// <summary>Mono shows a file dialog as a form that keeps its dialog in a field.</summary>
    static CommonDialog? FileDialog(Form form) => form.GetType().GetFields(All).Select(f => f.GetValue(form)).OfType<CommonDialog>().FirstOrDefault();

    /// <summary>
    /// Three passes of the card: an empty save, then a save with a 0 price whose prompt is
    /// declined, then the same 0 price confirmed.
    /// </summary>
    [Fact]
    public void AddProductGivesCodeAndPluRefusesEmptyNameAndAsksForZeroPrice()
    {
        // Seeds one product holding PLU 1, so the new card is expected to take PLU 2.
        TestRoot.WithAdmin();
        Product("Mevcut", 500);
        Db.Exec("UPDATE urunler SET plu=1");
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        // Which pass of the new-product card the callback is on; it moves on when a message or
        // prompt is answered.
        int step = 0;
        using var dialogs = new Dialogs(f =>
        {
            if (f.Text.EndsWith("Yeni Stok Kartı"))
            {
                // The callback can see the same open card again; the busy Tag makes it act once
                // per pass.
                if (f.Tag as string == "busy") return null;
                f.Tag = "busy";
                var save = Ui.Button(f, "Ürünü Kaydet");
                // Pass 0 saves the empty card, so the required-name message appears.
                if (step == 0) { step = 1; f.BeginInvoke(new Action(save.PerformClick)); return null; }
                Field<TextBox>(f, "Ürün adı *").Text = "süt";
                Field<ComboBox>(f, "Birim").Text = "Litre";
                // Index 2 of the VAT list is expected to store 10 percent, per the assertion
                // below.
                Field<ComboBox>(f, "Ürün KDV oranı *").SelectedIndex = 2;
                // 20 ₺ purchase price is stored as 2000 kuruş.
                Field<NumericUpDown>(f, "Alış fiyatı (₺)").Value = 20;
                // Pass 1 saves with the sale price still at its default, which brings up the
                // zero-price prompt checked below.
                if (step == 1) { step = 2; f.BeginInvoke(new Action(save.PerformClick)); return null; }
                // The last pass sets a 0 sale price on purpose, so the prompt comes again and is
                // accepted this time.
                Field<NumericUpDown>(f, "Satış fiyatı (KDV dahil ₺)").Value = 0;
                f.BeginInvoke(new Action(save.PerformClick)); return null;
            }
            // The answer is computed before step is raised: the prompt from pass 1 (step 2) gets
            // No and keeps the card open, and the later one gets Yes and saves.
            var answer = step == 2 ? DialogResult.No : DialogResult.Yes;
            if (f.Text.Contains("Sıfır satış")) { step++; }
            // Clearing the busy mark lets the callback fill the still-open card again on its next
            // pass.
            foreach (var open in Application.OpenForms.Cast<Form>().Where(o => o.Text.EndsWith("Yeni Stok Kartı"))) open.Tag = null;
            return answer;
        });
        Ui.Button(screen, "Ürün Ekle").PerformClick();
        Assert.Contains(dialogs.Seen, s => s.Contains("Ürün adı zorunludur."));
        Assert.Contains(dialogs.Seen, s => s.StartsWith("Sıfır satış fiyatını onayla"));
        // The name typed as "süt" is stored upper-cased with Turkish rules as "SÜT".
        var row = Db.Query("SELECT * FROM urunler WHERE ad='SÜT'").Rows[0];
        // The code is "STK-" and the id padded to six digits, so id 2 gives "STK-000002"; the
        // empty barcode takes the same value.
        Assert.Equal("STK-" + Convert.ToInt64(row["id"]).ToString("D6"), row["kod"]);
        Assert.Equal(row["kod"], row["barkod"]);
        Assert.Equal(2L, row["plu"]);
        Assert.Equal("LİTRE", row["birim"]);
        Assert.Equal(10L, row["kdv_yuzde"]);
        Assert.Equal(2000L, row["alis_kurus"]);
        Assert.Equal(0L, row["satis_kurus"]);
        Assert.Contains(StockGrid(screen).Rows.Cast<DataGridViewRow>(), r => r.Cells["Ürün"].Value?.ToString() == "SÜT");
    }

    /// <summary>
    /// The first save gets an empty change reason and is refused; the second carries a reason and
    /// goes through.
    /// </summary>
    [Fact]
    public void EditProductAsksAReasonForAPriceChange()
    {
        TestRoot.WithAdmin();
        var id = Product("ÇAY", 1000);
        Db.Exec("UPDATE urunler SET kdv_yuzde=20 WHERE id=@id", ("@id", id));
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        Select(StockGrid(screen), "ÇAY");
        // Starts empty so the first pass writes an empty reason, and is set only after that pass
        // has used it.
        string reason = "";
        using var dialogs = new Dialogs(f =>
        {
            if (f.Text.EndsWith("Ürün Kartını Düzenle"))
            {
                if (f.Tag as string == "busy") return null;
                f.Tag = "busy";
                // 12,50 ₺ is expected to be stored as 1250 kuruş.
                Field<NumericUpDown>(f, "Satış fiyatı (KDV dahil ₺)").Value = 12.5m;
                Field<TextBox>(f, "Değişiklik nedeni").Text = reason;
                reason = "Tedarikçi zammı";
                f.BeginInvoke(new Action(Ui.Button(f, "Ürünü Kaydet").PerformClick)); return null;
            }
            // Any message clears the busy mark on open editors, so the editor is filled again with
            // the reason now set.
            foreach (var open in Application.OpenForms.Cast<Form>().Where(o => o.Text.EndsWith("Düzenle"))) open.Tag = null;
            return DialogResult.OK;
        });
        Ui.Button(screen, "Düzenle").PerformClick();
        Assert.Contains(dialogs.Seen, s => s.Contains("İşlem nedeni 5-500 karakter olmalıdır."));
        Assert.Equal(1250L, Value("SELECT satis_kurus FROM urunler WHERE id=@id", ("@id", id)));
        // The price-change log keeps the old price of 1000 kuruş.
        Assert.Equal(1000L, Value("SELECT eski_kurus FROM ralranor_fiyat_degisim_logu WHERE urun_id=@id", ("@id", id)));
    }

    /// <summary>
    /// Adds a category, renames it, then moves every product of "Gıda" into it.
    /// </summary>
    [Fact]
    public void CategoriesAreAddedRenamedAndTheirProductsMoved()
    {
        TestRoot.WithAdmin();
        // Starts from a single known category so the sorted list below holds only two names.
        Db.Exec("DELETE FROM stok_kategorileri");
        Db.Exec("INSERT INTO stok_kategorileri(ad) VALUES('Gıda')");
        Product("Un", 100, "Gıda"); Product("Şeker", 100, "Gıda");
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        // The first name answers the add prompt and the second the rename prompt, in that order.
        var names = new Queue<string>(new[] { "İçecek", "Meşrubat" });
        // Records the manager form so its queued steps are started only once, however often the
        // callback sees it.
        Form? manager = null;
        using var dialogs = new Dialogs(f =>
        {
            if (f.Text.EndsWith("Stok Kategorileri"))
            {
                if (manager != null) return null;
                manager = f;
                var grid = Ui.Descendants(f).OfType<DataGridView>().First();
                // The steps are queued, so they run after the manager is shown and each prompt
                // they open goes back through this callback.
                f.BeginInvoke(new Action(() =>
                {
                    Ui.Button(f, "Kategori Ekle").PerformClick();
                    Ui.Button(f, "Adını Düzenle").PerformClick();
                    // The move acts on the current row, so "Gıda" is made current first.
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["ad"].Value?.ToString() == "Gıda").Cells[0];
                    Ui.Button(f, "Ürünleri Taşı").PerformClick();
                    f.Close();
                }));
                return null;
            }
            // The rename prompt has this caption exactly as it stands; both text prompts get the
            // next queued name.
            if (f.Text.EndsWith("Yeni Kategori") || f.Text == "RALRANOR Veresiye | ") { Ui.Descendants(f).OfType<TextBox>().First().Text = names.Dequeue(); return DialogResult.OK; }
            // The target chooser is accepted as it is and the move confirmation is answered Yes;
            // the result below expects the target to be "Meşrubat".
            return f.Text.EndsWith("Hedef Kategori Seç") ? DialogResult.OK : DialogResult.Yes;
        });
        Ui.Button(screen, "Kategoriler").PerformClick();
        // "İçecek" is gone because it was renamed, not added a second time.
        Assert.Equal(new[] { "Gıda", "Meşrubat" }, Db.Query("SELECT ad FROM stok_kategorileri ORDER BY ad").Rows.Cast<DataRow>().Select(r => r[0]));
        Assert.Equal(2L, Value("SELECT COUNT(*) FROM urunler WHERE kategori='Meşrubat'"));
        Assert.Contains(dialogs.Seen, s => s.Contains("2 ürün 'Gıda' kategorisinden 'Meşrubat' kategorisine taşınsın mı?"));
    }

    /// <summary>
    /// In 5 units, a refused withdrawal of 10 units, then out 3 units; the history is read
    /// afterwards.
    /// </summary>
    [Fact]
    public void StockMovesInAndOutAndShowsInTheHistory()
    {
        TestRoot.WithAdmin();
        // Starts with 2 units of stock (2000 thousandths).
        var id = Product("Pirinç", 100, stock: 2000);
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        // Set when a message appears while the movement form is open, so the form is cancelled
        // instead of being filled again.
        bool failed = false;
        // Direction 0 is an entry and 1 is a withdrawal. The second withdrawal exceeds the 7 units
        // held after the entry.
        var moves = new Queue<(int Direction, decimal Amount, string Note)>(new[] { (0, 5m, "Sayım fazlası"), (1, 10m, "Fire çıkışı"), (1, 3m, "Bozuk ürün") });
        using var dialogs = new Dialogs(f =>
        {
            if (f.Text.Contains("Stok Giriş / Çıkış - "))
            {
                // After a refused save the same form is cancelled, so the next loop pass opens a
                // fresh form with the next movement.
                if (f.Tag as string == "busy") return failed ? DialogResult.Cancel : null;
                // A new form starts with the failure flag cleared.
                f.Tag = "busy"; failed = false;
                var (direction, amount, note) = moves.Dequeue();
                Field<ComboBox>(f, "İşlem türü").SelectedIndex = direction;
                Field<NumericUpDown>(f, "Miktar").Value = amount;
                Field<TextBox>(f, "Açıklama").Text = note;
                f.BeginInvoke(new Action(Ui.Button(f, "Kaydet").PerformClick)); return null;
            }
            // The only other dialog expected here is the insufficient-stock message.
            failed = true;
            return DialogResult.OK;
        });
        for (int i = 0; i < 3; i++) { Select(StockGrid(screen), "Pirinç"); Ui.Button(screen, "Stok Giriş/Çıkış").PerformClick(); }
        Assert.Contains(dialogs.Seen, s => s.Contains("Yetersiz stok."));
        // 2 + 5 − 3 = 4 units, 4000 thousandths; the refused 10 leaves no trace.
        Assert.Equal(4000L, Value("SELECT stok_milli FROM urunler WHERE id=@id", ("@id", id)));
        // Withdrawals are stored as negative amounts, and only the two accepted movements are
        // recorded.
        Assert.Equal(new[] { "GIRIS:5000", "CIKIS:-3000" }, Db.Query("SELECT tur||':'||miktar_milli FROM stok_hareketleri ORDER BY id").Rows.Cast<DataRow>().Select(r => r[0]));

        // Stops the first callback so that only the viewer below answers the history form.
        dialogs.Dispose();
        List<string>? history = null;
        using var viewer = new Dialogs(f =>
        {
            // Captures the grid's formatted rows from the first form that has a grid, and keeps
            // that capture.
            history ??= Ui.Descendants(f).OfType<DataGridView>().FirstOrDefault()?.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.FormattedValue))).ToList();
            return DialogResult.OK;
        });
        Ui.Button(screen, "Hareket Geçmişi").PerformClick();
        Assert.Equal(2, history!.Count);
        // The newest movement is listed first.
        Assert.Contains("Bozuk ürün", history[0]);
    }

    /// <summary>
    /// Enters counted amounts in the count grid and reads the difference and status columns it
    /// computes.
    /// </summary>
    [Fact]
    public void StockCountComparesWithTheSystemStock()
    {
        TestRoot.WithAdmin();
        Product("Makarna", 100, stock: 10000);
        Product("Bulgur", 100, stock: 3000);
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        DataGridView? grid = null;
        using var dialogs = new Dialogs(f =>
        {
            // Any other dialog is simply accepted.
            if (!f.Text.Contains("Stok Sayım")) return DialogResult.OK;
            // The grid is kept after the form closes so its computed columns can be read below.
            grid ??= Ui.Descendants(f).OfType<DataGridView>().First();
            foreach (var (product, counted) in new[] { ("Makarna", "8"), ("Bulgur", "3") })
            {
                var row = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["Ürün"].Value?.ToString() == product);
                // Editing goes through BeginEdit and EndEdit so the grid handles the value as a
                // user edit.
                grid.CurrentCell = row.Cells["Sayılan"]; grid.BeginEdit(true);
                grid.EditingControl!.Text = counted; grid.EndEdit();
            }
            // Cancel closes the count without applying it.
            return DialogResult.Cancel;
        });
        Ui.Button(screen, "Stok Sayım").PerformClick();
        var rows = grid!.Rows.Cast<DataGridViewRow>().ToDictionary(r => r.Cells["Ürün"].Value!.ToString()!, r => (Fark: r.Cells["Fark"].Value?.ToString(), Durum: r.Cells["Durum"].Value?.ToString()));
        // 10 units in stock and 8 counted give a difference of −2 and "Az"; 3 units and 3 counted
        // give 0 and the tick.
        Assert.Equal(("-2", "Az"), rows["Makarna"]);
        Assert.Equal(("0", "✔"), rows["Bulgur"]);
    }

    [Fact]
    public void CriticalStockIsListed()
    {
        TestRoot.WithAdmin();
        // 1 unit against a critical level of 5 is listed; Tuz's 9 units are not.
        Product("Yağ", 100, stock: 1000, critical: 5000);
        Product("Tuz", 100, stock: 9000, critical: 5000);
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        Ui.Descendants(screen).OfType<CheckBox>().First(c => c.Text == "Yalnız kritik stok").Checked = true;
        var grid = StockGrid(screen);
        Assert.Equal(new[] { "Yağ" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Ürün"].Value?.ToString()));
    }

    /// <summary>
    /// Archiving hides the product from the stock list; the archive window restores it.
    /// </summary>
    [Fact]
    public void ProductIsArchivedAndRestored()
    {
        TestRoot.WithAdmin();
        var id = Product("Sabun", 100);
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        Select(StockGrid(screen), "Sabun");
        // The menu item is reached through the button's handler, without opening the menu.
        Extra(screen, "Seçili Ürünü Arşivle").PerformClick();
        Assert.Equal(0L, Value("SELECT aktif FROM urunler WHERE id=@id", ("@id", id)));
        Assert.DoesNotContain(StockGrid(screen).Rows.Cast<DataGridViewRow>(), r => r.Cells["Ürün"].Value?.ToString() == "Sabun");
        using var dialogs = new Dialogs(f =>
        {
            // Every prompt, including the reactivation question, is answered Yes.
            if (!f.Text.EndsWith("Arşivlenmiş Ürünler")) return DialogResult.Yes;
            if (f.Tag as string == "busy") return null;
            f.Tag = "busy";
            // Restores the first archived product and closes the window in one queued step.
            f.BeginInvoke(new Action(() => { Ui.Button(f, "Ürünü Geri Al").PerformClick(); f.Close(); }));
            return null;
        });
        Extra(screen, "Arşivdekiler").PerformClick();
        Assert.Contains(dialogs.Seen, s => s.Contains("Sabun") && s.Contains("yeniden aktif edilsin mi?"));
        Assert.Equal(1L, Value("SELECT aktif FROM urunler WHERE id=@id", ("@id", id)));
    }

    /// <summary>
    /// Swapping two PLU numbers, then giving a third product a PLU number and taking it away.
    /// </summary>
    [Fact]
    public void PluOrderSwapsAndPluSetsTakeAndFreeANumber()
    {
        TestRoot.WithAdmin();
        long a = Product("Elma", 100), b = Product("Armut", 100), c = Product("Ayva", 100);
        // Gives Elma and Armut their own ids as PLU numbers, so the swap can be checked by
        // comparing with the ids.
        Db.Exec("UPDATE urunler SET plu=id WHERE id IN (@a,@b)", ("@a", a), ("@b", b));
        using var main = Ui.OpenMain();
        // After the swap each product holds the other's former number.
        Ui.Call(main, "SwapPluOrder", (int)a, (int)b);
        Assert.Equal(b, Value("SELECT plu FROM urunler WHERE id=@id", ("@id", a)));
        Assert.Equal(a, Value("SELECT plu FROM urunler WHERE id=@id", ("@id", b)));

        var screen = StockScreen(main);
        var grid = StockGrid(screen);
        Select(grid, "Ayva");
        // The items of the grid's own right-click menu, matched by part of their text.
        ToolStripItem Item(string text) => grid.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text.Contains(text));
        Item("Fotoğraflı PLU'ya Ekle").PerformClick();
        // With the first two numbers taken, Ayva is expected to get 3.
        Assert.Equal(3L, Value("SELECT plu FROM urunler WHERE id=@id", ("@id", c)));
        // The row is found on a freshly read grid before the removal.
        Select(StockGrid(screen), "Ayva");
        Item("Fotoğraflı PLU'dan Kaldır").PerformClick();
        // Removal stores 0 as the PLU number.
        Assert.Equal(0L, Value("SELECT plu FROM urunler WHERE id=@id", ("@id", c)));
    }

    /// <summary>
    /// A 10 percent rise for one category, previewed first and then applied.
    /// </summary>
    [Fact]
    public void BulkPriceChangePreviewsThenApplies()
    {
        TestRoot.WithAdmin();
        // Besides the two priced Kırtasiye products there is a free product of the same category
        // and a product of another category; neither should change.
        long a = Product("Kalem", 1000, "Kırtasiye"), b = Product("Silgi", 125, "Kırtasiye"), free = Product("Broşür", 0, "Kırtasiye"), other = Product("Ekmek", 500, "Fırın");
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        List<string>? preview = null;
        using var dialogs = new Dialogs(f =>
        {
            if (f.Text.EndsWith("Toplu Satış Fiyatı Güncelleme"))
            {
                if (f.Tag as string == "busy") return null;
                f.Tag = "busy";
                var grid = Ui.Descendants(f).OfType<DataGridView>().First();
                f.BeginInvoke(new Action(() =>
                {
                    // Selecting the category by its name; the first combo, number box and text box
                    // are taken to be category, percentage and reason.
                    var category = Ui.Descendants(f).OfType<ComboBox>().First(); category.SelectedItem = "Kırtasiye";
                    Ui.Descendants(f).OfType<NumericUpDown>().First().Value = 10;
                    Ui.Descendants(f).OfType<TextBox>().First().Text = "Yıllık fiyat artışı";
                    Ui.Button(f, "FİYATLARI ÖN İZLE").PerformClick();
                    // The preview rows are captured before applying, since applying may reload the
                    // grid.
                    preview = grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(x => x.Value))).ToList();
                    Ui.Button(f, "ONAYLA VE UYGULA").PerformClick();
                    f.Close();
                }));
                return null;
            }
            return DialogResult.Yes;
        });
        Extra(screen, "Toplu Satış Fiyatı Güncelle").PerformClick();
        // Lets the queued steps and the messages they open finish before asserting.
        Ui.Pump(300);
        // Only the two priced products are previewed; the free product is left out.
        Assert.Equal(2, preview!.Count);
        Assert.Contains(preview, r => r.StartsWith("Kalem|Kırtasiye|") && r.EndsWith("11,00 ₺"));
        Assert.Equal(1100L, Value("SELECT satis_kurus FROM urunler WHERE id=@id", ("@id", a)));
        // 125 kuruş + 10% is 137,5, which is stored as 138.
        Assert.Equal(138L, Value("SELECT satis_kurus FROM urunler WHERE id=@id", ("@id", b)));
        Assert.Equal(0L, Value("SELECT satis_kurus FROM urunler WHERE id=@id", ("@id", free)));
        Assert.Equal(500L, Value("SELECT satis_kurus FROM urunler WHERE id=@id", ("@id", other)));
        Assert.Contains(dialogs.Seen, s => s.Contains("2 ürünün satış fiyatı güncellendi."));
        Assert.StartsWith("11,00", StockGrid(screen).Rows.Cast<DataGridViewRow>().First(r => r.Cells["Ürün"].Value?.ToString() == "Kalem").Cells["Satış Fiyatı"].Value?.ToString());
    }

    /// <summary>
    /// Photos named after a barcode or a product code go to those products; a name that matches
    /// nothing is skipped.
    /// </summary>
    [Fact]
    public void BulkPhotosFromAFolderGoToMatchingProducts()
    {
        var dir = TestRoot.WithAdmin();
        long a = Product("Kola", 100, barcode: "8690001"), b = Product("Gazoz", 100, barcode: "8690002");
        var folder = Directory.CreateDirectory(Path.Combine(dir, "fotolar")).FullName;
        // "8690001" is Kola's barcode, "KGazoz" is Gazoz's code (the helper prefixes "K"), and
        // "9999999" matches nothing.
        foreach (var name in new[] { "8690001", "KGazoz", "9999999" })
            using (var image = new Bitmap(12, 12)) { using (var g = Graphics.FromImage(image)) g.Clear(Color.Red); image.Save(Path.Combine(folder, name + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        string status = "";
        using var dialogs = new Dialogs(f =>
        {
            // The folder picker is answered by setting its path and accepting it.
            if (FileDialog(f) is FolderBrowserDialog picker) { picker.SelectedPath = folder; return DialogResult.OK; }
            if (f.Text.EndsWith("Toplu Ürün Görseli Yükleme"))
            {
                if (f.Tag as string == "busy") return null;
                f.Tag = "busy";
                f.BeginInvoke(new Action(() =>
                {
                    Ui.Button(f, "Klasör Seç / Önizle").PerformClick();
                    // The status is taken to be the last label on the form.
                    status = Ui.Descendants(f).OfType<Label>().Last().Text;
                    Ui.Button(f, "ONAYLA VE YÜKLE").PerformClick();
                    // The form may already have closed itself after loading, so it is closed only
                    // if it still exists.
                    if (!f.IsDisposed) f.Close();
                }));
                return null;
            }
            return DialogResult.Yes;
        });
        Extra(screen, "Toplu Ürün Görselleri").PerformClick();
        Ui.Pump(300);
        // Two files match and one is skipped, as traced above.
        Assert.Equal("2 uygulanabilir, 1 atlanacak/hatalı satır.", status);
        foreach (var id in new[] { a, b })
            Assert.True(Convert.ToInt64(Value("SELECT length(resim) FROM urunler WHERE id=@id", ("@id", id))) > 0);
    }

    [Fact]
    public void Code128IsDrawnAndTheLabelSheetPrints()
    {
        // Start B, 7 symbols and the checksum take 11 modules each, the stop 13, and the quiet zones 2×10: 132 modules of 4 px.
        using (var image = new Bitmap(528, 60))
        {
            // The bars are drawn across the whole bitmap, so each of the 132 modules is 4 px wide.
            using (var g = Graphics.FromImage(image)) { g.Clear(Color.White); Draw(g, "ABC-123", new RectangleF(0, 0, 528, 60)); }
            // One row through the middle of the image, read as dark or light pixels.
            var bar = Enumerable.Range(0, 528).Select(x => image.GetPixel(x, 30).R < 128).ToArray();
            // Each quiet zone is 10 modules × 4 px = 40 px, so pixels 0–39 and 488–527 must stay
            // light.
            Assert.DoesNotContain(true, bar.Take(40).Concat(bar.Skip(488)));
            // The start code begins with a bar at pixel 40, and the stop code ends with a bar at
            // pixel 487.
            Assert.True(bar[40] && bar[487]);
            // Counting light-to-dark edges counts bars: 9 symbols (start, 7 characters, checksum)
            // of 3 bars each and a stop of 4 give 31.
            Assert.Equal(9 * 3 + 4, Enumerable.Range(1, 527).Count(x => bar[x] && !bar[x - 1]));
        }
        using (var g = Graphics.FromImage(new Bitmap(10, 10)))
            Assert.Equal("Barkod Code 128 için 1-80 ASCII karakter içermelidir.", Assert.Throws<TargetInvocationException>(() => Draw(g, "ŞEKER", new RectangleF(0, 0, 10, 10))).InnerException!.Message);

        TestRoot.WithAdmin();
        Product("Defter", 2500, barcode: "ABC-123");
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        Select(StockGrid(screen), "Defter");
        // Counts printed pages.
        int pages = 0;
        using var dialogs = new Dialogs(f =>
        {
            // The preview's document is printed directly, and the preview is then closed with
            // Cancel.
            if (f is PrintPreviewDialog preview)
            {
                // The sheet goes to the virtual PDF printer that .ci/run sets up.
                preview.Document.PrintPage += (_, _) => pages++;
                preview.Document.Print();
                return DialogResult.Cancel;
            }
            if (!f.Text.Contains("Barkod Etiketi Tasarımcısı")) return DialogResult.OK;
            // The designer is handled once: it opens the preview and closes itself in one queued
            // step.
            if (f.Tag as string == "busy") return null;
            f.Tag = "busy";
            f.BeginInvoke(new Action(() => { Ui.Button(f, "Baskı Önizle").PerformClick(); f.Close(); }));
            return null;
        });
        Extra(screen, "Barkod Etiketi Yazdır").PerformClick();
        Assert.DoesNotContain(dialogs.Seen, s => s.Contains("Baskı başlatılamadı"));
        // At least one page must have been produced, and no print error may have been shown.
        Assert.True(pages >= 1);
    }

    /// <summary>
    /// The label studio takes the selected product's name and price; the "Ana Sayfa" item leaves
    /// the stock screen for the dashboard.
    /// </summary>
    [Fact]
    public void LabelStudioTakesTheSelectedProductAndAnaSayfaGoesHome()
    {
        TestRoot.WithAdmin();
        Product("Defter", 2500);
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        Select(StockGrid(screen), "Defter");
        string? shown = null;
        // Reads the designer's private fields while it is open, then cancels it.
        using var dialogs = new Dialogs(f => { if (f is DragDropLabelDesigner) shown = Ui.Field<string>(f, "productName") + "|" + Ui.Field<string>(f, "price"); return DialogResult.Cancel; });
        Extra(screen, "Etiket Tasarım Merkezi").PerformClick();
        // 2500 kuruş is shown as "25,00 ₺".
        Assert.Equal("Defter|25,00 ₺", shown);
        Extra(screen, "Ana Sayfa").PerformClick();
        Ui.Pump();
        Assert.False(main.IsDisposed);
        // Going home hides the stock screen and shows the dashboard without closing the main form.
        Assert.True(Ui.Field<Control>(main, "dashboardScreen").Visible && !screen.Visible);
    }

    /// <summary>
    /// Each designer saves its layout, and a newly created designer of the same kind loads it
    /// again.
    /// </summary>
    [Fact]
    public void LabelDesignersSaveAndReloadTheirTemplates()
    {
        TestRoot.WithAdmin();
        using (var designer = new BarcodeLabelDesigner("Defter", "ABC-123", "25,00 ₺", "Windows varsayılan yazıcı", Draw, Patterns))
        {
            // The quick-size list is answered with its first entry; every other dialog is
            // accepted.
            using var dialogs = new Dialogs(f => { if (f.Text.EndsWith("Hazır Etiket Ölçüleri")) Ui.Descendants(f).OfType<ListBox>().First().SelectedIndex = 0; return DialogResult.OK; });
            // Küçük - 30 × 20 mm: the quick size gives a layout that saves.
            Ui.Call(designer, "ShowQuickSizes");
            // The same template is saved twice, and the second save carries the width change.
            Ui.Call(designer, "SaveTemplate");
            Ui.Field<Dictionary<string, NumericUpDown>>(designer, "numeric")["LabelW"].Value = 50;
            Ui.Call(designer, "SaveTemplate");
            // Both saves must report success.
            Assert.Equal(2, dialogs.Seen.Count(s => s.Contains("Etiket şablonu kaydedildi.")));
        }
        using (var designer = new BarcodeLabelDesigner("Defter", "ABC-123", "25,00 ₺", "Windows varsayılan yazıcı", Draw, Patterns))
            Assert.Equal(50, Ui.Field<Dictionary<string, NumericUpDown>>(designer, "numeric")["LabelW"].Value);

        using (var designer = new DragDropLabelDesigner("Defter", "ABC-123", "25,00 ₺", Draw))
        {
            Ui.Field<NumericUpDown>(designer, "labelWidth").Value = 70;
            // The template is named through a prompt with exactly this caption.
            using var dialogs = new Dialogs(f => { if (f.Text == "RALRANOR | Şablon adı") Ui.Descendants(f).OfType<TextBox>().First().Text = "Raf etiketi"; return DialogResult.OK; });
            Ui.Call(designer, "SaveAs");
        }
        using (var designer = new DragDropLabelDesigner("Defter", "ABC-123", "25,00 ₺", Draw))
        {
            // The reopened designer lists the saved template with a star and selects it, with its
            // width of 70.
            Assert.Equal("★ Raf etiketi", Ui.Field<ComboBox>(designer, "templatePicker").Text);
            Assert.Equal(70, Ui.Field<NumericUpDown>(designer, "labelWidth").Value);
        }
    }

    /// <summary>
    /// A sheet with one bad row is refused as a whole; once the bad row is removed, the good one is
    /// imported.
    /// </summary>
    [Fact]
    public void ExcelProductImportReadsTheSheetAndRefusesABadRow()
    {
        var dir = TestRoot.WithAdmin();
        var template = Path.Combine(dir, "sablon.xlsx");
        SafeExcelImport.CreateTemplate(template, ExcelImportType.Products);
        // The template holds only headers, so the preview has no rows.
        Assert.Empty(SafeExcelImport.Preview(template, ExcelImportType.Products).Rows);

        var table = new DataTable();
        foreach (var h in SafeExcelImport.ProductHeaders) table.Columns.Add(h);
        // Values are in header order. Comma decimals are read as "120,50" ₺ → 12050 kuruş and
        // "3,5" units → 3500 thousandths.
        table.Rows.Add("8691111", "K-1", "Peynir", "Şarküteri", "Kg", "80", "120,50", "3,5", "10");
        // VAT 18 is not an allowed rate, so this row gets an error status.
        table.Rows.Add("8692222", "K-2", "Zeytin", "Şarküteri", "Kg", "50", "70", "1", "18");
        var path = Path.Combine(dir, "urunler.xlsx");
        XlsxReportWriter.Write(path, table, "Ürünler", DateTime.Today, DateTime.Today);
        var plan = SafeExcelImport.Preview(path, ExcelImportType.Products);
        Assert.Equal(new[] { "EKLENECEK", "HATA: KDV yalnızca 0, 1, 10 veya 20 olabilir." }, plan.Rows.Select(r => r.Status));
        // Commit refuses a plan with any error row and writes nothing, as the count below shows.
        Assert.Equal("Aktarılabilir kayıt yok veya hatalı satır var.", Assert.Throws<InvalidOperationException>(() => SafeExcelImport.Commit(plan)).Message);
        Assert.Equal(0L, Value("SELECT COUNT(*) FROM urunler"));

        // Removing the bad row leaves only the valid row, so the commit goes through.
        table.Rows.RemoveAt(1);
        XlsxReportWriter.Write(path, table, "Ürünler", DateTime.Today, DateTime.Today);
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        // The screen is already open when the commit runs; it is shown again before the grid is
        // read.
        Assert.Equal(1, SafeExcelImport.Commit(SafeExcelImport.Preview(path, ExcelImportType.Products)).Count);
        StockScreen(main);
        Assert.Contains(StockGrid(screen).Rows.Cast<DataGridViewRow>(), r => r.Cells["Ürün"].Value?.ToString() == "PEYNİR");
        var row = Db.Query("SELECT * FROM urunler").Rows[0];
        // The name is upper-cased with Turkish rules as "PEYNİR", and the numbers are converted as
        // traced above.
        Assert.Equal(("PEYNİR", 12050L, 3500L, 10L), (row["ad"], row["satis_kurus"], row["stok_milli"], row["kdv_yuzde"]));
    }

    /// <summary>
    /// The export writes exactly the rows the grid shows under the current search and critical
    /// filter.
    /// </summary>
    [Fact]
    public void InventoryExportsToXlsxTheRowsTheGridShows()
    {
        var dir = TestRoot.WithAdmin();
        Product("KALEM", 1000, "Kırtasiye", stock: 4000);
        // Both cheeses match the search; only TULUM is below its critical level (1 unit against
        // 2).
        Product("TULUM PEYNİRİ", 1000, stock: 1000, critical: 2000); Product("BEYAZ PEYNİR", 1000, stock: 9000, critical: 2000);
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        Ui.Descendants(screen).OfType<TextBox>().First(t => t.PlaceholderText.StartsWith("Ürün adı")).Text = "peynir";
        var critical = Ui.Descendants(screen).OfType<CheckBox>().First(c => c.Text == "Yalnız kritik stok");
        // The prompt titled "Stok" is answered Yes; any other form goes through the preview
        // helper.
        using var dialogs = new Dialogs(f => f.Text == "Stok" ? DialogResult.Yes : NoPreview(f));
        var exports = Path.Combine(dir, "exports");
        // The filtered list holds what the grid shows: Turkish upper-case names match the lower-case search.
        foreach (var (tick, shown) in new[] { (false, new[] { "BEYAZ PEYNİR", "TULUM PEYNİRİ" }), (true, new[] { "TULUM PEYNİRİ" }) })
        {
            critical.Checked = tick; Ui.Pump();
            // Earlier exports are deleted so that exactly one stock list file is found on each
            // pass.
            if (Directory.Exists(exports)) foreach (var old in Directory.GetFiles(exports, "Stok_Listesi_*.xlsx")) File.Delete(old);
            Ui.Button(screen, "Excel / Yazdır").PerformClick();
            Assert.Equal(shown, StockGrid(screen).Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Ürün"].Value?.ToString()));
            // Single throws unless the export wrote exactly one list file.
            var list = XlsxText(Directory.GetFiles(exports, "Stok_Listesi_*.xlsx").Single());
            Assert.All(shown, p => Assert.Contains(p, list));
            // KALEM never matches the search, and BEYAZ is listed only while the critical filter
            // is off.
            Assert.DoesNotContain("KALEM", list); Assert.Equal(!tick, list.Contains("BEYAZ"));
        }
        // The same action also writes a stock cost file to the exports folder.
        Assert.Contains(Directory.GetFiles(exports, "*.xlsx"), f => Path.GetFileName(f).StartsWith("Finans_Stok_Maliyet_"));
    }

    /// <summary>
    /// The unpriced list and the repriced shelf labels both run without errors, and only the
    /// changed product gets a label.
    /// </summary>
    [Fact]
    public void UnpricedAndRepricedProductsAreListedForLabels()
    {
        var dir = TestRoot.WithAdmin();
        var pen = Product("Kalem", 1000, "Kırtasiye");
        Product("Broşür", 0, "Kırtasiye");
        Product("Ekmek", 500, "Fırın");
        // The direct update runs under a change reason, so it is expected to count as a price
        // change.
        using (CommercialAudit.Because("Zam geldi")) Db.Exec("UPDATE urunler SET satis_kurus=1200 WHERE id=@id", ("@id", pen));
        using var main = Ui.OpenMain();
        var screen = StockScreen(main);
        // The price-change label prompt is answered No, and any preview goes through the preview
        // helper.
        using var dialogs = new Dialogs(f => f.Text == "Fiyat Değişim Etiketi" ? DialogResult.No : NoPreview(f));
        Extra(screen, "Fiyatsız Ürünler").PerformClick();
        Extra(screen, "Fiyatı Değişen Raf Etiketleri").PerformClick();
        // No message may report a "no such" error.
        Assert.DoesNotContain(dialogs.Seen, s => s.Contains("no such"));
        // The label file is named by today's date in yyyyMMdd form.
        var labels = Path.Combine(dir, "exports", "price_change_label_" + DateTime.Today.ToString("yyyyMMdd") + ".xlsx");
        var text = XlsxText(labels);
        Assert.Contains("Kalem", text);
        // Ekmek's price did not change, so it gets no label.
        Assert.DoesNotContain("Ekmek", text);
    }

    /// <summary>
    /// Choosing a product in the chooser adds it to the sale basket.
    /// </summary>
    [Fact]
    public void ProductChooserPutsTheProductInTheBasket()
    {
        TestRoot.WithAdmin();
        Product("Kalem", 1000, stock: 5000);
        Db.Exec("UPDATE urunler SET kdv_yuzde=20");
        using var main = Ui.OpenMain();
        // The sale screen is opened with these flags before the chooser is used.
        Ui.Call(main, "OpenSaleScreen", false, true);
        using var dialogs = new Dialogs(f =>
        {
            if (!f.Text.EndsWith("Sepete ürün seç")) return DialogResult.OK;
            if (f.Tag as string == "busy") return null;
            f.Tag = "busy";
            var grid = Ui.Descendants(f).OfType<DataGridView>().First();
            // Takes the first row, the only product, and adds it in a queued step.
            f.BeginInvoke(new Action(() => { grid.CurrentCell = grid.Rows[0].Cells["Ürün"]; Ui.Button(f, "Sepete Ekle").PerformClick(); }));
            return null;
        });
        Ui.Call(main, "OpenProductChooser");
        // Each basket item exposes Name either as a property or as a field, so both are tried.
        Assert.Equal(new[] { "Kalem" }, Ui.Field<System.Collections.IEnumerable>(main, "basket").Cast<object>().Select(b => b.GetType().GetProperty("Name")?.GetValue(b) ?? b.GetType().GetField("Name")?.GetValue(b)));
    }
}
