using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

/// <summary>
/// PelsaTraBridge.exe run from out/ as a process, as the launcher and users start it, with the
/// test's package data and server passed on.
/// </summary>
public sealed class BridgeProcessTests : IDisposable
{
    /// <summary>
    /// The bridge and WindowsDriverUpdateService share this state file. It is deleted in Dispose
    /// and before the driver gate, so an earlier notice or version result does not carry over.
    /// </summary>
    private static readonly string DriverStatePath = Path.Combine(AppDataPaths.PelsaTraRoot, "driver-update-state.json");
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.PackageData, "bridge-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Dispose puts this back because SignInReadyToPrintAsync marks the setup guide and EULA in the
    /// control panel state.
    /// </summary>
    private readonly string? _savedState = TestEnvironment.SaveControlPanelState();

    public void Dispose()
    {
        AccessTokenStore.Clear();
        File.Delete(DriverStatePath);
        TestEnvironment.RestoreControlPanelState(_savedState);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task PrintJobIsUploadedAndItsToastCompletes()
    {
        await SignInReadyToPrintAsync();
        string jobId = WriteJob(out string input, out string metadata);

        // Exit code 0 alone proves little, since the gated runs below also return 0. The toast
        // status for this job id and the document listed by the server are what show the upload.
        Assert.Equal(0, Run(TestEnvironment.ServerBaseUri, TimeSpan.FromMinutes(3), "--input", input, "--metadata", metadata));

        PrintToastStatus status = PrintToastStatusStore.TryRead()!;
        Assert.Equal(jobId, status.JobId);
        Assert.True(status.IsCompleted && !status.IsError, status.Stage + " " + status.Message);
        Assert.Contains("\"documentID\"", await SelromexApiClient.Shared.GetDocumentsAsync());
    }

    [Fact]
    public async Task SignInAndDriverGatesStopTheJobBeforeItStarts()
    {
        // Signed out: the job waits for a control panel sign-in that does not come, and stops.
        AccessTokenStore.Clear();
        string jobId = WriteJob(out string input, out string metadata);
        Assert.Equal(0, Run(TestEnvironment.ServerBaseUri, TimeSpan.FromMinutes(1), "--input", input, "--metadata", metadata));
        // Any toast status still present belongs to an earlier job, because the bridge never
        // started this one.
        Assert.NotEqual(jobId, PrintToastStatusStore.TryRead()?.JobId);

        // Signed in, but a server that requires a newer driver than this one stops the job. The
        // notice was just shown for another job, so none opens for this one.
        await SignInReadyToPrintAsync();
        File.Delete(DriverStatePath);
        // Deleting the state file first is what lets this claim succeed. The assert guards that
        // precondition.
        Assert.True(WindowsDriverUpdateService.TryClaimRequiredNotice());
        // This server is handed only to the next bridge run. The other runs keep using
        // TestEnvironment.ServerBaseUri.
        int port = FreePort();
        using Process server = StartServer(port, "--driver-minimum-version", "99.0.0.0");
        try
        {
            jobId = WriteJob(out input, out metadata);
            Assert.Equal(0, Run(new Uri($"http://127.0.0.1:{port}/"), TimeSpan.FromMinutes(1), "--input", input, "--metadata", metadata));
            // The bridge recorded the driver as unsupported in the shared state file, which this
            // process reads back.
            Assert.True(WindowsDriverUpdateService.IsUnsupported(WindowsDriverUpdateService.ReadState()));
            Assert.NotEqual(jobId, PrintToastStatusStore.TryRead()?.JobId);
        }
        finally
        {
            // Disposing a Process object does not end the process, so the server is killed here,
            // even after a failed assertion.
            server.Kill();
        }
    }

    [Fact]
    public void SignInPromptWithoutAnyStoredTokenShowsNothing()
    {
        AccessTokenStore.Clear();
        // Only the exit code is checked: with no token stored, the bridge must end normally
        // without prompting.
        Assert.Equal(0, Run(TestEnvironment.ServerBaseUri, TimeSpan.FromSeconds(30), "--print-signin-required"));
    }

    private static async Task SignInReadyToPrintAsync()
    {
        await TestEnvironment.SignInNewAccountAsync();
        ControlPanelStateStore.MarkSetupGuideCompleted();
        // The EULA is confirmed with the agreement the server currently returns, so the account
        // passes the same checks the bridge makes before printing.
        ControlPanelStateStore.ConfirmCurrentAccountEula(await SelromexApiClient.Shared.GetEulaAgreementAsync());
    }

    private string WriteJob(out string input, out string metadata)
    {
        // The "N" format gives 32 hex digits with no dashes. The same id names the input, the
        // metadata and the job, so the status read back can be matched to it.
        string jobId = Guid.NewGuid().ToString("N");
        input = Path.Combine(_folder, jobId + ".pdf");
        File.WriteAllBytes(input, TestEnvironment.Pdf((612, 792)));
        metadata = Path.Combine(_folder, jobId + ".json");
        // Blocking on SaveAsync is needed because a method with out parameters cannot be async.
        new PrintJobMetadata { JobId = jobId, JobTitle = "Bridge test", Status = "captured" }.SaveAsync(metadata).GetAwaiter().GetResult();
        return jobId;
    }

    private static int Run(Uri server, TimeSpan timeout, params string[] args)
    {
        // The executable path goes to mono as its first argument, and the test's arguments follow
        // it. ArgumentList quotes each item, so paths with spaces stay whole.
        ProcessStartInfo start = new("mono") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(TestEnvironment.RepositoryRoot, "out", "PelsaTraBridge.exe"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["SELROMEX_API_BASE_URL"] = server.AbsoluteUri;
        start.Environment["PELSATRA_PACKAGE_DATA"] = TestEnvironment.PackageData;
        using Process bridge = Process.Start(start)!;
        // A timeout of three minutes becomes 180000 ms. A bridge still running after that fails
        // the test instead of hanging it.
        Assert.True(bridge.WaitForExit((int)timeout.TotalMilliseconds), "The bridge did not end in time.");
        return bridge.ExitCode;
    }

    private static Process StartServer(int port, params string[] options)
    {
        string server = Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "SelromexServer", "bin", "Debug", "SelromexServer.dll");
        if (!File.Exists(server))
            Process.Start("dotnet", $"build \"{Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "SelromexServer")}\" -v q -nologo")!.WaitForExit();
        // Standard output is redirected and drained by an empty handler, so the server never
        // blocks on a full pipe.
        Process process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls http://127.0.0.1:{port} {string.Join(" ", options)}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        using HttpClient http = new();
        // Polls up to 100 times, 200 ms apart, so roughly 20 s plus request time. A refused
        // connection surfaces from .Result as an AggregateException and leads to another try.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                if (http.GetAsync($"http://127.0.0.1:{port}/driver/windows").Result.IsSuccessStatusCode)
                    return process;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(200);
        }
        process.Kill();
        throw new InvalidOperationException("The second server stand-in did not start.");
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped at once so the server can
        // bind that port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
