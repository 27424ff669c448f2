/*
 * Adds two purchase dialogs to the main form: a preview that turns an imported purchase document
 * into editable rows matched to active stock products, and a purchase invoice report window. The
 * preview loads the file through PurchaseDocumentImporter and matches each line by barcode, then
 * by a name held by only one product. It shows the rows in a grid, and the apply button passes
 * them, with the invoice controls and the refresh callback, to a DocumentPreview context. The
 * report window checks permissions, builds date and supplier filters, and hands them to a
 * PurchaseReport object that loads before the window opens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    private void PreviewPurchaseDocument(string file,Form owner,ComboBox suppliers,TextBox invoiceNo,DateTimePicker invoiceDate,List<PurchaseInvoices.Line> items,Action refresh)
    {
        // A missing file ends the method silently, while an import exception shows a warning with
        // its message and also returns without opening the preview.
        if(!File.Exists(file)) return;
        PurchaseDocumentImporter.Draft document;
        try { document=PurchaseDocumentImporter.Load(file); }
        catch(Exception ex){RalranorDialogs.Show(owner,"Dosya aktarılamadı: "+ex.Message,"PDF / XML Fatura",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
        // Only active products are read, ordered by name; the same rows feed the combo options and
        // both lookup dictionaries.
        DataTable productsTable=Db.Query("SELECT id,ad,barkod FROM urunler WHERE aktif=1 ORDER BY ad");
        List<PurchasePick> productOptions=new();
        // The check below keeps the first product seen for each barcode, so with duplicate
        // barcodes the product whose name sorts first wins, and the match ignores case.
        var byBarcode=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
        // Names map to lists so that products sharing a name are all kept; a name match is used
        // only when the list has exactly one id.
        var byName=new Dictionary<string,List<long>>(StringComparer.CurrentCultureIgnoreCase);
        foreach(DataRow row in productsTable.Rows)
        {
            // Null or blank name and barcode columns become empty strings, and surrounding spaces
            // are trimmed before matching.
            long id=Convert.ToInt64(row["id"]); string name=row["ad"]?.ToString()?.Trim()??""; string barcode=row["barkod"]?.ToString()?.Trim()??"";
            // A product with a barcode is shown as name plus barcode, so products with the same
            // name can still be told apart in the combo.
            productOptions.Add(new PurchasePick(id,barcode.Length>0?name+" · "+barcode:name));
            if(barcode.Length>0&&!byBarcode.ContainsKey(barcode))byBarcode.Add(barcode,id);
            if(!byName.TryGetValue(name,out var ids))byName[name]=ids=new();ids.Add(id);
        }
        // The form is created before the try block so the finally clause disposes it once the
        // modal dialog closes, even if building the layout throws.
        Form preview=new(){Text="RALRANOR Cari | Fatura Belgesi Önizleme",StartPosition=FormStartPosition.CenterParent,Size=new Size(1070,710),MinimumSize=new Size(780,520),BackColor=Color.FromArgb(237,244,252),Font=new Font(UiFonts.Family,10),AutoScaleMode=AutoScaleMode.Font};
        try
        {
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Padding=new Padding(12)};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,75));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,68));
        preview.Controls.Add(layout);
        layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="BELGEDEN OKUNAN ÜRÜN SATIRLARI",Font=new Font(UiFonts.Family,15,FontStyle.Bold),ForeColor=Color.White,BackColor=Color.FromArgb(16,47,90),TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(14,0,0,0)},0,0);
        var note=new Label{Dock=DockStyle.Fill,Text=document.Warning+"\nEşleşmeyen ürünlerin stok karşılığını seçin; miktar, fiyat ve KDV değerlerini kontrol edin.",ForeColor=Ink,AutoEllipsis=true,Padding=new Padding(10),BackColor=Color.White};
        layout.Controls.Add(note,0,1);
        var table=new DataTable();
        table.Columns.Add("StokÜrün",typeof(long));
        table.Columns.Add("FaturaÜrünü",typeof(string));
        table.Columns.Add("Barkod",typeof(string));
        table.Columns.Add("Miktar",typeof(decimal));
        table.Columns.Add("BirimNet",typeof(decimal));
        table.Columns.Add("KDV",typeof(int));
        foreach(var line in document.Lines)
        {
            // A known barcode takes precedence over the name. For example, if two active products
            // are both named "Su", a line with that description and an unknown barcode stays
            // unmatched (DBNull), and the user must pick the product.
            long? stock=null; if(line.Barcode.Length>0&&byBarcode.TryGetValue(line.Barcode,out var barcodeId))stock=barcodeId;
            else if(byName.TryGetValue(line.Description,out var named)&&named.Count==1)stock=named[0];
            var row=table.NewRow(); row["StokÜrün"]=stock.HasValue?stock.Value:DBNull.Value;row["FaturaÜrünü"]=line.Description;row["Barkod"]=line.Barcode;
            row["Miktar"]=line.Quantity;row["BirimNet"]=line.UnitNet;row["KDV"]=line.VatPercent;table.Rows.Add(row);
        }
        // Generated columns are turned off, so only the columns added below appear. EditOnEnter
        // opens a cell editor as soon as the cell is entered.
        DataGridView grid=new(){Dock=DockStyle.Fill,DataSource=table,AutoGenerateColumns=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,BackgroundColor=Color.White,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,EditMode=DataGridViewEditMode.EditOnEnter,RowTemplate={Height=39}};
        // The combo column stores the product Id in the StokÜrün column of the table and shows
        // each PurchasePick's Name.
        var picked=new DataGridViewComboBoxColumn{Name="StokÜrün",HeaderText="Eşleşen Stok Ürünü (seçiniz)",DataPropertyName="StokÜrün",DataSource=productOptions,DisplayMember="Name",ValueMember="Id",ValueType=typeof(long),FlatStyle=FlatStyle.Flat,FillWeight=145};
        grid.Columns.Add(picked);
        // Each tuple holds the data property, header, fill weight and read-only flag: description
        // and barcode are locked, while quantity, unit net price and VAT stay editable.
        foreach(var column in new[]{("FaturaÜrünü","Faturadaki Ürün",110f,true),("Barkod","Barkod",75f,true),("Miktar","Miktar",55f,false),("BirimNet","Birim Net ₺",65f,false),("KDV","KDV %",38f,false)})
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=column.Item1,HeaderText=column.Item2,ReadOnly=column.Item4,FillWeight=column.Item3});
        }
        // Binding errors, such as text typed into a decimal column or a stored id missing from the
        // combo list, are swallowed instead of throwing.
        grid.DataError+=(_,e)=>e.ThrowException=false;
        layout.Controls.Add(grid,0,2);
        var bottom=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};
        var cancel=Action("Vazgeç",Ink,(_,_)=>preview.Close(),120); cancel.Dock=DockStyle.Right;
        // The context bundles everything the apply handler needs, because that handler runs later,
        // on a button click, while the dialog is open.
        var context=new DocumentPreview{preview=preview,grid=grid,table=table,productOptions=productOptions,items=items,document=document,invoiceNo=invoiceNo,invoiceDate=invoiceDate,suppliers=suppliers,owner=owner,refresh=refresh};
        var apply=Action("✓ Satırlara Aktar (Kaydetmez)",Green,context.OnApplyClick,260); apply.Dock=DockStyle.Right;
        bottom.Controls.Add(cancel);bottom.Controls.Add(apply);layout.Controls.Add(bottom,0,3);
        // This call blocks until the preview is closed, either by the cancel button or by the
        // apply handler.
        preview.ShowDialog(owner);
        }
        finally { preview.Dispose(); }
    }
    private void ShowPurchaseInvoiceReport()
    {
        // All four permissions are required; the || chain stops at the first failed check, so
        // later checks are not evaluated.
        if(!RequirePermission("PURCHASE_REPORT","Alış faturası raporları")||!RequirePermission("REPORTS","Alış faturası raporları")||!RequirePermission("CARİ","Alış faturası raporları")||!RequirePermission("STOCK","Alış faturası raporları")) return;
        Form form=new(){Text="RALRANOR Cari | Alış Faturası Raporları",StartPosition=FormStartPosition.CenterParent,Size=new Size(1110,745),MinimumSize=new Size(810,550),BackColor=Color.FromArgb(237,244,252),Font=new Font(UiFonts.Family,10),AutoScaleMode=AutoScaleMode.Font};
        try
        {
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(12)};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,62)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,62)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,62)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        form.Controls.Add(layout);
        layout.Controls.Add(new Label{Text="ALIŞ FATURASI RAPORLARI",Dock=DockStyle.Fill,BackColor=Color.FromArgb(16,47,90),ForeColor=Color.White,Font=new Font(UiFonts.Family,17,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(18,0,0,0)},0,0);
        var controls=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=true,BackColor=Color.White,Padding=new Padding(12,8,8,4)};
        // The default range runs from the first day of the current month to today.
        var from=new DateTimePicker{Format=DateTimePickerFormat.Short,Value=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1),Width=125,Margin=new Padding(5,7,8,0)};
        var to=new DateTimePicker{Format=DateTimePickerFormat.Short,Value=DateTime.Today,Width=125,Margin=new Padding(5,7,8,0)};
        var suppliers=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=255,Margin=new Padding(5,7,8,0)};
        // Id 0 is the "all suppliers" entry; it is inserted first so that selecting index 0 below
        // makes it the default.
        suppliers.Items.Add(new PurchasePick(0,"Tüm Tedarikçiler"));
        // Only accounts whose type row is TEDARIKCI or HER_IKISI are listed, ordered by name.
        foreach(DataRow r in Db.Query("SELECT c.id, c.ad FROM cariler c JOIN ralranor_cari_turleri t ON t.cari_id=c.id WHERE t.tur IN ('TEDARIKCI','HER_IKISI') ORDER BY c.ad").Rows)suppliers.Items.Add(new PurchasePick(Convert.ToInt64(r["id"]),r["ad"].ToString()??""));
        suppliers.SelectedIndex=0;
        controls.Controls.Add(Tag("Başlangıç"));controls.Controls.Add(from);controls.Controls.Add(Tag("Bitiş"));controls.Controls.Add(to);controls.Controls.Add(Tag("Tedarikçi"));controls.Controls.Add(suppliers);
        layout.Controls.Add(controls,0,1);
        var summary=new Label{Dock=DockStyle.Fill,BackColor=Color.White,ForeColor=Blue,Font=new Font(UiFonts.Family,13,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(15,0,0,0)};
        layout.Controls.Add(summary,0,2);
        var grid=Grid();GridTheme(grid);grid.ReadOnly=true;grid.RowTemplate.Height=37;
        layout.Controls.Add(grid,0,3);
        // The report object keeps the filter controls, grid and summary label. It is loaded once
        // here so the window opens filled, and the show button is wired to its OnListClick.
        var report=new PurchaseReport{from=from,to=to,form=form,suppliers=suppliers,grid=grid,summary=summary};
        var show=Action("Raporu Göster",Blue,report.OnListClick,145);controls.Controls.Add(show);
        report.LoadReport();
        // The form is disposed in the finally block once ShowOnPrimaryMonitor returns.
        ShowOnPrimaryMonitor(form);
        }
        finally { form.Dispose(); }
    }
}
