/*
 * A named mutex marks that one downloader instance is running in the session, and a named
 * manual-reset event lets a later instance ask it to activate. TryAcquirePresence returns a lease
 * that holds the mutex until disposed, or null if another process holds it. RequestActivation sets
 * the event, and TryTakeActivationRequest polls and clears it.
 */
using System.Threading;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

internal static class DocumentDownloaderSingleInstance
{
    private const string PresenceMutexName =
        @"Local\PelsaTra.VirtualPrinter.DocumentDownloaderPresence";
    private const string ActivationEventName =
        @"Local\PelsaTra.VirtualPrinter.DocumentDownloaderActivate";

    private static readonly EventWaitHandle ActivationEvent = new(
        false,
        EventResetMode.ManualReset,
        ActivationEventName);

    public static IDisposable? TryAcquirePresence()
    {
        var mutex = new Mutex(false, PresenceMutexName);
        bool owned = false;

        try
        {
            try
            {
                // A zero timeout polls without blocking, and true means this caller now owns the
                // mutex.
                owned = mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing the mutex, so ownership passes to
                // this caller anyway.
                owned = true;
            }

            if (!owned)
            {
                mutex.Dispose();
                return null;
            }

            return new PresenceLease(mutex);
        }
        catch
        {
            if (owned)
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch
                {
                }
            }

            mutex.Dispose();
            throw;
        }
    }

    public static void RequestActivation()
    {
        ActivationEvent.Set();
    }

    public static bool TryTakeActivationRequest()
    {
        // The manual-reset event stays set until Reset, so a request made before polling is kept;
        // several requests between polls collapse into one.
        if (!ActivationEvent.WaitOne(0))
            return false;

        ActivationEvent.Reset();
        return true;
    }

    private sealed class PresenceLease : IDisposable
    {
        private Mutex? _mutex;

        public PresenceLease(Mutex mutex)
        {
            _mutex = mutex;
        }

        public void Dispose()
        {
            // Exchange makes a second or concurrent Dispose do nothing, so the mutex is released
            // at most once.
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null)
                return;

            try
            {
                mutex.ReleaseMutex();
            }
            catch
            {
            }

            mutex.Dispose();
        }
    }
}
