using System.Data;
namespace RALRANOR.Veresiye.Services;
/// <summary>
/// The stock finance workbook: current stock, the order list (what is missing to the critical
/// level), cost and margin per product, and the stock's total cost in the last row.
/// </summary>
internal static class FinanceTemplateService
{
    internal static void Export()
    {
        var t=Db.Query(@"SELECT kod AS [Stok Kodu],ad AS Ürün,kategori AS Kategori,birim AS Birim,ROUND(stok_milli/1000.0,3) AS [Mevcut Stok],
            ROUND(MAX(kritik_stok_milli-stok_milli,0)/1000.0,3) AS [Sipariş Miktarı],ROUND(alis_kurus/100.0,2) AS [Alış ₺],ROUND(satis_kurus/100.0,2) AS [Satış ₺],
            CASE WHEN satis_kurus>0 THEN ROUND((satis_kurus-alis_kurus)*100.0/satis_kurus,2) END AS [Kar Marjı %],ROUND(stok_milli*alis_kurus/1000/100.0,2) AS [Stok Maliyeti ₺]
            FROM urunler WHERE aktif=1 ORDER BY kategori,ad");
        var total=t.NewRow();total["Ürün"]="GENEL MALİYET TOPLAMI";total["Stok Maliyeti ₺"]=t.Rows.Cast<DataRow>().Sum(r=>r["Stok Maliyeti ₺"] is DBNull?0d:Convert.ToDouble(r["Stok Maliyeti ₺"]));t.Rows.Add(total);
        var dir=Path.Combine(DataLocations.Root,"exports");Directory.CreateDirectory(dir);
        var path=Path.Combine(dir,"Finans_Stok_Maliyet_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".xlsx");
        XlsxReportWriter.Write(path,t,"Finans - Mevcut Stok, Sipariş Listesi, Maliyet / Kar Marjı",DateTime.Today,DateTime.Today);XlsxReportWriter.ValidateWorkbook(path);
    }
}
