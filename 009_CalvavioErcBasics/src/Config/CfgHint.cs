/*
 * Describes a hint with text lines and optional video, image and audio file names linked to a task
 * id; TextList has no initial value, so it can be null.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgHint
{
    [XmlAttribute]
    public string Id { get; set; }
    
    [XmlAttribute]
    public string Name { get; set; }

    [XmlArrayItem("Text")]
    public string[] TextList { get; set; }

    [XmlAttribute]
    public string VideoFileName { get; set; }

    [XmlAttribute]
    public string ImageFileName { get; set; }

    [XmlAttribute]
    public string AudioFileName { get; set; }

    [XmlAttribute]
    public string RelatedTaskId { get; set; }
}
