/*
 * Shows the product-refund dialog for a past sale, works out refund amounts from the entered
 * quantities, and hands the request to SalesRefund. It also holds the VAT helpers and the
 * sale-confirmation dialog used for the current basket. Quantities are kept as whole thousandths
 * of a unit and money as whole cents. The refund dialog and its Refresh and Entered helpers share
 * the grid and the sale info captured from SalesRefund. CurrentVatLines builds per-item
 * gross/net/VAT figures, and VatBands and ConfirmStyledSale summarise them by rate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Opens a modal refund dialog for one sale and reloads the customer, movement and product
    /// lists only when the refund is committed. Without an owner it attaches to the detail dialog
    /// if that is visible, otherwise to this form.
    /// </summary>
    private void ShowFullRefund(int saleId, IWin32Window? preferredOwner = null)
    {
        // Both REFUND and COLLECTION permissions are needed; failing either check ends the method
        // before any data is read.
        if (!RequirePermission("REFUND", "Ürün iadesi") ||
            !RequirePermission("COLLECTION", "Ürün iadesi")) { return; }

        var info = SalesRefund.GetInfo(saleId);
        // A sale already fully refunded gets only a warning and no dialog.
        if (info.Refunded)
        {
            RalranorWarningDialog.Show(this, "İade Tamamlandı", "Bu satışın tamamı daha önce iade edildi.", warningSoundEnabled);
            return;
        }
        var lines = SalesRefund.GetLines(saleId);
        using Form dialog = new()
        {
            Text = "RALRANOR | Ürün ve Tam Satış İadesi", Size = new System.Drawing.Size(980, 750),
            MinimumSize = new System.Drawing.Size(680, 610), StartPosition = FormStartPosition.CenterParent,
            BackColor = System.Drawing.Color.FromArgb(238, 244, 252), Font = new System.Drawing.Font(UiFonts.Family, 10)
        };
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 8 };
        // One height per root row in order; 0 marks the grid row, which takes all remaining space
        // as 100 percent.
        foreach (int h in new[] { 48, 56, 0, 66, 60, 49, 53, 56 }) root.RowStyles.Add(h == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, h));
        root.Controls.Add(new Label { Text = "↶  ÜRÜN / TAM SATIŞ İADESİ", Dock = DockStyle.Fill, BackColor = Ink, ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font(UiFonts.Family, 17, FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleCenter }, 0, 0);
        FlowLayoutPanel top = new() { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false };
        top.Controls.Add(new Label { Text = $"Fiş #{info.Id} • {info.Payment} • Önceki iadeler: {Money(info.Returned)}", AutoSize = true, Margin = new Padding(3, 13, 10, 0) });
        Button all = new() { Text = "Kalanın Tamamını Seç", Width = 175, Height = 35 };
        Button clear = new() { Text = "Seçimi Temizle", Width = 135, Height = 35 };
        top.Controls.Add(all); top.Controls.Add(clear);
        root.Controls.Add(top, 0, 1);
        DataGridView grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows=false, AllowUserToDeleteRows=false, RowHeadersVisible=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor=System.Drawing.Color.White, MultiSelect=false };
        foreach (var h in new[] { "Ürün", "Birim", "Satılan", "Önceki İade", "Kalan", "İade Miktarı" })
        {
            // Only the "İade Miktarı" column (index 5) is editable. Entered, the "all" button and
            // Refresh reach it by index, so the column order here matters.
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name=h,HeaderText=h,ReadOnly=h!="İade Miktarı",SortMode=DataGridViewColumnSortMode.NotSortable,FillWeight=h=="Ürün"?220:90});
        }
        foreach (var l in lines)
        {
            // Sold and Remaining are stored in thousandths, so they are divided by 1000 for
            // display. Sold 2500 with Remaining 1000 shows 2.5 sold, 1.5 already refunded and 1
            // left.
            var i = grid.Rows.Add(l.Name,l.Unit,(decimal)l.Sold/1000,(decimal)(l.Sold-l.Remaining)/1000,(decimal)l.Remaining/1000,0m);
            // The line is kept in Tag so Refresh and the proceed handler can read its Id, Gross
            // and Sold.
            grid.Rows[i].Tag = l;
            // Lines with nothing left to refund are locked and greyed. The "all" button skips
            // them.
            if (l.Remaining <= 0) { grid.Rows[i].ReadOnly = true; grid.Rows[i].DefaultCellStyle.ForeColor = System.Drawing.Color.Gray; }
        }
        // Grid data errors are swallowed instead of thrown. Text that does not parse is then
        // treated as 0 by Entered.
        grid.DataError += (_, e) => e.ThrowException = false;
        root.Controls.Add(grid, 0, 2);
        Label summary = new() { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Ink, Font = new System.Drawing.Font(UiFonts.Family, 11, FontStyle.Bold) };
        root.Controls.Add(summary, 0, 3);
        TextBox reason = new() { Dock = DockStyle.Fill, Multiline = true, MaxLength = 500, PlaceholderText = "İade nedeni (zorunlu, en az 5 karakter)" };
        // The reference box is editable only when the sale has a card portion, matching the check
        // in the proceed handler.
        TextBox reference = new() { Dock = DockStyle.Fill, MaxLength = 200, PlaceholderText = "Kart tutarı varsa POS/banka iade referansı (zorunlu)", Enabled = info.Card > 0 };
        root.Controls.Add(LabeledEntry("İade nedeni (zorunlu)", reason), 0, 4);
        root.Controls.Add(LabeledEntry("POS / banka iade referansı (kart iadesinde zorunlu)", reference), 0, 5);
        root.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis=true, ForeColor=System.Drawing.Color.FromArgb(130,49,48), Text="Miktarı adet veya kg olarak girin (en fazla 3 ondalık). İade tutarı satıştaki iskonto/KDV ile hesaplanır. Karma ödemede nakit/kart payı korunur. Kart iadesini önce bankadan/POS'tan yapın." }, 0, 6);
        FlowLayoutPanel action = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        Button proceed = new() { Text = "İadeyi Kesinleştir", Width = 190, Height = 40, BackColor = Red, ForeColor = System.Drawing.Color.White };
        Button cancel = new() { Text = "Vazgeç", Width = 110, Height = 40, DialogResult = DialogResult.Cancel };
        action.Controls.Add(cancel); action.Controls.Add(proceed);
        root.Controls.Add(action, 0, 7);
        dialog.Controls.Add(root); dialog.CancelButton = cancel;
        // Refresh here is the local function declared below, not Control.Refresh. It recalculates
        // the summary after every change.
        all.Click += delegate { foreach (DataGridViewRow r in grid.Rows) if (!r.ReadOnly) r.Cells[5].Value = r.Cells[4].Value; Refresh(); };
        // Clearing also writes 0 into locked rows, which makes no difference because 0 counts as
        // not selected.
        clear.Click += delegate { foreach (DataGridViewRow r in grid.Rows) r.Cells[5].Value = 0m; Refresh(); };
        grid.CellEndEdit += delegate { Refresh(); };
        proceed.Click += delegate
        {
            // The reason is trimmed before its length is checked, so at least five
            // non-space-padded characters are needed.
            if (string.IsNullOrWhiteSpace(reason.Text) || reason.Text.Trim().Length < 5) { RalranorWarningDialog.Show(dialog, "İade Nedeni", "Lütfen net bir iade gerekçesi girin.", warningSoundEnabled); return; }
            if (info.Card > 0 && string.IsNullOrWhiteSpace(reference.Text)) { RalranorWarningDialog.Show(dialog, "İade Referansı", "Kart tutarının iadesi için POS/banka iade referansı zorunludur.", warningSoundEnabled); return; }
            // Only rows carrying a Line with a positive entered quantity are sent. Zero, negative
            // and unparseable entries are left out.
            var selected = grid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is SalesRefund.Line && Entered(r) > 0).ToList();
            if (selected.Count == 0) { RalranorWarningDialog.Show(dialog, "İade Listesi", "İade edilecek en az bir ürünün miktarını girin.", warningSoundEnabled); return; }
            long refund = 0;
            var quantities = new List<long>();
            foreach (var r in selected)
            {
                var l = (SalesRefund.Line)r.Tag!;
                var qv = Entered(r);
                // The quantity is turned into thousandths. checked makes an oversized entry throw
                // OverflowException instead of wrapping.
                long q = checked((long)Math.Round(qv*1000m, 0, MidpointRounding.AwayFromZero));
                // Rejects more than three decimals and anything under one thousandth. For example,
                // 1.2345 becomes 1235 with a gap of 0.5, so it is refused.
                if (Math.Abs(qv*1000m - q) > .0001m || q < 1) { RalranorWarningDialog.Show(dialog, "İade Miktarı", $"{l.Name} için geçerli miktar girin.", warningSoundEnabled); return; }
                quantities.Add(q);
                // Each line is refunded pro rata to its gross using integer division, which
                // truncates per line. For example, 1500 of 2000 sold on a gross of 5000 gives
                // 1500*5000/2000 = 3750.
                refund = checked(refund + q * l.Gross / l.Sold);
            }
            // The summed amount may not exceed what is still refundable on the sale.
            if (refund > info.Remaining) { RalranorWarningDialog.Show(dialog,"İade Tutarı", $"Seçilen iade {Money(refund)}; kalan iade {Money(info.Remaining)}.", warningSoundEnabled); return; }
            // Any answer other than Yes leaves the dialog open without refunding.
            if (RalranorQuestionDialog.Decide(dialog,"İadeyi onayla", $"Bu iade kesinleştirildiğinde iade tutarı {Money(refund)} olacak. Nakit iadesi kasadan düşecek; kart iadesini ayrıca banka/POS üzerinden yaptınız mı?", "İADE ET", "NAJı ADE ET") != DialogResult.Yes) return;
            try
            {
                // Each selected line id is paired with its quantity, in the order selected.
                SalesRefund.RefundItems(saleId, selected.Select((r, i) => new SalesRefund.RequestLine(((SalesRefund.Line)r.Tag!).Id, quantities[i])).ToList(), reason.Text.Trim(), reference.Text.Trim());
                // Setting DialogResult closes the modal dialog and makes the reload after
                // ShowDialog run. If RefundItems throws InvalidOperationException, its message is
                // shown and the dialog stays open.
                dialog.DialogResult = DialogResult.OK;
            }
            catch (InvalidOperationException exception) { RalranorWarningDialog.Show(dialog, "İade Kontrolü", exception.Message, warningSoundEnabled); }
        };
        // Fills the summary and sets the proceed button's state before the dialog is first shown.
        Refresh();
        var owner=preferredOwner??(detailDialog is { Visible:true }?detailDialog:(IWin32Window)this);
        if (dialog.ShowDialog(owner)==DialogResult.OK){LoadCariler();LoadHareketler();LoadProducts();}

        // Recomputes the preview total with the same per-line formula as the proceed handler, but
        // without the three-decimal check. Proceed is enabled as soon as any row has a positive
        // quantity.
        void Refresh()
        {
            long refund = 0; int count = 0;
            foreach (DataGridViewRow r in grid.Rows)
            {
                if (r.Tag is not SalesRefund.Line l) continue;
                decimal q = Entered(r);
                // Rounding to thousandths here matches the conversion in the proceed handler, so
                // the preview equals the committed amount for valid entries.
                if (q>0) { refund += checked((long)Math.Round(q*1000m, 0, MidpointRounding.AwayFromZero) * l.Gross / l.Sold); count++; }
            }
            summary.Text = $"Seçilen: {count} ürün • İade tutarı: {Money(refund)} • Kalan iade hakkı: {Money(info.Remaining)}";
            proceed.Enabled = count > 0;
        }
        // The typed refund quantity (column 5); text that is no number counts as none.
        decimal Entered(DataGridViewRow r) => decimal.TryParse(Convert.ToString(r.Cells[5].Value), out var entered) ? entered : 0m;
        // Stacks a 19-pixel caption above a text box that fills the rest of the row.
        Control LabeledEntry(string text, TextBox field)
        {
            var c = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};
            c.RowStyles.Add(new RowStyle(SizeType.Absolute,19));
            c.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            c.Controls.Add(new Label{Text=text,Dock=DockStyle.Fill,Font=new System.Drawing.Font(UiFonts.Family,9),TextAlign=System.Drawing.ContentAlignment.MiddleLeft},0,0);
            c.Controls.Add(field,0,1);
            return c;
        }
    }
    /// <summary>
    /// Splits a VAT-inclusive gross into net and VAT. It throws InvalidOperationException for rates
    /// not in AllowedVatRates.
    /// </summary>
    private static (long Net,long Vat)ExtractVat(long grossCents, int percent)
    {
        if(!AllowedVatRates.Contains(percent))throw new InvalidOperationException("Geçersiz KDV oranı: %"+percent);
        // VAT is gross*p/(100+p) rounded half away from zero, and net is the remainder, so net+VAT
        // always equals gross. For example, 1000 at 20 percent gives 166.67, rounded to 167 VAT
        // and 833 net.
        long vat=(long)decimal.Round(grossCents*(decimal)percent/(100+(decimal)percent),0,MidpointRounding.AwayFromZero);
        return(grossCents-vat,vat);
    }
    /// <summary>
    /// Makes one VatLine per basket item in basket order. The rate checks in ExtractVat apply to
    /// every item.
    /// </summary>
    private List<VatLine> CurrentVatLines()
    {
        var result=new List<VatLine>();
        foreach (var item in basket)
        {
            int rate=item.VatRate;
            // Line gross is unit price times quantity in thousandths, divided by 1000 and rounded
            // half away from zero. For example, 1250 cents times 1500 gives 1875. The
            // multiplication throws on overflow.
            long gross=(long)decimal.Round(checked(item.UnitCents*item.QuantityMilli)/1000m,0,MidpointRounding.AwayFromZero);
            var(net,vat)=ExtractVat(gross,rate);
            result.Add(new VatLine(item,rate,gross,net,vat));
        }
        return result;
    }
    /// <summary>
    /// Groups lines by rate in ascending order and sums gross, net and VAT for each rate.
    /// </summary>
    private static List<VatBand>VatBands(IEnumerable<VatLine>lines)=>lines.GroupBy(x=>x.Rate).OrderBy(g=>g.Key).Select(g=>new VatBand(g.Key,g.Sum(x=>x.Gross),g.Sum(x=>x.Net),g.Sum(x=>x.Vat))).ToList();
    /// <summary>
    /// Shows a modal summary of the basket and returns true only when the confirm action sets
    /// DialogResult to Yes.
    /// </summary>
    private bool ConfirmStyledSale(string method,string customer,List<VatLine>lines)
    {
        // Known method codes get their Turkish display spelling. Any other code is shown as it is.
        string label=method=="NAKIT"?"NAKİT":method=="KART"?"KART":method=="VERESIYE"?"VERESİYE":method;
        // Cash is shown in green and card in blue. Every other method, including VERESIYE, is
        // shown in orange.
        Color accent=method=="NAKIT"?Green:method=="KART"?Blue:Orange;
        // Totals are sums of the per-line rounded figures, so they agree with the band totals
        // shown below.
        long gross=lines.Sum(x=>x.Gross),net=lines.Sum(x=>x.Net),vat=lines.Sum(x=>x.Vat);
        using var dialog=Modal("RALRANOR VERESİYE | Satış Onayı",640,590);
        dialog.MinimumSize=new System.Drawing.Size(550,495);
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(15),BackColor=LightBg};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,93));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
        var header=new Label{Dock=DockStyle.Fill,BackColor=Ink,ForeColor=Color.White,Text="  ✓  SATIŞ ONAYI     •     "+label,Font=new Font(UiFonts.Family,17,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};RoundCorners(header,12);root.Controls.Add(header,0,0);
        var card=new Label{Dock=DockStyle.Fill,BackColor=Color.White,Text="  ÖDEME: "+label+"     •     "+lines.Count+" ürün kalemi"+(customer.Length>0?"\n  CARİ: "+customer:"")+"\n  ÖDENECEK TOPLAM: "+Money(gross),ForeColor=accent,Font=new Font(UiFonts.Family,12,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(12,7,7,7)};RoundCorners(card,12);root.Controls.Add(card,0,1);
        var grid=Grid();GridTheme(grid);grid.AutoGenerateColumns=false;
        Col(grid,"Ürün","Ürün",43,DataGridViewContentAlignment.MiddleLeft);Col(grid,"Adet","Adet",12,DataGridViewContentAlignment.MiddleRight);Col(grid,"KDV","KDV",12,DataGridViewContentAlignment.MiddleCenter);Col(grid,"Tutar","Tutar",29,DataGridViewContentAlignment.MiddleRight);
        var table=new DataTable();foreach(var name in new[]{"Ürün","Adet","KDV","Tutar"})table.Columns.Add(name,typeof(string));
        // Quantities are shown from thousandths with three decimals in Turkish formatting. For
        // example, 1500 is displayed as 1,500.
        foreach(var line in lines)table.Rows.Add(line.Item.Name,(line.Item.QuantityMilli/1000m).ToString("N3",CultureInfo.GetCultureInfo("tr-TR")),"%"+line.Rate,Money(line.Gross));
        grid.DataSource=table;root.Controls.Add(grid,0,2);
        // The second line lists the VAT amount for each rate band, in ascending order of rate.
        string taxText="KDV Hariç: "+Money(net)+"     KDV Toplam: "+Money(vat)+"\n"+string.Join("     ",VatBands(lines).Select(b=>"%"+b.Rate+" KDV: "+Money(b.Vat)));
        var taxLabel=new Label{Dock=DockStyle.Fill,Text=taxText,BackColor=System.Drawing.Color.FromArgb(228,242,250),ForeColor=Ink,Font=new Font(UiFonts.Family,11,FontStyle.Bold),Padding=new Padding(13),TextAlign=ContentAlignment.MiddleLeft};RoundCorners(taxLabel,12);root.Controls.Add(taxLabel,0,3);
        var action=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,WrapContents=false,FlowDirection=FlowDirection.RightToLeft};
        action.Controls.Add(Action("✓ Satışı Onayla",accent,delegate{dialog.DialogResult=DialogResult.Yes;dialog.Close();},170));
        action.Controls.Add(Action("× Vazgeç",Ink,delegate{dialog.DialogResult=DialogResult.No;dialog.Close();},133));
        root.Controls.Add(action,0,4);
        // In the right-to-left flow the first control added is the confirm action and the second
        // is cancel. Enter and Esc are bound to them only if Action returns Buttons.
        dialog.Controls.Add(root);dialog.AcceptButton=action.Controls[0] as Button;dialog.CancelButton=action.Controls[1] as Button;
        // Closing with the window's close box leaves the result other than Yes, so it counts as
        // not confirmed.
        return dialog.ShowDialog(this)==DialogResult.Yes;
    }
}
