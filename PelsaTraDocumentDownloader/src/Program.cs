using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelsaTra.VirtualPrinter.Shared;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal static class Program
{
    // Starts the WPF library (ShutdownMode=OnMainWindowClose keeps it alive only while the main window is open).
    [STAThread]
    private static void Main()
    {
        using IDisposable? presence = DocumentDownloaderSingleInstance.TryAcquirePresence();
        if (presence is null)
        {
            // This executable runs every time the user clicks the notification
            // balloon, so never create a second WPF application or hidden window
            // with its own notification icon. Let the already-running process
            // reveal its document library.
            DocumentDownloaderSingleInstance.RequestActivation();
            return;
        }

        // The Edge viewer is a direct child process of this executable. It can
        // remain idle for hours, so reacquire a valid ID token and immediately
        // persist any rotated refresh token before rendering the document library.
        if (!AuthenticationRecovery.EnsureSignedIn())
        {
            return;
        }

        if (RedirectToControlPanelWhenFreeTrialEnded())
        {
            return;
        }

        // A deliberate library open counts as visible use for the grace timer;
        // automatic Edge/connector helper launches deliberately do not.
        DocumentDownloaderUsageStore.MarkOpened();
        RunLibrary();
    }

    // Apart from Main, so that the checks above run without loading WPF (which Mono lacks).
    private static void RunLibrary()
    {
        // The Application is created only after the single-instance, sign-in and trial checks have
        // passed. An exit on any of those paths never creates a WPF application or window.
        var app = new Application();
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        var window = new MainWindow();
        var activationTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        activationTimer.Tick += (_, _) => ActivateExistingWindowIfRequested(window);
        window.Loaded += (_, _) =>
        {
            activationTimer.Start();
            ActivateExistingWindowIfRequested(window);
        };
        // The timer is owned by the dispatcher, so it must be stopped here, or it keeps ticking
        // against a closed window until the process exits.
        window.Closed += (_, _) => activationTimer.Stop();
        bool subscriptionCountdownChecked = false;
        window.ContentRendered += (_, _) =>
        {
            // ContentRendered can fire more than once. The flag limits the countdown check to the
            // first render, so the warning is shown once per launch at most.
            if (subscriptionCountdownChecked)
            {
                return;
            }

            subscriptionCountdownChecked = true;
            ShowSubscriptionCountdownIfNeeded(window);
        };
        app.Run(window);
    }

    private static void ActivateExistingWindowIfRequested(Window window)
    {
        // Called from the Loaded handler and then every 250 ms while the window is open. A request
        // made by a second launch before the window existed is handled as soon as the window
        // loads. Later requests wait at most one tick.
        if (!DocumentDownloaderSingleInstance.TryTakeActivationRequest())
        {
            return;
        }

        try
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            if (!window.IsVisible)
            {
                window.Show();
            }

            // A plain Activate call is frequently blocked when another program
            // owns the foreground. Briefly elevate the existing WPF window so
            // balloon clicks make the already-open library visible in front of
            // Edge as well. Restore ordinary z-order immediately afterwards.
            window.Topmost = true;
            window.ShowActivated = true;
            window.Activate();
            // Focus is asked for while the window is still topmost. Topmost is dropped right after
            // and Activate runs again, so the window keeps the foreground without pinning itself
            // above every later window.
            window.Focus();
            window.Topmost = false;
            window.Activate();
        }
        catch (System.Exception)
        {
            // If any activation step throws, the only undo is clearing Topmost, so a failed
            // attempt never leaves the library stuck above other applications.
            window.Topmost = false;
        }
    }

    private static bool RedirectToControlPanelWhenFreeTrialEnded()
    {
        // At most two passes. The first pass may recover from an expired sign-in and retry. On the
        // second pass the `when (attempt == 0)` filter no longer matches, so a repeated
        // authentication failure falls into the general catch and the library opens.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var state = SubscriptionStateThrottle.GetForFeatureGateAsync(default).GetAwaiter().GetResult();
                if (!SubscriptionAccessPolicy.IsFreeTrialEnded(state, System.DateTimeOffset.Now))
                {
                    return false;
                }

                // The result of the launch is ignored. Once the trial has ended, the library stays
                // closed even if the control panel does not start.
                ControlPanelInteractiveLauncher.TryLaunch("document-downloader-free-trial-ended");
                return true;
            }
            catch (SelromexAuthenticationRequiredException) when (attempt == 0)
            {
                if (!AuthenticationRecovery.EnsureSignedIn())
                {
                    // Sign-in recovery did not succeed, so true is returned and Main exits without
                    // opening the library.
                    return true;
                }
            }
            catch (System.Exception)
            {
                // A transient state-refresh failure must not lock a user out.
                return false;
            }
        }

        // Reached only if recovery succeeded on the first pass and the second pass then neither
        // returned nor threw. The loop bounds make this fall-through the same as "trial not
        // ended".
        return false;
    }

    private static void ShowSubscriptionCountdownIfNeeded(Window owner)
    {
        // Same two-pass pattern as the trial check. After a successful re-sign-in, continue skips
        // the trailing break and retries once.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var state = SubscriptionStateThrottle.GetForFeatureGateAsync(default).GetAwaiter().GetResult();
                // TryClaimNotification takes the current time and returns at most one
                // notification. The dialog is shown only when it both succeeds and yields a
                // non-null notification.
                if (SubscriptionCountdownNotificationStore.TryClaimNotification(
                    state,
                    System.DateTimeOffset.Now,
                    out var notification) &&
                    notification is not null)
                {
                    ModernDialog.Warning(owner, notification.Title, notification.Message, LocalizedText.Ok);
                }
            }
            catch (SelromexAuthenticationRequiredException) when (attempt == 0)
            {
                if (!AuthenticationRecovery.EnsureSignedIn())
                {
                    // When sign-in recovery fails, no notice is shown and the already-rendered
                    // library stays open.
                    break;
                }

                continue;
            }
            catch (System.Exception)
            {
                // This is a scheduled subscription notification, not an optional library status.
                // Never replace the document library with a low-level HTTP or URI exception.
            }

            // Any completed pass, whether or not a dialog was shown, ends the loop. Only the
            // authentication retry path skips this break.
            break;
        }
    }
}

/// <summary>
/// Dialog that changes the name of a captured document without modifying the stored PDF.
/// </summary>
internal sealed class RenameDocumentDialog : Window
{
    private readonly TextBox _textBox = new();
    private readonly TextBlock _error = new();

    public RenameDocumentDialog(Window owner, string currentName)
    {
        Title = LocalizedText.Get("GalleryTileControl_BEF2458059");
        Owner = owner;
        Width = 468;
        MinWidth = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        // A null owner centres the dialog on the screen, because CenterOwner needs an owner
        // window.
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        Background = WpfTheme.Header;
        Foreground = WpfTheme.Text;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        ModernWindowChrome.Apply(this, 42);
        Content = BuildContent(currentName);
        Loaded += (_, _) =>
        {
            _textBox.Focus();
            _textBox.SelectAll();
        };
        // Escape is handled in the preview phase, so the text box never sees it and the dialog
        // always closes with a false result.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        };
    }

    /// <summary>Returns the cleaned document name entered by the user.</summary>
    public string DocumentName => _textBox.Text.Trim();

    private UIElement BuildContent(string currentName)
    {
        var root = new System.Windows.Controls.Border
        {
            Background = WpfTheme.Header,
            BorderBrush = WpfTheme.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(24, 22, 24, 20)
        };

        var stack = new System.Windows.Controls.StackPanel();
        root.Child = stack;

        stack.Children.Add(new TextBlock
        {
            Text = LocalizedText.Get("RenameDocumentDialog_7261F7F460"),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = WpfTheme.Text,
            Margin = new Thickness(0, 0, 0, 7)
        });
        stack.Children.Add(new TextBlock
        {
            Text = LocalizedText.Get("RenameDocumentDialog_29CA700A48"),
            FontSize = 13.5,
            Foreground = WpfTheme.Muted,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        });

        _textBox.Text = currentName;
        _textBox.FontSize = 14.5;
        _textBox.Padding = new Thickness(11, 8, 11, 8);
        _textBox.Background = WpfTheme.Panel;
        _textBox.Foreground = WpfTheme.Text;
        _textBox.BorderBrush = WpfTheme.BorderBrush;
        _textBox.BorderThickness = new Thickness(1);
        _textBox.CaretBrush = System.Windows.Media.Brushes.White;
        // Caps the typed input at 255 characters. DocumentName is trimmed afterwards, so the
        // stored name can be shorter.
        _textBox.MaxLength = 255;
        _textBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
        _textBox.TextChanged += (_, _) => ClearValidation();
        stack.Children.Add(_textBox);

        _error.Text = LocalizedText.Get("RenameDocumentDialog_E6984AAEB9");
        _error.FontSize = 12.5;
        _error.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(242, 117, 117));
        _error.Margin = new Thickness(2, 7, 0, 0);
        _error.Visibility = Visibility.Collapsed;
        stack.Children.Add(_error);

        var separator = new System.Windows.Controls.Border
        {
            Height = 1,
            Background = WpfTheme.BorderBrush,
            Margin = new Thickness(0, 21, 0, 17)
        };
        stack.Children.Add(separator);

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = new System.Windows.Controls.Button
        {
            Content = LocalizedText.Get("Common_Cancel"),
            Style = WpfTheme.CreateButtonStyle(false),
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true
        };
        var save = new System.Windows.Controls.Button
        {
            Content = LocalizedText.Get("RenameDocumentDialog_125337AD20"),
            Style = WpfTheme.CreateButtonStyle(true),
            IsDefault = true
        };
        save.Click += (_, _) => Commit();
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        stack.Children.Add(buttons);

        return root;
    }

    private void Commit()
    {
        // Whitespace-only input is rejected the same way as empty input. This matches the trim in
        // DocumentName, which would otherwise yield an empty name.
        if (string.IsNullOrWhiteSpace(_textBox.Text))
        {
            _error.Visibility = Visibility.Visible;
            _textBox.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(208, 72, 72));
            _textBox.Focus();
            return;
        }

        // Setting DialogResult closes a modal dialog. This is reached only with non-blank text.
        DialogResult = true;
    }

    private void ClearValidation()
    {
        // Typing hides the error and restores the normal border only if the error is showing, so
        // ordinary typing does not reset the border each time.
        if (_error.Visibility == Visibility.Visible)
        {
            _error.Visibility = Visibility.Collapsed;
            _textBox.BorderBrush = WpfTheme.BorderBrush;
        }
    }
}
