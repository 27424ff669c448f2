/*
 * Saves the product editor dialog in one database transaction. It first checks permission, the
 * field limits and a VAT choice, and asks for confirmation when the sale price is zero. A change
 * reason is demanded when an edited product's buy or sale price moves. Inside the transaction, a
 * new product gets the lowest free PLU, the PLU is checked against other active products, and then
 * the row is updated or inserted. A new row is inserted with a placeholder barcode and then given
 * a code built from its new id. After that the scale preference is upserted and stock-code
 * uniqueness is checked before commit. Only after commit are operations logged, the dialog closed
 * and the product list reloaded.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm : Form
{
 sealed partial class ProductEditorState
 {
  internal void Save()
        {
            if(!AuthService.Can("PRODUCT_EDIT"))throw new UnauthorizedAccessException("Ürün ekleme/düzenleme yetkiniz yok veya oturumunuz sona erdi.");
            if(string.IsNullOrWhiteSpace(name.Text))throw new Exception("Ürün adı zorunludur.");
            if(string.IsNullOrWhiteSpace(unit.Text))throw new Exception("Ürün birimi boş bırakılamaz. Örneğin: Adet, Kg, Litre.");
            if(unit.Text.Trim().Length>40)throw new Exception("Ürün birimi 40 karakterden uzun olamaz.");
            if(name.Text.Trim().Length>180)throw new Exception("Ürün adı 180 karakterden uzun olamaz.");
            // Returning here leaves the dialog open with nothing saved.
            if(sale.Value==0m&&RalranorDialogs.Show(form,"Satış fiyatı 0,00 ₺ olarak girildi. Bu ürün ücretsiz satılabilecek. Yine de kaydetmek istiyor musunuz?","Sıfır satış fiyatını onayla",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            if(vat.SelectedIndex<0)throw new Exception("Bu ürün için KDV oranı seçiniz. Eski ürünlerde otomatik KDV varsayılmıyor.");
            var vatRate=vatOptions[vat.SelectedIndex];
            if(!edit&&!autoSku&&string.IsNullOrWhiteSpace(sku.Text))throw new Exception("Otomatik kod kapalıyken stok kodunu elle girin.");
            // Prices are compared as kuruş against the loaded row, so the reason is validated only
            // when the buy or sale price actually changes.
            if(edit&&row is not null&&((long)(buy.Value*100m)!=Convert.ToInt64(row["alis_kurus"])||(long)(sale.Value*100m)!=Convert.ToInt64(row["satis_kurus"])))CommercialLedger.ValidateReason(changeReason.Text);
            // The audit reason scope lasts until the method returns, covering every write below;
            // without typed text, a fixed label for edit or new is used.
            using var because=CommercialAudit.Because(string.IsNullOrWhiteSpace(changeReason.Text)?(edit?"Ürün kartı güncellendi":"Yeni ürün kartı"):changeReason.Text.Trim());
            using var c=Db.Open();using var tx=c.BeginTransaction();
            if(!edit)
            {
                using var plus=c.CreateCommand();plus.Transaction=tx;
                plus.CommandText="SELECT plu FROM urunler WHERE aktif=1 AND plu BETWEEN 1 AND 9999 ORDER BY plu";
                var occupied=new HashSet<int>();using(var prd=plus.ExecuteReader())while(prd.Read())occupied.Add(prd.GetInt32(0));
                // FirstOrDefault gives 0 when all of 1 to 9999 are taken, which signals a full
                // range. For example, with 1, 2 and 4 taken, next is 3. A new product always gets
                // this PLU, whatever the field held.
                int next=Enumerable.Range(1,9999).FirstOrDefault(n=>!occupied.Contains(n));
                if(next==0)throw new Exception("PLU sırası dolu; boş PLU numarası bulunamadı.");
                plu.Value=next;
            }
            // PLU 0 means no PLU and skips the check; the id filter keeps an edited product from
            // clashing with its own row.
            if(plu.Value>0){using var pc=c.CreateCommand();pc.Transaction=tx;pc.CommandText="SELECT COUNT(*) FROM urunler WHERE plu=@n AND aktif=1 AND id<>@id";
                pc.Parameters.AddWithValue("@n",(int)plu.Value);pc.Parameters.AddWithValue("@id",existingId);
                if(Convert.ToInt64(pc.ExecuteScalar())>0)throw new Exception("Bu PLU numarası başka üründe kullanılıyor.");}
            long id=existingId;string code=sku.Text.Trim().ToUpper(Turkish),bc=barcode.Text.Trim();
            if(edit)
            {
                using var cmd=c.CreateCommand();cmd.Transaction=tx;
                // With the default prefix and id 42, an empty code becomes STK-000042.
                if(code.Length==0)code=owner.GetSetting("stok_kodu_on_ek","STK-")+id.ToString("D6",CultureInfo.InvariantCulture);
                // A blank barcode falls back to the stock code.
                if(bc.Length==0)bc=code;cmd.CommandText=@"UPDATE urunler SET barkod=@b,kod=@k,ad=@a,kategori=@cat,birim=@unit,
                    alis_kurus=@buy,satis_kurus=@sell,plu=@plu,resim=@photo,kritik_stok_milli=@crit,
                    kdv_yuzde=@vat WHERE id=@id";cmd.Parameters.AddWithValue("@id",id);
                AddProductArgs(cmd,bc,code,name.Text.Trim().ToUpper(Turkish),category.SelectedIndex<=0?"":category.Text,unit.Text.Trim().ToUpper(Turkish),
                    Cents(buy.Value),Cents(sale.Value),(int)plu.Value,photo,Quantity(critical.Value),vatRate);cmd.ExecuteNonQuery();
            }
            else
            {
                using var cmd=c.CreateCommand();cmd.Transaction=tx;
                cmd.CommandText=@"INSERT INTO urunler(barkod,kod,ad,kategori,birim,alis_kurus,satis_kurus,plu,resim,kritik_stok_milli,kdv_yuzde)
                    VALUES(@b,@k,@a,@cat,@unit,@buy,@sell,@plu,@photo,@crit,@vat)";
                // Kod, barkod gibi zorunlu NOT NULL + benzersiz alan: kayıt anında geçici
                // bir değerle eklenir; gerçek kayıt kimliği alındıktan sonra onunla güncellenir.
                string temp="_RALRANOR_TMP_"+Guid.NewGuid().ToString("N");
                AddProductArgs(cmd,bc.Length==0?temp:bc,code,name.Text.Trim().ToUpper(Turkish),category.SelectedIndex<=0?"":category.Text,unit.Text.Trim().ToUpper(Turkish),
                    Cents(buy.Value),Cents(sale.Value),(int)plu.Value,photo,Quantity(critical.Value),vatRate);cmd.ExecuteNonQuery();
                using var idCmd=c.CreateCommand();idCmd.Transaction=tx;
                // last_insert_rowid on this same connection returns the id of the row just
                // inserted.
                idCmd.CommandText="SELECT last_insert_rowid()";id=(long)idCmd.ExecuteScalar()!;
                var prefix=owner.GetSetting("stok_kodu_on_ek","STK-");
                // With automatic codes on, the generated code replaces any typed code; with them
                // off, it is used only when the field is empty.
                if(autoSku||code.Length==0)
                {
                    code=prefix+id.ToString("D6",CultureInfo.InvariantCulture);
                }
                if(bc.Length==0)bc=code;
                // This replaces the placeholder barcode and stores the final code in the same
                // transaction as the insert.
                using var upd=c.CreateCommand();upd.Transaction=tx;upd.CommandText="UPDATE urunler SET barkod=@b,kod=@k WHERE id=@id";
                upd.Parameters.AddWithValue("@b",bc);upd.Parameters.AddWithValue("@k",code);upd.Parameters.AddWithValue("@id",id);upd.ExecuteNonQuery();
            }
            using(var scale=c.CreateCommand())
            {
                scale.Transaction=tx;
                // The upsert keeps one preference row per product and works the same for new and
                // edited products.
                scale.CommandText=@"INSERT INTO urun_terazi_tercihleri(urun_id,otomatik_cagir)
                    VALUES(@id,@enabled)
                    ON CONFLICT(urun_id) DO UPDATE SET otomatik_cagir=excluded.otomatik_cagir";
                scale.Parameters.AddWithValue("@id",id);
                // Stored as 1 only when the checkbox is both enabled and checked.
                scale.Parameters.AddWithValue("@enabled",autoScale.Enabled&&autoScale.Checked?1:0);
                scale.ExecuteNonQuery();
            }
            using(var skuCheck=c.CreateCommand())
            {
                skuCheck.Transaction=tx;
                // Checked after the write but before Commit, so a duplicate code throws and leaves
                // the transaction uncommitted. Empty codes are never counted as duplicates.
                skuCheck.CommandText="SELECT COUNT(*) FROM urunler WHERE kod=@sku AND kod<>'' AND id<>@id";
                skuCheck.Parameters.AddWithValue("@sku",code);skuCheck.Parameters.AddWithValue("@id",id);
                if(Convert.ToInt64(skuCheck.ExecuteScalar())>0)throw new Exception("Bu stok kodu başka üründe kullanılıyor.");
            }
            tx.Commit();
            // The price-change entry is written only after commit and only when the sale price in
            // kuruş differs from the loaded row.
            if(edit&&row is not null&&Convert.ToInt64(row["satis_kurus"])!=Cents(sale.Value))
                AuthService.TryRecordOperation("FIYAT_DEGISIKLIGI","Ürün #"+id+", eski/yeni kuruş: "+Convert.ToInt64(row["satis_kurus"])+"/"+Cents(sale.Value));
            AuthService.TryRecordOperation(edit?"URUN_DUZENLE":"URUN_EKLE","Ürün #"+id);
            // DialogResult is set before Close so the caller sees OK, and the owner's product list
            // is reloaded afterwards.
            form.DialogResult=DialogResult.OK;form.Close();owner.LoadProducts();
        }
        internal void CloseDialog(object a, EventArgs b)=>form.Close();
        /// <summary>
        /// Disposes the preview image when the dialog closes.
        /// </summary>
        internal void DisposePreviewOnClose(object a, FormClosedEventArgs b)=>photoPreview.Image?.Dispose();
    }
}
