/*
 * Part of the main form that declares its shared fields and provides the About dialog, link
 * opening, random unique product barcode generation and Code 128 B drawing. Label printing starts
 * from a product id: the product row is read from urunler, its barcode is checked with
 * CanEncodeCode128, and the values are passed with DrawCode128 to a modal designer.
 * GenerateUniqueBarcode checks each random candidate against the database until one is unused.
 */
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm:Form
{
    const string WhatsappAddress="https://wa.me/905550000000";
    /// <summary>
    /// Appended under a heading in the About dialog's read-only text area.
    /// </summary>
    const string UserNotice="RALRANOR Veresiye lisanslı olarak sunulmaktadır. Kullanım hakkı geçerli lisans şartlarına bağlıdır.\r\n\r\nTek Bilgisayar modunda veriler bu bilgisayarda, çoklu kullanımda ana makinede saklanır. Düzenli yedek alınmalıdır. Veri kaybı ve bilgilerin silinmesi riskine karşı yedekler harici bir ortamda da saklanmalıdır.";
    Form? customerScreen;
    DataGridView? customerScreenGrid;
    CenteredTotalPanel? customerScreenTotal;
    Action? customerScreenFitTotal;
    int? customerScreenLastTouchedProductId;
    Form? modernStockCenter;
    Button? reminderBadge;
    /// <summary>
    /// Set to fire once per second; it is constructed here but not started.
    /// </summary>
    readonly Timer reminderTimer=new(){Interval=1000};
    /// <summary>
    /// Both dates start at DateTime.MinValue, so any real date compares later.
    /// </summary>
    DateTime reminderNextPopup=DateTime.MinValue;
    DateTime reminderDismissedDay=DateTime.MinValue;
    bool reminderOpen;
    const string UnlinkedMovementGuard="NOT EXISTS(SELECT 1 FROM ralranor_cari_islem_baglantilari WHERE hareket_id=@id)\nAND NOT EXISTS(SELECT 1 FROM ralranor_hareket_iptalleri WHERE asil_id=@id OR ters_id=@id)\nAND NOT EXISTS(SELECT 1 FROM ralranor_alis_faturalari WHERE cari_hareket_id=@id OR odeme_hareket_id=@id)\nAND NOT EXISTS(SELECT 1 FROM ralranor_alis_iadeleri WHERE cari_hareket_id=@id OR tahsilat_hareket_id=@id)\nAND NOT EXISTS(SELECT 1 FROM kasa_hareketleri WHERE kaynak_tur='CARI' AND kaynak_id=@id)";
    bool confirmedExit,passwordChangeForceLogout;
    readonly Color navy=Color.FromArgb(9,30,64);
    ContextMenuStrip? stockNavigationMenu;
    TableLayoutPanel? mainPageLayout;
    Control? statsSummaryPanel;
    bool bhsActive;
    TableLayoutPanel? salesBodyLayout;
    Control? salesPluArea;
    Panel? homeScreen;
    Panel? dashboardScreen;
    Panel? saleScreen;
    Panel? stockScreen;
    Panel? reportScreen;
    Panel? cariSaleScreen;
    Form? embeddedSettings;
    int? selectedId;
    Form? detailDialog;
    bool openingDetail;
    bool refreshingCustomers;
    Label? modernCariTitle;
    Label? modernCariContact;
    Label? modernCariKind;
    Label? modernCariDebt;
    Label? modernCariCredit;
    Label? modernCariLimit;
    Label? modernCariRemaining;
    Label? modernCariAverage;
    Label? modernCariLastSale;
    Label? modernCariListFooter;
    Label? modernCariCount;
    Button? modernCariPrimaryAction;
    Button? modernCariSecondaryAction;
    Button? modernCariDeleteAction;
    Form? productivityWindow;
    bool settingsLeaveApproved;
    Func<bool>? settingsHaveChanges;
    Func<bool>? savePendingSettings;
    bool touchInputOpening;
    decimal basketDiscountPercent;
    Button? parkCountButton;
    int? preferredSaleCustomerId;
    int pluPageIndex;
    int? pendingPluScaleProductId;
    int? draggedPluId;
    Point dragStartPoint;
    bool pluReflowQueued;
    bool fittingPluCards;
    bool saleDetailIsOpen;
    /// <summary>
    /// Lays out the About dialog with a fixed header, a stretching body and a fixed button bar,
    /// then shows it modally.
    /// </summary>
    void ShowAbout()
    {
        using var dialog=Modal("Program Hakkında",850,710);
        dialog.MinimumSize=new Size(680,585);
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,BackColor=LightBg,Padding=new Padding(18)};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,190));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
        var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.White,Padding=new Padding(18),Margin=new Padding(0,0,0,12)};
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));
        PictureBox? logo=null;
        var logoPath=Path.Combine(AppContext.BaseDirectory,"Assets","ralranor-about-logo.png");
        // The image is copied into a Bitmap before the loaded original is disposed, so the file is
        // not kept open. A missing file shows a large text label instead.
        if(File.Exists(logoPath)){using var original=Image.FromFile(logoPath);logo=new PictureBox{Image=new Bitmap(original),Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White};header.Controls.Add(logo,0,0);}
        else header.Controls.Add(new Label{Text="RALRANOR",Dock=DockStyle.Fill,Font=new Font(UiFonts.Family,38,FontStyle.Bold),ForeColor=Orange,TextAlign=ContentAlignment.MiddleCenter},0,0);
        header.Controls.Add(new Label{Text="RALRANOR VERESİYE\nCari • Stok • Hızlı Satış\nWindows / SQLite • Lisanslı",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleCenter,Font=new Font(UiFonts.Family,13,FontStyle.Bold)},1,0);
        var auth=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=5,ColumnCount=1,BackColor=Color.White,Padding=new Padding(18),Margin=Padding.Empty};
        auth.RowStyles.Add(new RowStyle(SizeType.Absolute,53));
        auth.RowStyles.Add(new RowStyle(SizeType.Absolute,36));
        auth.RowStyles.Add(new RowStyle(SizeType.Absolute,39));
        auth.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
        auth.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        auth.Controls.Add(new Label{Text="ⓘ  PROGRAM HAKKINDA",Dock=DockStyle.Fill,Font=new Font(UiFonts.Family,16,FontStyle.Bold),ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft},0,0);
        // Shows major.minor.build; the fallback text is used only when the assembly version is
        // null.
        auth.Controls.Add(new Label{Text="RALRANOR Veresiye v"+(typeof(MainForm).Assembly.GetName().Version?.ToString(3)??"7.27.7")+"  •  Windows masaüstü uygulaması",Dock=DockStyle.Fill,Font=new Font(UiFonts.Family,10),ForeColor=Color.FromArgb(75,91,119),TextAlign=ContentAlignment.MiddleLeft},0,1);
        auth.Controls.Add(new Label{Text="Cari Hesap • Hızlı Satış / POS • Stok Yönetimi",Dock=DockStyle.Fill,Font=new Font(UiFonts.Family,11,FontStyle.Bold),ForeColor=Blue,TextAlign=ContentAlignment.MiddleLeft},0,2);
        var contact=new LinkLabel{Text="☎  0555 000 00 00  •  WhatsApp'tan iletişime geç",Dock=DockStyle.Fill,Font=new Font(UiFonts.Family,11,FontStyle.Bold),LinkColor=Green,ActiveLinkColor=Orange,TextAlign=ContentAlignment.MiddleLeft};contact.LinkClicked+=(_,_)=>OpenExternal(WhatsappAddress);auth.Controls.Add(contact,0,3);
        auth.Controls.Add(new RichTextBox{Text="KULLANIM VE YEDEKLEME BİLGİLENDİRMESİ\r\n\r\n"+UserNotice,Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(241,247,255),ForeColor=Ink,Font=new Font(UiFonts.Family,10.5f),DetectUrls=false,ScrollBars=RichTextBoxScrollBars.Vertical,TabStop=false},0,4);
        // Right-to-left flow puts the first button added, Kapat, at the far right.
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,AutoScroll=true,Padding=new Padding(0,11,0,0)};
        buttons.Controls.Add(Action("× Kapat",Ink,(_,_)=>dialog.Close(),125));
        var whatsapp=Action("WhatsApp",Green,(_,_)=>OpenExternal(WhatsappAddress),142);
        buttons.Controls.Add(whatsapp);
        root.Controls.Add(header,0,0);root.Controls.Add(auth,0,1);root.Controls.Add(buttons,0,2);
        dialog.Controls.Add(root);
        // The finally block disposes the copied logo after the dialog closes, even if ShowDialog
        // throws.
        try{dialog.ShowDialog(this);}finally{logo?.Image?.Dispose();}
    }
    /// <summary>
    /// Shell execution opens the address with the system's default handler. Any exception is
    /// reported in a message box and is not rethrown.
    /// </summary>
    static void OpenExternal(string address)
    {
        try{Process.Start(new ProcessStartInfo(address){UseShellExecute=true});}
        catch(Exception ex){RalranorDialogs.Show("Bağlantı açılamadı: "+ex.Message,"RALRANOR Veresiye",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);}
    }
    /// <summary>
    /// Makes up to 50 random candidates and returns the first that no other product row uses. A
    /// match on the product whose id equals existingId does not count as a conflict.
    /// </summary>
    static string GenerateUniqueBarcode(int existingId)
    {
        for(int attempt=0;attempt<50;attempt++)
        {
            // Twelve digits: the prefix "27", nine zero-padded random digits, and one more random
            // digit.
            var candidate="27"+System.Security.Cryptography.RandomNumberGenerator.GetInt32(0,1_000_000_000).ToString("D9")+System.Security.Cryptography.RandomNumberGenerator.GetInt32(0,10);
            var count=Convert.ToInt64(Db.Query("SELECT COUNT(*) AS n FROM urunler WHERE barkod=@b AND id<>@id",("@b",candidate),("@id",existingId)).Rows[0]["n"]);
            if(count==0)return candidate;
        }
        throw new Exception("Benzersiz barkod oluşturulamadı. Yeniden deneyiniz.");
    }
    /// <summary>
    /// The value must have between 1 and 80 characters, each between space and '~', which is set
    /// B's directly encodable range.
    /// </summary>
    static bool CanEncodeCode128(string value)=>value.Length is>0 and<=80 && value.All(c=>c>=32 && c<=126);
    /// <summary>
    /// Scales the symbols to the width of the area. In each pattern, a letter's position in the
    /// alphabet gives its module width, and its case chooses a bar (upper) or a gap (lower).
    /// </summary>
    static void DrawCode128(Graphics graphics,string value,RectangleF area)
    {
        if(!CanEncodeCode128(value))throw new ArgumentException("Barkod Code 128 için 1-80 ASCII karakter içermelidir.");
        // Start B (104), then each character minus 32. For example, '0' (48) becomes 16.
        var codes=new List<int>{104};
        foreach(char c in value)codes.Add(c-32);
        // Position-weighted sum mod 103. For "0": 104 + 16×1 = 120, and 120 % 103 = 17. The Stop
        // symbol 106 follows.
        var checksum=104;for(int i=1;i<codes.Count;i++)checksum+=codes[i]*i;
        codes.Add(checksum%103);
        codes.Add(106);
        // The extra 20 units give a 10-unit margin on each side, matching the starting x below.
        int gap=20;foreach(var code in codes)foreach(char ch in Code128Patterns[code])gap+=char.ToUpperInvariant(ch)-'A'+1;
        float unit=area.Width/gap;float x=area.Left+10*unit;using var brush=new SolidBrush(Color.Black);
        foreach(var code in codes)foreach(char ch in Code128Patterns[code])
        {
            float width=(char.ToUpperInvariant(ch)-'A'+1)*unit;
            if(char.IsUpper(ch))graphics.FillRectangle(brush,x,area.Top,width,area.Height);
            x+=width;
        }
    }
    /// <summary>
    /// Opens the drag-and-drop label designer. A null id opens it with empty name, barcode and
    /// price. A given id must belong to an active product, otherwise a warning is shown and nothing
    /// opens.
    /// </summary>
    void OpenLabelDesignCenter(int? productId)
    {
        if(!RequirePermission("STOCK","Etiket Tasarım Merkezi"))return;
        int selectedProductId;
        string name="",barcode="",price="";
        if(productId is int requestedId)
        {
            selectedProductId=requestedId;
            var list=Db.Query("SELECT ad,barkod,satis_kurus FROM urunler WHERE id=@id AND aktif=1",("@id",selectedProductId));
            if(list.Rows.Count==0){RalranorDialogs.Show(this,"Seçili ürün bulunamadı. Lütfen ürün listesini yenileyin.","Etiket Tasarım Merkezi",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);return;}
            var product=list.Rows[0];
            name=product["ad"]?.ToString()??"";
            barcode=product["barkod"]?.ToString()?.Trim()??"";
            price=Money(Convert.ToInt64(product["satis_kurus"]));
            // An invalid barcode here only warns; the designer still opens with the value as read.
            if(!CanEncodeCode128(barcode))
            {
                RalranorDialogs.Show(this,"Ürünün barkodu Code 128 B formatında değil. Tasarım açılacak, ancak barkod önizlemesi boş kalabilir. Ürün kaydı değiştirilmedi.","Barkod Önizleme Uyarısı",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
            }
        }
        using var designer=new DragDropLabelDesigner(name,barcode,price,DrawCode128);
        designer.ShowDialog(this);
    }
    /// <summary>
    /// Loads the product by id without filtering on aktif. It refuses to open the barcode label
    /// designer when the barcode cannot be encoded.
    /// </summary>
    void ShowBarcodeLabelDialog(int productId)
    {
        if(!RequirePermission("STOCK","Barkod etiketi tasarımı"))return;
        var list=Db.Query("SELECT ad,barkod,kod,satis_kurus FROM urunler WHERE id=@id",("@id",productId));
        if(list.Rows.Count==0){RalranorDialogs.Show(this,"Ürün bulunamadı.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);return;}
        var row=list.Rows[0];
        string barcode=row["barkod"]?.ToString()?.Trim()??"";
        if(!CanEncodeCode128(barcode))
        {
            RalranorDialogs.Show(this,"Barkod Code 128 B için 1-80 yazdırılabilir ASCII karakter olmalıdır. Önce ürün barkodunu kontrol edin.","Barkod Kontrol",MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
            return;
        }
        // Passes the price formatted from kuruş, the yazici_adi printer setting or its fallback
        // text, the drawing routine, and the pattern table.
        using var designer=new BarcodeLabelDesigner(
            row["ad"]?.ToString()??"",
            barcode,
            Money(Convert.ToInt64(row["satis_kurus"])),
            GetSetting("yazici_adi","Windows varsayılan yazıcı"),
            DrawCode128,
            Code128Patterns);
        designer.ShowDialog(this);
    }
}
