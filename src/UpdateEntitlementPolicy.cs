/*
 * Decides whether a signed update package is covered by a signed license. The package's publish
 * date must parse as yyyy-MM-dd and not lie in the future. The license's update-until date must
 * exist, parse, and be no earlier than the publish date. Every failure throws InvalidDataException
 * with a Turkish message, and success simply returns.
 */
using System.Globalization;

namespace RALRANOR.Veresiye;

internal static class UpdateEntitlementPolicy
{
    internal static DateOnly ParsePublishedDate(string? value)
    {
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var publisher))
            throw new InvalidDataException("İmzalı paketin yayın tarihi yok veya geçersiz.");
        // Allows up to one day past today's UTC date: a date of tomorrow passes, but the day after
        // tomorrow throws.
        if (publisher > DateOnly.FromDateTime(DateTime.UtcNow).AddDays(1)) throw new InvalidDataException("Paket yayın tarihi gelecekte görünüyor; kontrol gerekli.");
        return publisher;
    }

    internal static void RequireAuthorizedRelease(LicensePayload? signedLicense, string? signedPublishedUtc)
    {
        if (signedLicense is null) throw new InvalidDataException("İmzalı lisans bulunamadı.");
        // The publish date is validated first, so a bad date is reported even when the license has
        // no update right.
        var publisher = ParsePublishedDate(signedPublishedUtc);
        if (string.IsNullOrWhiteSpace(signedLicense.UpdatesUntil))
            throw new InvalidDataException("Güncelleme hakkı tanımlanmamış. Eski lisans kullanımına devam eder; güncelleme için yeni imzalı hak gerekir.");
        if (!DateOnly.TryParseExact(signedLicense.UpdatesUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var until))
            throw new InvalidDataException("İmzalı güncelleme hakkı tarihi geçersiz.");
        // The check is inclusive: a package published on the very last entitled day is accepted.
        if (publisher > until)
            throw new InvalidDataException($"Bu güncelleme {publisher:yyyy-MM-dd} tarihinde yayımlandı; lisansın güncelleme hakkı {until:yyyy-MM-dd} tarihinde bitti.");
    }
}
