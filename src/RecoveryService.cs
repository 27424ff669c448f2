/*
 * Implements the admin password reset against a SQLite database and an embedded RSA public key.
 * NewRequest stores a single pending request code holding this installation's id, the first active
 * admin id, a random nonce and a 24-hour expiry. Reset accepts a response only if it verifies
 * against that exact code, the code is unexpired, still stored and for this installation. It then
 * writes a new PBKDF2 hash and deletes the pending request. Initialize must run before NewRequest,
 * which creates auth_install but not auth_recovery.
 */
#nullable enable
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace RALRANOR.Veresiye;

internal static class RecoveryService
{
    private const string PublicPem="-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA1MWkQDRJtxHuj14VXGuf\nbjPqcZmbppSrs4s76PRpQvkkJeQbAOsFnbtupAbd56/tSgx3GAjmusUf4/PGrNF+\nCw5Ysm1rZb7dXL05cdRRvuRJv+j2KnGz72U3nIX/yAISSRXkFYQRBoc792TEu8wz\nLdVUhjVHSnbhTXdq5ChrQg3qxXSltqUGBddS7diMjglXfULY6ewQt3MRA4dVYsjS\nA9/cXmBbf/DkATR4SSpZs3JdCucg5AYz5AAGgGmqcKPYdKoNI7sxCtOyNAHWFcbT\np1HVv9X6fHU5AUxNxqxMDgn2o+YvHc2RMVoE/D2J9XKZ9PNGQ/QjGddW3fVCiSo/\nTX6kCtVncJQFj/3I10avCfOiJabYh9V+50loo2SKI7aDAAuR2N0BiVD5vFD4IEeZ\nEhyUXUutIlP1qaOzfp5se0PAyFdJUW9a8ivY6uyZqI3gFIhORd/he+XA513H2HcA\n02XY6yxIDK9nsIbrtOhVh3MeKHSPbiTyHhiI3a1OamPVAgMBAAE=\n-----END PUBLIC KEY-----";
    private static string DbPath=>Path.Combine(Db.DataDir,"users_auth.db");
    private static SqliteConnection Open(){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DbPath,Mode=SqliteOpenMode.ReadWriteCreate}.ToString());c.Open();return c;}
    /// <summary>
    /// CHECK(id=1) allows at most one pending request row.
    /// </summary>
    internal static void Initialize(){using var con=Open();using var cmd=con.CreateCommand();cmd.CommandText="CREATE TABLE IF NOT EXISTS auth_recovery(id INTEGER PRIMARY KEY CHECK(id=1),request TEXT NOT NULL, expires TEXT NOT NULL);";cmd.ExecuteNonQuery();}
    /// <summary>
    /// Produces URL-safe Base64 without padding; for example, 24 random bytes become 32 characters.
    /// </summary>
    private static string B64(byte[] data)=>Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');
    /// <summary>
    /// Restores '+' and '/' and pads to a multiple of four; for example, a length of 6 becomes 8
    /// with two '='.
    /// </summary>
    private static byte[] FromB64(string data){data=data.Replace('-','+').Replace('_','/');return Convert.FromBase64String(data.PadRight((data.Length+3)/4*4,'='));}
    internal static string NewRequest(){
        using var con=Open();
        // ExecuteScalar returns null when there is no active admin, which aborts before anything
        // is written. INSERT OR IGNORE keeps the first id stored, so every request from this
        // database carries the same installation id.
        using(var admins=con.CreateCommand()){admins.CommandText="SELECT id FROM auth_users WHERE role='ADMIN' AND active=1 ORDER BY id LIMIT 1";var id=admins.ExecuteScalar()??throw new InvalidOperationException("Etkin yönetici hesabı bulunamadı.");using var ins=con.CreateCommand();ins.CommandText="CREATE TABLE IF NOT EXISTS auth_install(id INTEGER PRIMARY KEY CHECK(id=1), uuid TEXT NOT NULL);";ins.ExecuteNonQuery();using var ins2=con.CreateCommand();ins2.CommandText="INSERT OR IGNORE INTO auth_install(id,uuid) VALUES(1,$v)";ins2.Parameters.AddWithValue("$v",Guid.NewGuid().ToString("N"));ins2.ExecuteNonQuery();
        // The upsert overwrites any earlier pending code. Reset takes the expiry from the payload,
        // not from this column.
        using var ic=con.CreateCommand();ic.CommandText="SELECT uuid FROM auth_install WHERE id=1";var uuid=(string)ic.ExecuteScalar()!;var p=new Payload(uuid,Convert.ToInt64(id),B64(RandomNumberGenerator.GetBytes(24)),DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds());var code="STSREQ1."+B64(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(p)));using var tx=con.BeginTransaction();using var st=con.CreateCommand();st.Transaction=tx;st.CommandText="INSERT INTO auth_recovery(id,request,expires) VALUES(1,$r,$e) ON CONFLICT(id) DO UPDATE SET request=excluded.request,expires=excluded.expires";st.Parameters.AddWithValue("$r",code);st.Parameters.AddWithValue("$e",p.Expires.ToString(CultureInfo.InvariantCulture));st.ExecuteNonQuery();tx.Commit();return code;}
    }
    internal static void Reset(string request,string response,string password){
        if(password.Length<1||password.Length>256)throw new ArgumentException("Şifre 1–256 karakter arasında olmalı.");
        if(!response.StartsWith("STSRSP1.",StringComparison.Ordinal))throw new InvalidOperationException("Yanıt kodu biçimi geçersiz.");
        // Both prefixes are eight characters, so [8..] removes them here and for the request
        // below.
        byte[] sig;try{sig=FromB64(response[8..].Trim());}catch{throw new InvalidOperationException("Yanıt kodu okunamadı.");}
        using var rsa=RSA.Create();rsa.ImportFromPem(PublicPem);
        // The signature covers the whole request string, including its prefix, and is checked
        // before the payload is parsed.
        if(!rsa.VerifyDataPss(Encoding.UTF8.GetBytes(request),sig))throw new InvalidOperationException("Kurtarma yanıtı doğrulanamadı.");
        Payload? p;try{p=JsonSerializer.Deserialize<Payload>(FromB64(request[8..]));}catch{throw new InvalidOperationException("İstek kodu geçersiz.");}
        if(p==null||!request.StartsWith("STSREQ1.",StringComparison.Ordinal)||p.Expires<DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new InvalidOperationException("Kurtarma isteği süresi dolmuş veya geçersiz.");
        // Within one serializable transaction, the code must still match the stored one, so codes
        // replaced by a later request or already used are rejected.
        using var con=Open();using var tx=con.BeginTransaction(System.Data.IsolationLevel.Serializable);using(var hc=con.CreateCommand()){hc.Transaction=tx;hc.CommandText="SELECT request FROM auth_recovery WHERE id=1";if((string?)hc.ExecuteScalar()!=request)throw new InvalidOperationException("Bu kod artık geçerli değil. Yeni istek oluşturun.");}using(var ic=con.CreateCommand()){ic.Transaction=tx;ic.CommandText="SELECT uuid FROM auth_install WHERE id=1";if((string?)ic.ExecuteScalar()!=p.Install)throw new InvalidOperationException("İstek bu kurulum için değil.");}
        // A 16-byte salt and 210000 iterations produce a 32-byte SHA-256 key, and the iteration
        // count is saved alongside it.
        var salt=RandomNumberGenerator.GetBytes(16);var hash=Rfc2898DeriveBytes.Pbkdf2(password,salt,210000,HashAlgorithmName.SHA256,32);
        // Exactly one row must change. If the payload's admin is no longer an active ADMIN, this
        // throws and nothing is committed.
        using(var up=con.CreateCommand()){up.Transaction=tx;up.CommandText="UPDATE auth_users SET salt=$s,password_hash=$h,iterations=$i,session_version=session_version+1 WHERE id=$id AND role='ADMIN' AND active=1";up.Parameters.AddWithValue("$s",salt);up.Parameters.AddWithValue("$h",hash);up.Parameters.AddWithValue("$i",210000);up.Parameters.AddWithValue("$id",p.Admin);if(up.ExecuteNonQuery()!=1)throw new InvalidOperationException("Yönetici hesabı bulunamadı.");}
        // Deleting the pending row in the same commit makes each response usable only once.
        using(var del=con.CreateCommand()){del.Transaction=tx;del.CommandText="DELETE FROM auth_recovery WHERE id=1";del.ExecuteNonQuery();}tx.Commit();
    }
    /// <summary>
    /// The property names become the payload's JSON keys, so renaming them breaks codes already
    /// issued.
    /// </summary>
    private sealed record Payload(string Install,long Admin,string Nonce,long Expires);
}
