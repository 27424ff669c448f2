/*
 * Stock-side screens and actions of the main form, all working on the urunler table and its
 * stok_hareketleri movements. Archiving and restoring flip the aktif flag instead of deleting
 * rows, so old sales and movements keep their product. Adding a product to the PLU screen gives it
 * the lowest free number from 1 to 9999, and removing it sets plu back to 0. Excel export has two
 * steps: ExportInventoryXlsx turns raw rows into display columns, then SaveInventoryWorkbook asks
 * for a file, writes it and validates it. Each change runs inside Safe and then reloads the list
 * it affects.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using UglyToad.PdfPig.Content;
using Microsoft.Win32;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    private Control BuildStockDashboardSide()
    {
        // Builds one coloured card with a bold header strip above a larger detail line that is cut
        // with an ellipsis when it is too long.
        Control Tile(string title,string detail,Color fore,Color bg)
        {
            var card=new Panel{Dock=DockStyle.Fill,BackColor=bg,Margin=new Padding(4),Padding=new Padding(10)};
            var h=new Label{Text=title,Dock=DockStyle.Top,Height=37,ForeColor=fore,Font=new Font(UiFonts.Family,9,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};
            var v=new Label{Text=detail,Dock=DockStyle.Fill,ForeColor=fore,Font=new Font(UiFonts.Family,12,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
            // The Fill label is added before the Top header because WinForms docks the last-added
            // control first, so the header takes its strip and the detail fills what is left.
            card.Controls.Add(v);card.Controls.Add(h);return card;
        }
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,RowCount=2,ColumnCount=1,Padding=new Padding(6),Margin=new Padding(3)};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,39));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        root.Controls.Add(Heading("▣  Stok Özeti"),0,0);
        var grid=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=2};grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));
        // stok_milli counts thousandths of a unit and alis_kurus is a price in kuruş, so 2500 ×
        // 400 / 1000 = 1000 kuruş for 2.5 units at 4 ₺. A product counts as critical only when it
        // has a threshold above zero and its stock is at or below it, so stock 5000 against a
        // threshold of 5000 counts.
        var summary=Db.Query("SELECT COUNT(*) AS cnt,\n            COALESCE(SUM(stok_milli * alis_kurus / 1000),0) AS val,\n            COALESCE(SUM(CASE WHEN kritik_stok_milli>0 AND stok_milli<=kritik_stok_milli THEN 1 ELSE 0 END),0) AS low\n            FROM urunler WHERE aktif=1");
        long productCount=Convert.ToInt64(summary.Rows[0]["cnt"]),stockValue=Convert.ToInt64(summary.Rows[0]["val"]),criticalCount=Convert.ToInt64(summary.Rows[0]["low"]);
        grid.Controls.Add(Tile("Stok Kalemi",productCount.ToString("N0",Turkish),Blue,Color.FromArgb(229,240,255)),0,0);
        grid.Controls.Add(Tile("Stok Değeri (Alış)",Money(stockValue),Color.FromArgb(180,110,0),Color.FromArgb(255,247,226)),1,0);
        grid.Controls.Add(Tile("Kritik Stok",criticalCount.ToString("N0",Turkish),Red,Color.FromArgb(255,236,238)),0,1);
        // This tile reuses productCount, which the query already limits to active rows.
        grid.Controls.Add(Tile("Aktif Ürün",productCount.ToString("N0",Turkish),Green,Color.FromArgb(231,250,242)),1,1);
        root.Controls.Add(grid,0,1);
        return root;
    }
    private void ArchiveInventoryProduct(int id)
    {
        var product=Db.Query("SELECT ad FROM urunler WHERE id=@id AND aktif=1",("@id",id));
        // An unknown or already archived id returns without a message.
        if(product.Rows.Count==0)return;
        string productName=Convert.ToString(product.Rows[0]["ad"])??"";
        if(RalranorDialogs.Show(Form.ActiveForm,productName+"\n\nÜrün arşive alınacak ve yeni satışlarda görünmeyecek. Önceki satış ve stok hareketleri korunur.\nDevam edilsin mi?","Ürünü Arşivle",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        // The WHERE clause checks aktif=1 again, so a row archived in the meantime is simply not
        // touched.
        Safe(()=>{Db.Execute("UPDATE urunler SET aktif=0 WHERE id=@id AND aktif=1",("@id",id));});
        LoadProducts();
    }
    private void RestoreInventoryProduct(int id)
    {
        var product=Db.Query("SELECT ad FROM urunler WHERE id=@id AND aktif=0",("@id",id));
        if(product.Rows.Count==0)return;
        if(RalranorDialogs.Show(this,$"{product.Rows[0]["ad"]} yeniden aktif edilsin mi?","Ürünü Aktif Et",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        // aktif=0 in the update means a product restored elsewhere in the meantime is left as it
        // is.
        Safe(()=>{Db.Execute("UPDATE urunler SET aktif=1 WHERE id=@id AND aktif=0",("@id",id));});
        LoadProducts();
    }
    private void AddStockProductToPlu(int id)
    {
        var product=Db.Query("SELECT ad,plu FROM urunler WHERE id=@id AND aktif=1",("@id",id));
        if(product.Rows.Count==0)return;
        // A plu above zero means the product already has a slot, and giving it a second number
        // would hide the first.
        if(Convert.ToInt32(product.Rows[0]["plu"])>0){RalranorDialogs.Show(this,"Bu ürün zaten fotoğraflı PLU ekranında bulunuyor.","PLU",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
        Safe(()=>{using var connection=Db.Open();using var transaction=connection.BeginTransaction();
            // The numbers in use are read inside the same transaction as the update, so the free
            // slot is chosen and claimed in one unit of work.
            var used=new HashSet<int>();using(var read=connection.CreateCommand()){read.Transaction=transaction;read.CommandText="SELECT plu FROM urunler WHERE plu>0";using var reader=read.ExecuteReader();while(reader.Read())used.Add(reader.GetInt32(0));}
            // This picks the lowest gap. With 1, 2 and 4 in use it gives 3. FirstOrDefault returns
            // 0 when all 9999 are taken, which the next line turns into an error.
            int plu=Enumerable.Range(1,9999).FirstOrDefault(n=>!used.Contains(n));
            if(plu==0)throw new InvalidOperationException("Boş PLU sırası bulunamadı.");
            // plu=0 in the WHERE clause makes the update fail if the product got a slot or was
            // archived after the check. The exception then skips Commit, and disposing the
            // transaction rolls it back.
            using var update=connection.CreateCommand();update.Transaction=transaction;update.CommandText="UPDATE urunler SET plu=@plu WHERE id=@id AND aktif=1 AND plu=0";
            update.Parameters.AddWithValue("@plu",plu);update.Parameters.AddWithValue("@id",id);
            if(update.ExecuteNonQuery()!=1)throw new InvalidOperationException("Ürün PLU'ya eklenemedi; kayıt değişmiş olabilir.");
            // The PLU screen is rebuilt only after the commit, so it never shows a number that was
            // not saved.
            transaction.Commit();ReloadPluCategories();LoadPluButtons();});
    }
    private void RemoveStockProductFromPlu(int id)
    {
        var product=Db.Query("SELECT ad FROM urunler WHERE id=@id AND aktif=1 AND plu>0",("@id",id));
        if(product.Rows.Count==0)return;
        if(RalranorDialogs.Show(this,$"{product.Rows[0]["ad"]} fotoğraflı PLU ekranından kaldırılsın mı?\nÜrün ve satış geçmişi korunacak.","PLU'dan Kaldır",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        // Setting plu back to 0 frees the number, so the next add can pick it again as the lowest
        // gap.
        Safe(()=>{Db.Execute("UPDATE urunler SET plu=0 WHERE id=@id AND aktif=1",("@id",id));ReloadPluCategories();LoadPluButtons();});
    }
    private void ShowArchivedInventory()
    {
        using var dlg=Modal("Arşivlenmiş Ürünler",940,620);
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,Padding=new Padding(12)};
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,57));
        var grid=NewList();
        Col(grid,"ID","ID",1);Col(grid,"Stok Kodu","Stok Kodu",18);Col(grid,"Barkod","Barkod",20);Col(grid,"Ürün","Ürün",35);Col(grid,"Kategori","Kategori",20);Col(grid,"Stok","Stok",12);
        grid.Columns["ID"].Visible=false;
        // Lists only archived rows, sorted by name without regard to case, with stock shown in
        // whole units to two decimals.
        Action Reload=()=>{PreserveGrid(grid,()=>grid.DataSource=Db.Query("SELECT id AS ID,kod AS [Stok Kodu],barkod AS Barkod,ad AS Ürün,COALESCE(kategori,'') AS Kategori,ROUND(stok_milli/1000.0,2) AS Stok FROM urunler WHERE aktif=0 ORDER BY ad COLLATE NOCASE"));};
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
        buttons.Controls.Add(Action("× Kapat",Ink,(_,_)=>dlg.Close(),115));
        // The restore button works on the selected row, and its update checks aktif=0 again.
        // Reload runs after Safe, so the restored product drops out of this list.
        buttons.Controls.Add(Action("↩ Ürünü Geri Al",Green,(_,_)=>{if(grid.CurrentRow==null)return;int id=Convert.ToInt32(grid.CurrentRow.Cells["ID"].Value);string productName=Convert.ToString(grid.CurrentRow.Cells["Ürün"].Value)??"";if(RalranorDialogs.Show(dlg,productName+"\n\nÜrün yeniden aktif edilsin mi?","Ürünü Geri Al",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;Safe(()=>{Db.Execute("UPDATE urunler SET aktif=1 WHERE id=@id AND aktif=0",("@id",id));});Reload();},175));
        root.Controls.Add(grid,0,0);root.Controls.Add(buttons,0,1);dlg.Controls.Add(root);Reload();dlg.ShowDialog(Form.ActiveForm??this);
    }
    private void ShowInventoryMovementHistory(int id)
    {
        // There is no aktif filter here, so archived products still show their history.
        var product=Db.Query("SELECT ad FROM urunler WHERE id=@id",("@id",id));if(product.Rows.Count==0)return;
        using var dlg=Modal("Stok Hareketleri - "+product.Rows[0]["ad"],990,650);
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,Padding=new Padding(12)};root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
        var grid=NewList();foreach((string h,int w)in new[]{("Tarih",22),("İşlem",16),("Miktar",16),("Açıklama",38),("Satış No",12)})Col(grid,h,h,w);
        // Newest first. id DESC orders movements that share a timestamp. A movement with no sale
        // gets an empty Satış No instead of null.
        var source=Db.Query("SELECT zaman AS Tarih, tur AS İşlem,\n            ROUND(miktar_milli / 1000.0, 3) AS Miktar, aciklama AS Açıklama,\n            COALESCE(CAST(satis_id AS TEXT), '') AS [Satış No]\n            FROM stok_hareketleri WHERE urun_id=@id ORDER BY zaman DESC,id DESC",("@id",id));grid.DataSource=source;
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
        actions.Controls.Add(Action("× Kapat",Ink,(_,_)=>dlg.Close(),115));
        // The export gets exactly the table on screen, with its display column names.
        actions.Controls.Add(Action("↓ Excel",Green,(_,_)=>SaveInventoryWorkbook(source,"Stok Hareket Geçmişi"),135));
        root.Controls.Add(grid,0,0);root.Controls.Add(actions,0,1);dlg.Controls.Add(root);dlg.ShowDialog(Form.ActiveForm??this);
    }
    /// <summary>
    /// Returns the input table itself for a blank value or "Tüm Kategoriler". "(Kategorisiz)" keeps
    /// rows with a null or blank category. Any other value needs an exact, case-sensitive match.
    /// Clone copies only the columns, and ImportRow fills them.
    /// </summary>
    private static DataTable FilterStockCategory(DataTable rows,string category)
    {
        if(string.IsNullOrWhiteSpace(category)||category=="Tüm Kategoriler")return rows;
        var result=rows.Clone();
        foreach(DataRow row in rows.Rows)
        {
            string rowCategory=row["kategori"]?.ToString()??"";
            if(category=="(Kategorisiz)"?string.IsNullOrWhiteSpace(rowCategory):rowCategory==category)result.ImportRow(row);
        }
        return result;
    }
    private void ExportInventoryXlsx(DataTable items,string? category=null)
    {
        // Columns added by name only are string columns, so the numbers below end up stored as
        // text.
        var table=new DataTable();foreach(string name in new[]{"Stok Kodu","Barkod","Ürün","Kategori","Birim","Stok Miktar","Satış Fiyatı (₺)","Alış Fiyatı (₺)","KDV (%)","PLU"})table.Columns.Add(name);
        // Stored amounts are turned back into units, so stok_milli 1500 becomes 1.5 and
        // satis_kurus 1250 becomes 12.50. A null VAT rate is left blank.
        foreach(DataRow item in items.Rows)table.Rows.Add(item["kod"],item["barkod"],item["ad"],item["kategori"],item["birim"],(decimal)Convert.ToInt64(item["stok_milli"])/1000m,(decimal)Convert.ToInt64(item["satis_kurus"])/100m,(decimal)Convert.ToInt64(item["alis_kurus"])/100m,item["kdv_yuzde"]==DBNull.Value?"":item["kdv_yuzde"],item["plu"]);
        string title=string.IsNullOrWhiteSpace(category)||category=="Tüm Kategoriler"?"Stok Ürün Listesi":"Stok Raporu - "+category;
        SaveInventoryWorkbook(table,title);
    }
    private void SaveInventoryWorkbook(DataTable table,string title)
    {
        // The file name comes from the title. Movement titles become Stok_Hareketleri, "Stok
        // Raporu - " becomes "Stok_", spaces become underscores and any character not allowed in
        // file names becomes '_', followed by today's date as yyyyMMdd.
        using var picker=new SaveFileDialog{Filter="Excel Çalışma Kitabı (*.xlsx)|*.xlsx",DefaultExt="xlsx",AddExtension=true,OverwritePrompt=true,FileName="RALRANOR_"+string.Concat((title.Contains("Hareket")?"Stok_Hareketleri":title.Replace("Stok Raporu - ","Stok_").Replace(" ","_")).Select(ch=>Path.GetInvalidFileNameChars().Contains(ch)?'_':ch))+"_"+DateTime.Now.ToString("yyyyMMdd")+".xlsx"};
        if(picker.ShowDialog(Form.ActiveForm)!=DialogResult.OK)return;
        Safe(()=>
        {
            // The .xlsx extension is forced even if the user typed another one.
            string target=Path.ChangeExtension(picker.FileName,".xlsx");
            XlsxReportWriter.Write(target,table,title,DateTime.Today,DateTime.Today);
            XlsxReportWriter.ValidateWorkbook(target);
            // The message is shown only if both the write and the validation return without
            // throwing.
            RalranorDialogs.Show(Form.ActiveForm,"Excel dosyası oluşturuldu ve kontrol edildi.","RALRANOR Veresiye",MessageBoxButtons.OK,MessageBoxIcon.Information);
        });
    }
    private void OpenProductChooser()
    {
        using var dlg=Modal("Sepete ürün seç",870,610);
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14),RowCount=3};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,54));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
        // The box starts with the text from the main product search, so the list opens already
        // filtered.
        var search=new TextBox{Dock=DockStyle.Fill,Text=productSearch.Text,PlaceholderText="Ürün adı, barkod veya kod...",Font=new Font(UiFonts.Family,12)};
        var grid=NewList();
        Col(grid,"ID","ID",1);Col(grid,"Ürün","Ürün",38);Col(grid,"Barkod","Barkod",25);Col(grid,"Stok","Stok",15);Col(grid,"Satış Fiyatı","Fiyat",18);Col(grid,"KDV","KDV",10);
        grid.Columns["ID"].Visible=false;
        // The chosen product goes into the basket through the sale's own add.
        Action Choose=()=>{if(grid.CurrentRow==null)return;int id=Convert.ToInt32(grid.CurrentRow.Cells["ID"].Value);var chosen=Db.Query("SELECT ad,satis_kurus FROM urunler WHERE id=@id",("@id",id));if(chosen.Rows.Count>0)AddToBasket(id,chosen.Rows[0]["ad"].ToString()!,Convert.ToInt64(chosen.Rows[0]["satis_kurus"]));dlg.DialogResult=DialogResult.OK;dlg.Close();};
        var add=Action("＋ Sepete Ekle",Green,(_,_)=>Choose(),160);add.Dock=DockStyle.Right;
        root.Controls.Add(search,0,0);root.Controls.Add(grid,0,1);var buttons=new Panel{Dock=DockStyle.Fill};buttons.Controls.Add(add);root.Controls.Add(buttons,0,2);dlg.Controls.Add(root);
        // The trimmed text is wrapped in % for a contains match on name, barcode or code. An empty
        // box gives "%%", which lists all active products that have a name.
        Action Reload=()=>{string q="%"+search.Text.Trim()+"%";PreserveGrid(grid,()=>grid.DataSource=Db.Query("SELECT id AS ID,ad AS Ürün,barkod AS Barkod,ROUND(stok_milli/1000.0,1) AS Stok,FORMAT_MONEY(satis_kurus) AS [Satış Fiyatı],COALESCE(kdv_yuzde,0)||'%' AS KDV FROM urunler WHERE aktif=1 AND (ad LIKE @q OR barkod LIKE @q OR kod LIKE @q) ORDER BY ad", ("@q",q)));};
        // Every keystroke runs the query again. AcceptButton makes Enter add the selected row, and
        // focusing on Shown lets the user type at once.
        search.TextChanged+=(_,_)=>Reload();grid.CellDoubleClick+=(_,_)=>Choose();dlg.AcceptButton=add;Reload();dlg.Shown+=(_,_)=>search.Focus();dlg.ShowDialog(Form.ActiveForm??this);
    }
}
