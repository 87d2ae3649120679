/*
 * Describes one hardware device: its type, its connection details, and child collections for
 * nodes, DMX fixtures, Modbus devices, channels, Hue scenes and audio cards. Each collection
 * starts as an empty array, so its ShouldSerialize method checks the length to keep an empty
 * wrapper element out of the XML. The `is { Length: > 0 }` pattern also returns false for a null
 * array. JSON does not consult these methods.
 */
using System.Xml.Serialization;
using Calvavio.ErcPrimitives.Types;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgDevice
{
    [XmlAttribute]
    public string Id { get; set; }

    /// <summary>
    /// The device type is stored by its enum name in JSON and as an attribute in XML.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public DeviceType Type { get; set; }
    
    [XmlAttribute]
    public string ProfileName { get; set; }

    [XmlAttribute]
    public string IpAddress { get; set; }

    [XmlAttribute]
    public int Port { get; set; }

    [XmlAttribute]
    public string SerialPort { get; set; }

    [XmlAttribute]
    public string HardwareId { get; set; }

    [XmlAttribute]
    public string HueApiKey { get; set; }
    
    [XmlAttribute]
    public string CustomizableFilesDirName { get; set; }

    [XmlAttribute]
    public bool AudioIsAsio { get; set; }

    [XmlArrayItem("Node")] 
    public CfgDeviceNode[] Nodes { get; set; } = [];

    [XmlArrayItem("Fixture")]
    public CfgDmxFixture[] Fixtures { get; set; } = [];

    [XmlArrayItem("ModbusDevice")]
    public CfgModbusDevice[] ModbusDevices { get; set; } = [];

    [XmlArrayItem("Channel")] 
    public CfgDeviceChannel[] Channels { get; set; } = [];

    [XmlArrayItem("HueScene")]
    public CfgHueScene[] HueScenes { get; set; } = [];

    [XmlArrayItem("AudioCards")]
    public CfgAudioCardSettings[] AudioCards { get; set; } = [];

    /// <summary>
    /// Port 0 counts as unset and is left out of the XML, so it reads back as 0.
    /// </summary>
    public bool ShouldSerializePort()
    {
        return Port != 0;
    }

    public bool ShouldSerializeHueScenes()
    {
        return HueScenes is { Length: > 0};
    }

    public bool ShouldSerializeChannels()
    {
        return Channels is { Length: > 0 };
    }

    public bool ShouldSerializeFixtures()
    {
        return Fixtures is { Length: > 0 };
    }

    public bool ShouldSerializeModbusDevices()
    {
        return ModbusDevices is { Length: > 0 };
    }
    
    public bool ShouldSerializeNodes()
    {
        return Nodes is { Length: > 0 };
    }

    public bool ShouldSerializeAudioCards()
    {
        return AudioCards is { Length: > 0 };
    }

    /// <summary>
    /// False is the default, so only a true value is written to the XML.
    /// </summary>
    public bool ShouldSerializeAudioIsAsio()
    {
        return AudioIsAsio;
    }
}
