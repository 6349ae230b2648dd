// Stand-in for Windows.Graphics.Printing.Workflow.PrintWorkflowSubmittedStatus (Windows Runtime).
namespace Windows.Graphics.Printing.Workflow;

public enum PrintWorkflowSubmittedStatus
{
    Succeeded = 0,
    Failed = 2,
}
