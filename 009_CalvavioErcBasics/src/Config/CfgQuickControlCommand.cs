/*
 * Describes the action a shortcut performs: command type, target, function, game host control,
 * hint and microphone destination. Zero unlock seconds and empty attribute lists are left out of
 * the saved form.
 */
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;

using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgQuickControlCommand
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public QuickControlCommandType CommandType { get; set; }

    [XmlAttribute]
    public string TargetId { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public QuickControlFunction Function { get; set; }

    /// <summary>
    /// Zero is left out of both JSON and XML, and a missing value reads back as zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [XmlAttribute]
    public int UnlockDurationSeconds { get; set; } = 0;

    public bool ShouldSerializeUnlockDurationSeconds()
    {
        return UnlockDurationSeconds != 0;
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public GameHostControl GameHostControl { get; set; }

    [XmlArrayItem("Attribute")]
    public CfgAttribute[] Attributes { get; set; } = [];

    [XmlAttribute]
    public string HintId { get; set; }

    [XmlAttribute]
    public string MicrophoneDestinationId { get; set; }

    /// <summary>
    /// XML leaves the Attribute list out when it has no entries.
    /// </summary>
    public bool ShouldSerializeAttributes()
    {
        return Attributes.Length > 0;
    }

    /// <summary>
    /// The is pattern binds tighter than &amp;&amp;, so this is true only for GameHost commands
    /// whose control is one of the three microphone holds the Designer offers (push-to-talk, start
    /// to the selected destination, hold of the selected routing). XmlSerializer skips it because it
    /// has only a getter, and JSON skips it through JsonIgnore.
    /// </summary>
    [JsonIgnore]
    public bool IsMicrophoneHold =>
        CommandType == QuickControlCommandType.GameHost &&
        GameHostControl is GameHostControl.Microphone
            or GameHostControl.StartMicrophoneToSelectedPaInterface
            or GameHostControl.HoldSelectedMicrophoneRouting;
}
