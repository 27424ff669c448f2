/*
 * Builds the customer and supplier account workspace of the main form and fills its detail panel
 * for the selected account. BuildModernCariWorkspace lays out a header row of buttons and a body
 * split between a searchable account grid and a detail card, and stores the labels and buttons it
 * must update later in fields. RefreshModernCariDetails reads those fields, selectedId and the ad,
 * tel and adres text boxes, queries balance, risk limit and sales figures, and writes them into
 * the metric labels. The builder has to run first, because the refresh returns at once while the
 * title label is null or disposed. The Dash helpers are factories for styled grids, labels,
 * buttons and titled cards.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the root control without attaching it anywhere. The search box and the cariler grid
    /// are existing fields that are restyled and placed here rather than created. Labels and
    /// buttons that RefreshModernCariDetails changes are assigned to modernCari* fields as they are
    /// built.
    /// </summary>
    private Control BuildModernCariWorkspace()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(5), Padding = new Padding(3), BackColor = Color.FromArgb(237, 244, 252) };
        // The header row is fixed at 53 pixels and the body takes all the remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 53));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // The title column stretches, and the three buttons get fixed widths of 146, 120 and 160
        // pixels.
        var head = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, BackColor = Color.FromArgb(226,238,254), Padding = new Padding(12,3,7,3) };
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146));
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        head.Controls.Add(CariText("CARİ HESAPLAR   •   Müşteri ve tedarikçi yönetimi", 13.8f, true), 0, 0);
        head.Controls.Add(CariButton("＋ Yeni Cari", Color.FromArgb(11,97,232), () => EditCari(true)), 1, 0);
        // Starts disabled. RefreshModernCariDetails enables it only while selectedId has a value,
        // so deleting is only possible once an account is selected.
        modernCariDeleteAction = CariButton("× Cari Sil", Color.FromArgb(185,40,53), DeleteCari);
        modernCariDeleteAction.Enabled = false;
        head.Controls.Add(modernCariDeleteAction, 2, 0);
        // Kept in a field so its caption can be changed after the build. Its click runs through
        // Safe.
        reminderBadge = CariButton("🔔 Ödemeler (0)", Color.FromArgb(211,124,26), () => Safe(() => ShowReminderList(false)));
        head.Controls.Add(reminderBadge, 3, 0);
        root.Controls.Add(head, 0, 0);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = Padding.Empty, Margin = Padding.Empty, BackColor = Color.FromArgb(237, 244, 252) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

        var listCard = CariCard();
        // Rows from top to bottom hold the search line (54 px), the count caption (43 px), the
        // grid (all remaining height) and the footer (42 px).
        var list = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, BackColor = Color.White };
        list.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        list.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
        list.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        list.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        var searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 77));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
        // The shared search box is changed in place, so any handlers already attached to it stay
        // in effect.
        search.PlaceholderText = "⌕  Cari adı veya telefon ile ara...";
        search.Dock = DockStyle.Fill; search.Margin = new Padding(3,6,5,5); search.Font = new Font(UiFonts.Family,11f);
        searchRow.Controls.Add(search, 0, 0);
        var filter = new Button { Text = "⌕  Filtre / Ara", Dock = DockStyle.Fill, BackColor = Color.FromArgb(231,240,255), ForeColor = cariNavy, Font = new Font(UiFonts.Family,9.2f,FontStyle.Bold), FlatStyle = FlatStyle.Flat, Margin = new Padding(4,6,4,5)};
        filter.FlatAppearance.BorderColor = Color.FromArgb(192,211,238);
        // Moves focus back to the search box and then reloads the list through LoadCariler.
        filter.Click += (_, _) => { search.Focus(); LoadCariler(); };
        searchRow.Controls.Add(filter, 1, 0);
        list.Controls.Add(searchRow, 0, 0);
        // RefreshModernCariDetails rewrites this caption with the grid's row count, so 12 rows
        // gives "♟  CARİ LİSTESİ (12)".
        modernCariCount = CariText("♟  CARİ LİSTESİ", 13.3f, true); list.Controls.Add(modernCariCount, 0, 1);
        cariler.Dock = DockStyle.Fill; cariler.Margin = new Padding(2,0,2,0); cariler.RowTemplate.Height = 42; cariler.GridColor = Color.FromArgb(220,232,248); cariler.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; cariler.RowHeadersVisible = false; cariler.DefaultCellStyle.Padding = new Padding(7,3,5,3);
        cariler.ColumnHeadersDefaultCellStyle.Font = new Font(UiFonts.Family,10f,FontStyle.Bold); cariler.DefaultCellStyle.Font = new Font(UiFonts.Family,10f);
        cariler.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; cariler.BackgroundColor = Color.White; cariler.BorderStyle = BorderStyle.None; cariler.EnableHeadersVisualStyles = false;
        cariler.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(218,234,254); cariler.ColumnHeadersDefaultCellStyle.ForeColor = cariNavy; cariler.ColumnHeadersHeight = 37;
        cariler.DefaultCellStyle.SelectionBackColor = Color.FromArgb(211,230,255); cariler.DefaultCellStyle.SelectionForeColor = cariNavy; cariler.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(245,249,255);
        list.Controls.Add(cariler, 0, 2);
        // The text set here is only a starting caption and is meant to be replaced once totals are
        // known.
        modernCariListFooter = CariText("Toplam kayıt ve bakiyeler hesaplanıyor...", 9.3f, true, cariNavy); modernCariListFooter.BackColor = Color.FromArgb(241,247,255); modernCariListFooter.Padding = new Padding(8,0,4,0);
        list.Controls.Add(modernCariListFooter, 0, 3);
        listCard.Controls.Add(list);
        body.Controls.Add(listCard, 0, 0);

        var detailCard = CariCard();
        var detail = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1 };
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 73));
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 27));
        var titleRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2};
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58)); titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        titleRow.Controls.Add(new Label { Dock = DockStyle.Fill, Text="●", Font=new Font(UiFonts.Family,22f,FontStyle.Bold), TextAlign=ContentAlignment.MiddleCenter, BackColor=Color.FromArgb(14,99,226), ForeColor=Color.White, Margin=new Padding(0,1,8,3)}, 0, 0);
        var titleText = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
        titleText.RowStyles.Add(new RowStyle(SizeType.Percent, 62)); titleText.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        modernCariTitle = CariText("Cari seçiniz", 15f, true); modernCariKind = CariText("●  CARİ HESAP", 9f, true, Color.FromArgb(33,102,201));
        titleText.Controls.Add(modernCariTitle, 0, 0); titleText.Controls.Add(modernCariKind, 0, 1);
        titleRow.Controls.Add(titleText, 1, 0);
        detail.Controls.Add(titleRow, 0, 0);
        modernCariContact = CariText("☎ Telefon      •      ⌖ Adres", 9.5f, false, Color.FromArgb(67,94,133));
        detail.Controls.Add(modernCariContact, 0, 1);
        // A 2 by 3 grid in which each cell holds one metric tile of equal size.
        var metrics = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin=Padding.Empty, Padding=Padding.Empty }; metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); metrics.RowStyles.Add(new RowStyle(SizeType.Percent,33.33f)); metrics.RowStyles.Add(new RowStyle(SizeType.Percent,33.33f)); metrics.RowStyles.Add(new RowStyle(SizeType.Percent,33.34f));
        // CariMetric returns the tile and hands back its value label through the out parameter.
        // Only that label is kept, so it can be written later.
        metrics.Controls.Add(CariMetric("▤  Toplam Borç", Color.FromArgb(255,235,238), Color.FromArgb(185,40,53), out var mBorc),0,0);
        metrics.Controls.Add(CariMetric("▤  Toplam Alacak", Color.FromArgb(230,250,239), Color.FromArgb(0,126,68), out var mAlacak),1,0);
        metrics.Controls.Add(CariMetric("⬡  Risk Limiti", Color.FromArgb(232,242,255), Color.FromArgb(22,93,211), out var mLimit),0,1);
        metrics.Controls.Add(CariMetric("◴  Kalan Limit", Color.FromArgb(244,236,255), Color.FromArgb(85,48,175), out var mKalan),1,1);
        metrics.Controls.Add(CariMetric("▱  Ortalama Sepet", Color.FromArgb(255,247,228), Color.FromArgb(132,76,13), out var mOrt),0,2);
        metrics.Controls.Add(CariMetric("▦  Son Alışveriş", Color.FromArgb(229,241,255), Color.FromArgb(19,87,180), out var mSon),1,2);
        // Without these assignments the metric fields stay null and RefreshModernCariDetails would
        // fail when it writes the figures.
        modernCariDebt=mBorc; modernCariCredit=mAlacak; modernCariLimit=mLimit; modernCariRemaining=mKalan; modernCariAverage=mOrt; modernCariLastSale=mSon; detail.Controls.Add(metrics,0,2);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1};
        for(int i=0;i<4;i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
        actions.Controls.Add(CariButton("✎ Düzenle", Color.FromArgb(55,99,161), () => EditCari(false)),0,0);
        actions.Controls.Add(CariButton("▤ Ekstre", Color.FromArgb(103,57,197), OpenCariReport),1,0);
        // Both the collection and the payment buttons open the same OpenCariDetail handler. They
        // are kept in fields apart from the other action buttons.
        modernCariPrimaryAction = CariButton("↓ Tahsilat", Color.FromArgb(0,157,98), OpenCariDetail); modernCariSecondaryAction = CariButton("↑ Ödeme", Color.FromArgb(241,111,21), OpenCariDetail);
        actions.Controls.Add(modernCariPrimaryAction,2,0); actions.Controls.Add(modernCariSecondaryAction,3,0);
        detail.Controls.Add(actions,0,3);
        var purchaseCard = CariCard(Color.FromArgb(239,246,255));
        var purchaseInner = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty, Padding = new Padding(4,1,4,3) };
        purchaseInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        purchaseInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        purchaseInner.Controls.Add(CariText("TEDARİKÇİ / STOK ALIM İŞLEMLERİ", 11f, true), 0, 0);
        var purchaseActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty};
        purchaseActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); purchaseActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        var newPurchase = CariButton("＋ Alış Faturası Gir", Color.FromArgb(18,119,135), () => OpenPurchaseInvoice(false, null));
        var purchaseHistory = CariButton("▤ Kayıtlı Alış Faturaları", Color.FromArgb(56,93,154), () =>
        {
            // Three permissions are checked in order, and the || chain stops at the first one
            // refused. The history opens only when all three pass.
            if (!RequirePermission("PURCHASE_REPORT", "Alış faturaları") || !RequirePermission("STOCK", "Alış faturaları") || !RequirePermission("COLLECTION", "Tedarikçi borcu"))
                return;
            ShowPurchaseHistory(this);
        });
        purchaseActions.Controls.Add(newPurchase,0,0); purchaseActions.Controls.Add(purchaseHistory,1,0); purchaseInner.Controls.Add(purchaseActions,0,1);
        purchaseCard.Controls.Add(purchaseInner);
        detail.Controls.Add(purchaseCard,0,4);
        detailCard.Controls.Add(detail); body.Controls.Add(detailCard,1,0);
        root.Controls.Add(body,0,1);
        return root;
    }

    /// <summary>
    /// Does nothing until the workspace has been built. With no selection it resets the panel to
    /// placeholders. Otherwise it fills the title and contact line from the edit boxes and the
    /// metrics from three lookups.
    /// </summary>
    private void RefreshModernCariDetails()
    {
        // Guards against running before BuildModernCariWorkspace, or after the form's controls
        // have been disposed.
        if (modernCariTitle is null || modernCariTitle.IsDisposed) return;
        // Any exception from the queries ends the refresh. The metrics reset to "—" and the error
        // is shown to the user.
        try
        {
            if (modernCariCount is not null) modernCariCount.Text = $"♟  CARİ LİSTESİ ({cariler.Rows.Count})";
            // Keeps the delete button in step with the selection every time the details refresh.
            if (modernCariDeleteAction is not null) modernCariDeleteAction.Enabled = selectedId.HasValue;
            if (!selectedId.HasValue) {
                modernCariTitle.Text = "Cari seçiniz"; modernCariKind.Text = "● CARİ HESAP"; modernCariContact.Text = "—";
                foreach (var l in new[] { modernCariDebt, modernCariCredit, modernCariLimit, modernCariRemaining, modernCariAverage, modernCariLastSale }) if (l is not null) l.Text = "—";
                return;
            }
            // The title comes from the ad edit box, not from the database, so it shows whatever
            // that box holds at the moment.
            modernCariTitle.Text = ad.Text;
            // TEDARIKCI and HER_IKISI get their own captions, and every other value, including an
            // unknown one, reads as customer. Only MUSTERI gets the blue colour; every other
            // value, an unknown one included, is shown in green.
            if (modernCariKind is not null) { var type = PurchaseInvoices.TypeOf(selectedId.Value); modernCariKind.Text = type == "TEDARIKCI" ? "▣  TOPTANCI / TEDARİKÇİ" : type == "HER_IKISI" ? "◇  MÜŞTERİ VE TEDARİKÇİ" : "●  MÜŞTERİ"; modernCariKind.ForeColor = type == "MUSTERI" ? Color.FromArgb(33,102,201) : Color.FromArgb(12,127,109); }
            // Blank phone or address fields are replaced with "Telefon yok" or "Adres yok", so the
            // line never shows an empty slot.
            modernCariContact.Text = $"☎  {(string.IsNullOrWhiteSpace(tel.Text) ? "Telefon yok" : tel.Text)}      •      ⌖  {(string.IsNullOrWhiteSpace(adres.Text) ? "Adres yok" : adres.Text)}";
            // BORC and ODEME rows add their amount and every other type subtracts it. For example,
            // a BORC of 10000 and another row of 4000 give 6000. COALESCE yields 0 for an account
            // with no rows.
            long bakiye = System.Convert.ToInt64(Db.Query("SELECT COALESCE(SUM(CASE WHEN tur IN ('BORC','ODEME') THEN tutar_kurus ELSE -tutar_kurus END),0) AS bakiye\n                FROM hareketler WHERE cari_id=@id", ("@id", selectedId.Value)).Rows[0]["bakiye"]);
            // A limit of zero or less is treated as unlimited in the lines below.
            long limit = ReadCariRiskLimit(selectedId.Value);
            // A positive balance shows as debt and a negative one as credit, and the other field
            // shows 0. For example, with a limit of 50000 and a balance of 6000 the remaining
            // limit is 44000. With a balance of -3000 the debt counts as 0, so the whole 50000
            // remains.
            modernCariDebt.Text = Money(Math.Max(0, bakiye)); modernCariCredit.Text = Money(Math.Max(0, -bakiye)); modernCariLimit.Text = limit <= 0 ? "Sınırsız" : Money(limit); modernCariRemaining.Text = limit <= 0 ? "Sınırsız" : Money(Math.Max(0, limit - Math.Max(0, bakiye)));
            // adet counts sales minus those with a full-return row (tam_iade=1). toplam sums each
            // sale's total less all of its return totals. son is the latest sale time converted to
            // local time.
            var sale = Db.Query(@"SELECT COUNT(*)-COALESCE(SUM(CASE WHEN EXISTS(SELECT 1 FROM ralranor_iade_raporu r WHERE r.satis_id=s.id AND r.tam_iade=1) THEN 1 ELSE 0 END),0) adet,
                COALESCE(SUM(s.toplam_kurus-COALESCE((SELECT SUM(r.toplam_kurus) FROM ralranor_iade_raporu r WHERE r.satis_id=s.id),0)),0) toplam,
                MAX(datetime(s.zaman,'localtime')) son FROM satislar s WHERE s.cari_id=@id", ("@id", selectedId.Value));
            // An aggregate query without GROUP BY returns one row even when the account has no
            // sales.
            if (sale.Rows.Count > 0)
            {
                // Integer division drops the remainder, so 3 sales totalling 10000 give an average
                // of 3333. When n is 0 the average shows "—" instead of dividing by zero.
                long n = System.Convert.ToInt64(sale.Rows[0]["adet"]), sum = System.Convert.ToInt64(sale.Rows[0]["toplam"]);
                modernCariAverage.Text = n > 0 ? Money(sum / n) : "—";
                // With no sales MAX is NULL, and DBNull converts to an empty string. Parsing then
                // fails and the field shows "—".
                string raw = sale.Rows[0]["son"]?.ToString() ?? "";
                // SQLite's datetime text is parsed with the invariant culture and shown in Turkish
                // day.month.year hour:minute form.
                modernCariLastSale.Text = DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) ? dt.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) : "—";
                modernCariLastSale.Font = new Font(UiFonts.Family,11f,FontStyle.Bold);
            }
        }
        catch (Exception ex)
        {
            // On any failure every metric resets to "—" before the message is shown, so no figures
            // from an earlier account stay on screen.
            foreach (var l in new[] { modernCariDebt, modernCariCredit, modernCariLimit, modernCariRemaining, modernCariAverage, modernCariLastSale }) if (l is not null) l.Text = "—";
            RalranorDialogs.Show(this, ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// A read-only grid with full-row selection and no row headers or user row edits. Its colours
    /// and fonts match the other dashboard controls.
    /// </summary>
    private static DataGridView DashboardGrid() => new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ColumnHeadersHeight = 37, RowTemplate = { Height = 36 }, CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal, GridColor=Color.FromArgb(233,240,249),ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None,EnableHeadersVisualStyles=false,ColumnHeadersDefaultCellStyle={BackColor=Color.FromArgb(218,234,255),ForeColor=Color.FromArgb(15,44,82),Font=new Font(UiFonts.Family,9f,FontStyle.Bold)},DefaultCellStyle={Font=new Font(UiFonts.Family,9f),Padding=new Padding(6,3,4,3),SelectionBackColor=Color.FromArgb(220,235,255),SelectionForeColor=Color.FromArgb(15,44,82),BackColor=Color.White},AlternatingRowsDefaultCellStyle={BackColor=Color.FromArgb(245,249,255)}};

    private static Label DashText(string text, int size=10, bool bold=false, Color? color=null) => new() { Text=text, Dock=DockStyle.Fill, ForeColor=color ?? Color.FromArgb(17,46,88), TextAlign=ContentAlignment.MiddleLeft, Font=new Font(UiFonts.Family,size,bold?FontStyle.Bold:FontStyle.Regular), AutoEllipsis=true};
    /// <summary>
    /// Wires the given click handler and rounds the corners to a radius of 9 before returning the
    /// button.
    /// </summary>
    private static Button DashboardOutlineButton(string text, EventHandler click) { var b=new Button{Text=text,Dock=DockStyle.Fill,FlatStyle=FlatStyle.Flat,ForeColor=Color.FromArgb(20,58,112),BackColor=Color.FromArgb(249,252,255),Font=new Font(UiFonts.Family,9f,FontStyle.Bold),Margin=new Padding(3,3,3,3),Cursor=Cursors.Hand}; b.FlatAppearance.BorderColor=Color.FromArgb(175,204,247); b.Click+=click; RoundCorners(b,9); return b; }
    /// <summary>
    /// Wraps the content in a DashboardShell. A 46-pixel header row holds the title, the content
    /// fills the rest, and the optional action control sits in a 136-pixel column at the right.
    /// </summary>
    private Control DashCard(string title, Control content, Control? action = null)
    {
        var outer = new DashboardShell();
        var l = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.White, Padding = new Padding(12,8,12,10), Margin = new Padding(2) };
        l.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); l.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The header has a second column only when an action is passed, so without one the title
        // gets the whole width.
        var header = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount = action is null ? 1 : 2, BackColor=Color.White, Margin=Padding.Empty }; if(action is not null){header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,136));}
        header.Controls.Add(DashText(title,12,true),0,0); if(action is not null){action.Dock=DockStyle.Fill; header.Controls.Add(action,1,0);}
        l.Controls.Add(header,0,0); content.Margin=new Padding(1,2,1,1); l.Controls.Add(content,0,1);
        outer.Controls.Add(l); RoundCorners(l,12); return outer;
    }
}
