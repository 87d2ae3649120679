/*
 * Turns MQTT commands, delivered as dispatched actions, into logic-layer work. HandleAction takes
 * actions addressed to this handler's Id and passes their MqttTopic and MqttPayload attributes to
 * Handle. Handle splits a topic of the form erc/cmd/type/id/function and parses the JSON payload
 * into a case-insensitive attribute dictionary. In that dictionary, known keys are renamed and
 * converted to typed values. A system target republishes all actual values, lock, trigger and
 * switch targets get an ActionType sent to a component found by task name, and any other target
 * type becomes a DispatchableCommand for the command dispatcher. Start must run before messages
 * arrive, and Stop removes the subscription.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using System.Drawing;
using System.Globalization;
using System.Text.Json;

namespace Calvavio.ErcLogics
{
    internal class MqttMessageHandler : IActionSubscriber
    {
        /// <summary>
        /// Created on the first read of Instance and reused afterwards.
        /// </summary>
        private static MqttMessageHandler instance;

        internal static MqttMessageHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MqttMessageHandler();
                }

                return instance;
            }
        }

        public string Id => "MqttMessageHandler";
        public SubscriberPriority Priority => SubscriberPriority.High;

        /// <summary>
        /// Registers under Id, so only actions whose ObjectId equals Id reach HandleAction; Stop
        /// must pass the same Id to unsubscribe.
        /// </summary>
        public void Start()
        {
            ActionDispatcher.Instance.Subscribe(Id, this);
        }

        public void Stop()
        {
            ActionDispatcher.Instance.Unsubscribe(Id, this);
        }

        public void HandleAction(DispatchableAction action)
        {
            // Actions for any other object id are ignored.
            if (action.ObjectId == Id)
            {
                action.TryGetAttribute("MqttTopic", out string topic);
                action.TryGetAttribute("MqttPayload", out string payload);

                Handle(topic, payload);
            }
        }

        /// <summary>
        /// Every failure ends in a log entry rather than an exception: a null topic, a hex parse
        /// error or an exception from a component or dispatcher is caught below and logged with the
        /// topic.
        /// </summary>
        private static void Handle(string topic, string payload)
        {
            try
            {
                var segments = topic.Split('/');

                // The topic needs at least five segments with the prefix erc/cmd, compared
                // case-insensitively; any segments after the fifth are ignored. Example:
                // "erc/cmd/lock/door1/unlock" gives type "lock", id "door1", function "unlock".
                if (
                    segments.Length < 5
                    || !segments[0].Equals("erc", StringComparison.OrdinalIgnoreCase)
                    || !segments[1].Equals("cmd", StringComparison.OrdinalIgnoreCase)
                   )
                {
                    LogicLogger.LogError("MQTT Handler", "Invalid topic received. Topic: " + topic);
                    return;
                }

                // Type and function are lower-cased so the literal comparisons below and
                // NormalizeFunctionName match; the target id keeps its case.
                string targetType = segments[2].ToLowerInvariant();
                string targetId = segments[3];
                string function = segments[4].ToLowerInvariant();

                // Null means the payload was rejected; an empty dictionary means there was no
                // payload.
                var attributes = ParseAttributes(payload);

                if (attributes == null)
                {
                    LogicLogger.LogError("MQTT Handler", "Invalid payload in topic. Topic: " + topic + ", Payload: " + payload.Replace('\n', ' '));
                    return;
                }

                // Payload is never null here, because a null payload yields an empty dictionary
                // rather than null.
                if (attributes.Count > 0)
                {
                    LogicLogger.LogGameInfo("MQTT Handler", "Topic received. Topic: " + topic + ", Payload: " + payload.Replace('\n', ' '));
                }
                else
                {
                    LogicLogger.LogGameInfo("MQTT Handler", "Topic received. Topic: " + topic);
                }

                if (targetType == "system")
                {
                    // Any other system function is only logged.
                    if (function == "requeststate")
                    {
                        ActualValueStore.Instance.PublishAllValues();
                    }
                }
                else if (targetType == "lock" || targetType == "trigger" || targetType == "switch")
                {
                    // The function is first mapped to an enum member name, e.g. "unlock" becomes
                    // "TaskActionUnlock", then parsed ignoring case.
                    if (!Enum.TryParse(NormalizeFunctionName(function), true, out ActionType action))
                    {
                        LogicLogger.LogError("MQTT Handler", "Unknown command in topic. Topic: " + topic);
                        return;
                    }

                    // The component is chosen by the TaskName attribute, not by the id segment of
                    // the topic; the dictionary's comparer makes this lookup case-insensitive.
                    attributes.TryGetValue("TaskName", out object taskName);

                    if (taskName != null)
                    {
                        // "trigger" falls to the default arm and is matched as a momentary switch.
                        PresentationType type = targetType switch
                        {
                            "lock" => PresentationType.Lock,
                            "switch" => PresentationType.BistableSwitch,
                            _ => PresentationType.MomentarySwitch
                        };

                        // Only the first component with this task name and presentation type
                        // receives the action.
                        LogicComponent component = LogicComponentManager.Instance.GetLogicComponentsByTaskName(taskName.ToString(), type).FirstOrDefault();

                        if (component != null)
                        {
                            // The action is presented as coming from VisualTaskManager and carries
                            // every parsed attribute.
                            DispatchableAction da = new DispatchableAction("VisualTaskManager", action, attributes);

                            component.HandleTaskAction(da, null);
                        }
                        else
                        {
                            LogicLogger.LogError("MQTT Handler", $"Target not found. Topic: {topic}, Target: {taskName}");
                        }
                    }
                    else
                    {
                        LogicLogger.LogError("MQTT Handler", $"Target not found. Topic: {topic}, Target: {taskName}");
                    }
                }
                else
                {
                    // Every other target type is treated as a device command: the function must
                    // name a CommandType, and the command goes to the topic's target id with the
                    // parsed attributes.
                    if (!Enum.TryParse(NormalizeFunctionName(function), true, out CommandType type))
                    {
                        LogicLogger.LogError("MQTT Handler", "Unknown command in topic. Topic: " + topic);
                        return;
                    }

                    DispatchableCommand dc = new DispatchableCommand(targetId, type, attributes);

                    CommandDispatcher.Instance.DispatchCommand(dc);
                }
            }
            catch (Exception exception)
            {
                LogicLogger.LogError("MQTT Handler", "Exception in parsing command. Topic: " + topic + ", Message: " + exception.Message);
            }
        }

        /// <summary>
        /// Maps lower-case topic verbs to enum member names; anything else passes through unchanged
        /// and relies on the case-insensitive parse, e.g. "pulsetrain" becomes "RepeatingPulse".
        /// </summary>
        private static string NormalizeFunctionName(string func) =>
            func switch
            {
                "pulsetrain" => "RepeatingPulse",
                "launchoperation" => "TaskActionLaunch",
                "canceloperation" => "TaskActionCancel",
                "lock" => "TaskActionLock",
                "unlock" => "TaskActionUnlock",
                "on" => "TaskActionOn",
                "off" => "TaskActionOff",
                _ => func
            };

        /// <summary>
        /// Returns an empty dictionary for a null or blank payload. It returns null if the text is
        /// not a JSON object, fails to parse, or has any property that cannot be converted, so one
        /// bad property rejects the whole payload. A repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, object> ParseAttributes(string payload)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(payload))
            {
                return result;
            }

            payload = payload.Trim();

            if (!payload.StartsWith('{'))
            {
                Serilog.Log.Error("Invalid JSON payload ignored: {Payload}", payload);
                return null;
            }

            JsonElement root;
            try
            {
                root = JsonSerializer.Deserialize<JsonElement>(payload);
            }
            catch
            {
                Serilog.Log.Error("Invalid JSON payload ignored: {Payload}", payload);
                return null;
            }

            foreach (var prop in root.EnumerateObject())
            {
                string key = NormalizeAttributeKey(prop.Name);

                // Keys unknown to ConvertToExpectedType return null, so an unrecognised property
                // also rejects the payload.
                object value = ConvertToExpectedType(key, prop.Value);

                if (value != null)
                {
                    result[key] = value;
                }
                else
                {
                    Serilog.Log.Error("Cannot convert payload attribute from mqtt. Key: {Key}, Value: {Value}", key, prop.Value);
                    return null;
                }
            }

            return result;
        }

        /// <summary>
        /// Maps the camelCase JSON names to the PascalCase keys that ConvertToExpectedType compares
        /// case-sensitively. A key already written in that PascalCase form also passes, but other
        /// spellings such as "DURATION" fall through unchanged and are later rejected.
        /// </summary>
        private static string NormalizeAttributeKey(string jsonKey) =>
            jsonKey switch
            {
                "duration" => "Duration",
                "duration2" => "Duration2",
                "repeatCount" => "RepeatCount",
                "intensity" => "Intensity",
                "temperature" => "Temperature",
                "color" => "Color",
                "mediaFile" => "MediaFile",
                "patternFile" => "PatternFile",
                "speedFactor" => "SpeedFactor",
                "text" => "Text",
                "scene" => "Scene",
                "param" => "Param",
                "volume" => "Volume",
                "level" => "Level",
                "position" => "Position",
                "loop" => "Loop",
                "audioPlayerChannel" => "AudioPlayerChannel",
                "value" => "Value",
                "taskName" => "TaskName",
                _ => jsonKey
            };

        /// <summary>
        /// Converts a value by key and returns null for a wrong JSON kind, an unknown key or any
        /// thrown exception.
        /// </summary>
        private static object ConvertToExpectedType(string key, JsonElement element)
        {
            try
            {
                // Only whole numbers fitting in Int32 are accepted; 3.5 or "3" give null.
                if (key == "Value" || key == "RepeatCount")
                {
                    return element.TryGetInt32(out int i)
                        ? i
                        : null;
                }

                // Uses the last six hex digits and forces alpha to 255: "#FF8000" gives r 255, g
                // 128, b 0, and "#80FF8000" drops its leading "80". Non-hex characters make
                // int.Parse throw, which is caught below.
                if (key == "Color")
                {
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        string hex = element.GetString().TrimStart('#');

                        if (hex.Length < 6)
                        {
                            return null;
                        }

                        string rgb = hex[^6..];

                        int r = int.Parse(rgb[..2], NumberStyles.HexNumber);
                        int g = int.Parse(rgb.Substring(2, 2), NumberStyles.HexNumber);
                        int b = int.Parse(rgb.Substring(4, 2), NumberStyles.HexNumber);

                        return Color.FromArgb(255, r, g, b);
                    }
                    else
                    {
                        return null;
                    }
                }

                if (key == "MediaFile" || key == "PatternFile" || key == "AudioPlayerChannel" 
                    || key == "Text" || key == "Scene" || key == "Param" || key == "TaskName")
                {
                    // GetString throws for non-string kinds, which is caught; JSON null yields
                    // null and so is rejected.
                    return element.GetString();
                }

                if (key == "Duration" || key == "Duration2")
                {
                    // Durations arrive in milliseconds: 1500 becomes 1.5 seconds.
                    return element.TryGetDouble(out double ms)
                        ? TimeSpan.FromMilliseconds(ms)
                        : null;
                }

                if (key == "Intensity" || key == "Temperature" || key == "Volume" || key == "Level")
                {
                    // Percent values become fractions without clamping: 75 becomes 0.75, and 150
                    // becomes 1.5.
                    return element.TryGetDouble(out double pct)
                        ? pct / 100.0
                        : null;
                }

                if (key == "Position")
                {
                    // Position arrives in seconds, unlike Duration.
                    return element.TryGetDouble(out double seconds)
                        ? TimeSpan.FromSeconds(seconds)
                        : null;
                }

                if (key == "SpeedFactor")
                {
                    // Limited to the range 0.5 to 2.0: 3 becomes 2.0 and 0.2 becomes 0.5.
                    return element.TryGetDouble(out double speedFactor)
                        ? Math.Clamp(speedFactor, 0.5, 2.0)
                        : null;
                }

                if (key == "Loop")
                {
                    // Only JSON true or false is accepted; "true" as a string or 1 gives null.
                    return (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
                        ? element.GetBoolean()
                        : null;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Exception in attribute conversion from mqtt. Key: {Key}", key);
            }

            // Reached for unknown keys and after a caught exception.
            return null;
        }
    }
}
