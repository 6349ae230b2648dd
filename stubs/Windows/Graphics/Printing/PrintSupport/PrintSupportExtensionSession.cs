// Stand-in for Windows.Graphics.Printing.PrintSupport.PrintSupportExtensionSession (Windows Runtime):
// the print system's session with a print support app; Start hands it the ticket validation.
using Windows.Foundation;

namespace Windows.Graphics.Printing.PrintSupport;

public sealed class PrintSupportExtensionSession(PrintSupportPrintTicketValidationRequestedEventArgs validation)
{
    public event TypedEventHandler<PrintSupportExtensionSession, PrintSupportPrintTicketValidationRequestedEventArgs>? PrintTicketValidationRequested;

    public void Start() => PrintTicketValidationRequested?.Invoke(this, validation);
}
