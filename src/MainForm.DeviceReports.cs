/*
 * Builds the modal dialogs and tab layouts for device logs, device settings, Excel bulk import and
 * data-folder access on the main form. The device log viewer re-runs a caller-supplied loader with
 * the current filters before showing, exporting or printing rows. The device settings reorganizer
 * moves label/control pairs out of an existing grid into three tabs, choosing the tab from
 * keywords in each label. The Excel import dialog shares one preview plan between its template,
 * preview and apply buttons, so a commit is possible only after an error-free preview.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;
public sealed partial class MainForm : Form
{
    /// <summary>
    /// The loader gets the start date, the end date, and the user, product and status filter texts
    /// in that order. The dialog is modal and is disposed when it closes.
    /// </summary>
    private void ShowDeviceTable(string title,Func<string,string,string,string,string,DataTable> load)
    {
        using var window=new Form{Text="RALRANOR • "+title,Width=1170,Height=730,StartPosition=FormStartPosition.CenterParent,BackColor=Color.FromArgb(244,248,253),MinimumSize=new Size(830,520)};
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(14)};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,57));root.RowStyles.Add(new RowStyle(SizeType.Absolute,55));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
        window.Controls.Add(root);
        root.Controls.Add(new Label{Text=title,Dock=DockStyle.Fill,Font=new(UiFonts.Family,15,FontStyle.Bold),ForeColor=Color.FromArgb(18,48,84),TextAlign=ContentAlignment.MiddleLeft},0,0);
        var filters=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,WrapContents=false};
        var first=new DateTimePicker{Width=125,Format=DateTimePickerFormat.Short,Value=DateTime.Today.AddDays(-30)};
        var last=new DateTimePicker{Width=125,Format=DateTimePickerFormat.Short,Value=DateTime.Today};
        var userFilter=new TextBox{Width=125,PlaceholderText="Kullanıcı"};
        var productFilter=new TextBox{Width=150,PlaceholderText="Ürün"};
        var stateFilter=new TextBox{Width=125,PlaceholderText="Durum"};
        filters.Controls.AddRange([first,last,userFilter,productFilter,stateFilter]);root.Controls.Add(filters,0,1);
        var table=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AutoGenerateColumns=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,BackgroundColor=Color.White,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
        root.Controls.Add(table,0,2);
        // Starts as an empty table so the export and print handlers always have a non-null value
        // to pass.
        DataTable latest=new DataTable();
        // Dates are sent as yyyy-MM-dd with the time dropped, so a range of today to today covers
        // one calendar day as far as the loader compares dates. Each call replaces latest and
        // rebinds the grid.
        void Refresh(){latest=load(first.Value.ToString("yyyy-MM-dd"),last.Value.ToString("yyyy-MM-dd"),userFilter.Text,productFilter.Text,stateFilter.Text);table.DataSource=latest;}
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};actions.AutoScroll=true;
        var listButton=new Button{Text="Listele",Width=100,Height=38};listButton.Click+=(_,_)=>Refresh();actions.Controls.Add(listButton);
        // Reloads before exporting so the file matches the filters as they are at the click, even
        // if they were edited after the last Listele.
        var excelButton=new Button{Text="Excel (.xlsx)",Width=128,Height=38};excelButton.Click+=(_,_)=>{Refresh();ExportDevice(latest,title);};actions.Controls.Add(excelButton);
        var printButton=new Button{Text="Yazdır / PDF",Width=128,Height=38};printButton.Click+=(_,_)=>{Refresh();PrintDevice(latest,title);};actions.Controls.Add(printButton);
        actions.Controls.Add(new Label{Text="TEST cihaz günlükleri gerçek POS tahsilatı değildir.",AutoSize=true,ForeColor=Color.DarkRed,Padding=new(6,9,0,0)});root.Controls.Add(actions,0,3);
        // The first load uses the default range, the last 30 days up to today, with empty text
        // filters.
        Refresh();
        window.ShowDialog(this);
    }
    /// <summary>
    /// Only rows whose column 0 holds a Label and column 1 holds a control are moved. The old grid
    /// is then removed and disposed together with any controls still in it.
    /// </summary>
    private static void OrganizeDeviceSettings(TabPage page, TableLayoutPanel oldLayout, bool pos)
    {
        // Each tab gets a two-column grid: a fixed 200-pixel caption column and a value column
        // that takes the rest of the width. The grid is docked top and auto-sized, so the page's
        // own scrolling handles long lists.
        static TableLayoutPanel MakeLayout(TabPage target)
        {
            var layout=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,Padding=new(18,12,18,16),BackColor=Color.White};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,200));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            target.Controls.Add(layout);
            return layout;
        }
        var fields=new List<(string text,Control control,int height)>();
        for(int i=0;i<oldLayout.RowCount;i++) if(oldLayout.GetControlFromPosition(0,i) is Label label && oldLayout.GetControlFromPosition(1,i) is Control control)
        {
            // Keeps the old row height only when that row had an absolute style; percent, auto or
            // missing styles fall back to 46. The value is clamped to 40–70 when the row is added,
            // so 100 becomes 70 and 30 becomes 40.
            int height=i<oldLayout.RowStyles.Count&&oldLayout.RowStyles[i].SizeType==SizeType.Absolute?(int)oldLayout.RowStyles[i].Height:46;
            fields.Add((label.Text,control,height));
        }
        var tabs=new TabControl{Dock=DockStyle.Fill,Font=new(UiFonts.Family,10,FontStyle.Bold)};
        var connectionPage=new TabPage("Cihaz ve Bağlantı"){BackColor=Color.White,AutoScroll=true};
        var diagnosticsPage=new TabPage(pos?"POS Simülatörü":"Terazi Testi"){BackColor=Color.White,AutoScroll=true};
        var securityPage=new TabPage("Güvenlik ve Durum"){BackColor=Color.White,AutoScroll=true};
        tabs.TabPages.AddRange([connectionPage,diagnosticsPage,securityPage]);
        var layouts=new[]{MakeLayout(connectionPage),MakeLayout(diagnosticsPage),MakeLayout(securityPage)};
        oldLayout.SuspendLayout();
        foreach(var field in fields)
        {
            // Matching is ordinal and case-insensitive, so "Test" and "TEST" both count as
            // diagnostic.
            bool diagnostic=field.text.Contains("test",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Örnek",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Sanal",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Senaryo",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Simülas",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Aktarım",StringComparison.OrdinalIgnoreCase)||field.text.Contains("İşlem kimliği",StringComparison.OrdinalIgnoreCase)||field.text.Contains("işlem sonucu",StringComparison.OrdinalIgnoreCase);
            // Security and status keywords are checked first, so a caption containing both "Durum"
            // and "test" lands on tab 2, not tab 1. Captions that match neither set go to tab 0.
            int target=field.text.Contains("Güven",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Durum",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Uyarı",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Aşama 6",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Sonraki",StringComparison.OrdinalIgnoreCase)||field.text.Contains("Çevrimdışı inceleme",StringComparison.OrdinalIgnoreCase)?2:diagnostic?1:0;
            var layout=layouts[target];
            var caption=new Label{Text=field.text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.FromArgb(36,62,91),Font=new Font(UiFonts.Family,9.5f,FontStyle.Bold)};
            // The control is detached here, so disposing the old grid later does not dispose the
            // moved control.
            oldLayout.Controls.Remove(field.control);
            // The post-increment returns the old row count as the index of the new row and grows
            // the grid by one. Rows therefore start at 0 in each tab.
            int row=layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,Math.Clamp(field.height,40,70)));
            layout.Controls.Add(caption,0,row);
            field.control.Dock=DockStyle.Fill;
            layout.Controls.Add(field.control,1,row);
        }
        page.Controls.Remove(oldLayout);
        oldLayout.Dispose();
        // Page scrolling is turned off because each tab page now scrolls on its own. BringToFront
        // makes the fill-docked tab control lay out last, so it takes only the space left by other
        // docked controls on the page.
        page.AutoScroll=false;page.Controls.Add(tabs);tabs.BringToFront();
    }

    private void BuildExcelImportSettingsTab(TabPage page, Form settingsWindow)
    {
        var layout=SettingsFields();
        var title=new Label{Text="Excel'den Toplu Veri Aktarımı",Dock=DockStyle.Fill,Font=new(UiFonts.Family,14,FontStyle.Bold),ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft};AddField(layout,"Aktarım Merkezi",title,70);
        var explanation=new Label{Text="Önce ilgili Excel şablonunu indirin, doldurun ve önizleyin. Hatalı satır varsa aktarım durur; mükerrer kayıtlar atlanır. Her aktarımdan önce veritabanı yedeği alınır.",Dock=DockStyle.Fill,AutoSize=false,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft};AddField(layout,"Nasıl kullanılır?",explanation,100);
        // Both import buttons pass the settings window as the owner, so the import dialog is modal
        // over it.
        var customerButton=Action("↑ Excel'den Cari Kartları Aktar",Green,(_,_)=>OpenExcelImport(ExcelImportType.Customers,settingsWindow),295);AddSettingsActionField(layout,"Cari Kartları",customerButton);
        var productButton=Action("↑ Excel'den Stok / Ürün Kartları Aktar",Blue,(_,_)=>OpenExcelImport(ExcelImportType.Products,settingsWindow),315);AddSettingsActionField(layout,"Stok / Ürün Kartları",productButton);
        var safety=new Label{Text="Cari aktarımı yeni kartları ekler; geçmiş borç/alacak hareketlerini taşımaz. Ürün aktarımında barkod, stok kodu, fiyat ve ilk stok miktarı kontrol edilir. Mevcut kartlar değiştirilmez. Yalnız .xlsx dosyaları kabul edilir. Bu ekran Tek Bilgisayar moduna aittir; Client için yerel aktarım açılmaz.",Dock=DockStyle.Fill,AutoSize=false,ForeColor=Color.FromArgb(70,81,99),TextAlign=ContentAlignment.MiddleLeft};AddField(layout,"Güvenlik ve Kapsam",safety,133);
        MountSettingsFields(page,layout);
    }

    private void OpenExcelImport(ExcelImportType type,IWin32Window owner)
    {
        // Requires admin plus EXPORT, then PRODUCT_EDIT for products or COLLECTION for customers.
        // The checks short-circuit left to right, and any failure returns without opening the
        // dialog.
        if(!AuthService.IsAdmin||!RequirePermission("EXPORT","Excel içe aktarma")||type==ExcelImportType.Products&&!RequirePermission("PRODUCT_EDIT","Ürün aktarımı")||type==ExcelImportType.Customers&&!RequirePermission("COLLECTION","Cari aktarımı"))return;
        using var window=new Form{Text = type==ExcelImportType.Products ? "RALRANOR | Excel'den Ürün Aktar" : "RALRANOR | Excel'den Cari Aktar",Size=new(1050,650),MinimumSize=new(750,510),StartPosition=FormStartPosition.CenterParent,AutoScaleMode=AutoScaleMode.Dpi,BackColor=Color.White,Font=new(UiFonts.Family,9.5f)};
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Padding=new(12)};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,49));root.RowStyles.Add(new RowStyle(SizeType.Absolute,65));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
        window.Controls.Add(root);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};buttons.AutoScroll=true;
        var template=new Button{Text="1. Excel Şablonu Oluştur",Width=205,Height=35};var choose=new Button{Text="2. Excel Dosyası Seç / Önizle",Width=240,Height=35};
        buttons.Controls.Add(template);buttons.Controls.Add(choose);
        var safety=new Label{Dock=DockStyle.Fill,ForeColor=Color.FromArgb(61,71,87),Text="Yalnız .xlsx • En fazla 5000 satır • Mevcut kayıtlar değiştirilmez. Mükerrerler atlanır. "+ (type==ExcelImportType.Products ? "Stok açılış miktarı stok hareketine kaydedilir." : "Eski borç/alacak bakiyesi otomatik taşınmaz."),AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
        var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false};
        var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,180));
        var count=new Label{Text="Henüz Excel dosyası seçilmedi.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
        var apply=new Button{Text="3. Güvenli Aktarımı Başlat",Dock=DockStyle.Fill,Enabled=false};footer.Controls.Add(count,0,0);footer.Controls.Add(apply,1,0);
        root.Controls.Add(buttons,0,0);root.Controls.Add(safety,0,1);root.Controls.Add(grid,0,2);root.Controls.Add(footer,0,3);
        // Shared by the preview and apply handlers. It is set only by a successful preview and
        // cleared at the start of every new selection.
        ExcelImportPlan? plan=null;
        // Cancelling the save dialog returns quietly. A failure while creating the template is
        // shown as an error and leaves the dialog open.
        template.Click+=(_,_)=>{try{using var save=new SaveFileDialog{Filter="Excel (*.xlsx)|*.xlsx",DefaultExt="xlsx",FileName=type==ExcelImportType.Products ? "RALRANOR_Urun_Aktarim_Sablonu.xlsx" : "RALRANOR_Cari_Aktarim_Sablonu.xlsx"};if(save.ShowDialog(window)!=DialogResult.OK)return;SafeExcelImport.CreateTemplate(save.FileName,type);RalranorDialogs.Show(window,"Şablon oluşturuldu. Sütun adlarını değiştirmeyin; doldurup tekrar seçin.","RALRANOR Excel",MessageBoxButtons.OK,MessageBoxIcon.Information);}catch(Exception ex){RalranorDialogs.Show(window,ex.Message,"Şablon Hatası",MessageBoxButtons.OK,MessageBoxIcon.Error);}};
        // Clears the plan, the grid and the apply button before the file dialog. A cancelled or
        // failed preview therefore leaves nothing that can be committed.
        choose.Click+=(_,_)=>{plan=null;apply.Enabled=false;grid.DataSource=null;try{using var dlg=new OpenFileDialog{Filter="Excel çalışma kitabı (*.xlsx)|*.xlsx"};if(dlg.ShowDialog(window)!=DialogResult.OK)return;plan=SafeExcelImport.Preview(dlg.FileName,type);var table=new DataTable();table.Columns.Add("Satır");table.Columns.Add("Durum");
                string[] previewHeaders=type==ExcelImportType.Products ? SafeExcelImport.ProductHeaders : SafeExcelImport.CustomerHeaders;
                foreach(var h in previewHeaders)table.Columns.Add(h);
                // Each grid row holds the sheet row number, the status and then the cell values
                // under the template headers. Apply is enabled only with zero errors and at least
                // one new row: 8 new, 3 skipped, 0 errors enables it, while any error keeps it off
                // and shows a warning.
                foreach(var r in plan.Rows){var row=new object[2+r.Values.Length];row[0]=r.SheetRow.ToString();row[1]=r.Status;for(int i=0;i<r.Values.Length;i++)row[i+2]=r.Values[i];table.Rows.Add(row);}grid.DataSource=table;count.Text=$"Yeni: {plan.NewCount} • Mükerrer/atlanacak: {plan.SkippedCount} • Hatalı: {plan.ErrorCount}";apply.Enabled=plan.ErrorCount==0&&plan.NewCount>0;if(plan.ErrorCount>0)RalranorDialogs.Show(window,"Hatalı satırlar var. Hiçbir kayıt aktarılmayacak. Önce Excel'i düzeltin.","RALRANOR Excel",MessageBoxButtons.OK,MessageBoxIcon.Warning);}catch(Exception ex){count.Text="Önizleme başarısız";RalranorDialogs.Show(window,ex.Message,"Excel Okuma Hatası",MessageBoxButtons.OK,MessageBoxIcon.Warning);}};
        // Re-checks the plan because the handler can only trust the state, not the button. It then
        // asks for explicit Yes confirmation showing the new and skipped counts.
        apply.Click+=(_,_)=>{if(plan==null||plan.ErrorCount>0||plan.NewCount<1)return;if(RalranorDialogs.Show(window,$"{plan.NewCount} yeni kayıt eklenecek.\n{plan.SkippedCount} mükerrer kayıt atlanacak.\n" +"İşlem öncesi ticari veritabanının güvenlik yedeği alınacak.\n" +"Devam edilsin mi?","RALRANOR | Excel Aktarım Onayı",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                // Both buttons are disabled while committing. Item1 is shown as the count of added
                // records and Item2 as the backup location. On success the dialog closes and only
                // the list for the imported type is reloaded. On failure apply stays disabled, and
                // choose is re-enabled in finally, so a fresh preview is needed before retrying.
                apply.Enabled=false;choose.Enabled=false;try{var result=SafeExcelImport.Commit(plan);RalranorDialogs.Show(window,$"{result.Item1} kayıt başarıyla eklendi.\nGüvenlik yedeği:\n{result.Item2}","RALRANOR Excel",MessageBoxButtons.OK,MessageBoxIcon.Information);window.Close();if(type==ExcelImportType.Products)LoadProducts();else LoadCariler();}catch(Exception ex){RalranorDialogs.Show(window,"Aktarım tamamlanamadı. Veritabanı işlemi geri alındı.\n"+ex.Message,"RALRANOR Excel",MessageBoxButtons.OK,MessageBoxIcon.Error);}finally{choose.Enabled=true;}};
        window.ShowDialog(owner);
    }
    private void OpenSafeDataFolder(string folder)
    {
        // Non-admin users get no feedback; the call simply returns.
        if(!AuthService.IsAdmin)return;
        try
        {
            if(!Directory.Exists(folder))
            {
                // Only the backup directory is created when missing, compared case-insensitively.
                // Any other missing folder raises an error that is shown below.
                if(string.Equals(folder,DataLocations.BackupDir,StringComparison.OrdinalIgnoreCase))Directory.CreateDirectory(folder);
                else throw new DirectoryNotFoundException("Aktif veri klasörü bulunamadı: "+folder);
            }
            // Shell execute opens the folder with the system's default handler for directories.
            Process.Start(new ProcessStartInfo{FileName=folder,UseShellExecute=true});
        }
        catch(Exception ex)
        {
            // Errors from both the directory checks and the process start end up in this warning,
            // which includes the exception message.
            RalranorDialogs.Show(this,"Klasör açılamadı: "+ex.Message,"RALRANOR | Klasör",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
    }
}
