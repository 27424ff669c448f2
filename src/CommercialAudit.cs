/*
 * Keeps a SQLite change history: a history table that rejects every UPDATE and DELETE, plus AFTER
 * INSERT/UPDATE/DELETE triggers on each listed table that store the old and new rows as JSON. The
 * trigger bodies call two custom SQL functions, ralranor_actor and ralranor_reason. Register adds
 * these to a connection, and they read the current user and the reason set through Because. Any
 * connection whose writes fire these triggers therefore needs Register first. The name helpers and
 * Describe turn stored table, column and action keys and the JSON snapshots into display text.
 */
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

internal static class CommercialAudit
{
    /// <summary>
    /// AsyncLocal keeps the reason tied to the current async flow, so a reason set in one
    /// concurrent operation is not seen by another.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentReason = new();

    /// <summary>
    /// Saves the outer reason and restores it on dispose, so scopes nest: under Because("A"), an
    /// inner Because("B") is in force until disposed, and then "A" is the reason again.
    /// </summary>
    internal static IDisposable Because(string reason) { var previous = CurrentReason.Value; CurrentReason.Value = reason; return new Scope(() => CurrentReason.Value = previous); }
    /// <summary>
    /// Both functions are evaluated at trigger time, so a row records whoever is signed in and
    /// whatever reason scope is active when the write runs, with fixed fallback text when neither
    /// is set.
    /// </summary>
    internal static void Register(SqliteConnection c)
    { c.CreateFunction("ralranor_actor", () => AuthService.CurrentUser?.Name ?? "Sistem");
      c.CreateFunction("ralranor_reason", () => CurrentReason.Value ?? "Program işlemi"); }

    internal static void EnsureSchema()
    {
        // Runs inside one transaction, so the history table and all triggers are committed
        // together or not at all.
        using var connection = Db.Open(); using var tx=connection.BeginTransaction();
        Execute(connection,tx,"""
CREATE TABLE IF NOT EXISTS ralranor_islem_gecmisi(
  id INTEGER PRIMARY KEY, zaman TEXT NOT NULL DEFAULT(datetime('now')),
  kullanici TEXT NOT NULL, neden TEXT NOT NULL, tablo TEXT NOT NULL,
  kayit TEXT NOT NULL, islem TEXT NOT NULL, onceki TEXT, sonraki TEXT);
CREATE TRIGGER IF NOT EXISTS ralranor_gecmis_silme BEFORE DELETE ON ralranor_islem_gecmisi
  BEGIN SELECT RAISE(ABORT,'İşlem geçmişi silinemez.'); END;
CREATE TRIGGER IF NOT EXISTS ralranor_gecmis_degistirme BEFORE UPDATE ON ralranor_islem_gecmisi
  BEGIN SELECT RAISE(ABORT,'İşlem geçmişi değiştirilemez.'); END;
""");
        // Only these columns go into the JSON snapshots. A column left out here is neither
        // recorded nor compared.
        var tables=new Dictionary<string,string[]>{
          ["cariler"]=["id","ad","telefon","adres","notlar"],
        ["hareketler"]=["id","cari_id","tarih","tur","tutar_kurus","aciklama"],
        ["urunler"]=["id","ad","alis_kurus","satis_kurus","stok_milli","aktif"],
        ["ayarlar"]=["anahtar","deger"],
        ["satislar"]=["id","cari_id","odeme","toplam_kurus","aciklama"],
          ["kasa_hareketleri"]=["id","tarih","tur","tutar_kurus","aciklama","kaynak_tur","kaynak_id"],
          ["satis_urun_iadeleri"]=["id","satis_id","toplam_kurus","nakit_kurus","kart_kurus","veresiye_kurus","sebep"],
          ["satis_urun_iade_kalemleri"]=["id","iade_id","satis_kalem_id","miktar_milli","toplam_kurus","kdv_kurus"],
          ["cari_risk_limitleri"]=["cari_id","limit_kurus"],
          ["ralranor_borc_hatirlatmalari"]=["id","odeme_tarihi"]};
        foreach(var (table,columns) in tables)
        foreach(var action in new[]{"INSERT","UPDATE","DELETE"})
        {
            // INSERT has no old row and DELETE has no new row, so that side is stored as SQL NULL.
            // The record key comes from the surviving row, and a table whose key is not id needs
            // its key named here.
            string oldJson=action=="INSERT"?"NULL":Object(columns,table,"OLD"), newJson=action=="DELETE"?"NULL":Object(columns,table,"NEW"),
                  source=action=="DELETE"?"OLD":"NEW",key=table=="ayarlar"?"anahtar":table=="cari_risk_limitleri"?"cari_id":"id";
            // An UPDATE is logged only when the snapshots differ. IS NOT compares NULLs as values,
            // so a change to or from NULL still counts, while changes in unlisted columns write
            // nothing.
            var when=action=="UPDATE"?$" WHEN {oldJson} IS NOT {newJson}":"";
            // With IF NOT EXISTS, rerunning leaves existing triggers as they are. An edited column
            // list therefore only reaches a database that has no trigger of that name yet.
            Execute(connection,tx,$"""
CREATE TRIGGER IF NOT EXISTS ralranor_audit_{table}_{action} AFTER {action} ON {table}{when}
BEGIN INSERT INTO ralranor_islem_gecmisi(kullanici,neden,tablo,kayit,islem,onceki,sonraki)
VALUES(ralranor_actor(),ralranor_reason(),'{table}',CAST({source}.{key} AS TEXT),'{action}',{oldJson},{newJson}); END;
""");
        }
        tx.Commit();
    }

    /// <summary>
    /// Keys that are not listed come back unchanged, and the same holds for TableName and
    /// ActionName.
    /// </summary>
    internal static string FieldName(string key)=>key switch{"id"=>"Kayıt no","ad"=>"Ad","cari_id"=>"Cari no","tarih"=>"Tarih","tur"=>"Tür","tutar_kurus"or"toplam_kurus"=>"Tutar","alis_kurus"=>"Alış fiyatı","satis_kurus"=>"Satış fiyatı","stok_milli"=>"Stok","miktar_milli"=>"Miktar","aktif"=>"Aktif","anahtar"=>"Ayar","deger"=>"Değer","aciklama"=>"Açıklama","sebep"=>"Neden","kdv_kurus"=>"KDV","nakit_kurus"=>"Nakit","kart_kurus"=>"Kart","veresiye_kurus"=>"Veresiye","limit_kurus"=>"Risk limiti",_=>key};
    internal static string TableName(string key)=>key switch{"ralranor_borc_hatirlatmalari"=>"Borç hatırlatma","cariler"=>"Cari hesap","hareketler"=>"Cari hareket","urunler"=>"Ürün / Stok","ayarlar"=>"Ayarlar","satislar"=>"Satış","kasa_hareketleri"=>"Kasa","satis_urun_iadeleri"=>"Ürün iadesi","satis_urun_iade_kalemleri"=>"İade kalemi","cari_risk_limitleri"=>"Cari risk limiti",_=>key};
    internal static string ActionName(string key)=>key switch{"INSERT"=>"Eklendi","UPDATE"=>"Değiştirildi","DELETE"=>"Silindi",_=>key};
    internal static string Describe(object? value)
    {
        // NULL or blank snapshots, such as the missing side of an insert or delete, give an empty
        // string.
        if(value is DBNull || string.IsNullOrWhiteSpace(Convert.ToString(value))) return "";
        try{using var json=System.Text.Json.JsonDocument.Parse(Convert.ToString(value)!);
            return string.Join(" | ",json.RootElement.EnumerateObject().Select(p=>
            {
                string name=FieldName(p.Name);
                // Amounts ending in _kurus are shown through ReportsService.Money. Quantities
                // ending in _milli are divided by 1000 and shown with three decimals, so 2500
                // becomes 2.5 with three decimals.
                if(p.Name.EndsWith("_kurus")&&p.Value.ValueKind==System.Text.Json.JsonValueKind.Number&&p.Value.TryGetInt64(out var amount)) return $"{name}: {ReportsService.Money(amount)}";
                if(p.Name.EndsWith("_milli")&&p.Value.ValueKind==System.Text.Json.JsonValueKind.Number&&p.Value.TryGetInt64(out var milli)) return $"{name}: {milli/1000m:N3}";
                // When the text is not JSON, or its root is not an object, the exception is caught
                // and the raw text is returned.
                return $"{name}: {p.Value}";
            }));}catch{return Convert.ToString(value)??"";}
    }

    private sealed class Scope(Action close):IDisposable{public void Dispose()=>close();}
    /// <summary>
    /// Null argument values are sent as DBNull, and the command joins the caller's transaction.
    /// </summary>
    internal static void Execute(SqliteConnection c,SqliteTransaction tx,string sql,params(string,object?)[] args)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=sql;
      foreach(var(name,value)in args)cmd.Parameters.AddWithValue(name,value??DBNull.Value); cmd.ExecuteNonQuery(); }
    /// <summary>
    /// Builds SQL text such as json_object('anahtar',NEW.anahtar,...). For the setting whose key is
    /// firma_logo_base64, its value is replaced by a short summary with its length, so the snapshot
    /// does not hold the whole value.
    /// </summary>
    private static string Object(string[] columns,string table,string row)=>"json_object("+string.Join(",",columns.Select(column=>
        "'"+column+"',"+(table=="ayarlar"&&column=="deger"?$"CASE WHEN {row}.anahtar='firma_logo_base64' THEN '[logo: ' || length({row}.deger) || ' karakter]' ELSE {row}.{column} END":$"{row}.{column}")))+")";
}
