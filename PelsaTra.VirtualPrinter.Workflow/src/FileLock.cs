using System;
using System.IO;
using System.Threading.Tasks;

namespace PelsaTra.VirtualPrinter.Workflow;

/// <summary>
/// The cache folder's job.lock: one job at a time writes the fixed file names of the cache. The
/// lock file stays after a successful capture and launch, as the sign that a job waits to be taken;
/// the launcher (and the bridge) delete it when they take the job.
/// </summary>
internal sealed class FileLock : IDisposable
{
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);

    private readonly string _path;
    private bool _held;

    public FileLock(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Waits until no other job holds the lock (false after 30 s), then runs capture and, when it
    /// succeeded, launch. Returns the capture's result; a failing launch throws.
    /// </summary>
    public async Task<bool> LockAsync(Func<Task<bool>> capture, Func<Task> launch)
    {
        DateTime deadline = DateTime.UtcNow + WaitTimeout;
        while (!TryCreate())
        {
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(100);
        }

        if (!await capture()) return false;

        await launch();
        // Handed on: the launcher now owns the lock and deletes it when it takes the job.
        _held = false;
        return true;
    }

    private bool TryCreate()
    {
        try
        {
            new FileStream(_path, FileMode.CreateNew, FileAccess.Write).Dispose();
            _held = true;
            return true;
        }
        catch (IOException) when (File.Exists(_path))
        {
            return false;
        }
    }

    /// <summary>
    /// Releases a lock that was not handed on, so a failed capture or launch never blocks later jobs.
    /// </summary>
    public void Dispose()
    {
        if (!_held) return;
        _held = false;
        try { File.Delete(_path); } catch (Exception) { }
    }
}
