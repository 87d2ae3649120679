/*
 * Describes what fires a shortcut, either a keyboard key with modifiers or a set of hardware
 * conditions. XML writes only the fields that belong to the current trigger type.
 */
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;

using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgQuickControlTrigger
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public QuickControlTriggerType TriggerType { get; set; }

    [XmlAttribute]
    public string Key { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public QuickControlKeyModifiers Modifiers { get; set; }

    [XmlArrayItem("Condition")]
    public CfgCondition[] Conditions { get; set; } = [];

    /// <summary>
    /// The key is written only for keyboard shortcuts, so changing the trigger type drops it from
    /// the next XML save even though it stays in memory.
    /// </summary>
    public bool ShouldSerializeKey()
    {
        return TriggerType == QuickControlTriggerType.KeyboardShortcut &&
               !string.IsNullOrWhiteSpace(Key);
    }

    /// <summary>
    /// Modifiers follow the same rule and are also left out when they are None.
    /// </summary>
    public bool ShouldSerializeModifiers()
    {
        return TriggerType == QuickControlTriggerType.KeyboardShortcut &&
               Modifiers != QuickControlKeyModifiers.None;
    }

    /// <summary>
    /// Conditions are written only for hardware-condition triggers that have at least one entry.
    /// </summary>
    public bool ShouldSerializeConditions()
    {
        return TriggerType == QuickControlTriggerType.HardwareCondition &&
               Conditions.Length > 0;
    }
}
