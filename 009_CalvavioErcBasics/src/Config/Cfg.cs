/*
 * Defines configuration records for DMX groups, personalities, scenes, emergency buttons and
 * outputs, events, hints, and input, output and light objects. Each type carries both
 * XmlSerializer and System.Text.Json attributes, so one object graph can be read and written in
 * either format. XmlSerializer calls the ShouldSerializeX methods by name, so those methods decide
 * which XML attributes and arrays are written, usually leaving out defaults, empty arrays, or
 * fields that don't apply to the current resource type. A few members derive or clean values:
 * EffectiveObjectId chooses between two ids, PatternSpeedFactor clamps on every set, Normalize
 * folds legacy Booleans into override enums, and GetEffectiveType collapses hint presentation
 * types.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public sealed class CfgDmxGroup : CfgOrganizedItem
{
    /// <summary>
    /// Stored under the name "Id" in both XML and JSON, so the property name ObjectId never appears
    /// in stored data.
    /// </summary>
    [JsonPropertyName("Id")]
    [XmlAttribute("Id")]
    public string ObjectId { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public LightType LightType { get; set; }

    [XmlAttribute]
    public bool Monitor { get; set; }

    /// <summary>
    /// Writes the XML attribute only when true; an absent attribute reads back as false, so nothing
    /// is lost.
    /// </summary>
    public bool ShouldSerializeMonitor() => Monitor;

    /// <summary>
    /// Reads the "AssignedObjectId" name in both formats. JSON writes it only when non-null, and
    /// XML only when it is the sole id the group has.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("AssignedObjectId")]
    [XmlAttribute("AssignedObjectId")]
    public string? LegacyAssignedObjectId { get; set; }

    /// <summary>
    /// A non-blank legacy id wins over ObjectId. For example, legacy "  " with ObjectId "g1" gives
    /// "g1", while legacy "g7" gives "g7".
    /// </summary>
    [JsonIgnore]
    [XmlIgnore]
    public string? EffectiveObjectId =>
        !string.IsNullOrWhiteSpace(LegacyAssignedObjectId)
            ? LegacyAssignedObjectId
            : ObjectId;

    /// <summary>
    /// Keeps the XML serializer from writing the legacy assigned-object
    /// attribute, unless ObjectId is blank.
    /// </summary>
    public bool ShouldSerializeLegacyAssignedObjectId() =>
        string.IsNullOrWhiteSpace(ObjectId) && !string.IsNullOrWhiteSpace(LegacyAssignedObjectId);

    /// <summary>
    /// Leaves out the MemberChannels wrapper when the array is empty or null, because the property
    /// pattern fails for null.
    /// </summary>
    public bool ShouldSerializeMemberChannels() =>
        MemberChannels is { Length: > 0 };

    /// <summary>
    /// Each entry is written as a MemberChannel element inside the wrapper.
    /// </summary>
    [XmlArrayItem("MemberChannel")]
    public CfgDmxGroupMemberChannel[] MemberChannels { get; set; } = [];
}

/// <summary>
/// Pairs a device id with a channel number to identify one member channel of a group.
/// </summary>
public sealed class CfgDmxGroupMemberChannel
{
    [XmlAttribute]
    public string DeviceId { get; set; }

    [XmlAttribute]
    public int ChannelId { get; set; }
}

public class CfgDmxPart
{
    [XmlAttribute] public string Name { get; set; }
    [XmlAttribute] public ResourceType ResourceType { get; set; }
    [XmlAttribute] public LightType LightType { get; set; }
    [XmlAttribute] public DmxOutputMode OutputMode { get; set; }
    /// <summary>
    /// OutputMode is written only for Output resources that have a known mode, so parts of other
    /// kinds keep their XML free of it.
    /// </summary>
    public bool ShouldSerializeOutputMode() => ResourceType == ResourceType.Output && OutputMode != DmxOutputMode.Unknown;
    /// <summary>
    /// LightType is written only for Light resources; for other kinds it reads back as the enum's
    /// default.
    /// </summary>
    public bool ShouldSerializeLightType() => ResourceType == ResourceType.Light;
    public bool ShouldSerializeControlObjectType() => ResourceType == ResourceType.Actuator;
}

public class CfgDmxPersonality
{
    [XmlAttribute] public string Name { get; set; }
    [XmlAttribute] public string Title { get; set; }
    [XmlAttribute] public bool IsBuiltIn { get; set; }

    [XmlArrayItem("DmxPart")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CfgDmxPart[]? DmxParts { get; set; }

    [XmlArrayItem("DmxChannel")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CfgDmxChannel[]? DmxChannels { get; set; }

    [XmlArrayItem("Channel")]
    public CfgDmxChannelDefinition[]? Channels { get; set; }

    /// <summary>
    /// Once Channels is set, DmxParts and DmxChannels are dropped from XML. JSON still writes them
    /// whenever they are non-null.
    /// </summary>
    public bool ShouldSerializeDmxParts() => Channels is null;
    public bool ShouldSerializeDmxChannels() => Channels is null;
}

public sealed class CfgDmxScene : CfgOrganizedItem
{
    [XmlAttribute] public Guid Id { get; set; }
    [XmlAttribute] public string Name { get; set; }
    /// <summary>
    /// XmlElement puts each Light element directly inside the scene element, with no wrapper
    /// element.
    /// </summary>
    [XmlElement("Light")] public CfgDmxSceneLight[] Lights { get; set; } = [];
}

public sealed class CfgDmxSceneLight
{
    [XmlAttribute] public string ObjectId { get; set; }
    /// <summary>
    /// XmlSerializer leaves out the attribute when it equals the DefaultValue of true. An absent
    /// attribute then keeps the initializer value of true, so both agree.
    /// </summary>
    [XmlAttribute] [DefaultValue(true)] public bool HasSceneValue { get; set; } = true;

    /// <summary>
    /// Chooses whether a lighting object's scene value is entered as a raw
    /// DMX value or a percentage.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(false)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UsePercentage { get; set; }
    /// <summary>
    /// Intensity and Temperature have no DefaultValue, so XML always writes them, even at 1 and .5.
    /// </summary>
    [XmlAttribute] public double Intensity { get; set; } = 1;
    [XmlAttribute] public double Temperature { get; set; } = .5;
    [XmlAttribute] public string? Color { get; set; }
    [XmlAttribute] public string? PatternFile { get; set; }

    /// <summary>
    /// Optional playback repetition.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PatternLoop { get; set; }

    /// <summary>
    /// Matches the JSON rule: a null PatternLoop leaves no trace in XML either.
    /// </summary>
    public bool ShouldSerializePatternLoop() => PatternLoop is not null;

    /// <summary>
    /// Starts at 1 to match DefaultValue(1d), so an unset factor is left out of XML and reads back
    /// unchanged.
    /// </summary>
    private double _patternSpeedFactor = 1;

    /// <summary>
    /// Playback-rate multiplier for a video animation. Values below one slow
    /// the material down, values above one accelerate it, and one leaves
    /// original duration/timing unchanged.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(1d)]
    public double PatternSpeedFactor
    {
        get => _patternSpeedFactor;
        // Every assignment, including deserialization, goes through normalization, so the stored
        // factor always lies between 0.5 and 2.
        set => _patternSpeedFactor = NormalizePatternSpeedFactor(value);
    }

    /// <summary>
    /// Falls back to the normal rate for non-finite values and clamps the
    /// rest to the supported range.
    /// </summary>
    public static double NormalizePatternSpeedFactor(double value)
    {
        // NaN and infinities become the normal rate of 1. Finite values are clamped: 3 becomes 2,
        // and 0 or 0.1 becomes 0.5.
        if (!double.IsFinite(value)) return 1;
        return Math.Clamp(value, 0.5, 2);
    }
}

/// <summary>
/// Emergency button configuration.
/// </summary>
public sealed record CfgEmergencyButtons
{
    /// <summary>
    /// Default alarm text.
    /// </summary>
    public const string DefaultAlarmMessage = "Emergency button activated.";

    /// <summary>
    /// JSON writes AlarmMessage only when it is non-null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AlarmMessage { get; set; }

    /// <summary>
    /// Maintained-press and instantaneous-press controls have different manual
    /// hold behavior, so the configured type is explicit.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EmergencyButtonType? ButtonType { get; set; }

    /// <summary>
    /// Writes the XML attribute only when a button type has been set.
    /// </summary>
    public bool ShouldSerializeButtonType() => ButtonType.HasValue;

    /// <summary>
    /// Each input id is written as an Input element.
    /// </summary>
    [XmlArrayItem("Input")]
    public string[] InputIds { get; set; } = [];

    /// <summary>
    /// Legacy Boolean door setting. New records use <see cref="LockOverride"/>;
    /// <see cref="Normalize"/> carries the legacy value over.
    /// </summary>
    [XmlAttribute]
    public bool UnlockDoors { get; set; }

    /// <summary>
    /// Legacy Boolean announcement setting. New records use
    /// <see cref="AudioMuteOverride"/>; <see cref="Normalize"/> carries the
    /// legacy value over.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(false)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MuteAudio { get; set; }

    /// <summary>
    /// Left out of XML when it equals LeaveUnchanged, and likewise for AudioMuteOverride below.
    /// </summary>
    [XmlAttribute]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [DefaultValue(EmergencySwitchAction.LeaveUnchanged)]
    public EmergencySwitchAction LockOverride { get; set; }

    [XmlAttribute]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [DefaultValue(EmergencySwitchAction.LeaveUnchanged)]
    public EmergencySwitchAction AudioMuteOverride { get; set; }

    /// <summary>
    /// EmergencyLights and WorkLights have no DefaultValue, so XML always writes them.
    /// </summary>
    [XmlAttribute]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EmergencySwitchAction EmergencyLights { get; set; }

    [XmlAttribute]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EmergencySwitchAction WorkLights { get; set; }

    /// <summary>
    /// Returns a modified copy made with the with expression and leaves this instance unchanged;
    /// the arrays are shared with the copy. A legacy true flag becomes TurnOnUntilCleared only when
    /// its override is still LeaveUnchanged, so an explicit override always wins. All four actions
    /// are then adjusted for the button type, and both legacy flags are cleared. Example:
    /// UnlockDoors true, LockOverride LeaveUnchanged, and type Momentary give TurnOnUntilCleared,
    /// which then becomes TurnOn.
    /// </summary>
    public CfgEmergencyButtons Normalize(EmergencyButtonType type) =>
        this with
        {
            ButtonType = type,
            LockOverride = NormalizeAction(
                UnlockDoors && LockOverride == EmergencySwitchAction.LeaveUnchanged ?
                    EmergencySwitchAction.TurnOnUntilCleared :
                    LockOverride,
                type),
            AudioMuteOverride = NormalizeAction(
                MuteAudio && AudioMuteOverride == EmergencySwitchAction.LeaveUnchanged ?
                    EmergencySwitchAction.TurnOnUntilCleared :
                    AudioMuteOverride,
                type),
            EmergencyLights = NormalizeAction(EmergencyLights, type),
            WorkLights = NormalizeAction(WorkLights, type),
            UnlockDoors = false,
            MuteAudio = false,
        };

    /// <summary>
    /// Only the Momentary type changes anything: TurnOnUntilCleared becomes TurnOn, and every other
    /// action passes through as it is.
    /// </summary>
    private static EmergencySwitchAction NormalizeAction(
        EmergencySwitchAction action,
        EmergencyButtonType type) =>
        type == EmergencyButtonType.Momentary &&
        action == EmergencySwitchAction.TurnOnUntilCleared ?
            EmergencySwitchAction.TurnOn :
            action;
}

/// <summary>
/// Outputs each emergency button drives when the configuration activates it.
/// </summary>
public sealed class CfgEmergencyOutputs
{
    /// <summary>
    /// Output ids for the emergency lights, one Output element each.
    /// </summary>
    [XmlArrayItem("Output")]
    public string[] Lights { get; set; } = [];

    /// <summary>
    /// Lock ids, one Lock element each.
    /// </summary>
    [XmlArrayItem("Lock")]
    public string[] UnlockLocks { get; set; } = [];

    /// <summary>
    /// The wrapper element is written only when at least one player is listed.
    /// </summary>
    public bool ShouldSerializeAudioMuteExcludedPlayers() =>
        AudioMuteExcludedPlayers is { Length: > 0 };

    [XmlArrayItem("AudioPlayer")]
    public string[] AudioMuteExcludedPlayers { get; set; } = [];

    /// <summary>
    /// Each visibility setting is optional; JSON leaves it out when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CfgEmergencyGameHostVisibility? LightSwitchVisibility { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CfgEmergencyGameHostVisibility? UnlockOperationVisibility { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CfgEmergencyGameHostVisibility? AudioMuteOverrideVisibility { get; set; }
}

/// <summary>
/// Per-output Game Host display behavior.
/// </summary>
public sealed record CfgEmergencyGameHostVisibility
{
    /// <summary>
    /// JSON writes CustomTitle only when one has been set.
    /// </summary>
    [XmlAttribute]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CustomTitle { get; set; }

    /// <summary>
    /// These two flags decide whether the output is shown while the game is stopped and while it is
    /// running.
    /// </summary>
    [XmlAttribute]
    public bool ShowInGameHostWhenStopped { get; set; }

    [XmlAttribute]
    public bool ShowInGameHostWhenRunning { get; set; }
}

public class CfgEvent
{
    /// <summary>
    /// Stored as the enum's name in JSON, not its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public EventType EventType { get; set; }

    [XmlArrayItem("Condition")]
    public CfgCondition[] Conditions { get; set; } = [];

    [XmlAttribute]
    public string? ConditionId { get; set; }

    /// <summary>
    /// All is the default, so neither format writes it; a missing value reads back as All.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(ConditionMatch.All)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ConditionMatch ConditionMatch { get; set; }

    [XmlArrayItem("Command")]
    public CfgCommand[] Commands { get; set; } = [];

    /// <summary>
    /// Only XML stores the timeline order, because JSON ignores the property. Empty or null arrays
    /// are left out.
    /// </summary>
    [XmlArrayItem("ObjectId")]
    [JsonIgnore]
    public string[] TimelineObjectOrder { get; set; } = [];

    public bool ShouldSerializeTimelineObjectOrder() => TimelineObjectOrder is { Length: not 0 };
    public bool ShouldSerializeCommands() => Commands.Length > 0;
    public bool ShouldSerializeCondition() => Conditions.Length > 0;
    public bool ShouldSerializeConditions() => Conditions.Length > 0;
    /// <summary>
    /// ConditionId is written only when it is non-empty.
    /// </summary>
    public bool ShouldSerializeConditionId() => !string.IsNullOrEmpty(ConditionId);
}

[Serializable]
public class CfgExternalObject : CfgOrganizedItem
{
    /// <summary>
    /// Id, device and channel attributes together identify the external object and where it is
    /// wired.
    /// </summary>
    [XmlAttribute] public string Id { get; set; }
    [XmlAttribute] public string? DeviceId { get; set; }
    [XmlAttribute] public int ChannelId { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public SmartObjectType ObjectType { get; set; }

    /// <summary>
    /// Null or empty device ids and channel 0 are left out of XML, and both read back the same way.
    /// </summary>
    public bool ShouldSerializeDeviceId() => !string.IsNullOrEmpty(DeviceId);
    public bool ShouldSerializeChannelId() => ChannelId != 0;
}

public class CfgHint
{
    /// <summary>
    /// This is the Unique ID of each hint.
    /// </summary>
    [XmlAttribute] public string? Id { get; set; }

    /// <summary>
    /// Name of the Hint.
    /// </summary>
    [XmlAttribute] public string? Name { get; set; }

    /// <summary>
    /// List of Texts to be presented, one after the other. Phrases can be combined
    /// with sequences of the form %10[xxxx], indicating that xxxx should remain visible
    /// for at least 10 seconds after this phrase is done.
    /// </summary>
    [XmlArrayItem("Text")]
    public string[]? TextList { get; set; }

    /// <summary>
    /// Hint presentation type.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(HintType.None)]
    public HintType Type { get; set; }
    /// <summary>
    /// Explanation has no XmlAttribute, so XML writes it as a child element.
    /// </summary>
    public string? Explanation { get; set; }
    /// <summary>
    /// Each entry is written as a Scene element.
    /// </summary>
    [XmlArrayItem("Scene")]
    public CfgHintScene[]? LightScenes { get; set; } // For Controller ID and Scene GUID
    [XmlAttribute] public string? VideoFileName { get; set; }
    [XmlAttribute] public string? ImageFileName { get; set; }
    [XmlAttribute] public string? AudioFileName { get; set; }

    /// <summary>
    /// Optional reusable task ID.
    /// </summary>
    [XmlAttribute] public string? RelatedTaskId { get; set; }

    /// <summary>
    /// Effective presentation type. Hints without a declared type use their
    /// media references when present and otherwise remain text-only. Blank
    /// media identifiers are treated as not configured.
    /// </summary>
    public HintType GetEffectiveType()
    {
        // None picks Media if any of the three file names is non-blank, and Text otherwise.
        // Example: None with VideoFileName "intro.mp4" gives Media. The two background types also
        // become Media, and any other type is returned as it is.
        return Type switch
        {
            HintType.None =>
                !string.IsNullOrWhiteSpace(VideoFileName) ||
                !string.IsNullOrWhiteSpace(AudioFileName) ||
                !string.IsNullOrWhiteSpace(ImageFileName) ? HintType.Media : HintType.Text,
            HintType.Media or HintType.BackgroundImage or HintType.BackgroundVideo => HintType.Media,
            _ => Type,
        };
    }
}

public sealed class CfgHintScene
{
    /// <summary>
    /// Pairs a controller id with the GUID of a scene on that controller.
    /// </summary>
    [XmlAttribute] public string ControllerId { get; set; }
    [XmlAttribute] public Guid SceneId { get; set; }
}

/// <summary>
/// Neither property has an XML attribute marker, so both are written as child elements.
/// </summary>
public class CfgHueScene
{
    /// <summary>
    /// ID of the Hue Scene
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Name of the hue scene, as known in the controller
    /// </summary>
    public string? Name { get; set; } = null;
}

public class CfgInputOutput : CfgOrganizedItem
{
    /// <summary>
    /// This is the ID of the Input or Output that can be referenced elsewhere.
    /// If not missing, this should be unique within the own file, and if possible within any file of this Gameplay type!
    /// </summary>
    [XmlAttribute] public string? Id { get; set; }

    /// <summary>
    /// The ID of the Device that this channel belongs to, as defined for that Device type.
    /// </summary>
    [XmlAttribute] public string? DeviceId { get; set; }

    /// <summary>
    /// The Channel ID, as defined for that Device
    /// </summary>
    [XmlAttribute] public int ChannelId { get; set; }

    /// <summary>
    /// Written only when true, along with DeviceId and ChannelId, which are written only when set.
    /// </summary>
    [XmlAttribute] public bool Invert { get; set; }

    public bool ShouldSerializeDeviceId() => !string.IsNullOrEmpty(DeviceId);
    public bool ShouldSerializeChannelId() => ChannelId != 0;
    public bool ShouldSerializeInvert() => Invert;
}

[Serializable]
public class CfgInternalObject : CfgOrganizedItem
{
    /// <summary>
    /// ID of Internal Object. This is unique within the game, too. It can then be referenced by Events in the Schedule.
    /// </summary>
    [XmlAttribute] public string? Id { get; set; }

    /// <summary>
    /// Stored as the enum's name in JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public InternalObjectType ObjectType { get; set; }
}

/// <summary>
/// Actual, full LED or light description, for explicit class control
/// </summary>
public class CfgLight : CfgOrganizedItem
{
    /// <summary>
    /// A light is identified by its Id and located by DeviceId plus ChannelId.
    /// </summary>
    [XmlAttribute] public string? Id { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public LightType LightType { get; set; }

    /// <summary>
    /// The ID of the Device that this channel belongs to.
    /// </summary>
    [XmlAttribute] public string? DeviceId { get; set; }

    [XmlAttribute] public int ChannelId { get; set; }

    /// <summary>
    /// Written to XML only when true, and an absent attribute reads back as false.
    /// </summary>
    [XmlAttribute] public bool Monitor { get; set; } = false;

    /// <summary>
    /// Empty device ids and channel 0 are left out of XML, so they read back as null and 0.
    /// </summary>
    public bool ShouldSerializeDeviceId() => !string.IsNullOrEmpty(DeviceId);
    public bool ShouldSerializeChannelId() => ChannelId != 0;
    public bool ShouldSerializeMonitor() => Monitor;
}
