/*
 * Launches helper programs and hands off a captured print job. With `--document-downloader` or
 * `--toast-monitor` it starts the matching executable and returns without waiting for it.
 * Otherwise MainCore waits for a job's source file in the folder returned by PublisherCache.Get,
 * then moves it and any companion files into a fresh temp folder. It releases the job lock and
 * runs PelsaTraBridge.exe on the moved files, waiting for it to exit. Afterwards it deletes the
 * temp copies.
 */
using System.Diagnostics;
using PelsaTra.VirtualPrinter;
using Windows.Storage;

namespace PelsaTra.VirtualPrinter
{
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            try
            {
                // The downloader flag is checked first, so if both flags are given only the
                // downloader is launched.
                if (Array.Exists(args, argument => argument.Equals("--document-downloader", StringComparison.OrdinalIgnoreCase)))
                {
                    LaunchDocumentDownloader();
                    return;
                }

                if (Array.Exists(args, argument => argument.Equals("--toast-monitor", StringComparison.OrdinalIgnoreCase)))
                {
                    LaunchToastMonitor();
                    return;
                }

                await MainCore();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                Environment.ExitCode = 1;
            }
        }

        private static void LaunchDocumentDownloader()
        {
            string? executablePath = FindDocumentDownloaderExecutable();
            // If no candidate exists, nothing is launched and no error is reported.
            if (executablePath == null)
            {
                return;
            }

            _ = Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
            });
        }

        private static string? FindDocumentDownloaderExecutable()
        {
            try
            {
                // Reading Package.Current throws when the process has no package identity, so the
                // catch below lets an unpackaged run fall through to the desktop paths.
                var packageRoot = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
                var candidates = new[]
                {
                    // Development/Visual Studio path: <package root>\PelsaTra.VirtualPrinter.DocumentDownloader\PelsaTraDocumentDownloader.exe
                    Path.Combine(packageRoot, "PelsaTra.VirtualPrinter.DocumentDownloader", "PelsaTraDocumentDownloader.exe"),
                    Path.Combine(packageRoot, "PelsaTra.VirtualPrinter.Main", "PelsaTraDocumentDownloader.exe"),
                    Path.Combine(packageRoot, "PelsaTraDocumentDownloader.exe"),
                };

                foreach (var candidate in candidates)
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch
            {
                // Ignore package location lookup failures and try classic desktop paths below.
            }

            var launcherDirectory = AppContext.BaseDirectory;
            // The trailing separator is trimmed so GetParent returns the launcher folder's parent:
            // "C:\app\bin\" becomes "C:\app\bin", whose parent is "C:\app".
            var siblingProjectDirectory = Directory.GetParent(launcherDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
            var desktopCandidates = new[]
            {
                Path.Combine(launcherDirectory, "PelsaTraDocumentDownloader.exe"),
                siblingProjectDirectory == null ? string.Empty : Path.Combine(siblingProjectDirectory, "PelsaTra.VirtualPrinter.DocumentDownloader", "PelsaTraDocumentDownloader.exe"),
            };

            foreach (var candidate in desktopCandidates)
            {
                // The empty-string entry stands for a missing parent directory and is skipped
                // here.
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static void LaunchToastMonitor()
        {
            // The bridge must sit beside the launcher; if it is absent, the call does nothing.
            var bridge = Path.Combine(AppContext.BaseDirectory, "PelsaTraBridge.exe");
            if (!File.Exists(bridge))
            {
                return;
            }

            _ = Process.Start(new ProcessStartInfo
            {
                FileName = bridge,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    "--toast-monitor",
                },
            });
        }

        private static async Task MainCore()
        {
            var folder = PublisherCache.Get();
            // A null folder means there is no job to collect, so the method returns before
            // creating any temp folder.
            if (folder is null)
            {
                return;
            }

            var tempRoot = Path.Combine(Path.GetTempPath(), "PelsaTra", "CapturedJobs");
            Directory.CreateDirectory(tempRoot);

            // Each run gets its own folder named by a GUID in "N" format (32 hex digits, no
            // hyphens), so concurrent jobs never share files.
            var tempJobDir = Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempJobDir);

            var tempSourcePath = Path.Combine(tempJobDir, "source.pdl");
            var tempConvertedPdfPath = Path.Combine(tempJobDir, "converted.pdf");
            var tempMetadataPath = Path.Combine(tempJobDir, "metadata.json");
            var tempPrintTicketPath = Path.Combine(tempJobDir, "printTicket.xml");
            var cacheSourcePath = Path.Combine(folder.Path, "source.pdl");
            var cacheConvertedPdfPath = Path.Combine(folder.Path, "converted.pdf");
            var cacheMetadataPath = Path.Combine(folder.Path, "metadata.json");
            var cachePrintTicketPath = Path.Combine(folder.Path, "printTicket.xml");
            var cacheLockPath = Path.Combine(folder.Path, "job.lock");

            try
            {
                if (!await WaitForFileAsync(cacheSourcePath, TimeSpan.FromSeconds(10)))
                {
                    // On timeout the empty job folder is removed, and the finally block still
                    // deletes job.lock.
                    TryDeleteDirectory(tempJobDir);
                    return;
                }

                // This move is not wrapped in TryMove: if it throws, the lock is still deleted,
                // but the exception reaches Main.
                File.Move(cacheSourcePath, tempSourcePath, overwrite: true);

                // Only the source file is required. The converted PDF, metadata and print ticket
                // are moved only if present, and a missing one, or one that cannot be moved (for
                // example while its writer still holds it open), is simply left out.
                if (File.Exists(cacheConvertedPdfPath))
                {
                    TryMove(cacheConvertedPdfPath, tempConvertedPdfPath);
                }

                if (File.Exists(cacheMetadataPath))
                {
                    TryMove(cacheMetadataPath, tempMetadataPath);
                }

                if (File.Exists(cachePrintTicketPath))
                {
                    TryMove(cachePrintTicketPath, tempPrintTicketPath);
                }
            }
            finally
            {
                // The lock is deleted once the files are moved or the wait has failed, whichever
                // comes first.
                TryDelete(cacheLockPath);
            }

            try
            {
                // If LoadAsync throws, the finally block below still deletes the temp files, and
                // the exception reaches Main.
                var metadata = File.Exists(tempMetadataPath)
                    ? await PrintJobMetadata.LoadAsync(tempMetadataPath)
                    : null;

                var bridge = Path.Combine(AppContext.BaseDirectory, "PelsaTraBridge.exe");
                if (!File.Exists(bridge))
                {
                    // When the bridge is missing, the return still runs the finally block, so the
                    // moved job files are discarded.
                    return;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = bridge,
                    WorkingDirectory = AppContext.BaseDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                psi.ArgumentList.Add("--input");
                psi.ArgumentList.Add(tempSourcePath);
                // The metadata path is passed even when no metadata file was moved, unlike the
                // optional arguments below.
                psi.ArgumentList.Add("--metadata");
                psi.ArgumentList.Add(tempMetadataPath);
                if (File.Exists(tempConvertedPdfPath))
                {
                    psi.ArgumentList.Add("--converted-pdf");
                    psi.ArgumentList.Add(tempConvertedPdfPath);
                }

                if (File.Exists(tempPrintTicketPath))
                {
                    psi.ArgumentList.Add("--print-ticket");
                    psi.ArgumentList.Add(tempPrintTicketPath);
                }

                var process = Process.Start(psi);
                if (process is not null)
                {
                    // Waiting for exit keeps the temp files in place until the bridge has finished
                    // reading them.
                    await process.WaitForExitAsync();
                }
            }
            finally
            {
                // These deletes run after the bridge exits, or after an early return or exception;
                // each swallows its own failure.
                TryDelete(tempSourcePath);
                TryDelete(tempConvertedPdfPath);
                TryDelete(tempMetadataPath);
                TryDelete(tempPrintTicketPath);
                TryDeleteDirectory(tempJobDir);
            }
        }

        private static int TryGetSessionId(Process process)
        {
            try
            {
                // Reading SessionId can throw, for example once the process has exited; any such
                // failure returns -1.
                return process.SessionId;
            }
            catch
            {
                return -1;
            }
        }

        private static async Task<bool> WaitForFileAsync(string path, TimeSpan timeout)
        {
            var started = DateTimeOffset.UtcNow;
            // The method polls every 100 ms, so a 10-second timeout gives roughly 100 checks.
            while (DateTimeOffset.UtcNow - started < timeout)
            {
                if (File.Exists(path))
                {
                    return true;
                }

                await Task.Delay(100);
            }

            // A final check after the loop counts a file that appeared during the last delay.
            return File.Exists(path);
        }

        private static void TryMove(string sourcePath, string destinationPath)
        {
            try
            {
                // Overwrite replaces a stale file of the same name. On failure the exception is
                // swallowed and the source stays in the cache folder.
                File.Move(sourcePath, destinationPath, overwrite: true);
            }
            catch
            {
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Checking existence first avoids exceptions for optional files that were never
                // moved; other failures are swallowed.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // The delete is recursive, so it removes the job folder even if files remain
                    // in it.
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }
    }
}
