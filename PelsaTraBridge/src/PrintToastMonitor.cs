/*
 * Shows at most one print-status toast per session. A local named mutex, taken without waiting,
 * lets only one process continue. That process reads the stored print status and shows it in a
 * form until the form's message loop ends. Every exception is swallowed.
 */
namespace PelsaTra.VirtualPrinter;

internal static class PrintToastMonitor
{
    private const string MutexName = "Local\\PelsaTra.PrintToastMonitor";

    public static void Run()
    {
        Mutex? activeMutex = null;
        var ownsMutex = false;
        try
        {
            activeMutex = new Mutex(false, MutexName);
            try
            {
                // Timeout zero: a second monitor returns at once instead of queuing.
                ownsMutex = activeMutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still hands ownership to this thread, so a crashed holder
                // cannot block later monitors.
                ownsMutex = true;
            }
            if (!ownsMutex) return;

            var status = PrintToastStatusStore.TryRead();
            if (status is null) return;
            var geometry = WindowSizing.ResolveToastGeometry(null);
            System.Windows.Forms.Application.Run(new ToastForm(status, geometry));
        }
        catch (Exception)
        {
        }
        finally
        {
            if (ownsMutex)
            {
                try { activeMutex?.ReleaseMutex(); }
                catch { }
            }
            activeMutex?.Dispose();
        }
    }
}
