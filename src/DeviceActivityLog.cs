using System;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

static internal class DeviceActivityLog
{
    /// <summary>
    /// Omitted product id, quantity and amount are stored as database NULL rather than zero, while
    /// product and description default to empty strings.
    /// </summary>
    internal static void Record(string source, string status, string transactionId,
                                int? productId = null, string product = "",
                                long? quantityMilli = null, long? amountKurus = null,
                                string description = "")
    {
        // Any source other than the two test device names throws before the database is touched,
        // so no row is written.
        if (source != "TERAZI_TEST" && source != "POS_TEST")
            throw new ArgumentException("Only test devices are supported.", nameof(source));

        // INSERT OR IGNORE skips a row that conflicts with a table constraint instead of throwing.
        // Descriptions over 400 characters keep only their first 400, and with no current user a
        // fixed placeholder name is logged.
        Db.Execute(@"INSERT OR IGNORE INTO cihaz_islem_gunlugu
            (zaman,kaynak,durum,islem_kimligi,urun_id,urun_adi,miktar_milli,tutar_kurus,kullanici,aciklama)
            VALUES (@date,@source,@state,@key,@productId,@product,@quantity,@amount,@user,@detail)",
            ("@date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), ("@source", source),
            ("@state", status), ("@key", transactionId), ("@productId", productId ?? (object)DBNull.Value),
            ("@product", product), ("@quantity", quantityMilli ?? (object)DBNull.Value),
            ("@amount", amountKurus ?? (object)DBNull.Value),
            ("@user", AuthService.CurrentUser?.Name ?? "Bilinmiyor"),
            ("@detail", description.Length > 400 ? description[..400] : description));
    }
}
