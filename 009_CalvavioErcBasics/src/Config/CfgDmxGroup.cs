using Calvavio.ErcBasics.Types;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

/// <summary>
/// Light group of device channels; its id is written as "Id" in both formats.
/// </summary>
public sealed class CfgDmxGroup : CfgOrganizedItem
{
    [JsonPropertyName("Id")]
    [XmlAttribute("Id")]
    public string ObjectId { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public LightType LightType { get; set; }

    [XmlAttribute]
    public bool Monitor { get; set; }

    /// <summary>
    /// Older files kept the id under AssignedObjectId; it is still read from them and written
    /// again only when no Id is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("AssignedObjectId")]
    [XmlAttribute("AssignedObjectId")]
    public string LegacyAssignedObjectId { get; set; }

    [JsonIgnore]
    [XmlIgnore]
    public string EffectiveObjectId => !string.IsNullOrWhiteSpace(LegacyAssignedObjectId)
        ? LegacyAssignedObjectId
        : ObjectId;

    [XmlArrayItem("MemberChannel")]
    public CfgDmxGroupMemberChannel[] MemberChannels { get; set; } = [];

    public bool ShouldSerializeMonitor()
    {
        return Monitor;
    }

    public bool ShouldSerializeLegacyAssignedObjectId()
    {
        // XML writes the older attribute back only when it is the sole id the group has.
        return string.IsNullOrWhiteSpace(ObjectId) && !string.IsNullOrWhiteSpace(LegacyAssignedObjectId);
    }

    public bool ShouldSerializeMemberChannels()
    {
        return MemberChannels is { Length: > 0 };
    }
}

/// <summary>
/// One member of a group, named by device and channel.
/// </summary>
public sealed class CfgDmxGroupMemberChannel
{
    [XmlAttribute]
    public string DeviceId { get; set; }

    [XmlAttribute]
    public int ChannelId { get; set; }
}
