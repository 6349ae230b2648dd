namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The per-job working folders under the print jobs root.
/// </summary>
internal static class LocalJobStore
{
    /// <summary>Creates (or reuses) the folder named by the job id and returns its path.</summary>
    public static string CreateJobDirectory(string jobId)
    {
        var jobDirectory = Path.Combine(AppDataPaths.PrintJobsRoot, jobId);
        Directory.CreateDirectory(jobDirectory);
        return jobDirectory;
    }
}
