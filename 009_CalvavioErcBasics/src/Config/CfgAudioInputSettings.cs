/*
 * Holds the audio input device id for a device channel, as an XML attribute.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgAudioInputSettings
{
    [XmlAttribute]
    public string AudioInputDeviceId { get; set; }
}
