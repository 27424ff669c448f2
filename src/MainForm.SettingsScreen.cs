/*
 * Builds the settings screen as a borderless child form that fills the panel holding the home
 * screen, with one tab per settings area. Admins get every tab, and other users get only the tabs
 * their permissions allow, plus the security tab. Each tab is a scrollable table of labelled
 * fields and buttons, filled from the stored settings when the screen opens. A SettingsState
 * object holds the editable controls; it takes a snapshot of their loaded values, saves changes,
 * and backs the logo, stock-code and licence buttons. Two delegate fields let the main form check
 * for and save pending changes while the screen is open, and closing clears them and shows another
 * screen again.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using RALRANOR.Veresiye.Services;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
namespace RALRANOR.Veresiye
{
public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The field table goes inside an auto-scrolling white panel that fills the page, so a long
        /// table scrolls instead of being cut off at the page edge.
        /// </summary>
        private static void MountSettingsFields(TabPage page, TableLayoutPanel fields) { var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(0) }; scroll.Controls.Add(fields); page.Controls.Add(scroll); }
        /// <summary>
        /// AddField places the button in a 48-pixel row first, and the dock, width and margin are
        /// set afterwards. Any width the button had before is replaced by 300 and it sits at the
        /// left of its cell.
        /// </summary>
        private static void AddSettingsActionField(TableLayoutPanel fields, string title, Button button) { AddField(fields, title, button, 48); button.Dock = DockStyle.Left; button.Width = 300; button.Margin = new Padding(3, 5, 3, 5); }
        /// <summary>
        /// Nothing is shown unless a session is active, the home screen has a parent to host the
        /// form, and HideEmbeddedSettings reports success. Only then are the tabs built and filled,
        /// the loaded values snapshotted, the close handlers wired, and the other screens hidden
        /// before the new form is added to the host.
        /// </summary>
        void ShowSettingsV17()
        {
            if (!AuthService.SessionIsActive()) { return; }
            // The host is whatever control currently contains the home screen, so a null or
            // unparented home screen stops the method. A false result from HideEmbeddedSettings
            // also stops it before anything new is created.
            if (homeScreen?.Parent is not Control host) { return; } if (!HideEmbeddedSettings()) { return; } SetQuickSaleLayout(false);
            // TopLevel is false so the form can be added to the host like an ordinary control. On
            // close, embeddedSettings is cleared only if it still points to this form, since a
            // newer screen may already have replaced it. The first screen that exists is then made
            // visible, checked in the order home, dashboard, sale, stock, report, cari sale.
            Form form = embeddedSettings = new Form { Text = "RALRANOR Veresiye | Ayarlar", TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill, BackColor = Color.FromArgb(237, 244, 252), Font = new Font(UiFonts.Family, 10) }; form.FormClosed += (_,_) => { if(ReferenceEquals(embeddedSettings,form))embeddedSettings=null; settingsHaveChanges=null; savePendingSettings=null; if(homeScreen!=null)homeScreen.Visible=true;else if(dashboardScreen!=null)dashboardScreen.Visible=true;else if(saleScreen!=null)saleScreen.Visible=true;else if(stockScreen!=null)stockScreen.Visible=true;else if(reportScreen!=null)reportScreen.Visible=true;else if(cariSaleScreen!=null)cariSaleScreen.Visible=true;};
            TabControl tabs = new() { Dock = DockStyle.Fill, Font = new Font(UiFonts.Family, 10, FontStyle.Bold) };
            // The state starts with only the owner, form and tabs; the editable controls are
            // assigned to it further down, before the snapshot is taken.
            var state=new SettingsState{owner=this,form=form,tabs=tabs};
            // Every page is created and most are filled whatever the user's role, but only the
            // pages added to the tab control below are ever shown.
            var tabCompany = new TabPage("Firma Bilgileri") { BackColor = Color.White, Padding = new Padding(12) };
            var tabPrint = new TabPage("Yazıcı / Çıktı") { BackColor = Color.White, Padding = new Padding(12) };
            var tabStock = new TabPage("Stok / Kategoriler") { BackColor = Color.White, Padding = new Padding(12) };
            var tabTheme = new TabPage("Tema Renkleri") { BackColor = Color.White, Padding = new Padding(12) };
            var tabScreen = new TabPage("Müşteri Ekranı") { BackColor = Color.White, Padding = new Padding(12) };
            var tabLicense = new TabPage("Genel / Lisans") { BackColor = Color.White, Padding = new Padding(12) };
            var tabBackup = new TabPage("Yedekleme ve Kurtarma") { BackColor = Color.White, Padding = new Padding(12) };
            var tabReadiness = new TabPage("Sistem Kontrolü") { BackColor = Color.White, Padding = new Padding(12) };
            var tabExcel = new TabPage("Excel Aktarım") { BackColor = Color.White, Padding = new Padding(12) };
            var tabUpdate = new TabPage("Program Güncelleme") { BackColor = Color.White, Padding = new Padding(12) };
            var tabScale = new TabPage("Terazi Entegrasyonu") { BackColor = Color.White, Padding = new Padding(12) };
            var tabPos = new TabPage("POS Cihazı Entegrasyonu") { BackColor = Color.White, Padding = new Padding(12) };
            var tabSecurity = new TabPage("Kullanıcı ve Güvenlik") { BackColor = Color.White, Padding = new Padding(12) };
            // Admins get all thirteen pages in this fixed order.
            if(AuthService.IsAdmin)tabs.TabPages.AddRange(new[]{tabCompany,tabPrint,tabStock,tabScreen,tabTheme,tabExcel,tabLicense,tabBackup,tabUpdate,tabReadiness,tabScale,tabPos,tabSecurity});
            else
            {
                // For other users each permission adds its own pages, and the security page is
                // always added last. For example, a user holding only THEME_SETTINGS sees the
                // theme page and the security page.
                if(AuthService.Can("SETTINGS"))tabs.TabPages.AddRange(new[]{tabPrint,tabScreen});
                if(AuthService.Can("THEME_SETTINGS"))tabs.TabPages.Add(tabTheme);
                if(AuthService.Can("DEVICE_SETTINGS"))tabs.TabPages.Add(tabScale);
                tabs.TabPages.Add(tabSecurity);
            }
            // The theme and scale pages are built for every user, but the POS page is built only
            // for admins.
            BuildPastelSettingsTab(tabTheme); BuildScaleSettingsTab(tabScale);
            if(AuthService.IsAdmin)BuildPosSettingsTab(tabPos);
            var securityFields=SettingsFields();
            AddField(securityFields,"Hesap güvenliği",new Label{Text="Şifrenizi değiştirebilirsiniz. Değişiklikten sonra yeniden giriş yapılır.",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},85);
            AddSettingsActionField(securityFields,"Şifremi değiştir",Action("🔒 Şifremi Değiştir",Color.FromArgb(169,55,78),(_,_)=>ShowOwnPasswordChange(),240));
            // Only admins get the entry that opens user and permission management; everyone gets
            // the password change button above it.
            if(AuthService.IsAdmin)
            {
                AddField(securityFields,"Personel yönetimi",new Label{Text="Kullanıcı, rol ve yetkiler yönetici tarafından düzenlenir. Personel kendi şifresini değiştirebilir.",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},85);
                AddSettingsActionField(securityFields,"Kullanıcılar ve Yetkiler",Action("👥 Kullanıcıları Yönet",Color.FromArgb(218,126,36),(_,_)=>ShowUsersAndRights(),270));
            }
            MountSettingsFields(tabSecurity,securityFields);
            // TabColor picks from this palette by tab index modulo its length. With nine colours,
            // the tab at index 10 gets 10 % 9 = 1, the second colour.
            Color[] tabColors = {Color.FromArgb(20,115,200),Color.FromArgb(119,67,185),Color.FromArgb(31,143,105),Color.FromArgb(25,137,165),Color.FromArgb(50,116,188),Color.FromArgb(54,101,146),Color.FromArgb(107,99,142),Color.FromArgb(215,124,35),Color.FromArgb(167,63,87) };
            // With owner drawing, each tab's caption is drawn by this handler at an offset of 5
            // pixels. The selected tab gets a 4-pixel underline in its palette colour, and the
            // others get a 1-pixel line in a fixed blue-grey. TabColor is a local function
            // declared further down, which C# allows to be called here.
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed; tabs.SizeMode = TabSizeMode.Normal; tabs.DrawItem += (s,e) => { var title=e.State.HasFlag(DrawItemState.Selected)?TabColor(e.Index):Color.FromArgb(83,100,128); using var b=new SolidBrush(title); e.Graphics.DrawString(tabs.TabPages[e.Index].Text,e.Font!,Brushes.White,e.Bounds.X+5,e.Bounds.Y+5); using var p=new Pen(title,e.State.HasFlag(DrawItemState.Selected)?4F:1F); e.Graphics.DrawLine(p,e.Bounds.Left,e.Bounds.Bottom-2,e.Bounds.Right-4,e.Bounds.Bottom-2); };
            BuildExcelImportSettingsTab(tabExcel,form);
            // The monitor status is read once when the screen is built. It reports a second
            // monitor when Windows lists more than one screen, and it does not change if a monitor
            // is plugged in later.
            var screenFields = SettingsFields(); var secondStatus = Caption("İkinci monitör: " + (Screen.AllScreens.Length > 1 ? "Algılandı" : "Bulunamadı")); AddField(screenFields, "Monitör durumu", secondStatus, 60);
            var screenButton=Action("▣ Müşteri Ekranını Aç / Kapat",Blue,(_,_)=>ToggleCustomerScreen(),290); AddSettingsActionField(screenFields,"Müşteri ekranı",screenButton); AddField(screenFields, "Bilgi", new Label { Text = "İkinci monitör Windows'ta 'Bu ekranları genişlet' olarak ayarlanmalıdır. Müşteri ekranı yalnızca satış sepetini gösterir; işlemler kasiyer ekranında kalır.", Dock = DockStyle.Fill, ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft }, 95);
            // The summary label is filled right away and refilled by the refresh button below.
            // Each UpdateDeviceHealth call builds a fresh SettingsState that holds only the owner
            // and this label, separate from the main state object.
            var deviceSummary=Caption("");UpdateDeviceHealth();AddField(screenFields,"Cihaz durum özeti",deviceSummary,92);
            void UpdateDeviceHealth()=>new SettingsState{owner=this,deviceSummary=deviceSummary}.UpdateDeviceSummary();
            AddSettingsActionField(screenFields,"Bilgileri yenile",Action("Durum Özetini Yenile",Blue,(_,_)=>UpdateDeviceHealth(),245));
            MountSettingsFields(tabScreen, screenFields);
            // Each text box starts from its stored setting, and the second argument is the value
            // shown when that setting has never been saved.
            var business = new TextBox { Text = GetSetting("firma", "RALRANOR") };
            var businessPhone = new TextBox { Text = GetSetting("firma_telefon", "") };
            var businessOwner = new TextBox { Text = GetSetting("firma_sahibi", "") };
            var heading = new TextBox { Text = GetSetting("ust_bilgi", "Satış Fişi") }; var footer = new TextBox { Text = GetSetting("alt_bilgi", "Teşekkür ederiz") };
            // Index 0 is the entry for the Windows default printer, and the installed printer
            // names follow it.
            var printer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; printer.Items.Add("Windows varsayılan yazıcı");
            foreach (string p in PrinterSettings.InstalledPrinters) printer.Items.Add(p);
            // If the saved printer name is no longer installed, assigning it matches no item and
            // leaves SelectedIndex at -1, so the list falls back to the default entry at index 0.
            printer.SelectedItem = GetSetting("yazici", "Windows varsayılan yazıcı"); if (printer.SelectedIndex < 0) printer.SelectedIndex = 0;
            // The paper format falls back the same way: an unknown stored value selects the 80 mm
            // entry at index 0.
            var format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; format.Items.AddRange(new[] { "80mm Fiş", "58mm Fiş", "A4" }); format.SelectedItem = GetSetting("format", "80mm Fiş"); if (format.SelectedIndex < 0) format.SelectedIndex = 0;
            var printerHint = new Label { Text = "Nakit, Kart ve Veresiye satıştan sonra seçilen fiş genişliğinde önizleme açılır. Yazdırma yalnızca Fişi Yazdır düğmesiyle yapılır.", Dock = DockStyle.Fill, AutoSize = false, ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft };
            var printFields = SettingsFields();
            var companyFields=SettingsFields();
            // The company name gets a larger bold font and is limited to 80 characters.
            business.Font = new Font(UiFonts.Family,15,FontStyle.Bold);business.MaxLength=80;
            AddField(companyFields,"Firma / İşletme Adı",business,65);
            AddField(companyFields,"İşletme Telefonu",businessPhone,65);
            // The logo status only checks whether the stored base64 text is non-empty. The text
            // itself is handed to the state object later.
            var logoLabel=Caption("Firma logosu yüklenmedi");string logoText=GetSetting("firma_logo_base64","");if(logoText.Length>0)logoLabel.Text="Firma logosu kayıtlı (yedeklere dahil)";
            // The logo button runs state.ChooseLogo through Safe.
            var logoButton=Action("🖼 Firma Logosu Seç",Blue,(_,_)=>SelectCompanyLogo(),210);AddSettingsActionField(companyFields,"Firma Logosu",logoButton);
            AddField(companyFields,"Logo Durumu",logoLabel,45);
            AddField(companyFields,"İşletme Sahibi",businessOwner,65);
            AddField(companyFields, "Üst başlık", new Label { Text = "Firma adı kaydedildiğinde ana ekranın lacivert üst başlığında, RALRANOR logosunun yanında görünür. Satış fişlerinde de kullanılır.", Dock = DockStyle.Fill, ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft }, 80);
            MountSettingsFields(tabCompany, companyFields);
            AddField(printFields, "Fiş üst bilgi", heading, 42); AddField(printFields, "Fiş alt bilgi", footer, 42);
            AddField(printFields, "Varsayılan yazıcı", printer, 42); AddField(printFields, "Kağıt boyutu", format, 42);
            AddField(printFields, "Satış fişi", printerHint, 76);
            var test = Action("⎙ Test Sayfası", Blue, (_,_)=>PrintTestPage(), 170); AddSettingsActionField(printFields, "Yazıcı kontrolü", test); MountSettingsFields(tabPrint, printFields);
            var stockFields = SettingsFields();
            // The box is ticked only when the stored value is exactly "1". Because the default is
            // "1", automatic codes are on until a different value has been saved.
            var skuEnabled = new CheckBox { Text = "Yeni ürünlere otomatik stok kodu ver", Checked = GetSetting("otomatik_stok_kodu", "1") == "1", AutoSize = true, ForeColor = Ink };
            // The stock-code prefix is limited to 10 characters.
            var prefix = new TextBox { Text = GetSetting("stok_kodu_on_ek", "STK-") }; prefix.MaxLength = 10;
            var codeHint = new Label { Text = "Örnek: STK-000125. Kod ürünün benzersiz kayıt numarasından üretilir. Barkod boş bırakılırsa aynı kod barkod olarak kullanılabilir.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(88, 103, 132), AutoSize = false };
            AddField(stockFields, "Otomatik kod", skuEnabled, 46); AddField(stockFields, "Stok kodu ön eki", prefix, 42); AddField(stockFields, "Nasıl çalışır?", codeHint, 77);
            var cat=Action("▦ Kategori Ekle / Sil",Color.FromArgb(112,69,201),(_,_)=>ManageCategories(),220); AddSettingsActionField(stockFields,"Kategoriler",cat);
            var stockList=Action("▣ Stok Listesini Aç",Blue,(_,_)=>OpenStockManager(),205); AddSettingsActionField(stockFields,"Stok Yönetimi",stockList);
            // The button runs state.FillMissingStockCodes through Safe.
            var complete=Action("↻ Eksik Kodları Tamamla",Orange,(_,_)=>CompleteMissingSkuCodes(),228); AddSettingsActionField(stockFields,"Eski ürünler",complete);
            MountSettingsFields(tabStock, stockFields);
            var appFields = SettingsFields(); var appInfo = Caption("RALRANOR Veresiye • Tek bilgisayar • SQLite • İnternetsiz"); AddField(appFields, "Uygulama", appInfo, 55);
            // Both warning boxes start from the form's current in-memory flags, not from
            // GetSetting.
            var warnSound = new CheckBox { Text = "Uyarılarda ses çal (Windows ses seviyesine bağlı)", Checked = warningSoundEnabled, AutoSize = true, ForeColor = Ink }; AddField(appFields, "Sesli uyarı", warnSound, 53);
            var warnSpeech = new CheckBox { Text = "Stok yetersiz olduğunda Türkçe sesle konuş (uygun Windows sesi varsa)", Checked = warningSpeechEnabled, AutoSize = true, ForeColor = Ink }; AddField(appFields, "Konuşmalı stok uyarısı", warnSpeech, 53);
            // The licence status text is read once when the screen is built, and the label is
            // passed to the state object together with the other controls.
            var licenseStatus = new Label { Text = "Lisans: " + LicenseService.Status(), ForeColor = Ink, AutoSize = false, Dock = DockStyle.Fill }; AddField(appFields, "Lisans Durumu", licenseStatus, 75); var license=Action("🔑 Lisans Anahtarı Gir",Orange,(_,_)=>ActivateLicense(),220); AddSettingsActionField(appFields,"Lisans",license);
            var dataFields=SettingsFields();
            AddField(dataFields,"Aktif Data klasörü",new Label{Text=DataLocations.DataDir,Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},75);
            var viewDataFolder=Action("▣ Data Klasörünü Aç",Blue,(_,_)=>OpenSafeDataFolder(DataLocations.DataDir),245); AddSettingsActionField(dataFields,"Data klasörünü görüntüle",viewDataFolder);
            AddField(dataFields,"Yedekleme klasörü",new Label{Text=DataLocations.BackupDir,Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},75);
            var viewBackupFolder=Action("▣ Yedek Klasörünü Aç",Blue,(_,_)=>OpenSafeDataFolder(DataLocations.BackupDir),245); AddSettingsActionField(dataFields,"Yedek klasörünü görüntüle",viewBackupFolder);
            // This text is kept when the backup folder does not exist or holds no matching file;
            // the catch clauses below replace it with an error text.
            string lastBackupText="Henüz yedek bulunamadı";
            try
            {
                // A missing backup folder is not an error here; the search is simply skipped.
                string backupFolder=BackupLocation.Selected; if(Directory.Exists(backupFolder))
                {
                    string automatic=Path.Combine(backupFolder,"OtomatikYedekler");
                    // Only the top level of the selected folder is searched, plus the
                    // automatic-backup subfolder for RALRANOR-Veresiye-*.db files. Only .db and
                    // .stsbackup files count. The newest one is picked by UTC write time so that
                    // clock changes do not reorder them.
                    var last=Directory.EnumerateFiles(backupFolder,"*",SearchOption.TopDirectoryOnly)
                        .Concat(Directory.Exists(automatic)?Directory.EnumerateFiles(automatic,"RALRANOR-Veresiye-*.db",SearchOption.TopDirectoryOnly):Array.Empty<string>())
                        .Where(f=>f.EndsWith(".db",StringComparison.OrdinalIgnoreCase)||f.EndsWith(".stsbackup",StringComparison.OrdinalIgnoreCase))
                        .Select(f=>new FileInfo(f)).OrderByDescending(f=>f.LastWriteTimeUtc).FirstOrDefault();
                    // The file is picked by UTC write time, but the time shown is the local
                    // LastWriteTime, formatted day.month.year hours:minutes.
                    if(last is not null)lastBackupText=last.Name+"  •  "+last.LastWriteTime.ToString("dd.MM.yyyy HH:mm");
                }
            }
            catch(IOException){lastBackupText="Yedek klasörü okunamadı";}catch(UnauthorizedAccessException){lastBackupText="Klasöre erişim izni yok";}catch(ArgumentException){lastBackupText="Yedek klasörü geçersiz";}
            // This label shows the newest backup file, the default text, or one of the three error
            // texts from the catch clauses above.
            AddField(dataFields,"Son bulunan yedek",new Label{Text=lastBackupText,Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},75);
            AddField(dataFields,"Önerilen yöntem",new Label{Text="Öncelikle parolalı Tam Sistem Yedeği (.stsbackup) oluşturun. Bu yedek ticari kayıtlarla kullanıcı hesaplarını birlikte kapsar. Lisans ve deneme dosyaları aktarılmaz.",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},90);
            // The full-system backup, full restore and verify buttons are enabled for anyone who
            // sees this page. The two .db-only buttons below are enabled only for admins.
            var full=Action("🔒 Tam Sistem Yedeği (.stsbackup)",Green,(_,_)=>ShowFullBackupDialog(),310);AddSettingsActionField(dataFields,"Tam Sistem Yedeği",full);
            var restorePackage=Action("↻ Tam Sistem Geri Yükle",Blue,(_,_)=>ShowFullRestoreDialog(),310);AddSettingsActionField(dataFields,"Tam Kurtarma",restorePackage);
            var backup=Action("↓ Sadece Ticari .db Yedeği",Green,(_,_)=>Backup(),265);backup.Enabled=AuthService.IsAdmin;AddSettingsActionField(dataFields,"Ticari Veri Yedeği",backup);
            var restore = Action("↻ Sadece Ticari .db Geri Yükle", Color.FromArgb(86,109,145), (_,_)=>Restore(), 300);restore.Enabled=AuthService.IsAdmin;AddSettingsActionField(dataFields,"Ticari Veri Kurtarma",restore);
            var verify=Action("✓ Yedek Dosyasını Doğrula",Blue,(_,_)=>OpenBackupIntegrityCheck(),310);AddSettingsActionField(dataFields,"Yedek Kontrolü",verify);
            AddField(dataFields, "Güvenlik uyarısı", new Label { Text = "Geri yükleme mevcut verilerin yerini alabilir. İşlemden önce çalışan veritabanlarının yeni yedeğini alın ve geri yüklemeyi önce ayrı TEST kopyasında deneyin. Yedeklerin bir kopyasını farklı diskte saklayın.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(130,75,33), TextAlign = ContentAlignment.MiddleLeft }, 105);
            // The backup page's final layout is built by ModernBackupLayout from these buttons and
            // the last-backup text.
            ModernBackupLayout(tabBackup, full, verify, restorePackage, backup, restore, lastBackupText);
            var readinessFields=SettingsFields();
            AddField(readinessFields,"Satış öncesi kontrol",new Label{Text="Salt-okunur sistem denetimi: ticari veritabanı, cari/satış/stok bütünlüğü, otomatik yedekler, kullanıcı kayıtları, lisans ve finansal kayıt tutarlılığı. Uyarılar çözülmeden satışa hazır kabul etmeyin.",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},105);
            var healthButton=Action("✓ Sistem Kontrolü / Satışa Hazırlık",Color.FromArgb(88,79,162),(_,_)=>ShowCommercialHealth(),310);AddSettingsActionField(readinessFields,"Sistem Sağlığı",healthButton);
            var maintenance=Action("▣ Veri Bakımı / Yedek Doğrulama",Blue,(_,_)=>DataMaintenance.Show(this),310);AddSettingsActionField(readinessFields,"Veri Bakımı",maintenance);
            AddField(readinessFields,"Windows kabulü",new Label{Text="Bu rapor fiziksel Windows testinin yerine geçmez. Test kurulumunda satış/iskonto, iade, cari limit, ikinci ekran, yazıcı, yedekten kurtarma ve güncelleme senaryolarını doğrulayın. POS ve terazi simülasyon sonuçları gerçek cihaz onayı değildir.",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},110);
            MountSettingsFields(tabReadiness,readinessFields);
            // The about button is added to the licence page's fields before that table is mounted,
            // so it appears as the table's last row.
            var about=Action("ⓘ Program Hakkında",Orange,(_,_)=>ShowAbout(),220); AddSettingsActionField(appFields,"Hakkında",about); MountSettingsFields(tabLicense, appFields);
            var updateFields=SettingsFields();
            var versionLabel=new Label{Text="Kurulu sürüm: v"+(typeof(MainForm).Assembly.GetName().Version?.ToString(3)??"?")+"  |  TEST yayıncı anahtarı",Dock=DockStyle.Fill,ForeColor=Ink,Font=new Font(UiFonts.Family,11,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};
            AddField(updateFields,"Yüklü sürüm",versionLabel,65);
            var offlineUpdateInfo=new Label{Text="Sunucu olmadan: yayıncı imzalı .stsupdate dosyasını USB bellekten veya bu bilgisayardan seçin. İmza, sürüm ve bütün dosyaların SHA-256 özeti kontrol edilir. Güncelleme için yönetici yetkisi gerekir.",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft};
            AddField(updateFields,"Dosyadan güncelle",offlineUpdateInfo,95);
            var updateCheck=Action("↻ Güncelleme Sunucusunu Test Et",Blue,(_,_)=>{},310);updateCheck.Enabled=AuthService.IsAdmin;AddSettingsActionField(updateFields,"İnternet Güncelleme",updateCheck);
            var checkUpdates=Action("Güncelleme ertelendi",Blue,(_,_)=>{},295);
            // Both update buttons end up disabled, and their click handlers do nothing.
            checkUpdates.Enabled=false;updateCheck.Enabled=false;
            // The label text is set again here without the suffix from the line above, and this
            // shorter text is the one that appears.
            versionLabel.Text="Kurulu sürüm: v"+(typeof(MainForm).Assembly.GetName().Version?.ToString(3)??"?");
            offlineUpdateInfo.Text="Otomatik ve dosyadan güncelleme bu sürümde kapalıdır.";
            AddSettingsActionField(updateFields,"Güncelleme",checkUpdates);
            // The warning label's first text is replaced right away, so only the second sentence
            // is shown.
            var updateWarning=new Label{Text="Güncelleme öncesinde açık satışları tamamlayın. Program kapanıp ayrı güncelleyici çalışacak; eski program ve iki veritabanı için güvenlik kopyası bırakılacaktır. TEST paketlerini müşterilere dağıtmayın.",Dock=DockStyle.Fill,ForeColor=Color.FromArgb(130,75,33),TextAlign=ContentAlignment.MiddleLeft};updateWarning.Text="Yeni sürümler yalnızca ayrıca doğrulanmış kurulum paketi ile dağıtılacaktır. Mevcut verilerinizi yedekleyin.";AddField(updateFields,"Veri güvenliği",updateWarning,95);
            // The hint text is likewise replaced before the label is added to the table.
            var updateHint=new Label{Text="İnternet kontrolü yalnızca yayıncı HTTPS adresi kaynakta yapılandırıldığında çalışır. Sunucu henüz tanımlanmadıysa dosyadan imzalı güncelleme kullanılabilir. İndirilen paket RSA-PSS imzası ve SHA-256 özetleriyle doğrulanır.",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft};updateHint.Text="Güncelleme sunucusu bu sürümde devre dışıdır.";
            AddField(updateFields,"İnternet",updateHint,85);
            MountSettingsFields(tabUpdate,updateFields);
            // The shell has two rows: the tab area fills all remaining height, and the button row
            // is fixed at 60 pixels.
            var settingsShell=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,Padding=new Padding(13)}; settingsShell.RowStyles.Add(new RowStyle(SizeType.Percent,100F)); settingsShell.RowStyles.Add(new RowStyle(SizeType.Absolute,60F));
            // The tab control is wrapped by BuildModernSettingsNavigation rather than added to the
            // shell directly.
            settingsShell.Controls.Add(BuildModernSettingsNavigation(tabs),0,0);
            // Buttons flow right to left, so the first one added, Save, sits at the far right and
            // Home sits to its left.
            var row=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
            // The snapshot is taken after every field has been filled from the stored settings, so
            // it matches the values as loaded. The two delegates let the rest of the main form ask
            // about unsaved changes and save them while this form is open. They are cleared again
            // on close.
            // SettingsState holds the fields that the snapshot, the save and the logo and licence buttons read.
            state.business=business;state.heading=heading;state.footer=footer;state.businessPhone=businessPhone;state.businessOwner=businessOwner;state.prefix=prefix;state.printer=printer;state.format=format;state.skuEnabled=skuEnabled;state.warnSound=warnSound;state.warnSpeech=warnSpeech;state.logoText=logoText;state.logoLabel=logoLabel;state.licenseStatus=licenseStatus;
            // The modulo lets more tabs than palette colours reuse the colours in turn.
            Color TabColor(int index)=>tabColors[index%tabColors.Length];
            // The logo and stock-code actions go through Safe, but the licence action calls
            // state.LicenseClicked directly, passing this form as the sender.
            void SelectCompanyLogo()=>Safe(state.ChooseLogo);void CompleteMissingSkuCodes()=>Safe(state.FillMissingStockCodes);void ActivateLicense()=>state.LicenseClicked(form,EventArgs.Empty);
            // An approved leave (HideEmbeddedSettings after the unsaved-changes question) counts as no change, so "Hayır" discards.
            Dictionary<string,string> CaptureSettingsSnapshot()=>state.savedValues=state.CurrentValues();bool SettingsHaveChanges()=>!settingsLeaveApproved&&state.HasChanges();bool SaveSettingsSilently()=>state.SaveSettings();void SaveSettings()=>state.SaveSettings();
            // The snapshot is stored in state.savedValues by the assignment inside
            // CaptureSettingsSnapshot. The two delegates are published only after the snapshot
            // exists.
            var savedValues=CaptureSettingsSnapshot();settingsHaveChanges=SettingsHaveChanges;savePendingSettings=SaveSettingsSilently;
            // Closing tries a silent save only while this form is still the current settings
            // screen and has changes. If that save returns false the close is cancelled and the
            // screen stays open with its edits. When leaving has been approved,
            // SettingsHaveChanges is false and nothing is saved.
            form.FormClosing += (_,e)=>{if(ReferenceEquals(embeddedSettings,form)&&SettingsHaveChanges())e.Cancel=!SaveSettingsSilently();};
            // This handler runs after the one attached when the form was created, because event
            // handlers run in the order they were added. It clears the same two delegates again.
            form.FormClosed+=(_,_)=>{settingsHaveChanges=null;savePendingSettings=null;};
            // The save button is Controls[0] because it is the first control added to the row. It
            // is disabled for non-admins.
            row.Controls.Add(Action("✓ Ayarları Kaydet",Green,(_,_)=>SaveSettings(),177)); if(!AuthService.IsAdmin)row.Controls[0].Enabled=false;
            // The Home button's handler calls HideEmbeddedSettings and ignores its bool result.
            row.Controls.Add(Action("⌂ Ana Sayfa",Ink,(_,_)=>HideEmbeddedSettings(),125));
            settingsShell.Controls.Add(row,0,1); form.Controls.Add(settingsShell);
            // Every other screen is hidden only after the settings form is fully built. On close,
            // only one of them is made visible again.
            if(homeScreen is not null)homeScreen.Visible=false;if(dashboardScreen is not null)dashboardScreen.Visible=false;if(saleScreen!=null)saleScreen.Visible=false;if(stockScreen!=null)stockScreen.Visible=false;if(cariSaleScreen!=null)cariSaleScreen.Visible=false;if(reportScreen is not null)reportScreen.Visible=false;
            // Because the form is not top-level, Show displays it inside the host, and
            // BringToFront puts it above the hidden screens in the host's z-order.
            host.Controls.Add(form);form.Show();form.BringToFront();
        }
    }
}
