/*
 * Turns a simulated scale reading into a basket line and adds modal screens for a touch keypad,
 * changing one's own password and browsing security events. It also guards leaving the embedded
 * settings page when changes are unsaved. The scale path validates the reading, finds exactly one
 * kilogram-priced product, checks stock and asks the user to confirm before touching the basket.
 * HideEmbeddedSettings and ShowOwnPasswordChange both go through TryLeaveSettings first, and those
 * two share the settingsLeaveApproved flag.
 */
using System.Globalization;
using RALRANOR.Veresiye.DeviceIntegrations;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns false with a user message in result on every rejection. It returns true only after
    /// the user confirms and the product is added to or merged into the basket. Overflow, invalid
    /// operation and format errors are caught at the end and turned into a rejection message.
    /// </summary>
    private bool TryAddSimulatedScaleToBasket(ScaleReading reading,out string result)
    {
        result="";
        if(!RequirePermission("SALES","Hızlı Satış")){result="Satış yetkisi gerekli.";return false;}
        // Math.Abs means a timestamp more than 120 seconds in the future also counts as aged, not
        // only an old one.
        var aged=Math.Abs((DateTimeOffset.Now-reading.CapturedAt).TotalSeconds)>120;
        // The Contains check rejects early. The id is only marked as transferred later, after
        // confirmation, so a cancelled transfer can be retried.
        if(!(reading.SourceDeviceId.StartsWith("SIMULATOR-",StringComparison.Ordinal)&&!transferredScaleSimulationIds.Contains(reading.SourceDeviceId)&&reading.IsStable&&!aged&&reading.NetKilograms>0&&reading.NetKilograms<=999.999m)){result="Ağırlık geçersiz, eski, sabit değil veya daha önce aktarıldı.";return false;}
        var kod=(reading.ProductCode??"").Trim(); if(kod.Length is 0 or >64){result="Ürün kodunu girin.";return false;}
        try
        {
            // LIMIT 3 is enough to tell zero, one and many matches apart. TryScalePluCode yields 0
            // for a non-PLU code, and the @plu>0 term then disables the PLU match.
            var rows=Db.Query("SELECT id,ad,birim,satis_kurus,stok_milli,kdv_yuzde FROM urunler WHERE aktif=1 AND (barkod=@code OR kod=@code OR (plu=@plu AND @plu>0)) LIMIT 3",("@code",kod),("@plu",TryScalePluCode(kod)));
            if(rows.Rows.Count!=1){result=rows.Rows.Count==0?"Bu kodda kayıtlı aktif ürün bulunamadı.":"Kod birden fazla ürünle eşleşiyor; ürün kodlarını düzeltin.";return false;}
            var r=rows.Rows[0];var birim=r["birim"]?.ToString()?.Trim().ToLowerInvariant()??"";
            if(birim is not ("kg" or "kilogram" or "kilo")){result="Seçilen ürünün stok birimi kg/kilogram değil. Önce ürün kartını kontrol edin.";return false;}
            // Quantity is in thousandths of a kilogram, rounded away from zero; for example 1.2345
            // kg gives 1234.5, which becomes 1235.
            var qty=(long)decimal.Round(reading.NetKilograms*1000m,0,MidpointRounding.AwayFromZero);var price=Convert.ToInt64(r["satis_kurus"]);
            var vatMissing = r["kdv_yuzde"]==DBNull.Value;
            // qty<1 catches tiny readings that round to zero, such as anything under 0.0005 kg.
            if(qty<1||price<=0||vatMissing){result="Ağırlık, satış fiyatı veya KDV tanımı geçersiz.";return false;}
            int productId=Convert.ToInt32(r["id"]);var existingIndex=basket.FindIndex(item=>item.ProductId==productId);
            var existingQty=existingIndex>=0?basket[existingIndex].QuantityMilli:0L;var stock=Convert.ToInt64(r["stok_milli"]);
            // The stock check counts what is already in the basket for this product. The checked
            // block makes an overflowing sum throw OverflowException, which becomes a rejection
            // below.
            checked { if(existingQty+qty>stock){result="Stok yetersiz. Sepete ürün eklenmedi.";return false;} }
            // The line total is the discounted unit price per kg times the milli quantity, divided
            // by 1000 and rounded. For example, 2500 × 1235 = 3,087,500, and dividing by 1000
            // gives 3087.5, which rounds to 3088.
            var ad=r["ad"].ToString()??"";var extended=(long)decimal.Round((decimal)checked(DiscountedUnitCents(price)*qty)/1000m,0,MidpointRounding.AwayFromZero);
            // Button2 is the default, so pressing Enter declines the transfer.
            if(RalranorDialogs.Show(this,$"SİMÜLASYON • GERÇEK TERAZİ BAĞLI DEĞİL\n\nÜrün: {ad}\nNet ağırlık: {reading.NetKilograms:N3} kg\nBirim fiyat: {Money(price)} / kg\nSepete eklenecek tutar: {Money(extended)}\n\nYalnızca satış sepetine aktarılsın mı?","RALRANOR • Terazi Sepet TEST",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)
            {result="Aktarım iptal edildi.";try{DeviceActivityLog.Record("TERAZI_TEST","IPTAL",reading.SourceDeviceId,productId,ad,qty,extended,"Kullanıcı sepet aktarımını iptal etti • TEST");}catch{}return false;}
            // Add returns false if the id is already recorded, which makes this the final guard
            // against transferring one simulator reading twice.
            if(!transferredScaleSimulationIds.Add(reading.SourceDeviceId)){result="Bu simülasyon zaten aktarılmış.";return false;}
            // Basket items are replaced through a with expression instead of being mutated, so
            // each product keeps a single merged line. OriginalUnitCents keeps the undiscounted
            // price beside the discounted unit price.
            if(existingIndex>=0)basket[existingIndex]=basket[existingIndex] with{QuantityMilli=checked(existingQty+qty)};
            else basket.Add(new BasketItem(productId,ad,DiscountedUnitCents(price),qty,Convert.ToInt32(r["kdv_yuzde"])){OriginalUnitCents=price});
            // Logging errors are swallowed so a failed log entry cannot undo or fail a basket
            // change that has already been made.
            RefreshBasket();try{DeviceActivityLog.Record("TERAZI_TEST","AKTARILDI",reading.SourceDeviceId,productId,ad,qty,extended,"Yalnızca sepete TEST ağırlığı aktarıldı; satış tamamlanmadı");}catch{}
            result=$"{ad} • {reading.NetKilograms:N3} kg • {Money(extended)} sepete eklendi.";return true;
        }
        catch(Exception exception)when(exception is OverflowException or InvalidOperationException or FormatException)
        {result="Aktarım güvenli şekilde reddedildi: "+exception.Message;return false;}
    }
    /// <summary>
    /// Strips an optional "PLU-" prefix, ignoring case, then parses with NumberStyles.None, so
    /// signs, spaces and separators are rejected. Only 1 to 9999 is returned and anything else
    /// gives 0; for example "PLU-0042" gives 42 and "12345" gives 0.
    /// </summary>
    private static int TryScalePluCode(string code){if(code.StartsWith("PLU-",StringComparison.OrdinalIgnoreCase))code=code[4..];return int.TryParse(code,NumberStyles.None,CultureInfo.InvariantCulture,out var plu)&&plu is>0 and<=9999?plu:0;}
    private bool TryLeaveSettings()
    {
        // Leaving is allowed at once when exit is confirmed or leave is already approved. It is
        // also allowed when the change check is missing or reports no changes, because a null
        // Invoke result is not equal to true.
        if(confirmedExit || settingsLeaveApproved || settingsHaveChanges?.Invoke()!=true) return true;
        // Button3 is the default, so the safe choice of staying on the page is preselected.
        var answer=RalranorDialogs.Show(this,"Kaydedilmemiş ayar değişiklikleri var.\n\nKaydetmek için Evet, değişiklikleri bırakmak için Hayır, bu sayfada kalmak için İptal seçin.","RALRANOR | Kaydedilmemiş Ayarlar",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button3);
        if(answer==DialogResult.Cancel)return false;
        // Choosing Yes only leaves if saving succeeds; a missing or failing save delegate keeps
        // the user on the page.
        if(answer==DialogResult.Yes&&savePendingSettings?.Invoke()!=true)return false;
        return true;
    }
    /// <summary>
    /// Returns true when no live settings form exists or it was closed and disposed, and false when
    /// the user stays or the form survives Close.
    /// </summary>
    private bool HideEmbeddedSettings()
    {
        if(embeddedSettings is not {IsDisposed:false}settings)return true;
        if(!TryLeaveSettings())return false;
        // The flag makes a TryLeaveSettings call during Close return true without asking again,
        // and finally resets it even if Close throws.
        settingsLeaveApproved=true;try{settings.Close();}finally{settingsLeaveApproved=false;}
        // A form that is still undisposed after Close counts as still open, so the reference is
        // kept.
        if(!settings.IsDisposed)return false;
        embeddedSettings=null;return true;
    }

    private void ShowSalesTouchKeypad(TextBox target, bool alphabet)
    {
        // touchInputOpening blocks a second keypad from opening while one is already being shown.
        // Disabled, read-only or disposed targets are ignored.
        if(touchInputOpening || target.IsDisposed || !target.Enabled || target.ReadOnly)return;
        touchInputOpening=true;
        try{
        using var form=Modal(alphabet?"RALRANOR | Dokunmatik Ürün Arama":"RALRANOR | Barkod / Adet Tuş Takımı",alphabet?770:440,alphabet?420:510);
        form.MinimumSize=alphabet?new Size(700,380):new Size(390,465);
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(13),BackColor=Color.FromArgb(246,249,254)};
        root.RowStyles.Add(new(SizeType.Absolute,60));root.RowStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.Absolute,55));
        // The keypad edits a copy of the target's text; the caret starts at the end.
        var field=new TextBox{Dock=DockStyle.Fill,Font=new Font(UiFonts.Family,19,FontStyle.Bold),Text=target.Text,Margin=new Padding(2,7,2,8)};field.SelectionStart=field.TextLength;
        root.Controls.Add(field,0,0);
        string[] keys=alphabet
            ?new[]{"1","2","3","4","5","6","7","8","9","0","Q","W","E","R","T","Y","U","I","O","P","A","S","D","F","G","H","J","K","L","İ","Z","X","C","V","B","N","M","Ö","Ü","Ş","Ğ","Ç",".","-","/","Boşluk","Sil","Temizle"}
            :new[]{"7","8","9","Sil","4","5","6","+","1","2","3","-","*","0",",","Temizle",".","/","-","+"};
        // Rows are the ceiling of keys divided by columns: 48 alphabet keys over 10 columns gives
        // 5 rows, and 20 numeric keys over 4 columns gives 5 rows.
        int cols=alphabet?10:4,rows=(keys.Length+cols-1)/cols;
        var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=cols,RowCount=rows,Margin=Padding.Empty};
        for(int column=0;column<cols;column++)grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/cols));
        for(int row=0;row<rows;row++)grid.RowStyles.Add(new RowStyle(SizeType.Percent,100f/rows));
        for(int keyIndex=0;keyIndex<keys.Length;keyIndex++)
        {
            string key=keys[keyIndex];
            var button=new Button{Dock=DockStyle.Fill,Text=key,BackColor=key=="Temizle"?Color.FromArgb(195,62,72):Color.FromArgb(227,239,255),ForeColor=key=="Temizle"?Color.White:Color.FromArgb(16,47,90),Font=new Font(UiFonts.Family,alphabet?11:17,FontStyle.Bold),FlatStyle=FlatStyle.Flat,Margin=new Padding(3)};
            // key is declared inside the loop, so each handler captures its own key value.
            button.FlatAppearance.BorderSize=0;button.Click+=(_,_)=>
            {
                // Sil removes the last character and Boşluk appends a space. Appending stops once
                // the text reaches 256 characters.
                if(key=="Temizle")field.Clear();
                else if(key=="Sil"){if(field.TextLength>0)field.Text=field.Text[..^1];}
                else if(field.TextLength<256)field.Text+=key=="Boşluk"?" ":key;
                field.SelectionStart=field.TextLength;
            };grid.Controls.Add(button,keyIndex%cols,keyIndex/cols);
        }
        root.Controls.Add(grid,0,1);
        var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};footer.ColumnStyles.Add(new(SizeType.Percent,40));footer.ColumnStyles.Add(new(SizeType.Percent,60));
        var cancel=new Button{Text="Vazgeç",Dock=DockStyle.Fill,DialogResult=DialogResult.Cancel};
        var ok=new Button{Text="Tamam",Dock=DockStyle.Fill,DialogResult=DialogResult.OK,BackColor=Color.FromArgb(20,106,221),ForeColor=Color.White,Font=new Font(UiFonts.Family,12,FontStyle.Bold)};
        footer.Controls.Add(cancel,0,0);footer.Controls.Add(ok,1,0);
        root.Controls.Add(footer,0,2);form.Controls.Add(root);form.AcceptButton=ok;form.CancelButton=cancel;
        // Only OK copies the edited text back to the target, and focus returns to the target only
        // in numeric mode.
        if(form.ShowDialog(this)==DialogResult.OK){target.Text=field.Text;target.SelectionStart=target.TextLength;if(!alphabet)target.Focus();}
        }finally{touchInputOpening=false;}
    }

    private void ShowOwnPasswordChange()
    {
        // Unsaved settings are resolved first; if the user stays on the page, no password dialog
        // opens.
        if(!TryLeaveSettings())return;
        if(!AuthService.SessionIsActive()){RalranorDialogs.Show(this,"Oturum geçersiz; yeniden giriş yapın.","RALRANOR | Bilgi");return;}
        using var form=new Form{Text="RALRANOR Veresiye | Şifremi Değiştir",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(470,330),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=Color.FromArgb(239,245,252),Font=new Font("Segoe UI",10F)};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Padding=new Padding(22)};
        layout.RowStyles.Add(new(SizeType.Absolute,44));
        for(int i=0;i<3;i++){layout.RowStyles.Add(new(SizeType.Absolute,25));layout.RowStyles.Add(new(SizeType.Absolute,39));}
        layout.RowStyles.Add(new(SizeType.Percent,100));form.Controls.Add(layout);
        layout.Controls.Add(new Label{Text="HESAP ŞİFRESİNİ DEĞİŞTİR",Dock=DockStyle.Fill,Font=new Font("Segoe UI",14,FontStyle.Bold),ForeColor=Color.FromArgb(16,47,90)},0,0);
        // Adds a caption at the given row and a masked box on the next row, so the three fields
        // fill rows 1 to 6.
        TextBox field(int row,string caption)
        {
            layout.Controls.Add(new Label{Text=caption,Dock=DockStyle.Fill,ForeColor=Color.FromArgb(16,47,90),Font=new Font("Segoe UI",10F,FontStyle.Bold)},0,row);
            var t=new TextBox{Dock=DockStyle.Fill,UseSystemPasswordChar=true};layout.Controls.Add(t,0,row+1);return t;
        }
        var old=field(1,"Mevcut şifreniz");var fresh=field(3,"Yeni şifreniz");var repeat=field(5,"Yeni şifreyi doğrulayın");
        var save=new Button{Text="ŞİFREYİ DEĞİŞTİR",Dock=DockStyle.Fill,BackColor=Color.FromArgb(19,103,232),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10F,FontStyle.Bold)};layout.Controls.Add(save,0,7);form.AcceptButton=save;
        // On failure the form stays open for another attempt; only success sets DialogResult.OK
        // and closes it.
        save.Click+=(_,_)=>{var result=AuthService.ChangePassword(old.Text,fresh.Text,repeat.Text);RalranorDialogs.Show(form,result.Message,result.Ok?"RALRANOR | Şifre güncellendi":"RALRANOR | Şifre değiştirilemedi",result.Ok?MessageBoxButtons.OK:MessageBoxButtons.RetryCancel,result.Ok?MessageBoxIcon.Information:MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);if(result.Ok)
            form.DialogResult=DialogResult.OK;};
        // A successful change sets passwordChangeForceLogout and closes the main form.
        if(form.ShowDialog(this)==DialogResult.OK){passwordChangeForceLogout=true;Close();}
    }

    private static void ShowSecurityHistory(Form owner)
    {
        try
        {
            // Events are loaded once; searching only filters this in-memory list.
            var events=AuthService.RecentSecurityEvents();
            using var form=new Form{Text="RALRANOR | Kullanıcı Hareketleri",StartPosition=FormStartPosition.CenterParent,Size=new Size(1020,620),BackColor=Color.White,Font=new Font("Segoe UI",10F)};
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12),ColumnCount=1,RowCount=2};layout.RowStyles.Add(new(SizeType.Absolute,48));layout.RowStyles.Add(new(SizeType.Percent,100));
            var search=new TextBox{Dock=DockStyle.Fill,PlaceholderText="Tarih, personel, işlem veya fiş no ara..."};layout.Controls.Add(search,0,0);
            var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoGenerateColumns=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
            void Render()
            {
                var value=search.Text.Trim();
                // Name and action match ignoring case, while the sale number matches as a
                // substring of its digits.
                var source=value.Length==0?events:events.FindAll(item=>item.ActorName.Contains(value,StringComparison.OrdinalIgnoreCase)||item.Action.Contains(value,StringComparison.OrdinalIgnoreCase)||(item.SaleNo?.ToString().Contains(value)??false));
                grid.DataSource=source.Select(item=>new{Tarih=item.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),Personel=item.ActorName,İşlem=item.Action,FişNo=item.SaleNo??0,Açıklama=item.Detail}).ToList();
                if(grid.Columns.Contains("FişNo"))grid.Columns["FişNo"]!.FillWeight=45;
            }
            // Render runs once right away so the grid is filled before the user types anything.
            search.TextChanged+=(_,_)=>Render();Render();layout.Controls.Add(grid,0,1);form.Controls.Add(layout);form.ShowDialog(owner);
        }
        catch(Exception exception){RalranorDialogs.Show(owner,exception.Message,"RALRANOR | Hareket kayıtları");}
    }
}
