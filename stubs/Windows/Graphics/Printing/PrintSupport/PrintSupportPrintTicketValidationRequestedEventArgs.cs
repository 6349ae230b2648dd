// Stand-in for Windows.Graphics.Printing.PrintSupport.PrintSupportPrintTicketValidationRequestedEventArgs
// (Windows Runtime): one print-ticket validation; completing its deferral reports the status set
// (null if none) back to the print system.
using Windows.Foundation;
using Windows.Graphics.Printing.Workflow;

namespace Windows.Graphics.Printing.PrintSupport;

public sealed class PrintSupportPrintTicketValidationRequestedEventArgs(Action<WorkflowPrintTicketValidationStatus?> completed)
{
    private WorkflowPrintTicketValidationStatus? _status;

    public void SetPrintTicketValidationStatus(WorkflowPrintTicketValidationStatus status) => _status = status;

    public Deferral GetDeferral() => new(() => completed(_status));
}
