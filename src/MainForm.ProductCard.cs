/*
 * Builds the product-card editor, the stock entry and exit dialogs, and the category manager as
 * modal dialogs on the main form. In the product card, the dialog only gathers input into local
 * controls and a captured photo byte array. Saving goes through
 * ProductBarcodeUx.PromptBeforeManualSave, which receives a callback that packs every control into
 * a ProductEditorState and calls Save. A stock movement changes the product's stock and writes a
 * history row in one SQLite transaction. After each dialog closes, the main form reloads its
 * product list or PLU buttons so they show the changes.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Media;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm:Form
{
    /// <summary>
    /// With edit false this opens an empty card for a new product; with edit true it loads row
    /// existingId and prefills every control from it. Nothing is written here: the card blocks in
    /// ShowDialog until closed, and any save runs from the save button's callback.
    /// </summary>
    private void EditProduct(bool edit=false,int existingId=0)
    {
        if(!RequirePermission("PRODUCT_EDIT","Ürün düzenleme"))return;
        DataTable existing=edit?Db.Query("SELECT * FROM urunler WHERE id=@id",("@id",existingId)):null;
        // Editing an id that no longer exists shows a notice and opens no dialog.
        if(edit&&(existing==null||existing.Rows.Count==0)){RalranorDialogs.Show("Ürün bulunamadı.","RALRANOR | Bilgi");return;}
        var row=edit?existing.Rows[0]:null;
        using var d=Modal(edit?"Ürün Kartını Düzenle":"Yeni Stok Kartı",810,880);
        // The height is clamped to the screen's working area minus 30 but never below 670. For
        // example, a working area of 800 gives Min(880, Max(670, 770)) = 770.
        d.MinimumSize=new Size(700,670);d.Height=Math.Min(d.Height,Math.Max(670,Screen.FromControl(this).WorkingArea.Height-30));d.StartPosition=FormStartPosition.CenterParent;
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,Padding=new Padding(14)};
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
        var g=Fields();g.Padding=new Padding(15,16,15,16);g.BackColor=Color.FromArgb(247,250,255);g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,195));g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // The null-conditional on row leaves each box empty for a new product, while an edited
        // product shows its stored barkod, kod and ad values.
        TextBox barcode=new(){Text=row?["barkod"].ToString()??"",MaxLength=150,PlaceholderText="Boşsa otomatik stok kodu barkod olarak kullanılır"},sku=new(){Text=row?["kod"].ToString()??"",MaxLength=100},name=new(){Text=row?["ad"].ToString()??"",MaxLength=180};
        barcode.BackColor=Color.FromArgb(233,243,255);barcode.Font=new Font(UiFonts.Family,11,FontStyle.Bold);
        // Automatic stock codes apply only to new products, and only when the otomatik_stok_kodu
        // setting is "1" (the default). The stock-code box is then read-only and the code is
        // assigned on save.
        bool autoSku=!edit&&GetSetting("otomatik_stok_kodu","1")=="1";
        sku.ReadOnly=autoSku;if(autoSku)sku.PlaceholderText="Kaydederken otomatik atanır";
        name.BackColor=Color.FromArgb(236,250,243);name.Font=new Font(UiFonts.Family,11,FontStyle.Bold);
        // The setting is read again on every keystroke, and the placeholder previews the code that
        // SkuPolicy would derive from the current name.
        name.TextChanged+=(_,_)=>{if(!edit&&GetSetting("otomatik_stok_kodu","1")=="1")sku.PlaceholderText=SkuPolicy.Preview(name.Text);};
        var category=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};category.Items.Add("(Kategorisiz)");
        foreach(DataRow r in Db.Query("SELECT ad FROM stok_kategorileri ORDER BY ad").Rows)category.Items.Add(r["ad"].ToString());
        // If the stored category is not in the list, for example after it was deleted or renamed,
        // the selection falls back to index 0, "(Kategorisiz)".
        var currentCategory=row?["kategori"].ToString()??"";var ci=category.Items.IndexOf(currentCategory);category.SelectedIndex=ci<0?0:ci;
        // DropDown style lets the user type a unit not in the list; an empty unit is stored as
        // "Adet" by AddProductArgs.
        var unit=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown};unit.Items.AddRange(new object[]{"Adet","Kg","Litre","Paket","Metre"});unit.Text=row?["birim"].ToString()??"Adet";
        bool initialAuto=false;
        if(edit&&existingId>0){
            var sc=Db.Query("SELECT otomatik_cagir FROM urun_terazi_tercihleri WHERE urun_id=@id",("@id",existingId));
            // The scale option counts as on only when exactly one preference row exists and its
            // value is 1; for new products it starts off.
            initialAuto=sc.Rows.Count==1&&Convert.ToInt32(sc.Rows[0][0])==1;
        }
        var autoScale=new CheckBox{Text="⚖ Ürün seçilince teraziden çağır (TEST)",AutoSize=true,Checked=initialAuto,ForeColor=Ink,Font=new Font(UiFonts.Family,10,FontStyle.Bold)};
        // Both events are wired because typing a unit fires only TextChanged. The immediate call
        // sets the initial enabled state.
        unit.SelectedIndexChanged+=(_,_)=>UnitChanged();unit.TextChanged+=(_,_)=>UnitChanged();UnitChanged();
        // Prices are stored as integer kuruş and shown in lira, so a stored 12550 appears as
        // 125.50.
        NumericUpDown buy=new NumericUpDown{DecimalPlaces=2,Maximum=100000000,ThousandsSeparator=true,BackColor=Color.FromArgb(255,249,235),Value=row==null?0:Convert.ToInt64(row["alis_kurus"])/100m},sale=new NumericUpDown{DecimalPlaces=2,Maximum=100000000,ThousandsSeparator=true,BackColor=Color.FromArgb(255,249,235),Value=row==null?0:Convert.ToInt64(row["satis_kurus"])/100m};
        // The VAT combo is DropDownList, so the rate must be one of 0, 1, 10 or 20. A null or
        // unlisted stored rate gives index -1, leaving the combo blank.
        var vat=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};vat.Items.AddRange(new object[]{"%0","%1","%10","%20"});var currentVat=row==null||row["kdv_yuzde"]==(object)DBNull.Value?null:(int?)Convert.ToInt32(row["kdv_yuzde"]);var vatOptions=new[]{0,1,10,20};vat.SelectedIndex=currentVat.HasValue?Array.IndexOf(vatOptions,currentVat.Value):-1;
        // A new product gets the smallest PLU from 1 to 9999 not used by an active product. Used
        // {1,2,4} gives 3; if all 9999 are taken, FirstOrDefault yields 0.
        int nextPlu=0;if(!edit){var pluRows=Db.Query("SELECT plu FROM urunler WHERE aktif=1 AND plu>0 ORDER BY plu");var used=new HashSet<int>();foreach(DataRow rr in pluRows.Rows)used.Add(Convert.ToInt32(rr["plu"]));nextPlu=Enumerable.Range(1,9999).FirstOrDefault(n=>!used.Contains(n));}
        // The PLU box is read-only with zero increment, so the user cannot change the assigned
        // number. Critical stock is stored in thousandths: 2500 shows as 2.500.
        NumericUpDown plu=new NumericUpDown{Maximum=9999,Value=(decimal)(row==null?nextPlu:Convert.ToInt32(row["plu"])),ReadOnly=true,Increment=0,TabStop=false},critical=new NumericUpDown{DecimalPlaces=3,Maximum=100000000,ThousandsSeparator=true,Value=row==null?0:Convert.ToInt64(row["kritik_stok_milli"])/1000m};
        unit.SelectedIndexChanged+=(_,_)=>UnitPrecisionChanged();unit.TextChanged+=(_,_)=>UnitPrecisionChanged();UnitPrecisionChanged();
        byte[]?photo=row?["resim"] as byte[];
        var photoPreview=new PictureBox{SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White,AllowDrop=true,BorderStyle=BorderStyle.FixedSingle};
        LoadPreview();
        // A drop is accepted only for a single file whose extension, in lower case, is .jpg,
        // .jpeg, .png or .jfif.
        photoPreview.DragEnter+=(_,e)=>{var paths=e.Data?.GetData(DataFormats.FileDrop) as string[];e.Effect=paths!=null&&paths.Length==1&&new[]{".jpg",".jpeg",".png",".jfif"}.Contains(System.IO.Path.GetExtension(paths[0]).ToLowerInvariant())?DragDropEffects.Copy:DragDropEffects.None;};
        // ProductImagePolicy.Validate returns the bytes to keep. If it throws, the error is shown
        // and the previous photo stays.
        photoPreview.DragDrop+=(_,e)=>{try{photo=ProductImagePolicy.Validate((e.Data?.GetData(DataFormats.FileDrop) as string[])![0]);LoadPreview();}catch(Exception ex){Err(ex);}};
        photoPreview.Cursor=Cursors.Hand;photoPreview.Click+=(_,_)=>{using var dlg=new OpenFileDialog{Title="Ürün Resmi Seç",Filter="Resim Dosyaları (*.jpg;*.jpeg;*.png;*.jfif)|*.jpg;*.jpeg;*.png;*.jfif"};if(dlg.ShowDialog(d)==DialogResult.OK){try{photo=ProductImagePolicy.Validate(dlg.FileName);LoadPreview();}catch(Exception ex){Err(ex);}}};
        // Both the button and a click on the preview open the same picker. Removing only clears
        // the in-memory bytes; the stored image changes only when the card is saved.
        var photoActions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=true};photoActions.Controls.Add(Action("▣ Resim Seç / Bırak",Blue,(_,_)=>{using var dlg=new OpenFileDialog{Title="Ürün Resmi Seç",Filter="Resim Dosyaları (*.jpg;*.jpeg;*.png;*.jfif)|*.jpg;*.jpeg;*.png;*.jfif"};if(dlg.ShowDialog(d)==DialogResult.OK){try{photo=ProductImagePolicy.Validate(dlg.FileName);LoadPreview();}catch(Exception ex){Err(ex);}}},190));photoActions.Controls.Add(Action("× Resmi Kaldır",Red,(_,_)=>{photo=null;LoadPreview();},143));
        AddField(g,"Barkod",barcode,48);
        var barkodIslemleri=new TableLayoutPanel{ColumnCount=2,RowCount=1,Dock=DockStyle.Fill,Margin=Padding.Empty};
        barkodIslemleri.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));barkodIslemleri.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        // The two barcode buttons call ProductBarcodeUx directly and do not depend on unsaved
        // edits in this card.
        var barkodUret=Action("▥ Barkod Oluştur",Blue,(_,_)=>ProductBarcodeUx.ForExistingProduct(this,existing),170);
        barkodUret.Dock=DockStyle.Fill;barkodUret.Font=new Font(UiFonts.Family,9,FontStyle.Bold);
        var barkodYazdir=Action("▣ Barkod Yazdır",Green,(_,_)=>ProductBarcodeUx.PrintFromProductExcelList(this),170);
        barkodYazdir.Dock=DockStyle.Fill;barkodYazdir.Font=new Font(UiFonts.Family,9,FontStyle.Bold);
        barkodIslemleri.Controls.Add(barkodUret,0,0);barkodIslemleri.Controls.Add(barkodYazdir,1,0);
        AddField(g,"Barkod işlemleri",barkodIslemleri,51);
        AddField(g,"Stok kodu",sku,42);AddField(g,"Ürün adı *",name,42);AddField(g,"Kategori",category,42);AddField(g,"Birim",unit,42);AddField(g,"Otomatik terazi",autoScale,48);AddField(g,"Alış fiyatı (₺)",buy,42);AddField(g,"Satış fiyatı (KDV dahil ₺)",sale,42);AddField(g,"Ürün KDV oranı *",vat,42);AddField(g,"PLU sırası (otomatik)",plu,42);AddField(g,"Kritik stok eşiği",critical,42);AddField(g,"Resmi buraya sürükleyin / tıklayın",photoPreview,160);AddField(g,"Görsel işlemleri",photoActions,52);
        // The change-reason box is created in both modes but added to the layout only when
        // editing.
        var changeReason=new TextBox{MaxLength=500,PlaceholderText="Fiyat değişikliği nedeni (en az 5 karakter)"};if(edit)AddField(g,"Değişiklik nedeni",changeReason,58);
        // Safe wraps the whole save, so exceptions from the prompt or from Save are reported
        // instead of escaping the click handler.
        var save=Action("✓ Ürünü Kaydet",Green,(_,_)=>Safe(()=>{ProductBarcodeUx.PromptBeforeManualSave(this,barcode,d,()=>{
            // The state object receives the live controls, not their values, so Save reads
            // whatever the user entered at click time. photo is copied at that moment.
            new ProductEditorState{name=name,unit=unit,sale=sale,vat=vat,sku=sku,barcode=barcode,plu=plu,buy=buy,critical=critical,category=category,photo=photo,photoPreview=photoPreview,autoSku=autoSku,autoScale=autoScale,changeReason=changeReason,edit=edit,existingId=existingId,row=row,form=d,owner=this,vatOptions=vatOptions}.Save();});}),170);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};actions.Controls.Add(save);actions.Controls.Add(Action("Vazgeç",Ink,(_,_)=>d.Close(),100));
        root.Controls.Add(g,0,0);root.Controls.Add(actions,0,1);d.Controls.Add(root);
        NumericEntryUx.SelectOnEnter(buy);NumericEntryUx.SelectOnEnter(sale);NumericEntryUx.SelectOnEnter(critical);
        // When the dialog closes, the preview bitmap is disposed and the photo reference is
        // dropped. Form.ActiveForm is preferred as owner so the card stacks above any dialog that
        // opened it.
        d.FormClosed+=(_,_)=>{photo=null;photoPreview.Image?.Dispose();};d.ShowDialog(Form.ActiveForm??this);
        // The scale option is offered only for weighed units, and critical stock takes decimals only there.
        void UnitChanged()=>autoScale.Enabled=UsesFractionalStock(unit.Text);
        // Whole units take whole critical-stock values; weighed units allow three decimals.
        void UnitPrecisionChanged()=>critical.DecimalPlaces=UsesFractionalStock(unit.Text)?3:0;
        // The decoded image is copied into a new Bitmap, because GDI+ needs the source stream kept
        // open for an Image.FromStream image. The copy lets the stream be disposed. Undecodable
        // bytes leave the preview empty but keep photo unchanged.
        void LoadPreview(){photoPreview.Image?.Dispose();photoPreview.Image=null;if(photo is{Length:>0})try{using var ms=new System.IO.MemoryStream(photo);using var img=Image.FromStream(ms);photoPreview.Image=new Bitmap(img);}catch{photoPreview.Image=null;}}
    }
    /// <summary>
    /// Binds the named parameters shared by product insert and update commands. Prices and critical
    /// stock arrive already scaled to integers, and a null picture is stored as DBNull.
    /// </summary>
    private static void AddProductArgs(SqliteCommand cmd,string barcode,string sku,string name,string category,string unit,long buy,long sale,int plu,byte[]? picture,long critical,int vatPercent){cmd.Parameters.AddWithValue("@b",barcode);cmd.Parameters.AddWithValue("@k",sku);cmd.Parameters.AddWithValue("@a",name);cmd.Parameters.AddWithValue("@cat",category);cmd.Parameters.AddWithValue("@unit",unit.Length==0?"Adet":unit);cmd.Parameters.AddWithValue("@buy",buy);cmd.Parameters.AddWithValue("@sell",sale);cmd.Parameters.AddWithValue("@plu",plu);cmd.Parameters.AddWithValue("@photo",(object?)picture??DBNull.Value);cmd.Parameters.AddWithValue("@crit",critical);cmd.Parameters.AddWithValue("@vat",vatPercent);}
    /// <summary>
    /// The list re-queries on every search keystroke. Closing the dialog reloads the main product
    /// list so any movement shows there.
    /// </summary>
    private void OpenStockMovementCenter()
    {using var d=Modal("Stok Giriş / Çıkış",900,650);d.StartPosition=FormStartPosition.CenterScreen;var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(15),RowCount=3};root.RowStyles.Add(new RowStyle(SizeType.Absolute,54));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
        var search=new TextBox{Dock=DockStyle.Fill,Font=new Font(UiFonts.Family,12),PlaceholderText="İşlem yapılacak ürünü adı, barkodu veya stok koduyla ara..."};
        // The hidden ID column supplies the product id for the movement dialog.
        var grid=NewList();Col(grid,"ID","ID",1);Col(grid,"Stok Kodu","Stok Kodu",17);Col(grid,"Barkod","Barkod",18);Col(grid,"Ürün","Ürün Adı",33);Col(grid,"Kategori","Kategori",20);Col(grid,"Stok","Mevcut",12,DataGridViewContentAlignment.MiddleRight);grid.Columns["ID"].Visible=false;
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};buttons.Controls.Add(Action("× Kapat",Ink,(_,_)=>d.Close(),115));buttons.Controls.Add(Action("⇅ Stok Giriş / Çıkış Yap",Orange,(_,_)=>{if(grid.CurrentRow!=null)StockMovement((int)grid.CurrentRow.Cells["ID"].Value);},235));
        void LoadStockProducts()=>grid.DataSource=InventoryDisplay(InventoryRows(search.Text,false));
        root.Controls.Add(search,0,0);root.Controls.Add(grid,0,1);root.Controls.Add(buttons,0,2);d.Controls.Add(root);search.TextChanged+=(_,_)=>LoadStockProducts();grid.CellDoubleClick+=(_,_)=>{if(grid.CurrentRow!=null)StockMovement((int)grid.CurrentRow.Cells["ID"].Value);};LoadStockProducts();d.ShowDialog(Form.ActiveForm??this);LoadProducts();}
    private void StockMovement(int id)
    {
        // The permission is checked when the dialog opens and again inside the save handler.
        if(!RequirePermission("STOCK_ADJUST","Stok giriş / çıkışı"))return;
        var r=Db.Query("SELECT ad,birim,stok_milli FROM urunler WHERE id=@id",("@id",id));if(r.Rows.Count==0)return;
        using var d=Modal("Stok Giriş / Çıkış - "+r.Rows[0]["ad"],480,320);var g=Fields();var cur=Caption("Mevcut: "+FormatStockQuantity(Convert.ToInt64(r.Rows[0]["stok_milli"]),r.Rows[0]["birim"].ToString()));
        // Fractional units allow steps down to 0.001; other units move in whole steps starting at
        // 1.
        var fractional=UsesFractionalStock(r.Rows[0]["birim"].ToString());var amount=new NumericUpDown{DecimalPlaces=fractional?3:0,Minimum=fractional?0.001m:1,Maximum=100000000,Value=1,Increment=fractional?0.001m:1,ThousandsSeparator=true};
        var direction=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};direction.Items.AddRange(new object[]{"Stok Girişi (+)","Stok Çıkışı (-)"});direction.SelectedIndex=0;var note=new TextBox{PlaceholderText="Stok değişikliği nedeni (zorunlu)",MaxLength=500};AddField(g,"Stok bilgisi",cur,42);AddField(g,"İşlem türü",direction,42);AddField(g,"Miktar",amount,42);AddField(g,"Açıklama",note,42);
        NumericEntryUx.OnDialogShown(d,amount);
        // The sign comes from the chosen direction: entry adds and exit subtracts. The WHERE
        // clause refuses any change that would leave stock below zero. For example, stock 2000
        // with q0 = -3000 matches no row, so "Yetersiz stok." is thrown. The transaction is then
        // disposed without commit, so no history row survives. The movement is typed GIRIS for
        // positive q0 and CIKIS otherwise. The audit record is written only after commit.
        var save=Action("✓ Kaydet",Green,(_,_)=>Safe(()=>{if(!AuthService.Can("STOCK_ADJUST"))throw new UnauthorizedAccessException("Stok düzeltme yetkiniz yok veya oturumunuz sona erdi.");CommercialLedger.ValidateReason(note.Text);using(CommercialAudit.Because(note.Text.Trim())){long q0=Quantity(amount.Value)*(direction.SelectedIndex==0?1:-1);using var c=Db.Open();using var tx=c.BeginTransaction();using var u=c.CreateCommand();u.Transaction=tx;u.CommandText="UPDATE urunler SET stok_milli=stok_milli+@q WHERE id=@id AND stok_milli+@q>=0";u.Parameters.AddWithValue("@q",q0);u.Parameters.AddWithValue("@id",id);if(u.ExecuteNonQuery()!=1)throw new Exception("Yetersiz stok.");using var h=c.CreateCommand();h.Transaction=tx;h.CommandText="INSERT INTO stok_hareketleri(urun_id,miktar_milli,tur,aciklama) VALUES(@id,@q,@t,@a)";h.Parameters.AddWithValue("@id",id);h.Parameters.AddWithValue("@q",q0);h.Parameters.AddWithValue("@t",q0>0?"GIRIS":"CIKIS");h.Parameters.AddWithValue("@a",note.Text);h.ExecuteNonQuery();tx.Commit();AuthService.TryRecordOperation("STOK_DUZELTME","Ürün #"+id+", fark (milli): "+q0);d.Close();LoadProducts();}}),120);var p=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,Padding=new Padding(12)};p.RowStyles.Add(new RowStyle(SizeType.Percent,100));p.RowStyles.Add(new RowStyle(SizeType.Absolute,53));var holder=new Panel{Dock=DockStyle.Fill};save.Dock=DockStyle.Right;holder.Controls.Add(save);p.Controls.Add(g,0,0);p.Controls.Add(holder,0,1);d.Controls.Add(p);d.ShowDialog(Form.ActiveForm??this);
    }
    /// <summary>
    /// Category actions run through a shared CategoryManagerState. Closing the dialog reloads PLU
    /// categories and buttons, because renames, moves and deletions can change them.
    /// </summary>
    private void ManageCategories()
    {using var d=Modal("Stok Kategorileri",830,590);var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14),RowCount=3};root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,105));
        var hint=Caption("Kategori Yönetimi  •  Ürün adetleri ve güvenli kategori işlemleri");
        var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,BackgroundColor=Color.White,Font=new Font(UiFonts.Family,11),RowTemplate={Height=35}};grid.Columns.Add("ad","Kategori Adı");grid.Columns.Add("adet","Ürün Sayısı");grid.Columns["adet"].FillWeight=32;
        var commands=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=2,Padding=new Padding(0,8,0,0)};for(int c=0;c<3;c++)commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333332F));commands.RowStyles.Add(new RowStyle(SizeType.Percent,50F));commands.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
        // Each button is placed in a fixed cell of the 3×2 grid. The click passes the given action
        // through so its Safe wrapper stays in place.
        void Btn(string text,Color color,Action onClick,int col,int row){var b=Action(text,color,(_,_)=>onClick());b.Dock=DockStyle.Fill;b.Margin=new Padding(3,3,3,3);commands.Controls.Add(b,col,row);}
        // The state object holds the grid, the dialog and the command panel, so every action works
        // on the same selection and can refresh the same grid.
        var s=new CategoryManagerState{grid=grid,dlg=d,owner=this,commands=commands};
        Btn("＋ Kategori Ekle",Green,()=>Safe(s.AddCategory),0,0);
        Btn("✎ Adını Düzenle",Blue,()=>Safe(s.RenameCategory),1,0);
        Btn("⇄ Ürünleri Taşı",Color.FromArgb(215,119,36),()=>Safe(s.MoveProductsToCategory),2,0);
        Btn("🎨 Pastel Renk",Color.FromArgb(112,69,201),()=>Safe(s.ChooseCategoryColor),0,1);
        Btn("× Kategori Sil",Red,()=>Safe(s.DeleteCategory),1,1);
        Btn("Kapat",Ink,()=>d.Close(),2,1);
        root.Controls.Add(hint,0,0);root.Controls.Add(grid,0,1);root.Controls.Add(commands,0,2);d.Controls.Add(root);s.LoadCategories(null);d.ShowDialog(Form.ActiveForm??this);ReloadPluCategories();LoadPluButtons();}
    /// <summary>
    /// Unlike the product card's field table, this table docks to the top and grows or shrinks to
    /// fit its rows instead of scrolling itself.
    /// </summary>
    private static TableLayoutPanel SettingsFields(){var g=Fields();g.Dock=DockStyle.Top;g.AutoScroll=false;g.AutoSize=true;g.AutoSizeMode=AutoSizeMode.GrowAndShrink;return g;}
}
