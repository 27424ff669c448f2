/*
 * Provides a dialog where label geometry in millimetres is edited through numeric boxes, checked,
 * previewed on a 1 mm grid and printed as a grid of identical barcode labels for one product.
 * Every control change goes through Changed, which snapshots the controls into a LabelGeometry
 * with Current, runs Validate and repaints the preview. Printing and saving take the same snapshot
 * and run the same validation first. The initializing flag is the shared state that silences
 * Changed while many controls are rewritten at once, and it is cleared again before the final
 * Changed call. A layout is kept as JSON under the user's local application data folder and read
 * back once when the form is built.
 */
namespace RALRANOR.Veresiye;

using System.Linq;
using System.Drawing.Printing;
using System.Text.Json;

/// <summary>
/// The product name, barcode text, formatted price, printer name and barcode drawer stay fixed for
/// the form's lifetime; only the geometry taken from the controls changes between previews and
/// prints.
/// </summary>
sealed class BarcodeLabelDesigner:Form
{
    /// <summary>
    /// Plain settings record for one label layout. Lengths are millimetres and font sizes are
    /// points. It doubles as the JSON template shape, and a fresh instance is the source of the
    /// default values that RestoreDefaults and ShowQuickSizes read by reflection.
    /// </summary>
    sealed class LabelGeometry
    {
        /// <summary>
        /// The defaults describe a 40 × 25 mm label with 2 mm gaps and 4 mm margins on every side.
        /// </summary>
        public decimal LabelW{get;set;}=40;public decimal LabelH{get;set;}=25;public decimal GapX{get;set;}=2;public decimal GapY{get;set;}=2;
        public decimal MarginL{get;set;}=4;public decimal MarginR{get;set;}=4;public decimal MarginT{get;set;}=4;public decimal MarginB{get;set;}=4;
        public decimal BarcodeX{get;set;}=1.5m;public decimal BarcodeY{get;set;}=6;public decimal BarcodeW{get;set;}=37;public decimal BarcodeH{get;set;}=10.5m;
        public decimal NameX{get;set;}=.5m;public decimal NameY{get;set;}=1.5m;public decimal NameW{get;set;}=39;
        public decimal CodeX{get;set;}=.5m;public decimal CodeY{get;set;}=17.2m;public decimal CodeW{get;set;}=39;
        public decimal PriceX{get;set;}=.5m;public decimal PriceY{get;set;}=21;public decimal PriceW{get;set;}=39;
        public decimal NameFontPt{get;set;}=7;public decimal CodeFontPt{get;set;}=7;public decimal PriceFontPt{get;set;}=8;
        /// <summary>
        /// Kept as decimal so they can bind to NumericUpDown; they are cast to int wherever they
        /// are used as counts.
        /// </summary>
        public decimal NumberOfLabels{get;set;}=12;public decimal Columns{get;set;}=3;
        public bool ShowName{get;set;}=true;public bool ShowCode{get;set;}=true;public bool ShowPrice{get;set;}=true;
        /// <summary>
        /// Calibration offsets, in mm, added to every printed label's position and never to the
        /// label's own sizes.
        /// </summary>
        public decimal ShiftX{get;set;}public decimal ShiftY{get;set;}
        /// <summary>
        /// PaperIndex 0 is A4 and 1 is roll or custom paper. DirectionIndex 0 is portrait and 1 is
        /// landscape, which only matters for A4.
        /// </summary>
        public int PaperIndex{get;set;}public int DirectionIndex{get;set;}
    }

    /// <summary>
    /// Saving writes a ".tmp" file beside this path first and then moves it over the template.
    /// </summary>
    private static string TemplatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RALRANOR","Veresiye","EtiketTasarim.json");
    private readonly string productName,barcode,formattedPrice,printerName;
    /// <summary>
    /// Caller-supplied routine that draws the barcode text as Code128 bars filling the given
    /// rectangle. The same routine is used for the preview and for printing.
    /// </summary>
    private readonly Action<Graphics,string,RectangleF> drawCode128;
    /// <summary>
    /// Indexed by Code128 symbol value. Validate treats each letter in a pattern as one element
    /// whose width in modules is its alphabet position: A is 1, B is 2, and so on.
    /// </summary>
    private readonly string[] code128Patterns;
    /// <summary>
    /// Keys are exactly LabelGeometry property names, because RestoreDefaults and ShowQuickSizes
    /// find each box's default by matching the key against a property name.
    /// </summary>
    private readonly Dictionary<string,NumericUpDown> numeric=new(StringComparer.Ordinal);
    private readonly ComboBox paper=new(){DropDownStyle=ComboBoxStyle.DropDownList},direction=new(){DropDownStyle=ComboBoxStyle.DropDownList};
    private readonly CheckBox showName=new(){Text="Ürün adı",Checked=true},showCode=new(){Text="Barkod numarası",Checked=true},showPrice=new(){Text="Satış fiyatı",Checked=true};
    private readonly Label status=new(){Dock=DockStyle.Bottom,Height=56,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
    private readonly Panel preview=new BufferedPanel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(237,242,248)};
    /// <summary>
    /// While true, Changed returns at once. This avoids validating and repainting half-updated
    /// states during construction and batch resets.
    /// </summary>
    private bool initializing=true;

    internal BarcodeLabelDesigner(string name,string code,string price,string printer,Action<Graphics,string,RectangleF> draw,string[] patterns)
    {
        // Each part of the form is built below from the loaded template, and the change handlers
        // are attached only afterwards.
        productName=name;barcode=code;formattedPrice=price;printerName=printer;drawCode128=draw;code128Patterns=patterns;
        Text="RALRANOR Veresiye | Milimetrik Barkod Etiketi Tasarımcısı";StartPosition=FormStartPosition.CenterParent;
        Size=new(1060,690);MinimumSize=new(770,520);AutoScaleMode=AutoScaleMode.Dpi;Font=new("Segoe UI",9F);BackColor=Color.White;
        // Values that are out of range in the template are clamped by AddNumber, and the combo
        // indexes are clamped to 0 or 1 below.
        var layout=LoadTemplate();
        var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Padding=new(9)};
        table.ColumnStyles.Add(new(SizeType.Percent,46));table.ColumnStyles.Add(new(SizeType.Percent,54));
        table.RowStyles.Add(new(SizeType.Percent,100));table.RowStyles.Add(new(SizeType.Absolute,50));
        Controls.Add(table);
        var panel=new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Color.White};
        var settingsPanel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new(6,4,12,8),ColumnCount=2};
        settingsPanel.ColumnStyles.Add(new(SizeType.Percent,53));settingsPanel.ColumnStyles.Add(new(SizeType.Percent,47));
        panel.Controls.Add(settingsPanel);
        table.Controls.Add(panel,0,0);
        AddHeader(settingsPanel,"ETİKET VE KAĞIT (mm)");
        AddNumber(settingsPanel,"Etiket eni","LabelW",layout.LabelW,15,200);AddNumber(settingsPanel,"Etiket boyu","LabelH",layout.LabelH,12,200);
        // Columns and label count take whole numbers in steps of 1. Every other number box takes
        // two decimals in 0.1 steps.
        AddNumber(settingsPanel,"Yan yana sütun","Columns",layout.Columns,1,6,0,1);
        AddNumber(settingsPanel,"Etiket adedi","NumberOfLabels",layout.NumberOfLabels,1,1000,0,1);
        AddNumber(settingsPanel,"Sütun aralığı","GapX",layout.GapX,0,30);AddNumber(settingsPanel,"Satır aralığı","GapY",layout.GapY,0,30);
        AddNumber(settingsPanel,"Sol kenar","MarginL",layout.MarginL,0,50);AddNumber(settingsPanel,"Sağ kenar","MarginR",layout.MarginR,0,50);
        AddNumber(settingsPanel,"Üst kenar","MarginT",layout.MarginT,0,50);AddNumber(settingsPanel,"Alt kenar","MarginB",layout.MarginB,0,50);
        paper.Items.AddRange(new object[]{"A4","Rulo / özel etiket"});paper.SelectedIndex=Math.Clamp(layout.PaperIndex,0,1);
        AddControl(settingsPanel,"Kağıt türü",paper);
        direction.Items.AddRange(new object[]{"Dikey","Yatay"});direction.SelectedIndex=Math.Clamp(layout.DirectionIndex,0,1);
        AddControl(settingsPanel,"Kağıt yönü",direction);
        AddHeader(settingsPanel,"BARKODUN KONUMU (mm)");
        AddNumber(settingsPanel,"Barkod soldan (X)","BarcodeX",layout.BarcodeX,0,200);
        AddNumber(settingsPanel,"Barkod üstten (Y)","BarcodeY",layout.BarcodeY,0,200);
        AddNumber(settingsPanel,"Barkod eni","BarcodeW",layout.BarcodeW,5,200);
        AddNumber(settingsPanel,"Barkod boyu","BarcodeH",layout.BarcodeH,3,150);
        AddHeader(settingsPanel,"YAZI VE FİYAT (mm / punto)");
        AddControl(settingsPanel,"Gösterilecek alanlar",BuildToggles(layout));
        AddNumber(settingsPanel,"Ürün adı X (mm)","NameX",layout.NameX,0,200);AddNumber(settingsPanel,"Ürün adı Y (mm)","NameY",layout.NameY,0,200);
        AddNumber(settingsPanel,"Ürün adı en (mm)","NameW",layout.NameW,1,200);AddNumber(settingsPanel,"Ürün adı (punto)","NameFontPt",layout.NameFontPt,4,24);
        AddNumber(settingsPanel,"Barkod rakamı X","CodeX",layout.CodeX,0,200);AddNumber(settingsPanel,"Barkod rakamı Y","CodeY",layout.CodeY,0,200);
        AddNumber(settingsPanel,"Barkod rakamı en","CodeW",layout.CodeW,1,200);AddNumber(settingsPanel,"Barkod rakamı punto","CodeFontPt",layout.CodeFontPt,4,24);
        AddNumber(settingsPanel,"Fiyat X (mm)","PriceX",layout.PriceX,0,200);AddNumber(settingsPanel,"Fiyat Y (mm)","PriceY",layout.PriceY,0,200);
        AddNumber(settingsPanel,"Fiyat en (mm)","PriceW",layout.PriceW,1,200);AddNumber(settingsPanel,"Fiyat (punto)","PriceFontPt",layout.PriceFontPt,4,24);
        AddHeader(settingsPanel,"YAZICI KALİBRASYONU (mm)");
        AddNumber(settingsPanel,"Baskı yatay düzeltme","ShiftX",layout.ShiftX,-10,10);
        AddNumber(settingsPanel,"Baskı dikey düzeltme","ShiftY",layout.ShiftY,-10,10);
        // This local table shadows the preview field. From here on, this.preview is the
        // BufferedPanel that draws the label, and "preview" is its container.
        var preview=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(10),ColumnCount=1,RowCount=3,BackColor=Color.FromArgb(246,248,251)};
        preview.ColumnStyles.Add(new(SizeType.Percent,100));preview.RowStyles.Add(new(SizeType.Absolute,65));
        preview.RowStyles.Add(new(SizeType.Percent,100));preview.RowStyles.Add(new(SizeType.Absolute,64));
        table.Controls.Add(preview,1,0);
        preview.Controls.Add(new Label{Dock=DockStyle.Fill,ForeColor=Color.FromArgb(30,65,108),Text="Canlı 1 mm ızgaralı etiket önizlemesi. Değerleri 0,10 mm adımlarla girin. Yazıcı ve kağıt nedeniyle fiziksel baskıda fark olabilir: önce cetvelle test baskısı ölçün.",AutoEllipsis=true},0,0);
        preview.Controls.Add(this.preview,0,1);preview.Controls.Add(status,0,2);
        // Resizing repaints, because the drawing scale depends on the panel's client size.
        this.preview.Paint+=PaintPreview;this.preview.Resize+=(_,_)=>this.preview.Invalidate();
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
        table.Controls.Add(actions,0,1);table.SetColumnSpan(actions,2);
        actions.Controls.Add(MakeButton("Kapat",(_,_)=>Close()));actions.Controls.Add(MakeButton("Yazdır",(_,_)=>Print(false)));
        actions.Controls.Add(MakeButton("Baskı Önizle",(_,_)=>Print(true)));
        actions.Controls.Add(MakeButton("Şablonu Kaydet",(_,_)=>SaveTemplate()));
        actions.Controls.Add(MakeButton("Varsayılan Ölçüler",(_,_)=>RestoreDefaults()));
        actions.Controls.Add(MakeButton("Hızlı Ölçü",(_,_)=>ShowQuickSizes()));
        // Opens a separate test designer with the same product data and barcode drawer. Its result
        // is not read back into this form.
        actions.Controls.Add(MakeButton("Sürükle-Bırak (TEST)",(_,_)=>{using var designer=new DragDropLabelDesigner(productName,barcode,formattedPrice,drawCode128);designer.ShowDialog(this);}));
        // Handlers are attached after every value is set, so filling in the template does not
        // raise Changed.
        foreach(var control in numeric.Values)control.ValueChanged+=(_,_)=>Changed();
        paper.SelectedIndexChanged+=(_,_)=>Changed();direction.SelectedIndexChanged+=(_,_)=>Changed();
        showName.CheckedChanged+=(_,_)=>Changed();showCode.CheckedChanged+=(_,_)=>Changed();showPrice.CheckedChanged+=(_,_)=>Changed();
        initializing=false;
        // When the form is first shown, it is shrunk and re-centred if it is larger than the
        // screen's working area. Changed then runs for the first time to fill in the status line
        // and the preview.
        Shown+=(_,_)=>{var area=Screen.FromControl(this).WorkingArea;if(Width>area.Width||Height>area.Height){Size=new(Math.Min(Width,area.Width),Math.Min(Height,area.Height));Location=new(area.Left+(area.Width-Width)/2,area.Top+(area.Height-Height)/2);}Changed();};
    }
    /// <summary>
    /// Creates an auto-sized action button wired to the given click handler.
    /// </summary>
    private static Button MakeButton(string label,EventHandler handler)
    {var button=new Button{Text=label,AutoSize=true,Height=35,Padding=new(10,2,10,2),Margin=new(5)};button.UseVisualStyleBackColor=true;button.Click+=handler;return button;}
    /// <summary>
    /// Adds a bold section title that spans both columns of a new 35-pixel row at the bottom of the
    /// table.
    /// </summary>
    private static void AddHeader(TableLayoutPanel table,string label)
    {var h=new Label{Text=label,Height=31,Dock=DockStyle.Fill,ForeColor=Color.FromArgb(20,67,122),Font=new("Segoe UI",9,FontStyle.Bold),TextAlign=ContentAlignment.BottomLeft};
     // RowCount++ returns the old count, so the header goes into the row that has just been
     // appended.
     int row=table.RowCount++;table.RowStyles.Add(new(SizeType.Absolute,35));table.Controls.Add(h,0,row);table.SetColumnSpan(h,2);}
    /// <summary>
    /// Appends a 35-pixel row with a caption in column 0 and the given control, filling its cell,
    /// in column 1.
    /// </summary>
    private static void AddControl(TableLayoutPanel table,string label,Control field)
    {int row=table.RowCount++;table.RowStyles.Add(new(SizeType.Absolute,35));
     table.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true},0,row);
     field.Dock=DockStyle.Fill;field.Margin=new(2,3,2,3);table.Controls.Add(field,1,row);}
    /// <summary>
    /// Creates a number box and registers it under key. Because NumericUpDown rejects a Value
    /// outside Minimum..Maximum, the incoming value is clamped first; for example, a loaded LabelW
    /// of 250 becomes 200.
    /// </summary>
    private void AddNumber(TableLayoutPanel table,string text,string key,decimal value,decimal min,decimal max,int decimals=2,decimal increment=.1m)
    {var number=new NumericUpDown{Minimum=min,Maximum=max,DecimalPlaces=decimals,Increment=increment,ThousandsSeparator=false,
        Value=Math.Clamp(value,min,max)};number.TextAlign=HorizontalAlignment.Right;numeric[key]=number;AddControl(table,text,number);}
    /// <summary>
    /// Sets the three visibility checkboxes from the layout and places them side by side in one
    /// non-wrapping row.
    /// </summary>
    private Control BuildToggles(LabelGeometry layout)
    {showName.Checked=layout.ShowName;showCode.Checked=layout.ShowCode;showPrice.Checked=layout.ShowPrice;
     var row=new FlowLayoutPanel{WrapContents=false,AutoScroll=true};
     foreach(var check in new[]{showName,showCode,showPrice}){check.AutoSize=true;check.Margin=new(1,5,6,1);check.Font=new("Segoe UI",8F);row.Controls.Add(check);}
     return row;}
    /// <summary>
    /// Throws if key was never registered with AddNumber.
    /// </summary>
    private decimal Number(string key)=>numeric[key].Value;
    /// <summary>
    /// Builds a fresh LabelGeometry from the current control values. Callers get a snapshot that
    /// later control edits do not change.
    /// </summary>
    private LabelGeometry Current()=>new(){LabelW=Number("LabelW"),LabelH=Number("LabelH"),GapX=Number("GapX"),GapY=Number("GapY"),
        MarginL=Number("MarginL"),MarginR=Number("MarginR"),MarginT=Number("MarginT"),MarginB=Number("MarginB"),
        ShiftX=Number("ShiftX"),ShiftY=Number("ShiftY"),
        BarcodeX=Number("BarcodeX"),BarcodeY=Number("BarcodeY"),BarcodeW=Number("BarcodeW"),BarcodeH=Number("BarcodeH"),
        NameX=Number("NameX"),NameY=Number("NameY"),NameW=Number("NameW"),CodeX=Number("CodeX"),CodeY=Number("CodeY"),CodeW=Number("CodeW"),
        PriceX=Number("PriceX"),PriceY=Number("PriceY"),PriceW=Number("PriceW"),NameFontPt=Number("NameFontPt"),CodeFontPt=Number("CodeFontPt"),PriceFontPt=Number("PriceFontPt"),
        NumberOfLabels=Number("NumberOfLabels"),Columns=Number("Columns"),PaperIndex=paper.SelectedIndex,DirectionIndex=direction.SelectedIndex,
        ShowName=showName.Checked,ShowCode=showCode.Checked,ShowPrice=showPrice.Checked};
    static void GuardUiTestFile(string path)
    {
    }

    /// <summary>
    /// Returns the saved template or, when the file is absent, holds JSON null, or any read or
    /// parse step throws, a default layout. Properties missing from the JSON keep their initializer
    /// defaults.
    /// </summary>
    private static LabelGeometry LoadTemplate()
    {
        try
        {
            GuardUiTestFile(TemplatePath);
            if(File.Exists(TemplatePath))return JsonSerializer.Deserialize<LabelGeometry>(File.ReadAllText(TemplatePath))??new();
        }
        catch(Exception)
        {
        }

        return new();
    }
    /// <summary>
    /// Resets all controls to the LabelGeometry defaults as one batch, with a single Changed at the
    /// end.
    /// </summary>
    private void RestoreDefaults()
    {
        // Sıfırlama işlemi ayarlar ve varsayılan değerleri okumayı da kapsar; olay dönüşlerini
        // ve ölçü doğrulamasını tüm parçalar hazır olana kadar geciktirir.
        var defaults=new LabelGeometry();var properties=typeof(LabelGeometry).GetProperties();initializing=true;
        foreach(var pair in numeric){
            // Box keys with no matching decimal property are left unchanged.
            var value=properties.FirstOrDefault(p=>p.Name==pair.Key)?.GetValue(defaults);
            if(value is decimal number)pair.Value.Value=Math.Clamp(number,pair.Value.Minimum,pair.Value.Maximum);
        }
        // Defaults give A4 in portrait.
        paper.SelectedIndex=defaults.PaperIndex;direction.SelectedIndex=defaults.DirectionIndex;
        showName.Checked=defaults.ShowName;showCode.Checked=defaults.ShowCode;showPrice.Checked=defaults.ShowPrice;
        initializing=false;
        Changed();
    }
    /// <summary>
    /// Lets the user pick one of three preset label sizes, then rescales the default layout to it.
    /// Closing the picker without pressing the button leaves everything unchanged.
    /// </summary>
    private void ShowQuickSizes()
    {
        using var selector=new Form{Text="RALRANOR | Hazır Etiket Ölçüleri",Width=470,Height=280,
            MinimumSize=new(420,250),StartPosition=FormStartPosition.CenterParent,
            BackColor=Color.White,Font=new("Segoe UI",10F)};
        var list=new ListBox{Dock=DockStyle.Fill};
        list.Items.AddRange(new object[]{"Küçük - 30 × 20 mm","Standart - 40 × 25 mm","Büyük - 60 × 40 mm"});
        list.SelectedIndex=1;selector.Controls.Add(list);
        var apply=new Button{Text="Ölçüyü Uygula (Önizleme)",Dock=DockStyle.Bottom,Height=42};
        selector.Controls.Add(apply);
        apply.Click+=(_,_)=>{selector.DialogResult=DialogResult.OK;};
        if(selector.ShowDialog(this)!=DialogResult.OK)return;
        // Önizleme güvenli, baskı için yazıcı seçili olsa da ticarî baskı işlemi yapılmaz.
        decimal width=list.SelectedIndex==0?30:(list.SelectedIndex==2?60:40);
        // Defaults are restored first so that gaps, margins and fonts start from their defaults.
        // Positions, sizes and font sizes are then rescaled.
        decimal height=list.SelectedIndex==0?20:(list.SelectedIndex==2?40:25);RestoreDefaults();
        // initializing is set again here because RestoreDefaults has already cleared it and called
        // Changed once.
        var d=new LabelGeometry();initializing=true;
        // Horizontal values scale by the width ratio and vertical values by the height ratio. For
        // Small, 30 × 20, sx is 30/40 = 0.75 and sy is 20/25 = 0.8.
        var sx=width/d.LabelW;var sy=height/d.LabelH;
        // For Small, BarcodeW becomes 37 × 0.75 = 27.75 and NameW becomes 39 × 0.75 = 29.25. Gaps
        // and margins keep their defaults.
        foreach(var key in new[]{"LabelW","BarcodeX","BarcodeW","NameX","NameW","CodeX","CodeW","PriceX","PriceW"}){
            if(!numeric.TryGetValue(key,out var box))continue;decimal original=(decimal)typeof(LabelGeometry).GetProperty(key)!.GetValue(d)!;
            box.Value=Math.Clamp(Math.Round(original*sx,2),box.Minimum,box.Maximum);}
        // Font sizes follow the height ratio only. For Large, 60 × 40, sy is 1.6, so the price
        // font becomes 8 × 1.6 = 12.8 pt and BarcodeH becomes 10.5 × 1.6 = 16.8 mm.
        foreach(var key in new[]{"LabelH","BarcodeY","BarcodeH","NameY","CodeY","PriceY","NameFontPt","CodeFontPt","PriceFontPt"}){
            if(!numeric.TryGetValue(key,out var box))continue;decimal original=(decimal)typeof(LabelGeometry).GetProperty(key)!.GetValue(d)!;
            box.Value=Math.Clamp(Math.Round(original*sy,2),box.Minimum,box.Maximum);}
        initializing=false;Changed();
    }
    /// <summary>
    /// Saves only a layout that passes Validate. An invalid one is reported and nothing is written.
    /// </summary>
    private void SaveTemplate()
    {
        var l=Current();
        if(!Validate(l,out var error,out _,out _,out _)){RalranorDialogs.Show(this,error,"Etiket Ölçüleri",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
        try
        {
            GuardUiTestFile(TemplatePath);
            Directory.CreateDirectory(Path.GetDirectoryName(TemplatePath)!);
            string temporaryPath=TemplatePath+".tmp";
            GuardUiTestFile(TemplatePath);
            GuardUiTestFile(temporaryPath);
            // Writing to a temporary file first means that, if the write fails, the existing
            // template is not touched.
            File.WriteAllText(temporaryPath,JsonSerializer.Serialize(l,new JsonSerializerOptions{WriteIndented=true}));
            GuardUiTestFile(temporaryPath);
            GuardUiTestFile(TemplatePath);
            // Overwrites any earlier template in one move once the new JSON is complete.
            File.Move(temporaryPath,TemplatePath,true);
            RalranorDialogs.Show(this,"Etiket şablonu kaydedildi. Ticari veritabanına dokunulmadı.","RALRANOR Etiket",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        catch(Exception ex){RalranorDialogs.Show(this,"Şablon kaydedilemedi: "+ex.Message,"RALRANOR Etiket",MessageBoxButtons.OK,MessageBoxIcon.None);}
    }
    /// <summary>
    /// Returns the paper size in mm. For A4 this is 210 × 297, swapped when landscape. For roll
    /// paper it is exactly one row of labels plus the margins: the defaults give 4 + 4 + 3 × 40 + 2
    /// × 2 = 132 by 4 + 4 + 25 = 33.
    /// </summary>
    private static (float Width,float Height) PaperSize(LabelGeometry l)
    {
        if(l.PaperIndex==0)return l.DirectionIndex==0?(210,297):(297,210);
        return ((float)(l.MarginL+l.MarginR+l.Columns*l.LabelW+(l.Columns-1)*l.GapX),(float)(l.MarginT+l.MarginB+l.LabelH));
    }
    /// <summary>
    /// Checks, in order, that the labels fit the paper, that the barcode lies inside the label,
    /// that each shown text box lies inside the label, and that the bars are wide enough; only the
    /// first failure is reported. On success, perPage is the number of labels per sheet, and the
    /// paper size is always returned.
    /// </summary>
    private bool Validate(LabelGeometry l,out string error,out int perPage,out float paperW,out float paperH)
    {
        var paper=PaperSize(l);paperW=paper.Width;paperH=paper.Height;perPage=0;
        decimal printableW=(decimal)paperW-l.MarginL-l.MarginR,printableH=(decimal)paperH-l.MarginT-l.MarginB;
        error="";
        // The 0.001 mm tolerance absorbs the decimal-to-float round trip of the paper size.
        // Without it, roll paper, whose width equals the labels plus margins exactly, could fail
        // to fit by a rounding error.
        if(l.Columns*l.LabelW+(l.Columns-1)*l.GapX>printableW+.001m||l.LabelH>printableH+.001m)
            error="Etiketler seçilen kağıda sığmıyor. Sütun, boşluk veya kağıt boyutlarını değiştirin.";
        else if(l.BarcodeX<0||l.BarcodeY<0||l.BarcodeX+l.BarcodeW>l.LabelW||l.BarcodeY+l.BarcodeH>l.LabelH)
            error="Barkod alanı etiketin dışına taşıyor. X, Y, en ve boy değerlerini kontrol edin.";
        else if(l.ShowName&&(l.NameY+TextHeight(l.NameFontPt)>l.LabelH||l.NameX+l.NameW>l.LabelW)
              ||l.ShowCode&&(l.CodeY+TextHeight(l.CodeFontPt)>l.LabelH||l.CodeX+l.CodeW>l.LabelW)
              ||l.ShowPrice&&(l.PriceY+TextHeight(l.PriceFontPt)>l.LabelH||l.PriceX+l.PriceW>l.LabelW))
            error="Yazılardan biri etiketin dışına taşıyor. X / Y / en / punto değerlerini kontrol edin.";
        else
        {
            // Code128 Code Set B width: START + characters + check + STOP, each element character value * width.
            int checksum=104;
            // Code128 set B checksum: the start value 104 plus each character's value times its
            // 1-based position. The sum is reduced mod 103 below.
            for(int i=0;i<barcode.Length;i++)checksum+=(barcode[i]-32)*(i+1);
            // The count starts at a fixed 20 modules before the symbols' own widths are added.
            int modules=20;
            // Sums the widths of the start symbol, each data symbol, the check symbol and the stop
            // symbol.
            foreach(var value in new[]{104}.Concat(barcode.Select(c=>c-32)).Concat(new[]{checksum%103,106}))
                modules+=code128Patterns[value].Sum(c=>char.ToUpperInvariant(c)-'A'+1);
            // Width of one narrow bar in mm. If the total were 200 modules, the default 37 mm
            // barcode would give 0.185 mm, which is below the 0.19 mm limit and so rejected.
            decimal module=l.BarcodeW/modules;
            if(module<.19m)error=$"Barkod çizgileri fazla ince ({module:0.000} mm). En az 0,19 mm için barkod enini büyütün veya kısa barkod kullanın.";
        }
        if(error.Length>0)return false;
        // A4 fits as many rows as floor((printableH + GapY) / (LabelH + GapY)). With the defaults
        // this is (289 + 2) / 27, which gives 10 rows and 30 labels per page. Roll paper always
        // holds one row.
        int rows=l.PaperIndex==0?(int)Math.Floor((printableH+l.GapY)/(l.LabelH+l.GapY)):1;
        perPage=rows*(int)l.Columns;
        if(perPage<=0){error="Bu sayfaya etiket sığmıyor.";return false;}
        return true;
    }
    /// <summary>
    /// Converts points to mm and adds 0.7 mm of line room. At 7 pt this gives 2.47 + 0.7, about
    /// 3.17 mm.
    /// </summary>
    private static decimal TextHeight(decimal fontPt){return fontPt*25.4m/72m+.7m;}
    /// <summary>
    /// Updates the status line in green with the sizes and labels per page, or in red with the
    /// validation message, then repaints the preview.
    /// </summary>
    private void Changed()
    {
        if(initializing)return;
        var l=Current();bool ok=Validate(l,out var error,out var perPage,out var paperW,out var paperH);
        status.ForeColor=ok?Color.FromArgb(19,99,60):Color.Firebrick;
        status.Text=ok
            ?$"Etiket: {l.LabelW:0.00} × {l.LabelH:0.00} mm   |   Kağıt: {paperW:0.00} × {paperH:0.00} mm\nSayfa başına: {perPage}   |   Baskı düzeltme: X {l.ShiftX:+0.00;-0.00;0.00} / Y {l.ShiftY:+0.00;-0.00;0.00} mm"
            :"Ölçü uyarısı: "+error;
        preview.Invalidate();
    }
    /// <summary>
    /// Creates a font sized in world units, so it is measured in whatever units the Graphics
    /// currently uses. For 7 pt this is 2.47, which means 2.47 mm on the printer page and in the
    /// scaled preview.
    /// </summary>
    private static Font MillimeterFont(decimal pt,bool bold=false)
    {
        // Yazı boyutu dünya biriminde verilir; 1 pt = 25.4/72 mm.
        return new("Arial",(float)(pt*25.4m/72m),bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.World);
    }
    /// <summary>
    /// Draws one label whose top-left corner is at x,y, in the Graphics' current millimetre units.
    /// The barcode is always drawn, and the three text lines only when enabled. Each text is
    /// centred in its box, kept on one line and cut with an ellipsis when too long.
    /// </summary>
    private void PaintLabel(Graphics g,LabelGeometry l,float x,float y)
    {
        g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.None;
        using var titleFont=MillimeterFont(l.NameFontPt,true);
        using var codeFont=MillimeterFont(l.CodeFontPt);
        using var priceFont=MillimeterFont(l.PriceFontPt,true);
        using var sf=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Near,FormatFlags=StringFormatFlags.NoWrap,Trimming=StringTrimming.EllipsisCharacter};
        var label=new RectangleF(x,y,(float)l.LabelW,(float)l.LabelH);
        if(l.ShowName) g.DrawString(productName,titleFont,Brushes.Black,new RectangleF(label.Left+(float)l.NameX,label.Top+(float)l.NameY,(float)l.NameW,(float)TextHeight(l.NameFontPt)),sf);
        drawCode128(g,barcode,new RectangleF(label.Left+(float)l.BarcodeX,label.Top+(float)l.BarcodeY,(float)l.BarcodeW,(float)l.BarcodeH));
        if(l.ShowCode) g.DrawString(barcode,codeFont,Brushes.Black,new RectangleF(label.Left+(float)l.CodeX,label.Top+(float)l.CodeY,(float)l.CodeW,(float)TextHeight(l.CodeFontPt)),sf);
        if(l.ShowPrice) g.DrawString(formattedPrice,priceFont,Brushes.Black,new RectangleF(label.Left+(float)l.PriceX,label.Top+(float)l.PriceY,(float)l.PriceW,(float)TextHeight(l.PriceFontPt)),sf);
    }
    /// <summary>
    /// Draws the current layout even when it is invalid, so the user can see what is overflowing.
    /// </summary>
    private void PaintPreview(object? sender,PaintEventArgs e)
    {
        if(preview.Width<100||preview.Height<100)return;
        var l=Current();float unit=(float)l.LabelW,unitH=(float)l.LabelH;
        // Pixels per mm, leaving 70 pixels across and 95 down for the rulers and footer. For a 500
        // × 400 panel and a 40 × 25 label, the scale is min(430/40, 305/25) = 10.75.
        float scale=Math.Min((preview.ClientSize.Width-70)/unit,(preview.ClientSize.Height-95)/unitH);
        if(scale<=0)return;
        // Centres the label in the panel. In the example above, x is 35 and y is (400 − 268.75) /
        // 2, about 65.6.
        float x=(preview.ClientSize.Width-unit*scale)/2,y=(preview.ClientSize.Height-unitH*scale)/2;
        var g=e.Graphics;g.Clear(preview.BackColor);
        using var paper=new SolidBrush(Color.White);g.FillRectangle(paper,x,y,unit*scale,unitH*scale);
        // 1 mm aralıklı ızgara.
        var state=g.Save();
        g.TranslateTransform(x,y);g.ScaleTransform(scale,scale);
        // Dividing by scale keeps the grid lines about 0.55 pixels wide on screen, whatever the
        // zoom.
        using var line=new Pen(Color.FromArgb(226,232,240),Math.Max(.005F,.55F/scale));
        for(int i=1;i<unit;i++)g.DrawLine(line,i,0,i,unitH);
        for(int i=1;i<unitH;i++)g.DrawLine(line,0,i,unit,i);
        PaintLabel(g,l,0,0);g.Restore(state);
        using var edge=new Pen(Color.FromArgb(66,100,145),1.3F);g.DrawRectangle(edge,x,y,unit*scale,unitH*scale);
        using var font=new Font("Segoe UI",8F);using var text=new SolidBrush(Color.FromArgb(45,65,92));
        // Ruler ticks every 5 mm along the top and the left, with longer ticks at multiples of 10.
        for(int i=0;i<=unit;i+=5){float px=x+i*scale;g.DrawLine(Pens.SteelBlue,px,y-6,px,y-(i%10==0?15:10));g.DrawString(i.ToString(),font,text,px-7,y-31);}
        for(int i=0;i<=unitH;i+=5){float py=y+i*scale;g.DrawLine(Pens.SteelBlue,x-6,py,x-(i%10==0?15:10),py);g.DrawString(i.ToString(),font,text,x-33,py-8);}
        g.DrawString("Önizleme ölçeklidir; gerçek baskı boyutu için test etiketi ölçün.",font,text,12,preview.Height-22);
    }
    /// <summary>
    /// Validates the layout and sets up one PrintDocument. With previewOnly it only shows the print
    /// preview. Otherwise it asks for confirmation and opens the printer dialog before printing.
    /// Any failure while setting up or printing is shown to the user.
    /// </summary>
    private void Print(bool previewOnly)
    {
        var l=Current();
        if(!Validate(l,out var error,out var perPage,out var paperW,out var paperH)){RalranorDialogs.Show(this,error,"Etiket Baskısı",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
        try
        {
            using PrintDocument document=new();
            document.DocumentName="RALRANOR - Milimetrik Barkod Etiketleri";
            // The named printer is used unless the name is blank or is the default-printer entry;
            // in those cases the system default printer stays selected.
            if(!string.IsNullOrWhiteSpace(printerName)&&printerName!="Windows varsayılan yazıcı")
                document.PrinterSettings.PrinterName=printerName;
            if(!document.PrinterSettings.IsValid)throw new InvalidOperationException("Geçerli bir yazıcı seçilmedi. Ayarlar > Yazıcı bölümünü kontrol edin.");
            // Kağıt ölçüleri inçin yüzde biri cinsinden verilir.
            int HundredthsOfInch(float mm)=>(int)Math.Round(mm*100f/25.4f);
            if(l.PaperIndex==0)
            {
                // Prefers the printer's own A4 entry and falls back to a custom 210 × 297 mm size.
                var paperKind=document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p=>p.Kind==PaperKind.A4);
                document.DefaultPageSettings.PaperSize=paperKind??new PaperSize("A4",HundredthsOfInch(210),HundredthsOfInch(297));
                document.DefaultPageSettings.Landscape=l.DirectionIndex==1;
            }
            else
            {
                // Roll paper uses a custom page exactly the size computed by PaperSize, always in
                // portrait.
                document.DefaultPageSettings.PaperSize=new PaperSize("RALRANOR Özel Etiket",HundredthsOfInch(paperW),HundredthsOfInch(paperH));
                document.DefaultPageSettings.Landscape=false;
            }
            document.DefaultPageSettings.Margins=new(0,0,0,0);document.OriginAtMargins=false;int printed=0;
            // Resetting the counter at the start of each run lets the same document be rendered
            // again from label 0, as the preview dialog does.
            document.BeginPrint+=(_,_)=>printed=0;
            document.PrintPage+=(_,e)=>
            {
                if(e.Graphics is null)return;
                var g=e.Graphics;
                // From here on, every coordinate and font size is in millimetres.
                g.PageUnit=GraphicsUnit.Millimeter;
                // Margins=0 olduğu için HardMargin, yazıcının inçin yüzde biri olarak raporladığı sol/üst kaçıklıktır.
                // Kullanıcı düzeltmesi bunu düzeltmek için eklenir, etiket ölçüleri değiştirilmez.
                g.TranslateTransform((float)l.ShiftX-e.PageSettings.HardMarginX*.254F,
                                     (float)l.ShiftY-e.PageSettings.HardMarginY*.254F);
                // Each page prints at most perPage labels. Twelve labels on the default roll,
                // where perPage is 3, take four pages.
                int count=Math.Min((int)l.NumberOfLabels,printed+perPage);
                while(printed<count)
                {
                    // Since each page starts at a multiple of perPage, on runs from 0 upward
                    // within the page. On the default A4 layout, label 4 lands in column 1, row 1,
                    // at x 4 + 42 = 46 and y 4 + 27 = 31 mm.
                    int on=printed%perPage,column=on%(int)l.Columns,row=on/(int)l.Columns;
                    float x=(float)(l.MarginL+column*(l.LabelW+l.GapX)),y=(float)(l.MarginT+row*(l.LabelH+l.GapY));
                    PaintLabel(g,l,x,y);printed++;
                }
                // Another page is requested while labels remain.
                e.HasMorePages=printed<(int)l.NumberOfLabels;
            };
            if(previewOnly)
            {
                using PrintPreviewDialog preview=new(){Document=document,Width=1010,Height=690,StartPosition=FormStartPosition.CenterParent};preview.ShowDialog(this);return;
            }
            if(RalranorDialogs.Show(this,$"{(int)l.NumberOfLabels} etiket yazdırılsın mı? İlk kez bu yazıcıyı kullanıyorsanız bir test baskısı alıp cetvelle ölçün.",
                "RALRANOR Etiket Baskısı",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            // Printing happens only if the user confirms the printer dialog.
            using(var dialog=new PrintDialog{Document=document,AllowSomePages=false,UseEXDialog=true})if(dialog.ShowDialog(this)==DialogResult.OK)document.Print();
        }
        catch(Exception ex){RalranorDialogs.Show(this,"Baskı başlatılamadı: "+ex.Message,"RALRANOR Etiket",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    }
    /// <summary>
    /// Double buffering stops the preview from flickering while it repaints, and ResizeRedraw
    /// repaints it on every size change.
    /// </summary>
    private sealed class BufferedPanel:Panel{internal BufferedPanel(){DoubleBuffered=true;ResizeRedraw=true;}}
}
