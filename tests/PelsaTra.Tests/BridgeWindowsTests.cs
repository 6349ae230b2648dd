using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

/// <summary>
/// The bridge's WinForms windows under Mono (run with xvfb-run): the print toast, the hand-over of
/// the sign-in callback, and the token exchange window against the server stand-in.
/// </summary>
public sealed class BridgeWindowsTests
{
    [Fact]
    public void ToastShowsTheReportedStageAndPercentUntilTheJobCompletes()
    {
        PrintToastProgressReporter reporter = new(new PrintJobMetadata { JobId = "toast-job", JobTitle = "Quarterly report" });
        reporter.Report("creating-thumbnails", LocalizedText.PrintThumbnailMessage, 40, currentPage: 2, totalPages: 5);
        // The bridge's --toast-monitor mode.
        Task<bool> monitor = WindowThread.Run(() =>
        {
            PrintToastMonitor.Run();
            return true;
        });

        Assert.Equal(("Quarterly report", LocalizedText.PageProcessingText(2, 5), 40), WaitForToast(40));
        reporter.Complete();
        Assert.Equal(("Quarterly report", LocalizedText.PrintCompletedMessage, 100), WaitForToast(100));
        // A completed job's toast closes by itself, which ends the monitor.
        Assert.True(monitor.Wait(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task SignInCallbackGoesToTheWaitingSignInAndIsRefusedWhenNoneWaits()
    {
        Uri callback = new("selromex://auth?state=s1&t=token1");
        Task<Uri> received;
        using (AppleSignInCallbackBroker.WaitingSignIn waiting = AppleSignInCallbackBroker.StartWaiting())
        {
            received = waiting.WaitAsync(CancellationToken.None);
            // The process Windows starts for the callback hands it on and ends without a window.
            Assert.True(AppleSignInProtocolActivation.TryHandle(new[] { callback.AbsoluteUri }));
            Assert.Equal(callback, await received);
            // The sign-in has had its callback: a second one is refused.
            Assert.False(await AppleSignInCallbackBroker.ForwardToWaitingSignInAsync(callback, CancellationToken.None));
        }

        Assert.False(await AppleSignInCallbackBroker.ForwardToWaitingSignInAsync(callback, CancellationToken.None));
    }

    [Fact]
    public async Task TokenExchangeWindowSavesTheServersTokens()
    {
        AccessTokenStore.Clear();
        string intermediateToken = await TestEnvironment.StartAppleSignInAsync("exchange-state", "exchange-secret");

        Task<(DialogResult, SavedAppleAccessTokenResult?)> window = WindowThread.Run(() =>
        {
            using AccessTokenExchangeForm form = new(intermediateToken, "exchange-secret");
            return (form.ShowDialog(), form.Result);
        });
        Assert.True(window.Wait(TimeSpan.FromSeconds(60)), "The window did not close.");
        (DialogResult result, SavedAppleAccessTokenResult? saved) = window.Result;

        Assert.Equal(DialogResult.OK, result);
        AccessTokenLoadResult stored = AccessTokenStore.Load();
        Assert.Equal(AccessTokenLoadStatus.Available, stored.Status);
        Assert.Equal(saved!.Response.AccessToken, stored.Token!.Token);
    }

    /// <summary>
    /// The job title, message and progress the toast shows once it shows the given progress (or
    /// after 10 s).
    /// </summary>
    private static (string Title, string Message, int Percent) WaitForToast(int percent)
    {
        (string Title, string Message, int Percent) shown = default;
        for (int attempt = 0; attempt < 100 && shown.Percent != percent; attempt++)
        {
            Thread.Sleep(100);
            if (Application.OpenForms.OfType<ToastForm>().FirstOrDefault() is { IsHandleCreated: true } toast)
            {
                shown = ((string, string, int))toast.Invoke(new Func<(string, string, int)>(() =>
                {
                    TwoLineEllipsisLabel[] labels = Descendants(toast).OfType<TwoLineEllipsisLabel>().ToArray();
                    return (labels[0].Text, labels[1].Text, Descendants(toast).OfType<ToastProgressIndicator>().Single().Value);
                }));
            }
        }

        return shown;
    }

    private static IEnumerable<Control> Descendants(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
}

/// <summary>
/// Mono's WinForms hands every posted callback (SynchronizationContext.Post) to the first thread
/// that used WinForms in the process, so the tests' windows all run on one thread that is the
/// first and lives as long as the tests.
/// </summary>
internal static class WindowThread
{
    private static readonly BlockingCollection<Action> Work = new();

    [ModuleInitializer]
    internal static void Start()
    {
        Thread thread = new(() =>
        {
            try
            {
                _ = new WindowsFormsSynchronizationContext();
            }
            catch (Exception)
            {
                // No display: the window tests fail on their own.
            }

            foreach (Action action in Work.GetConsumingEnumerable())
            {
                action();
            }
        })
        { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static Task<T> Run<T>(Func<T> action)
    {
        TaskCompletionSource<T> done = new();
        Work.Add(() =>
        {
            try
            {
                done.SetResult(action());
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        });
        return done.Task;
    }
}
