/*
 * Builds and shows the account card dialog for the selected customer, and styles the customer and
 * movement grids while they paint. OpenCariDetail builds a new form whenever no live one exists.
 * It places MainForm's long-lived field controls into that form: the name and detail labels, the
 * balance labels, the entry editors, the date filters and the movement grid. SelectCari then fills
 * them and the form is shown. When showing returns, those shared controls are detached, the form
 * is disposed and the customer list is reloaded. The two CellFormatting handlers set colours and
 * fonts by column or by balance sign without changing the cell values.
 */
using RALRANOR.Veresiye.Services;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    void OpenCariDetail()
    {
        // The permission check runs first, so a user without access is stopped before any re-entry
        // or selection test.
        if (!RequirePermission("CARİ", "Cari kartı")) { return; }
        // openingDetail blocks a second call while one is still building or showing the dialog;
        // with no selected customer there is nothing to show.
        if(openingDetail || selectedId==null) return;
        // A dialog that is still alive is reused: it is re-filled for the current selection and
        // brought back up instead of being built again.
        if(detailDialog is {IsDisposed:false}){SelectCari();ShowOnPrimaryMonitor(detailDialog);return;}
        // Clears a reference that may point to a disposed form before a new one is assigned.
        detailDialog=null;
        openingDetail=true;
        try{
        // The form is assigned to detailDialog at once, so the close button and the double-click
        // handler below can reach it through that field.
        var f=new Form{Text="RALRANOR Veresiye | Cari Hesap Kartı",StartPosition=FormStartPosition.CenterScreen,Size=new Size(1180,960),MinimumSize=new Size(1040,760),BackColor=Color.FromArgb(237,244,252),Font=new Font(UiFonts.Family,9.5f),AutoScaleMode=AutoScaleMode.Dpi};
        detailDialog=f;
        // Two rows: a fixed 66 px title bar, and the body taking the rest.
        var tl=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new Padding(12,10,12,10)}; tl.RowStyles.Add(new RowStyle(SizeType.Absolute,66)); tl.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        // The close lambda reads detailDialog when clicked, so it does nothing once the field has
        // been cleared.
        var title=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(12,43,86),Margin=new Padding(6),Padding=new Padding(18,7,18,7)};RoundCorners(title,15);var close=Action("× Kapat",Orange,(_,_)=>detailDialog?.Close(),95);close.Dock=DockStyle.Right;
        var capt=Txt("Cari Hesap Kartı",19,true,Color.White);capt.Dock=DockStyle.Fill;
        var bulk=Action("Cari Toplu Satış",Blue,(_,_)=>OpenSelectedCariBulkSale(),154);bulk.Dock=DockStyle.Right;
        title.Controls.Add(capt);title.Controls.Add(close);title.Controls.Add(bulk);tl.Controls.Add(title,0,0);
        f.Controls.Add(tl);
        var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty};
        // Body rows: 282 px for the action bar plus customer and balance cards, 154 px for the
        // new-movement entry row, and the remaining height for the statement grid.
        body.RowStyles.Add(new RowStyle(SizeType.Absolute,282));body.RowStyles.Add(new RowStyle(SizeType.Absolute,154));body.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        tl.Controls.Add(body,0,1);
        var host=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};host.RowStyles.Add(new RowStyle(SizeType.Absolute,70));host.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var customerPanel=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(0,0,0,8),Padding=new Padding(10,8,10,8)};RoundCorners(customerPanel,14);
        var actions=new BufferedFlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};actions.AutoScroll=true;actions.Margin=Padding.Empty;actions.Padding=Padding.Empty;actions.BackColor=Color.White;
        // Each quick button only preselects a type index in the tur combo (0, 2 or 3) and focuses
        // the amount box; nothing is saved until the add-movement button is pressed.
        actions.Controls.Add(Action("+ Borç Ekle",Orange,(_,_)=>{tur.SelectedIndex=0;tutar.Focus();},138));actions.Controls.Add(Action("✓ Tahsilat",Green,(_,_)=>{tur.SelectedIndex=2;tutar.Focus();},132));actions.Controls.Add(Action("₺ Ödeme",Ink,(_,_)=>{tur.SelectedIndex=3;tutar.Focus();},118));actions.Controls.Add(Action("✎ Düzenle",Color.FromArgb(86,109,145),(_,_)=>EditCari(false),126));actions.Controls.Add(Action("↶ Satış İadesi",Color.FromArgb(211,61,78),(_,_)=>OpenSelectedCariSales(true),152));actions.Controls.Add(Action("🖨 Yazdır / PDF",Ink,(_,_)=>PrintStatement(),156));actions.Controls.Add(Action("◉ WhatsApp",Green,(_,_)=>ShareStatementOnWhatsApp(),138));
        // Gives every action button the same height and spacing after they have all been added.
        foreach(Control c in actions.Controls){c.Margin=new Padding(4,0,10,0);c.Height=40;}
        customerPanel.Controls.Add(actions);
        host.Controls.Add(customerPanel,0,0);
        // Splits the card row 56/44 between the customer card and the balance card.
        var middle=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,56));middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,44));
        var customerCard=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(14,10,14,10),Margin=new Padding(0,0,8,0)};RoundCorners(customerCard,16);
        var customerBox=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};customerBox.RowStyles.Add(new RowStyle(SizeType.Absolute,30));customerBox.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var customerTitle=Txt("Seçili Cari",11,true,Ink);customerTitle.Dock=DockStyle.Fill;
        var customerWell=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(248,250,254),Padding=new Padding(22,16,18,10),Margin=new Padding(0,4,0,0)};RoundCorners(customerWell,14);
        var customerPair=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,Margin=Padding.Empty};customerPair.RowStyles.Add(new RowStyle(SizeType.Percent,57));customerPair.RowStyles.Add(new RowStyle(SizeType.Percent,43));
        // customerName and customerDetail are shared fields, so their styling is set again on each
        // build.
        customerName.Dock=DockStyle.Fill;customerName.AutoSize=false;customerName.AutoEllipsis=false;customerName.TextAlign=ContentAlignment.MiddleLeft;customerName.Font=new Font(UiFonts.Family,18f,FontStyle.Bold);customerName.ForeColor=Ink;
        customerDetail.Dock=DockStyle.Fill;customerDetail.AutoSize=false;customerDetail.Font=new Font(UiFonts.Family,10.5f,FontStyle.Regular);customerDetail.AutoEllipsis=true;customerDetail.ForeColor=Color.FromArgb(87,107,137);
        customerPair.Controls.Add(customerName,0,0);customerPair.Controls.Add(customerDetail,0,1);
        customerWell.Controls.Add(customerPair);
        customerBox.Controls.Add(customerTitle,0,0);customerBox.Controls.Add(customerWell,0,1);
        customerCard.Controls.Add(customerBox);
        var balanceCard=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(10,10,10,10),Margin=Padding.Empty};RoundCorners(balanceCard,16);
        var detailBalanceBox=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,BackColor=Color.FromArgb(231,242,255),Padding=new Padding(14,14,14,12),Margin=Padding.Empty};RoundCorners(detailBalanceBox,14);
        detailBalanceBox.RowStyles.Add(new RowStyle(SizeType.Percent,20));detailBalanceBox.RowStyles.Add(new RowStyle(SizeType.Percent,20));detailBalanceBox.RowStyles.Add(new RowStyle(SizeType.Percent,60));
        var t3=Txt("Güncel Bakiye",13,true,navy);t3.Dock=DockStyle.Fill;t3.TextAlign=ContentAlignment.MiddleCenter;t3.ForeColor=Color.FromArgb(20,70,132);
        detailBalanceDirection.Dock=DockStyle.Fill;detailBalanceDirection.TextAlign=ContentAlignment.MiddleCenter;detailBalanceDirection.Font=new Font(UiFonts.Family,14f,FontStyle.Bold);detailBalanceDirection.ForeColor=Blue;
        // The amount font is refitted from a 27 pt base both on resize and on text change, so a
        // long balance shrinks to fit its cell.
        detailBalanceAmount.Dock=DockStyle.Fill;detailBalanceAmount.TextAlign=ContentAlignment.MiddleCenter;detailBalanceAmount.Font=new Font(UiFonts.Family,27f,FontStyle.Bold);detailBalanceAmount.ForeColor=Blue;detailBalanceAmount.AutoEllipsis=false;detailBalanceAmount.Resize+=(_,_)=>FitBalanceFont(detailBalanceAmount,27f);detailBalanceAmount.TextChanged+=(_,_)=>FitBalanceFont(detailBalanceAmount,27f);
        detailBalanceBox.Controls.Add(t3,0,0);detailBalanceBox.Controls.Add(detailBalanceDirection,0,1);detailBalanceBox.Controls.Add(detailBalanceAmount,0,2);
        balanceCard.Controls.Add(detailBalanceBox);
        middle.Controls.Add(customerCard,0,0);middle.Controls.Add(balanceCard,1,0);
        host.Controls.Add(middle,0,1);
        body.Controls.Add(host,0,0);
        var move=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(6),Padding=new Padding(12,9,12,9)};var mt=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=1,Margin=Padding.Empty};
        var add=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(243,248,255),Padding=new Padding(10,8,10,8),Margin=Padding.Empty};RoundCorners(add,14);
        var row=new BufferedFlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};row.AutoScroll=true;row.Margin=Padding.Empty;row.BackColor=Color.FromArgb(243,248,255);row.Padding=new Padding(4,1,4,1);
        // Local helper: stacks a bold label (28 px, docked top) over the editor (36 px, docked
        // bottom) in a 76 px high panel. The editor is 3 px narrower than the panel, and the panel
        // is appended to the entry row.
        void Field(string label,Control editor,int width){var p=new Panel{Width=width,Height=76,Margin=new Padding(5,1,5,2),BackColor=Color.FromArgb(243,248,255)};var l=Txt(label,11,true,navy);l.Dock=DockStyle.Top;l.Height=28;editor.Dock=DockStyle.Bottom;editor.Height=36;editor.Width=width-3;p.Controls.Add(l);p.Controls.Add(editor);row.Controls.Add(p);}
        tutar.Font=new Font(UiFonts.Family,12f,FontStyle.Bold);aciklama.Font=new Font(UiFonts.Family,11f,FontStyle.Bold);tur.Font=new Font(UiFonts.Family,10f,FontStyle.Bold);tarih.Font=new Font(UiFonts.Family,10f,FontStyle.Bold);
        // Only TextBox editors get the single border; the other editors keep their own border
        // style.
        foreach(var ctl in new Control[]{tarih,tur,tutar,aciklama}){ctl.BackColor=Color.White;ctl.ForeColor=Ink;if(ctl is TextBox tbx)tbx.BorderStyle=BorderStyle.FixedSingle;}
        // The save button's 31 px top margin pushes it down toward the editor line rather than the
        // labels; AddHareket reads the four editors filled above.
        Field("İşlem Tarihi",tarih,148);Field("İşlem Türü",tur,174);Field("Tutar (₺)",tutar,154);Field("Açıklama",aciklama,286);var save=Action("✓ Hareket Ekle",Blue,(_,_)=>AddHareket(),148);save.Margin=new Padding(8,31,0,2);save.Height=40;row.Controls.Add(save);add.Controls.Add(row);mt.Controls.Add(add,0,0);move.Controls.Add(mt);
        body.Controls.Add(move,0,1);
        var list=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};list.RowStyles.Add(new RowStyle(SizeType.Absolute,74));list.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var filter=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};filter.AutoScroll=true;filter.Margin=Padding.Empty;filter.Padding=new Padding(0,4,0,2);
        // from and to are shared date pickers; the 7 px top margin lines them up with the tag
        // labels.
        filter.Controls.Add(Tag("Başlangıç"));from.Margin=new Padding(2,7,2,2);filter.Controls.Add(from);filter.Controls.Add(Tag("Bitiş"));to.Margin=new Padding(2,7,2,2);filter.Controls.Add(to);
        filter.Controls.Add(Action("Düzenle",Blue,(_,_)=>EditSelectedMovement(),100));
        filter.Controls.Add(Action("Sil",Red,(_,_)=>CancelSelectedMovement(),115));
        filter.Controls.Add(Action("↶ Ters İşlem",Red,(_,_)=>DeleteHareket(),130));
        filter.Controls.Add(Action("₺ Kasaya Bağla",Green,(_,_)=>LinkExistingCashMovement(),142));
        // The CellFormatting handler is removed before it is added because hareketler outlives
        // each dialog; without that, every reopening would add another copy of it. On
        // double-click, a row tied to a credit sale opens that sale. Otherwise the row ID is
        // looked up as a purchase invoice of this supplier. Both openings go through BeginInvoke,
        // so they run after the click event has finished. The invoice view is owned by the card if
        // it is still alive, else by the main form, and any error it throws is shown as a message.
        list.Controls.Add(filter,0,0);GridTheme(hareketler);hareketler.CellFormatting-=Hareketler_CellFormatting;hareketler.CellFormatting+=Hareketler_CellFormatting;hareketler.CellMouseDoubleClick += (_,e)=>{if(e.Button!=System.Windows.Forms.MouseButtons.Left || e.RowIndex<0 || selectedId==null)return;if(TryGetSaleFromMovementRow(hareketler.Rows[e.RowIndex],selectedId.Value,out int saleId)){BeginInvoke(new Action(() => ShowCreditSaleDetail(saleId,selectedId.Value)));return;}if(hareketler.Rows[e.RowIndex].Cells["ID"].Value==null)return;long id=Convert.ToInt64(hareketler.Rows[e.RowIndex].Cells["ID"].Value);var inv=Db.Query("SELECT id FROM ralranor_alis_faturalari WHERE tedarikci_id=@c AND cari_hareket_id=@h LIMIT 1",("@c",selectedId.Value),("@h",id));if(inv.Rows.Count>0){long invoiceId=Convert.ToInt64(inv.Rows[0]["id"]);BeginInvoke(new Action(()=>{try{OpenPurchaseInvoiceDetail(detailDialog is {IsDisposed:false} ? detailDialog : this,invoiceId);}catch(Exception exx){RalranorDialogs.Show(this,"Alış faturası detayı açılamadı: "+exx.Message,"Alış Faturası",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);}}));}};WireCariSaleMovementContextMenu(hareketler);list.Controls.Add(hareketler,0,1);hareketler.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;hareketler.DefaultCellStyle.SelectionBackColor=Color.FromArgb(159,204,255);hareketler.DefaultCellStyle.SelectionForeColor=Color.FromArgb(12,43,86);hareketler.RowTemplate.Height=43;
        // Row auto-sizing is off, so every row keeps the 43 px template height.
        hareketler.DefaultCellStyle.Font=new Font(UiFonts.Family,10.5f,FontStyle.Regular);hareketler.ColumnHeadersDefaultCellStyle.Font=new Font(UiFonts.Family,10f,FontStyle.Bold);hareketler.DefaultCellStyle.Padding=new Padding(6,2,6,2);hareketler.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None;hareketler.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        body.Controls.Add(HeaderPanel("Cari Ekstre",list),0,2);
        // Fills the shared labels, the balance and the grid before the form first appears.
        SelectCari();
        try{
        ShowOnPrimaryMonitor(detailDialog);
        }finally{
            // Disposing a form disposes its child controls as well. Removing these shared field
            // controls from their parents first keeps them usable for the next dialog and for the
            // rest of MainForm.
            foreach(System.Windows.Forms.Control c in new System.Windows.Forms.Control[]{customerName,customerDetail,detailBalanceDirection,detailBalanceAmount,tarih,tur,tutar,aciklama,from,to,hareketler})if(!c.IsDisposed){c.Parent?.Controls.Remove(c);}
            // Clearing the field makes the reuse check at the top build a new dialog next time.
            detailDialog?.Dispose();detailDialog=null;
        }
        }finally{openingDetail=false;LoadCariler();}
    }
    /// <summary>
    /// Colours the balance by the sign of the hidden BakiyeKurus value rather than by the formatted
    /// text. For example, 2500 shows blue, -1500 shows red and 0 shows grey. The 22 px right
    /// padding keeps the right-aligned amount off the grid edge. The customer name column is bolded
    /// and the handler returns early, and every column other than these two is left unchanged.
    /// </summary>
    void Cariler_CellFormatting(object?sender,DataGridViewCellFormattingEventArgs e){if(e.RowIndex<0||e.RowIndex>=cariler.Rows.Count||e.ColumnIndex<0||e.ColumnIndex>=cariler.Columns.Count||e.CellStyle is not {} style)return;if(cariler.Columns[e.ColumnIndex].Name=="Cari Adı"){style.Font=BoldCustomerGridFont;style.ForeColor=Ink;return;}if(cariler.Columns[e.ColumnIndex].Name!="Bakiye")return;var r=cariler.Rows[e.RowIndex];if(r.Cells["BakiyeKurus"].Value==null)return;long v=Convert.ToInt64(r.Cells["BakiyeKurus"].Value);style.ForeColor=v>0?Blue:v<0?Red:Color.FromArgb(106,120,140);style.Font=new Font(UiFonts.Family,9f,FontStyle.Bold);style.Alignment=DataGridViewContentAlignment.MiddleRight;style.Padding=new Padding(5,0,22,0);}
    /// <summary>
    /// The bounds check skips header cells and any stale index raised while the grid is being
    /// rebound.
    /// </summary>
    void Hareketler_CellFormatting(object?sender,DataGridViewCellFormattingEventArgs e){if(e.RowIndex<0||e.RowIndex>=hareketler.Rows.Count||e.ColumnIndex<0||e.ColumnIndex>=hareketler.Columns.Count||e.CellStyle is not {} style)return;var col=hareketler.Columns[e.ColumnIndex].Name;
    // A description cell gets its full text as a tooltip, since the cell may be too narrow to show
    // it. The Borç, Alacak and Bakiye columns are right-aligned in bold red, green and blue. İşlem
    // is bold and Açıklama regular, both in the ink colour.
    if(col=="Açıklama"&&e.Value!=null)hareketler.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText=Convert.ToString(e.Value)??"";if(col is "Borç" or "Alacak" or "Bakiye"){style.Alignment=DataGridViewContentAlignment.MiddleRight;style.ForeColor=col=="Borç"?Red:col=="Alacak"?Green:Blue;style.Font=new Font(UiFonts.Family,10.5f,FontStyle.Bold);}if(col is "Açıklama"or"İşlem"){style.ForeColor=Ink;style.Font=new Font(UiFonts.Family,10.5f,col=="İşlem"?FontStyle.Bold:FontStyle.Regular);}}
}
