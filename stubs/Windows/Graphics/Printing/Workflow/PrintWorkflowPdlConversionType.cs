// Stand-in for Windows.Graphics.Printing.Workflow.PrintWorkflowPdlConversionType (Windows Runtime).
namespace Windows.Graphics.Printing.Workflow;

public enum PrintWorkflowPdlConversionType
{
    XpsToPdf = 0,
}
