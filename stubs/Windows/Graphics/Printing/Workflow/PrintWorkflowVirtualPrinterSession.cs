// Stand-in for Windows.Graphics.Printing.Workflow.PrintWorkflowVirtualPrinterSession (Windows
// Runtime): the print system's session for one job; Start hands the job to the handler.
using Windows.Foundation;

namespace Windows.Graphics.Printing.Workflow;

public sealed class PrintWorkflowVirtualPrinterSession(PrintWorkflowVirtualPrinterDataAvailableEventArgs job)
{
    public event TypedEventHandler<PrintWorkflowVirtualPrinterSession, PrintWorkflowVirtualPrinterDataAvailableEventArgs>? VirtualPrinterDataAvailable;

    public void Start() => VirtualPrinterDataAvailable?.Invoke(this, job);
}
