using System.Data;
using System.Drawing.Printing;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>EditProduct's controls and values, read by Save.</summary>
    sealed partial class ProductEditorState
    {
        public TextBox name=null!,sku=null!,barcode=null!,changeReason=null!;public ComboBox unit=null!,vat=null!,category=null!;
        public NumericUpDown sale=null!,plu=null!,buy=null!,critical=null!;public PictureBox photoPreview=null!;public CheckBox autoScale=null!;
        public byte[]? photo;public bool autoSku,edit;public int existingId;public DataRow? row;public Form form=null!;public MainForm owner=null!;public int[] vatOptions=null!;
    }

    /// <summary>Runs work in one transaction; it is committed only when work returns.</summary>
    static void RunInTransaction(Action<SqliteConnection,SqliteTransaction> work){using var c=Db.Open();using var tx=c.BeginTransaction();work(c,tx);tx.Commit();}
    static void ExecuteInTransaction(SqliteConnection c,SqliteTransaction tx,string sql,params (string,object?)[] args){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;foreach(var(k,v)in args)cmd.Parameters.AddWithValue(k,v??DBNull.Value);cmd.ExecuteNonQuery();}

    /// <summary>Rebinds a list and puts the selection and scroll position back on the same row number.</summary>
    static void PreserveGrid(DataGridView grid,Action rebind)
    {
        int row=grid.CurrentRow?.Index??-1,top=grid.FirstDisplayedScrollingRowIndex;rebind();
        if(top>=0&&top<grid.Rows.Count)grid.FirstDisplayedScrollingRowIndex=top;
        if(row>=0&&row<grid.Rows.Count&&grid.Rows[row].Cells.Cast<DataGridViewCell>().FirstOrDefault(c=>c.Visible) is{}cell)grid.CurrentCell=cell;
    }
    static void Err(Exception ex)=>RalranorDialogs.Show(ex.Message,"RALRANOR | Uyarı",MessageBoxButtons.OK,MessageBoxIcon.Warning);

    /// <summary>
    /// Code 128 bar/space widths for values 0–106. Upper-case letters are bars and lower-case
    /// letters spaces; the letter's place in the alphabet is the width in modules.
    /// </summary>
    static readonly string[] Code128Patterns=("212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 313121 211331 231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 411311 113141 114131 311141 411131 211412 211214 211232 2331112")
        .Split(' ').Select(p=>string.Concat(p.Select((c,i)=>(char)((i%2==0?'A':'a')+c-'1')))).ToArray();

    // Stock screen state: selectingRow holds off reloads while the screen sets its own filters,
    // bulkGeneration counts stock lists disposed, pluSetNo is the selected product's PLU number.
    bool selectingRow;int bulkGeneration;int pluSetNo;
    /// <summary>Keeps the selected product's PLU number, or reserves the lowest one no product holds.</summary>
    bool EnsurePluSetForSelection()
    {
        if(pluSetNo>0)return true;
        var used=Db.Query("SELECT plu FROM urunler WHERE plu>0").Rows.Cast<DataRow>().Select(r=>Convert.ToInt32(r[0])).ToHashSet();
        pluSetNo=Enumerable.Range(1,9999).FirstOrDefault(n=>!used.Contains(n));
        if(pluSetNo==0)RalranorDialogs.Show(this,"Boş PLU sırası bulunamadı.","PLU",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        return pluSetNo>0;
    }
    void PopulatePluProducts(){ReloadPluCategories();LoadPluButtons();}
    void RunWithServiceClosed(Action work)=>Safe(work);
    /// <summary>Makes sure the folder exists; a folder that cannot be made is reported and gives false.</summary>
    bool CheckPathRequired(string operation,string path)
    {
        try{Directory.CreateDirectory(path);return true;}
        catch(Exception ex){RalranorDialogs.Show(this,operation+" için klasör kullanılamıyor:\n"+path+"\n"+ex.Message,"RALRANOR | Uyarı",MessageBoxButtons.OK,MessageBoxIcon.Warning);return false;}
    }
    void ExportAction(string title,Action export)=>Safe(()=>{export();RalranorDialogs.Show(this,title+" tamamlandı.\n"+Path.Combine(AppData.Root,"exports"),"RALRANOR | Dışa Aktarma",MessageBoxButtons.OK,MessageBoxIcon.Information);});
    static void Export(string title,DataTable rows)=>AppData.WriteExport(title,rows);

    static class AppData
    {
        internal static string Root=>DataLocations.Root;
        /// <summary>Writes the table as a checked .xlsx into the exports folder and returns its path.</summary>
        internal static string WriteExport(string title,DataTable rows)
        {
            var dir=Path.Combine(Root,"exports");Directory.CreateDirectory(dir);
            var path=Path.Combine(dir,string.Concat(title.Select(c=>Path.GetInvalidFileNameChars().Contains(c)||c==' '?'_':c))+"_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".xlsx");
            XlsxReportWriter.Write(path,rows,title,DateTime.Today,DateTime.Today);XlsxReportWriter.ValidateWorkbook(path);return path;
        }
    }
    static class ExcelReportService
    {
        internal static DataTable CategoryRows()=>Db.Query("SELECT CASE WHEN TRIM(kategori)='' THEN '(Kategorisiz)' ELSE kategori END AS Kategori,COUNT(*) AS [Ürün Sayısı],SUM(CASE WHEN kritik_stok_milli>0 AND stok_milli<=kritik_stok_milli THEN 1 ELSE 0 END) AS [Kritik Stok],ROUND(SUM(stok_milli*alis_kurus/1000)/100.0,2) AS [Stok Değeri (Alış ₺)] FROM urunler WHERE aktif=1 GROUP BY 1 ORDER BY 1");
        internal static void ExportCategoryReport(string file){XlsxReportWriter.Write(file,CategoryRows(),"Kategori Ürün Raporu",DateTime.Today,DateTime.Today);XlsxReportWriter.ValidateWorkbook(file);}
    }

    /// <summary>The VAT rates a product card offers.</summary>
    static class VatCatalog
    {
        internal static readonly int[] Standard={0,1,10,20};
        internal static bool IsSupported(int rate)=>Standard.Contains(rate);
    }
    static class SkuPolicy
    {
        internal static string Preview(string name)=>string.IsNullOrWhiteSpace(name)?"Kaydederken otomatik atanır":"Otomatik: "+Db.NextSku(DateTime.Today.Year);
    }
    static class ProductImagePolicy
    {
        internal static byte[] Validate(string path)=>PrepareProductPhoto(path);
    }
    static class ProductBarcodeUx
    {
        internal static void ForExistingProduct(MainForm owner,DataTable? existing)
        {
            if(existing is not{Rows.Count:>0}){RalranorDialogs.Show(owner,"Barkod oluşturmak için önce ürünü kaydedin.","Barkod",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            owner.ShowBarcodeLabelDialog(Convert.ToInt32(existing.Rows[0]["id"]));
        }
        internal static void PrintFromProductExcelList(MainForm owner)=>owner.OpenLabelDesignCenter(null);
        /// <summary>A typed barcode that cannot be printed as Code 128 is saved only after a yes.</summary>
        internal static void PromptBeforeManualSave(MainForm owner,TextBox barcode,Form dialog,Action save)
        {
            var code=barcode.Text.Trim();
            if(code.Length>0&&!CanEncodeCode128(code)&&RalranorDialogs.Show(dialog,"Bu barkod Code 128 etiketi olarak basılamaz. Yine de kaydedilsin mi?","Barkod Kontrol",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            save();
        }
    }
    static class LabelPrinting
    {
        /// <summary>Opens the label sheet designer, which previews and prints the product's labels.</summary>
        internal static void Print(int id,Func<string> barcode,DataRow? info)
        {
            var code=barcode();
            if(info is null||!CanEncodeCode128(code)){RalranorDialogs.Show("Ürünün barkodu Code 128 ile basılamıyor.","Barkod Kontrol",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            using var designer=new BarcodeLabelDesigner(info["ad"]?.ToString()??"",code,Money(Convert.ToInt64(info["satis_kurus"])),Db.Scalar("SELECT deger FROM ayarlar WHERE anahtar='yazici_adi'")?.ToString()??"Windows varsayılan yazıcı",DrawCode128,Code128Patterns);
            designer.ShowDialog(Form.ActiveForm);
        }
    }
    static class BarcodeTemplateExporter
    {
        /// <summary>Writes the label rows to the exports folder; false when today's file exists and replace is off.</summary>
        internal static bool Export(DataRow[] rows,string template,bool replace)
        {
            var path=Path.Combine(AppData.Root,"exports",template+"_"+DateTime.Today.ToString("yyyyMMdd")+".xlsx");
            if(!replace&&File.Exists(path))return false;
            var table=rows[0].Table.Clone();foreach(var r in rows)table.ImportRow(r);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);XlsxReportWriter.Write(path,table,template,DateTime.Today,DateTime.Today);return true;
        }
        /// <summary>Test print: the first label's sheet in the designer.</summary>
        internal static void TestPrint(DataRow[] rows,string template)=>LabelPrinting.Print(Convert.ToInt32(rows[0]["id"]),()=>Db.LabeledBarcode(Convert.ToInt32(rows[0]["id"])),Db.ProductLabelInfo(Convert.ToInt32(rows[0]["id"])));
    }
}
