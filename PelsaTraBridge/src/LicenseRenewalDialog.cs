/*
 * Builds a borderless WPF dialog entirely in code. It shows the current subscription's plan and
 * expiry and collects a replacement licence key. Every edit of the key box runs through
 * SelromexLicenseKeyFormat.Format, and the formatted text decides whether the hint shows and
 * whether the renew button is enabled. Cancel, the header close button and Escape all close with
 * DialogResult false. Only the renew click closes with true, and only after IsComplete accepts the
 * text; the caller then reads LicenseKey.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Themed borderless dialog for entering a replacement licence key. It shows the current plan and
/// expiry. The renew button is enabled only while the text passes
/// SelromexLicenseKeyFormat.IsComplete.
/// </summary>
internal sealed class LicenseRenewalDialog : Window
{
    private readonly TextBox _licenseKeyInput;
    private readonly TextBlock _placeholder;
    private readonly Button _renewButton;
    /// <summary>
    /// Set while the handler writes formatted text back into the box, so the TextChanged raised by
    /// that write returns at once instead of formatting a second time.
    /// </summary>
    private bool _formatting;
    /// <summary>
    /// Text as it stood after the last handled change; comparing its length with the new text tells
    /// an edit that removed characters from one that added them.
    /// </summary>
    private string _previousText = string.Empty;

    public LicenseRenewalDialog(SelromexSubscriptionState currentSubscription)
    {
        // A null subscription throws before any window property is set.
        ArgumentNullException.ThrowIfNull(currentSubscription);

        Title = LocalizedText.Get("ControlPanelWindow_E186EE4E52");
        Width = 540;
        MinWidth = 500;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        Background = WpfControlPanelTheme.Window;
        Foreground = WpfControlPanelTheme.Text;
        FontFamily = new FontFamily("Yu Gothic UI");
        FontSize = 13;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        Shared.ModernWindowChrome.Apply(this, 46);

        // Both strings are computed once here; nothing in the dialog refreshes them while it is
        // open.
        var expires = FormatExpiration(currentSubscription.ExpiresAtMilliseconds);
        var currentPlan = FormatPlanName(currentSubscription.PlanId);

        // Borderless dialogs lose the Win32 caption, so keep a styled header
        // title and close affordance inside the themed surface.
        var surface = new Border
        {
            Background = WpfControlPanelTheme.Card,
            BorderBrush = WpfControlPanelTheme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(26, 22, 26, 22)
        };
        var root = new StackPanel();
        surface.Child = root;

        var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = LocalizedText.Get("ControlPanelWindow_E186EE4E52"),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = WpfControlPanelTheme.Text,
            VerticalAlignment = VerticalAlignment.Center
        });
        var closeButton = WpfControlPanelTheme.Button("×", false, false, 38);
        closeButton.Margin = new Thickness(0);
        closeButton.MinHeight = 34;
        closeButton.Padding = new Thickness(0);
        closeButton.FontSize = 18;
        // Escape also reaches OnPreviewKeyDown, which marks it handled; either path ends with
        // DialogResult false.
        closeButton.IsCancel = true;
        closeButton.Click += (_, _) =>
        {
            // Setting DialogResult is valid only while the window was opened with ShowDialog;
            // otherwise WPF throws InvalidOperationException.
            DialogResult = false;
            Close();
        };
        Grid.SetColumn(closeButton, 1);
        header.Children.Add(closeButton);
        root.Children.Add(header);

        root.Children.Add(WpfControlPanelTheme.Paragraph(
            LocalizedText.Format("LicenseRenewalDialog_490EFB1C0A", currentPlan),
            true,
            null,
            0,
            13));
        root.Children.Add(WpfControlPanelTheme.Paragraph(
            LocalizedText.Format("LicenseRenewalDialog_4051BDD1D0", expires),
            false,
            WpfControlPanelTheme.Muted,
            4,
            13));

        var replacementNotice = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 247, 235)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(238, 211, 171)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 16, 0, 0),
            Child = new TextBlock
            {
                Text = LocalizedText.Get("LicenseRenewalDialog_084B3A7C83"),
                FontFamily = new FontFamily("Yu Gothic UI"),
                FontSize = 12.7,
                Foreground = WpfControlPanelTheme.Warning,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19.5
            }
        };
        root.Children.Add(replacementNotice);
        root.Children.Add(new TextBlock
        {
            Text = LocalizedText.Get("LicenseRenewalDialog_D7AFDF8440"),
            Margin = new Thickness(0, 18, 0, 7),
            FontFamily = new FontFamily("Yu Gothic UI"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = WpfControlPanelTheme.Text
        });

        // The TextBox and the hint share one grid cell. The hint is added second, so it is drawn
        // on top, and IsHitTestVisible false lets clicks fall through to the TextBox beneath.
        var inputHost = new Grid();
        _licenseKeyInput = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Padding = new Thickness(10, 8, 10, 8),
            MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "XXXX-XXXX-XXXX-XXXX"
        };
        _placeholder = new TextBlock
        {
            Text = "XXXX-XXXX-XXXX-XXXX",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Foreground = WpfControlPanelTheme.Muted,
            Opacity = 0.62,
            Margin = new Thickness(11, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        inputHost.Children.Add(_licenseKeyInput);
        inputHost.Children.Add(_placeholder);
        root.Children.Add(inputHost);

        var divider = new Border
        {
            Height = 1,
            Background = WpfControlPanelTheme.Border,
            Margin = new Thickness(0, 20, 0, 16)
        };
        root.Children.Add(divider);

        // Keep destructive/secondary actions ordered as cancel | renew, while
        // preserving the WPF Window buttons' default Enter and Escape behavior.
        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancelButton = WpfControlPanelTheme.Button(LocalizedText.Get("Common_Cancel"), false, false, 110);
        cancelButton.Margin = new Thickness(0, 0, 8, 0);
        cancelButton.IsCancel = true;
        cancelButton.Click += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
        buttonRow.Children.Add(cancelButton);

        _renewButton = WpfControlPanelTheme.Button(LocalizedText.Get("LicenseRenewalDialog_D9DB02D07A"), true, false, 110);
        _renewButton.Margin = new Thickness(0);
        // Starts disabled because the box starts empty; OnLicenseKeyTextChanged is the only other
        // place that sets IsEnabled.
        _renewButton.IsEnabled = false;
        // IsDefault lets Enter press this button.
        _renewButton.IsDefault = true;
        _renewButton.Click += (_, _) =>
        {
            // The text is checked again here, so DialogResult true is never set for a key that
            // IsComplete rejects, whatever the button's enabled state.
            if (!SelromexLicenseKeyFormat.IsComplete(_licenseKeyInput.Text)) return;
            DialogResult = true;
            Close();
        };
        buttonRow.Children.Add(_renewButton);
        root.Children.Add(buttonRow);

        _licenseKeyInput.TextChanged += OnLicenseKeyTextChanged;
        PreviewKeyDown += OnPreviewKeyDown;
        Content = surface;
        // Focus waits for Loaded because the TextBox cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => _licenseKeyInput.Focus();
    }

    /// <summary>
    /// Returns the text as last formatted by the change handler, or an empty string when the
    /// TextBox reports null.
    /// </summary>
    public string LicenseKey => _licenseKeyInput.Text ?? string.Empty;

    private void OnLicenseKeyTextChanged(object sender, TextChangedEventArgs e)
    {
        // The nested TextChanged raised by the write-back below stops here and leaves
        // _previousText, the hint and the button to the outer call.
        if (_formatting) return;

        var currentText = _licenseKeyInput.Text ?? string.Empty;
        // A length of 5 before and 4 now gives deleting true. An equal or longer text gives false,
        // so replacing a selection with text of the same length counts as typing.
        var deleting = currentText.Length < _previousText.Length;
        var formatted = SelromexLicenseKeyFormat.Format(currentText, deleting);
        // Only a changed result is written back, so typing that already matches the format keeps
        // the caret where the user put it.
        if (!string.Equals(formatted, currentText, StringComparison.Ordinal))
        {
            _formatting = true;
            _licenseKeyInput.Text = formatted;
            // After a rewrite the caret goes to the end, even when the edit was made in the middle
            // of the key.
            _licenseKeyInput.CaretIndex = _licenseKeyInput.Text.Length;
            _formatting = false;
        }

        // Updated on every outer call, including calls where nothing was rewritten, so the next
        // length comparison is against what the box actually shows.
        _previousText = _licenseKeyInput.Text ?? string.Empty;
        _placeholder.Visibility = string.IsNullOrEmpty(_previousText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        _renewButton.IsEnabled = SelromexLicenseKeyFormat.IsComplete(_previousText);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Escape is intercepted; every other key continues to the focused control.
        if (e.Key != Key.Escape) return;
        DialogResult = false;
        Close();
        // Marking the key handled stops further routing of the event after the window has closed.
        e.Handled = true;
    }

    private static string FormatExpiration(long? expiresAtMilliseconds)
    {
        // A missing, zero or negative timestamp yields the same localized fallback text as an
        // out-of-range one below.
        if (!expiresAtMilliseconds.HasValue || expiresAtMilliseconds.Value <= 0)
            return LocalizedText.Get("LicenseRenewalDialog_081CAC4B62");

        try
        {
            // The value is milliseconds since the Unix epoch in UTC, shown in the machine's local
            // time zone; for example, 86400000 is one day after the epoch, converted to local
            // time.
            var expires = DateTimeOffset.FromUnixTimeMilliseconds(expiresAtMilliseconds.Value).ToLocalTime();
            return LocalizedText.Format("LicenseRenewalDialog_4C9327B38B", expires);
        }
        catch (ArgumentOutOfRangeException)
        {
            return LocalizedText.Get("LicenseRenewalDialog_081CAC4B62");
        }
    }

    private static string FormatPlanName(string planId)
    {
        // Matching ignores surrounding spaces and letter case, so " Premium " selects the third
        // localized name. An unknown non-blank id is passed to the format untrimmed, and a null or
        // blank id gets its own fallback text.
        return (planId ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "basic" => LocalizedText.Get("ControlPanelWindow_C8F0F93E82"),
            "standard" => LocalizedText.Get("ControlPanelWindow_B2294E4A1A"),
            "premium" => LocalizedText.Get("ControlPanelWindow_917A979511"),
            _ when !string.IsNullOrWhiteSpace(planId) => LocalizedText.Format("LicenseRenewalDialog_213C316FCD", planId),
            _ => LocalizedText.Get("LicenseRenewalDialog_D53FD7075C")
        };
    }
}
