/*
 * Checks the main window's shell. It covers which screen panels show after login and after each
 * navigation button, and access rights. It also tests the dashboard's figures and trend, the price
 * lookup, the productivity window, header order, the colour palette and the closing dialog.
 * Screens are recognised by reading private Panel fields. Shown joins the names of the visible
 * ones, so an expected single name means every other listed panel is hidden. SeedSale fills an
 * empty database, and tests close through CloseProgram so the window's closing steps run.
 */
namespace RALRANOR.Veresiye.Tests;

[Collection("data")]
public class MainWindowTests
{
    /// <summary>
    /// The match is on the exact button text, so labels that break across lines must include the
    /// line break.
    /// </summary>
    static Button Nav(Control main, string text) => Ui.Descendants(main).OfType<Button>().First(b => b.Text == text);
    static Panel? Screen(MainForm main, string name) => Ui.Field<Panel?>(main, name);
    /// <summary>
    /// The dashboard lies over the home screen, so both can be visible at once, as after login.
    /// </summary>
    static string Shown(MainForm main) => string.Join(",", new[] { "homeScreen", "dashboardScreen", "saleScreen", "stockScreen", "reportScreen" }.Where(n => Screen(main, n)?.Visible == true));

    /// <summary>A product under its critical stock and one sale of it today.</summary>
    static void SeedSale()
    {
        // Stock of 2000 milli units (2) is below the critical 5000, so the product counts as low
        // stock.
        Db.Execute("INSERT INTO urunler(barkod,kod,ad,satis_kurus,stok_milli,kritik_stok_milli) VALUES(@b,'STK-1',@a,1250,2000,5000)", ("@b", "8690001"), ("@a", "Çay 1 kg"));
        Db.Execute("INSERT INTO cariler(ad,telefon) VALUES(@a,'05321112233')", ("@a", "Ahmet Yılmaz"));
        // The rows refer to id 1 and rely on an empty database, where the first product, customer
        // and sale all get id 1.
        Db.Execute("INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus) VALUES(1,date('now'),'BORC',2500)");
        Db.Execute("INSERT INTO satislar(cari_id,odeme,toplam_kurus) VALUES(1,'VERESIYE',2500)");
        // 2000 milli units at 1250 kuruş = 2500 kuruş, the sale total.
        Db.Execute("INSERT INTO satis_kalemleri(satis_id,urun_id,miktar_milli,fiyat_kurus,toplam_kurus) VALUES(1,1,2000,1250,2500)");
    }

    /// <summary>Answers the closing dialog with "Programı Kapat" so FormClosed runs.</summary>
    static void CloseProgram(MainForm main)
    {
        // The pump lets the closing messages run while the Dialogs scope is still there to answer
        // them.
        using var exit = new Dialogs(f => f.Text.Contains("Oturum İşlemleri") ? DialogResult.No : DialogResult.OK);
        main.Close(); Ui.Pump(100);
    }

    [Fact]
    public void MainWindowOpensAfterLogin()
    {
        TestRoot.WithAdmin();
        SeedSale();
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        Assert.True(main.Visible);
        // The dashboard is in front with its figures read; the customer workspace beneath has its list loaded.
        Assert.True(Screen(main, "dashboardScreen")!.Visible);
        Assert.True(Screen(main, "homeScreen")!.Visible);
        // The seeded sale is today's only sale.
        Assert.Equal("1", Ui.Field<Label>(main, "dashboardSalesCount").Text);
        Assert.Equal(1, Ui.Field<DataGridView>(main, "cariler").Rows.Count);
        CloseProgram(main);
    }

    [Fact]
    public void NavigationEntriesSwitchScreensAndBack()
    {
        TestRoot.WithAdmin();
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        Nav(main, "Hızlı Satış").PerformClick(); Ui.Pump();
        Assert.Equal("saleScreen", Shown(main)); Assert.True(Ui.Field<Control>(main, "salesPluArea").Visible);
        Nav(main, "Cari\nHesaplar").PerformClick(); Ui.Pump();
        Assert.Equal("homeScreen", Shown(main));
        // BHS opens the same sale screen as Hızlı Satış, but without the PLU area.
        Nav(main, "BHS").PerformClick(); Ui.Pump();
        Assert.Equal("saleScreen", Shown(main)); Assert.False(Ui.Field<Control>(main, "salesPluArea").Visible);
        Nav(main, "Stok Yönetimi").PerformClick(); Ui.Pump();
        Assert.Equal("stockScreen", Shown(main));
        Nav(main, "Raporlar").PerformClick(); Ui.Pump();
        Assert.Equal("reportScreen", Shown(main));
        Nav(main, "Ayarlar").PerformClick(); Ui.Pump();
        // Settings is an embedded form, not one of the panels, so no listed screen shows; going
        // home removes it.
        Assert.Equal("", Shown(main)); Assert.NotNull(Ui.Field<Form?>(main, "embeddedSettings"));
        Nav(main, "Ana Sayfa").PerformClick(); Ui.Pump();
        Assert.Equal("dashboardScreen", Shown(main)); Assert.Null(Ui.Field<Form?>(main, "embeddedSettings"));
        // The dashboard's quick action opens the barcode (PLU) sale.
        Ui.Button(Screen(main, "dashboardScreen")!, "Barkodlu Satış").PerformClick(); Ui.Pump();
        Assert.Equal("saleScreen", Shown(main)); Assert.True(Ui.Field<Control>(main, "salesPluArea").Visible);
        // From the sale screen, choosing a customer goes back to the account workspace.
        Ui.Button(main, "Cari Seç / Değiştir").PerformClick(); Ui.Pump();
        Assert.Equal("homeScreen", Shown(main));
        Assert.Empty(dialogs.Seen);
        CloseProgram(main);
    }

    [Fact]
    public void EntryWithoutRightIsDisabledAndRefused()
    {
        TestRoot.WithAdmin();
        // A staff user with only the SALES right.
        AuthService.AddStaff("kasiyer", "Kasiyer", "Kasiyer123!", new[] { "SALES" });
        AuthService.Logout();
        Assert.True(AuthService.Login("kasiyer", "Kasiyer123!"));
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        // Without CARİ the window starts on the sale screen.
        Assert.Equal("saleScreen", Shown(main));
        Assert.False(Nav(main, "Stok Yönetimi").Enabled);
        Assert.False(Nav(main, "Cari\nHesaplar").Enabled);
        Assert.False(Ui.Button(Screen(main, "dashboardScreen")!, "Stok Yönetimi").Enabled);
        // The screen methods are called directly, getting past the disabled buttons. Each gives
        // one refusal message, in this order, and the sale screen stays in front.
        Ui.Call(main, "ShowStockScreen");
        Ui.Call(main, "ShowHome");
        Ui.Call(main, "ShowPriceLookup");
        Assert.Equal("saleScreen", Shown(main));
        Assert.Collection(dialogs.Seen,
            s => Assert.Contains("Stok yönetimi için yetkiniz yok veya oturumunuz sona erdi.", s),
            s => Assert.Contains("Ana sayfa için yetkiniz yok", s),
            s => Assert.Contains("Fiyat gör için yetkiniz yok", s));
        CloseProgram(main);
    }

    [Fact]
    public void DashboardShowsRecentSalesLowStockTotalsAndTrend()
    {
        TestRoot.WithAdmin();
        SeedSale();
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        Nav(main, "Cari\nHesaplar").PerformClick();
        // Inserted after the window opened, so going home must read the figures again. Dated three
        // days back, it lies outside today's figures.
        Db.Execute("INSERT INTO satislar(odeme,toplam_kurus,zaman) VALUES('KART',1000,datetime('now','-3 days'))");
        Nav(main, "Ana Sayfa").PerformClick(); Ui.Pump();
        var recent = Ui.Field<DataGridView>(main, "dashboardRecentSales");
        Assert.Equal("Çay 1 kg", recent.Rows[0].Cells["Ürün"].Value);
        var low = Ui.Field<DataGridView>(main, "dashboardLowStock");
        Assert.Equal(1, low.Rows.Count); Assert.Equal("Çay 1 kg", low.Rows[0].Cells["Ürün"].Value);
        Assert.Equal("1", Ui.Field<Label>(main, "dashboardSalesCount").Text);
        // 2500 kuruş shows as a total containing 25.
        Assert.Contains("25", Ui.Field<Label>(main, "dashboardTotal").Text);
        var trend = Ui.Field<decimal[]>(main, "chartValues");
        // Seven daily values ending today: index 6 holds today's 25, and index 3 holds the 10 from
        // three days ago (6 - 3 = 3).
        Assert.Equal(7, trend.Length); Assert.Equal(25m, trend[6]); Assert.Equal(10m, trend[3]);
        // The period picker reads the totals again: the last 7 days hold both sales.
        Ui.Field<ComboBox>(main, "dashboardPeriod").SelectedIndex = 1;
        Assert.Equal("2", Ui.Field<Label>(main, "dashboardSalesCount").Text);
        Ui.Field<ComboBox>(main, "dashboardTrendPeriod").SelectedIndex = 1;
        // Trend index 1 gives 14 daily values.
        Assert.Equal(14, Ui.Field<decimal[]>(main, "chartValues").Length);
        CloseProgram(main);
    }

    [Fact]
    public void AboutWindowOpensFromToolbar()
    {
        TestRoot.WithAdmin();
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        Nav(main, "Hakkında").PerformClick();
        Assert.Contains(dialogs.Seen, s => s.Contains("Program Hakkında") && s.Contains("RALRANOR Veresiye v"));
        CloseProgram(main);
    }

    [Fact]
    public void HeaderOrderDialogShowsItsButtonsAndSavesAMovedEntry()
    {
        TestRoot.WithAdmin();
        using var main = Ui.OpenMain();
        var covered = new List<string>();
        using var dialogs = new Dialogs(f =>
        {
            if (!f.Text.Contains("Üst Menüyü Sırala")) return DialogResult.OK;
            // The Tag marks a dialog already being worked, so later calls for it give no answer
            // and it stays open.
            if (f.Tag as string == "busy") return null;
            f.Tag = "busy";
            // The work is queued so that it runs after the dialog has been laid out and shown.
            f.BeginInvoke(new Action(() =>
            {
                // Each button is the topmost control at its centre and lies inside the dialog.
                covered.AddRange(f.Controls.OfType<Button>().Where(b => f.GetChildAtPoint(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2)) != b || !f.ClientRectangle.Contains(b.Bounds)).Select(b => b.Text));
                // Moving the second entry down and saving puts Ana Sayfa in column 2 and Hızlı
                // Satış in column 1.
                f.Controls.OfType<ListView>().Single().Items[1].Selected = true;
                Ui.Button(f, "Aşağı").PerformClick();
                Ui.Button(f, "Kaydet").PerformClick();
            }));
            return null;
        });
        // The ordering dialog is reached through the Hakkında button's context menu.
        Nav(main, "Hakkında").ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == "Üst Menüyü Sırala").PerformClick();
        Assert.Empty(covered);
        var header = (TableLayoutPanel)Nav(main, "Ana Sayfa").Parent;
        Assert.Equal((2, 1), (header.GetColumn(Nav(main, "Ana Sayfa")), header.GetColumn(Nav(main, "Hızlı Satış"))));
        CloseProgram(main);
    }

    [Fact]
    public void PriceLookupFindsProductByBarcodeAndName()
    {
        TestRoot.WithAdmin();
        SeedSale();
        Db.Execute("INSERT INTO urunler(barkod,kod,ad,satis_kurus) VALUES('8690002','STK-2','Çay Bardağı',500)");
        var until = DateTime.UtcNow.AddSeconds(10);
        // Windows other than the lookup get OK. The lookup window is cancelled once its text shows
        // a price in TL or the time in until has passed; until then it stays open.
        using var dialogs = new Dialogs(f => !f.Text.Contains("Fiyat Gör") ? DialogResult.OK : Dialogs.Texts(f).Contains(" TL") || DateTime.UtcNow > until ? DialogResult.Cancel : null);
        using var main = Ui.OpenMain();
        Nav(main, "Hızlı Satış").PerformClick(); Ui.Pump();
        // Raises the key handler directly with F7.
        void F7() => Ui.Call(main, "OnKeyDown", new KeyEventArgs(Keys.F7));
        // F7 on the sale screen: the barcode box fills the search; an exact barcode gives the price at once.
        Ui.Field<TextBox>(main, "barcodeInput").Text = "8690001";
        F7();
        // 1250 kuruş appears as a price containing 12, and 2000 milli units as Stok: 2.
        Assert.Contains("Çay 1 kg", dialogs.Seen[0]); Assert.Contains("12", dialogs.Seen[0]); Assert.Contains("Stok: 2", dialogs.Seen[0]);
        // A name shared by two products asks for a choice; the stock code finds one.
        Ui.Field<TextBox>(main, "barcodeInput").Text = "Çay";
        // Two products match Çay, so no price appears; a two-second deadline cancels the choice
        // window.
        until = DateTime.UtcNow.AddSeconds(2);
        F7();
        Assert.Contains("Seçim gerekli", dialogs.Seen[1]);
        Ui.Field<TextBox>(main, "barcodeInput").Text = "STK-2";
        until = DateTime.UtcNow.AddSeconds(10);
        F7();
        Assert.Contains("Çay Bardağı", dialogs.Seen[2]); Assert.Contains("5", dialogs.Seen[2]);
        CloseProgram(main);
    }

    [Fact]
    public void ProductivityCentreTabsWorkOnTheDatabase()
    {
        TestRoot.WithAdmin();
        SeedSale();
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        // F8 goes through ProcessCmdKey, and the pump gives the window time to open and fill.
        Ui.Call(main, "ProcessCmdKey", new Message(), Keys.F8); Ui.Pump(800);
        var window = Ui.Field<Form>(main, "productivityWindow");
        var tabs = window.Controls.OfType<TabControl>().Single();
        Assert.Equal(0, tabs.SelectedIndex);
        var alerts = Ui.Descendants(tabs.TabPages[0]).OfType<DataGridView>().Single();
        // Stock over critical stock in units with three decimals: 2000 and 5000 milli units become
        // 2,000 and 5,000.
        Assert.Equal("Çay 1 kg: 2,000 / 5,000", alerts.Rows[0].Cells["Açıklama"].Value);
        // Ctrl+F reuses the window on the search tab.
        Ui.Call(main, "ProcessCmdKey", new Message(), Keys.Control | Keys.F);
        Assert.Same(window, Ui.Field<Form>(main, "productivityWindow")); Assert.Equal(1, tabs.SelectedIndex);
        var input = Ui.Descendants(tabs.TabPages[1]).OfType<TextBox>().Single();
        input.Text = "Ahmet"; Ui.Button(tabs.TabPages[1], "Ara").PerformClick(); Ui.Pump(500);
        var found = Ui.Descendants(tabs.TabPages[1]).OfType<DataGridView>().Single();
        // A customer hit shows name and phone together in one cell.
        Assert.Equal("Cari", found.Rows[0].Cells["Tür"].Value); Assert.Equal("Ahmet Yılmaz  05321112233", found.Rows[0].Cells["Açıklama"].Value);
        input.Text = "Çay"; Ui.Button(tabs.TabPages[1], "Ara").PerformClick(); Ui.Pump(500);
        Assert.Equal("Ürün", found.Rows[0].Cells["Tür"].Value);
        // Ctrl+Shift+G: the day end.
        Ui.Call(main, "ProcessCmdKey", new Message(), Keys.Control | Keys.Shift | Keys.G); Ui.Pump(500);
        Assert.Equal(2, tabs.SelectedIndex);
        // The fourth tab lists the shortcuts.
        Assert.Contains("F8: Yardımcı İşlemler", Dialogs.Texts(tabs.TabPages[3]));
        Assert.Empty(dialogs.Seen);
        window.Close();
        CloseProgram(main);
    }

    [Fact]
    public void PastelPaletteIsAppliedAndKept()
    {
        TestRoot.WithAdmin();
        using var dialogs = new Dialogs();
        // Not in a using block: the test disposes it itself before opening a second window.
        var main = Ui.OpenMain();
        Nav(main, "Ayarlar").PerformClick(); Ui.Pump();
        var settings = Ui.Field<Form>(main, "embeddedSettings");
        var card = Ui.Descendants(settings).OfType<Label>().First(l => l.Text == "RALRANOR Nane Yeşili");
        Ui.Call(card, "OnClick", EventArgs.Empty);
        // Clicking the card picks the palette, and the save button applies it to the open window
        // at once.
        Ui.Call(Ui.Button(settings, "Temayı Kaydet"), "OnClick", EventArgs.Empty);
        Assert.Contains(dialogs.Seen, s => s.Contains("Tema kaydedildi."));
        var mint = Color.FromArgb(205, 244, 222);
        Assert.Equal(mint.ToArgb(), Nav(main, "Hakkında").BackColor.ToArgb());
        Nav(main, "Ana Sayfa").PerformClick();
        CloseProgram(main); main.Dispose();
        // A new login and a new window still show mint, so the palette was stored and not only
        // applied.
        Assert.True(AuthService.Login("yonetici", "Parola123!"));
        using var again = Ui.OpenMain();
        Assert.Equal(mint.ToArgb(), Nav(again, "Hakkında").BackColor.ToArgb());
        CloseProgram(again);
    }

    [Fact]
    public void ClosingAsksForConfirmation()
    {
        TestRoot.WithAdmin();
        using var main = Ui.OpenMain();
        // Cancel on the closing question keeps the window open and the user logged in.
        using (var stay = new Dialogs(DialogResult.Cancel)) { main.Close(); Ui.Pump(); Assert.Contains("Oturum İşlemleri", stay.Seen.Single()); }
        Assert.True(main.Visible); Assert.NotNull(AuthService.CurrentUser);
        CloseProgram(main);
        // Closing through CloseProgram hides the window and logs out without asking for a user
        // switch.
        Assert.False(main.Visible); Assert.False(main.SwitchUserRequested); Assert.Null(AuthService.CurrentUser);
    }

    [Theory]
    [InlineData("Kullanıcı", true)]
    [InlineData("Programı", false)]
    public void ASessionTileAnswersAClickOnItsLabel(string tile, bool switchUser)
    {
        TestRoot.WithAdmin();
        using var main = Ui.OpenMain();
        var clicked = false;
        using var dialogs = new Dialogs(f =>
        {
            var label = Ui.Descendants(f).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith(tile));
            // A click that does nothing leaves the dialog open: the next tick cancels it.
            if (label == null || clicked) return DialogResult.Cancel;
            // The click goes to the label rather than the tile, and the tile must still respond to
            // it.
            clicked = true; Ui.Call(label, "OnClick", EventArgs.Empty);
            return null;
        });
        main.Close(); Ui.Pump();
        // The Kullanıcı tile asks for a user switch and Programı does not; both end the session
        // and hide the window.
        Assert.Equal(switchUser, main.SwitchUserRequested); Assert.False(main.Visible); Assert.Null(AuthService.CurrentUser);
    }
}
