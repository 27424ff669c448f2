/*
 * Checks that a license's signed machine identifier matches this computer's code. It throws
 * InvalidDataException with a user-facing message when the identifier is missing, malformed, or
 * different.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RALRANOR.Veresiye;

internal static class LicenseMachineBindingPolicy
{
    internal static void RequireCurrentMachine(string signedMachineId, string currentMachineCode)
    {
        // A blank identifier means the license was issued without machine binding.
        if (string.IsNullOrWhiteSpace(signedMachineId))
            throw new InvalidDataException("Bu eski lisans bilgisayara bağlı değil. Verileriniz korunur; lisansınızı cihazınıza özel yeniden düzenletmeniz gerekir.");
        var signed = signedMachineId.Trim();
        // Only the signed value is trimmed. The current code must already be exactly 16 hex
        // characters, which decode to 8 bytes.
        if (signed.Length != 16 || currentMachineCode.Length != 16 || !IsHex(signed) || !IsHex(currentMachineCode))
            throw new InvalidDataException("İmzalı lisansın bilgisayar kodu geçersiz.");
        var actual = Convert.FromHexString(currentMachineCode);
        var claimed = Convert.FromHexString(signed);
        // Decoding to bytes makes letter case irrelevant, so "ab12…" matches "AB12…". The bytes
        // are then compared in fixed time.
        if (!CryptographicOperations.FixedTimeEquals(actual, claimed))
            throw new InvalidDataException("Bu lisans başka bir bilgisayara aittir.");
    }

    private static bool IsHex(string code)
    {
        foreach (var c in code)
            if (c is (< '0' or > '9') and (< 'a' or > 'f') and (< 'A' or > 'F'))
                return false;
        return true;
    }
}

public sealed record LicensePayload(string Customer, string LicenseId, string Expiration, string Product, string MachineId = "", string UpdatesUntil = "");
