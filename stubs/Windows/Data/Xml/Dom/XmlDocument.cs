// Stand-in for Windows.Data.Xml.Dom.XmlDocument (Windows Runtime), over System.Xml.
namespace Windows.Data.Xml.Dom;

public sealed class XmlDocument
{
    private readonly global::System.Xml.XmlDocument _document = new();

    public void LoadXml(string xml) => _document.LoadXml(xml);

    public string GetXml() => _document.OuterXml;
}
