/*
 * Creates, migrates, queries, backs up and restores the application's single SQLite database.
 * Every helper opens its own connection through Open, so per-connection settings, the money
 * formatting function and the audit registration apply to each statement. Initialize must run
 * before other calls: it creates the data folder, creates any missing tables, indexes and
 * triggers, and adds missing columns after taking a verified snapshot where a migration needs one.
 * Backup, VerifyBackup, RestoreBackup and ImportBackup all copy data with SQLite's online-backup
 * API. RestoreBackup snapshots the live file first and brings that snapshot back if the import or
 * the later check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Data;
using System.IO;
namespace RALRANOR.Veresiye;
static class Db{
 internal static string DataDir=>DataLocations.DataDir;internal static string DbPath=>Path.Combine(DataDir,"ralranor_veresiye.db");
     /// <summary>
     /// ReadWriteCreate makes SQLite create the database file when it does not exist yet; the
     /// folder itself must already exist, which is why Initialize creates it first.
     /// </summary>
     static string ConnString=>new SqliteConnectionStringBuilder{DataSource=DbPath,Mode=SqliteOpenMode.ReadWriteCreate}.ToString();
    /// <summary>
    /// SQLite turns foreign key enforcement off on every new connection, so it is switched on here
    /// for each one; busy_timeout makes a locked database wait up to 5000 ms instead of failing at
    /// once. FORMAT_MONEY turns kurus into Turkish lira text: for example, 123456 becomes 1234.56
    /// and then "1.234,56 ₺".
    /// </summary>
    internal static SqliteConnection Open(){var c=new SqliteConnection(ConnString);c.Open();CommercialAudit.Register(c);c.CreateFunction("FORMAT_MONEY",(long kurus)=>(kurus/100m).ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))+" ₺");using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";cmd.ExecuteNonQuery();return c;}
    /// <summary>
    /// All statements use IF NOT EXISTS or check the columns first, so this can run on every start
    /// and again after a restore without failing on objects that already exist. Movements use ON
    /// DELETE RESTRICT, so a customer who still has movements cannot be deleted; the risk limit and
    /// reminder rows are deleted together with their parent row. The two reminder triggers allow a
    /// reminder only on a BORC movement.
    /// </summary>
    internal static void Initialize(){Directory.CreateDirectory(DataDir);using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="""
CREATE TABLE IF NOT EXISTS cariler (
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 ad TEXT NOT NULL COLLATE NOCASE,
 telefon TEXT NOT NULL DEFAULT '',
 adres TEXT NOT NULL DEFAULT '',
 notlar TEXT NOT NULL DEFAULT '',
 created_at TEXT NOT NULL DEFAULT (datetime('now'))
);
-- 0 = limitsiz; eski müşterilerin verileri ve davranışı değişmez.
CREATE TABLE IF NOT EXISTS cari_risk_limitleri (
 cari_id INTEGER PRIMARY KEY REFERENCES cariler(id) ON DELETE CASCADE,
 limit_kurus INTEGER NOT NULL DEFAULT 0 CHECK(limit_kurus >= 0)
);
CREATE TABLE IF NOT EXISTS hareketler (
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 cari_id INTEGER NOT NULL REFERENCES cariler(id) ON DELETE RESTRICT,
 tarih TEXT NOT NULL,
 tur TEXT NOT NULL CHECK(tur IN ('BORC','ALACAK','TAHSILAT','ODEME')),
 tutar_kurus INTEGER NOT NULL CHECK(tutar_kurus > 0),
 aciklama TEXT NOT NULL DEFAULT '',
 created_at TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE INDEX IF NOT EXISTS idx_hareketler_cari_tarih ON hareketler(cari_id, tarih, id);
CREATE TABLE IF NOT EXISTS ralranor_borc_hatirlatmalari (
 id INTEGER PRIMARY KEY REFERENCES hareketler(id) ON DELETE CASCADE,
 odeme_tarihi TEXT NOT NULL CHECK(length(odeme_tarihi)=10 AND odeme_tarihi GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]')
);
CREATE INDEX IF NOT EXISTS idx_ralranor_borc_hatirlatma_tarih ON ralranor_borc_hatirlatmalari(odeme_tarihi);
CREATE TRIGGER IF NOT EXISTS trg_ralranor_borc_hatirlatma_insert BEFORE INSERT ON ralranor_borc_hatirlatmalari
WHEN NOT EXISTS(SELECT 1 FROM hareketler WHERE id=NEW.id AND tur='BORC')
BEGIN SELECT RAISE(ABORT,'Hatirlatma yalnizca borc hareketine eklenebilir.'); END;
CREATE TRIGGER IF NOT EXISTS trg_ralranor_borc_hatirlatma_update BEFORE UPDATE ON ralranor_borc_hatirlatmalari
WHEN NOT EXISTS(SELECT 1 FROM hareketler WHERE id=NEW.id AND tur='BORC')
BEGIN SELECT RAISE(ABORT,'Hatirlatma yalnizca borc hareketine eklenebilir.'); END;
""";cmd.ExecuteNonQuery();
// These triggers run only when the customer has a limit above 0. The balance counts BORC and ODEME
// as positive and every other type as negative. For example, with a limit of 1000, BORC 800 and
// TAHSILAT 300, the balance is 500, so a new BORC of 600 gives 1100 and is aborted. On update, the
// row being changed is left out of the sum so that its old amount is not counted twice.
using(var riskCmd=c.CreateCommand()){riskCmd.CommandText="""
CREATE TRIGGER IF NOT EXISTS trg_ralranor_cari_risk_borc_insert
BEFORE INSERT ON hareketler
WHEN NEW.tur IN ('BORC','ODEME')
 AND COALESCE((SELECT limit_kurus FROM cari_risk_limitleri WHERE cari_id=NEW.cari_id),0)>0
 AND (COALESCE((SELECT SUM(CASE WHEN tur IN ('BORC','ODEME')
                       THEN tutar_kurus ELSE -tutar_kurus END)
                 FROM hareketler WHERE cari_id=NEW.cari_id),0) + NEW.tutar_kurus)
     > (SELECT limit_kurus FROM cari_risk_limitleri WHERE cari_id=NEW.cari_id)
BEGIN
 SELECT RAISE(ABORT,'Cari risk limiti asildi; borc hareketi kaydedilmedi.');
END;
CREATE TRIGGER IF NOT EXISTS trg_ralranor_cari_risk_borc_update
BEFORE UPDATE OF cari_id,tur,tutar_kurus ON hareketler
WHEN NEW.tur IN ('BORC','ODEME')
 AND COALESCE((SELECT limit_kurus FROM cari_risk_limitleri WHERE cari_id=NEW.cari_id),0)>0
 AND (COALESCE((SELECT SUM(CASE WHEN tur IN ('BORC','ODEME')
                       THEN tutar_kurus ELSE -tutar_kurus END)
                 FROM hareketler WHERE cari_id=NEW.cari_id AND id<>OLD.id),0) + NEW.tutar_kurus)
     > (SELECT limit_kurus FROM cari_risk_limitleri WHERE cari_id=NEW.cari_id)
BEGIN
 SELECT RAISE(ABORT,'Cari risk limiti asildi; borc hareketi guncellenmedi.');
END;
""";riskCmd.ExecuteNonQuery();}
// Quantities are stored in thousandths (milli) and money in kurus, both as integers. The unique
// index on kaynak, islem_kimligi and durum lets each device operation be logged only once per
// status.
using var cmd2=c.CreateCommand();cmd2.CommandText="""
CREATE TABLE IF NOT EXISTS urunler (
 id INTEGER PRIMARY KEY AUTOINCREMENT, barkod TEXT NOT NULL UNIQUE, kod TEXT NOT NULL DEFAULT '',
 ad TEXT NOT NULL COLLATE NOCASE, kategori TEXT NOT NULL DEFAULT '', birim TEXT NOT NULL DEFAULT 'Adet',
 alis_kurus INTEGER NOT NULL DEFAULT 0, satis_kurus INTEGER NOT NULL CHECK(satis_kurus>=0),
 stok_milli INTEGER NOT NULL DEFAULT 0, plu INTEGER NOT NULL DEFAULT 0, aktif INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS stok_hareketleri (
 id INTEGER PRIMARY KEY AUTOINCREMENT, urun_id INTEGER NOT NULL REFERENCES urunler(id),
 zaman TEXT NOT NULL DEFAULT (datetime('now')), miktar_milli INTEGER NOT NULL, tur TEXT NOT NULL,
 aciklama TEXT NOT NULL DEFAULT '', satis_id INTEGER
);
CREATE TABLE IF NOT EXISTS satislar (
 id INTEGER PRIMARY KEY AUTOINCREMENT, zaman TEXT NOT NULL DEFAULT (datetime('now')),
 cari_id INTEGER REFERENCES cariler(id), odeme TEXT NOT NULL CHECK(odeme IN ('NAKIT','KART','VERESIYE')),
 toplam_kurus INTEGER NOT NULL, aciklama TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS satis_kalemleri (
 id INTEGER PRIMARY KEY AUTOINCREMENT, satis_id INTEGER NOT NULL REFERENCES satislar(id),
 urun_id INTEGER NOT NULL REFERENCES urunler(id), miktar_milli INTEGER NOT NULL,
 fiyat_kurus INTEGER NOT NULL, toplam_kurus INTEGER NOT NULL
);
-- Bağımsız ürün tercihi: mevcut satış/stok tabloları değiştirilmez.
CREATE TABLE IF NOT EXISTS urun_terazi_tercihleri (
 urun_id INTEGER PRIMARY KEY REFERENCES urunler(id) ON DELETE CASCADE,
 otomatik_cagir INTEGER NOT NULL DEFAULT 0 CHECK(otomatik_cagir IN (0,1))
);
CREATE TABLE IF NOT EXISTS cihaz_islem_gunlugu (
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 zaman TEXT NOT NULL,
 kaynak TEXT NOT NULL CHECK(kaynak IN ('TERAZI_TEST','POS_TEST')),
 durum TEXT NOT NULL,
 islem_kimligi TEXT NOT NULL,
 urun_id INTEGER,
 urun_adi TEXT NOT NULL DEFAULT '',
 miktar_milli INTEGER,
 tutar_kurus INTEGER,
 kullanici TEXT NOT NULL DEFAULT '',
 aciklama TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS idx_cihaz_islem_zaman ON cihaz_islem_gunlugu(zaman,kaynak);
CREATE UNIQUE INDEX IF NOT EXISTS idx_cihaz_islem_unique ON cihaz_islem_gunlugu(kaynak,islem_kimligi,durum);
CREATE TABLE IF NOT EXISTS ayarlar (anahtar TEXT PRIMARY KEY, deger TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS idx_stok_barkod ON urunler(barkod);
CREATE INDEX IF NOT EXISTS idx_satis_zaman ON satislar(zaman);
""";cmd2.ExecuteNonQuery(); using var creditParts=c.CreateCommand();creditParts.CommandText=@"CREATE TABLE IF NOT EXISTS satis_odeme_parcalari (
               satis_id INTEGER PRIMARY KEY REFERENCES satislar(id) ON DELETE CASCADE,
               nakit_kurus INTEGER NOT NULL CHECK(nakit_kurus>=0),
               kart_kurus INTEGER NOT NULL CHECK(kart_kurus>=0)
            );";creditParts.ExecuteNonQuery();
    // SQLite has no ADD COLUMN IF NOT EXISTS, so the column list is read first. The reader is
    // closed before any ALTER runs on the same connection, so no statement is still active when
    // the schema changes.
    using var propertyCommand=c.CreateCommand();propertyCommand.CommandText="PRAGMA table_info(urunler)";using(var propertyReader=propertyCommand.ExecuteReader()){var propertyColumns=new HashSet<string>(StringComparer.OrdinalIgnoreCase);while(propertyReader.Read())propertyColumns.Add(propertyReader.GetString(1));propertyReader.Close();
    if(!propertyColumns.Contains("resim")){using var addPropertyPhoto=c.CreateCommand();addPropertyPhoto.CommandText="ALTER TABLE urunler ADD COLUMN resim BLOB";addPropertyPhoto.ExecuteNonQuery();}
    if(!propertyColumns.Contains("kritik_stok_milli")){using var addCriticalStock=c.CreateCommand();addCriticalStock.CommandText="ALTER TABLE urunler ADD COLUMN kritik_stok_milli INTEGER NOT NULL DEFAULT 0";addCriticalStock.ExecuteNonQuery();}}
    // The column is added as nullable, so sale lines written before it existed keep NULL for their
    // cost at the time of sale.
    using var saleLineColumns=c.CreateCommand();
    saleLineColumns.CommandText="PRAGMA table_info(satis_kalemleri)";
    using(var reader=saleLineColumns.ExecuteReader()){
        bool hasSaleCost=false;
        while(reader.Read())if(reader.GetString(1)=="alis_kurus_satis_aninda")hasSaleCost=true;
        reader.Close();
        if(!hasSaleCost){using var add=c.CreateCommand();add.CommandText="ALTER TABLE satis_kalemleri ADD COLUMN alis_kurus_satis_aninda INTEGER NULL";add.ExecuteNonQuery();}
    }
    // 7.27.12 migration guard: local receipt tax is sale-line scoped. Older
    // databases are never backfilled by guessing from the current product card.
    var localTaxColumns=new Dictionary<string,string[]>();
    // Both column lists are read before anything is altered, so the snapshot decision and the
    // ALTER loop see the same starting schema; each reader is disposed at the end of its
    // iteration.
    foreach(var tableName in new[]{"urunler","satis_kalemleri"}){
        using var tableInfo=c.CreateCommand();tableInfo.CommandText=$"PRAGMA table_info({tableName})";
        using var tableReader=tableInfo.ExecuteReader();var names=new List<string>();
        while(tableReader.Read())names.Add(tableReader.GetString(1));localTaxColumns[tableName]=names.ToArray();
    }
    // A snapshot is taken only when at least one tax column is missing, that is, once per database
    // that still needs this migration.
    if((!localTaxColumns["urunler"].Contains("kdv_yuzde")
        ||!localTaxColumns["satis_kalemleri"].Contains("kdv_yuzde")
        ||!localTaxColumns["satis_kalemleri"].Contains("kdv_kurus")
        ||!localTaxColumns["satis_kalemleri"].Contains("matrah_kurus"))&&File.Exists(DbPath)){
        var gateDir=Path.Combine(DataLocations.BackupDir,"SurumGecisYedekleri");Directory.CreateDirectory(gateDir);
        // The timestamp down to milliseconds plus a GUID keeps each snapshot name unique, even for
        // several migrations in the same second.
        var gateFile=Path.Combine(gateDir,"kdv_gecis_oncesi_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N")+".db");
        // Pooling is off so the destination file is really closed on dispose before VerifyBackup
        // opens it read-only; if verification throws, Initialize stops before any column is added.
        using(var destination=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=gateFile,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false}.ToString())){destination.Open();c.BackupDatabase(destination);}
        VerifyBackup(gateFile);
    }
    // A CHECK with IN still accepts NULL, so old rows stay valid with no tax rate, and new values
    // are limited to 0, 1, 10 or 20.
    foreach(var (tableName,columnName,definition)in new[]{("urunler","kdv_yuzde","INTEGER NULL CHECK(kdv_yuzde IN (0,1,10,20))"),
        ("satis_kalemleri","kdv_yuzde","INTEGER NULL CHECK(kdv_yuzde IN (0,1,10,20))"),
        ("satis_kalemleri","kdv_kurus","INTEGER NULL"),("satis_kalemleri","matrah_kurus","INTEGER NULL")}){
        if(!localTaxColumns[tableName].Contains(columnName)){using var add=c.CreateCommand();add.CommandText=$"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition}";add.ExecuteNonQuery();}
    }
    // INSERT OR IGNORE together with the case-insensitive UNIQUE name means reruns add only
    // category names not yet present; for example, "Süt" and "süt" become one row. Blank or
    // whitespace-only categories are skipped.
    using var cmd3=c.CreateCommand();cmd3.CommandText="""
CREATE TABLE IF NOT EXISTS stok_kategorileri (
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 ad TEXT NOT NULL UNIQUE COLLATE NOCASE
);
INSERT OR IGNORE INTO stok_kategorileri(ad)
 SELECT DISTINCT TRIM(kategori) FROM urunler WHERE TRIM(kategori) <> '';
CREATE INDEX IF NOT EXISTS idx_urunler_plu ON urunler(aktif, plu);
""";cmd3.ExecuteNonQuery();
    // kaynak_tur and kaynak_id link a cash movement to the record that produced it, and their
    // index serves lookups by that pair.
    using var cash=c.CreateCommand();cash.CommandText="""
CREATE TABLE IF NOT EXISTS kasa_hareketleri (
 id INTEGER PRIMARY KEY AUTOINCREMENT,
 tarih TEXT NOT NULL,
 tur TEXT NOT NULL CHECK(tur IN ('GIRIS','CIKIS')),
 tutar_kurus INTEGER NOT NULL CHECK(tutar_kurus>0),
 aciklama TEXT NOT NULL DEFAULT '',
 kaynak_tur TEXT NOT NULL DEFAULT 'MANUEL',
 kaynak_id INTEGER,
 created_at TEXT NOT NULL DEFAULT (datetime('now'))
);
CREATE INDEX IF NOT EXISTS idx_kasa_tarih ON kasa_hareketleri(tarih,id);
-- Read-only reconciliation queries must remain fast on large retail histories.
CREATE INDEX IF NOT EXISTS idx_kasa_hareketleri_kaynak ON kasa_hareketleri(kaynak_tur,kaynak_id);
CREATE INDEX IF NOT EXISTS idx_stok_hareketleri_satis_urun_tur ON stok_hareketleri(satis_id,urun_id,tur);
""";cash.ExecuteNonQuery();
    // The trigger logs only real price changes, since the WHEN clause skips updates that write the
    // same value. zaman comes from datetime('now'), which is the same UTC clock that
    // PriceChangeReviewRows compares against.
    using var fxLog=c.CreateCommand();fxLog.CommandText=@"CREATE TABLE IF NOT EXISTS ralranor_fiyat_degisim_logu (
                id INTEGER PRIMARY KEY AUTOINCREMENT, urun_id INTEGER NOT NULL,
                eski_kurus INTEGER NOT NULL, yeni_kurus INTEGER NOT NULL,
                zaman TEXT NOT NULL DEFAULT (datetime('now')));
              CREATE INDEX IF NOT EXISTS idx_ralranor_fiyat_degisim_zaman ON ralranor_fiyat_degisim_logu(zaman,id);
              CREATE TRIGGER IF NOT EXISTS ralranor_urun_fiyat_degisimi
              AFTER UPDATE OF satis_kurus ON urunler
              WHEN OLD.satis_kurus <> NEW.satis_kurus
              BEGIN INSERT INTO ralranor_fiyat_degisim_logu(urun_id,eski_kurus,yeni_kurus)
                   VALUES (NEW.id,OLD.satis_kurus,NEW.satis_kurus); END;";fxLog.ExecuteNonQuery();
    SalesRefund.EnsureSchema();
    // The cash-sale columns are checked the same way as the other migrations.
    using var sales=c.CreateCommand();sales.CommandText="PRAGMA table_info(satislar)";var salesColumns=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    using(var reader=sales.ExecuteReader())while(reader.Read())salesColumns.Add(reader.GetString(1));
    if(!salesColumns.Contains("alinan_kurus")||!salesColumns.Contains("para_ustu_kurus")){
        // As with the tax migration, a verified snapshot is taken before the schema changes.
        var cashDir=Path.Combine(DataLocations.BackupDir,"SurumGecisYedekleri");Directory.CreateDirectory(cashDir);
        var cashBackup=Path.Combine(cashDir,"nakit_gecis_oncesi_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N")+".db");
        using(var destination=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=cashBackup,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false}.ToString())){destination.Open();c.BackupDatabase(destination);}
        VerifyBackup(cashBackup);
        // The column additions run in one transaction, so either both missing columns are added or
        // neither is. The CHECK rejects negative amounts and still accepts NULL for older sales.
        using var migration=c.BeginTransaction();
        foreach(var column in new[]{"alinan_kurus","para_ustu_kurus"})if(!salesColumns.Contains(column)){using var alter=c.CreateCommand();alter.Transaction=migration;alter.CommandText=$"ALTER TABLE satislar ADD COLUMN {column} INTEGER NULL CHECK({column} >= 0)";alter.ExecuteNonQuery();}
        migration.Commit();
    }
CommercialAudit.EnsureSchema();}
    /// <summary>
    /// Every column is typed object, and the rows are copied out before the connection closes, so
    /// the table stays usable afterwards. A repeated column name gets its index added to it; for
    /// example, two "ad" columns at positions 0 and 3 become "ad" and "ad_3".
    /// </summary>
    internal static DataTable Query(string sql,params (string,object?)[] args){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText=sql;foreach(var(k,v)in args)cmd.Parameters.AddWithValue(k,v);using var r=cmd.ExecuteReader();var dt=new DataTable();for(int i=0;i<r.FieldCount;i++){var n=r.GetName(i);if(dt.Columns.Contains(n))n+="_"+i.ToString(System.Globalization.CultureInfo.InvariantCulture);dt.Columns.Add(n,typeof(object));}while(r.Read()){var arr=new object[r.FieldCount];r.GetValues(arr);dt.Rows.Add(arr);}return dt;}
    internal static void Execute(string sql,params (string,object?)[] args){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText=sql;foreach(var(k,v)in args)cmd.Parameters.AddWithValue(k,v);cmd.ExecuteNonQuery();}
    internal static void Backup(string path){
        // Never copy SQLite WAL/main files without a checkpoint; use SQLite's online-backup API.
        var destination=Path.GetFullPath(path);
        if(string.Equals(destination,Path.GetFullPath(DbPath),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Aktif veritabanının üzerine yedek yazılamaz.");
        var parent=Path.GetDirectoryName(destination)??throw new InvalidOperationException("Geçersiz yedek yolu.");
        Directory.CreateDirectory(parent);
        if(File.Exists(destination))throw new IOException("Bu isimde bir yedek zaten var. Başka bir dosya adı seçin.");
        // The temporary file sits in the target folder, so the final File.Move is a rename in the
        // same directory. A half-written copy never carries the chosen name.
        var tempFile=Path.Combine(parent,".ralranor-backup-"+Guid.NewGuid().ToString("N")+".tmp");
        try{
            using(var source=Open()){using var dest=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=tempFile,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false}.ToString());dest.Open();source.BackupDatabase(dest);}
            // The temp copy is verified before the move, so a corrupt copy never appears under the
            // chosen name. The finally block deletes the temp file on failure and finds nothing
            // left to delete after a successful move.
            VerifyBackup(tempFile);
            File.Move(tempFile,destination,overwrite:false);
            BackupVerification.NoteBackup(destination);
        }finally{try{if(File.Exists(tempFile))File.Delete(tempFile);}catch(IOException){}catch(UnauthorizedAccessException){}}
    }
    // Protect interrupted downloads/copies: the chosen .db file must be a
    // structurally intact SQLite database and must contain every table this
    // application requires before any destructive restore starts.
    internal static readonly string[] RequiredCommercialTables={
        "cariler","hareketler","urunler","stok_hareketleri","satislar","satis_kalemleri","ayarlar"};
    /// <summary>
    /// All three checks must pass: integrity_check must return exactly "ok", each required table
    /// must exist, and foreign_key_check must return no rows. The file is opened read-only and
    /// without pooling, so checking it cannot change it and its handle is released afterwards.
    /// </summary>
    internal static void VerifyBackup(string backupFile){
        if(!File.Exists(backupFile))throw new FileNotFoundException("Yedek dosyası bulunamadı.",backupFile);
        using var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=backupFile,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());c.Open();
        using(var integrity=c.CreateCommand()){integrity.CommandText="PRAGMA integrity_check";
            if(!string.Equals(integrity.ExecuteScalar()?.ToString(),"ok",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Seçilen SQLite dosyası bozuk ya da eksik.");}
        foreach(var table in RequiredCommercialTables)using(var table_cmd=c.CreateCommand()){table_cmd.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@table";table_cmd.Parameters.AddWithValue("@table",table);
            if(Convert.ToInt32(table_cmd.ExecuteScalar())!=1)throw new InvalidDataException("Eksik ticari tablo: "+table+". Bu dosya tam bir RALRANOR Veresiye yedeği değil; geri yükleme yapılmadı.");}
        using(var foreignKeys=c.CreateCommand()){foreignKeys.CommandText="PRAGMA foreign_key_check";using var violations=foreignKeys.ExecuteReader();
            if(violations.Read())throw new InvalidDataException("Yedekte ilişkisel veri tutarsızlığı var (foreign_key_check). Geri yükleme yapılmadı.");}
    }
    /// <summary>
    /// The order matters: admin check, verification, snapshot, import, Initialize to add any schema
    /// the older backup lacks, then an integrity check of the result. If any step after the
    /// snapshot fails, the snapshot is imported back. If that also fails, the error message carries
    /// the snapshot path for a manual restore. On success, the method returns the snapshot path.
    /// </summary>
    internal static string RestoreBackup(string backupFile){
        AuthService.RequireAdmin();
        VerifyBackup(backupFile);
        // Always snapshot the current database before an overwrite, so even
        // an operator mistake leaves a previous consistent state on disk.
        Directory.CreateDirectory(DataDir);
        var preRestore=Path.Combine(DataLocations.BackupDir,"GeriYuklemeGuvenlikKopyalari","geri_yukleme_oncesi_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+"_"+Guid.NewGuid().ToString("N")+".db");
        Backup(preRestore);
        try{
            ImportBackup(backupFile);
            Initialize();
            using(var verify=Open()){using var cmd=verify.CreateCommand();cmd.CommandText="PRAGMA integrity_check";
                if(!string.Equals(cmd.ExecuteScalar()?.ToString(),"ok",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Geri yüklenen veritabanı doğrulanamadı.");}
        }catch(Exception first){
            try{ImportBackup(preRestore);Initialize();}
            catch(Exception rollback){throw new IOException("Geri yükleme başarısız. Güvenlik yedeği: "+preRestore+"\nGüvenlik kopyasını elle geri yükleyin. Hata: "+rollback.Message,first);}
            throw new IOException("Yedek yüklenemedi; önceki veritabanı geri getirildi. Hata: "+first.Message,first);
        }
        return preRestore;
    }
    /// <summary>
    /// BackupDatabase overwrites the whole content of the live database with the source. The source
    /// is opened read-only so it is not changed.
    /// </summary>
    static void ImportBackup(string backupFile){
        using var source=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=backupFile,Mode=SqliteOpenMode.ReadOnly}.ToString());source.Open();
        using var destination=Open();source.BackupDatabase(destination);
    }
    /// <summary>Like Execute, but a null value goes in as NULL and the changed row count is returned.</summary>
    internal static int Exec(string sql,params (string,object?)[] args){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText=sql;foreach(var(k,v)in args)cmd.Parameters.AddWithValue(k,v??DBNull.Value);return cmd.ExecuteNonQuery();}
    /// <summary>
    /// A NULL result and a query with no rows both come back as null.
    /// </summary>
    internal static object? Scalar(string sql,params (string,object?)[] args){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText=sql;foreach(var(k,v)in args)cmd.Parameters.AddWithValue(k,v??DBNull.Value);var r=cmd.ExecuteScalar();return r is DBNull?null:r;}
    /// <summary>The stock code the next product gets: the prefix setting and the next row id, as ProductService writes it.</summary>
    internal static string NextSku(int year)=>(Scalar("SELECT deger FROM ayarlar WHERE anahtar=@k",("@k","stok_kodu_on_ek"))?.ToString()??"STK-")+Convert.ToInt64(Scalar("SELECT COALESCE((SELECT seq FROM sqlite_sequence WHERE name='urunler'),0)+1")).ToString("D6",System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>Next serial of the year's in-store barcodes (MainForm.BarcodeText: 2, two year digits, nine serial digits).</summary>
    internal static int NextBarcodeNumber(int year)=>Convert.ToInt32(Scalar("SELECT COALESCE(MAX(CAST(substr(barkod,4,9) AS INTEGER)),0)+1 FROM urunler WHERE length(barkod)=12 AND barkod LIKE @p",("@p","2"+(year%100).ToString("D2",System.Globalization.CultureInfo.InvariantCulture)+"%")));
    /// <summary>
    /// exceptId leaves out the product being edited. Passing 0 checks against every product,
    /// because AUTOINCREMENT ids start at 1.
    /// </summary>
    internal static bool BarcodeExists(string barcode,int exceptId)=>Convert.ToInt64(Scalar("SELECT COUNT(*) FROM urunler WHERE barkod=@b AND id<>@id",("@b",barcode),("@id",exceptId)))>0;
    /// <summary>Gives the product the PLU number when no other product holds it; false when nothing changed.</summary>
    internal static bool AddToPluSet(int pluNo,int id)=>pluNo>0&&Exec("UPDATE urunler SET plu=@n WHERE id=@id AND aktif=1 AND NOT EXISTS(SELECT 1 FROM urunler WHERE plu=@n AND id<>@id)",("@n",pluNo),("@id",id))==1;
    /// <summary>
    /// The number is cleared only when the product still holds it, so a stale call does not remove
    /// a number that was later given to another product.
    /// </summary>
    internal static void RemoveFromPluSet(int pluNo,int id)=>Exec("UPDATE urunler SET plu=0 WHERE id=@id AND plu=@n",("@n",pluNo),("@id",id));
    /// <summary>
    /// true stores aktif=0 and false stores aktif=1, so the flag is reversed here.
    /// </summary>
    internal static void SetProductInactive(int id,bool inactive)=>Exec("UPDATE urunler SET aktif=@a WHERE id=@id",("@a",inactive?0:1),("@id",id));
    internal static void ArchiveProduct(int id)=>SetProductInactive(id,true);
    /// <summary>The rows that the stock screen's search and "Yalnız kritik stok" pick (InventoryRows), under the list's column names.</summary>
    internal static DataTable InventoryItems(bool onlyLow,string query="")=>Query("""
SELECT kod 'Stok Kodu',barkod 'Barkod',ad 'Ürün',kategori 'Kategori',printf('%.3f',stok_milli/1000.0) 'Stok',birim 'Birim',printf('%.2f',satis_kurus/100.0) 'Satış Fiyatı'
FROM urunler WHERE id IN (SELECT value FROM json_each(@ids)) ORDER BY ad
""",("@ids","["+string.Join(",",MainForm.InventoryRows(query,onlyLow).Rows.Cast<DataRow>().Select(r=>r["id"]))+"]"));
    /// <summary>The code printed on a label: the barcode, or the stock code when the barcode is blank.</summary>
    internal static string LabeledBarcode(int id)=>Scalar("SELECT COALESCE(NULLIF(TRIM(barkod),''),kod) FROM urunler WHERE id=@id",("@id",id))?.ToString()??"";
    /// <summary>
    /// Returns null when no product has the given id.
    /// </summary>
    internal static DataRow? ProductLabelInfo(int id){var t=Query("SELECT id,ad,barkod,kod,kategori,birim,satis_kurus FROM urunler WHERE id=@id",("@id",id));return t.Rows.Count>0?t.Rows[0]:null;}
    /// <summary>Active products whose sale price changed in the last three months, with the latest change.</summary>
    internal static DataRow[] PriceChangeReviewRows()=>Query("""
SELECT u.id,u.kod 'STOK KODU',u.barkod 'BARKOD',u.ad 'ÜRÜN ADI',u.kategori 'KATEGORİ',printf('%.2f',l.eski_kurus/100.0) 'ESKİ FİYAT',printf('%.2f',u.satis_kurus/100.0) 'YENİ FİYAT',l.zaman 'DEĞİŞİM'
FROM urunler u JOIN ralranor_fiyat_degisim_logu l ON l.id=(SELECT MAX(id) FROM ralranor_fiyat_degisim_logu WHERE urun_id=u.id AND zaman>=datetime('now','-3 months'))
WHERE u.aktif=1 ORDER BY u.kategori,u.ad
""").Rows.Cast<DataRow>().ToArray();
}
