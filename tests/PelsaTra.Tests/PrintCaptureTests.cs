/*
 * Runs the built print programs as child processes, each test in its own root folder that holds a
 * copy of the out folder, the printing cache and the package data the children use. The bridge is
 * replaced by a shell script, so a finished hand-off shows up as an args file and a copied job
 * folder under the root. A job.lock placed in the cache stands for a job that is still in
 * progress.
 */
using System.Diagnostics;
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

/// <summary>
/// The print capture chain as processes: PrintWorkflowHost (the print system) raises a job through
/// the workflow task, which fills the publisher cache and starts PelsaTraLauncher.exe,
/// which hands the job to PelsaTraBridge.exe. They run from a copy of out/ whose PelsaTraBridge.exe
/// is a script that records its arguments and the job folder, with package data of their own, so
/// that bridges started by other tests never touch their cache.
/// </summary>
public sealed class PrintCaptureTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the GUID gives every test its own root.
    /// </summary>
    private readonly string _root = Path.Combine(TestEnvironment.PackageData, "capture-" + Guid.NewGuid().ToString("N"));
    private readonly string _package;
    private readonly string _cache;

    public PrintCaptureTests()
    {
        _package = Directory.CreateDirectory(Path.Combine(_root, "package")).FullName;
        // Start points the children's PELSATRA_PACKAGE_DATA at root/data, so this is the printing
        // cache they read and write. Creating it up front lets tests drop job.lock into it.
        _cache = Directory.CreateDirectory(Path.Combine(_root, "data", "PublisherCache", "printing")).FullName;
        foreach (string file in Directory.GetFiles(Path.Combine(TestEnvironment.RepositoryRoot, "out")))
        {
            // Only top-level files are copied. Any file whose name starts with "PelsaTraBridge."
            // is left out, so the script written below is the only bridge present.
            if (!Path.GetFileName(file).StartsWith("PelsaTraBridge.", StringComparison.Ordinal))
                File.Copy(file, Path.Combine(_package, Path.GetFileName(file)));
        }

        string bridge = Path.Combine(_package, "PelsaTraBridge.exe");
        // The script first copies the folder of its second argument (the path after --input) to
        // root/job. It then writes each argument on its own line to args.tmp and renames that file
        // to args, so once args exists the job copy is complete and args is whole.
        File.WriteAllText(bridge, $"#!/bin/sh\ncp -r \"$(dirname \"$2\")\" '{_root}/job'\nprintf '%s\\n' \"$@\" > '{_root}/args.tmp'\nmv '{_root}/args.tmp' '{_root}/args'\n");
        // The shebang script needs the execute bit before it can be started as a program, and
        // waiting makes sure chmod has finished before any test runs.
        Process.Start("chmod", $"+x \"{bridge}\"")!.WaitForExit();
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData("pdf", "Portrait")]
    [InlineData("oxps", "Landscape")]
    public async Task CapturedJobIsHandedToTheBridge(string format, string orientation)
    {
        string document = Path.Combine(_root, "document." + format);
        // The PDF page of 612 x 792 points is portrait, and the OXPS page of 1056 x 816 in 1/96
        // inch is 11 x 8.5 inches, landscape, matching each row's orientation.
        File.WriteAllBytes(document, format == "pdf" ? TestEnvironment.Pdf((612, 792)) : TestEnvironment.Oxps(1056, 816));

        Assert.Equal(0, Run("PrintWorkflowHost.exe", document, "Quarterly report", orientation));
        string[] args = await RecordedBridgeArgumentsAsync();

        // args[1] is the path after --input, so its folder is the job folder that every other
        // expected path is built from.
        string job = Path.GetDirectoryName(args[1])!;
        List<string> expected = ["--input", Path.Combine(job, "source.pdl"), "--metadata", Path.Combine(job, "metadata.json")];
        if (format == "oxps")
            expected.AddRange(["--converted-pdf", Path.Combine(job, "converted.pdf")]);
        expected.AddRange(["--print-ticket", Path.Combine(job, "printTicket.xml")]);
        Assert.Equal(expected, args);

        string recorded = Path.Combine(_root, "job");
        Assert.Equal(File.ReadAllBytes(document), File.ReadAllBytes(Path.Combine(recorded, "source.pdl")));
        PrintJobMetadata metadata = (await PrintJobMetadata.LoadAsync(Path.Combine(recorded, "metadata.json")))!;
        Assert.Equal("captured", metadata.Status);
        Assert.Equal("Quarterly report", metadata.JobTitle);
        Assert.Equal("application/" + format, metadata.CapturedPdlContentType);
        Assert.Equal(orientation, metadata.PrintTicketOrientation);
        if (format == "oxps")
        {
            Assert.Equal(Path.Combine(_cache, "converted.pdf"), metadata.PdfPath);
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(recorded, "converted.pdf")));
        }
        else
        {
            Assert.Null(metadata.PdfPath);
        }

        // The launcher moved the job out of the cache and released the lock.
        Assert.Empty(Directory.GetFiles(_cache));
    }

    [Fact]
    public async Task SecondJobWaitsUntilTheFirstJobIsTaken()
    {
        string document = Path.Combine(_root, "document.oxps");
        File.WriteAllBytes(document, TestEnvironment.Oxps(1056, 816));
        // A lock that is already present makes the host's job wait, as if an earlier job had not
        // yet been taken.
        File.WriteAllText(Path.Combine(_cache, "job.lock"), string.Empty);

        using Process host = Start("PrintWorkflowHost.exe", document);
        await Task.Delay(2000);
        Assert.False(host.HasExited);
        Assert.Equal(new[] { "job.lock" }, Directory.GetFiles(_cache).Select(Path.GetFileName));

        // The first job's launcher takes its job and deletes the lock.
        File.Delete(Path.Combine(_cache, "job.lock"));
        Assert.True(host.WaitForExit(60000));
        Assert.Equal(0, host.ExitCode);
        Assert.Equal("--input", (await RecordedBridgeArgumentsAsync())[0]);
    }

    [Fact]
    public void LauncherEndsQuietlyWhenNoSourceArrives()
    {
        File.WriteAllText(Path.Combine(_cache, "job.lock"), string.Empty);

        Assert.Equal(0, Run("PelsaTraLauncher.exe"));
        Assert.Empty(Directory.GetFiles(_cache));
        Assert.False(File.Exists(Path.Combine(_root, "args")));
    }

    /// <summary>
    /// Each argument is wrapped in double quotes so values with spaces, such as the job title,
    /// arrive as one argument.
    /// </summary>
    private Process Start(string program, params string[] arguments)
        => Process.Start(new ProcessStartInfo(Path.Combine(_package, program), string.Join(" ", arguments.Select(argument => $"\"{argument}\"")))
        {
            UseShellExecute = false,
            Environment = { ["PELSATRA_PACKAGE_DATA"] = Path.Combine(_root, "data") },
        })!;

    private int Run(string program, params string[] arguments)
    {
        using Process process = Start(program, arguments);
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    private async Task<string[]> RecordedBridgeArgumentsAsync()
    {
        string path = Path.Combine(_root, "args");
        // Polls up to 300 times at 100 ms, about 30 seconds in all; if args never appears,
        // ReadAllLines throws and the test fails.
        for (int i = 0; i < 300 && !File.Exists(path); i++)
            await Task.Delay(100);
        return File.ReadAllLines(path);
    }
}
