/*
 * Builds the sales screen of the main form. It has a header for barcode entry, name search, the
 * product chooser and parking a sale. Its left area holds paged quick-product (PLU) buttons with a
 * category filter, and its right area holds the basket grid, totals, payment buttons and
 * basket-action buttons. BuildSalesPanel creates and wires this layout, stores some inner panels
 * and buttons in form fields, hooks form-wide function-key shortcuts and leaves product and basket
 * loading to the form's Load event. The helpers below convert decimals to whole cents and
 * thousandths, rebuild the category list while keeping the user's choice, and refresh stock
 * statistics from the database.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm:Form
{
 TableLayoutPanel BuildSalesPanel()
 {
  // Each of these three events asks for a PLU reflow, so the buttons are laid out again when the
  // bar changes size, becomes visible or first gets its window handle.
  pluBar.Resize+=(_,__)=>QueuePluReflow();
  pluBar.VisibleChanged+=(_,__)=>QueuePluReflow();
  pluBar.HandleCreated+=(_,__)=>QueuePluReflow();
  ConfigureSalesGrids();
  // The header gets a fixed 72 px row, and the body takes all the remaining height.
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new Padding(10),Margin=Padding.Empty,BackColor=Color.FromArgb(237,244,252)};
  root.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
  root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1,BackColor=Color.White,Padding=new Padding(8),Margin=new Padding(3,0,3,7)};
  // The barcode and search boxes split 58/42 the width left after the fixed 82 px and 72 px
  // columns, which hold the 77 px "Ürün Seç" button and the 66 px "Park Et" button.
  header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,58));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,42));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,82));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,72));
  // The "3*BARKOD" hint matches the quantity-prefix handling in the KeyDown and TextChanged
  // handlers further down.
  barcodeInput.Dock=DockStyle.Fill;barcodeInput.Margin=new Padding(4,6,7,5);barcodeInput.Font=new(UiFonts.Family,18,FontStyle.Bold);barcodeInput.PlaceholderText="BARKOD OKUT / 3*BARKOD";
  productSearch.Dock=DockStyle.Fill;productSearch.Margin=new Padding(4,8,7,7);productSearch.Font=new(UiFonts.Family,12);productSearch.PlaceholderText="Ürün adıyla ara...";
  var barcodeWithKey=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty,Padding=Padding.Empty,BackColor=Color.White};
  barcodeWithKey.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));barcodeWithKey.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,46));
  // The button sits in the fixed 46 px column anchored top-right, and TabStop is false so Tab
  // skips it. It opens the touch keypad for the barcode box with false, whereas the search keypad
  // passes true.
  var barcodeKeyButton=new Button{Text="⌨",AccessibleName="Barkod tuş takımını aç",AccessibleDescription="İsteğe bağlı dokunmatik barkod tuş takımı",Dock=DockStyle.None,Anchor=AnchorStyles.Top|AnchorStyles.Right,Size=new(40,38),Margin=new Padding(1,2,3,0),BackColor=Color.FromArgb(226,239,255),ForeColor=Color.FromArgb(16,67,137),Font=new("Segoe UI Symbol",16,FontStyle.Bold),FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,TabStop=false};barcodeKeyButton.FlatAppearance.BorderColor=Color.FromArgb(188,210,238);barcodeKeyButton.Click+=(_,__)=>ShowSalesTouchKeypad(barcodeInput,false);
  barcodeWithKey.Controls.Add(barcodeInput,0,0);barcodeWithKey.Controls.Add(barcodeKeyButton,1,0);
  var searchWithKey=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty,Padding=Padding.Empty,BackColor=Color.White};
  searchWithKey.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));searchWithKey.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,46));
  var searchKeyButton=new Button{Text="⌨",AccessibleName="Ürün arama tuş takımını aç",AccessibleDescription="İsteğe bağlı dokunmatik ürün arama klavyesi",Anchor=AnchorStyles.Top|AnchorStyles.Right,Size=new(40,38),Margin=new Padding(1,2,3,0),BackColor=Color.FromArgb(226,239,255),ForeColor=Color.FromArgb(16,67,137),FlatStyle=FlatStyle.Flat,Font=new("Segoe UI Symbol",16,FontStyle.Bold),Cursor=Cursors.Hand,TabStop=false};searchKeyButton.FlatAppearance.BorderColor=Color.FromArgb(188,210,238);searchKeyButton.Click+=(_,__)=>ShowSalesTouchKeypad(productSearch,true);
  searchWithKey.Controls.Add(productSearch,0,0);searchWithKey.Controls.Add(searchKeyButton,1,0);
  // Dock is reset to None with a top-right anchor, so the button keeps its 77x42 size instead of
  // stretching to fill its column.
  var searchButton=Action("Ürün Seç",Ink,(_,__)=>OpenProductChooser(),77);searchButton.Dock=DockStyle.None;searchButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;searchButton.Size=new Size(77,42);searchButton.Margin=new Padding(2,8,2,0);searchButton.Font=new Font(UiFonts.Family,8,FontStyle.Bold);
  header.Controls.Add(barcodeWithKey,0,0);header.Controls.Add(searchWithKey,1,0);header.Controls.Add(searchButton,2,0);
  var parkButton=Action("Park Et",Color.FromArgb(255,111,0),(_,__)=>ParkCurrentBasket(),66);parkButton.Dock=DockStyle.None;parkButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;parkButton.Size=new Size(66,42);parkButton.Margin=new Padding(2,8,2,0);parkButton.Font=new Font(UiFonts.Family,8,FontStyle.Bold);
  var parkingMenu=new ContextMenuStrip();parkingMenu.Items.Add("Parkları Aç / Geri Çağır",null,(_,__)=>OpenParkedSales());
  // Keeping the park button in parkCountButton lets UpdateParkCount change it later, and calling
  // it now sets it up before the first parked sale. Right-clicking the button opens the
  // parked-sales list.
  parkButton.ContextMenuStrip=parkingMenu;parkCountButton=parkButton;UpdateParkCount();
  header.Controls.Add(parkButton,3,0);
  root.Controls.Add(header,0,0);
  var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};
  body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,59));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,41));
  root.Controls.Add(body,0,1);
  salesBodyLayout=body;
  var products=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,BackColor=Color.White,Padding=new Padding(9),Margin=new Padding(3,2,6,3)};
  // The product area has a 42 px title row, a 51 px category and paging row, and the PLU bar
  // filling the rest.
  products.RowStyles.Add(new RowStyle(SizeType.Absolute,42));products.RowStyles.Add(new RowStyle(SizeType.Absolute,51));products.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  products.Controls.Add(new Label{Text="▦  FOTOĞRAFLI HIZLI ÜRÜNLER",Dock=DockStyle.Fill,ForeColor=Ink,Font=new(UiFonts.Family,12,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft},0,0);
  var pluHeader=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1};
  pluHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,205));pluHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));pluHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,148));
  pluCategories.Dock=DockStyle.Fill;pluCategories.Margin=new Padding(1,6,9,6);pluHeader.Controls.Add(pluCategories,0,0);
  fastHint.Text="  ÜRÜNE DOKUN → SEPETE EKLE";pluHeader.Controls.Add(fastHint,1,0);
  var pluNav=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty};
  // Previous only steps back while the page index is above zero, so it never goes negative. Next
  // increments with no upper limit in this handler.
  pluPrevious.Click+=(_,__)=>{if(pluPageIndex>0){pluPageIndex--;LoadPluButtons();}};pluNext.Click+=(_,__)=>{pluPageIndex++;LoadPluButtons();};
  pluNav.Controls.Add(pluPrevious);pluNav.Controls.Add(pluPageLabel);pluNav.Controls.Add(pluNext);
  pluHeader.Controls.Add(pluNav,2,0);
  products.Controls.Add(pluHeader,0,1);
  products.Controls.Add(pluBar,0,2);
  body.Controls.Add(products,0,0);
  salesPluArea=products;

  var cart=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,BackColor=Color.White,Margin=new Padding(5,2,3,3),Padding=new Padding(10)};
  // The 226 px bottom row holds the totals block, whose rows add up to 38+62+61+48 = 209 px plus
  // 14 px of vertical padding, 223 px in total.
  cart.RowStyles.Add(new RowStyle(SizeType.Absolute,43));cart.RowStyles.Add(new RowStyle(SizeType.Percent,100));cart.RowStyles.Add(new RowStyle(SizeType.Absolute,226));
  cart.Controls.Add(new Label{Text="🛒  SATIŞ SEPETİ",Dock=DockStyle.Fill,ForeColor=Ink,Font=new(UiFonts.Family,12,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft},0,0);
  basketGrid.Dock=DockStyle.Fill;basketGrid.Margin=new Padding(0,0,0,5);GridTheme(basketGrid);basketGrid.RowTemplate.Height=46;
  var basketMenu=new ContextMenuStrip();basketMenu.Items.Add("Seçili satıra iskonto (% / birim tutar)",null,(_,__)=>ApplySelectedLineDiscount());basketGrid.ContextMenuStrip=basketMenu;
  // A right-click moves the current cell to the "Ürün" cell of the clicked row, so the discount
  // menu acts on that row. Header clicks (row -1) and grid rows past the end of basket are
  // ignored.
  basketGrid.CellMouseDown+=(_,e)=>{if(e.Button==MouseButtons.Right&&e.RowIndex>=0&&e.RowIndex<basket.Count)basketGrid.CurrentCell=basketGrid.Rows[e.RowIndex].Cells["Ürün"];};
  // A click in the "Kaldir" column removes that basket line and a click in "Adet" edits its
  // quantity. Header clicks, row-header clicks (column -1) and rows outside basket do nothing.
  basketGrid.CellClick+=(_,e)=>{if(e.RowIndex<0||e.RowIndex>=basket.Count||e.ColumnIndex<0)return;var column=basketGrid.Columns[e.ColumnIndex].Name;if(column=="Kaldir")RemoveBasketRow(e.RowIndex);else if(column=="Adet")ChangeBasketQuantity(e.RowIndex);};
  cart.Controls.Add(basketGrid,0,1);
  var total=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,BackColor=Color.FromArgb(248,250,255),Padding=new Padding(7),Margin=Padding.Empty};total.RowStyles.Add(new RowStyle(SizeType.Absolute,38));total.RowStyles.Add(new RowStyle(SizeType.Absolute,62));total.RowStyles.Add(new RowStyle(SizeType.Absolute,61));total.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
  var vatRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1};vatRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,23));vatRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,27));vatRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,23));vatRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,27));vatRow.Controls.Add(new Label{Text="KDV HARİÇ",Dock=DockStyle.Fill,Font=new(UiFonts.Family,8,FontStyle.Bold),ForeColor=Ink,TextAlign=ContentAlignment.MiddleRight},0,0);saleSubtotal.Font=new(UiFonts.Family,10,FontStyle.Bold);vatRow.Controls.Add(saleSubtotal,1,0);vatRow.Controls.Add(new Label{Text="TOPLAM KDV",Dock=DockStyle.Fill,Font=new(UiFonts.Family,8,FontStyle.Bold),ForeColor=Orange,TextAlign=ContentAlignment.MiddleRight},2,0);saleVatTotal.Font=new(UiFonts.Family,10,FontStyle.Bold);vatRow.Controls.Add(saleVatTotal,3,0);total.Controls.Add(vatRow,0,0);
  var totalRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,BackColor=Color.FromArgb(226,239,255),Padding=new Padding(11,3,11,3)};totalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,42));totalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,58));totalRow.Controls.Add(new Label{Text="GENEL TOPLAM",Dock=DockStyle.Fill,Font=new(UiFonts.Family,12,FontStyle.Bold),ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},0,0);saleTotal.Font=new(UiFonts.Family,21,FontStyle.Bold);totalRow.Controls.Add(saleTotal,1,0);total.Controls.Add(totalRow,0,1);
  // Five equal 20% columns, one for each button in pays.
  var pay=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5,RowCount=1};for(int i=0;i<5;i++)pay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
  // Each payment button calls Sell with its own method code (NAKIT, KART, PARCALI, VERESIYE). The
  // fifth button only opens the price lookup.
  Button[] pays={Action("₺ Nakit",Green,(_,__)=>Sell("NAKIT"),105),Action("▣ Kart",Blue,(_,__)=>Sell("KART"),105),Action("◧ Parçalı",Color.FromArgb(106,73,195),(_,__)=>Sell("PARCALI"),105),Action("✎ Veresiye",Orange,(_,__)=>Sell("VERESIYE"),105),Action("⌕ Fiyat Gör",Ink,(_,__)=>ShowPriceLookup(),105)};
  for(int i=0;i<pays.Length;i++){pays[i].Dock=DockStyle.Fill;pays[i].Margin=new Padding(2,4,2,4);pays[i].Font=new(UiFonts.Family,9,FontStyle.Bold);pay.Controls.Add(pays[i],i,0);}
  total.Controls.Add(pay,0,2);
  var act=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1,Margin=Padding.Empty,Padding=Padding.Empty};for(int i=0;i<4;i++)act.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));act.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  // "Adet Belirle" calls ChangeBasketQuantity with null, whereas a click in the grid's Adet column
  // passes the clicked row index.
  Button[] actions={Action("Adet Belirle",Color.FromArgb(112,69,201),(_,__)=>ChangeBasketQuantity(null),105),Action("Seçili Ürünü Çıkar",Red,(_,__)=>RemoveBasket(),105),Action("Sepeti Temizle",Color.FromArgb(79,103,139),(_,__)=>ClearBasketWithConfirmation(),105),Action("% İskonto Uygula",Orange,(_,__)=>ApplyBasketDiscount(),105)};
  for(int i=0;i<actions.Length;i++){
   actions[i].Dock=DockStyle.Fill;actions[i].Margin=new Padding(2,3,2,3);actions[i].Font=new(UiFonts.Family,8,FontStyle.Bold);act.Controls.Add(actions[i],i,0);
  }
  total.Controls.Add(act,0,3);cart.Controls.Add(total,0,2);body.Controls.Add(cart,1,0);
  // Enter adds the scanned barcode, and SuppressKeyPress keeps the Enter key from reaching the
  // box. Numpad * or + turns the text typed so far into a pending quantity: typing 3 then * sets 3
  // and empties the box for the barcode. If SetPendingQuantity rejects the text, the key goes
  // through unchanged.
  barcodeInput.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;AddBarcode();}
   else if((e.KeyCode==Keys.Multiply||e.KeyCode==Keys.Add)&&SetPendingQuantity(barcodeInput.Text)){barcodeInput.Clear();e.Handled=true;e.SuppressKeyPress=true;}};
  // This covers a * or + that arrives as text rather than a numpad key, for example from the main
  // keyboard or the touch keypad. "3*" is trimmed to "3" before the call, and the box is cleared
  // only if the quantity is accepted.
  barcodeInput.TextChanged+=(_,__)=>{var value=barcodeInput.Text.Trim();if(value.EndsWith('*')||value.EndsWith('+')){var quantity=value[..^1];if(SetPendingQuantity(quantity))barcodeInput.Clear();}};
  productSearch.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;OpenProductChooser();}};
  pluCategories.SelectedIndexChanged+=PluCategoryChanged;
  // With KeyPreview on, the form sees keys before the focused control does. Shortcuts apply only
  // while saleScreen exists and is visible, and only without Alt or Ctrl. F6 parks the basket and
  // Shift+F6 opens the parked sales.
  KeyPreview=true;KeyDown+=(_,e)=>{var sales=saleScreen;if(sales==null||!sales.Visible||e.Alt||e.Control)return;if(e.KeyCode==Keys.F2){e.Handled=e.SuppressKeyPress=true;barcodeInput.Focus();}
   else if(e.KeyCode==Keys.F3){e.Handled=e.SuppressKeyPress=true;OpenProductChooser();}
   else if(e.KeyCode==Keys.F4){e.Handled=e.SuppressKeyPress=true;productSearch.Focus();productSearch.SelectAll();}
   else if(e.KeyCode==Keys.F6){e.Handled=e.SuppressKeyPress=true;if(e.Shift)OpenParkedSales();else ParkCurrentBasket();}
   else if(e.KeyCode==Keys.F7){e.Handled=e.SuppressKeyPress=true;ShowPriceLookup();}
   else if(e.KeyCode==Keys.F8){e.Handled=e.SuppressKeyPress=true;ShowSalesList(false,null);}};
  // Products and the basket load only when the form raises Load, after this layout has been built
  // and attached.
  Load+=(_,__)=>{LoadProducts();RefreshBasket();};return root;
 }
 /// <summary>
 /// Converts an amount to whole cents, rounding halves away from zero: 12.345 becomes 1234.5 and
 /// then 1235, and -12.345 becomes -1235.
 /// </summary>
 static long Cents(decimal d)=>(long)decimal.Round(d*100m,0,MidpointRounding.AwayFromZero);
 /// <summary>
 /// Converts a quantity to thousandths with the same rounding: 1.2345 becomes 1234.5 and then 1235.
 /// </summary>
 static long Quantity(decimal d)=>(long)decimal.Round(d*1000m,0,MidpointRounding.AwayFromZero);
 /// <summary>
 /// Categories are rebuilt before the buttons load, so LoadPluButtons sees the restored category
 /// selection. All three steps run through Safe.
 /// </summary>
 void LoadProducts()=>Safe(()=>{ReloadPluCategories();LoadPluButtons();RefreshStockStats();});
 /// <summary>
 /// Stock value is thousandths of stock times purchase price in cents, divided by 1000, which gives
 /// cents: 2500 (2.5 units) at 400 gives 1000 cents. COALESCE returns 0 when there are no active
 /// products.
 /// </summary>
 void RefreshStockStats(){var r=Db.Query("SELECT COUNT(*), COALESCE(SUM(stok_milli * alis_kurus / 1000),0) FROM urunler WHERE aktif=1");statProducts.Text=Convert.ToString(r.Rows[0][0])??"0";statStockValue.Text=Money(Convert.ToInt64(r.Rows[0][1]));}
 /// <summary>
 /// The handler is detached while the items are rebuilt, so clearing the list and restoring the
 /// selection do not reset paging or reload buttons. The previous choice is found again by its
 /// text, and if it is gone, index 0, the all-products entry, is selected.
 /// </summary>
 void ReloadPluCategories()
 {var previous=pluCategories.SelectedItem?.ToString()??"Tüm PLU ürünleri";DataTable values=Db.Query("SELECT ad FROM stok_kategorileri ORDER BY ad");pluCategories.SelectedIndexChanged-=PluCategoryChanged;pluCategories.Items.Clear();pluCategories.Items.Add("Tüm PLU ürünleri");foreach(DataRow row in values.Rows)pluCategories.Items.Add(row["ad"].ToString()!);int index=pluCategories.Items.IndexOf(previous);pluCategories.SelectedIndex=index<0?0:index;pluCategories.SelectedIndexChanged+=PluCategoryChanged;}
 /// <summary>
 /// A new category starts from page 0, because the old page index may be past the end of the new
 /// list.
 /// </summary>
 void PluCategoryChanged(object?sender,EventArgs e){pluPageIndex=0;LoadPluButtons();}
}
