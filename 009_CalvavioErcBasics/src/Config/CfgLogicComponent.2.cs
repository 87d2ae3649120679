/*
 * Holds the settings of one logic component, such as its timings, lock and switch setup, scripts,
 * trigger flags and its lists of dependencies, events and solved conditions. XmlSerializer and
 * System.Text.Json read and write it in different ways. Each TimeSpan is hidden from XML and goes
 * through a string twin property that uses the ISO 8601 duration form, while JSON carries the
 * TimeSpan itself. The ShouldSerialize methods keep XML attributes out when they hold a default
 * value. The two show-trigger flags remember whether a value was ever set, so that
 * ApplyGameHostVisibilityCompatibilityDefaults can fill in hint defaults only when none was given.
 */
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgLogicComponent : CfgOrganizedItem
{
    [XmlAttribute] public string  Id                    { get; set; }                                            = null!;
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public PresentationType PresentationType { get; set; }
    [XmlAttribute] public string? Title                 { get; set; }
                   public string? ConfirmationInstruction { get; set; }
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public DoorPositionConditionType DoorPositionCondition { get; set; }

    /// <summary>
    /// XmlSerializer calls this by name, so the attribute is left out when the value is None.
    /// </summary>
    public bool ShouldSerializeDoorPositionCondition() => DoorPositionCondition != DoorPositionConditionType.None;
    [XmlIgnore] public TimeSpan           Duration               { get; set; }
    /// <summary>
    /// XmlConvert writes TimeSpan values as ISO 8601 durations, so 90 seconds becomes "PT1M30S". A
    /// null value read back becomes TimeSpan.Zero, and ShouldSerializeXmlDuration omits a zero
    /// value, so a missing attribute and a zero duration read the same.
    /// </summary>
    [JsonIgnore, XmlAttribute("Duration", DataType = "duration")]
    public string                         XmlDuration
    {
        get => XmlConvert.ToString(Duration);
        set => Duration = value != null
            ? XmlConvert.ToTimeSpan(value)
            : TimeSpan.Zero;
    }
    [XmlIgnore] public TimeSpan           ExperienceDuration     { get; set; }
    [JsonIgnore, XmlAttribute("ExperienceDuration", DataType = "duration")]
    public string                         XmlExperienceDuration
    {
        get => XmlConvert.ToString(ExperienceDuration);
        set => ExperienceDuration = value != null
            ? XmlConvert.ToTimeSpan(value)
            : TimeSpan.Zero;
    }
    [XmlIgnore] public TimeSpan           SolvedDelay            { get; set; }
    [JsonIgnore, XmlAttribute("SolvedDelay", DataType = "duration")]
    public string                         XmlSolvedDelay
    {
        get => XmlConvert.ToString(SolvedDelay);
        set => SolvedDelay = value != null
            ? XmlConvert.ToTimeSpan(value)
            : TimeSpan.Zero;
    }
    [XmlAttribute] public bool            ManualCompletion       { get; set; }
    /// <summary>
    /// The two serializers omit this value under different rules. JSON drops it when it holds the
    /// enum's default value. XML writes it only for Action presentations whose performer is not
    /// Automatic.
    /// </summary>
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter)), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ActionPerformer ActionPerformedBy { get; set; }
    public bool ShouldSerializeActionPerformedBy() => PresentationType == PresentationType.Action && ActionPerformedBy != ActionPerformer.Automatic;
    [XmlAttribute] public bool            UseCustomScript        { get; set; }
    /// <summary>
    /// The script is an XML element, not an attribute, and it is written only when it is non-empty.
    /// JSON never carries it.
    /// </summary>
    [JsonIgnore]
    public string?                        Script                 { get; set; }
    [XmlAttribute] public bool            TriggersOnGameFail     { get; set; }
    [XmlAttribute] public bool            TriggersOnGameTime     { get; set; }

    /// <summary>
    /// Each Configured flag turns true the first time its setter runs, including when XmlSerializer
    /// reads the attribute. It stays true even when the value read is false.
    /// </summary>
    private bool _showTriggerGameRunning;
    private bool _showTriggerGameStopped;
    private bool _showTriggerGameRunningConfigured;
    private bool _showTriggerGameStoppedConfigured;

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
    /// Only Hint and FullSizeHint presentations are affected. Each visibility flag that was never
    /// set becomes true, and an explicitly set value, even false, is kept. The backing field is
    /// written directly so the flag still counts as unconfigured. The method has to run after
    /// deserialization, once PresentationType is known.
    /// </summary>
    internal void ApplyGameHostVisibilityCompatibilityDefaults()
    {
        if (PresentationType != PresentationType.Hint
            && PresentationType != PresentationType.FullSizeHint)
        {
            return;
        }

        if (!_showTriggerGameRunningConfigured)
            _showTriggerGameRunning = true;
        if (!_showTriggerGameStoppedConfigured)
            _showTriggerGameStopped = true;
    }
    [XmlIgnore] public TimeSpan           TriggerTime            { get; set; }
    [JsonIgnore, XmlAttribute("TriggerTime", DataType = "duration")]
    public string                         XmlTriggerTime
    {
        get => XmlConvert.ToString(TriggerTime);
        set => TriggerTime = value != null
            ? XmlConvert.ToTimeSpan(value)
            : TimeSpan.Zero;
    }
    [XmlAttribute] public string?         SolutionImage          { get; set; }
    public string?                        SolutionNote           { get; set; }
    [XmlAttribute] public string?         OutputId               { get; set; }
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public LockType                     LockType               { get; set; }
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public SwitchType                   SwitchType             { get; set; }
    [XmlIgnore] public TimeSpan           LockPulseDuration      { get; set; }
    [JsonIgnore, XmlAttribute("LockPulseDuration", DataType = "duration")]
    public string                         XmlLockPulseDuration
    {
        get => XmlConvert.ToString(LockPulseDuration);
        set => LockPulseDuration = value != null
            ? XmlConvert.ToTimeSpan(value)
            : TimeSpan.Zero;
    }
    [XmlAttribute] public string?         InputId                { get; set; }
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public StartConditionType           StartCondition         { get; set; }
    /// <summary>
    /// These two defaults match ShouldSerializeResetDefault and ShouldSerializeStartDefault, so an
    /// omitted attribute reads back as the same value.
    /// </summary>
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public SwitchDefaultType            ResetDefault           { get; set; } = SwitchDefaultType.IsOff;
    [XmlAttribute, JsonConverter(typeof(JsonStringEnumConverter))] public SwitchDefaultType            StartDefault           { get; set; } = SwitchDefaultType.IsUnchanged;
    /// <summary>
    /// This defaults to true, and ShouldSerializeCalculatedExperienceDuration writes it only when
    /// it is false.
    /// </summary>
    [XmlAttribute] public bool            CalculatedExperienceDuration { get; set; } = true;
    
    [XmlArrayItem("Dependency")]
    public CfgDependency[] Dependencies { get; set; } = [];
    [XmlArrayItem("Event")]
    public CfgEvent[] Events { get; set; } = [];
    [XmlArrayItem("SolvedCondition")]
    public CfgCondition[] SolvedConditions { get; set; } = [];
    [XmlArrayItem("MonitoringObjects")]
    public string[] MonitoringObjects { get; set; } = [];

    /// <summary>
    /// XmlSerializer finds these methods by the pattern ShouldSerialize plus the member name. For
    /// the duration values, the method names the string twin property, because that property is the
    /// one serialized.
    /// </summary>
    public bool ShouldSerializeDependencies() => Dependencies.Length != 0;
    public bool ShouldSerializeEvents() => Events.Length != 0;
    public bool ShouldSerializeOutputId() => !string.IsNullOrEmpty(OutputId);
    public bool ShouldSerializeInputId() => !string.IsNullOrEmpty(InputId);
    public bool ShouldSerializeSolvedConditions() => SolvedConditions.Length != 0;
    public bool ShouldSerializeXmlSolvedDelay() => SolvedDelay != TimeSpan.Zero;
    public bool ShouldSerializeXmlLockPulseDuration() => LockPulseDuration != TimeSpan.Zero;
    public bool ShouldSerializeXmlLockType() => LockType != LockType.Open;
    public bool ShouldSerializeLockType() => LockType != LockType.Open;
    public bool ShouldSerializeSwitchType() => SwitchType != SwitchType.Monostable;
    public bool ShouldSerializeXmlExperienceDuration() => ExperienceDuration != TimeSpan.Zero;
    public bool ShouldSerializeXmlDuration() => Duration != TimeSpan.Zero;
    public bool ShouldSerializeCalculatedExperienceDuration() => !CalculatedExperienceDuration;
    public bool ShouldSerializeScript() => !string.IsNullOrEmpty(Script);
    public bool ShouldSerializeTriggersOnGameFail() => TriggersOnGameFail;
    public bool ShouldSerializeTriggersOnGameTime() => TriggersOnGameTime;
    /// <summary>
    /// Hints always write both flags, even when false. A saved false therefore marks the flag as
    /// configured on reload, and ApplyGameHostVisibilityCompatibilityDefaults does not turn it back
    /// to true. Other types write the flag only when it is true.
    /// </summary>
    public bool ShouldSerializeShowTriggerGameRunning()
        => PresentationType is PresentationType.Hint or PresentationType.FullSizeHint
            || ShowTriggerGameRunning;
    public bool ShouldSerializeShowTriggerGameStopped()
        => PresentationType is PresentationType.Hint or PresentationType.FullSizeHint
            || ShowTriggerGameStopped;
    public bool ShouldSerializeXmlTriggerTime() => TriggerTime != TimeSpan.Zero;
    public bool ShouldSerializeStartCondition() => StartCondition != StartConditionType.HardwareReady;
    public bool ShouldSerializeStartDefault() => StartDefault != SwitchDefaultType.IsUnchanged;
    public bool ShouldSerializeResetDefault() => ResetDefault != SwitchDefaultType.IsOff;
    public bool ShouldSerializeUseCustomScript() => UseCustomScript;
    public bool ShouldSerializeManualCompletion() => ManualCompletion;
}
