/*
 * Event handlers and helpers for the stock screen and several modal dialogs of the main form.
 * StockListState paints and formats the stock grid. Its row actions call an owner method and then
 * Reload, which rebuilds the grid from the search text, the low-stock checkbox and the category
 * picker each time. StockPageState fills the summary labels and the preview panel, and switches
 * the toolbar between one and two rows. The parked-sales, split-payment and refund states change
 * the owner's basket, work out cash and card amounts, and turn grid input into refund lines before
 * calling SalesRefund.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace RALRANOR.Veresiye
{
 public sealed partial class MainForm:Form
 {
  private sealed partial class StockListState
  {
   /// <summary>
   /// The tooltip shows the cell's full text. Header cells have index -1 and are skipped, and a
   /// null value gives an empty tooltip.
   /// </summary>
   internal void ShowCellToolTip(object? a,DataGridViewCellToolTipTextNeededEventArgs e){
    if(e.RowIndex>=0&&e.ColumnIndex>=0){
     e.ToolTipText=grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString()??"";
    }
   }
   /// <summary>
   /// The row background comes from its category. A saved ARGB integer setting for that category
   /// wins; otherwise a hash of the name picks one of four pastel colors, so equal categories
   /// always get the same color.
   /// </summary>
   internal void PaintCategoryRow(object? a,DataGridViewRowPrePaintEventArgs e){
    if(e.RowIndex<0)return;
    DataGridViewRow row=grid.Rows[e.RowIndex];
    string category=row.Cells["Kategori"].Value?.ToString()??"";
    int hash=0;
    // The hash can overflow to a negative value, so the index below casts it to uint first.
    // Example: category "AB" gives 65*31+66=2081, and 2081%4=1, so the second palette color is
    // used. An empty category gives hash 0 and the first color.
    foreach(char ch in category)hash=hash*31+ch;
    Color[] palette={Color.FromArgb(242,248,255),Color.FromArgb(240,251,245),Color.FromArgb(255,248,237),Color.FromArgb(248,243,255)};
    // If no color is saved, the default "" fails TryParse and the palette is used.
    string saved=owner.GetSetting("kategori_renk_"+category,"");
    row.DefaultCellStyle.BackColor=int.TryParse(saved,out int argb)?Color.FromArgb(argb):palette[(uint)hash%(uint)palette.Length];
   }
   /// <summary>
   /// The bounds checks keep the Rows and Columns indexers from throwing. Any non-empty value in
   /// the "Kritik" column turns the cell text red.
   /// </summary>
   internal void FormatCriticalCell(object? a,DataGridViewCellFormattingEventArgs e){
    if(e.RowIndex>=0&&e.ColumnIndex>=0&&e.RowIndex<grid.Rows.Count&&e.ColumnIndex<grid.Columns.Count)
    {
     var s=e.CellStyle;
     if(s!=null&&grid.Columns[e.ColumnIndex].Name=="Kritik"&&grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString()?.Length>0)
      s.ForeColor=Red;
    }
   }
   /// <summary>
   /// Filtering runs in a fixed order. InventoryRows applies the search text and the low-only flag,
   /// then FilterStockCategory applies the selected category (null when nothing is picked), then
   /// InventoryDisplay shapes the table for binding. onReloaded runs after the grid is rebound.
   /// </summary>
   internal void Reload(){
    DataTable rows=FilterStockCategory(InventoryRows(query.Text,onlyLow.Checked),categoryPicker.SelectedItem?.ToString());
    grid.DataSource=InventoryDisplay(rows);
    onReloaded?.Invoke();
   }
   /// <summary>
   /// The grid reloads after the editor closes, whatever the outcome.
   /// </summary>
   internal void AddProduct(object? a,EventArgs e){owner.EditProduct(false,0);Reload();}
   /// <summary>
   /// GridId gives no value when no row is selected, so the handler does nothing.
   /// </summary>
   internal void EditSelected(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.EditProduct(true,id);Reload();}
   }
   internal void MoveSelectedStock(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.StockMovement(id);Reload();}
   }
   /// <summary>
   /// The name and sale price are read again from the database, and only for an active product. The
   /// main screen is shown only when AddToBasket returns true.
   /// </summary>
   internal void AddSelectedToBasket(object? a,EventArgs e){
    if(GridId(grid) is not int id)return;
    var r=Db.Query("SELECT ad,satis_kurus FROM urunler WHERE id=@id AND aktif=1",("@id",id));
    if(r.Rows.Count>0&&owner.AddToBasket(id,r.Rows[0]["ad"].ToString()!,Convert.ToInt64(r.Rows[0]["satis_kurus"]))) owner.ShowMainScreen(true);
   }
   /// <summary>
   /// The picker must be refilled before Reload, because Reload reads its current selection.
   /// </summary>
   internal void EditCategories(object? a,EventArgs e){owner.ManageCategories();FillCategoryPicker();Reload();}
   internal void ShowSelectedMovements(object? a,EventArgs e){
    if(GridId(grid) is int productId)owner.ShowInventoryMovementHistory(productId);
   }
   /// <summary>
   /// This report needs a specific category. "Tüm Kategoriler" (also used when nothing is selected)
   /// triggers a prompt and focuses the picker. It ignores the search text and the low-only filter
   /// by passing "" and false.
   /// </summary>
   internal void PrintSelectedCategory(object? a,EventArgs e){
    string selectedCategory=categoryPicker.SelectedItem?.ToString()??"Tüm Kategoriler";
    if(selectedCategory=="Tüm Kategoriler"){RalranorDialogs.Show(owner,"Önce yukarıdaki kategori listesinden raporlamak istediğiniz kategoriyi seçin.","Kategori Raporu",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);categoryPicker.Focus();return;}
    var rows=FilterStockCategory(InventoryRows("",false),selectedCategory);
    owner.PrintStockList(rows,selectedCategory);
   }
   internal void CompareStockCount(object? a,EventArgs e)=>owner.OpenStockCountComparison();
   internal void CompareStockCountFromExtras(object? a,EventArgs e)=>owner.OpenStockCountComparison();
   /// <summary>
   /// Builds a new menu on each click and shows it just below the button, at x = min(width-4, 12).
   /// </summary>
   internal void ShowExcelMenu(object? a,EventArgs e){
    var menu=new ContextMenuStrip();
    menu.Items.Add("Excel (.xlsx)",null,ExportFiltered);
    menu.Items.Add("Liste Yazdır",null,PrintFiltered);
    if(excelButton!=null)menu.Show(excelButton,new Point(Math.Min(excelButton.Width-4,12),excelButton.Height));
   }
   /// <summary>
   /// Export passes the category name along with the rows, while the print handlers pass null.
   /// ExportFilteredXlsx and PrintFilteredList repeat the same calls.
   /// </summary>
   internal void ExportFiltered(object? a,EventArgs e)=>owner.ExportInventoryXlsx(FilterStockCategory(InventoryRows(query.Text,onlyLow.Checked),categoryPicker.SelectedItem?.ToString()),categoryPicker.SelectedItem?.ToString());
   internal void PrintFiltered(object? a,EventArgs e)=>owner.PrintStockList(FilterStockCategory(InventoryRows(query.Text,onlyLow.Checked),categoryPicker.SelectedItem?.ToString()),null);
   /// <summary>
   /// ArchiveSelected, Deactivate and DeleteSelected all call ArchiveInventoryProduct.
   /// </summary>
   internal void ArchiveSelected(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.ArchiveInventoryProduct(id);Reload();}
   }
   internal void ShowArchived(object? a,EventArgs e){owner.ShowArchivedInventory();Reload();}
   internal void PrintFilteredList(object? a,EventArgs e)=>owner.PrintStockList(FilterStockCategory(InventoryRows(query.Text,onlyLow.Checked),categoryPicker.SelectedItem?.ToString()),null);
   internal void ExportFilteredXlsx(object? a,EventArgs e)=>owner.ExportInventoryXlsx(FilterStockCategory(InventoryRows(query.Text,onlyLow.Checked),categoryPicker.SelectedItem?.ToString()),categoryPicker.SelectedItem?.ToString());
   internal void PrintBarcodeLabel(object? a,EventArgs e){
    if(GridId(grid) is int selectedProductId){owner.ShowBarcodeLabelDialog(selectedProductId);return;}
    RalranorDialogs.Show("Önce ürün seçiniz.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);
   }
   /// <summary>
   /// GridId may be null here, and it is passed on as it is.
   /// </summary>
   internal void OpenLabelDesigner(object? a,EventArgs e)=>owner.OpenLabelDesignCenter(GridId(grid));
   internal void OpenBulkImages(object? a,EventArgs e)=>owner.OpenBulkProductImages();
   internal void OpenRestock(object? a,EventArgs e)=>owner.OpenRestockSuggestions();
   internal void OpenUnpriced(object? a,EventArgs e)=>owner.OpenUnpricedInventory();
   internal void AdjustPrices(object? a,EventArgs e)=>owner.ShowBulkPriceAdjustment();
   internal void OpenShelfLabels(object? a,EventArgs e)=>owner.OpenChangedShelfLabels();
   internal void BackToMainScreen(object? a,EventArgs e)=>owner.ShowMainScreen(false);
   internal void ShowStockExtras(object? a,EventArgs e)=>owner.ShowModernStockExtras(extras);
   internal void EditFromMenu(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.EditProduct(true,id);Reload();}
   }
   internal void AddToPlu(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.AddStockProductToPlu(id);Reload();}
   }
   internal void RemoveFromPlu(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.RemoveStockProductFromPlu(id);Reload();}
   }
   internal void Deactivate(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.ArchiveInventoryProduct(id);Reload();}
   }
   internal void Activate(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.RestoreInventoryProduct(id);Reload();}
   }
   internal void DeleteSelected(object? a,EventArgs e){
    if(GridId(grid) is int id){owner.ArchiveInventoryProduct(id);Reload();}
   }
   /// <summary>
   /// Runs when the row menu opens. The menu is cancelled when no row is selected or the product
   /// row no longer exists. Example: aktif=1 and plu=0 enable edit, deactivate, delete and
   /// add-to-PLU, but not remove-from-PLU. An inactive product enables only Activate.
   /// </summary>
   internal void UpdateRowMenu(object? a,CancelEventArgs e){
    if(GridId(grid) is not int selectedId){e.Cancel=true;return;}
    var productState=Db.Query("SELECT aktif,plu FROM urunler WHERE id=@id",("@id",selectedId));
    if(productState.Rows.Count==0){e.Cancel=true;return;}
    bool active=Convert.ToInt32(productState.Rows[0]["aktif"])==1;
    int pluNumber=Convert.ToInt32(productState.Rows[0]["plu"]);
    editMenuItem.Enabled=active;
    pluAddItem.Enabled=active&&pluNumber<=0;
    pluRemoveItem.Enabled=active&&pluNumber>0;
    inactiveItem.Enabled=active;
    activeItem.Enabled=!active;
    deleteItem.Enabled=active;
   }
   /// <summary>
   /// Selecting the clicked row first makes GridId, and so the menu handlers, act on that row.
   /// Clicks on the column header (row -1) are ignored, and clicks on the row header (column -1)
   /// leave the current cell unchanged.
   /// </summary>
   internal void SelectRowOnRightClick(object? a,DataGridViewCellMouseEventArgs e){
    if(e.Button==MouseButtons.Right&&e.RowIndex>=0){
     grid.ClearSelection();
     grid.Rows[e.RowIndex].Selected=true;
     if(e.ColumnIndex>=0)grid.CurrentCell=grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
    }
   }
   internal void DisposeRowMenu(object? a,EventArgs e)=>stockRowMenu.Dispose();
   internal void OnReloadRequested(object? a,EventArgs e)=>Reload();
   internal void OnFilterChanged(object? a,EventArgs e)=>Reload();
   internal void OnCategoryChanged(object? a,EventArgs e)=>Reload();
   /// <summary>
   /// Double-clicks on the column header have row index -1 and are ignored.
   /// </summary>
   internal void EditOnDoubleClick(object? a,DataGridViewCellEventArgs e){
    if(e.RowIndex>=0&&GridId(grid) is int id){
     owner.EditProduct(true,id);Reload();
    }
   }
  }

  private sealed class StockPageState
  {
   /// <summary>
   /// Callback invoked by RequestSummaryRefresh; nothing happens while it is null.
   /// </summary>
   public Action? refreshStockSummary;
   public Label totalLabel=null!;
   public Label availableLabel=null!;
   public Label lowLabel=null!;
   public Label emptyLabel=null!;
   public Label worthLabel=null!;
   public PictureBox pic=null!;
   public DataGridView grid=null!;
   public Label productName=null!;
   public Label[] fields=null!;
   public TableLayoutPanel toolbar=null!;
   public Button[] stockButtons=null!;
   /// <summary>
   /// Stays null until the first layout, so the first LayoutToolbar call always builds the toolbar.
   /// </summary>
   public bool? twoRows;
   /// <summary>
   /// shortNames may be shorter than stockButtons; the remaining buttons show their fullLabels
   /// entry. fullLabels needs one entry per button.
   /// </summary>
   public string[] shortNames=null!;
   public string[] fullLabels=null!;
   public ToolTip hints=null!;
   public TableLayoutPanel page=null!;

   internal void RequestSummaryRefresh()=>refreshStockSummary?.Invoke();
   internal void RefreshSummary(){
    // Counts only active products. "low" counts a product only when its critical level is above 0
    // and its stock is at or below that level. "worth" is stock in thousandths times cost in
    // kuruş, divided by 1000: 2500 milli at 400 kuruş gives 1000 kuruş. COALESCE turns the SUM of
    // an empty table into 0.
    var dt=Db.Query("SELECT COUNT(*) AS total,\n                COALESCE(SUM(CASE WHEN stok_milli>0 THEN 1 ELSE 0 END),0) AS available,\n                COALESCE(SUM(CASE WHEN kritik_stok_milli>0 AND stok_milli<=kritik_stok_milli THEN 1 ELSE 0 END),0) AS low,\n                COALESCE(SUM(CASE WHEN stok_milli<=0 THEN 1 ELSE 0 END),0) AS empty,\n                COALESCE(SUM(stok_milli*alis_kurus/1000),0) AS worth\n                FROM urunler WHERE aktif=1");
    if(dt.Rows.Count==0)return;
    var r=dt.Rows[0];
    // N0 gives thousands grouping and no decimals.
    totalLabel.Text=Convert.ToInt64(r["total"]).ToString("N0",Turkish);
    availableLabel.Text=Convert.ToInt64(r["available"]).ToString("N0",Turkish);
    lowLabel.Text=Convert.ToInt64(r["low"]).ToString("N0",Turkish);
    emptyLabel.Text=Convert.ToInt64(r["empty"]).ToString("N0",Turkish);
    worthLabel.Text=Money(Convert.ToInt64(r["worth"]));
   }
   /// <summary>
   /// The previous image is disposed before anything else. With no selection the labels show
   /// placeholders. A missing or inactive product returns early, leaving the old texts but no
   /// picture. fields needs at least six labels.
   /// </summary>
   internal void ShowPreview(){
    pic.Image?.Dispose();pic.Image=null;
    if(GridId(grid) is not int id){productName.Text="Listeden ürün seçin";foreach(var l in fields)l.Text="—";return;}
    var q=Db.Query("SELECT ad,kod,kategori,birim,alis_kurus,satis_kurus,stok_milli,kritik_stok_milli,resim FROM urunler WHERE id=@id AND aktif=1",("@id",id));
    if(q.Rows.Count==0)return;
    var r=q.Rows[0];productName.Text=r["ad"].ToString()!;
    fields[0].Text=$"KOD  •  {r["kod"]}";
    fields[1].Text=$"KATEGORİ  •  {r["kategori"]}";
    fields[2].Text="ALIŞ  •  "+Money(Convert.ToInt64(r["alis_kurus"]));
    fields[3].Text="SATIŞ  •  "+Money(Convert.ToInt64(r["satis_kurus"]));
    // Only the stock line adds the unit after the quantity; the minimum-stock line does not.
    fields[4].Text=$"STOK  •  {FormatStockQuantity(Convert.ToInt64(r["stok_milli"]),r["birim"].ToString()!)} {r["birim"]}";
    fields[5].Text="MİN. STOK  •  "+FormatStockQuantity(Convert.ToInt64(r["kritik_stok_milli"]),r["birim"].ToString()!);
    if(r["resim"] is byte[] bytes&&bytes.Length>0){
     // GDI+ needs the stream to stay open for an image made by Image.FromStream, so a new Bitmap
     // copy is kept and both the stream and the source image are disposed. Bytes that cannot be
     // decoded leave no picture.
     try{using var ms=new MemoryStream(bytes);using var img=Image.FromStream(ms);pic.Image=new Bitmap(img);}catch{pic.Image=null;}
    }
   }
   internal void OnSelectionChanged(object? a,EventArgs e)=>ShowPreview();
   internal void OnBindingComplete(object? a,DataGridViewBindingCompleteEventArgs e)=>ShowPreview();
   internal void ClearPicture(object? a,EventArgs e){pic.Image?.Dispose();pic.Image=null;}
   /// <summary>
   /// Below 1460 pixels of width the buttons go into two rows of six columns; otherwise all sit in
   /// one row. twoRows skips the rebuild when the mode has not changed. Example: in narrow mode
   /// button 7 goes to column 7%6=1, row 7/6=1.
   /// </summary>
   internal void LayoutToolbar(){
    if(toolbar.IsDisposed||stockButtons.Length==0)return;
    bool narrow=toolbar.ClientSize.Width<1460;
    if(twoRows==narrow)return;
    twoRows=narrow;
    toolbar.SuspendLayout();
    toolbar.Controls.Clear();toolbar.ColumnStyles.Clear();toolbar.RowStyles.Clear();
    int columns=narrow?6:stockButtons.Length;
    toolbar.ColumnCount=columns;
    toolbar.RowCount=narrow?2:1;
    for(int i=0;i<columns;i++)toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/columns));
    for(int i=0;i<toolbar.RowCount;i++)toolbar.RowStyles.Add(new RowStyle(SizeType.Percent,100f/toolbar.RowCount));
    for(int i=0;i<stockButtons.Length;i++){
     Button b=stockButtons[i];
     b.Text=i<shortNames.Length?shortNames[i]:fullLabels[i];
     hints.SetToolTip(b,fullLabels[i]);
     b.AutoSize=false;
     b.Dock=DockStyle.Fill;
     b.Margin=new Padding(2);
     // A new Font is made for each button on every rebuild.
     b.Font=new Font(UiFonts.Family,narrow?8.2f:8.5f,FontStyle.Bold);
     b.TextAlign=ContentAlignment.MiddleCenter;
     toolbar.Controls.Add(b,i%columns,i/columns);
    }
    toolbar.ResumeLayout(true);
   }
   internal void OnToolbarResized(object? a,EventArgs e)=>LayoutToolbar();
   internal void OnPageResized(object? a,EventArgs e)=>LayoutToolbar();
   /// <summary>
   /// Showing the page refreshes the summary and the preview, since the data may have changed while
   /// it was hidden.
   /// </summary>
   internal void OnPageVisibleChanged(object? a,EventArgs e){
    if(page.Visible){RefreshSummary();ShowPreview();}
   }
  }

  private sealed class ParkedSalesDialogState
  {
   public ListBox list=null!;
   public MainForm owner=null!;
   public Form dlg=null!;

   /// <summary>
   /// Items are added in the same order as owner.parkedSales, so the list's SelectedIndex indexes
   /// that list directly.
   /// </summary>
   internal void FillList(){
    list.Items.Clear();
    foreach(ParkedSale sale in owner.parkedSales)list.Items.Add($"{sale.Label}   •   {sale.Items.Count} kalem");
   }
   /// <summary>
   /// Restoring is refused while the basket has items, so the current basket is never overwritten.
   /// The items, discount and customer are copied back and the parked entry is removed.
   /// </summary>
   internal void Restore(object? a,EventArgs e){
    int index=list.SelectedIndex;
    if(index<0)return;
    if(owner.basket.Count>0){
     RalranorDialogs.Show(dlg,"Mevcut sepeti önce PARK ET ile beklemeye alın veya temizleyin.","Sepet Dolu",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
     return;
    }
    ParkedSale sale=owner.parkedSales[index];
    owner.basket.Clear();
    owner.basket.AddRange(sale.Items);
    owner.basketDiscountPercent=sale.DiscountPercent;
    owner.preferredSaleCustomerId=sale.CustomerId;
    owner.parkedSales.RemoveAt(index);
    owner.RefreshBasket();
    owner.UpdateParkCount();
    dlg.DialogResult=DialogResult.OK;
    dlg.Close();
   }
   /// <summary>
   /// The parked entry is removed only after a Yes answer. FillList then rebuilds the list so
   /// indexes stay aligned.
   /// </summary>
   internal void Delete(object? a,EventArgs e){
    int index=list.SelectedIndex;
    if(index<0)return;
    if(RalranorDialogs.Show(dlg,"Bu park edilmiş sepet silinsin mi? Satış veya stok kaydı etkilenmez.","Parkı Sil",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1)!=DialogResult.Yes)return;
    owner.parkedSales.RemoveAt(index);
    owner.UpdateParkCount();
    FillList();
   }
   internal void CloseDialog(object? a,EventArgs e)=>dlg.Close();
  }

  /// <summary>
  /// sum is the total in kuruş, and input holds the cash part in lira.
  /// </summary>
  private sealed class SplitPaymentState
  {
   public Label remainder=null!;
   public long sum;
   public NumericUpDown input=null!;
   public Form dialog=null!;

   internal void UpdateRemainder(){
    // Shows the card part. Example: sum 15000 with input 40.00 gives cash 4000 and card 11000
    // kuruş, shown by Money.
    remainder.Text="KART İLE: "+Money(sum-(long)(input.Value*100m));
   }
   internal void OnInputChanged(object? a,EventArgs e)=>UpdateRemainder();
   internal void Confirm(object? a,EventArgs e){
    // The cast drops any fraction of a kuruş. The check needs 0 < cash < sum, so both parts are
    // positive.
    long cash=(long)(input.Value*100m);
    if(cash<=0||cash>=sum){
     RalranorDialogs.Show("Nakit ve kart tutarlarının her ikisi de sıfırdan büyük olmalı.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);
     return;
    }
    dialog.DialogResult=DialogResult.OK;
    dialog.Close();
   }
   internal void Cancel(object? a,EventArgs e)=>dialog.Close();
  }

  private sealed class RefundDialogState
  {
   public DataGridView grid=null!;
   public Label summary=null!;
   public Button proceed=null!;
   public int saleId;
   public TextBox reason=null!;
   public TextBox reference=null!;
   public Form dialog=null!;

   /// <summary>
   /// EndEdit commits a cell still being edited before the values are read. Each amount is parsed
   /// with the current culture. A negative value, a value that fails to parse, or more than three
   /// decimals throws: 1.25 becomes 1250 thousandths, but 1.2345 gives 1234.5 and is rejected. Only
   /// positive amounts become lines, keyed by the SalesRefund.Line stored in each row's Tag.
   /// </summary>
   internal List<SalesRefund.RequestLine> ReadLines(){
    grid.EndEdit();
    var lines=new List<SalesRefund.RequestLine>();
    foreach(DataGridViewRow row in grid.Rows){
     if(!decimal.TryParse(Convert.ToString(row.Cells["İade Miktarı"].Value,CultureInfo.CurrentCulture)??"0",NumberStyles.Number,CultureInfo.CurrentCulture,out decimal quantity)||quantity<0m||quantity*1000m!=decimal.Truncate(quantity*1000m))
      throw new InvalidOperationException("Miktarı sıfır veya pozitif, en fazla 3 ondalıklı sayı olarak girin.");
     if(quantity>0m)lines.Add(new SalesRefund.RequestLine(((SalesRefund.Line)row.Tag!).Id,(long)(quantity*1000m)));
    }
    return lines;
   }
   /// <summary>
   /// Any exception from ReadLines or Quote becomes the summary text and disables the proceed
   /// button.
   /// </summary>
   internal void UpdateSummary(){
    try{
     var lines=ReadLines();
     if(lines.Count==0){
      summary.Text="İade etmek istediğiniz ürünlerin miktarını girin.";
      proceed.Enabled=false;
      return;
     }
     var quote=SalesRefund.Quote(saleId,lines);
     summary.Text=$"İade: {Money(quote.Total)} • Nakit: {Money(quote.Cash)} • Kart: {Money(quote.Card)} • Cari: {Money(quote.Credit)}";
     proceed.Enabled=true;
    }catch(Exception ex){
     summary.Text=ex.Message;
     proceed.Enabled=false;
    }
   }
   internal void SelectAll(object? a,EventArgs e){
    // Remaining is in thousandths, so 2500 fills in 2.5.
    foreach(DataGridViewRow row in grid.Rows)row.Cells["İade Miktarı"].Value=(decimal)((SalesRefund.Line)row.Tag!).Remaining/1000m;
    UpdateSummary();
   }
   internal void ClearAll(object? a,EventArgs e){
    foreach(DataGridViewRow row in grid.Rows)row.Cells["İade Miktarı"].Value=0m;
    UpdateSummary();
   }
   internal void OnCellChanged(object? a,DataGridViewCellEventArgs e)=>UpdateSummary();
   /// <summary>
   /// The button is disabled while the refund runs, to block repeat clicks. The order is: read the
   /// lines, get a quote, check the reason, require a trimmed card reference of at least 3
   /// characters when the card part is above 0, then ask for confirmation. Declining returns
   /// without changes. After RefundItems an audit record is tried. Errors are shown in a message
   /// box, and finally re-enables the button only if the dialog has not been disposed.
   /// </summary>
   internal void Proceed(object? a,EventArgs e){
    proceed.Enabled=false;
    try{
     var lines=ReadLines();
     var quote=SalesRefund.Quote(saleId,lines);
     CommercialLedger.ValidateReason(reason.Text);
     if(quote.Card>0&&reference.Text.Trim().Length<3)throw new InvalidOperationException("POS/banka iade referansını girin.");
     if(!RalranorActionConfirmDialog.Confirm(dialog,"ÜRÜN İADESİ",$"Fiş #{saleId}\n{lines.Count} ürün kalemi, {Money(quote.Total)} iade.\n\nNakit: {Money(quote.Cash)}\nKart: {Money(quote.Card)}\nCari düzeltmesi: {Money(quote.Credit)}\n\nStok ve parasal kayıtlar birlikte güncellenecek. Onaylıyor musunuz?","Evet, İade Et",true))return;
     SalesRefund.RefundItems(saleId,lines,reason.Text,reference.Text);
     AuthService.TryRecordOperation("SATIS_IADE","Fiş #"+saleId.ToString()+" / "+Money(quote.Total));
     dialog.DialogResult=DialogResult.OK;
     dialog.Close();
    }catch(Exception ex){
     RalranorDialogs.Show(dialog,ex.Message,"İade kaydedilemedi",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
    }finally{
     if(!dialog.IsDisposed)proceed.Enabled=true;
    }
   }
  }

  private sealed partial class UserRightsDialogState
  {
   public FlowLayoutPanel footer=null!;
   public Form form=null!;
   public DataGridView users=null!;
   public CheckedListBox rights=null!;
   public Button save=null!;
   public Label selected=null!;
  }
 }
}
