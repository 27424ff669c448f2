using System.Globalization;

namespace RALRANOR.Veresiye;

/// <summary>Reads the invariant number text that the database gives back.</summary>
internal static class NumberText
{
    internal static decimal ToDecimal(this string text) => decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
    /// <summary>A stored thousandths value as units: "1250" gives 1.25.</summary>
    internal static decimal ToMilli(this string text) => text.ToDecimal() / 1000M;
    internal static bool Between(this int value, int minimum, int maximum) => value >= minimum && value <= maximum;
}
