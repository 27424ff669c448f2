/*
 * Builds and runs the supplier purchase-invoice window and a separate confirmation dialog.
 * OpenPurchaseInvoice checks four permissions, lays out six stacked rows, fills the supplier and
 * product pickers from the database, and optionally preloads a draft. It then hands the shared
 * controls, the line list and three lookup dictionaries to one PurchaseEntry, which does the
 * refreshing, saving and file importing. Button, key and drag-drop handlers only collect input or
 * forward to that object. ShowPurchaseInvoiceConfirmDialog summarises header fields and totals and
 * reports whether the user confirmed.
 */
using System.Data;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm:Form
{
    /// <summary>
    /// Returns without opening anything unless all four permission checks pass; evaluation stops at
    /// the first one that fails. A non-null draft changes the window titles and preloads supplier,
    /// number, date, payment type and lines, and history opens the saved-purchases view once the
    /// window appears.
    /// </summary>
    void OpenPurchaseInvoice(bool history=false, PurchaseInvoiceDraft? draft=null)
    {
        // Tedarikçi alış faturası.
        if(!RequirePermission("PURCHASE_INVOICE","Alış faturası")||
           !RequirePermission("CARİ","Alış faturası")||
           !RequirePermission("STOCK","Alış faturası")||
           !RequirePermission("COLLECTION","Tedarikçi borcu"))
            return;

        static Label Caption(string value)=>new(){Text=value,Height=23,Dock=DockStyle.Top,ForeColor=Color.FromArgb(20,55,98),Font=new(UiFonts.Family,9.5f,FontStyle.Bold)};
        // Wraps an input in a fixed 68-pixel white card with its caption on top and the input
        // forced to 34 pixels at the bottom, so every field in a row lines up.
        static Panel Field(string label,Control input,int width)
        {
            var p=new Panel{Width=width,Height=68,Margin=new(6),BackColor=Color.White,Padding=new(6,2,6,2)};
            input.Dock=DockStyle.Bottom;input.Height=34;
            p.Controls.Add(input);p.Controls.Add(Caption(label));
            return p;
        }
        // Makes a click or focus select the whole value, so typing replaces the number instead of
        // editing digits inside it; the handlers go on both the numeric control and its inner
        // text-box children.
        void WireSelectAll(NumericUpDown numeric)
        {
            NumericEntryUx.SelectOnEnter(numeric);
            numeric.MouseUp+=(_,_)=>SelectNumericText(numeric);
            foreach(Control child in numeric.Controls)
                if(child is TextBoxBase edit)
                {
                    // Sayıyı yanlışlıkla değiştirmemek için tıklamada sayının tamamı seçilir.
                    edit.MouseUp+=(_,_)=>edit.SelectAll();
                    edit.GotFocus+=(_,_)=>edit.SelectAll();
                }
        }
        using var f=new Form();
        f.Text=draft==null?"RALRANOR Cari | Tedarikçi Alış Faturaları":"RALRANOR Cari | Alış Faturası Düzeltme Taslağı";
        f.StartPosition=FormStartPosition.CenterParent;f.Size=new(1120,820);f.MinimumSize=new(920,670);
        f.BackColor=Color.FromArgb(237,244,252);f.Font=new(UiFonts.Family,10F);f.AutoScaleMode=AutoScaleMode.Dpi;

        // Rows top to bottom are 55 title, 112 supplier fields, 100 product entry, 58 file drop,
        // the line grid taking all remaining height, and 77 footer; the grid is the only row that
        // grows when the window is resized.
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new(14),Margin=Padding.Empty};
        layout.RowStyles.Add(new(SizeType.Absolute,55));
        // i.23.1: ek dosya paneli ayrı satırda; 6 satır kendi alanını alır.
        layout.RowStyles.Add(new(SizeType.Absolute,112));
        layout.RowStyles.Add(new(SizeType.Absolute,100));
        layout.RowStyles.Add(new(SizeType.Absolute,58));
        layout.RowStyles.Add(new(SizeType.Percent,100));
        layout.RowStyles.Add(new(SizeType.Absolute,77));
        f.Controls.Add(layout);
        var title=Txt(draft==null?"Alış Faturası Girişi  •  Ürünler otomatik stoğa aktarılır":"Alış Faturası Düzeltme Taslağı  •  Güvenli kopya üzerinde çalışıyorsunuz",17,true,Color.White);title.Dock=DockStyle.Fill;
        var titlePanel=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(16,47,90),Padding=new(18,4,18,4)};titlePanel.Controls.Add(title);
        layout.Controls.Add(titlePanel,0,0);

        // Editable with list-based autocomplete, so typed text may match no item; SelectedItem is
        // then not a PurchasePick.
        var suppliers=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown,Width=310,AutoCompleteMode=AutoCompleteMode.SuggestAppend,AutoCompleteSource=AutoCompleteSource.ListItems,IntegralHeight=false,MaxDropDownItems=12};
        var number=new TextBox{PlaceholderText="Tedarikçi fatura numarası",Width=195};
        var date=new DateTimePicker{Format=DateTimePickerFormat.Short,Width=125};
        var payment=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=150};
        payment.Items.AddRange(new object[]{"Vadeli (borç oluşur)","Peşin (kasadan ödeme)"});payment.SelectedIndex=0;
        var supplierPanel=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=true,BackColor=Color.White,Padding=new(8,12,8,6),Margin=new(0,7,0,6)};
        supplierPanel.Controls.Add(Field("Tedarikçi Ara",suppliers,330));supplierPanel.Controls.Add(Field("Fatura No",number,225));supplierPanel.Controls.Add(Field("Fatura Tarihi",date,160));supplierPanel.Controls.Add(Field("Ödeme Türü",payment,214));
        layout.Controls.Add(supplierPanel,0,1);

        var product=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown,Width=270,AutoCompleteMode=AutoCompleteMode.SuggestAppend,AutoCompleteSource=AutoCompleteSource.ListItems,IntegralHeight=false,MaxDropDownItems=14};
        // i.24.35: Alış miktarı ondalıklı — kg/litre/metre/ton birimlerinde
        // veriselim "1,5 kg" gibi satır açabilmeli.
        var quantity=new NumericUpDown{Minimum=0.001m,Maximum=99999999,DecimalPlaces=3,Value=1,ThousandsSeparator=true,Width=105};
        var unitPrice=new NumericUpDown{Minimum=0,Maximum=999999999,DecimalPlaces=2,ThousandsSeparator=true,Width=140};
        // Offers only the rates 0, 1, 10 and 20 as strings, defaulting to 20; the add-line handler
        // parses the selected string back into a byte.
        var vat=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=82};vat.Items.AddRange(new object[]{"0","1","10","20"});vat.SelectedItem="20";
        var linesGrid=Grid();GridTheme(linesGrid);linesGrid.ReadOnly=true;linesGrid.AutoGenerateColumns=true;
        linesGrid.RowHeadersVisible=false;linesGrid.AllowUserToAddRows=false;linesGrid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        var sum=new Label{Text="Toplam: 0,00 ₺",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new(UiFonts.Family,16F,FontStyle.Bold),ForeColor=Blue};
        // The one list of invoice lines: the add and remove handlers, the draft preload and
        // PurchaseEntry all work on this same instance, so a change made anywhere is seen
        // everywhere.
        var lines=new List<PurchaseInvoices.Line>();
        // İ.16.1: ürün adı arama + isim/barkod — satır eklerken Kasada olduğu gibi ad/barkod
        var nameLookup=new Dictionary<long,string>();
        // Barcode and name keys ignore case, so "abc123" and "ABC123" resolve to the same product
        // id.
        var barcodeLookup=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
        var productNameLookup=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
        // Receives the very controls and collections created above rather than copies, so entry
        // methods read the current field values when they run.
        var entry=new PurchaseEntry{mainForm=this,form=f,suppliers=suppliers,number=number,date=date,payment=payment,product=product,quantity=quantity,unitPrice=unitPrice,vat=vat,linesGrid=linesGrid,sum=sum,items=lines,nameLookup=nameLookup,barcodeLookup=barcodeLookup,productNameLookup=productNameLookup};
        var addLine=Action("+ Ürün Ekle",Blue,(_,_)=>
        {
            // Ignores the click when the combo text matches no listed product, the id is not
            // positive, the quantity is not above zero or the price is negative.
            if(product.SelectedItem is not PurchasePick pick||pick.Id<=0||quantity.Value<=0||unitPrice.Value<0)return;
            // Quantity goes to thousandths and price to kuruş, rounded away from zero: 1.5 becomes
            // 1500 and 12.35 becomes 1235. The VAT rate is
            // parsed from the list ("0", "1", "10" or "20") and falls back to 20 when nothing is
            // selected.
            lines.Add(new(pick.Id,(long)decimal.Round(quantity.Value*1000,MidpointRounding.AwayFromZero),(long)decimal.Round(unitPrice.Value*100,MidpointRounding.AwayFromZero),byte.Parse(vat.SelectedItem?.ToString()??"20")));
            RefreshPurchaseInvoiceLines();
        },145);
        // Removes the line at the grid's current row index, relying on the grid rows following the
        // order of lines; with no current row or an out-of-range index nothing is removed, but the
        // view is still refreshed.
        var removeLine=Action("Seçileni Sil",Red,(_,_)=>
        {
            if(linesGrid.CurrentRow?.Index is int index&&index>=0&&index<lines.Count)lines.RemoveAt(index);
            RefreshPurchaseInvoiceLines();
        },130);
        var productPanel=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=true,BackColor=Color.White,Padding=new(8,7,8,5),Margin=new(0,0,0,6)};
        productPanel.Controls.Add(Field("Ürün / Barkod Ara",product,293));productPanel.Controls.Add(Field("Miktar",quantity,119));productPanel.Controls.Add(Field("Birim Alış (KDV hariç ₺)",unitPrice,198));productPanel.Controls.Add(Field("KDV %",vat,100));
        addLine.Margin=new(8,25,2,2);removeLine.Margin=new(6,25,2,2);productPanel.Controls.Add(addLine);productPanel.Controls.Add(removeLine);
        layout.Controls.Add(productPanel,0,2);

        // i.23.1: Sürükle-bırak artık satır editörünün üzerine bindirilmiyor;
        // ayrı dosya paneli var — her iki bölge de DragEnter/DragDrop alır.
        var attachDrop=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(229,240,254),AllowDrop=true,Padding=new(12,4,12,4),Margin=new(0,0,0,5)};
        var pickFile=Action("PDF / XML Dosya Seç",Ink,(_,_)=>
        {
            using var dialog=new OpenFileDialog{Filter="Fatura dosyaları|*.xml;*.pdf",Title="Alış faturası dosyası seçin",Multiselect=false};
            if(dialog.ShowDialog(this)==DialogResult.OK)LoadSupplierInvoiceFile(dialog.FileName);
        },190);
        pickFile.Dock=DockStyle.Right;
        // The label fills the drop panel and therefore receives drops made over it, so it needs
        // the same DragEnter and DragDrop handlers as the panel.
        var dropLabel=new Label{Text="PDF / UBL-TR XML faturayı buraya sürükle-bırak  •  Önizleme ve onay gerekir",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Ink,Font=new(UiFonts.Family,9.5f,FontStyle.Bold)};
        attachDrop.Controls.Add(dropLabel);attachDrop.Controls.Add(pickFile);
        // Shows the copy cursor only when the dragged data carries file paths; anything else is
        // refused.
        attachDrop.DragEnter+=(_,e)=>e.Effect=e.Data?.GetDataPresent(DataFormats.FileDrop)==true?DragDropEffects.Copy:DragDropEffects.None;
        attachDrop.DragDrop+=(_,e)=>
        {
            // Only the first dropped path is imported, and a drop with no file list does nothing.
            var file=(e.Data?.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault();
            if(file!=null)LoadSupplierInvoiceFile(file);
        };
        dropLabel.AllowDrop=true;
        dropLabel.DragEnter+=(_,e)=>e.Effect=e.Data?.GetDataPresent(DataFormats.FileDrop)==true?DragDropEffects.Copy:DragDropEffects.None;
        dropLabel.DragDrop+=(_,e)=>
        {
            var file=(e.Data?.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault();
            if(file!=null)LoadSupplierInvoiceFile(file);
        };
        layout.Controls.Add(attachDrop,0,3);

        // The footer controls are docked in reverse of the order they are added, so the save
        // button takes the right edge, the history button sits to its left, and the total fills
        // the rest.
        var gridPanel=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new(7),Margin=Padding.Empty};gridPanel.Controls.Add(linesGrid);layout.Controls.Add(gridPanel,0,4);
        var footer=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new(0,7,0,0),Padding=new(14,9,14,9)};
        var save=Action("✓ Faturayı Onayla ve Stoğa İşle",Green,(_,_)=>SavePurchaseInvoiceFromForm(),270);
        save.Dock=DockStyle.Right;
        var hist=Action("Kayıtlı Alışlar",Ink,(_,_)=>RefreshDecisionData(),165);
        hist.Dock=DockStyle.Right;
        footer.Controls.Add(sum);footer.Controls.Add(hist);footer.Controls.Add(save);layout.Controls.Add(footer,0,5);

        // Lists only accounts whose type row is TEDARIKCI or HER_IKISI, sorted by name, as
        // PurchasePick items carrying the account id.
        foreach(DataRow row in Db.Query("SELECT c.id,c.ad FROM cariler c JOIN ralranor_cari_turleri t ON t.cari_id=c.id\n                WHERE t.tur IN ('TEDARIKCI','HER_IKISI') ORDER BY c.ad").Rows)
            suppliers.Items.Add(new PurchasePick(Convert.ToInt64(row["id"]),row["ad"].ToString()??""));
        // Preselection order is the draft's supplier id first, then the id held in selectedId, and
        // the first supplier in the list as a fallback.
        if(draft?.SupplierId is long selectedSupplier)
        {
            for(var i=0;i<suppliers.Items.Count;i++)
                if(((PurchasePick)suppliers.Items[i]).Id==selectedSupplier){suppliers.SelectedIndex=i;break;}
        }
        else if(selectedId is int selectedListedSupplier)
        {
            for(var i=0;i<suppliers.Items.Count;i++)
                if(((PurchasePick)suppliers.Items[i]).Id==selectedListedSupplier){suppliers.SelectedIndex=i;break;}
        }
        if(suppliers.SelectedIndex<0&&suppliers.Items.Count>0)suppliers.SelectedIndex=0;
        // Because the previous line selects the first supplier whenever any exists, the draft's
        // supplier name is written as free text only when the supplier list is empty.
        if(draft!=null&&suppliers.SelectedIndex<0&&draft.SupplierName.Length>0)suppliers.Text=draft.SupplierName;
        // Only active products are loaded; the same table is kept and searched again later to fill
        // in a purchase price when the product changes.
        var productDt=Db.Query("SELECT id,ad,barkod,alis_kurus FROM urunler WHERE aktif=1 ORDER BY ad");
        foreach(DataRow row in productDt.Rows)
        {
            var id=Convert.ToInt64(row["id"]);
            var name=row["ad"]?.ToString()??"";
            var barcode=row["barkod"]?.ToString()??"";
            // A product with name "Su" and barcode "8690001" appears as "Su  ·  8690001"; without
            // a barcode it appears as the bare name.
            var display=string.IsNullOrWhiteSpace(barcode)?name:name+"  ·  "+barcode;
            nameLookup[id]=display;
            // When two products share a barcode or a name, the first one in name order keeps the
            // key and later ones are reachable only through the list.
            if(!string.IsNullOrWhiteSpace(barcode)&&!barcodeLookup.ContainsKey(barcode))barcodeLookup[barcode]=id;
            if(!string.IsNullOrWhiteSpace(name)&&!productNameLookup.ContainsKey(name))productNameLookup[name]=id;
            product.Items.Add(new PurchasePick(id,display));
        }
        if(product.Items.Count>0)product.SelectedIndex=0;
        product.SelectedIndexChanged+=(_,_)=>
        {
            if(product.SelectedItem is not PurchasePick pick||pick.Id<=0)return;
            foreach(DataRow row in productDt.Rows)
                if(Convert.ToInt64(row["id"])==pick.Id){unitPrice.Value=decimal.Round(Convert.ToInt64(row["alis_kurus"])/100m,2);break;}
        };
        if(product.Items.Count>0)product.SelectedIndex=0;
        if(draft!=null)
        {
            // Payment index 1 (cash) is chosen when PaidCash is true or null, and index 0 (on
            // account) only when it is false.
            number.Text=draft.InvoiceNumber;date.Value=draft.InvoiceDate;payment.SelectedIndex=draft.PaidCash!=false?1:0;
            lines.AddRange(draft.Lines);
        }
        WireSelectAll(quantity);WireSelectAll(unitPrice);
        number.Enter+=(_,_)=>number.SelectAll();number.MouseUp+=(_,_)=>number.SelectAll();
        suppliers.Enter+=(_,_)=>suppliers.SelectAll();product.Enter+=(_,_)=>product.SelectAll();
        suppliers.KeyDown+=entry.OnSupplierKeyDown;
        product.KeyDown+=entry.OnProductKeyDown;
        // Enter in the quantity, price or VAT field adds the line, and suppressing the key press
        // keeps the Enter from reaching the control.
        quantity.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){addLine.PerformClick();e.SuppressKeyPress=true;}};
        unitPrice.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){addLine.PerformClick();e.SuppressKeyPress=true;}};
        vat.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){addLine.PerformClick();e.SuppressKeyPress=true;}};
        // Attaching to Shown makes the history view open only after this window is on screen.
        if(history)f.Shown+=(_,_)=>RefreshDecisionData();
        // Draws the grid and total once before showing, so preloaded draft lines and the starting
        // total appear immediately.
        RefreshPurchaseInvoiceLines();
        ShowOnPrimaryMonitor(f);
        // These local functions are reached only through the handlers above, which run while the
        // window is shown, and each forwards to the shared PurchaseEntry or the history view.
        void SavePurchaseInvoiceFromForm()=>entry.SaveInvoice();
        void RefreshPurchaseInvoiceLines()=>entry.RefreshLines();
        void LoadSupplierInvoiceFile(string file)=>entry.ImportDocument(file);
        void RefreshDecisionData()=>ShowPurchaseHistory(f);
    }

    /// <summary>
    /// Returns true only when the confirm button closes the dialog; Vazgeç, Escape or closing the
    /// window all give false.
    /// </summary>
    bool ShowPurchaseInvoiceConfirmDialog(IWin32Window owner,string supplierName,string invoiceNumber,DateTime invoiceDate,bool paidCash,PurchaseInvoices.Totals totals,int lineCount)
    {
        using var dialog=new Form();
        dialog.Text="RALRANOR Cari | Alış Faturası Onayı";
        dialog.StartPosition=FormStartPosition.CenterParent;dialog.ClientSize=new(610,390);
        dialog.FormBorderStyle=FormBorderStyle.FixedDialog;dialog.MaximizeBox=false;dialog.MinimizeBox=false;dialog.ShowInTaskbar=false;
        dialog.BackColor=Color.FromArgb(245,249,255);dialog.Font=new(UiFonts.Family,10F);dialog.AutoScaleMode=AutoScaleMode.Dpi;

        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Padding=new(16)};
        layout.RowStyles.Add(new(SizeType.Absolute,68));
        layout.RowStyles.Add(new(SizeType.Absolute,150));
        layout.RowStyles.Add(new(SizeType.Percent,100));
        layout.RowStyles.Add(new(SizeType.Absolute,58));
        dialog.Controls.Add(layout);

        var header=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(16,47,90),Padding=new(18,10,18,10)};
        header.Controls.Add(new Label{Text="ALIŞ FATURASI ONAYI",Dock=DockStyle.Fill,ForeColor=Color.White,Font=new(UiFonts.Family,18F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft});
        layout.Controls.Add(header,0,0);

        var card=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.White,Padding=new(18,14,18,10)};
        // RowCount++ returns the old count as the new row's index, so each call appends a 26-pixel
        // label and value pair below the previous one, starting from index 0.
        void Row(string label,string value)
        {
            var index=card.RowCount++;
            card.RowStyles.Add(new(SizeType.Absolute,26));
            card.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,ForeColor=Ink,Font=new(UiFonts.Family,10F,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft},0,index);
            card.Controls.Add(new Label{Text=value,Dock=DockStyle.Fill,ForeColor=Color.FromArgb(38,58,89),Font=new(UiFonts.Family,10.5f,FontStyle.Regular),TextAlign=ContentAlignment.MiddleLeft},1,index);
        }
        card.ColumnStyles.Add(new(SizeType.Absolute,180));
        card.ColumnStyles.Add(new(SizeType.Percent,100));
        Row("Tedarikçi",supplierName);
        // A blank or whitespace-only invoice number is shown as "(boş)" so that row never appears
        // empty.
        Row("Fatura No",string.IsNullOrWhiteSpace(invoiceNumber)?"(boş)":invoiceNumber);
        Row("Fatura Tarihi",invoiceDate.ToString("dd.MM.yyyy"));
        // N0 formats the count with the current culture's group separators and no decimals.
        Row("Satır Sayısı",lineCount.ToString("N0"));
        Row("Ödeme Türü",paidCash?"Peşin (kasadan çıkış oluşacak)":"Vadeli (tedarikçi cari borcu oluşacak)");
        layout.Controls.Add(card,0,1);

        var summary=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(233,243,255),Padding=new(18,14,18,12)};
        summary.Controls.Add(new Label{Dock=DockStyle.Fill,ForeColor=Color.FromArgb(18,65,128),Font=new(UiFonts.Family,11F,FontStyle.Bold),
            Text=$"Net: {Money(totals.Net)}     KDV: {Money(totals.Vat)}     Genel Toplam: {Money(totals.Gross)}\n\n"+"Onaydan sonra stok girişleri ve cari hareketleri tek işlemde birlikte kaydedilecektir.",
            TextAlign=ContentAlignment.MiddleLeft});
        layout.Controls.Add(summary,0,2);

        // With right-to-left flow the first button added, confirm, sits at the far right and
        // cancel sits to its left.
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
        var confirm=new Button{Text="✓ Onayla",Width=160,Height=40,BackColor=Green,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.Yes};
        var cancel=new Button{Text="Vazgeç",Width=140,Height=40,BackColor=Color.FromArgb(113,126,154),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.No};
        confirm.FlatAppearance.BorderSize=0;cancel.FlatAppearance.BorderSize=0;
        buttons.Controls.Add(confirm);buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons,0,3);
        // Enter triggers confirm and Escape triggers cancel; each button's DialogResult closes the
        // modal dialog with that value.
        dialog.AcceptButton=confirm;dialog.CancelButton=cancel;
        return dialog.ShowDialog(owner)==DialogResult.Yes;
    }
}
