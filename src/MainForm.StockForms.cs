/*
 * Turns the stock screen's window classes into thin launchers: each one stores a delegate that
 * calls the matching MainForm method, and Show or ShowDialog runs it on the owner passed in.
 * Nothing is drawn by these classes themselves; the owner must be the MainForm, since it is cast
 * to one before the delegate runs.
 */
using System.Data;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// The stock screen's windows. Each opens the MainForm screen that does its job; the owner given
    /// to Show or ShowDialog is the MainForm.
    /// </summary>
    class StockWindow(Action<MainForm> open):IDisposable
    {
        /// <summary>
        /// The cast throws InvalidCastException for any owner that is not a MainForm, and the
        /// result is always OK whatever the opened screen does.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner){open((MainForm)owner);return DialogResult.OK;}
        public void Show(IWin32Window owner)=>open((MainForm)owner);
        /// <summary>
        /// Dispose is empty because these objects hold no resources and exist only so callers can
        /// use them in a using statement.
        /// </summary>
        public void Dispose(){}
    }
    /// <summary>Id 0 adds a product; with sale=true the product goes into the basket instead.</summary>
    sealed class ProductForm(int id,bool sale):StockWindow(m=>{if(!sale){m.EditProduct(id>0,id);return;}
        /// <summary>
        /// Only an active product is read; if the id is missing or inactive, no rows come back and
        /// nothing happens.
        /// </summary>
        var r=Db.Query("SELECT ad,satis_kurus FROM urunler WHERE id=@id AND aktif=1",("@id",id));
        /// <summary>
        /// The price is read as a whole number of kuruş, and the main screen is shown only when
        /// AddToBasket reports success.
        /// </summary>
        if(r.Rows.Count>0&&m.AddToBasket(id,r.Rows[0]["ad"].ToString()!,Convert.ToInt64(r.Rows[0]["satis_kurus"])))m.ShowMainScreen(true);});
    sealed class StockMoveForm(int id):StockWindow(m=>m.StockMovement(id));
    sealed class CategoryManagerForm():StockWindow(m=>m.ManageCategories());
    /// <summary>
    /// Quantities are stored in thousandths, so miktar_milli 2500 is listed as 2.5; rows are newest
    /// first, with equal times ordered by descending id, and capped at 5000.
    /// </summary>
    sealed class MovementForm():StockWindow(m=>m.ShowRetailTable("Stok Hareket Geçmişi",Db.Query("SELECT h.zaman AS Tarih,u.ad AS Ürün,h.tur AS İşlem,ROUND(h.miktar_milli/1000.0,3) AS Miktar,h.aciklama AS Açıklama FROM stok_hareketleri h JOIN urunler u ON u.id=h.urun_id ORDER BY h.zaman DESC,h.id DESC LIMIT 5000"),"Son 5000 stok hareketi, en yenisi üstte."));
    sealed class CategoryReportForm():StockWindow(m=>m.ShowRetailTable("Kategori Raporu",ExcelReportService.CategoryRows(),"Aktif ürünler; stok değeri alış fiyatıyla."));
    /// <summary>
    /// Both the count window and the comparison window open the same comparison screen.
    /// </summary>
    sealed class StockCountForm():StockWindow(m=>m.OpenStockCountComparison());
    sealed class StockCountComparisonForm():StockWindow(m=>m.OpenStockCountComparison());
    sealed class ArchivedProductsForm():StockWindow(m=>m.ShowArchivedInventory());
    sealed class LabelTemplateStudioForm(int? id):StockWindow(m=>m.OpenLabelDesignCenter(id));
    sealed class BatchImageManagerForm():StockWindow(m=>m.OpenBulkProductImages());
    sealed class ReplenishmentForm():StockWindow(m=>m.OpenRestockSuggestions());
    sealed class BulkPriceForm(string query):StockWindow(m=>m.ShowBulkPriceAdjustment());
}
