/*
 * Builds the home dashboard of the credit-sales form and keeps its figures current.
 * BuildModernDashboard lays out six cards in a three-by-two grid and hooks the period selectors
 * and the root's visibility to RefreshModernDashboard. RefreshModernDashboard reads sales, refunds
 * and stock from the database into the form's grids and labels. It also stores one net total per
 * day in chartValues. DrawModernDashboardChart paints only from chartValues, so a refresh must
 * fill that array before the Invalidate it issues repaints the chart. Every figure is gated by
 * AuthService permission checks, and ShowCariWorkspace swaps the visible screen over to the home
 * screen.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using System.Windows.Forms;
using Forms = System.Windows.Forms;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Places the recent-sales and low-stock cards in the top row with the quick actions on the
    /// right. The summary, trend and device cards fill the bottom row, and the columns split
    /// 40/34/26 percent.
    /// </summary>
    Control BuildModernDashboard()
    {
        var root = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=3, RowCount=2, BackColor=Color.FromArgb(237,244,252), Padding=new Padding(5), Margin=Padding.Empty };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,34)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,26)); root.RowStyles.Add(new RowStyle(SizeType.Percent,48)); root.RowStyles.Add(new RowStyle(SizeType.Percent,52));
        // This button stays enabled for every user, so the REPORTS permission is checked only when
        // it is clicked.
        var salesAction=DashboardOutlineButton("☷  Tüm Satışlar", (_,_)=>{ if(RequirePermission("REPORTS","Satış raporları")) ShowReports(); });
        root.Controls.Add(DashCard("▥  SON SATIŞLAR", dashboardRecentSales, salesAction), 0, 0);
        var stockAction=DashboardOutlineButton("◇  Stok Durumu", (_,_)=>ShowStockScreen());
        root.Controls.Add(DashCard("⚠  DÜŞÜK STOK UYARILARI", dashboardLowStock, stockAction), 1, 0);
        var actions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,BackColor=Color.White,Padding=new Padding(2),Margin=Padding.Empty}; actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); for(int rr=0;rr<3;rr++)actions.RowStyles.Add(new RowStyle(SizeType.Percent,100f/3));
        // Each entry pairs a button label and colour with the permission it needs and the screen
        // it opens. The six entries exactly fill the two-by-three actions grid.
        var options=new (string Text,Color Color,string Permission,Action Run)[]{("🛒  Hızlı Satış (BHS)",Color.FromArgb(14,104,229),"BHS",ShowBhsScreen),("▥  Barkodlu Satış (PLU)",Color.FromArgb(116,70,216),"SALES",()=>ShowMainScreen(true)),("＋  Ürün Ekle",Color.FromArgb(0,163,107),"PRODUCT_EDIT",()=>EditProduct(false,0)),("◇  Stok Yönetimi",Color.FromArgb(245,127,30),"STOCK",ShowStockScreen),("♟  Cari İşlemleri",Color.FromArgb(30,82,152),"CARİ",ShowCariWorkspace),("▥  Raporlar",Color.FromArgb(70,99,143),"REPORTS",ShowReports)};
        // The button's Enabled state uses the permission as it stands at build time, and the click
        // handler checks it again. Placement uses index%2 for the column and index/2 for the row,
        // so entry 3 lands in column 1, row 1.
        for(int index=0;index<options.Length;index++){var opt=options[index];var b=Action(opt.Text,opt.Color,(_,_)=>{if(RequirePermission(opt.Permission,opt.Text))opt.Run();},110);b.Dock=DockStyle.Fill;b.Margin=new Padding(5);b.Font=new Font(UiFonts.Family,10,FontStyle.Bold);b.Enabled=AuthService.Can(opt.Permission);actions.Controls.Add(b,index%2,index/2);}
        root.Controls.Add(DashCard("ϟ  HIZLI İŞLEMLER", actions), 2, 0);
        var stats=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5};for(int rr=0;rr<5;rr++)stats.RowStyles.Add(new RowStyle(SizeType.Percent,20));
        var statRows=new(string Title,Label Value)[]{("Toplam Satış",dashboardSalesCount),("Satılan Ürün Adedi",dashboardItemCount),("Satış Tutarı (KDV Hariç)",dashboardNet),("Toplam KDV",dashboardVat),("GENEL TOPLAM",dashboardTotal)};
        // Row 4 (GENEL TOPLAM) gets a tinted background and larger type, and row 3 (Toplam KDV)
        // shows its value in orange. The value labels are form fields, so a later refresh changes
        // their text in place.
        for(int index=0;index<statRows.Length;index++){var row=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=index==4?Color.FromArgb(220,235,255):Color.White};row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));row.Controls.Add(DashText(statRows[index].Title,index==4?12:10,index==4),0,0);var value=statRows[index].Value;value.Dock=DockStyle.Fill;value.TextAlign=ContentAlignment.MiddleRight;value.Font=new Font(UiFonts.Family,(index==4?18:12),FontStyle.Bold);value.ForeColor=index==3?Color.FromArgb(237,107,20):Color.FromArgb(16,58,117);row.Controls.Add(value,1,0);stats.Controls.Add(row,0,index);}
        // SelectedIndex is set before the handler is attached, so building the dashboard does not
        // set off a refresh.
        dashboardPeriod.Items.AddRange(new object[]{"Bugün","Son 7 Gün","Bu Ay"});dashboardPeriod.SelectedIndex=0;dashboardPeriod.SelectedIndexChanged+=(_,_)=>RefreshModernDashboard();
        root.Controls.Add(DashCard("▥  SATIŞ ÖZETİ",stats,dashboardPeriod),0,1);
        dashboardTrendPeriod.Items.AddRange(new object[]{"Son 7 Gün","Son 14 Gün"});dashboardTrendPeriod.SelectedIndex=0;dashboardTrendPeriod.SelectedIndexChanged+=(_,_)=>RefreshModernDashboard();
        // The chart control keeps no data of its own; it repaints from chartValues.
        dashboardChart.Paint += DrawModernDashboardChart;
        var trend=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1};trend.RowStyles.Add(new RowStyle(SizeType.Percent,85));trend.RowStyles.Add(new RowStyle(SizeType.Percent,15));
        trend.Controls.Add(dashboardChart,0,0);trend.Controls.Add(dashboardChartLabel,0,1);dashboardChartLabel.Dock=DockStyle.Fill;dashboardChartLabel.TextAlign=ContentAlignment.MiddleCenter;dashboardChartLabel.ForeColor=Color.FromArgb(78,98,125);
        root.Controls.Add(DashCard("⌁  SATIŞ TRENDİ",trend,dashboardTrendPeriod),1,1);
        var statusRows=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,BackColor=Color.White,Padding=new Padding(4,3,4,3),Margin=Padding.Empty};for(int rr=0;rr<4;rr++)statusRows.RowStyles.Add(new RowStyle(SizeType.Percent,25));
        AddDeviceStatusRow(statusRows,0,"▣","Yazıcı",dashboardPrinterStatus);
        AddDeviceStatusRow(statusRows,1,"▣","2. Ekran",dashboardSecondScreenStatus);
        AddDeviceStatusRow(statusRows,2,"◇","Terazi",dashboardScaleStatus);
        AddDeviceStatusRow(statusRows,3,"▤","POS Cihazı",dashboardPosStatus);root.Controls.Add(DashCard("▣  CİHAZ DURUMU",statusRows),2,1);RefreshDashboardDeviceStatus();
        // The figures are read each time the dashboard comes into view, the opening screen included.
        root.VisibleChanged+=(_,_)=>{if(root.Visible)RefreshModernDashboard();};
        return root;
    }
    /// <summary>
    /// Builds one status line with a symbol, a title and the status label that is passed in. Even
    /// and odd rows alternate between two blue shades.
    /// </summary>
    static void AddDeviceStatusRow(TableLayoutPanel host,int rowIndex,string symbol,string title,Label status)
    {
        var row=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=new Padding(1,2,1,2),Padding=new Padding(5,1,7,1),BackColor=rowIndex%2==0?Color.FromArgb(244,249,255):Color.FromArgb(233,242,253)};
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,27));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48));
        row.Controls.Add(DashText(symbol,13,true,Color.FromArgb(43,100,171)),0,0);
        row.Controls.Add(DashText(title,10,true),1,0);status.Dock=DockStyle.Fill;status.TextAlign=ContentAlignment.MiddleRight;status.AutoEllipsis=true;status.Font=new Font(UiFonts.Family,9,FontStyle.Bold);status.ForeColor=Color.FromArgb(88,102,123);row.Controls.Add(status,2,0);host.Controls.Add(row,0,rowIndex);
    }
    /// <summary>
    /// Of the four devices, only the second screen is actually detected; the printer, scale and POS
    /// labels get fixed text. The second screen reads active when a non-primary monitor exists and
    /// customerScreen is shown and not disposed. It reads passive when the monitor exists but the
    /// window is not shown, and not connected otherwise.
    /// </summary>
    void RefreshDashboardDeviceStatus()
    {
        bool secondScreenAvailable = Screen.AllScreens.Any(screen=>!screen.Primary);
        bool secondScreenActive = secondScreenAvailable && customerScreen is {IsDisposed:false,Visible:true};
        dashboardSecondScreenStatus.Text = secondScreenActive ? "● Aktif" : secondScreenAvailable ? "○ Pasif" : "— Bağlı değil";
        dashboardSecondScreenStatus.ForeColor = secondScreenActive ? Color.FromArgb(0,135,91) : secondScreenAvailable ? Color.FromArgb(166,104,20) : Color.FromArgb(100,113,132);
        dashboardPrinterStatus.Text = "Kontrol edilmedi";
        dashboardScaleStatus.Text = "Bağlantı doğrulanmadı";
        dashboardPosStatus.Text = "Bağlantı doğrulanmadı";
    }
    /// <summary>
    /// The guards run in order: permission, then the home screen must exist, then
    /// HideEmbeddedSettings must return true. If any of them fails, the current screen stays as it
    /// is.
    /// </summary>
    void ShowCariWorkspace()
    {
        if (!RequirePermission("CARİ", "Cari işlemleri")) return;
        if (homeScreen == null) return;
        if (!HideEmbeddedSettings()) return;
        if (stockScreen != null) stockScreen.Visible = false;
        if (reportScreen != null) reportScreen.Visible = false;
        if (cariSaleScreen != null) cariSaleScreen.Visible = false;
        if (saleScreen != null) saleScreen.Visible = false;
        if (dashboardScreen != null) dashboardScreen.Visible = false;
        homeScreen.Visible = true; SetQuickSaleLayout(false);
        homeScreen.BringToFront();
    }
    void RefreshModernDashboard()
    {
        // Without a live dashboard or the CARİ permission, the method returns silently and the
        // labels keep their previous text.
        if (dashboardScreen == null || dashboardScreen.IsDisposed || !AuthService.Can("CARİ")) return;
        try
        {
            // Index 1 starts six days back, so the range covers seven days including today. Index
            // 2 starts on the first of the month, and anything else means today only. end is
            // tomorrow and is used as an exclusive bound, so all of today is included.
            string start=dashboardPeriod.SelectedIndex==1 ? DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd") : dashboardPeriod.SelectedIndex==2 ? DateTime.Today.ToString("yyyy-MM-01") : DateTime.Today.ToString("yyyy-MM-dd");
            string end=DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            // This list ignores the chosen period and always shows the latest 25 sale lines.
            // Quantities are stored in thousandths and prices in kurus, and both are scaled for
            // display.
            var recent=Db.Query(@"SELECT substr(s.zaman,1,16) AS 'Tarih / Saat',
                COALESCE(u.ad,'Ürün') AS 'Ürün',
                printf('%.3f', k.miktar_milli/1000.0) AS 'Adet',
                k.fiyat_kurus/100.0 AS 'Birim Fiyat', k.toplam_kurus/100.0 AS 'Tutar'
                FROM satis_kalemleri k JOIN satislar s ON s.id=k.satis_id
                LEFT JOIN urunler u ON u.id=k.urun_id ORDER BY s.zaman DESC,k.id DESC LIMIT 25");
            // The query runs even without the REPORTS permission, but the grid then gets an empty
            // table.
            dashboardRecentSales.DataSource=AuthService.Can("REPORTS")?recent:new DataTable();
            // Lists only active products with a positive threshold whose stock is at or below it.
            // The largest shortfall comes first: stock 2000 against a threshold of 5000 (−3000)
            // sorts before 4000 against 5000 (−1000).
            var low=Db.Query(@"SELECT ad AS 'Ürün',
                ROUND(stok_milli/1000.0,3) AS 'Mevcut Stok',
                ROUND(kritik_stok_milli/1000.0,3) AS 'Minimum'
                FROM urunler WHERE aktif=1 AND kritik_stok_milli>0 AND stok_milli<=kritik_stok_milli
                ORDER BY stok_milli-kritik_stok_milli,ad LIMIT 25");
            dashboardLowStock.DataSource=low;
            // Each sale counts as 1, and each refund subtracts its tam_iade count and its total,
            // so both figures are net. Dates are compared as local yyyy-MM-dd strings, which sort
            // the same way as the dates themselves.
            var totals=Db.Query(@"SELECT COALESCE(SUM(adet),0) adet,COALESCE(SUM(toplam_kurus),0) toplam FROM (
                SELECT zaman,1 adet,toplam_kurus FROM satislar UNION ALL
                SELECT zaman,-tam_iade,-toplam_kurus FROM ralranor_iade_raporu)
                WHERE date(zaman,'localtime')>=@start AND date(zaman,'localtime')<@end",("@start",start),("@end",end));
            var qty=Db.Query(@"SELECT COALESCE(SUM(miktar),0) qty FROM (
                SELECT s.zaman,k.miktar_milli miktar FROM satis_kalemleri k JOIN satislar s ON s.id=k.satis_id
                UNION ALL SELECT zaman,-miktar_milli FROM ralranor_iade_kalem_raporu)
                WHERE date(zaman,'localtime')>=@start AND date(zaman,'localtime')<@end",("@start",start),("@end",end));
            // The total stays in kurus until Money formats it. The net and VAT labels only point
            // the user to the report centre.
            long total=Convert.ToInt64(totals.Rows[0]["toplam"]); dashboardSalesCount.Text=AuthService.Can("REPORTS")?totals.Rows[0]["adet"].ToString()??"0":"Yetki gerekli"; dashboardItemCount.Text=AuthService.Can("REPORTS")?(Convert.ToInt64(qty.Rows[0]["qty"])/1000m).ToString("N3",CultureInfo.GetCultureInfo("tr-TR")):"Yetki gerekli"; dashboardTotal.Text=AuthService.Can("REPORTS")?Money(total):"Yetki gerekli"; dashboardNet.Text="Rapor merkezinden incele"; dashboardVat.Text="Rapor merkezinden incele";
            // The trend length is chosen on its own and does not follow the summary period.
            int days=dashboardTrendPeriod.SelectedIndex==1?14:7;
            string trendSql=@"SELECT date(zaman,'localtime') gun,COALESCE(SUM(toplam_kurus),0) toplam FROM (
                SELECT zaman,toplam_kurus FROM satislar UNION ALL SELECT zaman,-toplam_kurus FROM ralranor_iade_raporu)
                WHERE date(zaman,'localtime')>=@start AND date(zaman,'localtime')<@end GROUP BY date(zaman,'localtime')";
            // The start is today minus (days−1), so a 7-day trend covers today and the six days
            // before it.
            var rows=Db.Query(trendSql,("@start",DateTime.Today.AddDays(-(days-1)).ToString("yyyy-MM-dd")),("@end",end));
            // Negative refund totals are preserved and rendered below zero on the trend chart.
            var byDay=rows.Rows.Cast<DataRow>().ToDictionary(r=>r["gun"].ToString()??"",r=>(decimal)Convert.ToInt64(r["toplam"])/100m);
            // Without REPORTS, the chart gets `days` zeros and draws flat.
            if(!AuthService.Can("REPORTS"))chartValues=new decimal[days];
            else chartValues=Enumerable.Range(0,days).Select(i=>byDay.GetValueOrDefault(DateTime.Today.AddDays(-(days-1)+i).ToString("yyyy-MM-dd"),0m)).ToArray();
            dashboardChartLabel.Text=$"{days} günlük net satış toplamı (₺)";dashboardChart.Invalidate(); RefreshDashboardDeviceStatus();
        }
        catch(Exception ex){dashboardChartLabel.Text="Özet yüklenemedi: "+ex.Message;}
    }
    void DrawModernDashboardChart(object? sender,PaintEventArgs e)
    {
        var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
        var rect=dashboardChart.ClientRectangle;if(rect.Width<100||rect.Height<90||chartValues.Length==0)return;
        decimal[] data=chartValues;int count=data.Length;float left=44,right=rect.Right-16,top=24,bottom=rect.Bottom-30;
        if(right<=left||bottom<=top)return;
        // The scale always includes zero. Span is at least 1, so an all-zero series does not
        // divide by zero. For values from −100 to 500 the span is 600, and the zero line sits
        // 500/600 of the way down the plot.
        decimal min=Math.Min(0,data.Min()),max=Math.Max(0,data.Max()),span=Math.Max(1,max-min);
        float Y(decimal value)=>top+(float)((max-value)/span)*(bottom-top);
        // Each value sits at the centre of its own slot; with 7 values, index 0 is 1/14 of the
        // width from the left.
        float X(int index)=>left+(right-left)*(index+0.5f)/count;
        using var grid=new Pen(Color.FromArgb(221,232,247));
        using var zero=new Pen(Color.FromArgb(135,160,190),1.5f);
        using var positive=new SolidBrush(Color.FromArgb(84,158,234));
        using var negative=new SolidBrush(Color.FromArgb(232,111,119));
        using var stroke=new Pen(Color.FromArgb(18,100,192),2.6f);
        using var point=new SolidBrush(Color.White);
        using var pointStroke=new Pen(Color.FromArgb(18,100,192),2);
        using var axisFont=new Font(UiFonts.Family,8);
        using var axisText=new SolidBrush(Color.FromArgb(92,113,142));
        for(int i=0;i<=4;i++)
        {
            // Five gridlines run from max down to min in quarter steps. Labels of 1000 or more are
            // divided by 1000 and given a "b" suffix, so 12000 shows as "12b".
            decimal value=max-(span*i/4m);float y=Y(value);g.DrawLine(grid,left,y,right,y);
            string label=Math.Abs(value)>=1000?(value/1000m).ToString("N0",CultureInfo.GetCultureInfo("tr-TR"))+"b":value.ToString("N0",CultureInfo.GetCultureInfo("tr-TR"));
            g.DrawString(label,axisFont,axisText,2,y-7);
        }
        float zeroY=Y(0);g.DrawLine(zero,left,zeroY,right,zeroY);
        // A bar is 54 percent of its slot but never wider than 24 px.
        float barWidth=Math.Min(24,(right-left)/count*.54f);var points=new PointF[count];
        for(int i=0;i<count;i++)
        {
            float x=X(i),y=Y(data[i]);points[i]=new PointF(x,y);
            float rectTop=Math.Min(y,zeroY),height=Math.Abs(zeroY-y);
            // Bars shorter than 1 px are skipped, and negative days are drawn in red from the zero
            // line downward.
            if(height>=1)g.FillRectangle(data[i]<0?negative:positive,x-barWidth/2,rectTop,barWidth,height);
            // With more than 7 values, only every third date and the last one are labelled
            // (indices 0, 3, 6, 9, 12 and 13 for 14 days). Otherwise every date is labelled.
            if(i%(count>7?3:1)==0||i==count-1){string label=DateTime.Today.AddDays(-(count-1)+i).ToString("dd.MM");var size=g.MeasureString(label,axisFont);g.DrawString(label,axisFont,axisText,x-size.Width/2,bottom+7);}
        }
        // The connecting line needs at least two points, and each point gets a white dot with a
        // blue outline.
        if(count>1)g.DrawLines(stroke,points);foreach(var pt in points){g.FillEllipse(point,pt.X-3.5f,pt.Y-3.5f,7,7);g.DrawEllipse(pointStroke,pt.X-3.5f,pt.Y-3.5f,7,7);}
    }
}
