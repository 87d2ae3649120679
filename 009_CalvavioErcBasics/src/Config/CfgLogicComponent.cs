/*
 * Holds one puzzle or logic component's settings so they can be saved through XmlSerializer and
 * System.Text.Json. TimeSpan values reach XML through string proxy properties in ISO 8601 duration
 * form. JSON writes the TimeSpan properties themselves and skips the proxies. XmlSerializer calls
 * each public ShouldSerializeX method to leave out values that hold their default, so a file lists
 * only what differs. System.Text.Json ignores those methods and uses the JsonIgnore conditions
 * instead, so the two formats can leave out different values. After loading,
 * ApplyGameHostVisibilityCompatibilityDefaults fills in the two trigger-page visibility flags for
 * hint and summary components.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgLogicComponent : CfgOrganizedItem
{

    [XmlAttribute]
    public string Id { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public PresentationType PresentationType { get; set; }

    [XmlAttribute]
    public string Title { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public StartConditionType StartCondition { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public DoorPositionConditionType DoorPositionCondition { get; set; }

    /// <summary>
    /// XML leaves the attribute out when it is None.
    /// </summary>
    public bool ShouldSerializeDoorPositionCondition()
    {
        return DoorPositionCondition != DoorPositionConditionType.None;
    }

    /// <summary>
    /// XmlSerializer cannot write a TimeSpan as an attribute, so this is ignored for XML and
    /// carried by XmlDuration instead.
    /// </summary>
    [XmlIgnore]
    public TimeSpan Duration { get; set; }

    [JsonIgnore]
    [XmlAttribute("Duration", DataType = "duration")]
    public string XmlDuration
    {
        // XmlConvert writes ISO 8601 form; for example, 90 seconds becomes PT1M30S and zero
        // becomes PT0S.
        get { return XmlConvert.ToString(Duration); }
        // A null value gives TimeSpan.Zero, while text that is not a valid duration makes
        // XmlConvert throw a FormatException.
        set { Duration = value != null ? XmlConvert.ToTimeSpan(value) : TimeSpan.Zero; }
    }

    [XmlIgnore]
    public TimeSpan ExperienceDuration { get; set; }

    [JsonIgnore]
    [XmlAttribute("ExperienceDuration", DataType = "duration")]
    public string XmlExperienceDuration
    {
        get { return XmlConvert.ToString(ExperienceDuration); }
        set { ExperienceDuration = value != null ? XmlConvert.ToTimeSpan(value) : TimeSpan.Zero; }
    }

    /// <summary>
    /// XmlSerializer leaves the attribute out when it equals All, as DefaultValue states. JSON
    /// leaves it out when it holds the enum's zero value.
    /// </summary>
    [XmlAttribute]
    [System.ComponentModel.DefaultValue(ConditionMatch.All)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ConditionMatch SolvedConditionMatch { get; set; }

    [XmlIgnore]
    public TimeSpan SolvedDelay { get; set; }

    [JsonIgnore]
    [XmlAttribute("SolvedDelay", DataType = "duration")]
    public string XmlSolvedDelay
    {
        get { return XmlConvert.ToString(SolvedDelay); }
        set { SolvedDelay = value != null ? XmlConvert.ToTimeSpan(value) : TimeSpan.Zero; }
    }

    [XmlAttribute]
    public bool ManualCompletion { get; set; }

    public bool ShouldSerializeManualCompletion()
    {
        return ManualCompletion;
    }

    /// <summary>
    /// Starts as Player. XML writes it only for Action components whose performer is not Player.
    /// JSON leaves it out only when it holds the enum's zero value, so JSON can carry it for any
    /// presentation type.
    /// </summary>
    [XmlAttribute]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ActionPerformer ActionPerformedBy { get; set; } = ActionPerformer.Player;

    public bool ShouldSerializeActionPerformedBy()
    {
        return PresentationType == PresentationType.Action &&
               ActionPerformedBy != ActionPerformer.Player;
    }

    public string ConfirmationInstruction { get; set; }

    /// <summary>
    /// Starts as IsOff and XML writes it only when it differs, so a missing attribute reads back as
    /// IsOff.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public SwitchDefaultType ResetDefault { get; set; } = SwitchDefaultType.IsOff;

    public bool ShouldSerializeResetDefault()
    {
        return ResetDefault != SwitchDefaultType.IsOff;
    }

    /// <summary>
    /// Starts as IsUnchanged and, like ResetDefault, is written to XML only when it differs from
    /// that value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public SwitchDefaultType StartDefault { get; set; } = SwitchDefaultType.IsUnchanged;

    public bool ShouldSerializeStartDefault()
    {
        return StartDefault != SwitchDefaultType.IsUnchanged;
    }

    /// <summary>
    /// Starts as true and XML writes it only when it is false, since a missing attribute already
    /// reads as true.
    /// </summary>
    [XmlAttribute]
    public bool CalculatedExperienceDuration { get; set; } = true;
    /// <summary>
    /// XML nests each entry as a Dependency element and leaves the whole list out when it is empty.
    /// </summary>
    [XmlArrayItem("Dependency")]
    public CfgDependency[] Dependencies { get; set; } = [];

    public bool ShouldSerializeDependencies()
    {
        return Dependencies.Length != 0;
    }

    [XmlArrayItem("Event")]
    public CfgEvent[] Events { get; set; } = [];

    public bool ShouldSerializeEvents()
    {
        return Events.Length != 0;
    }

    [XmlAttribute]
    public bool UseCustomScript { get; set; } = false;
    public bool ShouldSerializeUseCustomScript()
    {
        return UseCustomScript;
    }

    /// <summary>
    /// Never written to JSON; XML writes it as an element only when it is not empty.
    /// </summary>
    [JsonIgnore]
    public string Script { get; set; }

    public bool ShouldSerializeScript()
    {
        return !string.IsNullOrEmpty(Script);
    }

    [XmlAttribute]
    public bool TriggersOnGameFail { get; set; }

    public bool ShouldSerializeTriggersOnGameFail()
    {
        return TriggersOnGameFail;
    }

    [XmlAttribute]
    public bool TriggersOnGameTime { get; set; }

    public bool ShouldSerializeTriggersOnGameTime()
    {
        return TriggersOnGameTime;
    }

    /// <summary>
    /// Each Configured flag turns true once the matching setter runs, and the deserializers call a
    /// setter only when the file holds that value. The compatibility defaults use these flags to
    /// tell a missing value from an explicit false.
    /// </summary>
    private bool _showTriggerGameRunning;
    private bool _showTriggerGameStopped;
    private bool _showTriggerGameRunningConfigured;
    private bool _showTriggerGameStoppedConfigured;

    /// <summary>Show component widget on lead-in trigger page while game timer is running.</summary>
    [XmlAttribute]
    public bool ShowTriggerGameRunning
    {
        get => _showTriggerGameRunning;
        set
        {
            _showTriggerGameRunning = value;
            _showTriggerGameRunningConfigured = true;
        }
    }

    /// <summary>Show component widget on lead-in trigger page while game timer is stopped.</summary>
    [XmlAttribute]
    public bool ShowTriggerGameStopped
    {
        get => _showTriggerGameStopped;
        set
        {
            _showTriggerGameStopped = value;
            _showTriggerGameStoppedConfigured = true;
        }
    }

    /// <summary>
    /// Hint and summary components always write this value, even when false, because on load a
    /// missing value is turned on by the compatibility defaults, and an explicit false must survive
    /// the round trip. Other types write it only when true, since a missing value reads as false.
    /// </summary>
    public bool ShouldSerializeShowTriggerGameRunning()
    {
        return PresentationType is PresentationType.Hint or PresentationType.Summary
            || ShowTriggerGameRunning;
    }

    public bool ShouldSerializeShowTriggerGameStopped()
    {
        return PresentationType is PresentationType.Hint or PresentationType.Summary
            || ShowTriggerGameStopped;
    }

    /// <summary>
    /// Must run after the properties are read, since it depends on whether their setters ran. For
    /// hint and summary components it turns on each flag the file did not set. It writes the fields
    /// directly, so the Configured flags stay false. For example, a hint loaded with
    /// ShowTriggerGameStopped false and no ShowTriggerGameRunning ends with running true and
    /// stopped false. Other types are left as loaded.
    /// </summary>
    internal void ApplyGameHostVisibilityCompatibilityDefaults()
    {
        if (PresentationType is not (PresentationType.Hint or PresentationType.Summary))
            return;

        if (!_showTriggerGameRunningConfigured)
            _showTriggerGameRunning = true;
        if (!_showTriggerGameStoppedConfigured)
            _showTriggerGameStopped = true;
    }

    [XmlIgnore]
    public TimeSpan TriggerTime { get; set; }

    [JsonIgnore]
    [XmlAttribute("TriggerTime", DataType = "duration")]
    public string XmlTriggerTime
    {
        get { return XmlConvert.ToString(TriggerTime); }
        set { TriggerTime = value != null ? XmlConvert.ToTimeSpan(value) : TimeSpan.Zero; }
    }

    /// <summary>
    /// Zero is left out of XML and reads back as zero through the TimeSpan default.
    /// </summary>
    public bool ShouldSerializeXmlTriggerTime()
    {
        return TriggerTime != TimeSpan.Zero;
    }

    /// <summary>
    /// XML leaves DontCare out.
    /// </summary>
    public bool ShouldSerializeStartCondition()
    {
        return StartCondition != StartConditionType.DontCare;
    }

    [XmlAttribute]
    public string SolutionImage { get; set; }

    public string SolutionNote { get; set; }

    #region I/O Configuration
    /// <summary>
    /// The ID of the output channel this component monitors (if PresentationType = Action).
    /// </summary>
    [XmlAttribute]
    public string OutputId { get; set; }

    /// <summary>
    /// Lock type for action components.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public LockType LockType { get; set; }

    /// <summary>
    /// Switch semantics for action components.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public SwitchType SwitchType { get; set; } = SwitchType.Latched;

    /// <summary>
    /// For Mechanical locks: how long the release pulse holds the lock open.
    /// </summary>
    [XmlIgnore]
    public TimeSpan LockPulseDuration { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Uses the same ISO 8601 proxy as the other durations and is left out of XML when zero.
    /// </summary>
    [JsonIgnore]
    [XmlAttribute("LockPulseDuration", DataType = "duration")]
    public string XmlLockPulseDuration
    {
        get { return XmlConvert.ToString(LockPulseDuration); }
        set { LockPulseDuration = value != null ? XmlConvert.ToTimeSpan(value) : TimeSpan.Zero; }
    }

    /// <summary>
    /// The ID of the input channel this component monitors (if PresentationType = Input).
    /// </summary>
    [XmlAttribute]
    public string InputId { get; set; }

    public bool ShouldSerializeOutputId()
    {
        return !String.IsNullOrEmpty(OutputId);
    }

    public bool ShouldSerializeInputId()
    {
        return !String.IsNullOrEmpty(InputId);
    }

    /// <summary>
    /// Each entry is written as a SolvedCondition element, and the list is left out when empty.
    /// </summary>
    [XmlArrayItem("SolvedCondition")]
    public CfgCondition[] SolvedConditions { get; set; } = [];

    public bool ShouldSerializeSolvedConditions()
    {
        return SolvedConditions.Length != 0;
    }

    public bool ShouldSerializeXmlSolvedDelay()
    {
        return SolvedDelay != TimeSpan.Zero;
    }

    public bool ShouldSerializeXmlLockPulseDuration()
    {
        return LockPulseDuration != TimeSpan.Zero;
    }

    public bool ShouldSerializeXmlLockType()
    {
        return LockType != LockType.ElectroMagnetic;
    }

    public bool ShouldSerializeLockType()
    {
        return LockType != LockType.ElectroMagnetic;
    }

    /// <summary>
    /// Latched is the initial value and is left out of XML.
    /// </summary>
    public bool ShouldSerializeSwitchType()
    {
        return SwitchType != SwitchType.Latched;
    }
    #endregion I/O Configuration


    public bool ShouldSerializeXmlExperienceDuration()
    {
        return ExperienceDuration != TimeSpan.Zero;
    }

    public bool ShouldSerializeXmlDuration()
    {
        return Duration != TimeSpan.Zero;
    }

    /// <summary>
    /// The check is inverted, so only false is written.
    /// </summary>
    public bool ShouldSerializeCalculatedExperienceDuration()
    {
        return !CalculatedExperienceDuration;
    }

    /// <summary>
    /// No ShouldSerialize method exists for this list, so XML always writes it, with each entry as
    /// a MonitoringObjects element inside it.
    /// </summary>
    [XmlArrayItem("MonitoringObjects")]
    public string[] MonitoringObjects { get; set; } = [];

}
