namespace RALRANOR.Veresiye;

/// <summary>
/// The font used for sizing when the UI family does not resolve: the system sans serif, bold, in
/// points.
/// </summary>
internal static class UiFontSelfTest
{
    internal static Font CreateMeasurementFont(float size) => new(FontFamily.GenericSansSerif, size, FontStyle.Bold, GraphicsUnit.Point);
}
