// Stand-in for Windows.Graphics.Printing.Workflow.PrintWorkflowVirtualPrinterTriggerDetails (Windows
// Runtime): what the print system hands a virtual printer's background task.
namespace Windows.Graphics.Printing.Workflow;

public sealed class PrintWorkflowVirtualPrinterTriggerDetails(PrintWorkflowVirtualPrinterSession virtualPrinterSession)
{
    public PrintWorkflowVirtualPrinterSession VirtualPrinterSession { get; } = virtualPrinterSession;
}
