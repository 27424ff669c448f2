/*
 * Selects the whole value of a numeric or text field when its dialog is first shown or when the
 * numeric field gains focus, so typing replaces the value.
 */
using System;
using System.Windows.Forms;

namespace RALRANOR.Veresiye;

static class NumericEntryUx
{
    static void SelectValue(NumericUpDown numeric)
    {
        if (numeric.IsDisposed)
            return;

        // The editable text of a NumericUpDown sits in a child TextBoxBase, so selecting there
        // covers the full text; the control's own Select call is only a fallback.
        foreach (Control child in numeric.Controls)
        {
            if (child is TextBoxBase textBox)
            {
                textBox.SelectAll();
                return;
            }
        }

        numeric.Select(0, numeric.Text.Length);
    }

    internal static void OnDialogShown(Form dialog, NumericUpDown numeric)
    {
        dialog.Shown += (_, _) =>
        {
            if (numeric.IsDisposed || !numeric.CanFocus)
                return;

            numeric.Focus();
            SelectValue(numeric);
            if (numeric.IsHandleCreated)
            {
                // Queues a second selection behind the messages already pending, and repeats it
                // only if the field still holds focus.
                numeric.BeginInvoke(new Action(() =>
                {
                    if (!numeric.IsDisposed && numeric.ContainsFocus)
                        SelectValue(numeric);
                }));
            }
        };
    }

    internal static void OnDialogShown(Form dialog, TextBox input)
    {
        dialog.Shown += (_, _) =>
        {
            if (input.IsDisposed || !input.CanFocus)
                return;

            input.Focus();
            input.SelectAll();
        };
    }

    internal static void SelectOnEnter(NumericUpDown numeric) =>
        numeric.Enter += (_, _) => SelectValue(numeric);
}
