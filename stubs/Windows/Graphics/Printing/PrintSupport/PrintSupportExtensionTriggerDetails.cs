// Stand-in for Windows.Graphics.Printing.PrintSupport.PrintSupportExtensionTriggerDetails (Windows
// Runtime): what the print system hands a print support app's background task.
namespace Windows.Graphics.Printing.PrintSupport;

public sealed class PrintSupportExtensionTriggerDetails(PrintSupportExtensionSession session)
{
    public PrintSupportExtensionSession Session { get; } = session;
}
