/*
 * Builds the purchase-invoice windows: a list of saved invoices, a detail window for one invoice
 * and an A4 print preview. It also shows a table of finance audit results. The list and detail
 * windows keep their form, grid, owner and loaded data in context objects, and the button and grid
 * handlers on those objects act on that data. The detail window loads the header and lines from
 * PurchaseInvoices before it builds any controls. The print preview splits the lines across pages
 * with a counter that survives between PrintPage calls.
 */
using System.Data;
using System.Drawing.Printing;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// ToString returns Name, so list controls show the supplier or product name rather than the
    /// record text.
    /// </summary>
    private sealed record PurchasePick(long Id,string Name){public override string ToString()=>Name;}
    private sealed partial class AlertsPage{public DataGridView grid=null!;public TabPage tab=null!;}
    static void FocusAndSelect(ComboBox box){box.Focus();box.SelectAll();}
    static void SelectNumericText(NumericUpDown numeric)=>numeric.Select(0,numeric.Text.Length);

    void ShowPurchaseHistory(Form owner)
    {
        using var window=new Form{Text="RALRANOR Cari | Kayıtlı Alış Faturaları",StartPosition=FormStartPosition.CenterParent,Size=new Size(1100,700),MinimumSize=new Size(820,520),BackColor=Color.FromArgb(237,244,252),Font=new Font(UiFonts.Family,10),AutoScaleMode=AutoScaleMode.Font};
        var grid=Grid();GridTheme(grid);
        foreach(var name in new[]{"No","Tedarikçi","Fatura No","Tarih","Ödeme","Durum","Net (₺)","KDV (₺)","Toplam (₺)"})grid.Columns.Add(name,name);
        // Columns 6 to 8 are the Net, VAT and Total amounts, shown with two decimals.
        for(int i=6;i<9;i++)grid.Columns[i].DefaultCellStyle.Format="N2";
        var context=new PurchaseInvoiceListContext{window=window,grid=grid,owner=this};
        var bar=Tools(52);
        bar.Controls.Add(Action("Detay / A4",Blue,context.OnDetailClick,130));bar.Controls.Add(Action("Tam İade",Red,context.OnRefundClick,120));bar.Controls.Add(Action("Yenile",Ink,context.OnRefreshClick,110));bar.Controls.Add(Action("Kapat",Ink,context.OnCloseClick,110));
        grid.CellDoubleClick+=context.OnCellDoubleClick;
        window.Controls.Add(grid);window.Controls.Add(bar);
        // Invoices are loaded before the modal window opens, so the grid is filled when it first
        // appears.
        context.LoadInvoices();
        window.ShowDialog(owner);
    }

    void OpenPurchaseInvoiceDetail(Form owner,long invoiceId)
    {
        var context=new PurchaseInvoiceDetailContext{owner=this,invoiceId=invoiceId};
        // If loading fails, a warning is shown and no detail window opens.
        try{context.header=PurchaseInvoices.GetHeader(invoiceId);context.lines=PurchaseInvoices.GetLines(invoiceId);}
        catch(Exception ex){RalranorDialogs.Show(owner,ex.Message,"Alış Faturası",icon:MessageBoxIcon.Warning);return;}
        var h=context.header;
        using var form=context.form=new Form{Text="RALRANOR Cari | Alış Faturası #"+invoiceId,StartPosition=FormStartPosition.CenterParent,Size=new Size(1000,680),MinimumSize=new Size(780,520),BackColor=Color.FromArgb(237,244,252),Font=new Font(UiFonts.Family,10),AutoScaleMode=AutoScaleMode.Font};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(12)};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,200));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,56));
        context.infoCard=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.White,Padding=new Padding(14,8,14,8)};
        context.infoCard.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));context.infoCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        context.AddInfoRow("Tedarikçi",h.SupplierName);context.AddInfoRow("Fatura No",h.Number);context.AddInfoRow("Fatura Tarihi",h.Date.ToString("dd.MM.yyyy"));
        context.AddInfoRow("Ödeme Türü",h.PaidCash?"Peşin":"Vadeli");context.AddInfoRow("Tutar",$"Net: {Money(h.Net)}   KDV: {Money(h.Vat)}   Genel Toplam: {Money(h.Gross)}");context.AddInfoRow("Durum",h.Refunded?"İade Edildi":"Açık");
        var table=new DataTable();foreach(var name in new[]{"Ürün","Barkod","Miktar","Birim Net","KDV %","Net","KDV","Toplam"})table.Columns.Add(name);
        // Quantities are stored in thousandths, so QuantityMilli 1500 shows as 1.5 with three
        // decimals.
        foreach(var l in context.lines)table.Rows.Add(l.ProductName,l.Barcode,(l.QuantityMilli/1000m).ToString("N3"),Money(l.UnitNetKurus),l.VatPercent,Money(l.Net),Money(l.Vat),Money(l.Gross));
        var grid=Grid();GridTheme(grid);grid.DataSource=table;
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
        // The flow runs right to left, so the first button added, Kapat, sits at the far right.
        buttons.Controls.Add(Action("Kapat",Ink,context.OnCloseClick,110));buttons.Controls.Add(Action("Tam İade",Red,context.OnRefundClick,120));buttons.Controls.Add(Action("A4 Önizleme",Blue,context.OnPreviewClick,140));
        layout.Controls.Add(context.infoCard,0,0);layout.Controls.Add(grid,0,1);layout.Controls.Add(buttons,0,2);form.Controls.Add(layout);
        form.ShowDialog(owner);
    }

    void ShowPurchaseInvoiceA4Preview(Form owner,PurchaseInvoices.InvoiceHeader header,List<PurchaseInvoices.InvoiceLineView> lines)
    {
        using var document=new PrintDocument{DocumentName="RALRANOR Alış Faturası "+header.Number};
        int next=0;
        // Resetting the counter lets the document be rendered again from its first line, as
        // happens when the preview is printed after being viewed.
        document.BeginPrint+=(_,_)=>next=0;
        document.PrintPage+=(_,e)=>
        {
            if(e.Graphics==null)return;
            var t=new PrintTableContext{box=e.MarginBounds,g=e.Graphics};
            // The column fractions add up to 1.0, so the six columns fill the margin width.
            t.widths=new[]{t.ColumnWidth(.36),t.ColumnWidth(.12),t.ColumnWidth(.16),t.ColumnWidth(.08),t.ColumnWidth(.12),t.ColumnWidth(.16)};
            using var title=new Font(UiFonts.Family,15,FontStyle.Bold);using var text=new Font(UiFonts.Family,9);using var bold=new Font(UiFonts.Family,9,FontStyle.Bold);
            int y=t.box.Top;
            // The title and supplier block appear only on the first page, when no line has been
            // printed yet.
            if(next==0)
            {
                e.Graphics.DrawString("ALIŞ FATURASI",title,Brushes.Black,t.box.Left,y);y+=38;
                e.Graphics.DrawString($"Tedarikçi: {header.SupplierName}\nFatura No: {header.Number}   Tarih: {header.Date:dd.MM.yyyy}   Ödeme: {(header.PaidCash?"Peşin":"Vadeli")}{(header.Refunded?"   • İADE EDİLDİ":"")}",text,Brushes.Black,t.box.Left,y);y+=50;
            }
            t.DrawRow(new[]{"Ürün","Miktar","Birim Net","KDV %","KDV","Toplam"},bold,Brushes.Black,y,28);y+=28;
            // A line is drawn only if its 26 units of height still leave 40 units above the bottom
            // margin; the rest move to the next page.
            while(next<lines.Count&&y+26<=t.box.Bottom-40){var l=lines[next++];t.DrawRow(new[]{l.ProductName,(l.QuantityMilli/1000m).ToString("N3"),Money(l.UnitNetKurus),l.VatPercent.ToString(),Money(l.Vat),Money(l.Gross)},text,Brushes.Black,y,26);y+=26;}
            e.HasMorePages=next<lines.Count;
            // Totals are drawn only on the last page, 12 units below the final row.
            if(!e.HasMorePages)e.Graphics.DrawString($"Net: {Money(header.Net)}     KDV: {Money(header.Vat)}     Genel Toplam: {Money(header.Gross)}",bold,Brushes.Black,t.box.Left,y+12);
        };
        using var preview=new PrintPreviewDialog{Document=document,Width=1000,Height=800,StartPosition=FormStartPosition.CenterParent,Text="RALRANOR Cari | Alış Faturası A4 Önizleme"};
        preview.ShowDialog(owner);
    }

    void ShowFinanceAudit()
    {
        var table=new DataTable();table.Columns.Add("Kontrol");table.Columns.Add("Durum");table.Columns.Add("Açıklama");
        // Each audit check becomes one row, with its pass flag shown as "Uygun" or "İncelenmeli".
        foreach(var check in CommercialFinanceAudit.Run())table.Rows.Add(check.Item,check.Passed?"Uygun":"İncelenmeli",check.Detail);
        ShowRetailTable("Satış / Kasa Denetimi",table,"Salt-okunur finansal tutarlılık kontrolleri; veriler değiştirilmez.");
    }
}
