// Stand-in for Windows.Graphics.Printing.Workflow.PrintWorkflowConfiguration (Windows Runtime).
namespace Windows.Graphics.Printing.Workflow;

public sealed class PrintWorkflowConfiguration(string jobTitle, string sessionId, string sourceAppDisplayName)
{
    public string JobTitle { get; } = jobTitle;

    public string SessionId { get; } = sessionId;

    public string SourceAppDisplayName { get; } = sourceAppDisplayName;
}
