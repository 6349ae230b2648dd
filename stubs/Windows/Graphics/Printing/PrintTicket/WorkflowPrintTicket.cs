// Stand-in for Windows.Graphics.Printing.PrintTicket.WorkflowPrintTicket (Windows Runtime): the job's
// print ticket, made by the print system from its XML.
using Windows.Data.Xml.Dom;

namespace Windows.Graphics.Printing.PrintTicket;

public sealed class WorkflowPrintTicket(XmlDocument xmlNode)
{
    public XmlDocument XmlNode { get; } = xmlNode;
}
