/*
 * Builds the main window: a four-row page with a dark header of permission-gated navigation
 * buttons, five summary stat tiles, a body holding a reorderable customer action menu next to the
 * customer grid and a stack of docked screens, and a version footer. Txt, GridTheme, StatTile,
 * HeaderPanel and RoundCorners are shared styling helpers that BuildUi calls while it assembles
 * these controls. The local functions inside BuildUi share closure state (actionButtons,
 * isMenuEditing, pressedTile, dragStart, compactMode) and the menuOrder field. Drag-and-drop
 * changes menuOrder, ApplyActionOrder copies it into the panel's child order, and the order is
 * saved per user when the form closes.
 */
using System.Text.Json;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// AutoSize is off, so the label keeps its default size unless the caller docks or sizes it, as
    /// every caller here does. A null color falls back to Ink.
    /// </summary>
    static Label Txt(string text,int size=10,bool bold=false,Color? color=null)=>new(){Text=text,ForeColor=color??Ink,Font=new Font(UiFonts.Family,size,bold?FontStyle.Bold:FontStyle.Regular),AutoSize=false,TextAlign=ContentAlignment.MiddleLeft};

    /// <summary>
    /// Sets the shared look of a data grid and docks it to fill its parent. Callers that need
    /// different values set them afterwards, as BuildUi does when it raises cariler's row height
    /// from 37 to 40.
    /// </summary>
    static void GridTheme(DataGridView grid)
    {
        grid.Dock=DockStyle.Fill;grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.EnableHeadersVisualStyles=false;grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(234,241,251);grid.ColumnHeadersDefaultCellStyle.ForeColor=Ink;grid.ColumnHeadersDefaultCellStyle.Font=new Font(UiFonts.Family,9,FontStyle.Bold);grid.ColumnHeadersHeight=39;grid.RowTemplate.Height=37;grid.DefaultCellStyle.Font=new Font(UiFonts.Family,9);grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(213,230,255);grid.DefaultCellStyle.SelectionForeColor=Ink;grid.GridColor=Color.FromArgb(232,237,245);grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(248,250,253);
        // Align editable business grids with the new table padding.
        grid.DefaultCellStyle.Padding=new Padding(5,0,5,0);grid.ColumnHeadersDefaultCellStyle.Padding=new Padding(5,0,5,0);
    }

    /// <summary>
    /// The caller passes in the value label and keeps a reference to it for later updates, so the
    /// label is restyled here rather than created. The text table is added before the left-docked
    /// icon. WinForms docks in reverse collection order, so the icon claims its 47-pixel strip
    /// first and the table fills what is left.
    /// </summary>
    static Panel StatTile(string glyph,string heading,Label value,Color tone,Color bg)
    {
        var panel=Surface();panel.BackColor=bg;panel.Padding=new Padding(9,10,9,10);
        var icon=new Label {Text=glyph,Dock=DockStyle.Left,Width=47,ForeColor=Color.White,BackColor=tone,Font=new Font("Segoe UI Symbol",17,FontStyle.Bold),TextAlign=ContentAlignment.MiddleCenter,Margin=new Padding(0,4,12,4)};
        var text=new TableLayoutPanel {Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Margin=Padding.Empty};text.RowStyles.Add(new RowStyle(SizeType.Absolute,23));text.RowStyles.Add(new RowStyle(SizeType.Percent,100));text.RowStyles.Add(new RowStyle(SizeType.Absolute,19));
        var title=Txt(heading,10,true);title.Dock=DockStyle.Fill;value.Dock=DockStyle.Fill;value.AutoSize=false;value.Font=new Font(UiFonts.Family,15,FontStyle.Bold);value.ForeColor=tone;value.TextAlign=ContentAlignment.MiddleLeft;value.AutoEllipsis=true;
        var detail=Txt("Güncel kayıtlar",8,false,Color.FromArgb(94,110,134));detail.Dock=DockStyle.Fill;
        text.Controls.Add(title,0,0);text.Controls.Add(value,0,1);text.Controls.Add(detail,0,2);panel.Controls.Add(text);panel.Controls.Add(icon);return panel;
    }
    /// <summary>
    /// Body is added before the heading for the same docking reason as in StatTile, so the 43-pixel
    /// top heading is placed first and the body fills the rest.
    /// </summary>
    static Panel HeaderPanel(string heading,Control body){var p=Surface();var h=Txt(heading,12,true);h.Dock=DockStyle.Top;h.Height=43;body.Dock=DockStyle.Fill;p.Controls.Add(body);p.Controls.Add(h);return p;}

    /// <summary>
    /// The clip region depends on the control's size, so it is rebuilt on every resize and again
    /// when the handle is created. If the handle already exists it is applied at once.
    /// </summary>
    static void RoundCorners(Control control,int radius)
    {
        control.Resize+=(_,_)=>ApplyRegion();control.HandleCreated+=(_,_)=>ApplyRegion();
        if(control.IsHandleCreated)ApplyRegion();
        // Zero-sized or handle-less controls are skipped. The previous Region is disposed before
        // it is replaced so each resize does not leak a GDI region.
        void ApplyRegion(){if(!control.IsHandleCreated||control.Width<=0||control.Height<=0)return;using var path=RoundedPath(new Rectangle(Point.Empty,control.Size),radius);control.Region?.Dispose();control.Region=new Region(path);}
    }

    /// <summary>
    /// Builds the whole form between SuspendLayout and ResumeLayout(true), so layout runs once at
    /// the end. It uses fields such as companyHeader, search, cariler and the stat labels, which
    /// must already be constructed when it runs.
    /// </summary>
    void BuildUi()
    {
        SuspendLayout();AutoScaleMode=AutoScaleMode.Dpi;WindowState=FormWindowState.Maximized;MinimumSize=new Size(850,570);BackColor=Color.FromArgb(237,244,252);
        var page=new BufferedTableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(16,9,16,5)};
        // Row 1 (108 pixels) is the stat strip, and ApplyResponsiveLayout shrinks it to 84 in
        // compact mode. Row 2 takes all remaining height.
        page.RowStyles.Add(new RowStyle(SizeType.Absolute,70));page.RowStyles.Add(new RowStyle(SizeType.Absolute,108));page.RowStyles.Add(new RowStyle(SizeType.Percent,100));page.RowStyles.Add(new RowStyle(SizeType.Absolute,30));
        Controls.Add(page);mainPageLayout=page;
        var header=new Panel {Dock=DockStyle.Fill,BackColor=Color.FromArgb(12,43,86),Padding=new Padding(18,7,18,7),Margin=new Padding(5)};
        RoundCorners(header,14);
        companyHeader.Dock=DockStyle.Fill;companyHeader.Padding=new Padding(12,0,4,0);UpdateCompanyHeader();header.Controls.Add(companyHeader);
        var brand=Path.Combine(AppContext.BaseDirectory,"Assets","ralranor-brand-white.png");
        if(File.Exists(brand)){var logo=new PictureBox {Image=Image.FromFile(brand),SizeMode=PictureBoxSizeMode.Zoom,Dock=DockStyle.Left,Width=175,Padding=new Padding(0,0,10,0)};header.Controls.Add(logo);}
        // Ten equal 10% columns, one for each navigation button, inside a fixed 1130-pixel strip
        // docked to the right of the header.
        var rightActions=new TableLayoutPanel{Dock=DockStyle.Right,Width=1130,ColumnCount=10,RowCount=1,BackColor=Color.FromArgb(12,43,86),Margin=Padding.Empty,Padding=new Padding(0,5,0,5)};
        for(int i=0;i<10;i++)rightActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,10));
        // Code below refers to these buttons by array index: permissions, the context menu on
        // index 8 and the relabel of index 9. Inserting or reordering entries shifts all of those
        // references.
        var twoNavButtons=new[]{
            Action("▣  2. Ekran",Color.FromArgb(35,107,155),(_,_)=>ToggleSecondMonitorScreen(),100),
            Action("Ana Sayfa",Color.FromArgb(55,92,141),(_,_)=>ShowHome(),100),Action("Hızlı Satış",Blue,(_,_)=>ShowMainScreen(),100),Action("BHS",Color.FromArgb(20,110,223),(_,_)=>ShowBhsScreen(),72),
            Action("Stok Yönetimi",Blue,(_,_)=>ShowStockScreen(),100),Action("Ürün Ekle",Green,(_,_)=>EditProduct(false,0),100),Action("Raporlar",Orange,(_,_)=>ShowReports(),100),
            Action("Ayarlar",Color.FromArgb(55,92,141),(_,_)=>ShowSettings(),100),Action("Hakkında",Color.FromArgb(88,107,139),(_,_)=>ShowAbout(),100),
            Action("Cari Hesaplar",Color.FromArgb(30,82,152),(_,_)=>ShowCariWorkspace(),140)};
        var utility=new ContextMenuStrip();utility.Items.Add("Yardımcı İşlemler (F8)",null,(_,_)=>OpenProductivityCenter());utility.Items.Add("Hızlı Arama (Ctrl+F)",null,(_,_)=>OpenProductivityCenter(1));utility.Items.Add("Gün Sonu (Ctrl+Shift+G)",null,(_,_)=>OpenProductivityCenter(2));
        twoNavButtons[8].ContextMenuStrip=utility;
        // Application.Idle is a static event, so a handler left attached would keep this form
        // reachable after it closes.
        FormClosed+=(_,_)=>Application.Idle-=SecondMonitorActivationAssurance;
        // Width is forced to 1 and Dock to Fill, so the column percentages decide each button's
        // size and the width passed to Action no longer matters.
        for(int i=0;i<twoNavButtons.Length;i++){var button=twoNavButtons[i];button.Dock=DockStyle.Fill;button.Width=1;button.Height=34;button.Margin=new Padding(2,0,2,0);button.Font=new Font(UiFonts.Family,8,FontStyle.Bold);rightActions.Controls.Add(button,i,0);}
        // Index 0 (second screen) needs SALES or BHS. Index 1 (Ana Sayfa) and index 9 need CARİ.
        // Index 7 (Ayarlar) only needs an active session. Index 8 has no check here.
        twoNavButtons[0].Enabled=AuthService.Can("SALES")||AuthService.Can("BHS");twoNavButtons[1].Enabled=AuthService.Can("CARİ");twoNavButtons[2].Enabled=AuthService.Can("SALES");twoNavButtons[3].Enabled=AuthService.Can("BHS");
        twoNavButtons[4].Enabled=AuthService.Can("STOCK");twoNavButtons[5].Enabled=AuthService.Can("PRODUCT_EDIT");twoNavButtons[6].Enabled=AuthService.Can("REPORTS");twoNavButtons[7].Enabled=AuthService.SessionIsActive();twoNavButtons[9].Enabled=AuthService.Can("CARİ");
        // Do not leave capability-inactive buttons visible as dead controls.
        for(int i=0;i<twoNavButtons.Length;i++)twoNavButtons[i].Visible=twoNavButtons[i].Enabled||(i==8&&(AuthService.Can("SALES")||AuthService.IsAdmin));
        twoNavButtons[9].Text="Cari\nHesaplar";
        ConfigureHeaderOrder(rightActions,twoNavButtons,utility);
        // On each header resize, the control at position 8 of rightActions' collection is passed
        // to RepositionProfileLabel.
        header.Controls.Add(rightActions);rightActions.BringToFront();header.Resize+=(_,_)=>RepositionProfileLabel(rightActions.Controls[8]);
        page.Controls.Add(header,0,0);
        // Five equal 20% columns, one per stat tile.
        var top=new BufferedTableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=5,RowCount=1};for(int i=0;i<5;i++)top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
        top.Controls.Add(StatTile("●","Cari Sayısı",statCount,Blue,Color.FromArgb(229,240,255)),0,0);
        top.Controls.Add(StatTile("↗","Toplam Alacak",statReceivable,Green,Color.FromArgb(231,250,242)),1,0);
        top.Controls.Add(StatTile("↘","Toplam Borç",statPayable,Red,Color.FromArgb(255,236,238)),2,0);
        top.Controls.Add(StatTile("▣","Stok Kalemi",statProducts,Color.FromArgb(121,64,211),Color.FromArgb(243,237,255)),3,0);
        top.Controls.Add(StatTile("₺","Stok Değeri",statStockValue,Color.FromArgb(209,129,0),Color.FromArgb(255,247,226)),4,0);
        page.Controls.Add(top,0,1);
        // Kept so later code can reach the stat strip. ApplyResponsiveLayout only resizes its row
        // while it is visible.
        statsSummaryPanel=top;
        var body=new BufferedTableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,BackColor=Color.White,Padding=new Padding(9),Margin=new Padding(5,8,5,4)};
        // The 166-pixel left column holds the action menu and narrows to 140 in compact mode. The
        // 42-pixel first row holds the heading, which spans both columns.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,166));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));body.RowStyles.Add(new RowStyle(SizeType.Absolute,42));body.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        RoundCorners(body,14);
        var heading=Heading("●  Cari / Müşteri İşlemleri");
        // Keep the screen title on one line with a tidy suffix.
        heading.AutoEllipsis=true;
        body.Controls.Add(heading,0,0);body.SetColumnSpan(heading,2);
        var menuPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,BackColor=Color.FromArgb(247,249,253),Padding=new Padding(4,0,4,4),Margin=new Padding(0,0,7,0)};menuPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,27));menuPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var menuHeader=new Label{Text="İŞLEMLER",Dock=DockStyle.Fill,ForeColor=Color.FromArgb(80,99,130),Font=new Font(UiFonts.Family,8,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};
        // AllowDrop lets a tile be dropped in the empty space below the tiles. There is no target
        // tile in that case, so CariActionDragDrop moves it to the end.
        var compactActions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=Padding.Empty,Padding=new Padding(0,1,0,2),AutoScroll=true,AllowDrop=true,BackColor=Color.FromArgb(247,249,253)};
        menuPanel.Controls.Add(menuHeader,0,0);menuPanel.Controls.Add(compactActions,0,1);body.Controls.Add(menuPanel,0,1);
        var cariTooltips=new ToolTip{InitialDelay=450,ReshowDelay=100,AutoPopDelay=7000};
        FormClosed+=(_,_)=>cariTooltips.Dispose();
        // Maps each action key to its tile with ordinal comparison. Registering the same key twice
        // would overwrite the entry while both tiles stay in the panel.
        var actionButtons=new Dictionary<string,CariActionTile>(StringComparer.Ordinal);
        // Shared by the local drag and edit functions: whether edit mode is on, and which tile is
        // pressed and where the press started.
        var isMenuEditing=false;var dragStart=Point.Empty;CariActionTile? pressedTile=null;
        // Right click discoverable menu: edit once, then drag any isolated
        // action into place with the mouse.
        var editMenu=new ContextMenuStrip();
        var editItem=new ToolStripMenuItem("Menüyü Düzenle (mouse ile sürükle)"){CheckOnClick=true};
        editItem.CheckedChanged+=(_,_)=>{isMenuEditing=editItem.Checked;ApplyActionOrder();ApplyMenuVisual();};
        editMenu.Items.Add(editItem);editMenu.Items.Add("Varsayılan Sıraya Dön",null,(_,_)=>ResetMenu());
        menuPanel.ContextMenuStrip=editMenu;compactActions.ContextMenuStrip=editMenu;menuHeader.ContextMenuStrip=editMenu;
        // The written dictionary holds only the current user's entry. The key is an empty string
        // when no user is signed in.
        FormClosed+=(_,_)=>JsonFile.Save(CariMenuOrder.Path,new Dictionary<string,string[]>{[CurrentMenuUser()]=menuOrder});
        compactActions.DragEnter+=CariActionDragEnter;compactActions.DragOver+=CariActionDragOver;compactActions.DragDrop+=CariActionDragDrop;
        // Each tile's key is what menuOrder and the saved per-user order refer to.
        AddCariAction("purchase","▤","Alış Faturası",Color.FromArgb(21,117,139),(_,_)=>OpenPurchaseInvoice(false,null),"Tedarikçi faturası gir ve stokları otomatik artır");
        AddCariAction("new","＋","Yeni",Blue,(_,_)=>NewCari(),"Yeni cari hesabı oluştur");AddCariAction("edit","✎","Düzenle",Ink,(_,_)=>EditCari(false),"Seçili cariyi düzenle");AddCariAction("delete","×","Sil",Red,(_,_)=>DeleteCari(),"Seçili cariyi sil");AddCariAction("card","▣","Kart",Green,(_,_)=>OpenCariDetail(),"Seçili cari kartını aç");AddCariAction("sale","◈","Satış",Orange,(_,_)=>PrepareSaleForCustomer(),"Seçili cari için satış yap");AddCariAction("refund","↶","İade",Color.FromArgb(180,62,77),(_,_)=>OpenSelectedCariSales(true),"Seçili cari hesabın satışlarından tam iade yap");AddCariAction("statement","▤","Ekstre",Color.FromArgb(92,84,177),(_,_)=>PrintStatement(),"Seçili carinin hesap ekstresini aç");
        AddCariAction("price","₺","Fiyat Gör",Blue,(_,_)=>ShowPriceLookup(),"Ürün fiyatını büyük puntolu pencerede görüntüle");
        AddCariAction("second","▣","2. Ekran",Color.FromArgb(20,124,172),(_,_)=>ToggleSecondMonitorScreen(),"İkinci monitörde müşteri satış ekranını aç veya kapat");
        // The saved order is applied only after every tile exists, because ApplyCariMenuOrder
        // drops keys that have no tile. Tiles are re-widened whenever the panel's client width
        // changes.
        ApplyCariMenuOrder(CariMenuOrder.LoadForUser(AuthService.CurrentUser?.Name));compactActions.ClientSizeChanged+=(_,_)=>CariMenuWrap();CariMenuWrap();
        var customerList=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};customerList.RowStyles.Add(new RowStyle(SizeType.Absolute,49));customerList.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        search.Dock=DockStyle.Fill;search.Font=new Font(UiFonts.Family,11);search.Margin=new Padding(5,5,3,7);customerList.Controls.Add(search,0,0);
        GridTheme(cariler);
        cariler.CellFormatting+=Cariler_CellFormatting;
        // Overrides the 37-pixel row height set by GridTheme.
        cariler.RowTemplate.Height=40;
        customerList.Controls.Add(cariler,0,1);body.Controls.Add(customerList,1,1);
        var salePanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty};salePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,47));salePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,53));
        BuildHomeCustomerOverview();
        // The workspace spans both columns, so it takes the whole width of salePanel.
        salePanel.Controls.Add(BuildModernCariWorkspace(),0,0);salePanel.SetColumnSpan(salePanel.GetControlFromPosition(0,0),2);
        var salesScreen=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
        homeScreen=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(237,244,252)};
        saleScreen=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(237,244,252),Visible=false};
        homeScreen.Controls.Add(salePanel);
        var saleScreenLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};
        saleScreenLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,53));saleScreenLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var saleHeader=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,BackColor=Color.FromArgb(230,241,255),Padding=new Padding(12,5,12,5),Margin=new Padding(3)};
        saleHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));saleHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,176));
        selectedSaleCustomerBanner.Dock=DockStyle.Fill;selectedSaleCustomerBanner.Font=new Font(UiFonts.Family,12,FontStyle.Bold);selectedSaleCustomerBanner.ForeColor=Ink;selectedSaleCustomerBanner.TextAlign=ContentAlignment.MiddleLeft;saleHeader.Controls.Add(selectedSaleCustomerBanner,0,0);
        var changeSaleCustomer=Action("Cari Seç / Değiştir",Blue,(_,_)=>ShowCariWorkspace(),170);changeSaleCustomer.Dock=DockStyle.Fill;saleHeader.Controls.Add(changeSaleCustomer,1,0);
        saleScreenLayout.Controls.Add(saleHeader,0,0);saleScreenLayout.Controls.Add(BuildSalesPanel(),0,1);saleScreen.Controls.Add(saleScreenLayout);
        stockScreen=new BufferedPanel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(237,244,252),Visible=false};
        cariSaleScreen=BuildDedicatedCariSaleScreen();
        salesScreen.Controls.Add(cariSaleScreen);
        salesScreen.Controls.Add(stockScreen);
        // All screens are docked fill in the same panel. Add order sets their stacking, and
        // dashboardScreen is then brought to the front so it is the screen shown first.
        salesScreen.Controls.Add(saleScreen);salesScreen.Controls.Add(homeScreen);
        dashboardScreen=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(237,244,252)};
        dashboardScreen.Controls.Add(BuildModernDashboard());
        salesScreen.Controls.Add(dashboardScreen);dashboardScreen.BringToFront();
        page.Controls.Add(salesScreen,0,2);

        // Uses the first three parts of the assembly version, or the literal text when the
        // assembly has no version.
        var footerVersion=typeof(MainForm).Assembly.GetName().Version?.ToString(3)??"7.27.7";
        var footer=Txt("RALRANOR Veresiye v"+footerVersion+"  •  Cari / POS / Stok  •  "+(DataLocations.IsTestMode?"AYRI TEST VERİSİ":"Tek Bilgisayar (yerel SQLite)"),8,false,Color.FromArgb(85,103,129));footer.Dock=DockStyle.Fill;
        page.Controls.Add(footer,0,3);
        // Starts as null so the first ApplyResponsiveLayout call always applies a mode.
        bool? compactMode=null;
        Shown+=(_,_)=>{ApplyResponsiveLayout();StartInitialContentScroll();};ResizeEnd+=(_,_)=>ApplyResponsiveLayout();
        ResumeLayout(true);

        // The action menu: one tile per key. While "Menüyü Düzenle" is ticked a tile is dragged to
        // a new place instead of running its action.
        void AddCariAction(string key,string glyph,string text,Color color,EventHandler click,string hint)
        {
            // The tile stores its key, which is what a drag carries as its data.
            var tile=new CariActionTile(key,glyph+"  "+text,color);cariTooltips.SetToolTip(tile,hint);
            // In edit mode a click only ends a press, so the tile's action does not run.
            tile.Click+=(s,e)=>{if(!isMenuEditing)click(s,e);};
            tile.MouseDown+=(_,e)=>{if(isMenuEditing&&e.Button==MouseButtons.Left){pressedTile=tile;dragStart=e.Location;}};
            tile.MouseUp+=(_,_)=>pressedTile=null;
            // A drag starts only once the pointer leaves the system drag rectangle on either axis.
            // With a 4×4 DragSize, moving 3 pixels right and 2 down does nothing, while moving 4
            // right starts the drag. pressedTile is cleared first so one press starts at most one
            // drag.
            tile.MouseMove+=(_,e)=>{if(pressedTile!=tile||e.Button!=MouseButtons.Left)return;var size=SystemInformation.DragSize;if(Math.Abs(e.X-dragStart.X)<size.Width&&Math.Abs(e.Y-dragStart.Y)<size.Height)return;pressedTile=null;tile.DoDragDrop(tile.Key,DragDropEffects.Move);};
            // Tiles accept drops too, so dropping onto a tile still reaches CariActionDragDrop.
            tile.AllowDrop=true;tile.DragEnter+=CariActionDragEnter;tile.DragOver+=CariActionDragOver;tile.DragDrop+=CariActionDragDrop;
            actionButtons[key]=tile;compactActions.Controls.Add(tile);
        }
        // Move is allowed only in edit mode and only when the data holds a string, which is a tile
        // key.
        void CariActionDragEnter(object? sender,DragEventArgs e)=>e.Effect=isMenuEditing&&e.Data?.GetDataPresent(typeof(string))==true?DragDropEffects.Move:DragDropEffects.None;
        void CariActionDragOver(object? sender,DragEventArgs e)=>CariActionDragEnter(sender,e);
        // The dragged tile takes the place of the tile it is dropped on; dropped below the tiles
        // it goes last.
        void CariActionDragDrop(object? sender,DragEventArgs e)
        {
            if(!isMenuEditing||e.Data?.GetData(typeof(string)) is not string key)return;
            // e.X and e.Y are screen coordinates and are converted before hit-testing. A point
            // over a gap yields null.
            var target=compactActions.GetChildAtPoint(compactActions.PointToClient(new Point(e.X,e.Y))) as CariActionTile;
            // Example: with order [a,b,c,d], dropping a on c gives from 0 and to 2. Removing a
            // leaves [b,c,d], and inserting at 2 gives [b,c,a,d]. Moving down lands after the
            // target, moving up lands before it.
            int from=Array.IndexOf(menuOrder,key),to=target==null?menuOrder.Length-1:Array.IndexOf(menuOrder,target.Key);
            if(from<0||to<0||from==to)return;
            var order=menuOrder.ToList();order.RemoveAt(from);order.Insert(to,key);menuOrder=order.ToArray();ApplyActionOrder();
        }
        // Unknown keys in a saved order are dropped, and actions it lacks keep their default
        // place after the saved ones.
        void ApplyCariMenuOrder(string[]? saved){var known=actionButtons.Keys.ToArray();menuOrder=(saved??[]).Where(known.Contains).Concat(known).Distinct().ToArray();ApplyActionOrder();}
        // Reorders to the order in which actionButtons lists its keys.
        void ResetMenu(){menuOrder=actionButtons.Keys.ToArray();ApplyActionOrder();}
        void ApplyActionOrder()
        {
            compactActions.SuspendLayout();
            // FlowLayoutPanel places children in collection order, so setting each child index
            // reorders the tiles on screen.
            for(int i=0;i<menuOrder.Length;i++)compactActions.Controls.SetChildIndex(actionButtons[menuOrder[i]],i);
            compactActions.ResumeLayout(true);
        }
        void ApplyMenuVisual()
        {
            // Edit mode tints the tiles, shows the move cursor and uses each tile's accent as its
            // border.
            foreach(var tile in actionButtons.Values){tile.BackColor=isMenuEditing?Color.FromArgb(255,248,225):Color.White;tile.Cursor=isMenuEditing?Cursors.SizeAll:Cursors.Hand;tile.FlatAppearance.BorderColor=isMenuEditing?tile.Accent:Color.FromArgb(214,225,240);}
        }
        // Tiles fill the panel width less 2 pixels, but never go below 100 pixels.
        void CariMenuWrap(){int width=Math.Max(100,compactActions.ClientSize.Width-2);foreach(Control tile in compactActions.Controls)tile.Width=width;}
        string CurrentMenuUser()=>AuthService.CurrentUser?.Name??"";
        // Below 1280×760 the summary tiles and the action column shrink. Work is done only when
        // the mode flips.
        void ApplyResponsiveLayout()
        {
            // Example: a 1366×700 client is compact because its height is under 760. Resizing to
            // 1400×800 flips back to full size, and resizes that keep the same mode return early.
            bool compact=ClientSize.Width<1280||ClientSize.Height<760;if(compactMode==compact)return;compactMode=compact;
            body.ColumnStyles[0].Width=compact?140:166;if(top.Visible)page.RowStyles[1].Height=compact?84:108;CariMenuWrap();
        }
        // BeginInvoke runs the reset after the messages already queued when Shown fires, so the
        // menu and the grid start scrolled to the top after the first layout.
        void StartInitialContentScroll()=>BeginInvoke(new Action(()=>{compactActions.AutoScrollPosition=Point.Empty;if(cariler.Rows.Count>0)cariler.FirstDisplayedScrollingRowIndex=0;}));
    }
}
