using System.Drawing;
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The black "Sign in with Apple" badge, drawn as a flat button.
/// </summary>
internal sealed class AppleSignInBadgeButton : Button
{
    public AppleSignInBadgeButton()
    {
        Text = LocalizedText.Get("AppleSignInBadgeButton_Text");
        AutoSize = false;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        BackColor = Color.Black;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }
}
