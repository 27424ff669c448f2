/*
 * Handles five jobs in the main window: payment reminders, edits and deletions of account
 * movements, a check of the newest automatic backup, a report of products with no sale price, and
 * bulk sale-price changes. The reminder badge, timer and dialog share the reminderOpen,
 * reminderNextPopup and reminderDismissedDay fields, and each closed reminder dialog refreshes the
 * badge. A movement edit reads the row once, shows a dialog, then writes only if every old value
 * and every link-protection condition still match, inside one transaction. Bulk pricing always
 * previews first and then applies exactly the category and percent that were previewed.
 */
using System.Data;
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using static RALRANOR.Veresiye.Db;

namespace RALRANOR.Veresiye;

/// <summary>Ödeme, satış, stok ve raporlama işlemlerini temkinli düzende birleştiren ana işletim penceresi.</summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Counts distinct customers (cari_id) rather than reminder rows, so rows for customers 5, 5
    /// and 9 show "(2)". Returns 0 without touching the badge when it is missing, disposed, or the
    /// user lacks CARİ. On any exception it shows "(!)" and returns 0.
    /// </summary>
    private int RefreshReminderBadge()
    {
        if(reminderBadge is null || reminderBadge.IsDisposed || !AuthService.Can("CARİ")) return 0;
        try
        {
            int count=DebtReminders.Read(true).AsEnumerable().Select(r=>Convert.ToInt64(r["cari_id"])).Distinct().Count();
            reminderBadge.Text="🔔 Ödemeler ("+count+")";
            return count;
        }
        catch{reminderBadge.Text="Ödemeler (!)";return 0;}
    }
    /// <summary>
    /// Must be wired once, because each call adds another set of handlers. BeginInvoke queues a
    /// check right after the window first appears, so the first check does not wait a full timer
    /// interval. Closing the form stops and disposes the timer.
    /// </summary>
    private void ConfigureReminderTimer()
    {
        reminderTimer.Tick+=(_,_)=>RunPeriodicChecks();
        Shown+=(_,_)=>{reminderTimer.Start();BeginInvoke(new Action(RunPeriodicChecks));};
        FormClosed+=(_,_)=>{reminderTimer.Stop();reminderTimer.Dispose();};
    }
    /// <summary>
    /// reminderOpen blocks a second dialog, for example from a timer tick, while one is already
    /// open. The finally block clears the flag and refreshes the badge on every exit path,
    /// including the early return for an empty automatic list.
    /// </summary>
    private void ShowReminderList(bool automatic)
    {
        if(reminderOpen || !RequirePermission("CARİ","Ödeme hatırlatmaları")) return;
        reminderOpen=true;
        try
        {
            using var dlg=new Form{Text="RALRANOR Cari | Ödeme Hatırlatmaları",ClientSize=new(920,540),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,AutoScaleMode=AutoScaleMode.Dpi};
            var head=new Label{Text="ÖDEME HATIRLATMALARI — Kalan tutar, en eski borç önce kapanır varsayımıyla hesaplanır.",Dock=DockStyle.Top,Height=52,Padding=new(12),BackColor=Color.FromArgb(16,47,90),ForeColor=Color.White};
            var filter=new CheckBox{Text="Tarihsiz ve ileri tarihli açık borçları da göster",Dock=DockStyle.Top,Height=34,Padding=new(10,0,0,0)};
            var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false};
            grid.Columns.Add("id","ID");grid.Columns["id"]!.Visible=false;
            foreach(var c in new[]{("ad","Cari"),("telefon","Telefon"),("date","İşlem tarihi"),("total","Borç"),("remaining","Kalan (FIFO)"),("due","Ödeme günü"),("status","Durum")})grid.Columns.Add(c.Item1,c.Item2);
            // The reminder state fills every column (hidden id is the movement id) and edits the
            // selected row's due date.
            var state=new ReminderState{owner=this,grid=grid,filter=filter,head=head,dlg=dlg};
            // One local loader serves the checkbox, the Refresh button and the first fill, so
            // every path reloads through ReminderState.
            void load()=>state.LoadReminders();
            filter.CheckedChanged+=(_,_)=>load();
            var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=62,Padding=new(8),WrapContents=false,AutoScroll=true};
            Button act(string t,Action a){var b=new Button{Text=t,AutoSize=true};b.Click+=(_,_)=>a();bar.Controls.Add(b);return b;}
            // Due-date editing needs COLLECTION on top of the CARİ permission that opening the
            // list already required.
            var snooze=act("Ödeme Tarihini Düzenle",state.EditDueDate);snooze.Enabled=AuthService.Can("COLLECTION");
            act("Yenile",load);
            // Setting DialogResult closes the modal with Yes, which the ShowDialog check below
            // turns into a new popup time 15 minutes later.
            act("15 dk sonra hatırlat",()=>dlg.DialogResult=DialogResult.Yes);
            // This button is the CancelButton, so Esc behaves like it. Close returns Cancel, and
            // for an automatic popup that records today as dismissed.
            var close=act(automatic?"Bugün kapat":"Kapat",()=>dlg.Close());dlg.CancelButton=close;
            // WinForms docks the last added control first, so the head goes at the very top, the
            // filter below it, the bar at the bottom, and the Fill grid takes the space left over.
            dlg.Controls.Add(grid);dlg.Controls.Add(bar);dlg.Controls.Add(filter);dlg.Controls.Add(head);
            load();
            // An automatic popup with no rows never appears and does not mark the day as
            // dismissed. A manual open still shows the empty list.
            if(automatic && grid.Rows.Count==0)return;
            // Yes (snooze) sets the next popup 15 minutes ahead. Any other close records today's
            // date in reminderDismissedDay only when the popup was automatic.
            if(dlg.ShowDialog(this)==DialogResult.Yes)reminderNextPopup=DateTime.Now.AddMinutes(15);
            else if(automatic)reminderDismissedDay=DateTime.Today;
        }
        finally{reminderOpen=false;RefreshReminderBadge();}
    }
    /// <summary>
    /// Shows a green toast on the window that hosts the movements grid, falling back to this form,
    /// and disposes it after one second. It sits 20 px from the right edge, so on a 1200 px wide
    /// client X = 1200 − 290 − 20 = 890, clamped to 0 on narrow windows.
    /// </summary>
    private void MovementNotice(string message)
    {
        var owner=hareketler.FindForm()??this;if(owner.IsDisposed || !owner.Visible)return;
        var notice=new Label{Text="✓ "+message,AutoSize=false,Size=new(290,48),BackColor=Color.FromArgb(0,139,83),ForeColor=Color.White,Font=new(UiFonts.Family,12,FontStyle.Bold),TextAlign=ContentAlignment.MiddleCenter,Anchor=AnchorStyles.Top|AnchorStyles.Right};
        notice.Location=new(Math.Max(0,owner.ClientSize.Width-notice.Width-20),55);owner.Controls.Add(notice);notice.BringToFront();
        // The timer is disposed from the label's Disposed event, so it is also released when the
        // form disposes the label first.
        var timer=new System.Windows.Forms.Timer{Interval=1000};timer.Tick+=(_,_)=>{timer.Stop();if(!notice.IsDisposed)notice.Dispose();};notice.Disposed+=(_,_)=>{timer.Stop();timer.Dispose();};
        timer.Start();
    }
    private void CancelSelectedMovement()=>ChangeMovement(true);
    private void EditSelectedMovement()=>ChangeMovement(false);
    /// <summary>
    /// Shared by cancel and edit. Access is checked up front and again after the dialog. The row is
    /// read only if no link table references it. The final statement repeats every old value in its
    /// WHERE clause, so a concurrent change or a newly added link makes it affect 0 rows.
    /// </summary>
    private void ChangeMovement(bool deleting)
    {
        Safe(() =>
        {
            // Needs both CARİ and COLLECTION, and admin rights on top of them.
            if(!RequirePermission("CARİ","Cari hareket") || !RequirePermission("COLLECTION","Cari hareket"))return;AuthService.RequireAdmin();
            // Returns silently when no customer is selected or the current grid row has no ID
            // value.
            if(selectedId is not int cariId || hareketler.CurrentRow?.Cells["ID"].Value is not object raw)return;
            var hareketId=Convert.ToInt64(raw);var owner=hareketler.FindForm()??this;
            // Sale-linked movements are refused with a message before any database read, and are
            // sent to the sale/return screen.
            if(TryGetSaleFromMovementRow(hareketler.CurrentRow!, cariId,out _)){RalranorDialogs.Show(owner,"Satış bağlantılı hareket doğrudan değiştirilemez. Satış/iade ekranını kullanın.");return;}
            // Returns the row only if it belongs to this customer and is not referenced by a sale
            // link, a cancel pair, a purchase invoice, a purchase return, or a cash entry with
            // source CARI.
            var row=Db.Query(@"SELECT tarih,tur,tutar_kurus,aciklama FROM hareketler WHERE id=@id AND cari_id=@c AND NOT EXISTS(SELECT 1 FROM ralranor_cari_islem_baglantilari WHERE hareket_id=@id)
AND NOT EXISTS(SELECT 1 FROM ralranor_hareket_iptalleri WHERE asil_id=@id OR ters_id=@id)
AND NOT EXISTS(SELECT 1 FROM ralranor_alis_faturalari WHERE cari_hareket_id=@id OR odeme_hareket_id=@id)
AND NOT EXISTS(SELECT 1 FROM ralranor_alis_iadeleri WHERE cari_hareket_id=@id OR tahsilat_hareket_id=@id)
AND NOT EXISTS(SELECT 1 FROM kasa_hareketleri WHERE kaynak_tur='CARI' AND kaynak_id=@id)",("@id",hareketId),("@c",cariId));
            // Zero rows covers a protected movement, a missing one, and one belonging to another
            // customer, all under the same message.
            if(row.Rows.Count!=1){RalranorDialogs.Show(owner,"Kasa, satış, alış, iade veya ters işlem bağlantılı hareket doğrudan değiştirilemez.");return;}
            // These originals are kept as the concurrency check used in the final WHERE clause.
            string oldDate=Convert.ToString(row.Rows[0]["tarih"])!;string code=Convert.ToString(row.Rows[0]["tur"])!;string oldNote=Convert.ToString(row.Rows[0]["aciklama"])??"";long oldAmount=Convert.ToInt64(row.Rows[0]["tutar_kurus"]);
            using var dlg=new Form{Text=deleting?"Cari Hareket Sil":"Cari Hareket Düzenle",ClientSize=new(590,350),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=new(UiFonts.Family,10),BackColor=Color.White};
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(14),ColumnCount=2,RowCount=6};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,140));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            for(int i=0;i<6;i++)layout.RowStyles.Add(new RowStyle(SizeType.Percent,100f/6));
            // Stored dates are text in yyyy-MM-dd form. Any other stored format makes ParseExact
            // throw.
            var date=new DateTimePicker{Format=DateTimePickerFormat.Short,Value=DateTime.ParseExact(oldDate,"yyyy-MM-dd",CultureInfo.InvariantCulture),Enabled=!deleting};
            // Maximum is raised to the old amount when that is larger, so assigning Value cannot
            // throw. Saving an edit still rejects anything above 999,999,999. For example, 150050
            // kuruş shows as 1,500.50.
            var amount=new NumericUpDown{DecimalPlaces=2,Minimum=0.01M,Maximum=Math.Max(999999999M,oldAmount/100M),Value=oldAmount/100M,ThousandsSeparator=true,Enabled=!deleting};var note=new TextBox{Text=oldNote,MaxLength=500,ReadOnly=deleting};var reason=new TextBox{MaxLength=500,PlaceholderText="En az 5 karakter"};
            void add(string label,Control ctl,int row){layout.Controls.Add(new Label{Text=label,TextAlign=ContentAlignment.MiddleLeft},0,row);layout.Controls.Add(ctl,1,row);}
            add("İşlem",new Label{Text=TypeName(code)+(deleting?" — kalıcı silinecek":""),TextAlign=ContentAlignment.MiddleLeft},0);add("Tarih",date,1);add("Tutar (₺)",amount,2);add("Açıklama",note,3);add("İşlem nedeni",reason,4);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            var cancel=new Button{Text="Vazgeç",DialogResult=DialogResult.Cancel,AutoSize=true};var save=new Button{Text=deleting?"Kalıcı Sil":"Kaydet",AutoSize=true,BackColor=deleting?Red:Blue,ForeColor=Color.White};save.Click+=(_,_)=>
            {
                // Deletion asks for a second, explicit confirmation because the row is removed and
                // not reversed.
                if(deleting && RalranorDialogs.Show(dlg,"Bu hareket kalıcı silinecek; borç ekstresine geri yüklenmeyecek. Devam edilsin mi?","RALRANOR | İşlem onayı",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                // ToKurus is checked as well, so a value that converts to 0 kuruş is rejected even
                // if it is within the control range.
                if(!deleting && (amount.Value<0.01M || amount.Value>999999999M || ToKurus(amount.Value)<=0))
                {RalranorDialogs.Show(dlg,"Tutar 0’dan büyük geçerli bir değer olmalı.","RALRANOR | Kayıt kontrolü");amount.Focus();return;}
                // The trimmed reason must be at least 5 characters. The same trimmed text is later
                // passed to CommercialAudit.Because.
                if(reason.Text.Trim().Length<5){RalranorDialogs.Show(dlg,"Hareket bağlantılı belgelerle ilgili olabileceği için değişiklik nedeni en az 5 karakter olmalı.","RALRANOR | Kayıt kontrolü");reason.Focus();return;}
                try
                {
                    dlg.DialogResult=DialogResult.OK;
                }
                catch(Exception ex){MessageBox.Show(dlg,UserMessage(ex),"RALRANOR | İşlem kontrol edildi",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
            };
            buttons.Controls.Add(save);buttons.Controls.Add(cancel);layout.Controls.Add(buttons,1,5);dlg.Controls.Add(layout);dlg.CancelButton=cancel;
            // Any result other than OK, including Esc and Vazgeç, leaves the database untouched.
            if(dlg.ShowDialog(owner)!=DialogResult.OK)return;
            // Admin status and COLLECTION are checked again at write time, because they were last
            // checked before the modal opened.
            AuthService.RequireAdmin();if(!RequirePermission("COLLECTION","Cari hareket"))return;
            // Throws if the selected customer changed while the dialog was open, so the write
            // never targets a different account view.
            if(selectedId!=cariId)throw new InvalidOperationException("Seçili cari değişti.");
            // The audit justification scope encloses the connection, transaction and command, and
            // is disposed last.
            using var justification=CommercialAudit.Because(reason.Text.Trim());using var conn=Db.Open();using var tx=conn.BeginTransaction();using var command=conn.CreateCommand();command.Transaction=tx;
            // Both DELETE and UPDATE carry the full old-value match plus the same link guards as
            // the read, making this a compare-and-set.
            command.CommandText=(deleting?"DELETE FROM hareketler":"UPDATE hareketler SET tarih=@newDate,tutar_kurus=@newAmount,aciklama=@newNote")+@" WHERE id=@id AND cari_id=@c AND tarih=@oldDate AND tur=@code AND tutar_kurus=@oldAmount AND aciklama=@oldNote AND NOT EXISTS(SELECT 1 FROM ralranor_cari_islem_baglantilari WHERE hareket_id=@id)
AND NOT EXISTS(SELECT 1 FROM ralranor_hareket_iptalleri WHERE asil_id=@id OR ters_id=@id)
AND NOT EXISTS(SELECT 1 FROM ralranor_alis_faturalari WHERE cari_hareket_id=@id OR odeme_hareket_id=@id)
AND NOT EXISTS(SELECT 1 FROM ralranor_alis_iadeleri WHERE cari_hareket_id=@id OR tahsilat_hareket_id=@id)
AND NOT EXISTS(SELECT 1 FROM kasa_hareketleri WHERE kaynak_tur='CARI' AND kaynak_id=@id)";
            command.Parameters.AddWithValue("@id",hareketId);command.Parameters.AddWithValue("@c",cariId);command.Parameters.AddWithValue("@oldDate",oldDate);command.Parameters.AddWithValue("@code",code);command.Parameters.AddWithValue("@oldAmount",oldAmount);command.Parameters.AddWithValue("@oldNote",oldNote);
            if(!deleting){command.Parameters.AddWithValue("@newDate",date.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));command.Parameters.AddWithValue("@newAmount",ToKurus(amount.Value));command.Parameters.AddWithValue("@newNote",note.Text.Trim());}
            // When the count is not exactly 1, the exception skips Commit. Disposing the
            // uncommitted transaction rolls it back.
            if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Hareket değişti veya korumalı; işlem yapılmadı.");
            // selectedId is set again after LoadCariler and before LoadHareketler, so the same
            // customer's movements are the ones reloaded.
            tx.Commit();LoadCariler();selectedId=cariId;LoadHareketler();RefreshReminderBadge();MovementNotice(deleting?"Hareket silindi":"Hareket güncellendi");
        });
    }
    /// <summary>
    /// Picks the newest matching file by last-write time (UTC). A missing folder or no match gives
    /// a warning. If Db.VerifyBackup throws, the success dialog is not shown.
    /// </summary>
    private void VerifyLatestAutomaticSnapshot()=>Safe(()=>
    {
        AuthService.RequireAdmin();
        var folder=AutomaticBackup.Folder;
        var latest=Directory.Exists(folder)?Directory.GetFiles(folder,"RALRANOR-Veresiye-*.db").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault():null;
        if(latest is null){RalranorDialogs.Show(this,"Henüz otomatik yedek bulunamadı. Açılış/kapanış yedeğini kontrol edin.","RALRANOR | Yedek Kontrolü",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
        Db.VerifyBackup(latest);
        var info=new FileInfo(latest);
        RalranorDialogs.Show(this,"SQLite yedek bütünlüğü doğrulandı.\n\nDosya: "+info.Name+"\nOluşturulma: "+info.LastWriteTime.ToString("dd.MM.yyyy HH:mm")+"\nBoyut: "+info.Length.ToString("N0")+" bayt\n\nNot: Bu yalnızca ticari veritabanıdır; kullanıcı hesabı verileri için parolalı Tam Sistem Yedeği alın.","RALRANOR | Yedek Kontrolü",MessageBoxButtons.OK,MessageBoxIcon.Information);
    });
    private void OpenUnpricedInventory()
    {
        if(!RequirePermission("STOCK","Fiyatsız ürün raporu"))return;
        // Only active products with a sale price of exactly 0 kuruş are listed, sorted by category
        // and then name.
        var list=Db.Query("SELECT ad,kategori,barkod FROM urunler WHERE aktif=1 AND satis_kurus=0 ORDER BY kategori,ad");
        // Builds a display-only table with a constant problem column for ShowRetailTable.
        var table=new DataTable();foreach(var c in new[]{"Ürün","Kategori","Barkod","Sorun"})table.Columns.Add(c);
        foreach(DataRow row in list.Rows)table.Rows.Add(row["ad"],row["kategori"],row["barkod"],"Satış fiyatı tanımsız (0,00 ₺)");
        ShowRetailTable("Fiyatı Olmayan Ürünler",table,"Fiyatsız ürün satışa eklenmez. Fiyatları Stok Yönetimi > Düzenle bölümünde tanımlayın.");
    }
    private void ShowBulkPriceAdjustment()
    {
        // Non-admins return silently. Admins without PRODUCT_EDIT go through RequirePermission.
        if(!AuthService.IsAdmin || !RequirePermission("PRODUCT_EDIT","Toplu fiyat güncelleme"))return;
        using var form=Modal("Toplu Satış Fiyatı Güncelleme",1020,710);
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new(14),BackColor=Color.White};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,80));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,55));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,65));
        form.Controls.Add(layout);
        layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="TOPLU SATIŞ FİYATI GÜNCELLEME\nYalnızca aktif, fiyatı tanımlı ürünler. Fiyatsız ürünler atlanır. Alış fiyatına ve eski fişlere dokunulmaz.",Font=new(UiFonts.Family,11,FontStyle.Bold),ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},0,0);
        var controls=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=true};
        var category=new ComboBox{Width=235,DropDownStyle=ComboBoxStyle.DropDownList};category.Items.Add("Tüm Kategoriler");
        // Blank or whitespace-only categories are left out. Index 0 is the "all categories" entry.
        foreach(DataRow row in Db.Query("SELECT DISTINCT kategori FROM urunler WHERE aktif=1 AND TRIM(kategori)<>'' ORDER BY kategori").Rows)category.Items.Add(Convert.ToString(row[0])??"");
        category.SelectedIndex=0;
        // The percent ranges from −99 to 1000 and starts at 10.
        var percent=new NumericUpDown{Minimum=-99,Maximum=1000,DecimalPlaces=2,Increment=1,Width=90,Value=10,ThousandsSeparator=true};NumericEntryUx.SelectOnEnter(percent);
        controls.Controls.Add(new Label{Text="Kategori",Width=72,TextAlign=ContentAlignment.MiddleLeft});controls.Controls.Add(category);
        controls.Controls.Add(new Label{Text="Değişim %",Width=85,TextAlign=ContentAlignment.MiddleLeft});controls.Controls.Add(percent);
        var changeReason=new TextBox{Width=280,MaxLength=500,PlaceholderText="Fiyat değişikliği nedeni (zorunlu)"};
        controls.Controls.Add(changeReason);
        layout.Controls.Add(controls,0,1);
        var table=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,BackgroundColor=Color.White};
        foreach(var col in new[]{"Ürün","Kategori","Eski Fiyat","Yeni Fiyat"})table.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=col});
        layout.Controls.Add(table,0,2);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
        var apply=new Button{Text="ONAYLA VE UYGULA",Width=190,Height=43,Enabled=false,BackColor=Color.FromArgb(10,150,102),ForeColor=Color.White};
        var preview=new Button{Text="FİYATLARI ÖN İZLE",Width=190,Height=43,BackColor=Color.FromArgb(20,110,207),ForeColor=Color.White};
        var close=new Button{Text="KAPAT",Width=110,Height=43};
        actions.Controls.Add(close);actions.Controls.Add(apply);actions.Controls.Add(preview);
        layout.Controls.Add(actions,0,3);
        // These locals are shared by the preview and apply handlers. Apply reuses the previewed
        // category and percent instead of reading the controls again.
        List<PriceAdjustment> pending=new();string? selectedCategory=null;decimal selectedPercent=0;
        close.Click+=(_,_)=>form.Close();
        // Changing category or percent clears the preview and disables apply, so apply always
        // matches the parameters shown.
        category.SelectedIndexChanged+=(_,_)=>{apply.Enabled=false;table.Rows.Clear();};
        percent.ValueChanged+=(_,_)=>{apply.Enabled=false;table.Rows.Clear();};
        preview.Click+=(_,_)=>Safe(()=>
        {
            // Index 0 (all categories) becomes null. Any other index uses the category text.
            selectedCategory=category.SelectedIndex <= 0?null:category.SelectedItem?.ToString();
            selectedPercent=percent.Value;
            pending=PriceAdjustment.Preview(selectedCategory,selectedPercent);
            table.Rows.Clear();
            foreach(var item in pending)table.Rows.Add(item.ProductName,item.Category,Money(item.OldKurus),Money(item.NewKurus));
            // Apply is enabled only when the preview found at least one product.
            apply.Enabled=pending.Count>0;
            if(pending.Count==0)RalranorDialogs.Show(form,"Bu filtrede fiyatı tanımlı ürün bulunamadı. Fiyatsız ürünler güvenlik için atlandı.");
        });
        bool pricesChanged=false;
        apply.Click+=(_,_)=>Safe(()=>
        {
            if(RalranorDialogs.Show(form,"Ön izleme onaylanmadan örtülü uygulama yapılmaz.\n\n"+pending.Count+" ürünün satış fiyatı değiştirilecek. Devam edilsin mi?","RALRANOR | Fiyat güncelleme",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            // The change reason is recorded through the audit scope that wraps Apply.
            AuthService.RequireAdmin();using var reason=CommercialAudit.Because(changeReason.Text.Trim());
            // Passes the previewed list together with the parameters that produced it.
            PriceAdjustment.Apply(selectedCategory,selectedPercent,pending);
            // Clearing the grid and disabling apply means running it again requires a new preview.
            pricesChanged=true;apply.Enabled=false;table.Rows.Clear();
            RalranorDialogs.Show(form,pending.Count+" ürünün satış fiyatı güncellendi. Alış fiyatına ve eski fişlere dokunulmadı.\n\nBu işlem kaydedilmiş varsayılan ESC/POS yazıcıya fiyat etiketi çıktısı olarak haber verilmedi.","RALRANOR | Fiyat güncelleme");
        });
        form.ShowDialog(this);
        // The stock screen opens after the modal closes, only if a price change was applied and
        // this form still exists.
        if(pricesChanged && !IsDisposed)ShowStockScreen();
    }
}
