/*
 * Per-card audio settings stored as XML attributes; a card stays enabled unless the file sets
 * Enabled to false.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgAudioCardSettings
{
    [XmlAttribute]
    public string AudioCardId { get; set; }

    [XmlAttribute]
    public int MasterVolume { get; set; }

    [XmlAttribute]
    public int AudioOutputCount { get; set; }

    [XmlAttribute]
    public bool Enabled { get; set; } = true;
}
