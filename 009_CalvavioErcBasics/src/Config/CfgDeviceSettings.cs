/*
 * Device settings kept as two XML attributes: audio card id and integer master volume.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config
{
    public class CfgDeviceSettings
    {
        [XmlAttribute]
        public string AudioCardId { get; set; }

        [XmlAttribute]
        public int MasterVolume { get; set; }
    }
}
