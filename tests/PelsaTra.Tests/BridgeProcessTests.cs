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
    private static readonly string Root = FindRoot();
    private static readonly string StatePath = Path.Combine(AppDataPaths.PelsaTraRoot, "control-panel-state.json");
    private static readonly string DriverStatePath = Path.Combine(AppDataPaths.PelsaTraRoot, "driver-update-state.json");
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.PackageData, "bridge-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? _savedState = File.Exists(StatePath) ? File.ReadAllText(StatePath) : null;

    public void Dispose()
    {
        AccessTokenStore.Clear();
        File.Delete(DriverStatePath);
        if (_savedState is null)
            File.Delete(StatePath);
        else
            File.WriteAllText(StatePath, _savedState);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task PrintJobIsUploadedAndItsToastCompletes()
    {
        await SignInReadyToPrintAsync();
        string jobId = WriteJob(out string input, out string metadata);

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
        Run(TestEnvironment.ServerBaseUri, TimeSpan.FromMinutes(1), "--input", input, "--metadata", metadata);
        Assert.NotEqual(jobId, PrintToastStatusStore.TryRead()?.JobId);

        // Signed in, but a server that requires a newer driver than this one stops the job. The
        // notice was just shown for another job, so none opens for this one.
        await SignInReadyToPrintAsync();
        File.Delete(DriverStatePath);
        Assert.True(WindowsDriverUpdateService.TryClaimRequiredNotice());
        int port = FreePort();
        using Process server = StartServer(port, "--driver-minimum-version", "99.0.0.0");
        try
        {
            jobId = WriteJob(out input, out metadata);
            Run(new Uri($"http://127.0.0.1:{port}/"), TimeSpan.FromMinutes(1), "--input", input, "--metadata", metadata);
            Assert.True(WindowsDriverUpdateService.IsUnsupported(WindowsDriverUpdateService.ReadState()));
            Assert.NotEqual(jobId, PrintToastStatusStore.TryRead()?.JobId);
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public void SignInPromptWithoutAnyStoredTokenShowsNothing()
    {
        AccessTokenStore.Clear();
        Assert.Equal(0, Run(TestEnvironment.ServerBaseUri, TimeSpan.FromSeconds(30), "--print-signin-required"));
    }

    [Fact]
    public void SignInCallbackWithNobodyWaitingIsHandledWithoutANormalStart()
    {
        // A normal start (the control panel) cannot load WPF under Mono and ends at once; the
        // callback instead tells the user that no sign-in is waiting, and stays until closed.
        using Process bridge = Start(TestEnvironment.ServerBaseUri, "selromex://auth?state=nobody&t=token");
        try
        {
            Assert.False(bridge.WaitForExit(5000));
        }
        finally
        {
            bridge.Kill();
        }
    }

    private static async Task SignInReadyToPrintAsync()
    {
        await TestEnvironment.SignInNewAccountAsync();
        ControlPanelStateStore.MarkSetupGuideCompleted();
        ControlPanelStateStore.ConfirmCurrentAccountEula(await SelromexApiClient.Shared.GetEulaAgreementAsync());
    }

    private string WriteJob(out string input, out string metadata)
    {
        string jobId = Guid.NewGuid().ToString("N");
        input = Path.Combine(_folder, jobId + ".pdf");
        File.WriteAllText(input, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
        metadata = Path.Combine(_folder, jobId + ".json");
        new PrintJobMetadata { JobId = jobId, JobTitle = "Bridge test", Status = "captured" }.SaveAsync(metadata).GetAwaiter().GetResult();
        return jobId;
    }

    private static int Run(Uri server, TimeSpan timeout, params string[] args)
    {
        using Process bridge = Start(server, args);
        Assert.True(bridge.WaitForExit((int)timeout.TotalMilliseconds), "The bridge did not end in time.");
        return bridge.ExitCode;
    }

    private static Process Start(Uri server, params string[] args)
    {
        ProcessStartInfo start = new("mono") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(Root, "out", "PelsaTraBridge.exe"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["SELROMEX_API_BASE_URL"] = server.AbsoluteUri;
        start.Environment["PELSATRA_PACKAGE_DATA"] = TestEnvironment.PackageData;
        return Process.Start(start)!;
    }

    private static Process StartServer(int port, params string[] options)
    {
        string server = Path.Combine(Root, "stubs", "SelromexServer", "bin", "Debug", "SelromexServer.dll");
        if (!File.Exists(server))
            Process.Start("dotnet", $"build \"{Path.Combine(Root, "stubs", "SelromexServer")}\" -v q -nologo")!.WaitForExit();
        Process process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls http://127.0.0.1:{port} {string.Join(" ", options)}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        using HttpClient http = new();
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
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "PelsaTra.sln")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
