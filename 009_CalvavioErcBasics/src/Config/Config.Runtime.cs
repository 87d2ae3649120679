/*
 * Holds the two persisted configurations: game behaviour in LogicConfiguration, and room hardware
 * (devices, inputs and outputs, lights, DMX, Modbus, MQTT) in ResourceConfiguration. Each can be
 * written as indented XML or compact JSON and read back, and every load failure, JSON included, is
 * logged and rethrown as XmlDeserializeException. LogicConfiguration applies game-host visibility
 * defaults to its components before every save and after every load. When asked, its JSON also
 * carries system controls that EmergencyControlCatalog builds from the emergency and
 * override-light settings. ResourceConfiguration passes itself through DmxConfigurationMigration
 * on save and load, either normalizing it or requiring the runtime format.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Exceptions;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;

namespace Calvavio.ErcBasics.Config
{
    public class LogicConfiguration
    {
        /// <summary>
        /// XML stores the duration as an xs:duration string through this proxy, so 60 minutes is
        /// written as "PT1H". JSON ignores the proxy and writes the TimeSpan directly. An invalid
        /// string makes the setter throw, and Deserialize reports that as XmlDeserializeException.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [XmlAttribute("GameDuration", DataType = "duration")]
        public string XmlGameDuration
        {
            get => XmlConvert.ToString(GameDuration);
            set => GameDuration = XmlConvert.ToTimeSpan(value);
        }

        /// <summary>
        /// Same proxy pattern for HintDuration; the 10-second default is written as "PT10S".
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [XmlAttribute("HintDuration", DataType = "duration")]
        public string XmlHintDuration
        {
            get => XmlConvert.ToString(HintDuration);
            set => HintDuration = XmlConvert.ToTimeSpan(value);
        }

        /// <summary>
        /// XmlIgnore keeps the TimeSpan itself out of XML, so only the string proxy above is
        /// written there.
        /// </summary>
        [XmlIgnore]
        public TimeSpan GameDuration { get; set; } = TimeSpan.FromMinutes(60);

        [XmlIgnore]
        public TimeSpan HintDuration { get; set; } = TimeSpan.FromSeconds(10);

        [XmlAttribute]
        public int HintVolumePercentage { get; set; } = 100;
        public string? DefaultHintVideoFile { get; set; }
        public string? DefaultHintImageFile { get; set; }
        public string? DefaultHintAudioFile { get; set; }
        [XmlAttribute]
        public HintDeliveryMode HintDeliveryMode { get; set; }
        [XmlAttribute]
        public bool RequestTeamCount { get; set; }
        [XmlAttribute]
        public int TeamCountMinimum { get; set; }
        [XmlAttribute]
        public int TeamCountMaximum { get; set; }
        [XmlAttribute]
        public bool RequestTeamInfo { get; set; }
        [XmlAttribute]
        public bool ForceGameSettings { get; set; }
        /// <summary>
        /// Optional sections are left out of JSON when null instead of being written as null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgOverrideLightSwitches? OverrideLightSwitches { get; set; }

        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgEmergencyOutputs? EmergencyOutputs { get; set; }

        /// <summary>
        /// DefaultValue makes XmlSerializer omit the attribute when it equals Latching. The JSON
        /// omission instead compares with the enum's type default, and JSON writes the enum as its
        /// name.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(EmergencyButtonType.Latching)]
        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public EmergencyButtonType EmergencyButtonType { get; set; }

        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgEmergencyButtons? RoomEmergencyButtons { get; set; }

        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgEmergencyButtons? HostEmergencyButtons { get; set; }

        /// <summary>
        /// This is never in JSON. In XML it is written only when set, but Serialize clears it on
        /// its copy, so Serialize never writes it.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public CfgDesignerRunSettings? DesignerRunSettings { get; set; }
        public bool ShouldSerializeDesignerRunSettings() => DesignerRunSettings != null;

        [XmlArrayItem("Language")]
        public string[] Languages { get; set; } = [];

        [XmlArrayItem("SkillLevel")]
        public string[] SkillLevels { get; set; } = [];

        [XmlArrayItem("LogicComponent")]
        public CfgLogicComponent[] LogicComponents { get; set; } = [];

        [XmlArrayItem("Group")]
        public CfgRoomGroup[] PresentationGroups { get; set; } = [];

        /// <summary>
        /// PresentationGroups is omitted from XML when empty. Serialize may replace it on its copy
        /// with an organization's Groups.
        /// </summary>
        public bool ShouldSerializePresentationGroups() => (PresentationGroups?.Length ?? 0) > 0;

        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgDefaults? WorkLightDefaults { get; set; }

        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgDefaults? DemoLightDefaults { get; set; }

        /// <summary>
        /// These two defaults blocks are always created, so they are never null unless a loader
        /// assigns null.
        /// </summary>
        public CfgDefaults ResetDefaults { get; set; } = new();
        public CfgDefaults StartDefaults { get; set; } = new();

        [XmlArrayItem("Hint")]
        public CfgHint[] Hints { get; set; } = [];

        [XmlArrayItem("Destination")]
        public CfgMicrophoneDestination[] MicrophoneDestinations { get; set; } = [];

        [XmlAttribute]
        public string? MicrophoneAudioInputId { get; set; }

        /// <summary>
        /// The destinations element is written only when at least one destination exists.
        /// </summary>
        public bool ShouldSerializeMicrophoneDestinations() =>
            (MicrophoneDestinations?.Length ?? 0) > 0;

        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgMicrophoneStartSound? MicrophoneStartSound { get; set; }

        [XmlArrayItem("QuickControl")]
        public CfgQuickControl[] QuickControls { get; set; } = [];

        [XmlArrayItem("RfidToken")]
        public CfgAttribute[] RfidTokens { get; set; } = [];

        [XmlArrayItem("SensorSetup")]
        public CfgSensorSetup[] SensorSetups { get; set; } = [];

        /// <summary>
        /// The Diagram is kept out of JSON but is still part of the XML form.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public CfgDiagram? Diagram { get; set; }

        /// <summary>
        /// XmlSerializer and System.Text.Json both need a public parameterless constructor.
        /// </summary>
        public LogicConfiguration() { }

        /// <summary>
        /// Same as the overload below with no organization, so PresentationGroups is written as
        /// currently stored.
        /// </summary>
        public void Serialize(Stream stream) => Serialize(stream, null);

        /// <summary>
        /// The compatibility defaults are applied to this instance's components, and so persist on
        /// the caller's object. The changes after that are made only on a shallow copy: clearing
        /// designer settings and swapping in presentation groups. The arrays and components
        /// themselves stay shared with the original.
        /// </summary>
        public void Serialize(Stream stream, CfgRoomOrganization? presentationOrganization)
        {
            ApplyGameHostVisibilityCompatibilityDefaults();
            var serialized = (LogicConfiguration)MemberwiseClone();
            serialized.DesignerRunSettings = null;
            if (presentationOrganization != null)
                serialized.PresentationGroups = presentationOrganization.Groups ?? [];
            // GetType() rather than typeof makes a derived instance serialize under its own type.
            XmlSerializer serializer = new XmlSerializer(GetType());
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            XmlWriter writer = XmlWriter.Create(stream, settings);
            serializer.Serialize(writer, serialized);
        }

        /// <summary>
        /// This is never read from or written to XML. In JSON it appears only when ToJsonString
        /// fills it on its copy; otherwise it is null and omitted.
        /// </summary>
        [XmlIgnore]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgLogicComponent[]? EmergencyControls { get; set; }

        /// <summary>
        /// The catalog is built from this instance but stored only on the shallow copy, so repeated
        /// calls never accumulate controls on the original. With false, the property is null and
        /// the field disappears from the JSON.
        /// </summary>
        public string ToJsonString(bool includeEmergencyControls = false)
        {
            ApplyGameHostVisibilityCompatibilityDefaults();
            var serialized = (LogicConfiguration)MemberwiseClone();
            serialized.EmergencyControls =
                includeEmergencyControls
                ? EmergencyControlCatalog.Create(this)
                : null;
            return System.Text.Json.JsonSerializer.Serialize(
                serialized,
                new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// JSON failures are also wrapped as XmlDeserializeException, so callers catch one type for
        /// both formats. The JSON literal "null" yields a null result without error.
        /// </summary>
        public static LogicConfiguration? FromJsonString(string json)
        {
            try
            {
                var deserialized = System.Text.Json.JsonSerializer.Deserialize<LogicConfiguration>(json);
                deserialized?.ApplyGameHostVisibilityCompatibilityDefaults();
                return deserialized;
            }
            catch (Exception e)
            {
                var errorMessage =
                    $"Exception in LogicConfiguration.Deserialize: {e.Message}";
                TraceLog.Error(errorMessage);
                throw new XmlDeserializeException(errorMessage);
            }
        }

        /// <summary>
        /// Any failure, including a bad duration string reaching the XmlGameDuration setter, is
        /// logged and rethrown as XmlDeserializeException with the original message.
        /// </summary>
        public static LogicConfiguration? Deserialize(Stream stream)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LogicConfiguration));
                var deserialized = (LogicConfiguration?)serializer.Deserialize(stream);
                deserialized?.ApplyGameHostVisibilityCompatibilityDefaults();
                return deserialized;
            }
            catch (Exception e)
            {
                var errorMessage =
                    $"Exception in LogicConfiguration.Deserialize: {e.Message}";
                TraceLog.Error(errorMessage);
                throw new XmlDeserializeException(errorMessage);
            }
        }

        /// <summary>
        /// Runs on every save and load path so components always carry their compatibility
        /// defaults. Null arrays and null entries are skipped.
        /// </summary>
        internal void ApplyGameHostVisibilityCompatibilityDefaults()
        {
            foreach (var component in LogicComponents ?? [])
                component?.ApplyGameHostVisibilityCompatibilityDefaults();
        }
    }

    /// <summary>Shared identities and presentation defaults for emergency controls.</summary>
    public static class EmergencyControlCatalog
    {
        /// <summary>
        /// These reserved identities are shared between the synthesized controls and any configured
        /// component, which can replace one by using the same Id.
        /// </summary>
        public const string WorkLight = "System.WorkLight";
        public const string DemoLight = "System.DemoLight";
        public const string EmergencyLights = "System.EmergencyLights";
        public const string EmergencyLockOverride = "System.EmergencyUnlock";
        public const string AudioMuteOverride = "System.AudioMuteOverride";

        /// <summary>
        /// Creates control definitions for any reserved identity that was
        /// configured or selected for display. A configured
        /// object with the same identity remains the only authority.
        /// </summary>
        public static CfgLogicComponent[] Create(LogicConfiguration configuration)
        {
            // Identities are collected case-insensitively, so a configured component named
            // "system.worklight" still suppresses the generated WorkLight control.
            var controls = new List<CfgLogicComponent>();
            var existingIds = (configuration.LogicComponents ?? [])
                .Select(component => component.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var workLight = configuration.OverrideLightSwitches?.WorkLight;
            var demoLight = configuration.OverrideLightSwitches?.Demo;
            var emergencyLights = configuration.EmergencyOutputs?.LightSwitchVisibility;
            var emergencyLocks =
                configuration.EmergencyOutputs?.UnlockOperationVisibility;
            var audioMuteOverride =
                configuration.EmergencyOutputs?.AudioMuteOverrideVisibility;

            // A comparison on a null lifted value is false, so missing defaults or a missing
            // command list count as not configured. One or more commands count as configured.
            Add(
                WorkLight,
                workLight?.CustomTitle,
                "Work Light Switch",
                PresentationType.Switch,
                workLight?.ShowInGameHostWhenStopped,
                workLight?.ShowInGameHostWhenRunning,
                    configuration.WorkLightDefaults?.Commands?.Count > 0);
            Add(
                DemoLight,
                demoLight?.CustomTitle,
                "Demo Light Switch",
                PresentationType.Switch,
                demoLight?.ShowInGameHostWhenStopped,
                demoLight?.ShowInGameHostWhenRunning,
                    configuration.DemoLightDefaults?.Commands?.Count > 0);
            // Emergency lights and the lock override count as configured when their Lights or
            // UnlockLocks arrays have at least one entry.
            Add(
                EmergencyLights,
                emergencyLights?.CustomTitle,
                "Emergency Lights Switch",
                PresentationType.Switch,
                emergencyLights?.ShowInGameHostWhenStopped,
                emergencyLights?.ShowInGameHostWhenRunning,
                configuration.EmergencyOutputs?.Lights?.Length > 0);
            Add(
                EmergencyLockOverride,
                emergencyLocks?.CustomTitle,
                "Emergency Lock Override Switch",
                PresentationType.Switch,
                emergencyLocks?.ShowInGameHostWhenStopped,
                emergencyLocks?.ShowInGameHostWhenRunning,
                configuration.EmergencyOutputs?.UnlockLocks?.Length > 0);

            // Audio mute counts as configured if its visibility entry exists at all, or if either
            // the room or the host emergency buttons request a mute.
            bool configuredMuteRequest =
                RequestsAudioMute(configuration.RoomEmergencyButtons)
                || RequestsAudioMute(configuration.HostEmergencyButtons);
            Add(
                AudioMuteOverride,
                audioMuteOverride?.CustomTitle,
                "Audio Mute Override Switch",
                PresentationType.Switch,
                audioMuteOverride?.ShowInGameHostWhenStopped,
                audioMuteOverride?.ShowInGameHostWhenRunning,
                audioMuteOverride != null || configuredMuteRequest);
            // Controls come out in a fixed order: work light, demo light, emergency lights, lock
            // override, audio mute. Any of them may be left out.
            return [.. controls];

            // A button set requests muting when MuteAudio is true or its AudioMuteOverride differs
            // from the type default.
            static bool RequestsAudioMute(CfgEmergencyButtons? buttons) =>
                buttons != null
                && (buttons.MuteAudio
                    || buttons.AudioMuteOverride != default);

            // Appends one control to the shared list, reading existingIds from the enclosing
            // method.
            void Add(
                string id,
                string? customTitle,
                string title,
                PresentationType type,
                bool? stopped,
                bool? running,
                bool configured)
            {
                // A control is skipped when it is neither configured nor shown in either game
                // state, or when a component with that Id already exists. For example, a work
                // light with no commands but ShowInGameHostWhenRunning true is added with
                // ShowTriggerGameRunning true.
                if (
                    (!configured && stopped != true && running != true)
                    || existingIds.Contains(id)
                ) return;
                // A non-blank custom title is used trimmed, so "  Lamp " becomes "Lamp"; otherwise
                // the fixed title applies. A null visibility flag becomes false.
                controls.Add(new CfgLogicComponent
                {
                    Id = id,
                    Title = string.IsNullOrWhiteSpace(customTitle)
                        ? title
                        : customTitle.Trim(),
                    PresentationType = type,
                    ShowTriggerGameStopped = stopped == true,
                    ShowTriggerGameRunning = running == true
                });
            }
        }
    }

    public class ResourceConfiguration
    {
        /// <summary>
        /// Never written in either format. It is get-only, so the same list instance lasts for the
        /// object's lifetime.
        /// </summary>
        [XmlIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public List<string> DmxMigrationMessages { get; } = [];

        [XmlAttribute]
        public int DmxSchemaVersion { get; set; }
        /// <summary>
        /// The schema version attribute is omitted when zero or negative. Serialize also uses it to
        /// choose the XmlSerializer.
        /// </summary>
        public bool ShouldSerializeDmxSchemaVersion() => DmxSchemaVersion > 0;

        [XmlAttribute]
        public string? RoomName { get; set; }

        [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
        [XmlAttribute]
        public ProjectType ProjectType { get; set; }

        [XmlAttribute]
        public string? ServerName { get; set; }

        /// <summary>
        /// AutoConnect stays true when the XML attribute or JSON property is absent, because only
        /// present values overwrite the initializer.
        /// </summary>
        [XmlAttribute]
        public bool AutoConnect { get; set; } = true;

        [XmlArrayItem("Device")]
        public CfgDevice[] Devices { get; set; } = [];

        [XmlArrayItem("Input")]
        public CfgInputOutput[] Inputs { get; set; } = [];

        [XmlArrayItem("TextInput")]
        public CfgTextInput[] TextInputs { get; set; } = [];

        [XmlArrayItem("Output")]
        public CfgInputOutput[] Outputs { get; set; } = [];

        [XmlArrayItem("Light")]
        public CfgLight[] Lights { get; set; } = [];

        [XmlArrayItem("Rfid")]
        public CfgRfid[] Rfids { get; set; } = [];

        [XmlArrayItem("Sensor")]
        public CfgSensor[] Sensors { get; set; } = [];

        [XmlArrayItem("ExternalObject")]
        public CfgExternalObject[] ExternalObjects { get; set; } = [];

        [XmlArrayItem("InternalObject")]
        public CfgInternalObject[] InternalObjects { get; set; } = [];

        [XmlArrayItem("Actuator")]
        public CfgActuator[] Actuators { get; set; } = [];

        /// <summary>
        /// Personalities are never written to XML, because ShouldSerializeDmxPersonalities returns
        /// false. JSON omits them only when the array is null.
        /// </summary>
        [XmlArrayItem("DmxPersonality")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CfgDmxPersonality[] DmxPersonalities { get; set; } = [];

        [XmlArrayItem("Template")]
        public CfgDmxPersonality[] DmxTemplates { get; set; } = [];

        [XmlArrayItem("DmxGroup")]
        public CfgDmxGroup[] DmxGroups { get; set; } = [];

        [XmlArrayItem("Scene")]
        public CfgDmxScene[] DmxScenes { get; set; } = [];

        [XmlArrayItem("ModbusProfile")]
        public CfgModbusProfile[] ModbusProfiles { get; set; } = [];

        public CfgMqtt Mqtt { get; set; } = new();

        /// <summary>
        /// Kept out of both formats: JSON ignores it and ShouldSerializeRoomOrganization always
        /// returns false for XML.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public CfgRoomOrganization? RoomOrganization { get; set; }

        /// <summary>Organization is not written to this runtime XML.</summary>
        public bool ShouldSerializeRoomOrganization() => false;

        public bool ShouldSerializeDmxPersonalities() => false;

        /// <summary>Empty scene tables are omitted.</summary>
        public bool ShouldSerializeDmxScenes() => DmxScenes is { Length: > 0 };

        /// <summary>
        /// The instance itself, not a copy, is passed to Normalize. The serializer is then chosen
        /// from DmxSchemaVersion as it stands after that call.
        /// </summary>
        public void Serialize(Stream stream)
        {
            DmxConfigurationMigration.Normalize(this);
            XmlSerializer serializer = DmxConfigurationMigration.Serializer(
                GetType(),
                DmxSchemaVersion);
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };
            XmlWriter writer = XmlWriter.Create(stream, settings);
            serializer.Serialize(writer, this);
        }

        /// <summary>
        /// JSON output also normalizes this instance first, and writes DmxPersonalities whenever it
        /// is non-null.
        /// </summary>
        public string ToJsonString()
        {
            DmxConfigurationMigration.Normalize(this);
            return JsonSerializer.Serialize(
                this,
                new JsonSerializerOptions { WriteIndented = false });
        }

        /// <summary>
        /// Only the parse itself is wrapped. Normalize runs outside the try, so its exceptions
        /// propagate unchanged, and it receives null when the JSON is "null".
        /// </summary>
        public static ResourceConfiguration? FromJsonString(string json)
        {
            ResourceConfiguration? configuration;
            try
            {
                configuration =
                    System.Text.Json.JsonSerializer.Deserialize<ResourceConfiguration>(json);
            }
            catch (Exception e)
            {
                var errorMessage = $"Exception in ResourceConfiguration.Deserialize: {e.Message}";
                var baseMessage = e.GetBaseException().Message;
                // The innermost exception's message is appended only when it differs, so a
                // JsonException wrapping a FormatException reports both messages.
                if (!string.Equals(baseMessage, e.Message, StringComparison.Ordinal))
                    errorMessage += $" Details: {baseMessage}";
                TraceLog.Error(errorMessage);
                throw new XmlDeserializeException(errorMessage);
            }
            DmxConfigurationMigration.Normalize(configuration);
            return configuration;
        }

        /// <summary>
        /// With migrateDmx true the loaded data is normalized. With false it is only required to
        /// already be in runtime format. Both calls run outside the try, so their exceptions are
        /// not converted to XmlDeserializeException.
        /// </summary>
        public static ResourceConfiguration? Deserialize(Stream stream, bool migrateDmx = true)
        {
            ResourceConfiguration? configuration;
            try
            {
                configuration =
                    DmxConfigurationMigration.ReadXml<ResourceConfiguration>(stream);
            }
            catch (Exception e)
            {
                var errorMessage = $"Exception in ResourceConfiguration.Deserialize: {e.Message}";
                var baseMessage = e.GetBaseException().Message;
                if (!string.Equals(baseMessage, e.Message, StringComparison.Ordinal))
                    errorMessage += $" Details: {baseMessage}";
                TraceLog.Error(errorMessage);
                throw new XmlDeserializeException(errorMessage);
            }
            if (migrateDmx)
                DmxConfigurationMigration.Normalize(configuration);
            else
                DmxConfigurationMigration.RequireRuntimeFormat(configuration);
            return configuration;
        }
    }
}
