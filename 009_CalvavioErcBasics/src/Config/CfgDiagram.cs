/*
 * Wraps diagram text, stored as the element's inner text rather than an attribute.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgDiagram
{
    [XmlText]
    public string XmlDiagram { get; set; }
}
