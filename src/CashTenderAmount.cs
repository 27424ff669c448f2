using System.Globalization;

namespace RALRANOR.Veresiye;

/// <summary>
/// Parses operator-entered cash tender amounts into integer kuruş.
/// Accepts the common Turkish notations typed at a POS keypad:
/// 120, 120,50, 120.50, 1.250,00, 1250,50, 1,250.00, 1250.50 — with optional
/// currency/whitespace, returning false (never throwing) for anything ambiguous
/// so the cashier sees a clear validation message instead of a wrong charge.
/// </summary>
internal static class CashTenderAmount
{
    /// <summary>
    /// 10^12 lira is 10^14 kuruş, well inside long, so the final cast cannot overflow.
    /// </summary>
    private static readonly decimal MaxLira = 1_000_000_000_000m;

    internal static bool TryParseCents(string? input, out long cents)
    {
        cents = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        // Strip display decoration the keypad may echo back.
        string s = input
            .Replace("₺", "", StringComparison.Ordinal)
            .Replace("TL", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", "", StringComparison.Ordinal)
            .Replace("\u00A0", "", StringComparison.Ordinal)
            .Replace("\u202F", "", StringComparison.Ordinal)
            .Trim();
        // Only one leading plus is dropped. A minus or any other character fails the check below,
        // so negative input never parses.
        if (s.StartsWith("+", StringComparison.Ordinal)) s = s[1..];
        if (s.Length == 0 || s.Any(c => !char.IsAsciiDigit(c) && c != '.' && c != ',')) return false;

        // Decide decimal separator by position: when both separators appear, the
        // LAST one is the decimal mark and the other is the thousands grouping.
        int lastDot = s.LastIndexOf('.');
        int lastComma = s.LastIndexOf(',');
        char decimalSep = '\0';
        char groupingSep = '\0';

        if (lastDot >= 0 && lastComma >= 0)
        {
            // "1.250,00" gives decimal ',' with grouping '.', and "1,250.00" the reverse.
            decimalSep = lastDot > lastComma ? '.' : ',';
            groupingSep = decimalSep == '.' ? ',' : '.';
        }
        else if (lastComma >= 0)
        {
            // A comma alone is always the decimal mark.
            decimalSep = ',';
        }
        else if (lastDot >= 0)
        {
            // A dot alone followed by exactly 3 digits is a thousands grouping
            // ("1.250"); followed by 1-2 digits it is a decimal; otherwise invalid.
            int trailing = s.Length - lastDot - 1;
            if (trailing == 3) groupingSep = '.';
            else if (trailing is 1 or 2) decimalSep = '.';
            else return false;
        }

        string normalized;
        string decimalPart = "";
        if (decimalSep != 0)
        {
            int sepIndex = s.LastIndexOf(decimalSep);
            string intPart = s[..sepIndex];
            decimalPart = s[(sepIndex + 1)..];
            // A comma followed by three digits, as in "1,250", fails here rather than being read
            // as grouping.
            if (decimalPart.Length is < 1 or > 2 || !decimalPart.All(char.IsAsciiDigit)) return false;

            // "1.250.50" also ends here: the dot-alone rule takes its last dot as the decimal
            // mark.
            if (intPart.Contains(decimalSep)) return false; // more than one decimal mark
            normalized = intPart;
        }
        else
        {
            normalized = s;
        }

        if (groupingSep == 0)
        {
            // No grouping possibility: no other separator type may remain.
            if (normalized.Contains('.') || normalized.Contains(',')) return false;
        }
        else
        {
            string[] groups = normalized.Split(groupingSep);
            // The first group holds 1-3 digits and every later group exactly 3, so "12.34,00" and
            // ".250,00" are rejected.
            if (groups.Length == 0 || groups[0].Length is < 1 or > 3) return false;
            if (groups.Skip(1).Any(g => g.Length != 3)) return false;
            normalized = string.Concat(groups);
        }

        // An empty integer part, as in ",50", counts as 0, giving 50 kuruş.
        if (normalized.Length == 0) normalized = "0";
        if (!normalized.All(char.IsAsciiDigit)) return false;
        // TryParse also fails on digit strings too long for decimal, so oversized input returns
        // false instead of throwing.
        if (!decimal.TryParse(normalized + (decimalPart.Length > 0 ? "." + decimalPart : ""),
            NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal lira)
            || lira < 0 || lira > MaxLira)
            return false;

        // "1.250,50 ₺" reaches here as 1250.50 lira and becomes 125050 kuruş.
        cents = (long)(lira * 100m); // exact: at most two decimal digits
        return true;
    }
}
