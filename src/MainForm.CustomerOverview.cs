/*
 * Builds the home screen's selected-customer summary as a three-row layout: a heading, a
 * four-column strip with identity, two metrics and the current balance, and the recent-moves grid
 * with a button that opens the full statement. The labels it creates are stored in form fields,
 * and the grid it places is the existing homeRecentMoves control rather than a new one.
 * FitBalanceFont sizes a label's bold font so its text fits the label.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using UglyToad.PdfPig;
using System.Net.Http;
using System.Text.Json;
using System.Drawing.Drawing2D;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm : Form {
    /// <summary>
    /// Rows are 44 px for the heading and 176 px for the summary strip, and the rest goes to the
    /// moves area. Each call creates new labels and reassigns the home* label fields. Adding
    /// homeRecentMoves to a new parent takes it out of any earlier panel.
    /// </summary>
    Control BuildHomeCustomerOverview() {
        TableLayoutPanel panel = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.White, Margin = new Padding(6), Padding = new Padding(14) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 176));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(Heading("◉  Seçili Cari · Hesap Özeti"), 0, 0);
        // The identity and balance columns get 27% each and the two metrics 23% each.
        TableLayoutPanel summary = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = Color.FromArgb(238, 245, 255), Padding = new Padding(9), Margin = new Padding(2, 2, 2, 8) };
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
        var identity = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        identity.RowStyles.Add(new RowStyle(SizeType.Percent, 56));
        identity.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
        // The placeholder text stays until the name label is given other text.
        homeCustomerName = Txt("Soldan bir cari seçiniz", 15, true, null); homeCustomerName.Dock = DockStyle.Fill;
        homeCustomerContact = Txt("Telefon", 10, false, Color.FromArgb(95, 112, 139)); homeCustomerContact.Dock = DockStyle.Fill;
        identity.Controls.Add(homeCustomerName, 0, 0); identity.Controls.Add(homeCustomerContact, 0, 1); summary.Controls.Add(identity, 0, 0);
        // Metric returns its panel and passes the value label back through the out field.
        summary.Controls.Add(Metric("Toplam Alacak", Color.FromArgb(218, 247, 233), Color.FromArgb(0, 143, 99), out homeTotalReceivable), 1, 0);
        summary.Controls.Add(Metric("Toplam Borç", Color.FromArgb(255, 232, 233), Color.FromArgb(204, 46, 57), out homeTotalDebt), 2, 0);
        var balance = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.FromArgb(223, 237, 255), Margin = new Padding(4), Padding = new Padding(3) };
        balance.RowStyles.Add(new RowStyle(SizeType.Percent, 26));
        balance.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        balance.RowStyles.Add(new RowStyle(SizeType.Percent, 54));
        var balanceTitle = Txt("Güncel Bakiye", 10, true, Color.FromArgb(19, 94, 202)); balanceTitle.Dock = DockStyle.Fill; balanceTitle.TextAlign = ContentAlignment.MiddleCenter;
        homeBalanceDirection = Txt("", 10, true, Color.FromArgb(19, 94, 202)); homeBalanceDirection.Dock = DockStyle.Fill; homeBalanceDirection.TextAlign = ContentAlignment.MiddleCenter;
        homeCustomerBalance = new StableBalanceLabel(22) { Text = "—", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(19, 94, 202), BackColor = Color.FromArgb(223, 237, 255), Margin = Padding.Empty };
        balance.Controls.Add(balanceTitle, 0, 0); balance.Controls.Add(homeBalanceDirection, 0, 1); balance.Controls.Add(homeCustomerBalance, 0, 2);
        summary.Controls.Add(balance, 3, 0);
        panel.Controls.Add(summary, 0, 1);
        TableLayoutPanel moves = new() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        moves.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        moves.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        TableLayoutPanel moveHeader = new() { Dock = DockStyle.Fill, ColumnCount = 2 };
        moveHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); moveHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 184));
        moveHeader.Controls.Add(Heading("▤  Son 10 Cari Hareketi"), 0, 0);
        // The 180 px button fills the 184 px second header column, which leaves room for its 2 px
        // side margins. Both event arguments are discarded.
        var extreBtn = Action("Tüm Ekstreyi Görüntüle", Blue, (_, _) => OpenCariDetail(), 180);
        extreBtn.Dock = DockStyle.Fill; extreBtn.Margin = new Padding(2, 5, 2, 5);
        moveHeader.Controls.Add(extreBtn, 1, 0);
        moves.Controls.Add(moveHeader, 0, 0);
        // The row height is set after GridTheme runs, so 39 is the height in effect whatever the
        // theme sets.
        GridTheme(homeRecentMoves); homeRecentMoves.RowTemplate.Height = 39;
        moves.Controls.Add(homeRecentMoves, 0, 1);
        panel.Controls.Add(moves, 0, 2);
        return panel;
    }
    /// <summary>
    /// Tries sizes from maximum downward in 0.5 pt steps and stops at the first one whose measured
    /// text fits. With the default 22 there are at most 20 steps. The loop stops once size reaches
    /// 12 without measuring 12, so 12 is used even if the text still overflows. A label under 75×28
    /// px, or one with blank text, keeps its current font.
    /// </summary>
    static void FitBalanceFont(Label target, float maximum = 22F) {
        target.AutoSize = false;
        target.TextAlign = ContentAlignment.MiddleCenter;
        target.AutoEllipsis = false;
        if (target.ClientSize.Width < 75 || target.ClientSize.Height < 28 || string.IsNullOrWhiteSpace(target.Text))
            return;
        float size = maximum;
        // 12 px of width and 4 px of height are kept free around the text.
        int availableWidth = target.ClientSize.Width - 12;
        int availableHeight = target.ClientSize.Height - 4;
        using Graphics gr = target.CreateGraphics();
        while (size > 12F) {
            using var font = new Font(UiFonts.Family, size, FontStyle.Bold);
            // An unlimited layout width keeps the text on one line, so only its true single-line
            // width is compared.
            var measured = gr.MeasureString(target.Text, font, int.MaxValue, StringFormat.GenericTypographic);
            if (measured.Width <= availableWidth && measured.Height <= availableHeight)
                break;
            size -= .5F;
        }
        // The font is replaced only when the size has changed by more than 0.1 pt, so repeated
        // calls at the same size create no new Font.
        if (Math.Abs(target.Font.SizeInPoints - size) > .1F)
            target.Font = new Font(UiFonts.Family, size, FontStyle.Bold);
    }
}
