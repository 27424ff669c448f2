/*
 * Builds a printable receipt for a stored sale and shows it in a modal preview, and also shows a
 * detail window for a credit sale tied to a customer account. PrintReceipt reads the sale header,
 * its line items and any cash/card split through Db. It takes company text and printer options
 * from GetSetting, estimates the page height from that data, and draws the receipt in a PrintPage
 * handler. The document goes to the printer only when the print button is pressed.
 * ShowCreditSaleDetail checks that the sale belongs to the given customer and was recorded as
 * VERESIYE, lists its items in a grid and can open PrintReceipt as a child of its own dialog. A
 * saleDetailIsOpen flag blocks a second detail window while one is open.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// Gathers all data before the page is drawn, so the PrintPage closure only reads captured
    /// locals. The preview and printing can render the page more than once without querying the
    /// database again. When owner is null the preview is parented to this form.
    /// </summary>
    private void PrintReceipt(long saleId, IWin32Window? owner = null)
    {
        // The LEFT JOIN keeps sales with no customer, and COALESCE turns the missing name into an
        // empty string so later Length checks work.
        var sale = Db.Query("""
            SELECT s.id, s.zaman, s.toplam_kurus, s.odeme,
                s.alinan_kurus, s.para_ustu_kurus, COALESCE(c.ad,'') AS cari
            FROM satislar s LEFT JOIN cariler c ON c.id=s.cari_id WHERE s.id=@id
            """, ("@id", saleId));
        if (sale.Rows.Count == 0) throw new InvalidOperationException("Satış kaydı bulunamadı.");
        // The inner join drops any line whose product row no longer exists. ORDER BY k.id prints
        // items in insertion order.
        var lines = Db.Query("""
            SELECT u.ad, k.miktar_milli, k.fiyat_kurus, k.toplam_kurus,
                k.kdv_yuzde, k.kdv_kurus, k.matrah_kurus
            FROM satis_kalemleri k JOIN urunler u ON u.id=k.urun_id
            WHERE k.satis_id=@id ORDER BY k.id
            """, ("@id", saleId));

        var s = sale.Rows[0];
        var total = Convert.ToInt64(s["toplam_kurus"]);
        // Maps the stored payment code to its printed label, and any unknown code falls back to
        // DİĞER. A split-payment row found below overrides this label.
        var odeme = s["odeme"].ToString() switch
        {
            "NAKIT" => "NAKİT",
            "KART" => "KART",
            "VERESIYE" => "VERESİYE",
            _ => "DİĞER"
        };

        // Only the first split row is read; its presence alone switches the label to NAKİT + KART.
        var splitPayment = Db.Query("SELECT nakit_kurus,kart_kurus FROM satis_odeme_parcalari WHERE satis_id=@id",
            ("@id", saleId));
        if (splitPayment.Rows.Count > 0) odeme = "NAKİT + KART";
        var paymentSplitText = splitPayment.Rows.Count > 0
            ? "Nakit: " + Money(Convert.ToInt64(splitPayment.Rows[0]["nakit_kurus"])) +
              " / Kart: " + Money(Convert.ToInt64(splitPayment.Rows[0]["kart_kurus"]))
            : "";

        var cari = s["cari"].ToString() ?? "";
        // Received amount and change stay null when the column is NULL, which hides the ALINAN
        // PARA and PARA ÜSTÜ block and its height allowance.
        var alinanFis = s["alinan_kurus"]==DBNull.Value ? (long?)null : Convert.ToInt64(s["alinan_kurus"]);
        var paraUstuFis = s["para_ustu_kurus"]==DBNull.Value ? (long?)null : Convert.ToInt64(s["para_ustu_kurus"]);
        var firma = GetSetting("firma", "RALRANOR VERESİYE");
        var firmaTelefon = GetSetting("firma_telefon", "").Trim();
        var firmaSahibi = GetSetting("firma_sahibi", "").Trim();
        var ust = GetSetting("ust_bilgi", "SATIŞ FİŞİ");
        var alt = GetSetting("alt_bilgi", "Teşekkür ederiz. İyi günler!");
        // Removes, case-insensitively, any footer text matching this pattern, then trims what is
        // left, so the footer can end up empty.
        alt = Regex.Replace(alt, @"(?i)RALRANOR\s+(?:Veresiye\s+)?Yazılım\s+ücretsizdir\.?", "").Trim();
        // An unparsable timestamp falls back to the current time rather than failing the print.
        if (!DateTime.TryParse(s["zaman"].ToString(), out var ts)) ts = DateTime.Now;
        // Counts distinct non-null VAT rates, and each adds one 23-unit row to the page height,
        // matching the per-rate loop in the totals section.
        var distinctVatCount = lines.Rows.Cast<DataRow>()
            .Where(r => r["kdv_yuzde"] != DBNull.Value)
            .Select(r => Convert.ToInt32(r["kdv_yuzde"]))
            .Distinct()
            .Count();
        // The page height is estimated up front because the paper size must be fixed before
        // printing. Example: two items with one VAT rate and no logo, split, customer, received
        // amount, phone or owner gives 450 + 2×72 + 23 = 617.
        var height = 450
            + (GetSetting("firma_logo_base64", "").Length > 0 ? 65 : 0)
            + (splitPayment.Rows.Count > 0 ? 25 : 0)
            + lines.Rows.Count * 72
            + distinctVatCount * 23
            + (cari.Length > 0 ? 34 : 0)
            + (alinanFis is null ? 0 : 54)
            + (firmaTelefon.Length > 0 ? 22 : 0)
            + (firmaSahibi.Length > 0 ? 22 : 0);

        using var doc = new PrintDocument { DocumentName = $"RALRANOR Satış Fişi #{saleId}" };
        var printerName = GetSetting("yazici", "Windows varsayılan yazıcı");
        // The default-printer label is a sentinel; any other stored value is treated as a printer
        // name.
        if (printerName != "Windows varsayılan yazıcı")
            doc.PrinterSettings.PrinterName = printerName;
        // Only the exact setting "58mm Fiş" selects the narrow layout; any other value prints at
        // 80 mm.
        var narrowReceipt = GetSetting("format", "80mm Fiş") == "58mm Fiş";
        var paperWidth = narrowReceipt ? 228 : 315;
        doc.DefaultPageSettings.PaperSize = new PaperSize(narrowReceipt ? "RALRANOR 58 mm Fiş" : "RALRANOR 80 mm Fiş", paperWidth, height);
        doc.DefaultPageSettings.Margins = new Margins(8, 8, 10, 10);
        doc.OriginAtMargins = false;
        // Drawing runs top to bottom with y as a running cursor, and each block advances y by a
        // fixed step after drawing.
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics; if (g == null) return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float x = narrowReceipt ? 8 : 12;
            // Usable width is the page width minus side insets, with a floor of 130. An 80 mm page
            // of 315 gives 315 − 24 = 291.
            float w = Math.Max(130, e.PageBounds.Width - (narrowReceipt ? 16 : 24));
            float y = 14;
            using var title = new Font(UiFonts.Family, narrowReceipt ? 10 : 13, FontStyle.Bold);
            using var bold = new Font(UiFonts.Family, narrowReceipt ? 8.5f : 10, FontStyle.Bold);
            using var reg = new Font(UiFonts.Family, narrowReceipt ? 7.2f : 8.2f);
            using var small = new Font(UiFonts.Family, narrowReceipt ? 6.2f : 7.2f);
            using var pen = new Pen(Color.Black, .65f);
            using var center = new StringFormat { Alignment=StringAlignment.Center, Trimming=StringTrimming.EllipsisCharacter };
            using var right = new StringFormat { Alignment=StringAlignment.Far, Trimming=StringTrimming.EllipsisCharacter };
            // The logo is created and disposed inside the handler on each render, and a null
            // result skips the logo block.
            using var logo = CompanyLogo();
            if (logo != null)
            {
                // Scales the logo to fit a 125×55 box while keeping its aspect ratio. A 500×100
                // image gives min(0.25, 0.55) = 0.25, drawn at 125×25 and centered horizontally.
                var ratio = Math.Min(125f / logo.Width, 55f / logo.Height);
                var logoW = logo.Width * ratio;
                var logoH = logo.Height * ratio;
                g.DrawImage(logo, x + (w - logoW) / 2f, y, logoW, logoH);
                y += logoH + 5f;
            }
            // Upper-cases with the Turkish culture so that i becomes İ as expected in Turkish
            // text.
            g.DrawString(firma.ToUpper(CultureInfo.GetCultureInfo("tr-TR")), title, Brushes.Black, new RectangleF(x,y,w,29), center); y+=30;
            g.DrawString(ust, reg, Brushes.Black, new RectangleF(x,y,w,25), center); y+=29;
            g.DrawLine(pen, x, y, x+w, y); y+=11;
            g.DrawString($"Fiş No: {saleId}", reg, Brushes.Black, x, y); y+=19;
            g.DrawString($"Tarih: {ts:dd.MM.yyyy HH:mm}", reg, Brushes.Black, x, y); y+=19;
            g.DrawString("Ödeme: "+odeme, reg, Brushes.Black, x, y); y+=21;
            if (paymentSplitText.Length > 0) { g.DrawString(paymentSplitText, small, Brushes.Black, x, y); y+=20; }
            if(cari.Length>0){ g.DrawString("Cari: "+cari, small, Brushes.Black, new RectangleF(x,y,w,33)); y+=34; }
            g.DrawLine(pen,x,y,x+w,y); y+=9;
            g.DrawString("ÜRÜN / ADET", bold, Brushes.Black, x, y); y+=21;
            g.DrawLine(pen,x,y,x+w,y); y+=9;
            // Each item takes a name block at least 21 high, which grows when the name wraps to
            // the width, then a quantity × price line with the total right-aligned in the last 42
            // percent of the width, then a VAT line.
            foreach(DataRow r in lines.Rows)
            {
                // Quantity is stored scaled by 1000, so 1500 becomes 1.5, and the 0.### format
                // hides trailing zeros.
                var ad=r["ad"].ToString()??""; var m=Convert.ToInt64(r["miktar_milli"])/1000m; var fiyat=Money(Convert.ToInt64(r["fiyat_kurus"])); var tutar=Money(Convert.ToInt64(r["toplam_kurus"]));
                var productH = Math.Max(21f, (float)Math.Ceiling(g.MeasureString(ad, reg, (int)w).Height));
                g.DrawString(ad,reg,Brushes.Black,new RectangleF(x,y,w,productH)); y+=productH + 3f;
                g.DrawString($"{m:0.###} x {fiyat}",small,Brushes.Black,new RectangleF(x,y,w*.58f,22)); g.DrawString(tutar,reg,Brushes.Black,new RectangleF(x+w*.58f,y,w*.42f,22),right); y+=24;
                g.DrawString(r["kdv_yuzde"]==DBNull.Value?"KDV: Eski satışta belirtilmemiş":"KDV: %"+Convert.ToInt32(r["kdv_yuzde"]),
                    small,Brushes.Black,x,y); y+=23;
            }
            g.DrawLine(pen,x,y,x+w,y); y+=11;
            // The VAT breakdown is printed only when every line has a rate; a single NULL rate
            // replaces the whole breakdown with one notice. This also keeps the Convert.ToInt32
            // grouping below from seeing DBNull.
            if (!lines.Rows.Cast<DataRow>().Any(r => r["kdv_yuzde"] == DBNull.Value)) {
                var matrah = lines.Rows.Cast<DataRow>().Sum(r => Convert.ToInt64(r["matrah_kurus"]));
                var fisKdv = lines.Rows.Cast<DataRow>().Sum(r => Convert.ToInt64(r["kdv_kurus"]));
                g.DrawString("KDV HARİÇ", reg, Brushes.Black, x, y);
                g.DrawString(Money(matrah), reg, Brushes.Black, new RectangleF(x,y,w,21), right);
                y+=24;
                // Groups lines by VAT rate in ascending order and prints each rate's summed tax.
                foreach (var group in lines.Rows.Cast<DataRow>().GroupBy(r => Convert.ToInt32(r["kdv_yuzde"])).OrderBy(z => z.Key)) {
                    var groupTax = group.Sum(r => Convert.ToInt64(r["kdv_kurus"]));
                    g.DrawString("KDV %" + group.Key, reg, Brushes.Black, x, y);
                    g.DrawString(Money(groupTax), reg, Brushes.Black, new RectangleF(x,y,w,21), right);
                    y+=23;
                }
                g.DrawString("TOPLAM KDV", bold, Brushes.Black, x, y);
                g.DrawString(Money(fisKdv), bold, Brushes.Black, new RectangleF(x,y,w,23), right);
                y+=28;
            } else {
                g.DrawString("Eski satış: KDV oranı kaydedilmemiştir.", small, Brushes.Black, new RectangleF(x, y, w, 35));
                y += 37;
            }
            g.DrawLine(pen,x,y,x+w,y); y+=10;
            g.DrawString("KDV DAHİL TOPLAM",bold,Brushes.Black,x,y); g.DrawString(Money(total),bold,Brushes.Black,new RectangleF(x,y,w,26),right); y+=36;
            // The cash change block needs both the received amount and the change to be present.
            if (alinanFis.HasValue && paraUstuFis.HasValue) {
                g.DrawString("ALINAN PARA", reg, Brushes.Black, x, y); g.DrawString(Money(alinanFis.Value), reg, Brushes.Black, new RectangleF(x,y,w,22), right); y+=24;
                g.DrawString("PARA ÜSTÜ", bold, Brushes.Black, x, y); g.DrawString(Money(paraUstuFis.Value), bold, Brushes.Black, new RectangleF(x,y,w,24), right); y+=30;
            }
            g.DrawLine(pen,x,y,x+w,y); y+=12;
            if (firmaTelefon.Length > 0) { g.DrawString("Tel: " + firmaTelefon, small, Brushes.Black, new RectangleF(x, y, w, 19), center); y += 20; }
            if (firmaSahibi.Length > 0) { g.DrawString("İşletme Sahibi: " + firmaSahibi, small, Brushes.Black, new RectangleF(x, y, w, 19), center); y += 20; }
            g.DrawString(alt, reg, Brushes.Black, new RectangleF(x,y,w,38), center); y+=38;
            // The receipt is always a single page.
            e.HasMorePages=false;
        };
        // The preview shows the page through a PrintPreviewControl bound to the same PrintDocument
        // that the print button later sends.
        using var preview = Modal((narrowReceipt ? "58" : "80") + " mm Satış Fişi | #" + saleId, 610, 785);
        preview.MinimumSize = new Size(480, 620);
        var layout = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=3, Padding=new Padding(14), BackColor=Color.FromArgb(236,244,252) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        var info = new Label {
            Text = $"{(narrowReceipt ? "58" : "80")} mm FİŞ ÖNİZLEMESİ   •   {odeme}   •   {Money(total)}",
            Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter, BackColor=Ink, ForeColor=Color.White, Font=new Font(UiFonts.Family,13,FontStyle.Bold)
        };
        // AutoZoom fits the whole receipt page inside the control.
        var previewControl = new PrintPreviewControl { Dock=DockStyle.Fill, Document=doc, AutoZoom=true, BackColor=Color.FromArgb(225,231,241), UseAntiAlias=true };
        var buttons = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.LeftToRight, WrapContents=false, AutoScroll=true };
        buttons.Controls.Add(Action("× Kapat", Ink, (_, _) => preview.Close(), 132));
        buttons.Controls.Add(Action("⎙ Fişi Yazdır", Green, (_, _) => {
            try {
                // Fails early with a readable message when the configured printer name does not
                // resolve to an installed printer.
                if (!doc.PrinterSettings.IsValid)
                    throw new InvalidOperationException("Geçerli yazıcı seçilmedi. Ayarlar → Yazıcı / Çıktı bölümünü kontrol edin.");
                // The preview left its own controller on doc: the standard one sends the page to the printer.
                doc.PrintController = new StandardPrintController();
                doc.Print();
                // Any exception from validation or printing is caught and shown in a dialog, so
                // the preview stays open.
                RalranorDialogs.Show("Fiş yazıcıya gönderildi.", "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) {
                RalranorDialogs.Show(ex.Message, "Yazdırma hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }, 161));
        buttons.Controls.Add(new Label { Text = "Satış kaydedildi. Yazdırmak isteğe bağlıdır.", ForeColor=Ink, AutoSize=true, Margin=new Padding(9,17,15,0) });
        layout.Controls.Add(info,0,0); layout.Controls.Add(previewControl,0,1); layout.Controls.Add(buttons,0,2);
        preview.Controls.Add(layout);
        // Blocks until the preview closes, and the using declarations then dispose the dialog and
        // the document.
        preview.ShowDialog(owner ?? this);
    }

    /// <summary>
    /// Shows one credit sale's items, but only if that sale belongs to customerId and was recorded
    /// as VERESIYE.
    /// </summary>
    private void ShowCreditSaleDetail(int saleId, int customerId)
    {
        // Reentrancy guard: a second call while the window is open returns at once. The finally
        // block clears the flag on every exit, including the early return and exceptions.
        if (saleDetailIsOpen) return;
        saleDetailIsOpen = true;
        try
        {
            // Filtering on customer and payment type as well as the sale id means a mismatched
            // pair yields no row instead of showing another customer's sale.
            var dt = Db.Query("""
                SELECT s.id, s.zaman, s.odeme, s.toplam_kurus,
                    COALESCE(s.aciklama,'') AS aciklama, c.ad AS cari
                FROM satislar s INNER JOIN cariler c ON s.cari_id=c.id
                WHERE s.id=@sale AND s.cari_id=@cari AND s.odeme='VERESIYE'
                """,
                ("@sale", saleId), ("@cari", customerId));
            // An empty result shows an informational message only; nothing is deleted or changed.
            if (dt.Rows.Count == 0) { RalranorDialogs.Show("Bağlı veresiye satışı bulunamadı. Cari hareketi korunmuştur.", "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Unlike the receipt query, the LEFT JOIN keeps lines whose product row is gone,
            // giving them a placeholder name and empty code and barcode.
            var items = Db.Query("""
                SELECT COALESCE(u.ad, 'Ürün kaydı yok') AS Ad,
                    COALESCE(u.kod, '') AS Kod, COALESCE(u.barkod, '') AS Barkod,
                    k.miktar_milli AS Miktar, k.fiyat_kurus AS Fiyat, k.toplam_kurus AS Tutar,
                    k.kdv_yuzde AS Kdv
                FROM satis_kalemleri k LEFT JOIN urunler u ON u.id=k.urun_id
                WHERE k.satis_id=@sale ORDER BY k.id
                """, ("@sale", saleId));
            var row = dt.Rows[0];
            using var d = Modal("Veresiye Satış Detayı #" + saleId, 910, 650);
            d.MinimumSize = new Size(700, 510);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(18), BackColor = LightBg };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            layout.Controls.Add(new Label { Text = "🛒  VERESİYE SATIŞ DETAYI    # " + saleId, Dock = DockStyle.Fill, BackColor = Ink, ForeColor = Color.White, Font = new Font(UiFonts.Family,16,FontStyle.Bold), Padding=new Padding(16), TextAlign = ContentAlignment.MiddleLeft }, 0,0);
            // Falls back to the raw stored text when the timestamp cannot be parsed.
            var whenText = DateTime.TryParse(row["zaman"].ToString(), out var whenValue)
                ? whenValue.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"))
                : row["zaman"].ToString();
            var summary = new Label { Text = $"CARİ: {row["cari"]}\nTarih: {whenText}     Ödeme: VERESİYE     TOPLAM: {Money(Convert.ToInt64(row["toplam_kurus"]))}",
                Dock = DockStyle.Fill, BackColor = Color.White, Font=new Font(UiFonts.Family,11,FontStyle.Bold), ForeColor=Ink, Padding=new Padding(14), TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(summary,0,1);

            // Every column is a preformatted string, so the grid only displays values and does not
            // format them.
            var itemTable = new DataTable(); foreach (var c in new[] { "Ürün", "Stok Kodu", "Barkod", "Adet", "Birim Fiyat", "KDV", "Tutar" }) itemTable.Columns.Add(c, typeof(string));
            // Quantity is divided by 1000 and shown with three decimals in Turkish format, and a
            // NULL VAT rate is shown as Belirsiz.
            foreach(DataRow r in items.Rows) itemTable.Rows.Add(r["Ad"].ToString(), r["Kod"].ToString(), r["Barkod"].ToString(), (Convert.ToInt64(r["Miktar"])/1000m).ToString("N3",CultureInfo.GetCultureInfo("tr-TR")), Money(Convert.ToInt64(r["Fiyat"])), r["Kdv"]==DBNull.Value ? "Belirsiz" : "%" + r["Kdv"], Money(Convert.ToInt64(r["Tutar"])));
            // Columns are added by hand and bound by name to the string table, because
            // AutoGenerateColumns is turned off.
            var grid = Grid(); GridTheme(grid); grid.AutoGenerateColumns = false;
            Col(grid,"Ürün","Ürün Adı",32,DataGridViewContentAlignment.MiddleLeft); Col(grid,"Stok Kodu","Stok Kodu",15,DataGridViewContentAlignment.MiddleLeft);
            Col(grid,"Barkod","Barkod",17,DataGridViewContentAlignment.MiddleLeft);
            Col(grid,"Adet","Miktar",10,DataGridViewContentAlignment.MiddleRight); Col(grid,"Birim Fiyat","Birim Fiyat",13,DataGridViewContentAlignment.MiddleRight);
            Col(grid,"KDV","KDV",8,DataGridViewContentAlignment.MiddleCenter); Col(grid,"Tutar","Tutar",13,DataGridViewContentAlignment.MiddleRight);
            grid.DataSource = itemTable;
            layout.Controls.Add(grid,0,2);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true };
            buttons.Controls.Add(Action("× Kapat", Ink, (_, _) => d.Close(), 120));
            // Passes this dialog as the owner, so the receipt preview opens on top of it.
            buttons.Controls.Add(Action("⎙ Fiş Gör / Yazdır", Green, (_, _) => PrintReceipt(saleId, d), 180));
            layout.Controls.Add(buttons,0,3);
            d.Controls.Add(layout);
            // Parents to detailDialog while it is visible, otherwise to the main form.
            d.ShowDialog(detailDialog is { Visible: true } ? detailDialog : this);
        }
        catch (Exception ex) { RalranorDialogs.Show("Satış detayı açılamadı: " + ex.Message, "RALRANOR Veresiye", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally
        {
            // Resetting here re-enables the window for the next call whatever path the try block
            // took.
            saleDetailIsOpen = false;
        }
    }
}
