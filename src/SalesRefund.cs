/*
 * Records refunds of a sale, whole or by line, puts the goods back into stock, and pays the money
 * back along the sale's cash, card and account split. ReadInfo reads the sale header and ReadLines
 * reads its lines. BuildQuote then prices the requested quantities from these without writing
 * anything. Quote runs BuildQuote alone, while RefundItems runs it inside its own transaction and
 * then writes the refund, its lines, the stock moves, the account entry and the till outflow
 * before one commit. Amounts are integer kuruş and quantities are thousandths of a unit. Refund
 * history is read only through the two views EnsureSchema creates.
 */
namespace RALRANOR.Veresiye;

/// <summary>
/// Özgün satıştaki nakit/kart/veresiye dağılımını korur ve her iade yalnız
/// kalan satılmış miktarı kadar verili stoğa döner.
/// </summary>
internal static class SalesRefund
{
    internal static void EnsureSchema()
    {
        using var c = Db.Open();
        // satis_iadeleri holds at most one row per sale and carries no lines, while
        // satis_urun_iadeleri holds many per sale with their lines in satis_urun_iade_kalemleri.
        // The views merge both kinds. Item refund ids are negated so they cannot collide with
        // whole-sale ids. A whole-sale refund counts every line of the sale in full, with cost as
        // quantity times purchase price divided by 1000, rounded.
        CommercialAudit.Execute(c, null, """
CREATE TABLE IF NOT EXISTS satis_iadeleri (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    satis_id INTEGER NOT NULL UNIQUE REFERENCES satislar(id),
    zaman TEXT NOT NULL DEFAULT(datetime('now')),
    toplam_kurus INTEGER NOT NULL CHECK(toplam_kurus>0),
    nakit_kurus INTEGER NOT NULL CHECK(nakit_kurus>=0),
    kart_kurus INTEGER NOT NULL CHECK(kart_kurus>=0),
    veresiye_kurus INTEGER NOT NULL CHECK(veresiye_kurus>=0),
    sebep TEXT NOT NULL,kart_iade_referansi TEXT NOT NULL DEFAULT '',
    CHECK(nakit_kurus+kart_kurus+veresiye_kurus=toplam_kurus));
CREATE INDEX IF NOT EXISTS idx_iade_zaman ON satis_iadeleri(zaman);
CREATE TABLE IF NOT EXISTS satis_urun_iadeleri (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    satis_id INTEGER NOT NULL REFERENCES satislar(id),
    zaman TEXT NOT NULL DEFAULT(datetime('now')),
    toplam_kurus INTEGER NOT NULL CHECK(toplam_kurus>=0),
    nakit_kurus INTEGER NOT NULL CHECK(nakit_kurus>=0),
    kart_kurus INTEGER NOT NULL CHECK(kart_kurus>=0),
    veresiye_kurus INTEGER NOT NULL CHECK(veresiye_kurus>=0),
    sebep TEXT NOT NULL,kart_iade_referansi TEXT NOT NULL DEFAULT '',
    kullanici TEXT NOT NULL,tam_iade INTEGER NOT NULL CHECK(tam_iade IN (0,1)),
    CHECK(nakit_kurus+kart_kurus+veresiye_kurus=toplam_kurus));
CREATE INDEX IF NOT EXISTS ralranor_urun_iade_satis ON satis_urun_iadeleri(satis_id);
CREATE TABLE IF NOT EXISTS satis_urun_iade_kalemleri (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    iade_id INTEGER NOT NULL REFERENCES satis_urun_iadeleri(id),
    satis_kalem_id INTEGER NOT NULL REFERENCES satis_kalemleri(id),
    miktar_milli INTEGER NOT NULL CHECK(miktar_milli>0),
    toplam_kurus INTEGER NOT NULL CHECK(toplam_kurus>=0),
    matrah_kurus INTEGER,kdv_kurus INTEGER,maliyet_kurus INTEGER,
    UNIQUE(iade_id,satis_kalem_id),
    CHECK(matrah_kurus IS NULL OR matrah_kurus+kdv_kurus=toplam_kurus));
CREATE INDEX IF NOT EXISTS ralranor_urun_iade_kalem ON satis_urun_iade_kalemleri(satis_kalem_id);
CREATE VIEW IF NOT EXISTS ralranor_iade_raporu AS
    SELECT id,satis_id,zaman,toplam_kurus,nakit_kurus,kart_kurus,veresiye_kurus,
      sebep,kart_iade_referansi,1 AS tam_iade,'SATIS_IADE' AS kaynak_tur,satis_id AS kaynak_id
    FROM satis_iadeleri
    UNION ALL
    SELECT -id,satis_id,zaman,toplam_kurus,nakit_kurus,kart_kurus,veresiye_kurus,
      sebep,kart_iade_referansi,tam_iade,'URUN_IADE',id FROM satis_urun_iadeleri;
CREATE VIEW IF NOT EXISTS ralranor_iade_kalem_raporu AS
    SELECT r.id AS iade_islem_id,r.satis_id,r.zaman,k.id AS satis_kalem_id,
      k.urun_id,k.miktar_milli,k.toplam_kurus,k.matrah_kurus,k.kdv_kurus,
      k.alis_kurus_satis_aninda,
      CAST(ROUND(k.miktar_milli*k.alis_kurus_satis_aninda/1000.0) AS INTEGER) AS maliyet_kurus
    FROM satis_iadeleri r JOIN satis_kalemleri k ON k.satis_id=r.satis_id
    UNION ALL
    SELECT -r.id,r.satis_id,r.zaman,k.id,k.urun_id,i.miktar_milli,
      i.toplam_kurus,i.matrah_kurus,i.kdv_kurus,k.alis_kurus_satis_aninda,i.maliyet_kurus
    FROM satis_urun_iadeleri r JOIN satis_urun_iade_kalemleri i ON i.iade_id=r.id
    JOIN satis_kalemleri k ON k.id=i.satis_kalem_id;
""");
        CommercialLedger.EnsureSchema();
    }

    /// <summary>
    /// Refunded is true once any refund of the sale is marked complete, and Returned sums the
    /// totals of all refunds of both kinds.
    /// </summary>
    internal sealed record Info(int Id,long Total,long Cash,long Card,long Credit,
        string Payment,string Customer,bool Refunded,long Returned)
    {
        // What may still be refunded on this sale, in kuruş.
        internal long Remaining=>Total-Returned;
    }
    /// <summary>
    /// Sold and Remaining are thousandths of a unit and Cost is the purchase price per whole unit
    /// at sale time. The Returned values sum what earlier refunds already took back from this line.
    /// </summary>
    internal sealed record Line(long Id,long ProductId,string Name,string Unit,long Sold,long Remaining,
        long Gross,long? Net,long? Vat,long? Cost,long ReturnedGross,long ReturnedNet,long ReturnedCost)
    {
        /// <summary>
        /// Weight, volume and length units may be refunded in any thousandth; other units must be
        /// refunded in whole units. Turkish upper-casing turns a typed "kilo" into "KİLO", and the
        /// dotless spellings match names already stored in capitals.
        /// </summary>
        internal bool Fractional
        {
            get
            {
                string unit = Unit.Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
                return unit is "KG" or "GR" or "LT" or "KİLOGRAM" or "KILO" or "KİLO" or
                    "GRAM" or "METRE" or "LİTRE" or "LITRE" or "G" or "L" or "M";
            }
        }
    }
    internal static Info GetInfo(int saleId)
    {
        using var c=Db.Open();return ReadInfo(c,null,saleId);
    }
    private static Info ReadInfo(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction? tx,int saleId)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;
        // With no split-payment row, the whole total goes to cash or card by payment type, and
        // veresiye is always the whole total or zero. Example: a 2500 KART sale reads as cash 0,
        // card 2500, veresiye 0.
        cmd.CommandText="""
SELECT s.id,s.toplam_kurus,s.odeme,COALESCE(c.ad,''),
  COALESCE(p.nakit_kurus,CASE WHEN s.odeme='NAKIT' THEN s.toplam_kurus ELSE 0 END),
  COALESCE(p.kart_kurus,CASE WHEN s.odeme='KART' THEN s.toplam_kurus ELSE 0 END),
  CASE WHEN s.odeme='VERESIYE' THEN s.toplam_kurus ELSE 0 END,
  EXISTS(SELECT 1 FROM ralranor_iade_raporu WHERE satis_id=s.id AND tam_iade=1),
  COALESCE((SELECT SUM(toplam_kurus) FROM ralranor_iade_raporu WHERE satis_id=s.id),0)
FROM satislar s LEFT JOIN cariler c ON c.id=s.cari_id
LEFT JOIN satis_odeme_parcalari p ON p.satis_id=s.id WHERE s.id=@id
""";
        cmd.Parameters.AddWithValue("@id",saleId);
        using var r=cmd.ExecuteReader();
        if(!r.Read())throw new InvalidOperationException("Satış bulunamadı.");
        return new Info(r.GetInt32(0),r.GetInt64(1),r.GetInt64(4),r.GetInt64(5),r.GetInt64(6),
            r.GetString(2),r.GetString(3),r.GetInt64(7)!=0,r.GetInt64(8));
    }

    internal static List<Line> GetLines(int saleId)
    {
        using var c=Db.Open();return ReadLines(c,null,saleId);
    }
    private static List<Line> ReadLines(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction? tx,int saleId)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;
        // Earlier refunds of both kinds are summed per line from the line view; unrefunded lines
        // get zeros through the LEFT JOIN and COALESCE.
        cmd.CommandText="""
SELECT k.id,k.urun_id,u.ad,u.birim,k.miktar_milli,
  k.miktar_milli-COALESCE(r.miktar,0),k.toplam_kurus,k.matrah_kurus,k.kdv_kurus,
  k.alis_kurus_satis_aninda,COALESCE(r.toplam,0),COALESCE(r.net,0),COALESCE(r.maliyet,0)
FROM satis_kalemleri k JOIN urunler u ON u.id=k.urun_id
LEFT JOIN (SELECT satis_kalem_id,SUM(miktar_milli) miktar,SUM(toplam_kurus) toplam,
  SUM(matrah_kurus) net,SUM(maliyet_kurus) maliyet FROM ralranor_iade_kalem_raporu
  WHERE satis_id=@s GROUP BY satis_kalem_id) r ON r.satis_kalem_id=k.id
WHERE k.satis_id=@s ORDER BY k.id
""";
        cmd.Parameters.AddWithValue("@s",saleId);
        using var r=cmd.ExecuteReader();var list=new List<Line>();
        // Net, Vat and Cost stay null when the sale line stored none, and BuildQuote then skips
        // the VAT or cost split.
        while(r.Read())list.Add(new Line(r.GetInt64(0),r.GetInt64(1),r.GetString(2),r.GetString(3),
            r.GetInt64(4),r.GetInt64(5),r.GetInt64(6),r.IsDBNull(7)?null:r.GetInt64(7),
            r.IsDBNull(8)?null:r.GetInt64(8),r.IsDBNull(9)?null:r.GetInt64(9),
            r.GetInt64(10),r.GetInt64(11),r.GetInt64(12)));
        return list;
    }

    /// <summary>
    /// Computes amount × quantity / whole, rounded half up, in BigInteger so the product cannot
    /// overflow. Example: Proportion(10, 1, 4) = (10 + 2) / 4 = 3. The final cast throws if the
    /// quotient does not fit a long.
    /// </summary>
    internal static long Proportion(long amount,long quantity,long whole)
    {
        if(amount<0||quantity<0||whole<=0)
            throw new InvalidOperationException("Oran hesabı geçersiz.");
        return (long)((System.Numerics.BigInteger.Parse(
            amount.ToString(System.Globalization.CultureInfo.InvariantCulture))*
            System.Numerics.BigInteger.Parse(quantity.ToString(System.Globalization.CultureInfo.InvariantCulture))+
            whole/2)/
            System.Numerics.BigInteger.Parse(whole.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
    internal sealed record RequestLine(long LineId,long QuantityMilli);
    internal sealed record ReturnLine(Line Original,long Quantity,long Gross,long? Net,long? Vat,long? Cost);
    internal sealed record QuoteResult(long Total,long Cash,long Card,long Credit,bool Completes,
        IReadOnlyList<ReturnLine> Lines);
    /// <summary>
    /// The transaction gives BuildQuote one consistent view of the sale and is disposed
    /// uncommitted, so nothing is saved.
    /// </summary>
    internal static QuoteResult Quote(int saleId,IReadOnlyList<RequestLine> request)
    {
        using var c=Db.Open();
        using var tx=c.BeginTransaction(deferred:true);
        return BuildQuote(c,tx,saleId,request);
    }
    private static QuoteResult BuildQuote(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction tx,int saleId,IReadOnlyList<RequestLine> request)
    {
        var info=ReadInfo(c,tx,saleId);var lines=ReadLines(c,tx,saleId);
        if(info.Refunded||lines.Count==0||request.Count==0)
            throw new InvalidOperationException("İade edilebilir ürün seçin; tamamlanmış iade tekrar yapılamaz.");
        // An out-of-range line history stops the refund before anything is priced.
        if(lines.Any(x=>x.Sold<=0||x.Remaining<0||x.Remaining>x.Sold||x.ReturnedGross<0||x.ReturnedGross>x.Gross))
            throw new InvalidOperationException("Satışın stok/iade geçmişinde tutarsızlık var. İade yapılmadı; Sistem Kontrolü'nü açın.");
        // Each line is priced against its history once, so a duplicate entry would take the same
        // remaining share twice.
        if(request.Select(x=>x.LineId).Distinct().Count()!=request.Count)
            throw new InvalidOperationException("Aynı satış kalemi tekrar seçilemez.");
        var result=new List<ReturnLine>();
        foreach(var selected in request)
        {
            var line=lines.SingleOrDefault(x=>x.Id==selected.LineId)??
                throw new InvalidOperationException("Ürün bu satışa ait değil.");
            long qty=selected.QuantityMilli;
            // Whole-unit lines need multiples of 1000 unless the request takes exactly what is
            // left, which clears a leftover fraction. Example: with 2500 left, 1000, 2000 or 2500
            // pass but 1500 fails.
            if(qty<=0||qty>line.Remaining||line.Sold<=0||(!line.Fractional&&qty%1000!=0&&qty!=line.Remaining))
                throw new InvalidOperationException(line.Name+
                    ": iade miktarı kalan satış miktarını aşamaz; adetli ürünlerde tam sayı girin.");
            // Pricing the cumulative quantity and subtracting earlier refunds keeps rounding from
            // drifting, so the last refund takes exactly what is left. Example: gross 1000 over
            // 3000 sold, returned 1000 at a time, gives 333, then 667 − 333 = 334, then 1000 − 667
            // = 333.
            long cumulative=checked(line.Sold-line.Remaining+qty);
            long gross=checked(Proportion(line.Gross,cumulative,line.Sold)-line.ReturnedGross);
            long? net=null,vat=null;
            if(line.Net is long netWhole&&line.Vat is long vatWhole)
            {
                // VAT follows the same cumulative rule on gross amounts. The VAT share of all
                // gross returned so far, minus VAT already returned, becomes this VAT and the rest
                // is net, so net plus VAT equals gross as the table CHECK requires.
                long alreadyVat=line.ReturnedGross-line.ReturnedNet;
                long nextVat=line.Gross==0?0:Proportion(vatWhole,line.ReturnedGross+gross,line.Gross)-alreadyVat;
                net=gross-nextVat;
                vat=gross-net;
            }
            // Cost is the unit purchase price times cumulative thousandths divided by 1000, less
            // cost already returned.
            long? cost=line.Cost is long costWhole?checked(Proportion(costWhole,cumulative,1000)-line.ReturnedCost):null;
            result.Add(new ReturnLine(line,qty,gross,net,vat,cost));
        }
        long orderTotal=result.Sum(x=>x.Gross);
        // Rejects payment parts that do not add up and any request that would push total refunds
        // past the sale total.
        if(info.Total<=0||info.Cash+info.Card+info.Credit!=info.Total||info.Returned+orderTotal>info.Total)
            throw new InvalidOperationException("Satış/iade ödeme dağılımı tutarsız. Sistem Kontrolü'nü açın.");
        using var cashCmd=c.CreateCommand();cashCmd.Transaction=tx;
        cashCmd.CommandText="SELECT COALESCE(SUM(nakit_kurus),0) FROM ralranor_iade_raporu WHERE satis_id=@s";
        cashCmd.Parameters.AddWithValue("@s",saleId);long cashReturned=Convert.ToInt64(cashCmd.ExecuteScalar());
        // Cash is its share of everything refunded so far minus cash already paid back. Example:
        // sale 1000 with cash 400 and card 600; refunding 300 gives cash 120 and card 180, then
        // the last 700 gives 280 cash and 420 card.
        long refundCash=checked(Proportion(info.Cash,info.Returned+orderTotal,info.Total)-cashReturned);
        // Veresiye is the whole total or zero, and the parts were checked to add up, so a veresiye
        // sale returns the whole refund to the account. Card takes what cash and credit leave.
        long refundCredit=info.Credit>0?orderTotal:0,refundCard=checked(orderTotal-refundCash-refundCredit);
        if(refundCash<0||refundCard<0)throw new InvalidOperationException("İade ödeme dağılımı geçersiz.");
        // Completion requires every line, requested or not, to be emptied by this refund.
        // Completion later blocks further refunds through Info.Refunded.
        bool completes=lines.All(x=>x.Remaining==
            result.Where(r=>r.Original.Id==x.Id).Sum(r=>r.Quantity));
        return new QuoteResult(orderTotal,refundCash,refundCard,refundCredit,completes,result);
    }

    internal static void Refund(int saleId,string reason,string externalCardRefundReference)
    {
        // The lines are read here outside any transaction and priced again inside RefundItems.
        RefundItems(saleId,GetLines(saleId).Where(l=>l.Remaining>0).Select(
            l=>new RequestLine(l.Id,l.Remaining)).ToList(),reason,externalCardRefundReference);
    }
    internal static void RefundItems(int saleId,IReadOnlyList<RequestLine> request,
        string reason,string externalCardRefundReference)
    {
        if(!AuthService.Can("REFUND")||!AuthService.Can("COLLECTION"))
            throw new InvalidOperationException("İade ve tahsilat yetkileri gerekir.");
        CommercialLedger.ValidateReason(reason);reason=reason.Trim();
        externalCardRefundReference=externalCardRefundReference.Trim();
        using var protectedEdit=CommercialAudit.Because(reason);
        // Any exception from here on leaves the transaction uncommitted, so disposing it rolls
        // back every row written below.
        using var c=Db.Open();using var tx=c.BeginTransaction();
        // The quote is rebuilt inside the write transaction so saved amounts match the history
        // they came from.
        var q=BuildQuote(c,tx,saleId,request);
        if(q.Card>0&&externalCardRefundReference.Length<3)
            throw new InvalidOperationException("Kart tutarını önce POS/bankadan iade edip iade referansını girin.");
        using var cmd=c.CreateCommand();cmd.Transaction=tx;
        // The new refund id ties lines, stock moves, the account entry and the till row to this
        // refund.
        cmd.CommandText="""
INSERT INTO satis_urun_iadeleri(satis_id,toplam_kurus,nakit_kurus,kart_kurus,veresiye_kurus,sebep,kart_iade_referansi,kullanici,tam_iade)
VALUES(@s,@t,@n,@k,@v,@r,@ref,@u,@done);SELECT last_insert_rowid();
""";
        foreach(var(n,v) in new[]{("@s",(object)saleId),("@t",q.Total),("@n",q.Cash),("@k",q.Card),
            ("@v",q.Credit),("@r",reason),("@ref",externalCardRefundReference),
            ("@u",AuthService.CurrentUser?.Name??"Sistem"),("@done",q.Completes?1:0)})
            cmd.Parameters.AddWithValue(n,v);
        long number=Convert.ToInt64(cmd.ExecuteScalar());
        foreach(var l in q.Lines)
        {
            using var stock=c.CreateCommand();stock.Transaction=tx;
            // Products with negative stock are skipped, and the addition cannot pass
            // long.MaxValue. A skipped or missing product updates no row and aborts the refund.
            stock.CommandText="""
UPDATE urunler SET stok_milli=stok_milli+@q
WHERE id=@u AND stok_milli>=0 AND stok_milli<=@max;
""";
            stock.Parameters.AddWithValue("@q",l.Quantity);stock.Parameters.AddWithValue("@u",l.Original.ProductId);
            stock.Parameters.AddWithValue("@max",long.MaxValue-l.Quantity);
            if(stock.ExecuteNonQuery()!=1)throw new InvalidOperationException(
                "İade edilen ürünün stok kaydı güncellenemedi. İade kaydedilmedi: "+l.Original.Name);
            CommercialAudit.Execute(c,tx,"""
INSERT INTO satis_urun_iade_kalemleri(iade_id,satis_kalem_id,miktar_milli,toplam_kurus,matrah_kurus,kdv_kurus,maliyet_kurus)
VALUES(@r,@k,@q,@t,@n,@v,@cost);
INSERT INTO stok_hareketleri(urun_id,miktar_milli,tur,aciklama,satis_id)
VALUES(@u,@q,'IADE',@a,@s);
""",("@r",number),("@k",l.Original.Id),("@q",l.Quantity),("@t",l.Gross),("@n",l.Net),
   ("@v",l.Vat),("@cost",l.Cost),("@u",l.Original.ProductId),
   ("@a",$"Ürün iadesi #{number}: {reason}"),("@s",saleId));
        }
        if(q.Credit>0)
        {
            using var acc=c.CreateCommand();acc.Transaction=tx;
            // The ALACAK entry is inserted only when the sale has a customer. changes() yields its
            // id or NULL, and NULL aborts the refund.
            acc.CommandText="""
INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama)
SELECT cari_id,@d,'ALACAK',@t,@a FROM satislar WHERE id=@s AND cari_id IS NOT NULL;
SELECT CASE WHEN changes()=1 THEN last_insert_rowid() END;
""";
            acc.Parameters.AddWithValue("@d",DateTime.Today.ToString("yyyy-MM-dd"));
            acc.Parameters.AddWithValue("@t",q.Credit);
            acc.Parameters.AddWithValue("@a",$"Satış #{saleId} ürün iadesi #{number}: {reason}");
            acc.Parameters.AddWithValue("@s",saleId);
            var creditId=acc.ExecuteScalar();
            if(creditId is null||creditId is DBNull)throw new InvalidOperationException(
                "Veresiye iadesi için satışın cari hesabı bulunamadı. İade kaydedilmedi.");
            long credit=Convert.ToInt64(creditId);
            CommercialLedger.Link(c,tx,credit,saleId,null,number);
        }
        // Cash leaves the till as a CIKIS row sourced to this refund; card gets nothing here
        // beyond the stored reference.
        if(q.Cash>0)CommercialAudit.Execute(c,tx,"""
INSERT INTO kasa_hareketleri(tarih,tur,tutar_kurus,aciklama,kaynak_tur,kaynak_id)
VALUES(@d,'CIKIS',@t,@a,'URUN_IADE',@r)
""",("@d",DateTime.Today.ToString("yyyy-MM-dd")),("@t",q.Cash),
   ("@a",$"Satış #{saleId} ürün iadesi #{number}: {reason}"),("@r",number));
        tx.Commit();
    }
}
