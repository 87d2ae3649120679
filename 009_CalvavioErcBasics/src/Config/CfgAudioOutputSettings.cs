/*
 * Groups the output routings for one audio card; each routing is written as an AudioOutput
 * element.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgAudioOutputSettings
{
    [XmlAttribute]
    public string AudioCardId { get; set; }

    [XmlArrayItem("AudioOutput")]
    public CfgAudioOutputRouting[] AudioOutputs { get; set; } = [];
}
