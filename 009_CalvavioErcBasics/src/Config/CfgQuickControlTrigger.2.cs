/*
 * Describes what fires a quick control, either a keyboard shortcut with a key and modifiers or a
 * list of hardware conditions.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgQuickControlTrigger
{
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public QuickControlTriggerType TriggerType { get; set; }
    [XmlAttribute] public string? Key { get; set; }
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public QuickControlKeyModifiers Modifiers { get; set; }

    [XmlArrayItem("Condition")]
    public CfgCondition[] Conditions { get; set; } = [];

    /// <summary>
    /// Key and Modifiers are written only for KeyboardShortcut triggers, and Conditions only for
    /// HardwareCondition triggers. Values left over after the trigger type changes are therefore
    /// dropped on save.
    /// </summary>
    public bool ShouldSerializeKey() => TriggerType == QuickControlTriggerType.KeyboardShortcut && !string.IsNullOrWhiteSpace(Key);
    public bool ShouldSerializeModifiers() => TriggerType == QuickControlTriggerType.KeyboardShortcut && Modifiers != 0;
    public bool ShouldSerializeConditions() => TriggerType == QuickControlTriggerType.HardwareCondition && Conditions.Length > 0;
}
