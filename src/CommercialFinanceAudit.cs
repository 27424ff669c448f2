/*
 * Checks the sales, payment, stock, return and cash tables for consistency. Each check counts the
 * rows that break one rule and records pass or fail with a message. All queries run on a dedicated
 * read-only connection inside one read transaction, so they read a single state of the file. A
 * missing database gives a single failed entry. An exception adds one failed entry holding its
 * message after the checks that already ran.
 */
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

/// <summary>
/// One result row: the check title, whether it passed, and a message for the user.
/// </summary>
internal sealed record CommercialCheck(string Item,bool Passed,string Detail);

internal static class CommercialFinanceAudit
{
    internal static List<CommercialCheck> Run()
    {
        var checks=new List<CommercialCheck>();
        if(!File.Exists(Db.DbPath)) { checks.Add(new("Satış/kasa denetimi",false,"Ticari veritabanı bulunamadı.")); return checks; }
        try
        {
            // ReadOnly stops the checks from writing, and disabling pooling closes the file handle
            // when the connection is disposed.
            using var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Db.DbPath,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());
            c.Open(); using var tx=c.BeginTransaction(true);
            // Runs a scalar query in the shared transaction. A missing result becomes 0.
            long N(string sql)
            { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=sql; return Convert.ToInt64(cmd.ExecuteScalar()??0L); }
            void Check(string name,string query,string pass,string fail)
            {
                // A check passes only when the count is 0. A count of 3 produces a detail of "3
                // tutarsız kayıt: " followed by the fail text.
                long bad=N(query);
                checks.Add(new(name,bad==0,bad==0?pass:$"{bad:N0} tutarsız kayıt: {fail}"));
            }
            // Flags sales with a non-positive total, no items, or a total different from the item
            // sum. The COALESCE test catches sales without items, because comparing against a NULL
            // sum would not match.
            Check("Satış fişi / kalem toplamı",@"
                SELECT COUNT(*) FROM satislar s LEFT JOIN (
                  SELECT satis_id, COUNT(*) adet, SUM(toplam_kurus) toplam
                  FROM satis_kalemleri GROUP BY satis_id
                ) k ON k.satis_id=s.id
                WHERE s.toplam_kurus<=0 OR COALESCE(k.adet,0)=0 OR s.toplam_kurus<>k.toplam",
                "Bütün fiş tutarları, kayıtlı satış kalemleriyle eşleşiyor.","Satış fişi ve kalem toplamlarını inceleyin.");
            // A split payment row is valid only on KART sales with both parts positive and summing
            // to the total. For cash sales with a received amount, change must equal received
            // minus total, so a total of 4500 with 5000 received requires 500. Non-cash sales must
            // leave both received and change NULL.
            Check("Ödeme dağılımı / para üstü",@"
                SELECT COUNT(*) FROM satislar s
                LEFT JOIN satis_odeme_parcalari p ON p.satis_id=s.id
                WHERE s.odeme NOT IN ('NAKIT','KART','VERESIYE')
                  OR (s.odeme='VERESIYE' AND s.cari_id IS NULL)
                  OR (p.satis_id IS NOT NULL AND
                      (s.odeme<>'KART' OR p.nakit_kurus<=0 OR p.kart_kurus<=0
                       OR p.nakit_kurus+p.kart_kurus<>s.toplam_kurus))
                  OR (s.odeme='NAKIT' AND s.alinan_kurus IS NULL
                      AND s.para_ustu_kurus IS NOT NULL)
                  OR (s.odeme='NAKIT' AND s.alinan_kurus IS NOT NULL AND
                      (s.alinan_kurus < s.toplam_kurus OR
                       s.para_ustu_kurus IS NULL OR
                       s.para_ustu_kurus<>s.alinan_kurus-s.toplam_kurus))
                  OR (s.odeme<>'NAKIT' AND
                      (s.alinan_kurus IS NOT NULL OR s.para_ustu_kurus IS NOT NULL))",
                "Nakit, kart, karma ve veresiye ödeme tutarları tutarlı.",
                "Ödeme türü, karma tutar veya para üstü uyuşmazlığı var.");
            // SATIS stock movements are compared after negation, so items totalling 2000 per sale
            // and product must be matched by SATIS movements summing to -2000.
            Check("Satış / stok düşümü",@"
                SELECT COUNT(*) FROM (
                  SELECT k.satis_id,k.urun_id,SUM(k.miktar_milli) miktar,
                    COALESCE((SELECT -SUM(h.miktar_milli) FROM stok_hareketleri h
                        WHERE h.satis_id=k.satis_id AND h.urun_id=k.urun_id
                          AND h.tur='SATIS'),0) dusum
                  FROM satis_kalemleri k GROUP BY k.satis_id,k.urun_id
                  HAVING miktar<=0 OR miktar<>dusum
                )",
                "Satılan ürün miktarları stok çıkışlarıyla eşleşiyor.","Ürün bazında satış ve stok çıkışı farkı var.");
            // Grouped from the return item view, so IADE stock movements with no matching return
            // rows are not counted here.
            Check("İade / stok iadesi",@"
                SELECT COUNT(*) FROM (
                  SELECT r.satis_id,r.urun_id,SUM(r.miktar_milli) miktar,
                    COALESCE((SELECT SUM(h.miktar_milli) FROM stok_hareketleri h
                      WHERE h.satis_id=r.satis_id AND h.urun_id=r.urun_id AND h.tur='IADE'),0) donus
                  FROM ralranor_iade_kalem_raporu r GROUP BY r.satis_id,r.urun_id HAVING miktar<>donus)",
                "İade edilen ürün miktarları stok girişleriyle eşleşiyor.","İade miktarı ile stok girişi farklı.");
            // For each sale item, the returned quantity and amount added across all returns must
            // stay within the item's own quantity and total.
            Check("İade miktarı / satış sınırı",@"
                SELECT COUNT(*) FROM satis_kalemleri k WHERE
                  COALESCE((SELECT SUM(r.miktar_milli) FROM ralranor_iade_kalem_raporu r WHERE r.satis_kalem_id=k.id),0)>k.miktar_milli
                  OR COALESCE((SELECT SUM(r.toplam_kurus) FROM ralranor_iade_kalem_raporu r WHERE r.satis_kalem_id=k.id),0)>k.toplam_kurus",
                "Kısmi iadeler satış miktarını ve tutarını aşmıyor.","Satış sınırını aşan iade var.");
            // A return's total must be non-negative, equal its cash, card and veresiye parts, and
            // equal the sum of its item rows. The -1 default makes a return with no item rows
            // fail, because its total is at least 0.
            Check("İade / kalem toplamı",@"
                SELECT COUNT(*) FROM ralranor_iade_raporu r WHERE r.toplam_kurus<0
                  OR r.toplam_kurus<>r.nakit_kurus+r.kart_kurus+r.veresiye_kurus
                  OR r.toplam_kurus<>COALESCE((SELECT SUM(k.toplam_kurus) FROM ralranor_iade_kalem_raporu k WHERE k.iade_islem_id=r.id),-1)",
                "İade başlık, ürün ve ödeme toplamları eşleşiyor.","İade toplamı veya dağılımı farklı.");
            // Cash refunds are capped by the split cash part. With no split row, the cap is the
            // whole total for a NAKIT sale and 0 otherwise, and card refunds follow the same rule.
            // A KART sale of 1000 with no split row therefore allows no cash refund.
            Check("İade / ödeme sınırı",@"
                SELECT COUNT(*) FROM satislar s LEFT JOIN satis_odeme_parcalari p ON p.satis_id=s.id WHERE
                  COALESCE((SELECT SUM(toplam_kurus) FROM ralranor_iade_raporu WHERE satis_id=s.id),0)>s.toplam_kurus
                  OR COALESCE((SELECT SUM(nakit_kurus) FROM ralranor_iade_raporu WHERE satis_id=s.id),0)>
                    COALESCE(p.nakit_kurus,CASE WHEN s.odeme='NAKIT' THEN s.toplam_kurus ELSE 0 END)
                  OR COALESCE((SELECT SUM(kart_kurus) FROM ralranor_iade_raporu WHERE satis_id=s.id),0)>
                    COALESCE(p.kart_kurus,CASE WHEN s.odeme='KART' THEN s.toplam_kurus ELSE 0 END)",
                "İadeler orijinal ödeme tutarlarını aşmıyor.","İade ve orijinal ödeme tutarlarını inceleyin.");
            // A return with cash must have exactly one cash movement under its source kind and id,
            // and one without cash must have none. The CIKIS amounts must also add up to the cash
            // part.
            Check("Nakit iade / kasa çıkışı",@"
                SELECT COUNT(*) FROM ralranor_iade_raporu r WHERE
                  (SELECT COUNT(*) FROM kasa_hareketleri k WHERE k.kaynak_tur=r.kaynak_tur AND k.kaynak_id=r.kaynak_id)
                    <>CASE WHEN r.nakit_kurus>0 THEN 1 ELSE 0 END
                  OR (SELECT COALESCE(SUM(tutar_kurus),0) FROM kasa_hareketleri k
                    WHERE k.kaynak_tur=r.kaynak_tur AND k.kaynak_id=r.kaynak_id AND k.tur='CIKIS')<>r.nakit_kurus",
                "Nakit iadeleri kasa çıkışlarıyla eşleşiyor.","Nakit iadesinin kasa kaydı eksik veya fazla.");
            // The reverse direction: return-sourced cash movements must point to an existing
            // return row.
            Check("Yetim iade kasa hareketi",@"
                SELECT COUNT(*) FROM kasa_hareketleri k WHERE k.kaynak_tur IN ('SATIS_IADE','URUN_IADE')
                  AND NOT EXISTS(SELECT 1 FROM ralranor_iade_raporu r WHERE r.kaynak_tur=k.kaynak_tur AND r.kaynak_id=k.kaynak_id)",
                "Kayıtsız iade kasa hareketi yok.","İade kaydı olmayan kasa çıkışı bulundu.");
            // The sign of r.id picks the link column: a positive id is matched against iade_id and
            // a negative one against urun_iade_id, so -7 looks for urun_iade_id 7. The link must
            // reach an ALACAK movement on the sale's account for exactly the veresiye amount.
            Check("Veresiye iadesi / cari düzeltmesi",@"
                SELECT COUNT(*) FROM ralranor_iade_raporu r WHERE r.veresiye_kurus>0 AND
                  NOT EXISTS(SELECT 1 FROM ralranor_cari_islem_baglantilari b JOIN hareketler h ON h.id=b.hareket_id
                    JOIN satislar s ON s.id=r.satis_id WHERE b.satis_id=r.satis_id
                      AND ((r.id>0 AND b.iade_id=r.id) OR (r.id<0 AND b.urun_iade_id=-r.id))
                      AND h.cari_id=s.cari_id AND h.tur='ALACAK' AND h.tutar_kurus=r.veresiye_kurus)",
                "Veresiye iadelerinin cari düzeltme bağlantıları mevcut.","İadenin cari düzeltme bağlantısı eksik.");
            // CARI cash movements must match their hareketler row in amount and date. A GIRIS must
            // pair with TAHSILAT and a CIKIS with ODEME.
            Check("Cari bağlantılı kasa hareketi",@"
                SELECT COUNT(*) FROM kasa_hareketleri k
                LEFT JOIN hareketler h ON k.kaynak_tur='CARI' AND h.id=k.kaynak_id
                WHERE k.kaynak_tur='CARI' AND
                  (h.id IS NULL OR k.tutar_kurus<>h.tutar_kurus OR k.tarih<>h.tarih
                   OR (k.tur='GIRIS' AND h.tur<>'TAHSILAT')
                   OR (k.tur='CIKIS' AND h.tur<>'ODEME'))",
                "Nakde bağlı cari tahsilat ve ödeme kayıtları eşleşiyor.","Cari ile kasa arasındaki bağlantı bozuk.");
            // Any cash movement with a source kind or type outside these lists, or a non-positive
            // amount, is counted.
            Check("Kasa hareketi kaynakları",@"
                SELECT COUNT(*) FROM kasa_hareketleri
                WHERE kaynak_tur NOT IN ('MANUEL','CARI','SATIS_IADE','URUN_IADE')
                   OR tur NOT IN ('GIRIS','CIKIS') OR tutar_kurus<=0",
                "Kasa giriş ve çıkış kaynakları tanımlı.","Kaynağı veya tutarı geçersiz kasa hareketi var.");
            // Ends the read transaction. Nothing was written.
            tx.Commit();
            return checks;
        }
        catch(Exception x){ checks.Add(new("Satış/kasa denetimi",false,"Denetim tamamlanamadı: "+x.Message)); return checks; }
    }
}
