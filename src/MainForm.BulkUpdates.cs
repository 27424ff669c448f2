/*
 * Provides two bulk edits on the urunler product table, each run as a preview followed by an
 * apply. The price preview applies a percentage to each active product's price in kuruş, and the
 * photo preview matches image files to products by file name. Each preview fills the pending list
 * and its grid, and enables the apply button only when something would change. Each apply asks for
 * confirmation, then runs one UPDATE per pending item inside a single SQLite transaction. Any
 * UPDATE that does not affect exactly one row throws before Commit, so the whole batch is
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;
internal sealed record RalranorUser(long Id,string Name,string Role,long SessionVersion=0);
public sealed partial class MainForm:Form{

private sealed partial class BulkPriceChangeState{
internal void PreviewPrices(object? sender,EventArgs e){
	try{
	    ClearPreview();
	    // Index 0 (or no selection) means all categories; otherwise the visible category text
	    // becomes the filter.
	    selectedCategory=category.SelectedIndex<=0?null:category.Text;
	    selectedPercent=percent.Value;
	    if(selectedPercent==0){RalranorDialogs.Show(form,"Değişim yüzdesi 0 olamaz.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);return;}
	    // Reading one row past the 20,000 cap lets the next check detect an oversized result
	    // without a separate COUNT. The @cat parameter is always supplied but only referenced when
	    // a category is chosen.
	    var products=Db.Query("SELECT id,ad,kategori,satis_kurus FROM urunler WHERE aktif=1 "+(selectedCategory==null?"":" AND kategori=@cat ")+"ORDER BY ad LIMIT 20001",("@cat",(object)(selectedCategory??"")));
	    if(products.Rows.Count>20000){RalranorDialogs.Show(form,"20.000'den fazla ürün var. Lütfen kategori seçin.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);return;}
	    foreach(DataRow row in products.Rows){
	        long oldCents=Convert.ToInt64(row["satis_kurus"]);
	        // Products with no positive price are skipped, which the summary dialog reports as
	        // "Fiyatsız ürünler atlandı".
	        if(oldCents<=0)continue;
	        // Example: 1250 kuruş at +10% gives 1375; at +3% it gives 1287.5, which rounds away
	        // from zero to 1288.
	        decimal next=decimal.Round(oldCents*(1M+selectedPercent/100M),0,MidpointRounding.AwayFromZero);
	        // A percentage of -100 or lower yields zero or a negative price, and the exception
	        // lands in the catch below, which clears the whole preview.
	        if(next<=0||next>long.MaxValue)throw new InvalidOperationException("Geçersiz yeni fiyat. Yüzdeyi azaltın.");
	        long newCents=(long)next;
	        // Small percentages on cheap items can round back to the old price; such rows are left
	        // out so apply only touches real changes.
	        if(newCents==oldCents)continue;
	        var adjustment=new PriceAdjustment(Convert.ToInt32(row["id"]),Convert.ToString(row["ad"])??"",Convert.ToString(row["kategori"])??"",oldCents,newCents);
	        pending.Add(adjustment);table.Rows.Add(adjustment.Name,adjustment.Category,Money(oldCents),Money(newCents));
	    }
	    apply.Enabled=pending.Count>0;
	    RalranorDialogs.Show(form,$"{pending.Count} ürünün yeni fiyatı ön izleniyor. Fiyatsız ürünler atlandı.\nİşlem için ayrıca ONAYLA VE UYGULA seçin.","RALRANOR | Fiyat Ön İzlemesi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);
	}catch(Exception ex){ClearPreview();RalranorDialogs.Show(form,ex.Message,"Fiyat Ön İzleme Hatası",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);}
}
internal void ApplyPrices(object? sender,EventArgs e){
	// Both a non-empty preview and admin rights are required; otherwise the click does nothing.
	if(pending.Count==0||!AuthService.IsAdmin)return;
	if(RalranorDialogs.Show(form,$"{pending.Count} ürünün KDV dahil satış fiyatı %{selectedPercent:N2} değiştirilecek.\n"+"Bu işlem mevcut ürün fiyatlarını değiştirir; eski satış kayıtlarını değiştirmez.\nDevam edilsin mi?","RALRANOR | Toplu Fiyat Değişikliği",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
	try{
	    // The reason is validated before the backup, so a rejected reason leaves no backup file
	    // behind.
	    CommercialLedger.ValidateReason(changeReason.Text);
	    using(CommercialAudit.Because(changeReason.Text.Trim())){
	        // Millisecond timestamp plus a GUID keeps backup names from colliding across quick
	        // repeated runs.
	        Db.Backup(Path.Combine(DataLocations.BackupDir,"TopluFiyatOncesi","fiyat_oncesi_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N")+".db"));
	        using SqliteConnection connection=Db.Open();
	        using SqliteTransaction transaction=connection.BeginTransaction();
	        foreach(var adjustment in pending){
	            using var command=connection.CreateCommand();
	            command.Transaction=transaction;
	            // Matching on the previewed old price and aktif=1 makes this an optimistic check.
	            // A price edited or a product deactivated after the preview matches zero rows,
	            // which throws and rolls back every change in the batch.
	            command.CommandText="UPDATE urunler SET satis_kurus=@new WHERE id=@id AND aktif=1 AND satis_kurus=@old";
	            command.Parameters.AddWithValue("@new",adjustment.NewCents);
	            command.Parameters.AddWithValue("@old",adjustment.OldCents);
	            command.Parameters.AddWithValue("@id",adjustment.Id);
	            if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Ürün fiyatları ön izlemeden sonra değişmiş. Hiçbir fiyat kaydedilmedi; yeniden ön izleme yapın.");
	        }
	        transaction.Commit();
	        // The flag is set only after Commit succeeds.
	        pricesChanged=true;
	        RalranorDialogs.Show(form,pending.Count+" ürünün yeni fiyatı kaydedildi. Raf etiketi değişim geçmişi güncellendi.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);
	        ClearPreview();
	        // The owner's product list is reloaded so it shows the committed prices.
	        owner.LoadProducts();
	    }
	}catch(Exception ex){RalranorDialogs.Show(form,"Toplu işlem tamamlanamadı: "+ex.Message,"RALRANOR | Uyarı",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);}
}
}

/// <summary>
/// The public fields are assigned by the code that builds the dialog and must be set before any
/// handler runs.
/// </summary>
private sealed class BulkPhotoImport{
public Form form=null!;public List<BulkProductPhoto> pending=null!;public DataGridView grid=null!;public Button apply=null!;public Label folderText=null!;public CheckBox overwrite=null!;public Label status=null!;
internal void CloseClicked(object? sender,EventArgs e)=>form.Close();
internal void ClearPreview(){pending.Clear();grid.Rows.Clear();apply.Enabled=false;}
internal void ClearClicked(object? sender,EventArgs e)=>ClearPreview();
internal void ChooseFolder(object? sender,EventArgs e){
	using var dialog=new FolderBrowserDialog{Description="Barkod veya stok kodu adına sahip fotoğrafların klasörünü seçin"};
	if(dialog.ShowDialog(form)!=DialogResult.OK)return;
	ClearPreview();
	folderText.Text=dialog.SelectedPath;
	try{
	    // Taking 251 files lets the check below detect more than 250 files without listing the
	    // whole folder; the extension comparison is case-insensitive.
	    var files=Directory.EnumerateFiles(dialog.SelectedPath,"*",SearchOption.TopDirectoryOnly).Where(x=>Path.GetExtension(x).ToLowerInvariant() is ".jpg" or ".jpeg" or ".jfif" or ".png").Take(251).ToArray();
	    if(files.Length>250)throw new InvalidOperationException("Tek seferde en çok 250 fotoğraf seçilebilir.");
	    var products=Db.Query("SELECT id,ad,barkod,kod,resim FROM urunler WHERE aktif=1");
	    // Maps each barcode and stock code, case-insensitively, to the products that carry it. A
	    // code shared by several products ends up with several rows.
	    var byCode=new Dictionary<string,List<DataRow>>(StringComparer.OrdinalIgnoreCase);
	    foreach(DataRow row in products.Rows){
	        // Distinct stops a product whose barkod equals its kod from being listed twice under
	        // the same key.
	        foreach(var code in new[]{Convert.ToString(row["barkod"])??"",Convert.ToString(row["kod"])??""}.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)){
	            if(!byCode.TryGetValue(code,out var rows))byCode[code]=rows=new List<DataRow>();
	            if(!rows.Contains(row))rows.Add(row);
	        }
	    }
	    var seen=new HashSet<int>();int skipped=0;
	    foreach(var file in files){
	        var code=Path.GetFileNameWithoutExtension(file);
	        // The file name without extension must name exactly one product; for example,
	        // 8690001.png matches only if a single product has 8690001 as its barcode or code.
	        // Unknown or ambiguous names are counted as skipped.
	        if(!byCode.TryGetValue(code,out var rows)||rows.Count!=1){skipped++;continue;}
	        var product=rows[0];var id=Convert.ToInt32(product["id"]);
	        // A second file resolving to the same product, such as both a .jpg and a .png, is
	        // skipped and only the first is kept.
	        if(!seen.Add(id)){skipped++;continue;}
	        bool hasPhoto=product["resim"] is byte[] image&&image.Length!=0;
	        if(hasPhoto&&!overwrite.Checked){skipped++;continue;}
	        var photo=new BulkProductPhoto(id,Convert.ToString(product["ad"])??"",code,file,hasPhoto);
	        pending.Add(photo);grid.Rows.Add(photo.Name,code,Path.GetFileName(file),hasPhoto?"Mevcut fotoğraf değişecek":"Yeni fotoğraf");
	    }
	    apply.Enabled=pending.Count>0;
	    status.Text=$"Önizleme: {pending.Count} eşleşme; {skipped} atlandı. Henüz kayıt yapılmadı.";
	}catch(Exception ex){ClearPreview();RalranorDialogs.Show(form,ex.Message,"Toplu Görsel",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);}
}
internal void ApplyPhotos(object? sender,EventArgs e){
	if(pending.Count==0)return;
	if(RalranorDialogs.Show(form,$"{pending.Count} ürün görseli değiştirilecek. İşlemi onaylıyor musunuz?","Toplu Görsel Onayı",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
	// Disabling the button first prevents a second click from starting another run while this one
	// works.
	apply.Enabled=false;
	try{
	    // Every image is prepared before the connection opens, so an unreadable file aborts the
	    // run before any write happens.
	    var prepared=pending.Select(x=>(Photo:x,Image:PrepareProductPhoto(x.File))).ToList();
	    using SqliteConnection connection=Db.Open();
	    using SqliteTransaction transaction=connection.BeginTransaction();
	    foreach(var (photo,image) in prepared){
	        using var command=connection.CreateCommand();
	        command.Transaction=transaction;
	        // Without overwrite, the row must still have no image. A photo added after the preview
	        // makes the count 0 and cancels the whole batch.
	        command.CommandText=overwrite.Checked?"UPDATE urunler SET resim=@image WHERE id=@id AND aktif=1":"UPDATE urunler SET resim=@image WHERE id=@id AND aktif=1 AND (resim IS NULL OR length(resim)=0)";
	        command.Parameters.AddWithValue("@image",image);
	        command.Parameters.AddWithValue("@id",photo.Id);
	        if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Ürün bilgisi değişmiş. İşlem iptal edildi: "+photo.Name);
	    }
	    transaction.Commit();
	    status.Text=$"Başarılı: {prepared.Count} görsel güncellendi.";
	    ClearPreview();
	    RalranorDialogs.Show(form,$"{prepared.Count} ürün görseli güncellendi. Ürün fiyatı, stok ve satış kayıtları değişmedi.","RALRANOR Toplu Görseller",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);
	}catch(Exception ex){RalranorDialogs.Show(form,"Hiçbir görsel güncellenmedi. Hata: "+ex.Message,"Toplu Görsel İşlemi",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);}
}
}
}
