/*
 * Runs the program's settings screen, login form, data-folder moves and one-time startup work end
 * to end against a test data root, with real forms and the real database. Each test first prepares
 * a root, usually with an admin already logged in, then opens the main window, reaches the
 * embedded settings form through OpenSettings and moves to a page with OpenPage. Modal windows are
 * handled by a Dialogs hook built by Answer: it picks each window's result from its title and
 * records what it showed in Seen, which the assertions then search. When the hook returns null the
 * window stays open, and steps posted with Later drive it, so nested dialogs are answered in turn.
 */
namespace RALRANOR.Veresiye.Tests;

/// <summary>
/// Every class in the xUnit collection "data" runs one at a time, because they all repoint the same
/// global database and data-folder paths.
/// </summary>
[Collection("data")]
public class SettingsTests
{
    /// <summary>Answers as given; closing the main window ends the program ("Programı Kapat"), so its timers stop.</summary>
    static Dialogs Answer(Func<Form, DialogResult?> answer) => new(f => f.Text == "RALRANOR | Oturum İşlemleri" ? DialogResult.No : answer(f));

    /// <summary>
    /// Runs the program's start order by hand on an empty root, then expects the login form in
    /// first-admin mode, where user, password and confirmation create the first account.
    /// </summary>
    [Fact]
    public void StartSequenceOnAnEmptyRootEndsInTheFirstAdminLogin()
    {
        // initialize: false leaves the root empty, so every start step below has to create its own
        // files and tables.
        var dir = TestRoot.Create(initialize: false);
        StandaloneDataMigration.EnsureReady();
        // Null means no restore was waiting, which is the expected result on a fresh root.
        Assert.Null(FullSystemBackup.ApplyPendingRestore());
        Db.Initialize(); PurchaseInvoices.EnsureSchema(); AuthService.Initialize(); RecoveryService.Initialize();
        // A lowercase name with spaces around it, so the normalization has something to trim and
        // uppercase.
        Db.Execute("INSERT INTO cariler(ad) VALUES(' ali veli ')");
        // The backup runs before the rewrite, and exactly one .db copy is expected in
        // upgrade_backups afterwards.
        CustomerNames.BackupPriorToMigration(); CustomerNames.NormalizeExisting();
        // The Turkish casing rules turn ' ali veli ' into 'ALİ VELİ': the spaces are trimmed and i
        // becomes the dotted capital İ.
        Assert.Equal("ALİ VELİ", Db.Scalar("SELECT ad FROM cariler"));
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "Yedekler", "upgrade_backups"), "*.db"));
        // LastError is passed as the assertion message, so a failed backup reports its own reason.
        Assert.True(AutomaticBackup.CreateOnStartup(), AutomaticBackup.LastError);
        // The opening backup is the only file, and its name ends in -ACILIS.db.
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "Yedekler", "OtomatikYedekler"), "*-ACILIS.db"));

        // With no session, and only the new admin's account stored, the login form is expected to
        // show the setup fields, including the confirmation box.
        AuthService.Logout();
        // The icon is read from the Assets folder next to the MainForm assembly; the form is
        // disposed before the icon because using blocks release in reverse order.
        using var appIcon = new Icon(Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location)!, "Assets", "ralranor-app.ico"));
        using var login = new LoginForm { Icon = appIcon };
        login.Show(); Ui.Pump();
        Ui.Field<TextBox>(login, "user").Text = "yonetici";
        Ui.Field<TextBox>(login, "pass").Text = "Parola123!";
        Ui.Field<TextBox>(login, "confirm").Text = "Parola123!";
        // Matching password and confirmation create the account, close the form with OK and log in
        // as an admin.
        Ui.Field<Button>(login, "action").PerformClick();
        Assert.Equal(DialogResult.OK, login.DialogResult);
        Assert.Equal("yonetici", AuthService.CurrentUser!.Username);
        Assert.True(AuthService.IsAdmin);
    }

    /// <summary>
    /// Clicks the main window's settings button and pumps messages so the settings form gets built.
    /// The form is then read from MainForm's embeddedSettings field, because settings are hosted
    /// inside the main window, not opened as their own window.
    /// </summary>
    static Form OpenSettings(MainForm main)
    {
        Ui.Button(main, "Ayarlar").PerformClick(); Ui.Pump();
        return Ui.Field<Form>(main, "embeddedSettings");
    }
    /// <summary>
    /// Finds the first TabControl in the settings form and returns the page whose text matches
    /// exactly; a missing title throws from First.
    /// </summary>
    static TabPage Page(Form settings, string title) => Ui.Descendants(settings).OfType<TabControl>().First().TabPages.Cast<TabPage>().First(p => p.Text == title);
    /// <summary>
    /// Returns the first text box on the page, so these tests depend on the company name and stock
    /// prefix boxes coming first on their pages.
    /// </summary>
    static TextBox Box(Form settings, string page) => Ui.Descendants(Page(settings, page)).OfType<TextBox>().First();
    /// <summary>Opens a page through the settings navigation: the group's button, then the page's.</summary>
    static void OpenPage(Form settings, string group, string title)
    {
        // Group buttons carry a prefix, then two spaces and the group name, so they are matched by
        // their ending; page buttons are matched on their whole text.
        Ui.Descendants(settings).OfType<Button>().First(b => b.Text.EndsWith("  " + group)).PerformClick();
        // Pump(20) lets the page switch finish before callers read SelectedTab.
        Ui.Descendants(settings).OfType<Button>().First(b => b.Text == title).PerformClick(); Ui.Pump(20);
    }

    /// <summary>
    /// Checks that every settings page can be reached through the group and page buttons, and that
    /// a button's title may differ from its tab's text.
    /// </summary>
    [Fact]
    public void SettingsScreenOpensFromTheMainWindowAndShowsItsPages()
    {
        TestRoot.WithAdmin();
        // Every window is answered OK; only the session question on closing is answered No, inside
        // Answer itself.
        using var dialogs = Answer(_ => DialogResult.OK);
        using var main = Ui.OpenMain();
        var settings = OpenSettings(main);
        Assert.True(settings.Visible);
        var tabs = Ui.Descendants(settings).OfType<TabControl>().First();
        // An admin sees all 13 pages; the staff test further down expects only three of them.
        Assert.Equal(13, tabs.TabPages.Count);
        foreach (TabPage page in tabs.TabPages)
        {
            // The group and title for each page come from MainForm's own mapping, so a page with
            // no reachable button fails here.
            OpenPage(settings, MainForm.SettingsGroup(page), MainForm.SettingsTitle(page));
            Assert.Same(page, tabs.SelectedTab);
            Assert.NotEmpty(page.Controls);
        }
        // A group opens on its first page; its page buttons then lead to the others, shown with their icon, title and description.
        Ui.Descendants(settings).OfType<Button>().First(b => b.Text.EndsWith("  Veri ve Program")).PerformClick();
        // Opening the group lands on its first page, whose tab text differs from the group's name.
        Assert.Equal("Genel / Lisans", tabs.SelectedTab.Text);
        Ui.Descendants(settings).OfType<Button>().First(b => b.Text == "Sistem Kontrolleri").PerformClick();
        // The button reads "Sistem Kontrolleri", but it selects the tab whose text is "Sistem
        // Kontrolü".
        Assert.Equal("Sistem Kontrolü", tabs.SelectedTab.Text);
        var heading = Ui.Descendants(settings).OfType<Label>().Select(l => l.Text).ToList();
        Assert.Contains("◈   Sistem Kontrolleri", heading); Assert.Contains("Veri bütünlüğü ve bakım araçları", heading);
        main.Close();
    }

    /// <summary>
    /// Saves the company name and stock prefix, closes the window, logs in again and reads them
    /// back from storage into a fresh main window.
    /// </summary>
    [Fact]
    public void CompanyNameAndStockPrefixAreReadBackAfterARestart()
    {
        TestRoot.WithAdmin();
        using var dialogs = Answer(_ => DialogResult.OK);
        using (var main = Ui.OpenMain())
        {
            var settings = OpenSettings(main);
            Box(settings, "Firma Bilgileri").Text = "Deniz Market";
            Box(settings, "Stok / Kategoriler").Text = "DZ-";
            Ui.Button(settings, "Ayarları Kaydet").PerformClick(); Ui.Pump();
            main.Close();
        }
        // The test logs in again before reopening, so the values shown next come from storage and
        // not from the old window.
        Assert.True(AuthService.Login("yonetici", "Parola123!"));
        using var again = Ui.OpenMain();
        var reopened = OpenSettings(again);
        Assert.Equal("Deniz Market", Box(reopened, "Firma Bilgileri").Text);
        Assert.Equal("DZ-", Box(reopened, "Stok / Kategoriler").Text);
        // The next stock code is the prefix followed by a six-digit counter: "DZ-" gives
        // "DZ-000001", and the year passed in does not appear in the result.
        Assert.Equal("DZ-000001", Db.NextSku(DateTime.Today.Year));
        // The main window's header shows the saved company name too.
        Assert.Equal("Deniz Market", Ui.Field<Label>(again, "companyHeader").Text);
        again.Close();
    }

    /// <summary>
    /// "ŞUBE 1" contains a space, which the prefix rule does not allow, so the save is refused.
    /// </summary>
    [Fact]
    public void AnInvalidPrefixIsRefusedWithTheCodesMessage()
    {
        TestRoot.WithAdmin();
        using var dialogs = Answer(_ => DialogResult.OK);
        using var main = Ui.OpenMain();
        var settings = OpenSettings(main);
        Box(settings, "Stok / Kategoriler").Text = "ŞUBE 1";
        Ui.Button(settings, "Ayarları Kaydet").PerformClick(); Ui.Pump();
        // The error shows in a window whose text starts with "Ayarlar kaydedilemedi" and carries
        // the validation message.
        Assert.Contains(dialogs.Seen, s => s.StartsWith("Ayarlar kaydedilemedi") && s.Contains("Stok kodu ön eki 1-10 karakter olmalı; yalnızca harf, sayı, - ve _ kullanılabilir."));
        // The refused save writes no stok_kodu_on_ek row at all.
        Assert.Null(Db.Scalar("SELECT deger FROM ayarlar WHERE anahtar='stok_kodu_on_ek'"));
        main.Close();
    }

    /// <summary>
    /// Leaves the page with an unsaved change three times: Cancel stays, Escape stays, and No
    /// discards.
    /// </summary>
    [Fact]
    public void LeavingWithUnsavedChangesAsksFirst()
    {
        TestRoot.WithAdmin();
        var answer = DialogResult.Cancel; bool escape = false;
        // Escape presses the question's cancel button, as the key does.
        using var dialogs = Answer(f => { if (!escape) return answer; Ui.Call(f, "ProcessDialogKey", Keys.Escape); return null; });
        using var main = Ui.OpenMain();
        var settings = OpenSettings(main);
        Box(settings, "Firma Bilgileri").Text = "Kaydedilmemiş Ad";
        Ui.Button(settings, "Ana Sayfa").PerformClick(); Ui.Pump();
        // Leaving with an unsaved change raises the question before anything closes.
        Assert.Contains(dialogs.Seen, s => s.StartsWith("RALRANOR | Kaydedilmemiş Ayarlar"));
        Assert.False(settings.IsDisposed);
        // Escape is İptal too: the unsaved change stays on the page.
        escape = true;
        Ui.Button(settings, "Ana Sayfa").PerformClick(); Ui.Pump();
        // Escape acts as Cancel: the settings form survives and the typed text is kept.
        Assert.False(settings.IsDisposed);
        Assert.Equal("Kaydedilmemiş Ad", Box(settings, "Firma Bilgileri").Text);
        escape = false;
        // No leaves without saving: the settings form is disposed, the main window drops its
        // reference and no firma row is written.
        answer = DialogResult.No;
        Ui.Button(settings, "Ana Sayfa").PerformClick(); Ui.Pump();
        Assert.True(settings.IsDisposed);
        Assert.Null(Ui.Field<Form?>(main, "embeddedSettings"));
        Assert.Null(Db.Scalar("SELECT deger FROM ayarlar WHERE anahtar='firma'"));
        main.Close();
    }

    /// <summary>
    /// Moves the data root and checks that both databases were copied, and that reads, writes and
    /// logins then use the copies.
    /// </summary>
    [Fact]
    public void MovedDataFolderIsCopiedAndReadFromTheNewPlace()
    {
        var dir = TestRoot.WithAdmin();
        Db.Execute("INSERT INTO cariler(ad) VALUES('TAŞINAN CARİ')");
        var target = Path.Combine(dir, "YeniKonum");
        // The copied data lands under target/RALRANOR/Veresiye/Data, not directly in target.
        DataLocations.SetRootAndCopyIfRequested(target);
        // Pooled connections to the old file are closed, so the following queries open new ones.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Assert.Equal(Path.Combine(target, "RALRANOR", "Veresiye", "Data", "ralranor_veresiye.db"), Db.DbPath);
        Assert.True(File.Exists(Path.Combine(target, "RALRANOR", "Veresiye", "Data", "users_auth.db")));
        // The update and the read go to the copy, since Db.DbPath now points there.
        Db.Execute("UPDATE cariler SET ad='YENİ YERDE' WHERE ad='TAŞINAN CARİ'");
        Assert.Equal("YENİ YERDE", Db.Scalar("SELECT ad FROM cariler"));
        // The login succeeds against the copied users_auth.db.
        Assert.True(AuthService.Login("yonetici", "Parola123!"));
    }

    /// <summary>
    /// With no licence, the licence page shows "Lisans: Aktif lisans yok", and the key entry window
    /// shows StatusDetail.
    /// </summary>
    [Fact]
    public void LicencePageShowsTheTrialStatusDetail()
    {
        TestRoot.WithAdmin();
        // The licence window is cancelled, so no key is entered; every other window gets OK.
        using var dialogs = Answer(f => f.Text == "RALRANOR Veresiye - Lisans" ? DialogResult.Cancel : DialogResult.OK);
        using var main = Ui.OpenMain();
        var settings = OpenSettings(main);
        var page = Page(settings, "Genel / Lisans");
        OpenPage(settings, "Veri ve Program", "Program ve Lisans");
        // The labels are read from the page found before navigating, which is the same page object
        // that OpenPage brings forward.
        Assert.Contains(Ui.Descendants(page).OfType<Label>(), l => l.Text.StartsWith("Lisans: Aktif lisans yok"));
        Ui.Button(page, "Lisans Anahtarı Gir").PerformClick(); Ui.Pump();
        Assert.Contains(dialogs.Seen, s => s.StartsWith("RALRANOR Veresiye - Lisans") && s.Contains(LicenseService.StatusDetail()));
        Assert.StartsWith("Durum: Lisans yok / deneme kullanımı", LicenseService.StatusDetail());
        main.Close();
    }

    /// <summary>
    /// Records one cash sale, opens the sales history, captures its rows, then starts a full refund
    /// from it.
    /// </summary>
    [Fact]
    public void SalesListShowsTheSalesOfSatislarAndOpensTheRefund()
    {
        TestRoot.WithAdmin();
        Db.Execute("INSERT INTO urunler(barkod,ad,satis_kurus,stok_milli) VALUES('200000000017','Ekmek',1200,5000)");
        // Save returns the new receipt number, which should head the first grid cell.
        var sale = SaleWriter.Save("NAKIT", null, 1200, 1500, null, [new SaleWriter.Line(1, "Ekmek", 1000, 1200, 1200, 20, 1000, 200)]);
        var rows = new List<string>();
        using var dialogs = Answer(f =>
        {
            // Only the first history window is captured; the rows.Count guard stops a later call
            // from reading it again.
            if (f.Text.EndsWith("Satış Geçmişi") && rows.Count == 0)
            {
                var grid = Ui.Descendants(f).OfType<DataGridView>().First();
                // Each row becomes its cell values joined with "|", and an empty cell gives an
                // empty field.
                rows.AddRange(grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
                // The refund click is posted, so it runs after this hook returns and the history
                // window is showing.
                f.BeginInvoke(new Action(() => Ui.Button(f, "Tam İade").PerformClick()));
                return null;
            }
            // Every other window, the refund window included, is cancelled, which unwinds the
            // chain.
            return DialogResult.Cancel;
        });
        using var main = Ui.OpenMain();
        Ui.Call(main, "ShowSalesList", false, null);
        Assert.StartsWith(sale + "|", Assert.Single(rows));
        // The sale price of 1200 kuruş is shown as "12,00 ₺", with a comma as the decimal
        // separator.
        Assert.EndsWith("|NAKIT||12,00 ₺|Aktif", rows[0]);
        // The refund window names the receipt and its payment type.
        Assert.Contains(dialogs.Seen, s => s.StartsWith("RALRANOR | Ürün ve Tam Satış İadesi") && s.Contains($"Fiş #{sale} • NAKIT"));
        main.Close();
    }

    /// <summary>
    /// Opens settings as a staff user with only the SALES right and expects no exception from any
    /// UI handler.
    /// </summary>
    [Fact]
    public void AStaffUsersSettingsShowTheSecurityPageWithoutAScreenError()
    {
        TestRoot.WithAdmin();
        AuthService.AddStaff("kasiyer", "Kasiyer", "Kasiyer123!", new[] { "SALES" });
        AuthService.Logout(); Assert.True(AuthService.Login("kasiyer", "Kasiyer123!"));
        var errors = new List<Exception>();
        // WinForms sends exceptions from event handlers to Application.ThreadException, not to the
        // test, so they are collected here. The handler is removed in finally, so other tests
        // don't feed this list.
        ThreadExceptionEventHandler seen = (_, e) => errors.Add(e.Exception);
        Application.ThreadException += seen;
        try
        {
            using var dialogs = Answer(_ => DialogResult.OK);
            using var main = Ui.OpenMain();
            var settings = OpenSettings(main);
            Assert.Empty(errors);
            // The password change button on the staff user's security page is expected at its full
            // width of 300.
            Assert.Equal(300, Ui.Button(settings, "Şifremi Değiştir").Width);
            main.Close();
        }
        finally { Application.ThreadException -= seen; }
    }

    /// <summary>Runs steps on a modal window after its answer returns, so the windows they open are answered too.</summary>
    static void Later(Form form, List<Exception> errors, Action steps) => form.BeginInvoke(new Action(() => { try { steps(); } catch (Exception ex) { errors.Add(ex); } }));
    /// <summary>
    /// Finds a dialog's box by its placeholder text, which must match exactly, dash and all.
    /// </summary>
    static TextBox Hint(Form form, string placeholder) => Ui.Descendants(form).OfType<TextBox>().First(t => t.PlaceholderText == placeholder);
    static void OpenSecurityPage(Form settings) => OpenPage(settings, "Güvenlik", "Kullanıcı ve Güvenlik");

    /// <summary>
    /// Drives the staff management window: add a staff user, give the SALES right, disable the
    /// user, reset the password, then delete. Afterwards it checks the labels, the grid and the
    /// security log.
    /// </summary>
    [Fact]
    public void UsersAndRightsScreenAddsRightsDisablesResetsAndDeletesStaff()
    {
        TestRoot.WithAdmin();
        var errors = new List<Exception>(); var seenStates = new List<string>();
        using var dialogs = Answer(f =>
        {
            // The add-staff dialog opens while the steps below are running, and its own posted
            // steps fill it in and submit it.
            if (f.Text == "RALRANOR | Personel Ekle")
            {
                Later(f, errors, () => { Hint(f, "Ad soyad").Text = "Ayşe Kasa"; Hint(f, "Kullanıcı adı").Text = "ayse"; Hint(f, "Şifre (1–256 karakter)").Text = Hint(f, "Şifre tekrar").Text = "Kasa12345"; Ui.Button(f, "PERSONELİ EKLE").PerformClick(); });
                return null;
            }
            if (f.Text == "RALRANOR | Personel Şifresini Yenile")
            {
                Later(f, errors, () => { Hint(f, "Yeni şifre (1–256 karakter)").Text = Hint(f, "Yeni şifre tekrar").Text = "Yeni12345"; Ui.Button(f, "ŞİFREYİ YENİLE").PerformClick(); });
                return null;
            }
            // Any other window, such as a confirmation before disabling or deleting, is answered
            // Yes.
            if (f.Text != "RALRANOR | Personeller ve Yetkiler") return DialogResult.Yes;
            // Tag marks the users window as driven: a later call for it returns null and posts
            // nothing more.
            if (f.Tag as string == "started") return null;
            f.Tag = "started";
            Later(f, errors, () =>
            {
                var users = Ui.Descendants(f).OfType<DataGridView>().First();
                // The selection label is the only label here that contains "•".
                string Selected() => Ui.Descendants(f).OfType<Label>().First(l => l.Text.Contains("•")).Text;
                Ui.Button(f, "PERSONEL EKLE").PerformClick();
                // The new staff row is the one whose bound UserEntry has the role PERSONEL; the
                // admin row has another role.
                var staff = users.Rows.Cast<DataGridViewRow>().First(r => ((AuthService.UserEntry)r.DataBoundItem).Role == "PERSONEL");
                users.CurrentCell = staff.Cells[0];
                seenStates.Add(Selected());
                var rights = Ui.Descendants(f).OfType<CheckedListBox>().First();
                // Items are checked by their position in PermissionKeys, so the list must keep
                // that order.
                rights.SetItemChecked(Array.IndexOf(AuthService.PermissionKeys, "SALES"), true);
                Ui.Button(f, "YETKİLERİ KAYDET").PerformClick();
                Ui.Button(f, "AKTİF / PASİF").PerformClick();
                seenStates.Add(Selected());
                // Column 3 holds the state; column 4 becomes "-" when empty and "giriş" otherwise.
                // The admin is expected to have a value there and the new staff user none.
                seenStates.Add(string.Join(",", users.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[3].FormattedValue + "/" + (r.Cells[4].FormattedValue as string == "" ? "-" : "giriş"))));
                Ui.Button(f, "ŞİFRE YENİLE").PerformClick();
                Ui.Button(f, "PERSONELİ SİL").PerformClick();
                // After the delete, only the admin row is left.
                seenStates.Add(users.Rows.Count.ToString());
                Ui.Button(f, "KAPAT").PerformClick();
            });
            return null;
        });
        using var main = Ui.OpenMain();
        var settings = OpenSettings(main);
        OpenSecurityPage(settings);
        Ui.Button(settings, "Kullanıcıları Yönet").PerformClick();
        Assert.Empty(errors);
        Assert.Equal(new[] { "Ayşe Kasa  (ayse)  •  AKTİF", "Ayşe Kasa  (ayse)  •  PASİF", "AKTİF/giriş,PASİF/-", "1" }, seenStates);
        Assert.Contains(dialogs.Seen, s => s.Contains("Yetkiler kaydedildi."));
        // Reversing RecentSecurityEvents puts the oldest event first. SkipWhile drops the earlier
        // events, such as the login, and the filter keeps only staff, right and password entries.
        var actions = AuthService.RecentSecurityEvents().Select(e => e.Action).Reverse().ToList();
        Assert.Equal(new[] { "PERSONEL_EKLENDI", "YETKI_DEGISTI", "PERSONEL_PASIF", "SIFRE_SIFIRLANDI", "PERSONEL_SILINDI" }, actions.SkipWhile(a => a != "PERSONEL_EKLENDI").Where(a => a.StartsWith("PERSONEL") || a.StartsWith("YETKI") || a.StartsWith("SIFRE")));
        main.Close();
    }

    /// <summary>
    /// Tries a wrong current password and then the right one. The success logs the session out, and
    /// a new login shows SIFRE_DEGISTI in the security history.
    /// </summary>
    [Fact]
    public void OwnPasswordChangeRefusesAWrongPasswordThenLogsOutAndShowsInTheHistory()
    {
        TestRoot.WithAdmin();
        var errors = new List<Exception>(); var oldPassword = "yanlis-sifre"; var history = new List<string>();
        using var dialogs = Answer(f =>
        {
            if (f.Text == "RALRANOR | Kullanıcı Hareketleri")
            {
                // Reads the history grid's İşlem and Personel columns by name, then cancels the
                // window.
                history.AddRange(Ui.Descendants(f).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>().Select(r => r.Cells["İşlem"].Value + "|" + r.Cells["Personel"].Value));
                return DialogResult.Cancel;
            }
            // This check comes before the title checks, so both the password window and the users
            // window are driven only once.
            if (f.Tag as string == "started") return null;
            if (f.Text == "RALRANOR | Personeller ve Yetkiler")
            {
                f.Tag = "started";
                Later(f, errors, () => { Ui.Button(f, "GÜVENLİK KAYITLARI").PerformClick(); Ui.Button(f, "KAPAT").PerformClick(); });
                return null;
            }
            // Failure messages are cancelled and everything else gets OK, including the success
            // message.
            if (f.Text != "RALRANOR Veresiye | Şifremi Değiştir") return f.Text.Contains("değiştirilemedi") ? DialogResult.Cancel : DialogResult.OK;
            f.Tag = "started";
            Later(f, errors, () =>
            {
                var boxes = Ui.Descendants(f).OfType<TextBox>().ToList();
                // The three boxes are taken in order: current, new, confirmation. The new pair is
                // set once and serves both tries.
                boxes[1].Text = boxes[2].Text = "YeniParola456!";
                boxes[0].Text = oldPassword; Ui.Button(f, "ŞİFREYİ DEĞİŞTİR").PerformClick();
                boxes[0].Text = "Parola123!"; Ui.Button(f, "ŞİFREYİ DEĞİŞTİR").PerformClick();
            });
            return null;
        });
        var main = Ui.OpenMain();
        var settings = OpenSettings(main);
        OpenSecurityPage(settings);
        Ui.Button(settings, "Şifremi Değiştir").PerformClick(); Ui.Pump();
        Assert.Empty(errors);
        Assert.Contains(dialogs.Seen, s => s.StartsWith("RALRANOR | Şifre değiştirilemedi") && s.Contains("Mevcut şifre hatalı."));
        Assert.Contains(dialogs.Seen, s => s.StartsWith("RALRANOR | Şifre güncellendi"));
        // After a successful change, the main window is expected to be closed or hidden, and the
        // session to have ended.
        Assert.True(main.IsDisposed || !main.Visible);
        Assert.False(AuthService.SessionIsActive());
        Assert.True(AuthService.Login("yonetici", "YeniParola456!"));
        using var again = Ui.OpenMain();
        var reopened = OpenSettings(again);
        OpenSecurityPage(reopened);
        Ui.Button(reopened, "Kullanıcıları Yönet").PerformClick();
        Assert.Empty(errors);
        Assert.Equal("SIFRE_DEGISTI|yonetici", history.First(h => h.StartsWith("SIFRE")));
        again.Close();
    }

    /// <summary>
    /// Fills the three login boxes and clicks. It returns the text of a label with "Lütfen tekrar
    /// deneyin" whose parent is visible, or "" when there is none.
    /// </summary>
    static string Try(LoginForm login, string user, string pass, string confirm)
    {
        Ui.Field<TextBox>(login, "user").Text = user; Ui.Field<TextBox>(login, "pass").Text = pass; Ui.Field<TextBox>(login, "confirm").Text = confirm;
        Ui.Field<Button>(login, "action").PerformClick();
        return Ui.Descendants(login).OfType<Label>().FirstOrDefault(l => l.Text.Contains("Lütfen tekrar deneyin") && l.Parent!.Visible)?.Text ?? "";
    }

    [Fact]
    public void LoginFormRefusesMismatchedWeakAndWrongPasswords()
    {
        TestRoot.Create();
        // Every window is answered No, so the weak-password warning is declined and "kisa" is
        // never saved.
        using var dialogs = Answer(_ => DialogResult.No);
        using (var setup = new LoginForm())
        {
            setup.Show(); Ui.Pump();
            Assert.Equal("Şifreler eşleşmiyor. Lütfen tekrar deneyin.", Try(setup, "yonetici", "Parola123!", "Parola124!"));
            Try(setup, "yonetici", "kisa", "kisa");
            Assert.Contains(dialogs.Seen, s => s.StartsWith("RALRANOR | Zayıf şifre uyarısı"));
            // No account exists after the mismatch and the declined weak password.
            Assert.False(AuthService.HasUsers());
            Try(setup, "yonetici", "Parola123!", "Parola123!");
            Assert.Equal(DialogResult.OK, setup.DialogResult);
        }
        AuthService.Logout();
        using var login = new LoginForm();
        login.Show(); Ui.Pump();
        // Once a user exists, the form opens in login mode with the confirmation box hidden.
        Assert.False(Ui.Field<TextBox>(login, "confirm").Visible);
        Assert.Equal("Kullanıcı adı veya şifre hatalı. Lütfen tekrar deneyin.", Try(login, "yonetici", "Yanlis123!", ""));
        // A failed login clears the password but keeps the user name.
        Assert.Equal("", Ui.Field<TextBox>(login, "pass").Text);
        Assert.Equal("yonetici", Ui.Field<TextBox>(login, "user").Text);
        Assert.Null(AuthService.CurrentUser);
    }

    /// <summary>
    /// Shows that name normalization, its backup and the opening backup each run only once. A data
    /// folder holding the commercial database without the user database is then refused.
    /// </summary>
    [Fact]
    public void StartRefusesAHalfMovedDataFolderAndDoesItsOneTimeWorkOnce()
    {
        var dir = TestRoot.WithAdmin();
        Db.Execute("INSERT INTO cariler(ad) VALUES('ayşe')");
        CustomerNames.BackupPriorToMigration(); CustomerNames.NormalizeExisting();
        Db.Execute("INSERT INTO cariler(ad) VALUES('sonra eklenen')");
        // The second run leaves the name added after the first run alone and makes no second
        // backup.
        CustomerNames.BackupPriorToMigration(); CustomerNames.NormalizeExisting();
        Assert.Equal(new object[] { "AYŞE", "sonra eklenen" }, Db.Query("SELECT ad FROM cariler ORDER BY id").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "Yedekler", "upgrade_backups")));
        // Two opening backups leave one file, so the second call succeeds without adding a copy.
        Assert.True(AutomaticBackup.CreateOnStartup()); Assert.True(AutomaticBackup.CreateOnStartup());
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "Yedekler", "OtomatikYedekler")));

        // Logging out and clearing the pools closes the connections that could keep users_auth.db
        // open while it is deleted.
        AuthService.Logout(); Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(Path.Combine(dir, "Data", "users_auth.db"));
        var error = Assert.Throws<InvalidOperationException>(StandaloneDataMigration.EnsureReady);
        Assert.StartsWith("Yeni DATA klasorunde ticari ve kullanici veritabani bir arada degil.", error.Message);
    }

    /// <summary>
    /// Refuses a blank company name, then checks that a staff user with the SETTINGS right sees
    /// only three pages and cannot save.
    /// </summary>
    [Fact]
    public void SettingsSaveRefusesAnEmptyCompanyNameAndStaff()
    {
        TestRoot.WithAdmin();
        AuthService.AddStaff("kasa", "Kasa", "Kasa12345", ["SETTINGS"]);
        using var dialogs = Answer(_ => DialogResult.OK);
        using (var main = Ui.OpenMain())
        {
            var settings = OpenSettings(main);
            // A single space counts as empty.
            Box(settings, "Firma Bilgileri").Text = " ";
            Ui.Button(settings, "Ayarları Kaydet").PerformClick(); Ui.Pump();
            Assert.Contains(dialogs.Seen, s => s.StartsWith("Ayarlar kaydedilemedi") && s.Contains("Firma adını 'Firma Bilgileri' sayfasında girin."));
            main.Close();
        }
        AuthService.Logout();
        Assert.True(AuthService.Login("kasa", "Kasa12345"));
        using var staffMain = Ui.OpenMain();
        var staffSettings = OpenSettings(staffMain);
        Assert.Equal(new[] { "Yazıcı / Çıktı", "Müşteri Ekranı", "Kullanıcı ve Güvenlik" }, Ui.Descendants(staffSettings).OfType<TabControl>().First().TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.False(Ui.Button(staffSettings, "Ayarları Kaydet").Enabled);
        // SaveGeneral refuses a staff session even when called directly, so the check does not
        // rely on the disabled button.
        Assert.Equal("Bu işlem için yönetici yetkisi gerekir veya oturumunuz sona erdi.", Assert.Throws<UnauthorizedAccessException>(() => SettingsStore.SaveGeneral(new Dictionary<string, string> { ["firma"] = "A", ["stok_kodu_on_ek"] = "A" })).Message);
        // Ui.Button throws InvalidOperationException when no such button exists, so the user
        // management button is absent.
        Assert.Throws<InvalidOperationException>(() => Ui.Button(staffSettings, "Kullanıcıları Yönet"));
        staffMain.Close();
    }

    /// <summary>
    /// Moves into a folder that already has a file of the same name, then resets the root back to
    /// the installed location.
    /// </summary>
    [Fact]
    public void DataFolderMoveKeepsFilesAlreadyThereAndResetReturnsToTheInstalledFolder()
    {
        var dir = TestRoot.WithAdmin();
        var target = Path.Combine(dir, "Hedef", "RALRANOR", "Veresiye");
        Directory.CreateDirectory(Path.Combine(target, "Loglar"));
        File.WriteAllText(Path.Combine(target, "Loglar", "not.txt"), "hedefte");
        Directory.CreateDirectory(Path.Combine(dir, "Loglar"));
        File.WriteAllText(Path.Combine(dir, "Loglar", "not.txt"), "kaynakta");
        // The given root gets RALRANOR/Veresiye added, which is why target is built that way.
        DataLocations.SetRootAndCopyIfRequested(Path.Combine(dir, "Hedef"));
        // The file already in the target wins over the source file, so the copy does not
        // overwrite.
        Assert.Equal("hedefte", File.ReadAllText(Path.Combine(target, "Loglar", "not.txt")));
        // The marker file holds the full data path that is now in use.
        Assert.Equal(target, File.ReadAllText(DataLocations.RootMarkerPath));
        // The reset deletes the marker, and the database path returns to the test root's own Data
        // folder.
        DataLocations.ResetRootAndCopyIfRequested(false);
        Assert.False(File.Exists(DataLocations.RootMarkerPath));
        Assert.Equal(Path.Combine(dir, "Data", "ralranor_veresiye.db"), Db.DbPath);
    }
}
