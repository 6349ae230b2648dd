// Stand-in for Windows.Graphics.Printing.Workflow.PrintWorkflowVirtualPrinterDataAvailableEventArgs
// (Windows Runtime): one print job handed to a virtual printer; CompleteJob reports its status back
// to the print system.
using Windows.Graphics.Printing.PrintTicket;

namespace Windows.Graphics.Printing.Workflow;

public sealed class PrintWorkflowVirtualPrinterDataAvailableEventArgs(
    PrintWorkflowPdlSourceContent sourceContent,
    PrintWorkflowConfiguration configuration,
    WorkflowPrintTicket? printTicket,
    Action<PrintWorkflowSubmittedStatus> completed)
{
    private int _completed;

    public PrintWorkflowPdlSourceContent SourceContent { get; } = sourceContent;

    public PrintWorkflowConfiguration Configuration { get; } = configuration;

    public WorkflowPrintTicket? GetJobPrintTicket() => printTicket;

    public PrintWorkflowPdlConverter GetPdlConverter(PrintWorkflowPdlConversionType conversionType) => new();

    public void CompleteJob(PrintWorkflowSubmittedStatus status)
    {
        if (Interlocked.Exchange(ref _completed, 1) != 0)
            throw new InvalidOperationException("The job is already complete.");

        completed(status);
    }
}
