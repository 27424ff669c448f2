namespace RALRANOR.Veresiye;

internal static partial class UiFonts
{
    internal static Font CreateUi(float size, FontStyle style = FontStyle.Regular) => new(Family, size, style);
    /// <summary>True once the fallback measurement font has been created and measures text wider than zero.</summary>
    internal static bool SelfTestPassed => selfTest ??= RunSelfTest();
    static bool? selfTest;
    static bool RunSelfTest()
    {
        try { using var font = UiFontSelfTest.CreateMeasurementFont(12F); return TextRenderer.MeasureText("₺ 0,00", font).Width > 0; }
        catch (Exception) { return false; }
    }
    /// <summary>Puts a borderless window over the whole of the given screen.</summary>
    internal static void MoveToScreenAndFit(Form window, Screen screen)
    {
        if (window.IsDisposed) return;
        window.WindowState = FormWindowState.Normal;
        window.Bounds = screen.Bounds;
    }
}
