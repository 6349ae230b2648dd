/*
 * Restyles an existing WinForms form in place with a light background, dark text, and a Segoe UI
 * Variable Text or Segoe UI font at the form's current size. It can also run a recursive pass over
 * nested controls that flattens buttons and restyles labels and text boxes. It asks the desktop
 * window manager for rounded window corners when the handle already exists and on every later
 * handle creation. The two public button methods can also be called on their own.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter;

internal static class ModernWinFormsDialogStyle
{
    /// <summary>
    /// Attribute id and enum value passed to DwmSetWindowAttribute to request rounded window
    /// corners.
    /// </summary>
    private const int DwmWindowAttributeCornerPreference = 33;
    private const int DwmWindowCornerPreferenceRound = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attribute,
        ref int value,
        int valueSize);

    public static void Apply(Form form, bool styleButtons = true)
    {
        form.BackColor = System.Drawing.Color.FromArgb(248, 250, 253);
        form.ForeColor = System.Drawing.Color.FromArgb(28, 34, 43);
        SetUiFont(form, CreateUiFont(form.Font.SizeInPoints));
        if (styleButtons)
        {
            StyleControls(form.Controls);
        }

        // WinForms can destroy and recreate a form's handle, and the corner setting belongs to the
        // native window, so it is applied again on each HandleCreated; the direct call covers a
        // form whose handle already exists.
        form.HandleCreated += (_, _) => ApplyRoundedCorners(form.Handle);
        if (form.IsHandleCreated)
        {
            ApplyRoundedCorners(form.Handle);
        }
    }

    public static void StylePrimaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = System.Drawing.Color.FromArgb(15, 108, 189);
        button.ForeColor = System.Drawing.Color.White;
        button.Cursor = Cursors.Hand;
        // Sizes below 9.5 points are raised to 9.5, so 8.25 becomes 9.5 while 12 stays 12.
        SetUiFont(button, CreateUiFont(Math.Max(9.5f, button.Font.SizeInPoints), System.Drawing.FontStyle.Bold));
    }

    public static void StyleSecondaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(210, 216, 225);
        button.BackColor = System.Drawing.Color.FromArgb(241, 243, 247);
        button.ForeColor = System.Drawing.Color.FromArgb(31, 37, 45);
        button.Cursor = Cursors.Hand;
        SetUiFont(button, CreateUiFont(Math.Max(9.5f, button.Font.SizeInPoints)));
    }

    private static void StyleControls(Control.ControlCollection controls)
    {
        foreach (Control control in controls)
        {
            if (control is Button button)
            {
                // Every button found gets the secondary look; a later StylePrimaryButton call on
                // the same button overrides it.
                StyleSecondaryButton(button);
            }
            else if (control is Label label)
            {
                SetUiFont(label, CreateUiFont(label.Font.SizeInPoints, label.Font.Style));
                // Only labels still using the default control text colour or DimGray are
                // recoloured, so a label given any other colour keeps it.
                if (label.ForeColor == System.Drawing.SystemColors.ControlText
                    || label.ForeColor == System.Drawing.Color.DimGray)
                {
                    label.ForeColor = System.Drawing.Color.FromArgb(43, 49, 59);
                }

                // A label left on the default control background becomes transparent so the form's
                // new background shows through.
                if (label.BackColor == System.Drawing.SystemColors.Control)
                {
                    label.BackColor = System.Drawing.Color.Transparent;
                }
            }
            else if (control is TextBox textBox)
            {
                SetUiFont(textBox, CreateUiFont(textBox.Font.SizeInPoints, textBox.Font.Style));
                textBox.BackColor = System.Drawing.Color.White;
                textBox.ForeColor = System.Drawing.Color.FromArgb(28, 34, 43);
                textBox.BorderStyle = BorderStyle.FixedSingle;
            }

            // Recursion runs for every control with children, whatever its type, so nested panels
            // and group boxes at any depth are covered.
            if (control.HasChildren)
            {
                StyleControls(control.Controls);
            }
        }
    }

    private static void SetUiFont(Control control, System.Drawing.Font font)
    {
        // A control does not dispose a font assigned to it, so the font is disposed with it.
        control.Font = font;
        control.Disposed += (_, _) => font.Dispose();
    }

    private static System.Drawing.Font CreateUiFont(
        float size,
        System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular)
    {
        // If the variable font is not installed, its family cannot be created, and the code falls
        // back to plain Segoe UI.
        try
        {
            return new System.Drawing.Font(new System.Drawing.FontFamily("Segoe UI Variable Text"), size, style, System.Drawing.GraphicsUnit.Point);
        }
        catch
        {
            return new System.Drawing.Font("Segoe UI", size, style, System.Drawing.GraphicsUnit.Point);
        }
    }

    private static void ApplyRoundedCorners(System.IntPtr hwnd)
    {
        if (hwnd == System.IntPtr.Zero) return;

        try
        {
            // Passed by reference with its byte size because the native call takes a pointer and a
            // size.
            var preference = DwmWindowCornerPreferenceRound;
            DwmSetWindowAttribute(
                hwnd,
                DwmWindowAttributeCornerPreference,
                ref preference,
                Marshal.SizeOf<int>());
        }
        catch
        {
            // Older Windows versions ignore the DWM rounded-corner attribute.
        }
    }
}
