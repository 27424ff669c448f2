/*
 * Saves general settings as key/value rows. It requires an admin and validates two required keys,
 * then upserts every dictionary entry in one transaction; keys absent from the dictionary keep
 * their stored values.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

internal static class SettingsStore
{
    internal static void SaveGeneral(IReadOnlyDictionary<string, string> values)
    {
        AuthService.RequireAdmin();
        if (!values.TryGetValue("firma", out var company) || string.IsNullOrWhiteSpace(company))
            throw new InvalidOperationException("Firma adını 'Firma Bilgileri' sayfasında girin.");
        // Example: "AB-1_" passes; an empty prefix, one with a space, or one longer than 10
        // characters fails.
        if (!values.TryGetValue("stok_kodu_on_ek", out var skuPrefix)
            || !Regex.IsMatch(skuPrefix, @"^[A-Za-z0-9_-]{1,10}$"))
            throw new InvalidOperationException("Stok kodu ön eki 1-10 karakter olmalı; yalnızca harf, sayı, - ve _ kullanılabilir.");

        using var audit = CommercialAudit.Because("Genel ayarlar kaydedildi");
        using var db = Db.Open();
        using var tx = db.BeginTransaction();
        // ON CONFLICT turns an existing key into an update of deger, so saving the same key twice
        // never raises a uniqueness error.
        foreach (var (key, value) in values)
            CommercialAudit.Execute(db, tx, @"INSERT INTO ayarlar(anahtar,deger) VALUES(@k,@v)
ON CONFLICT(anahtar) DO UPDATE SET deger=excluded.deger", ("@k", key), ("@v", value));
        tx.Commit();
    }
}
