/*
 * Describes what a quick control does: the command type, a target, a function, a game host
 * control, a hint and extra attributes. Enums go to JSON as strings, and zero or empty values are
 * left out.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgQuickControlCommand
{
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))]
    public QuickControlCommandType CommandType { get; set; }
    [XmlAttribute] public string? TargetId { get; set; }
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))]   public QuickControlFunction Function { get; set; }
    /// <summary>
    /// A value of 0 is left out of both outputs: JSON skips it as a default, and XML skips it
    /// through ShouldSerializeUnlockDurationSeconds.
    /// </summary>
    [XmlAttribute, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int UnlockDurationSeconds { get; set; }
    public bool ShouldSerializeUnlockDurationSeconds() => UnlockDurationSeconds != 0;

    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public GameHostControl GameHostControl { get; set; }
    [XmlAttribute] public string? HintId { get; set; }

    [XmlArrayItem("Attribute")]
    public CfgAttribute[] Attributes { get; set; } = [];

    /// <summary>
    /// The Attributes element is written only when the list holds at least one entry.
    /// </summary>
    public bool ShouldSerializeAttributes() => Attributes.Length > 0;
}
