using System.Reflection;

namespace RALRANOR.Veresiye.Tests;

/// <summary>
/// Drives the real forms: answers the modal windows that open while an action runs, and reaches
/// the private members the forms wire to their buttons.
/// </summary>
public sealed class Dialogs : IDisposable
{
    readonly System.Windows.Forms.Timer timer = new() { Interval = 50 };
    readonly Func<Form, DialogResult?> answer;
    public List<string> Seen { get; } = new();

    /// <summary>Each modal window is read, then closed with what <paramref name="answer"/> returns (null leaves it open).</summary>
    public Dialogs(Func<Form, DialogResult?> answer)
    {
        this.answer = answer;
        timer.Tick += (_, _) =>
        {
            // Mono has no printer here: a visible preview would warn on every repaint.
            foreach (var preview in Application.OpenForms.OfType<PrintPreviewDialog>()) preview.PrintPreviewControl.Visible = false;
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && f.Tag as string != "answered").ToList())
            {
                var result = answer(form);
                if (result is null) continue;
                Seen.Add(form.Text + " | " + Texts(form));
                form.Tag = "answered";
                form.DialogResult = result.Value;
            }
        };
        timer.Start();
    }
    public Dialogs(DialogResult result = DialogResult.OK) : this(_ => result) { }

    public static string Texts(Control control) => string.Join(" ", control.Controls.Cast<Control>().Select(c => (c is Label or TextBox ? c.Text : "") + " " + Texts(c))).Trim();
    public void Dispose() { timer.Stop(); timer.Dispose(); }
}

public static class Ui
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, All)!.GetValue(target)!;

    public static object? Call(object target, string name, params object?[] args)
    {
        var method = target.GetType().GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(method.IsStatic ? null : target, args); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null) { throw ex.InnerException; }
    }

    /// <summary>Lets the message loop run for a while so posted work and timers take place.</summary>
    public static void Pump(int milliseconds = 100)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
    }

    public static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    /// <summary>Mono shows a file dialog as a form of its own: its name box gets the path, then Save/Open.</summary>
    public static void AnswerFileDialog(Form dialog, string path)
    {
        Descendants(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Descendants(dialog).OfType<Button>().First(b => b.Text is "Save" or "Open" or "Kaydet").PerformClick();
    }
    public static Button Button(Control root, string text) => Descendants(root).OfType<Button>().First(b => b.Text.Contains(text));

    /// <summary>
    /// Closes what a test left open the way the program's exit does, so no timer of an old main
    /// window outlives its test.
    /// </summary>
    public static void CloseAll()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Reverse().ToList())
        {
            if (form is MainForm) form.GetType().GetField("confirmedExit", All)!.SetValue(form, true);
            form.Close(); form.Dispose();
        }
        Pump(50);
    }

    /// <summary>The main window as Program.Main opens it after the login.</summary>
    public static MainForm OpenMain()
    {
        var main = new MainForm();
        // A test that disposes the window skips FormClosed, where the program stops its timers.
        main.Disposed += (_, _) => { foreach (var field in typeof(MainForm).GetFields(All).Where(f => f.FieldType == typeof(System.Windows.Forms.Timer))) (field.GetValue(main) as System.Windows.Forms.Timer)?.Stop(); };
        main.Show();
        Pump(200);
        return main;
    }
}
