/*
 * Keeps every open form inside the working area of its screen. Each time the application goes
 * idle, forms not yet seen are registered once. They get Fit hooked to Shown and ResizeEnd, and
 * any form already visible is fitted immediately. Fit shrinks the minimum size and then the size
 * of a normal-state form to the working area less a 16 px margin, and then clamps its position.
 * Forms tagged with the fullscreen marker and maximized or minimized forms are left untouched.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

/// <summary>
/// Açık pencereleri ekranın çalışma alanına sığdırır.
/// Tam ekran müşteri ekranı olarak işaretlenen pencereler bu sınıfın dışında bırakılır.
/// </summary>
internal static class ResponsiveWindows
{
    /// <summary>
    /// A weak table, so being registered does not keep closed forms alive; only the presence of a
    /// key matters.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, object?> Registered = new();

    internal static void Enable()
    {
        Application.Idle += (_, _) =>
        {
            // Iterates over a snapshot so that forms opening or closing during the loop cannot
            // invalidate the enumeration.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                // Idle fires repeatedly, so this check makes handlers attach only once per form.
                if (form.IsDisposed || Registered.TryGetValue(form, out _)) continue;
                Registered.Add(form, new object());
                form.Shown += (_, _) => Fit(form);
                form.ResizeEnd += (_, _) => Fit(form);
                if (form.Visible) Fit(form);
            }
        };
    }

    internal static void Fit(Form form)
    {
        if (form.Tag as string == "RALRANOR_CUSTOMER_FULLSCREEN") return;
        if (form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
        var work = Screen.FromControl(form).WorkingArea;
        if (work.Width <= 0 || work.Height <= 0) return;

        // Example: a 1366x728 working area gives a limit of 1350x712.
        var maxW = Math.Max(1, work.Width - 16);
        var maxH = Math.Max(1, work.Height - 16);
        var min = form.MinimumSize;
        // The minimum size is lowered first because a form cannot be sized below its MinimumSize,
        // so the later Size assignment would otherwise be pushed back up.
        var safeMin = new Size(Math.Min(min.Width, maxW), Math.Min(min.Height, maxH));
        if (min != safeMin) form.MinimumSize = safeMin;
        var target = new Size(Math.Min(form.Width, maxW), Math.Min(form.Height, maxH));
        if (target != form.Size) form.Size = target;
        // The Max keeps the clamp's upper bound from falling below the lower one when the form is
        // still wider or taller than the area; Math.Clamp throws if min exceeds max.
        var x = Math.Clamp(form.Left, work.Left, Math.Max(work.Left, work.Right - form.Width));
        var y = Math.Clamp(form.Top, work.Top, Math.Max(work.Top, work.Bottom - form.Height));
        if (form.Left != x || form.Top != y) form.Location = new Point(x, y);
    }
}
