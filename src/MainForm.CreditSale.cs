/*
 * Builds and drives a dedicated credit-sale screen for a single customer, plus three device-log
 * report views. The screen works on the shared basket: barcode entry copies its text into
 * barcodeInput and calls AddBarcode, and the button handlers end by calling
 * RefreshDedicatedCariSale, which redraws the title, balance, grid and total from basket and
 * preferredSaleCustomerId. OpenSelectedCariBulkSale sets preferredSaleCustomerId and then shows
 * the screen. Saving runs Sell("VERESIYE"); when that leaves both the basket and the customer
 * cleared, ReturnToCariCard reloads the account list and opens that customer's card on a later
 * message. The report methods check the REPORTS permission and then hand a query delegate to
 * ShowDeviceTable.
 */
using Microsoft.Data.Sqlite;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the panel hidden, with four rows: a 60px header, a 96px customer and balance band, a
    /// 75px product-entry band, and the basket taking the rest. The field controls (cariSaleTitle,
    /// cariSaleBalance, cariSaleBarcode, cariSaleLines, cariSaleTotal) are configured in place
    /// rather than created here. Each call therefore adds another set of Resize, TextChanged and
    /// KeyDown handlers to the same objects.
    /// </summary>
    private Panel BuildDedicatedCariSaleScreen()
    {
        Panel root = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(237, 244, 252), Visible = false };
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(15, 12, 15, 12), BackColor = Color.FromArgb(237, 244, 252) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(layout);

        TableLayoutPanel ust = new() { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Ink, Margin = new Padding(0, 0, 0, 7), Padding = new Padding(15, 5, 12, 5) };
        ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ust.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        ust.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "🛒  CARİ SATIŞ", ForeColor = Color.White, Font = new Font(UiFonts.Family, 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        Button changeCari = Action("Cari Seç / Değiştir", Blue, (_, _) =>
        {
            // The customer cannot change while lines are in the basket, so lines picked for one
            // customer are not carried over to another.
            if (basket.Count > 0)
            {
                RalranorDialogs.Show(this, "Sepette ürünler varken cari değiştirilemez. Önce satışı tamamlayın veya sepeti temizleyin.", "Cari Satış", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ChooseSaleCustomer();
            RefreshDedicatedCariSale();
        }, 172);
        changeCari.Dock = DockStyle.Fill;
        ust.Controls.Add(changeCari, 1, 0);
        layout.Controls.Add(ust, 0, 0);

        TableLayoutPanel cariAdi = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White, Padding = new Padding(14, 8, 14, 8), Margin = new Padding(0, 0, 0, 8) };
        cariAdi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        cariAdi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        cariSaleTitle.Dock = DockStyle.Fill;
        cariSaleTitle.TextAlign = ContentAlignment.MiddleLeft;
        cariSaleTitle.ForeColor = Ink;
        cariSaleTitle.Font = new Font(UiFonts.Family, 15, FontStyle.Bold);
        TableLayoutPanel bakiye = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(235, 244, 255), Margin = Padding.Empty, Padding = new Padding(12, 8, 14, 8) };
        bakiye.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
        bakiye.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
        bakiye.Controls.Add(new Label { Text = "MEVCUT BAKİYE", Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 11, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight }, 0, 0);
        cariSaleBalance.Dock = DockStyle.Fill;
        cariSaleBalance.AutoEllipsis = false;
        cariSaleBalance.TextAlign = ContentAlignment.MiddleRight;
        cariSaleBalance.ForeColor = Red;
        cariSaleBalance.Font = new Font(UiFonts.Family, 19, FontStyle.Bold);
        // Resize and TextChanged both refit the font, with 19pt as the starting size. The handle
        // check skips the work while the label has no window yet, for example before the screen is
        // first shown.
        cariSaleBalance.Resize += (_, _) => { if (!cariSaleBalance.IsDisposed && cariSaleBalance.IsHandleCreated) FitBalanceFont(cariSaleBalance, 19); };
        cariSaleBalance.TextChanged += (_, _) => { if (!cariSaleBalance.IsDisposed && cariSaleBalance.IsHandleCreated) FitBalanceFont(cariSaleBalance, 19); };
        bakiye.Controls.Add(cariSaleBalance, 1, 0);
        cariAdi.Controls.Add(cariSaleTitle, 0, 0);
        cariAdi.Controls.Add(bakiye, 1, 0);
        layout.Controls.Add(cariAdi, 0, 1);

        TableLayoutPanel urun = new() { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = Color.White, Padding = new Padding(8), Margin = new Padding(0, 0, 0, 9) };
        urun.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        urun.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185));
        urun.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        cariSaleBarcode.Dock = DockStyle.Fill;
        cariSaleBarcode.Font = new Font(UiFonts.Family, 12F);
        cariSaleBarcode.PlaceholderText = "Barkod okutun; barkodsuz ürün için sağdaki butonu kullanın...";
        cariSaleBarcode.KeyDown += (_, e) =>
        {
            // Only Enter submits. SuppressKeyPress stops the key from also reaching the text box.
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            // AddBarcode reads the shared barcodeInput box, so the scanned text is copied there
            // first. The dedicated box is cleared only after the item has been added.
            barcodeInput.Text = cariSaleBarcode.Text;
            AddBarcode();
            cariSaleBarcode.Clear();
            RefreshDedicatedCariSale();
        };
        urun.Controls.Add(cariSaleBarcode, 0, 0);
        Button barcodeless = Action("+ Barkodsuz Ürün Seç", Blue, (_, _) => { OpenProductChooser(); RefreshDedicatedCariSale(); }, 172);
        barcodeless.Dock = DockStyle.Fill;
        barcodeless.Margin = new Padding(5, 0, 5, 0);
        urun.Controls.Add(barcodeless, 1, 0);
        Button remove = Action("Seçiliyi Sil", Red, (_, _) =>
        {
            // A grid row index equals a basket index, because RefreshDedicatedCariSale adds one
            // row per basket item in basket order. The pattern fails when there is no current row
            // (null). The upper bound guards against a grid that is out of step with the basket.
            int? index = cariSaleLines.CurrentRow?.Index;
            if (index is >= 0 && index.Value < basket.Count)
            {
                basket.RemoveAt(index.Value);
                RefreshBasket();
                RefreshDedicatedCariSale();
            }
        }, 154);
        remove.Dock = DockStyle.Fill;
        urun.Controls.Add(remove, 2, 0);
        layout.Controls.Add(urun, 0, 2);

        TableLayoutPanel sepetPanel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.White, Padding = new Padding(12) };
        sepetPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        sepetPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
        GridTheme(cariSaleLines);
        cariSaleLines.Dock = DockStyle.Fill;
        cariSaleLines.ReadOnly = true;
        cariSaleLines.AllowUserToAddRows = false;
        cariSaleLines.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        sepetPanel.Controls.Add(cariSaleLines, 0, 0);
        // Five columns by two rows. On row 0 the sale-type label sits in column 0, column 1 is
        // empty, and the total spans columns 2 to 4. Row 1 holds home, clear, save,
        // save-and-receipt and close.
        TableLayoutPanel kapatma = new() { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2, Padding = new Padding(2, 8, 2, 2), BackColor = Color.FromArgb(247, 250, 255) };
        kapatma.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16));
        kapatma.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        kapatma.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        kapatma.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
        kapatma.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17));
        kapatma.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        kapatma.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        kapatma.Controls.Add(new Label { Text = "SATIŞ TÜRÜ:  VERESİYE (CARİ)", Dock = DockStyle.Fill, ForeColor = Ink, Font = new Font(UiFonts.Family, 10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        cariSaleTotal.Dock = DockStyle.Fill;
        cariSaleTotal.Font = new Font(UiFonts.Family, 16, FontStyle.Bold);
        cariSaleTotal.ForeColor = Blue;
        cariSaleTotal.TextAlign = ContentAlignment.MiddleRight;
        kapatma.Controls.Add(cariSaleTotal, 2, 0);
        kapatma.SetColumnSpan(cariSaleTotal, 3);
        // Confirmation is only asked when there is something to clear, but the screen is redrawn
        // either way.
        Button clearBasket = Action("Temizle", Color.FromArgb(93, 116, 145), (_, _) => { if (basket.Count > 0) ClearBasketWithConfirmation(); RefreshDedicatedCariSale(); }, 150);
        clearBasket.Dock = DockStyle.Fill;
        kapatma.Controls.Add(clearBasket, 1, 1);
        Button save = Action("Kaydet (F5)", Blue, (_, _) => { SaveDedicatedCariSaleAndReturn(); RefreshDedicatedCariSale(); }, 165);
        save.Dock = DockStyle.Fill;
        kapatma.Controls.Add(save, 2, 1);
        // Runs the same save path as the plain save button.
        Button receipt = Action("Kaydet ve Fiş Göster (F9)", Green, (_, _) => { SaveDedicatedCariSaleAndReturn(); RefreshDedicatedCariSale(); }, 230);
        receipt.Dock = DockStyle.Fill;
        kapatma.Controls.Add(receipt, 3, 1);
        Button home = Action("⌂ Ana Sayfa", Ink, (_, _) => ShowMainScreen(false), 115);
        home.Dock = DockStyle.Fill;
        kapatma.Controls.Add(home, 0, 1);
        Button closeSale = Action("× Kapat", Red, (_, _) => CloseCariSaleToAccounts(), 100);
        closeSale.Dock = DockStyle.Fill;
        kapatma.Controls.Add(closeSale, 4, 1);
        sepetPanel.Controls.Add(kapatma, 0, 1);
        layout.Controls.Add(sepetPanel, 0, 3);

        // F5 and F9 both trigger the same save. The handler is attached to both the panel and the
        // barcode box, so the shortcut also works while the cursor is in the scanner field.
        KeyEventHandler saveShortcuts = (_, e) =>
        {
            if (e.KeyCode == Keys.F5 || e.KeyCode == Keys.F9) { e.Handled = true; SaveDedicatedCariSaleAndReturn(); RefreshDedicatedCariSale(); }
        };
        root.KeyDown += saveShortcuts;
        cariSaleBarcode.KeyDown += saveShortcuts;
        return root;
    }

    private void CloseCariSaleToAccounts()
    {
        // Asks only when the basket has items. Leaving does not empty the basket, so the lines are
        // still there on return.
        if (basket.Count > 0 && RalranorSaleNotice.Confirm(this, "Cari Satıştan Çık", "Sepette kaydedilmemiş ürünler var. Satış ekranından çıkılsın mı? Sepet korunacak.", "Çık") != DialogResult.Yes)
            return;
        ShowCariWorkspace();
        // The list is reloaded only if the account screen actually became visible, and the current
        // selectedId is re-selected so its details refresh.
        if (homeScreen is { IsDisposed: false, Visible: true })
        {
            LoadCariler();
            if (selectedId is not null) SelectCari();
        }
    }

    private void ReturnToCariCard(int customerId)
    {
        ShowCariWorkspace();
        if (homeScreen is null || !homeScreen.Visible) return;
        LoadCariler();
        bool selected = false;
        // Finds the row by its ID cell and moves CurrentCell to the name column so that the grid's
        // current row changes. Success is judged by selectedId after SelectCari, not just by
        // finding the row.
        foreach (DataGridViewRow row in cariler.Rows)
        {
            if (row.Cells["ID"].Value is not null && Convert.ToInt32(row.Cells["ID"].Value) == customerId)
            {
                cariler.CurrentCell = row.Cells["Cari Adı"];
                row.Selected = true;
                SelectCari();
                selected = selectedId == customerId;
                break;
            }
        }
        if (!selected && !string.IsNullOrWhiteSpace(search.Text))
        {
            // Arama filtresi satışı yapılan cariyi gizlerse tüm listeye alınarak
            // aynı kartın doğrudan açılması sağlanır.
            cariSearchDebounce.Stop();
            // The debounce timer is stopped before the search box is cleared and the list is
            // reloaded unfiltered, so a pending filtered reload does not replace that list.
            search.Clear();
            LoadCariler();
            foreach (DataGridViewRow row in cariler.Rows)
            {
                if (row.Cells["ID"].Value is not null && Convert.ToInt32(row.Cells["ID"].Value) == customerId)
                {
                    cariler.CurrentCell = row.Cells["Cari Adı"];
                    row.Selected = true;
                    SelectCari();
                    selected = selectedId == customerId;
                    break;
                }
            }
        }
        if (!selected)
        {
            // The failure is reported through the UI error path instead of being thrown, and the
            // card is not opened.
            ReportUiException(new InvalidOperationException($"Satışı yapılan cari (#{customerId}) listede bulunamadı."), "Satış sonrası cari kartına dönüş");
            return;
        }

        // Kart aynı UI işlemi içinde açılmaz; mevcut işlem bittikten sonra planlı açılır.
        BeginInvoke(new Action(() =>
        {
            // The deferred action runs after the current UI work has finished. It checks again
            // that the form still exists, that CARİ permission holds, and that the selection has
            // not moved to another customer in the meantime.
            if (IsDisposed || !AuthService.Can("CARİ") || selectedId != customerId)
                return;
            try
            {
                SelectCari();
                OpenCariDetail();
            }
            catch (Exception ex)
            {
                ReportUiException(ex, "Cari satış sonrası kart açma");
            }
        }));
    }

    private void SaveDedicatedCariSaleAndReturn()
    {
        // Does nothing without a chosen customer or with an empty basket.
        if (preferredSaleCustomerId is null || basket.Count == 0) return;
        // The id is captured before Sell because the check below expects Sell to clear
        // preferredSaleCustomerId on success. Reading it afterwards would give null.
        int customer = preferredSaleCustomerId.Value;
        Sell("VERESIYE");
        // Satış tamamlanmadıysa sepet korunur; tamamlanan satışta aynı cari kartına geri dönülür.
        if (basket.Count == 0 && preferredSaleCustomerId is null)
            ReturnToCariCard(customer);
    }

    private void OpenSelectedCariBulkSale()
    {
        if (selectedId is null)
            return;
        // Three permissions are checked in order, and the first refusal stops the method.
        if (!RequirePermission("SALES", "Cari toplu satış") || !RequirePermission("CARİ", "Cari toplu satış") || !RequirePermission("COLLECTION", "Veresiye satış"))
            return;
        int customerId = selectedId.Value;
        // A non-empty basket may continue only if it already belongs to this customer. With
        // preferredSaleCustomerId null and two items in the basket, null != id is true, so the
        // sale is blocked.
        if (basket.Count > 0 && preferredSaleCustomerId != customerId)
        {
            RalranorDialogs.Show(detailDialog ?? this, "Sepette başka işlemden kalan ürünler bulunuyor. Önce mevcut satış sepetini tamamlayın veya temizleyin.", "Cari Toplu Satış", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The detail dialog is closed first. The rest is posted with BeginInvoke so that it runs
        // after the close has been processed.
        if (detailDialog is { IsDisposed: false })
            detailDialog.Close();

        BeginInvoke(new Action(() =>
        {
            if (IsDisposed)
                return;
            // Confirms that the customer row still exists when the deferred action runs, before
            // the screen is bound to that id.
            if (Db.Query("SELECT id FROM cariler WHERE id=@id", ("@id", customerId)).Rows.Count == 0)
            {
                RalranorDialogs.Show(this, "Cari kayıt artık bulunamadı.", "Cari Toplu Satış");
                return;
            }
            preferredSaleCustomerId = customerId;
            RefreshSelectedSaleCustomerBanner();
            ShowDedicatedCariSaleScreen();
        }));
    }

    private void ShowDedicatedCariSaleScreen()
    {
        if (!RequirePermission("SALES", "Cari satış") || !RequirePermission("COLLECTION", "Veresiye satış"))
            return;
        // Both a chosen customer and a built screen are required. HideEmbeddedSettings returning
        // false also aborts the switch.
        if (preferredSaleCustomerId is null || cariSaleScreen is null)
            return;
        if (!HideEmbeddedSettings())
            return;
        SetQuickSaleLayout(false);
        if (homeScreen is not null) homeScreen.Visible = false;
        if (dashboardScreen is not null) dashboardScreen.Visible = false;
        if (saleScreen is not null) saleScreen.Visible = false;
        if (stockScreen is not null) stockScreen.Visible = false;
        if (reportScreen is not null) reportScreen.Visible = false;
        cariSaleScreen.Visible = true;
        cariSaleScreen.BringToFront();
        RefreshDedicatedCariSale();
        // Focus is posted so that it is applied after the screen has become visible and been
        // brought to the front.
        BeginInvoke(new Action(() => cariSaleBarcode.Focus()));
    }

    private void RefreshDedicatedCariSale()
    {
        if (cariSaleScreen is null) return;
        if (preferredSaleCustomerId is not null)
        {
            DataTable customer = Db.Query("SELECT ad FROM cariler WHERE id=@id", ("@id", preferredSaleCustomerId.Value));
            // A customer whose row is gone is dropped here, and the title then falls back to the
            // "not selected" text below.
            if (customer.Rows.Count == 0) preferredSaleCustomerId = null;
            else
            {
                cariSaleTitle.Text = "Cari:  " + Convert.ToString(customer.Rows[0]["ad"]);
                // BORC and ODEME amounts are added and every other type is subtracted, all in
                // kuruş. Math.Abs removes the sign before display: a BORC of 5000 against another
                // row of 2000 shows 3000, and 2000 against 3500 shows 1500.
                DataTable totals = Db.Query("SELECT COALESCE(SUM(CASE WHEN tur IN ('BORC','ODEME') THEN tutar_kurus ELSE -tutar_kurus END),0) AS total FROM hareketler WHERE cari_id=@id", ("@id", preferredSaleCustomerId.Value));
                cariSaleBalance.Text = Money(Math.Abs(Convert.ToInt64(totals.Rows[0]["total"])));
            }
        }
        if (preferredSaleCustomerId is null)
            cariSaleTitle.Text = "Cari seçilmedi";
        DataTable lines = new();
        lines.Columns.Add("Ürün Adı");
        lines.Columns.Add("Miktar");
        lines.Columns.Add("Birim Fiyat");
        lines.Columns.Add("Tutar");
        foreach (var item in basket)
        {
            // The line total is unit kuruş times quantity in thousandths, divided by 1000 and
            // rounded half away from zero. For example, 1250 × 1500 / 1000 = 1875, and 333 × 333 =
            // 110889 / 1000 = 110.889, which rounds to 111.
            long total = (long)decimal.Round((decimal)(item.UnitCents * item.QuantityMilli) / 1000m, 0, MidpointRounding.AwayFromZero);
            // The quantity is shown with three decimals, so 1500 thousandths displays as 1.500 in
            // the current culture's number format.
            lines.Rows.Add(item.Name, ((decimal)item.QuantityMilli / 1000m).ToString("N3"), Money(item.UnitCents), Money(total));
        }
        cariSaleLines.DataSource = lines;
        // The footer shows basketSum rather than adding up the rounded per-line totals built
        // above.
        cariSaleTotal.Text = "TOPLAM: " + Money(basketSum);
    }

    private void ShowDeviceActivityReport(string kind, string title, bool failuresOnly)
    { if(!RequirePermission("REPORTS","Raporlar"))return;
      ShowDeviceTable(title,(s,e,u,p,st)=> {
            // When failuresOnly is set, rows whose status is Approved or AKTARILDI are left out.
            string failure = failuresOnly ? " AND durum NOT IN ('Approved','AKTARILDI')" : "";
            // Each text filter switches off when its parameter is an empty string; otherwise it is
            // a substring LIKE match. Dates are compared on the first ten characters of zaman, so
            // start and end must use that same text form. At most 5000 rows are returned, newest
            // first. Null quantity and amount show as empty strings; thousandths are divided by
            // 1000 (three decimals) and kuruş by 100 (two decimals).
            return Db.Query(@"SELECT zaman AS 'Tarih / Saat', kaynak AS 'Kaynak (TEST)',
                durum AS 'Durum', islem_kimligi AS 'İşlem Kimliği',
                urun_adi AS 'Ürün',
                CASE WHEN miktar_milli IS NULL THEN '' ELSE printf('%.3f',miktar_milli/1000.0) END AS 'Miktar (kg)',
                CASE WHEN tutar_kurus IS NULL THEN '' ELSE printf('%.2f',tutar_kurus/100.0) END AS 'Tutar (TL)',
                kullanici AS 'Kullanıcı', aciklama AS 'Açıklama'
                FROM cihaz_islem_gunlugu
                WHERE kaynak=@kind AND substr(zaman,1,10) BETWEEN @start AND @end" + failure + @"
                AND (@user='' OR kullanici LIKE '%' || @user || '%')
                AND (@product='' OR urun_adi LIKE '%' || @product || '%')
                AND (@state='' OR durum LIKE '%' || @state || '%')
                ORDER BY zaman DESC,id DESC LIMIT 5000",("@kind",kind),("@start",s),("@end",e),
                ("@user",u),("@product",p),("@state",st));
        }); }

    private void ShowKgSalesReport()
    { if(!RequirePermission("REPORTS","Raporlar"))return;
      // Only the date range and the product filter are passed on; the user and status inputs are
      // ignored for this report.
      ShowDeviceTable("Kg Ürün Satış Özeti • İADELER DÜŞÜLMÜŞ NET SATIŞ",(s,e,_,p,_)=>ReportsService.KgSales(s,e,p)); }

    private void ShowPosTestDailySummary()
    { if(!RequirePermission("REPORTS","Raporlar"))return;
      // Counts POS_TEST rows per day, newest day first, with separate counts for the four named
      // statuses. Any other status is included only in the overall count.
      ShowDeviceTable("POS Gün Sonu • YALNIZCA TEST / GERÇEK TAHSİLAT YOK",(s,e,_,_,_)=>Db.Query(@"SELECT substr(zaman,1,10) AS 'Gün',
                count(*) AS 'Test Sayısı',
                sum(CASE WHEN durum='Approved' THEN 1 ELSE 0 END) AS 'Sanal Onay',
                sum(CASE WHEN durum='Declined' THEN 1 ELSE 0 END) AS 'Ret',
                sum(CASE WHEN durum='Cancelled' THEN 1 ELSE 0 END) AS 'İptal',
                sum(CASE WHEN durum='Unknown' THEN 1 ELSE 0 END) AS 'Belirsiz',
                'GERÇEK TAHSİLAT DEĞİL' AS 'Uyarı'
                FROM cihaz_islem_gunlugu WHERE kaynak='POS_TEST'
                AND substr(zaman,1,10) BETWEEN @start AND @end
                GROUP BY substr(zaman,1,10) ORDER BY 1 DESC",("@start",s),("@end",e))); }
}
