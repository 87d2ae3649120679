/*
 * Turns message-bus commands into device commands or task actions. It receives dispatcher actions
 * addressed to its own Id, which carry a topic and a payload. The topic must look like
 * erc/cmd/object/id/function. The JSON payload is converted into typed attributes, and the message
 * is then handled in one of three ways: a system state republish, a task action delivered straight
 * to a logic component, or a DispatchableCommand sent through CommandDispatcher. LogicMaster
 * subscribes it only for non-game projects, at the lowest priority, and every failure is logged
 * rather than thrown.
 */
using Serilog;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.Lighting;
using Calvavio.ErcBasics.Types;
using System.Text.Json;

namespace Calvavio.ErcLogics
{
    internal class MqttMessageHandler : IActionSubscriber
    {
        private static MqttMessageHandler? instance = null;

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

        /// <summary>
        /// Also serves as the ObjectId filter in HandleAction.
        /// </summary>
        public string Id => "MqttMessageHandler";

        public SubscriberPriority Priority => SubscriberPriority.Lowest;

        public void Start()
        {
            ActionDispatcher.Instance.Subscribe(Id, this);
        }

        public void Stop()
        {
            ActionDispatcher.Instance.Unsubscribe(Id, this);
        }

        /// <summary>
        /// Other actions are ignored. Missing attributes arrive as null. An empty payload parses as
        /// no attributes, while a null topic throws inside Handle's try block and is logged there.
        /// </summary>
        public void HandleAction(DispatchableAction action)
        {
            if (action.ObjectId == Id)
            {
                action.TryGetAttribute<string>("MqttTopic", out string? topic);
                action.TryGetAttribute<string>("MqttPayload", out string? payload);
                Handle(topic!, payload!);
            }
        }

        private static void Handle(string t, string pl)
        {
            try
            {
                // Example: "erc/cmd/light/L1/on" gives object "light", id "L1" and function "on".
                // The first two segments are compared without regard to case, and segments beyond
                // the fifth are ignored.
                string[] parts = t.Split('/');
                if (parts.Length < 5 || !parts[0].Equals("erc", StringComparison.OrdinalIgnoreCase) || !parts[1].Equals("cmd", StringComparison.OrdinalIgnoreCase))
                {
                    LogicLogger.LogError("MQTT Handler", "Invalid topic received. Topic: " + t);
                    return;
                }

                // Object and function are lowercased for the comparisons below. The id keeps its
                // case because it names the target.
                string obj = parts[2].ToLowerInvariant();
                string id = parts[3];
                string func = parts[4].ToLowerInvariant();

                // Null means the payload was rejected. An empty dictionary means there was no
                // payload.
                Dictionary<string, object>? attr = ParseAttributes(pl);
                if (attr == null)
                {
                    LogicLogger.LogError("MQTT Handler", "Invalid payload in topic. Topic: " + t + ", Payload: " + pl.Replace('\n', ' '));
                    return;
                }

                if (attr.Count > 0)
                {
                    LogicLogger.LogGameInfo("MQTT Handler", "Topic received. Topic: " + t + ", Payload: " + pl.Replace('\n', ' '));
                }
                else
                {
                    LogicLogger.LogGameInfo("MQTT Handler", "Topic received. Topic: " + t);
                }

                // For the system object only "requeststate" acts, republishing every stored value.
                // Any other function is dropped without a log entry.
                if (obj == "system")
                {
                    if (func == "requeststate")
                    {
                        ActualValueStore.Instance.PublishAllValues();
                    }

                    return;
                }

                // These objects become task actions. For example, "unlock" maps to
                // TaskActionUnlock, and names are parsed as ActionType without regard to case.
                if (obj == "lock" || obj == "trigger" || obj == "switch")
                {
                    if (!Enum.TryParse(NormalizeFunctionName(func), true, out ActionType actionType))
                    {
                        LogicLogger.LogError("MQTT Handler", "Unknown command in topic. Topic: " + t);
                        return;
                    }

                    // TaskName is required. The first component with that name and presentation
                    // type wins, and any object other than lock or switch counts as a trigger.
                    if (attr.TryGetValue("TaskName", out object? value))
                    {
                        PresentationType taskType = obj switch { "lock" => PresentationType.Lock, "switch" => PresentationType.Switch, _ => PresentationType.Trigger };
                        LogicComponent? target = LogicComponentManager.Instance.GetLogicComponentsByTaskName(value.ToString()!, taskType).FirstOrDefault();
                        if (target != null)
                        {
                            // Delivered directly to the component rather than through the
                            // dispatcher, with "VisualTaskManager" as the source and the parsed
                            // attributes attached.
                            DispatchableAction a = new("VisualTaskManager", actionType, attr);
                            target.HandleTaskAction(a);
                        }
                        else
                        {
                            LogicLogger.LogError("MQTT Handler", $"Target not found. Topic: {t}, Target: {value}");
                        }
                    }
                    else
                    {
                        // Here value is null, so the log shows an empty target.
                        LogicLogger.LogError("MQTT Handler", $"Target not found. Topic: {t}, Target: {value}");
                    }

                    return;
                }

                // All other objects become commands. The object segment plays no further part, and
                // the id becomes the command's target object id.
                if (!Enum.TryParse(NormalizeFunctionName(func), true, out CommandType commandType))
                {
                    LogicLogger.LogError("MQTT Handler", "Unknown command in topic. Topic: " + t);
                    return;
                }

                DispatchableCommand command = new(id, commandType, attr);
                CommandDispatcher.Instance.DispatchCommand(command);
            }
            catch (Exception ex)
            {
                LogicLogger.LogError("MQTT Handler", "Exception in parsing command. Topic: " + t + ", Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Translates short bus names to enum names, for example "pulsetrain" to "RepeatingPulse".
        /// Other names pass unchanged and are parsed case-insensitively, so
        /// "simpleaudioopenchannel" also resolves.
        /// </summary>
        private static string NormalizeFunctionName(string func)
        {
            return func switch
            {
                "pulsetrain" => "RepeatingPulse",
                "launchoperation" => "Launch",
                "canceloperation" => "Cancel",
                "lock" => "TaskActionLock",
                "unlock" => "TaskActionUnlock",
                "on" => "TaskActionOn",
                "off" => "TaskActionOff",
                _ => func
            };
        }

        /// <summary>
        /// Keys are matched without regard to case, so later keys that differ only in case
        /// overwrite earlier ones. A single attribute that cannot be converted rejects the whole
        /// payload.
        /// </summary>
        private static Dictionary<string, object>? ParseAttributes(string payload)
        {
            Dictionary<string, object> result = new(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(payload))
            {
                return result;
            }

            payload = payload.Trim();

            // Only JSON objects are accepted, so an array or a bare value returns null.
            if (!payload.StartsWith('{'))
            {
                Log.Error("Invalid JSON payload ignored: {Payload}", payload);
                return null;
            }

            JsonElement json;
            try
            {
                json = JsonSerializer.Deserialize<JsonElement>(payload)!;
            }
            catch
            {
                Log.Error("Invalid JSON payload ignored: {Payload}", payload);
                return null;
            }

            foreach (JsonProperty property in json.EnumerateObject())
            {
                string normalizedKey = NormalizeAttributeKey(property.Name);
                object? convertedValue = ConvertToExpectedType(normalizedKey, property.Value);

                if (convertedValue != null)
                {
                    result[normalizedKey] = convertedValue;
                }
                else
                {
                    Log.Error("Cannot convert payload attribute from mqtt. Key: {Key}, Value: {Value}", normalizedKey, property.Value);
                    return null;
                }
            }

            return result;
        }

        /// <summary>
        /// Matches exact camelCase spellings. Other keys pass unchanged, so "Duration" still
        /// converts, while a key with no rule in ConvertToExpectedType gets null there and rejects
        /// the payload.
        /// </summary>
        private static string NormalizeAttributeKey(string jsonKey)
        {
            // Map JSON keys to expected script attribute names
            return jsonKey switch
            {
                "duration" => nameof(ICommandAttributes.General.Duration),
                "duration2" => "Duration2",
                "repeatCount" => "RepeatCount",
                "intensity" => nameof(ICommandAttributes.Light.Intensity),
                "temperature" => nameof(ICommandAttributes.Light.Temperature),
                "color" => nameof(ICommandAttributes.Light.Color),
                "mediaFile" => nameof(ICommandAttributes.Stream.MediaFile),
                "patternFile" => nameof(ICommandAttributes.Stream.PatternFile),
                "speedFactor" => nameof(ICommandAttributes.Stream.SpeedFactor),
                "text" => nameof(ICommandAttributes.Stream.Text),
                "scene" => nameof(ICommandAttributes.LightingScene.Scene),
                "param" => nameof(ICommandAttributes.LightingScene.Param),
                "volume" => nameof(ICommandAttributes.SimpleAudio.Volume),
                "level" => nameof(ICommandAttributes.Ducking.Level),
                "position" => nameof(ICommandAttributes.SimpleAudio.Position),
                "loop" => nameof(ICommandAttributes.SimpleAudio.Loop),
                "audioPlayerChannel" => "AudioPlayerChannel",
                "value" => nameof(ICommandAttributes.RepeatingPulse.Value),
                "taskName" => "TaskName",
                _ => jsonKey
            };
        }

        /// <summary>
        /// Returns null to reject a value, and exceptions are caught and logged as rejections too.
        /// </summary>
        private static object? ConvertToExpectedType(string key, JsonElement element)
        {
            try
            {
                if (key == "Value" || key == "RepeatCount")
                {
                    return element.TryGetInt32(out int intVal) ? intVal : null;
                }
                else if (key == "Color")
                {
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        // "#FF8000" gives opaque (255, 128, 0). Fewer than six hex digits is
                        // rejected, and non-hex digits make int.Parse throw, which the catch turns
                        // into null.
                        string hex = element.GetString()!.TrimStart('#');
                        if (hex.Length < 6)
                            return null;
                        hex = hex.Substring(hex.Length - 6); // ignore alpha if present
                        int r = int.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        int g = int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        int b = int.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                        return System.Drawing.Color.FromArgb(255, r, g, b);
                    }
                    return null;
                }
                else if (key == "MediaFile" || key == "PatternFile" || key == "AudioPlayerChannel" ||
                         key == "Text" || key == "Scene" || key == "Param" || key == "TaskName")
                {
                    // Throws for a non-string element, which the catch turns into null. A JSON
                    // null also yields null, so either case rejects the payload.
                    return element.GetString();  // always string
                }
                else if (key == "Duration" || key == "Duration2")
                {
                    // Milliseconds: 1500 becomes a duration of 1.5 seconds.
                    return element.TryGetDouble(out double dVal) ? TimeSpan.FromMilliseconds(dVal) : null;
                }
                else if (key == "Intensity" || key == "Temperature" || key == "Volume"
                         || key == "Level")
                {
                    // Percent to fraction: 50 becomes 0.5. Values are not clamped.
                    return element.TryGetDouble(out double dIntens) ? dIntens / 100.0 : null;
                }
                else if (key == "Position")
                {
                    // Seconds, unlike Duration: 2.5 becomes 2.5 seconds.
                    return element.TryGetDouble(out double dVal) ? TimeSpan.FromSeconds(dVal) : null;
                }
                else if (key == "SpeedFactor")
                {
                    // Clamped to 0.5 to 2.0, so 3 becomes 2.0 and 0.1 becomes 0.5.
                    return element.TryGetDouble(out double dSpeed) ? Math.Clamp(dSpeed, 0.5, 2.0) : null;
                }
                else if (key == "Loop")
                {
                    // Only JSON true or false is accepted. Strings such as "true" and numbers are
                    // rejected.
                    return (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False) ?
                        element.GetBoolean() : null;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in attribute conversion from mqtt. Key: {Key}", key);
                return null;
            }
        }
    }
}
