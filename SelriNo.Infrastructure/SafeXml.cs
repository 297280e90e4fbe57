using System.Xml;
using System.Xml.Linq;

namespace SelriNo.Infrastructure;

/// <summary>Parses XML from a camera with no DTD and no resolver.</summary>
public static class SafeXml
{
    public static XDocument Parse(string text)
    {
        using var reader = XmlReader.Create(new StringReader(text),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader);
    }
}
