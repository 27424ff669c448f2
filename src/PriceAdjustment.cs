/*
 * Changes sale prices in bulk in two steps. Preview reads active products, optionally from one
 * category, and computes each new price in kuruş. Apply takes that list, writes a database backup,
 * then updates every row in one transaction. Each update must match the id, the active flag and
 * the previewed old price, so if any row changed after the preview the whole batch is dropped and
 * no price is saved.
 */
using System.Data;
namespace RALRANOR.Veresiye;
/// <summary>
/// One previewed sale-price change. Preview and Apply carry the bulk price screen's work: prices
/// are in kuruş, products without a price are skipped, and Apply writes only rows whose price is
/// still the previewed old one.
/// </summary>
internal sealed record PriceAdjustment(int Id,string Name,string Category,long OldCents,long NewCents)
{
    /// <summary>
    /// These expose the record's fields under a second set of names. The values are the same ones,
    /// not copies.
    /// </summary>
    public string ProductName=>Name;public long OldKurus=>OldCents;public long NewKurus=>NewCents;
    internal static List<PriceAdjustment> Preview(string? category,decimal percent)
    {
        if(percent==0)throw new InvalidOperationException("Değişim yüzdesi 0 olamaz.");
        // One row over the limit is fetched so that the next line can tell exactly 20,000 products
        // from more than 20,000. @cat is always bound, but the query uses it only when a category
        // is given.
        var products=Db.Query("SELECT id,ad,kategori,satis_kurus FROM urunler WHERE aktif=1 "+(category==null?"":" AND kategori=@cat ")+"ORDER BY ad LIMIT 20001",("@cat",(object)(category??"")));
        if(products.Rows.Count>20000)throw new InvalidOperationException("20.000'den fazla ürün var. Lütfen kategori seçin.");
        var list=new List<PriceAdjustment>();
        foreach(DataRow row in products.Rows)
        {
            long oldCents=Convert.ToInt64(row["satis_kurus"]);if(oldCents<=0)continue;
            // The result is rounded to whole kuruş, with halves rounded away from zero. For
            // example, 2,500 at +10% gives 2,750, and 25 at +10% gives 27.5, which is stored as
            // 28.
            decimal next=decimal.Round(oldCents*(1M+percent/100M),0,MidpointRounding.AwayFromZero);
            if(next<=0||next>long.MaxValue)throw new InvalidOperationException("Geçersiz yeni fiyat. Yüzdeyi azaltın.");
            // A row is left out when its rounded price does not move. For example, 3 kuruş at +10%
            // gives 3.3, which rounds back to 3.
            if((long)next!=oldCents)list.Add(new(Convert.ToInt32(row["id"]),Convert.ToString(row["ad"])??"",Convert.ToString(row["kategori"])??"",oldCents,(long)next));
        }
        return list;
    }
    internal static void Apply(string? category,decimal percent,IReadOnlyCollection<PriceAdjustment> pending)
    {
        // When a category is given, every pending item must belong to it. When no category is
        // given, any list passes.
        if(pending.Any(x=>category!=null&&x.Category!=category))throw new InvalidOperationException("Ön izleme bu filtreye ait değil; yeniden ön izleme yapın.");
        Db.Backup(Path.Combine(DataLocations.BackupDir,"TopluFiyatOncesi","fiyat_oncesi_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N")+".db"));
        using var connection=Db.Open();using var transaction=connection.BeginTransaction();
        foreach(var adjustment in pending)
        {
            using var command=connection.CreateCommand();command.Transaction=transaction;
            command.CommandText="UPDATE urunler SET satis_kurus=@new WHERE id=@id AND aktif=1 AND satis_kurus=@old";
            command.Parameters.AddWithValue("@new",adjustment.NewCents);command.Parameters.AddWithValue("@old",adjustment.OldCents);command.Parameters.AddWithValue("@id",adjustment.Id);
            // A count other than one means the id, the active flag or the old price no longer
            // match. Throwing before Commit leaves the transaction uncommitted, so disposing it
            // rolls back the rows that were already updated.
            if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Ürün fiyatları ön izlemeden sonra değişmiş. Hiçbir fiyat kaydedilmedi; yeniden ön izleme yapın.");
        }
        transaction.Commit();
    }
}
