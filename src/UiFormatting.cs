/*
 * Shows a modal warning dialog with a red rounded header, a pale message panel and one navy
 * button, and can play audio feedback once the form is visible. Audio goes through PlayFeedback.
 * Without speech text it rings a bundled WAV file or the system exclamation sound. With speech
 * text, a background STA thread speaks it through a SAPI voice and falls back to the ring on any
 * failure. A static flag keeps speech to one at a time, and a static player is reused across
 * calls. Round clips controls to rounded corners, and UiFonts picks its font family once.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

/// <summary>Uyarı penceresi: kırmızı-lacivert sade tasarım için WinForms yardımcı sınıfı.</summary>
internal static class RalranorWarningDialog
{
    private static readonly Color Navy = Color.FromArgb(16, 47, 90);
    private static readonly Color Red = Color.FromArgb(207, 54, 69);
    private static readonly Color Pale = Color.FromArgb(255, 237, 239);

    /// <summary>
    /// Created on the first ring that finds the WAV file and reused afterwards, so the file path is
    /// fixed from then on.
    /// </summary>
    private static System.Media.SoundPlayer? cachedPlayer;
    /// <summary>
    /// Holds 1 while a speech thread runs and 0 otherwise; it is read and written with Interlocked
    /// because the worker thread clears it.
    /// </summary>
    private static int speechInProgress;

    private static void Ring()
    {
        try
        {
            var wav = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "ralranor-warning.wav");
            if (File.Exists(wav))
            {
                cachedPlayer ??= new System.Media.SoundPlayer(wav);
                cachedPlayer.Play();
            }
            else
                System.Media.SystemSounds.Exclamation.Play();
        }
        catch
        {
            // The fallback is wrapped as well, so a failing system sound never escapes Ring.
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        }
    }

    private static void PlayFeedback(string? speech)
    {
        if (string.IsNullOrWhiteSpace(speech)) { Ring(); return; }
        // Claims the flag atomically; if another speech is still running, this call only rings and
        // does not start a second voice.
        if (Interlocked.CompareExchange(ref speechInProgress, 1, 0) != 0) { Ring(); return; }

        var worker = new Thread(() =>
        {
            dynamic? voice = null;
            dynamic? voices = null;
            try
            {
                var type = Type.GetTypeFromProgID("SAPI.SpVoice");
                if (type is null) { Ring(); return; }
                voice = Activator.CreateInstance(type);
                if (voice is null) { Ring(); return; }
                // Only voices matching the language attribute 41F are accepted; if none are
                // installed, the code below rings instead.
                voices = voice.GetVoices("Language=41F", "");
                if ((int)voices.Count == 0) { Ring(); return; }
                voice.Voice = voices.Item(0);
                // Flag 0 makes the call synchronous, so the flag stays set until speaking ends.
                voice.Speak(speech, 0);
            }
            catch { Ring(); }
            finally
            {
                if (voices is not null && Marshal.IsComObject(voices))
                    Marshal.FinalReleaseComObject(voices);
                if (voice is not null && Marshal.IsComObject(voice))
                    Marshal.FinalReleaseComObject(voice);
                // Cleared in finally, so early returns and exceptions still free the flag for the
                // next speech.
                Interlocked.Exchange(ref speechInProgress, 0);
            }
        })
        { IsBackground = true, Name = "RALRANOR Stok Sesli Uyarı" };
        // The COM objects are created on this thread, so it must be marked STA, and
        // SetApartmentState only works before Start.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    private static void Round(Control control, int radius)
    {
        void apply(object? sender, EventArgs _)
        {
            // Skips sizes too small to round, such as before layout.
            if (control.Width < 4 || control.Height < 4) return;
            // Caps the diameter at the smaller side: radius 12 on a 190×40 button gives 24, but on
            // a control 20 high it gives 20.
            var d = Math.Min(radius * 2, Math.Min(control.Width, control.Height));
            var path = new GraphicsPath();
            path.AddArc(0, 0, d, d, 180, 90); path.AddArc(control.Width - d - 1, 0, d, d, 270, 90);
            path.AddArc(control.Width - d - 1, control.Height - d - 1, d, d, 0, 90);
            path.AddArc(0, control.Height - d - 1, d, d, 90, 90); path.CloseFigure();
            // The previous region is disposed after the swap, so repeated resizes do not
            // accumulate regions.
            var old = control.Region; control.Region = new Region(path); old?.Dispose();
        }
        // Rounding is reapplied on every resize and when the handle is created.
        control.Resize += apply; control.HandleCreated += apply;
    }
    /// <summary>525×278 px uyarı penceresi; tek düğme, hareket yok.</summary>
    internal static void Show(IWin32Window owner, string heading, string description, bool soundEnabled, string? spokenText = null, bool speechEnabled = false)
    {
        using var form = new Form
        {
            Text = "RALRANOR Veresiye | Uyarı", ClientSize = new Size(525, 278), AutoScaleMode = AutoScaleMode.Dpi,
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Color.FromArgb(250, 248, 249),
            Font = new Font(UiFonts.Family, 10F)
        };
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(16), BackColor = form.BackColor };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 59F));
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Red, Margin = new Padding(0, 0, 0, 8) }; Round(header, 12);
        // Uppercases with Turkish culture rules, so a dotted i becomes İ rather than I.
        header.Controls.Add(new Label { Text = "⚠  " + heading.ToUpper(CultureInfo.GetCultureInfo("tr-TR")), Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font(UiFonts.Family, 16F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(17, 0, 5, 0) });
        shell.Controls.Add(header, 0, 0);
        var alert = new Panel { Dock = DockStyle.Fill, BackColor = Pale, Padding = new Padding(18, 10, 18, 10) }; Round(alert, 10);
        alert.Controls.Add(new Label { Text = description, Dock = DockStyle.Fill, ForeColor = Navy, Font = new Font(UiFonts.Family, 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = false });
        shell.Controls.Add(alert, 0, 1);

        var footer = new Panel { Dock = DockStyle.Fill };
        // This position uses the footer's size before layout; the footer's Resize handler
        // repositions the button afterwards.
        var ok = new Button { Text = "✓  TAMAM (Enter)", Width = 190, Height = 40, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(footer.Width - 194, 9), ForeColor = Color.White, BackColor = Navy, FlatStyle = FlatStyle.Flat, Font = new Font(UiFonts.Family, 10F, FontStyle.Bold), DialogResult = DialogResult.OK, Cursor = Cursors.Hand };
        // Keeps the button 2 px from the footer's right edge, with its left edge clamped at 0.
        ok.FlatAppearance.BorderSize = 0; Round(ok, 12); footer.Controls.Add(ok); footer.Resize += (_, _) => ok.Left = Math.Max(0, footer.ClientSize.Width - ok.Width - 2);
        shell.Controls.Add(footer, 0, 2);
        // One button serves as both accept and cancel, so Enter and Escape both close the dialog
        // with OK.
        form.Controls.Add(shell); form.AcceptButton = ok; form.CancelButton = ok;
        if (soundEnabled)
            form.Shown += (_, _) => PlayFeedback(speechEnabled ? spokenText : null);
        // Blocks until the dialog closes, after which the using declaration disposes the form.
        form.ShowDialog(owner);
    }
}
internal static partial class UiFonts
{
    private static string FindFont()
    {
        try
        {
            using var fonts = new InstalledFontCollection();
            // The name comparison ignores case; any enumeration failure falls through to the
            // default.
            if (fonts.Families.Any(f => f.Name.Equals("Inter", StringComparison.OrdinalIgnoreCase)))
                return "Inter";
        }
        catch { }

        return "Segoe UI";
    }

    /// <summary>
    /// Computed once when the class is first used, giving Inter when installed and otherwise Segoe
    /// UI.
    /// </summary>
    public static readonly string Family = FindFont();
}
