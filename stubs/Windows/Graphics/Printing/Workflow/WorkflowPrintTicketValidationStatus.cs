// Stand-in for Windows.Graphics.Printing.PrintTicket.WorkflowPrintTicketValidationStatus (Windows
// Runtime), in the namespace PsaExtensionTask reaches it by.
namespace Windows.Graphics.Printing.Workflow;

public enum WorkflowPrintTicketValidationStatus
{
    Resolved = 0,
}
