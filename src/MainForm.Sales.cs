/*
 * Computes the basket total in cents and sets up the basket grid's columns, fonts, remove button
 * and data-error handling.
 */
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// Each line is unit price in cents times quantity in thousandths, divided by 1000. It is
    /// rounded to whole cents, halves away from zero, before the lines are summed. For example,
    /// 1250 × 1500 gives 1875, and 333 × 1500 gives 499.5, which becomes 500. An overflowing
    /// product throws instead of wrapping.
    /// </summary>
    private long basketSum => basket.Sum(x => (long)decimal.Round((decimal)checked(x.UnitCents * x.QuantityMilli) / 1000m, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Rebuilds the basket columns from scratch with fill weights 54, 16, 13, 19 and 4. The product
    /// name gets most of the width and the remove button the least.
    /// </summary>
    private void ConfigureSalesGrids()
    {
        basketGrid.AutoGenerateColumns = false; basketGrid.Columns.Clear();
        AddGridColumn(basketGrid, "Ürün", 54, DataGridViewContentAlignment.MiddleLeft, true);
        ((DataGridViewTextBoxColumn)basketGrid.Columns["Ürün"]).DefaultCellStyle.Font = new Font(UiFonts.Family, 10.5f, FontStyle.Bold);
        AddGridColumn(basketGrid, "Birim Fiyat", 16, DataGridViewContentAlignment.MiddleRight, true);
        AddGridColumn(basketGrid, "Adet", 13, DataGridViewContentAlignment.MiddleCenter, true);
        ((DataGridViewTextBoxColumn)basketGrid.Columns["Adet"]).DefaultCellStyle.Font = new Font(UiFonts.Family, 10.5f, FontStyle.Bold | FontStyle.Underline);
        basketGrid.Columns["Adet"].ToolTipText = "Miktarı değiştirmek için tıklayın (Adet / Kg)";
        AddGridColumn(basketGrid, "Tutar", 19, DataGridViewContentAlignment.MiddleRight, true);
        // The remove column shows the same ✖ text on every row, drawn as a red button.
        basketGrid.Columns.Add(new DataGridViewButtonColumn { Name = "Kaldir", HeaderText = "", Text = "✖", UseColumnTextForButtonValue = true, FillWeight = 4, MinimumWidth = 22, FlatStyle = FlatStyle.Flat });
        ((DataGridViewTextBoxColumn)basketGrid.Columns["Tutar"]).DefaultCellStyle.Font = new Font(UiFonts.Family, 10, FontStyle.Bold);
        ((DataGridViewButtonColumn)basketGrid.Columns["Kaldir"]).DefaultCellStyle.BackColor = Color.FromArgb(218, 42, 62);
        ((DataGridViewButtonColumn)basketGrid.Columns["Kaldir"]).DefaultCellStyle.ForeColor = Color.White;
        ((DataGridViewButtonColumn)basketGrid.Columns["Kaldir"]).DefaultCellStyle.SelectionBackColor = Color.FromArgb(185, 27, 48);
        ((DataGridViewButtonColumn)basketGrid.Columns["Kaldir"]).DefaultCellStyle.SelectionForeColor = Color.White;
        ((DataGridViewButtonColumn)basketGrid.Columns["Kaldir"]).DefaultCellStyle.Font = new Font(UiFonts.Family, 12, FontStyle.Bold);
        // Grid data errors go to a shared handler instead of the grid's default error dialog.
        basketGrid.DataError += SuppressGridDataError;
    }
}
