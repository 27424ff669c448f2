/*
 * Keeps customer-ledger entries (hareketler) and cash entries (kasa_hareketleri) that are tied to
 * sales, refunds or reversals from being edited or deleted. Corrections are made by adding
 * opposite entries instead. EnsureSchema creates the link and reversal tables and back-fills links
 * for existing credit sales and full refunds. It then installs BEFORE UPDATE/DELETE triggers that
 * abort changes to linked rows and to the link and refund-history tables themselves.
 * ReverseCustomer and ReverseCash check permission and the reason, then in one transaction insert
 * an opposite-direction row and record the original/reversal pair, which the triggers then
 * protect. A cash row sourced from a customer entry reverses that customer entry in the same
 * transaction.
 */
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

internal static class CommercialLedger
{
    internal static void EnsureSchema()
    {
        // All tables, back-fills and triggers are created in one transaction, so a failure leaves
        // none of this step applied.
        using var conn = Db.Open(); using var tx = conn.BeginTransaction();
        // The back-fill uses INSERT OR IGNORE on hareket_id, the primary key, so rerunning it adds
        // nothing twice. A credit sale is matched by customer, amount and exact description. For
        // example, sale 42 on VERESIYE for 15000 kuruş links to a BORC row of 15000 whose aciklama
        // is 'Stok satışı #42'.
        CommercialAudit.Execute(conn, tx, """
CREATE TABLE IF NOT EXISTS ralranor_cari_islem_baglantilari(
  hareket_id INTEGER PRIMARY KEY REFERENCES hareketler(id) ON DELETE RESTRICT,
  satis_id INTEGER NOT NULL REFERENCES satislar(id) ON DELETE RESTRICT,
  iade_id INTEGER REFERENCES satis_iadeleri(id) ON DELETE RESTRICT,
  urun_iade_id INTEGER REFERENCES satis_urun_iadeleri(id) ON DELETE RESTRICT,
  CHECK(iade_id IS NULL OR urun_iade_id IS NULL));
CREATE INDEX IF NOT EXISTS ralranor_baglanti_satis ON ralranor_cari_islem_baglantilari(satis_id);
CREATE TABLE IF NOT EXISTS ralranor_hareket_iptalleri(
  asil_id INTEGER PRIMARY KEY REFERENCES hareketler(id),
  ters_id INTEGER NOT NULL UNIQUE REFERENCES hareketler(id),
  zaman TEXT NOT NULL DEFAULT(datetime('now')), kullanici TEXT NOT NULL, neden TEXT NOT NULL,
  CHECK(asil_id<>ters_id));
CREATE TABLE IF NOT EXISTS ralranor_kasa_iptalleri(
  asil_id INTEGER PRIMARY KEY REFERENCES kasa_hareketleri(id),
  ters_id INTEGER NOT NULL UNIQUE REFERENCES kasa_hareketleri(id),
  zaman TEXT NOT NULL DEFAULT(datetime('now')), kullanici TEXT NOT NULL, neden TEXT NOT NULL,
  CHECK(asil_id<>ters_id));
INSERT OR IGNORE INTO ralranor_cari_islem_baglantilari(hareket_id,satis_id)
  SELECT h.id,s.id FROM hareketler h JOIN satislar s ON s.cari_id=h.cari_id
  WHERE s.odeme='VERESIYE' AND h.tur='BORC' AND h.tutar_kurus=s.toplam_kurus
    AND h.aciklama='Stok satışı #' || s.id;
INSERT OR IGNORE INTO ralranor_cari_islem_baglantilari(hareket_id,satis_id,iade_id)
  SELECT h.id,s.id,r.id FROM satis_iadeleri r JOIN satislar s ON s.id=r.satis_id
  JOIN hareketler h ON h.cari_id=s.cari_id
  WHERE r.veresiye_kurus>0 AND h.tur='ALACAK' AND h.tutar_kurus=r.veresiye_kurus
    AND h.aciklama='Satış #' || s.id || ' tam iade / cari düzeltmesi';
""");
        // Each trigger name carries the operation suffix, so DELETE and UPDATE get separate
        // triggers, and IF NOT EXISTS keeps reruns harmless.
        foreach (var op in new[] { "DELETE", "UPDATE" })
        {
            CommercialAudit.Execute(conn, tx, $"""
CREATE TRIGGER IF NOT EXISTS ralranor_korumali_cari_{op} BEFORE {op} ON hareketler
WHEN EXISTS(SELECT 1 FROM ralranor_cari_islem_baglantilari WHERE hareket_id=OLD.id)
  OR EXISTS(SELECT 1 FROM ralranor_hareket_iptalleri WHERE asil_id=OLD.id OR ters_id=OLD.id)
BEGIN SELECT RAISE(ABORT,'Satış, iade veya ters işleme bağlı cari hareketi değiştirilemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_korumali_kasa_{op} BEFORE {op} ON kasa_hareketleri
WHEN OLD.kaynak_tur IN ('SATIS_IADE','URUN_IADE')
  OR EXISTS(SELECT 1 FROM ralranor_kasa_iptalleri WHERE asil_id=OLD.id OR ters_id=OLD.id)
BEGIN SELECT RAISE(ABORT,'İade veya ters işleme bağlı kasa hareketi değiştirilemez.'); END;
""");
            // These five tables get triggers that reject every update and delete, which leaves
            // inserting as the only allowed change.
            foreach (var t in new[] { "ralranor_cari_islem_baglantilari", "ralranor_hareket_iptalleri", "ralranor_kasa_iptalleri", "satis_urun_iadeleri", "satis_urun_iade_kalemleri" })
                CommercialAudit.Execute(conn, tx, $"CREATE TRIGGER IF NOT EXISTS ralranor_immutable_{t}_{op} BEFORE {op} ON {t}\nBEGIN SELECT RAISE(ABORT,'İşlem bağlantısı veya iade geçmişi değiştirilemez.'); END;");
        }
        tx.Commit();
    }

    /// <summary>
    /// The table's CHECK rejects a row where both legacyRefund and itemRefund are set, so at most
    /// one may be non-null. A second link for the same movement fails on the primary key.
    /// </summary>
    internal static void Link(SqliteConnection c, SqliteTransaction tx, long movement, long sale, long? legacyRefund, long? itemRefund)
        => CommercialAudit.Execute(c, tx, "INSERT INTO ralranor_cari_islem_baglantilari(hareket_id,satis_id,iade_id,urun_iade_id)\nVALUES(@h,@s,@r,@u)", ("@h", movement), ("@s", sale), ("@r", legacyRefund), ("@u", itemRefund));
    /// <summary>
    /// Opens its own connection and runs without a transaction.
    /// </summary>
    internal static bool IsProtectedMovement(long movement) { using var c = Db.Open(); return Protected(c, null, movement); }
    /// <summary>
    /// A movement counts as protected if it is linked to a sale or refund, is either side of a
    /// reversal pair, or is referenced by a purchase invoice as its ledger or payment entry.
    /// </summary>
    private static bool Protected(SqliteConnection c, SqliteTransaction? tx, long movement)
    {
        using var q = c.CreateCommand(); q.Transaction = tx; q.CommandText = """
SELECT EXISTS(SELECT 1 FROM ralranor_cari_islem_baglantilari WHERE hareket_id=@h)
  OR EXISTS(SELECT 1 FROM ralranor_hareket_iptalleri WHERE asil_id=@h OR ters_id=@h)
  OR EXISTS(SELECT 1 FROM ralranor_alis_faturalari WHERE cari_hareket_id=@h OR odeme_hareket_id=@h)
"""; q.Parameters.AddWithValue("@h", movement); return Convert.ToInt64(q.ExecuteScalar()) != 0;
    }

    internal static void ReverseCustomer(long movement, int customer, string reason)
    {
        if (!AuthService.Can("COLLECTION")) throw new InvalidOperationException("Ters işlem yetkiniz yok.");
        ValidateReason(reason);
        // The trimmed reason goes both to the audit scope and to the stored description. Disposing
        // the transaction without Commit discards every insert after a throw.
        using var guard = CommercialAudit.Because(reason.Trim()); using var conn = Db.Open(); using var tx = conn.BeginTransaction();
        ReverseCustomer(conn, tx, movement, customer, reason.Trim(), false);
        tx.Commit();
    }

    /// <summary>
    /// fromCash is true only when ReverseCash calls this method. It skips the refusal for entries
    /// that have a linked cash row, because the cash side is being reversed in the same
    /// transaction. The method returns the id of the new reversal row.
    /// </summary>
    private static long ReverseCustomer(SqliteConnection c, SqliteTransaction tx, long movement, long customer, string reason, bool fromCash)
    {
        if (Protected(c, tx, movement)) throw new InvalidOperationException("Satışa, iadeye veya ters işleme bağlı hareket iptal edilemez.");
        // The query filters on both id and cari_id, so an id belonging to another customer is
        // reported as not found.
        using var q = c.CreateCommand(); q.Transaction = tx; q.CommandText = """
SELECT tur,tutar_kurus,
  EXISTS(SELECT 1 FROM kasa_hareketleri WHERE kaynak_tur='CARI' AND kaynak_id=h.id)
FROM hareketler h WHERE id=@h AND cari_id=@c
"""; q.Parameters.AddWithValue("@h", movement); q.Parameters.AddWithValue("@c", customer);
        string type; long amount;
        using (var r = q.ExecuteReader())
        {
            if (!r.Read()) throw new InvalidOperationException("Cari hareketi bulunamadı.");
            type = r.GetString(0); amount = r.GetInt64(1);
            if (!fromCash && r.GetInt64(2) > 0) throw new InvalidOperationException("Nakde bağlı işlemi Kasa Raporu üzerinden ters işlemle düzeltin.");
        }
        // Each type maps to its opposite, and an unrecognised type throws before anything is
        // inserted.
        var opposite = type switch { "BORC" => "ALACAK", "ALACAK" => "BORC", "TAHSILAT" => "ODEME", "ODEME" => "TAHSILAT", _ => throw new InvalidOperationException("Bilinmeyen işlem türü.") };
        using var ins = c.CreateCommand(); ins.Transaction = tx; ins.CommandText = "INSERT INTO hareketler(cari_id,tarih,tur,tutar_kurus,aciklama) VALUES(@c,@d,@t,@v,@a);\nSELECT last_insert_rowid();";
        // The reversal is dated today, carries the same amount, and names the original id in its
        // description.
        ins.Parameters.AddWithValue("@c", customer); ins.Parameters.AddWithValue("@d", DateTime.Today.ToString("yyyy-MM-dd")); ins.Parameters.AddWithValue("@t", opposite); ins.Parameters.AddWithValue("@v", amount); ins.Parameters.AddWithValue("@a", $"Hareket #{movement} ters işlem: {reason}");
        var reversal = Convert.ToInt64(ins.ExecuteScalar());
        // The pair is recorded after the insert, so the original and its reversal both become
        // protected by the triggers. A missing current user is stored as "Sistem".
        CommercialAudit.Execute(c, tx, "INSERT INTO ralranor_hareket_iptalleri(asil_id,ters_id,kullanici,neden) VALUES(@a,@t,@u,@n)", ("@a", movement), ("@t", reversal), ("@u", AuthService.CurrentUser?.Name ?? "Sistem"), ("@n", reason));
        return reversal;
    }

    internal static void ReverseCash(int cashId, string reason)
    {
        if (!AuthService.Can("COLLECTION")) throw new InvalidOperationException("Kasa ters işlem yetkiniz yok.");
        ValidateReason(reason);
        using var guard = CommercialAudit.Because(reason.Trim()); using var conn = Db.Open(); using var tx = conn.BeginTransaction();
        using var q = conn.CreateCommand(); q.Transaction = tx; q.CommandText = """
SELECT tur,tutar_kurus,kaynak_tur,kaynak_id,
  EXISTS(SELECT 1 FROM ralranor_kasa_iptalleri WHERE asil_id=k.id OR ters_id=k.id)
FROM kasa_hareketleri k WHERE id=@id
"""; q.Parameters.AddWithValue("@id", cashId);
        string type, source; long amount; long? movement;
        using (var r = q.ExecuteReader())
        {
            if (!r.Read()) throw new InvalidOperationException("Kasa hareketi bulunamadı.");
            type = r.GetString(0); amount = r.GetInt64(1); source = r.GetString(2); movement = r.IsDBNull(3) ? null : r.GetInt64(3);
            // Only MANUEL and CARI cash rows can be reversed, and only if neither side of an
            // existing reversal pair is this row.
            if (r.GetInt64(4) > 0 || source is not ("MANUEL" or "CARI")) throw new InvalidOperationException("İade veya daha önce ters işlem yapılmış kasa kaydı iptal edilemez.");
        }
        long? customerReversal = null;
        if (source == "CARI")
        {
            using var find = conn.CreateCommand(); find.Transaction = tx;
            find.CommandText = "SELECT cari_id FROM hareketler WHERE id=@id AND tutar_kurus=@v AND tur=@t";
            // An incoming (GIRIS) cash row must match a TAHSILAT entry, and any other direction an
            // ODEME entry, with the same amount and id. A null kaynak_id binds DBNull, which
            // matches no row and leads to the inconsistency error.
            find.Parameters.AddWithValue("@id", movement ?? (object)DBNull.Value); find.Parameters.AddWithValue("@v", amount); find.Parameters.AddWithValue("@t", type == "GIRIS" ? "TAHSILAT" : "ODEME");
            var cariValue = find.ExecuteScalar();
            if (cariValue == null || cariValue is DBNull) throw new InvalidOperationException("Kasa/cari bağlantısı tutarsız; işlem yapılmadı.");
            // The customer entry is reversed first so that the new cash row can point to it
            // through kaynak_id.
            customerReversal = ReverseCustomer(conn, tx, movement!.Value, Convert.ToInt64(cariValue), reason.Trim(), true);
        }
        using var ins = conn.CreateCommand(); ins.Transaction = tx; ins.CommandText = "INSERT INTO kasa_hareketleri(tarih,tur,tutar_kurus,aciklama,kaynak_tur,kaynak_id)\nVALUES(@d,@t,@v,@a,@s,@h); SELECT last_insert_rowid();";
        // The cash reversal flips the direction and keeps the source type. kaynak_id is the
        // customer reversal id for CARI rows and NULL for MANUEL rows.
        ins.Parameters.AddWithValue("@d", DateTime.Today.ToString("yyyy-MM-dd")); ins.Parameters.AddWithValue("@t", type == "GIRIS" ? "CIKIS" : "GIRIS"); ins.Parameters.AddWithValue("@v", amount); ins.Parameters.AddWithValue("@a", $"Kasa #{cashId} ters işlem: {reason.Trim()}"); ins.Parameters.AddWithValue("@s", source); ins.Parameters.AddWithValue("@h", customerReversal ?? (object)DBNull.Value);
        var cashReversal = Convert.ToInt64(ins.ExecuteScalar());
        CommercialAudit.Execute(conn, tx, "INSERT INTO ralranor_kasa_iptalleri(asil_id,ters_id,kullanici,neden) VALUES(@a,@t,@u,@n)", ("@a", cashId), ("@t", cashReversal), ("@u", AuthService.CurrentUser?.Name ?? "Sistem"), ("@n", reason.Trim()));
        tx.Commit();
    }
    /// <summary>
    /// The minimum length is checked on the trimmed text but the maximum on the raw text. For
    /// example, "  abc  " fails because it trims to 3 characters.
    /// </summary>
    internal static void ValidateReason(string reason) { if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 5 || reason.Length > 500) throw new InvalidOperationException("İşlem nedeni 5-500 karakter olmalıdır."); }
}
