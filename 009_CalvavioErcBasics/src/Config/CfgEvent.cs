/*
 * Describes an event by type, with an optional condition id, inline conditions, its commands and
 * an order of timeline object ids that only XML stores.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgEvent
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public EventType EventType { get; set; }

    [XmlAttribute]
    public string ConditionId { get; set; }

    [XmlArrayItem("Condition")]
    public CfgCondition[] Conditions { get; set; } = [];

    [XmlArrayItem("Command")] 
    public CfgCommand[] Commands { get; set; } = [];

    /// <summary>
    /// Each id is written as an ObjectId element; JSON leaves this list out.
    /// </summary>
    [JsonIgnore]
    [XmlArrayItem("ObjectId")]
    public string[] TimelineObjectOrder { get; set; } = [];

    // because "empty arrays" are actually instantiated, we need this check
    // to see whether they really have members or not
    public bool ShouldSerializeTimelineObjectOrder()
    {
        return TimelineObjectOrder is { Length: > 0 };
    }

    public bool ShouldSerializeCommands()
    {
        return Commands.Length != 0;
    }

    public bool ShouldSerializeCondition()
    {
        return Conditions.Length != 0;
    }

    /// <summary>
    /// A null or empty condition list writes no Conditions element.
    /// </summary>
    public bool ShouldSerializeConditions()
    {
        return Conditions is { Length: > 0 };
    }

    /// <summary>
    /// An empty condition id writes no attribute and reads back as null.
    /// </summary>
    public bool ShouldSerializeConditionId()
    {
        return !string.IsNullOrEmpty(ConditionId);
    }
}
