/*
 * Keeps an in-memory table of named controller values, keyed by object id, and publishes their
 * changes. Init supplies the event notifier. Start builds the table from the resource
 * configuration plus fixed game-host, hint and System entries, then subscribes to the command
 * dispatcher; Stop unsubscribes and empties it. Setters change an entry while holding a lock on
 * the dictionary, then, after releasing it, queue a ValueChanged action for watchable types and
 * send a status through the notifier. A cRequestAllValues command replays every non-null value
 * with the command's connection id.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Serilog;

namespace Calvavio.ErcControl
{
    public class DataPointManager : ICommandSubscriber, IDataPointManager
    {
        /// <summary>
        /// Keyed by object id with the default case-sensitive comparer; the methods below lock on
        /// this dictionary before reading or writing it.
        /// </summary>
        private readonly Dictionary<string, DataPoint> _dataPoints = [];
        private IEventNotifier? _eventNotifier;
        private static DataPointManager? _instance;

        private DataPointManager()
        { }

        /// <summary>
        /// Created lazily on first access; the constructor is private, so this property is the only
        /// way to obtain an instance.
        /// </summary>
        public static DataPointManager Instance => _instance ??= new DataPointManager();
        /// <summary>
        /// A live view of the dictionary, not a copy; enumerating it while another thread adds or
        /// clears entries throws, so callers hold the lock as GetWatchableDataPointIds does.
        /// </summary>
        internal IEnumerable<DataPoint> DataPoints => _dataPoints.Values;

        #region ICommandSubscriber Members
        public string Id => nameof(DataPointManager);
        #endregion

        /// <summary>
        /// Must run before Start or any setter, because NotifyValue dereferences the notifier with
        /// the null-forgiving operator and would throw a NullReferenceException.
        /// </summary>
        public void Init(IEventNotifier eventNotifier)
        {
            _eventNotifier = eventNotifier;
        }

        /// <summary>
        /// Expects an empty table, as left by construction or Stop; entries already present stay,
        /// and the new ones with the same ids are logged as duplicates.
        /// </summary>
        public void Start(ResourceConfiguration resourceConfiguration)
        {
            Log.Information("Start DataPointManager");

            var dataPoints = new List<DataPoint>();
            // Ids of DMX groups, matched ignoring case, used below to drop plain lights that share
            // a group's id.
            var dmxGroupObjectIds = (resourceConfiguration.DmxGroups ?? Array.Empty<CfgDmxGroup>())
                .Where(static group => group is not null && !string.IsNullOrWhiteSpace(group.EffectiveObjectId))
                .Select(static group => group.EffectiveObjectId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Devices and their nodes start as Disconnected; the other configured objects get no
            // initial value.
            dataPoints.AddRange(resourceConfiguration.Devices.Select(o => new DataPoint(o.Id, ResourceType.Device) { Value = DeviceConnectionState.Disconnected }));
            // Node ids join device and node names, e.g. device "d1" with node "n1" gives "d1.n1".
            dataPoints.AddRange(resourceConfiguration.Devices.SelectMany(d => d.Nodes.Select(n => d.Id + "." + n.Name)).Select(o => new DataPoint(o, ResourceType.DeviceNode) { Value = DeviceConnectionState.Disconnected }));
            // Modbus devices use the same naming and type as nodes, so a Modbus device and a node
            // with equal names on one device produce one id and the second is rejected below.
            dataPoints.AddRange(resourceConfiguration.Devices.SelectMany(d => d.ModbusDevices.Select(device => d.Id + "." + device.Name)).Select(o => new DataPoint(o, ResourceType.DeviceNode) { Value = DeviceConnectionState.Disconnected }));
            // These entries have a null Value, so NotifyValue and DispatchValue skip them until a
            // setter stores something.
            dataPoints.AddRange(resourceConfiguration.Inputs.Select(o => new DataPoint(o.Id, ResourceType.Input)));
            dataPoints.AddRange(resourceConfiguration.TextInputs.Select(o => new DataPoint(o.Id, ResourceType.TextInput)));
            dataPoints.AddRange(resourceConfiguration.Outputs.Select(o => new DataPoint(o.Id, ResourceType.Output)));
            dataPoints.AddRange(resourceConfiguration.Sensors.Select(o => new DataPoint(o.Id, ResourceType.Sensor)));
            dataPoints.AddRange(resourceConfiguration.Actuators.Select(o => new DataPoint(o.Id, ResourceType.Actuator)));
            dataPoints.AddRange(resourceConfiguration.ExternalObjects.Select(o => new DataPoint(o.Id, ResourceType.SmartObject)));
            dataPoints.AddRange(resourceConfiguration.InternalObjects.Select(o => new DataPoint(o.Id, ResourceType.InternalObject)));
            // A light whose id matches a DMX group id, ignoring case, is kept only if it has a
            // DeviceId or a nonzero ChannelId; e.g. group "lamp" removes light "Lamp" with no
            // device and channel 0, so the group entry below holds the id.
            dataPoints.AddRange(resourceConfiguration.Lights
                .Where(light => !dmxGroupObjectIds.Contains(light.Id) || !string.IsNullOrWhiteSpace(light.DeviceId) || light.ChannelId != 0)
                .Select(o => new DataPoint(o.Id, ResourceType.Light)));
            // Groups with an invalid light type add no entry, yet their ids are still in the set
            // above, so a bare light with the same id gets no entry either.
            dataPoints.AddRange((resourceConfiguration.DmxGroups ?? Array.Empty<CfgDmxGroup>())
                .Where(static group => group is not null && !string.IsNullOrWhiteSpace(group.EffectiveObjectId) && DmxGroupCompatibility.IsValidGroupType(group.LightType))
                .Select(static group => new DataPoint(group.EffectiveObjectId, ResourceType.Light)));
            dataPoints.AddRange(resourceConfiguration.Rfids.Select(o => new DataPoint(o.Id, ResourceType.RfidReader)));

            // Auxiliary Objects
            dataPoints.Add(new DataPoint("GameHostAlert", ResourceType.GameHost));
            dataPoints.Add(new DataPoint("GameHostAlertText", ResourceType.GameHost));
            dataPoints.Add(new DataPoint("GameHostAlertLevel", ResourceType.GameHost));
            dataPoints.Add(new DataPoint("Hint", ResourceType.Hint));
            dataPoints.Add(new DataPoint("HintText", ResourceType.Hint));

            // Game
            dataPoints.Add(new DataPoint("System.GameState", ResourceType.System) { Value = GameState.Unknown.ToString() });
            dataPoints.Add(new DataPoint("System.IsFinishedSuccess", ResourceType.System) { Value = false });
            dataPoints.Add(new DataPoint("System.IsFinishedFailed", ResourceType.System) { Value = false });
            dataPoints.Add(new DataPoint("System.Language", ResourceType.System) { Value = "Default" });
            // Only these three counters get the one-minute interval log policy; the other System
            // entries keep the default.
            dataPoints.Add(new DataPoint("System.RemainingSeconds", ResourceType.System) { Value = 0, LogPolicy = DataPointLogPolicy.Interval(TimeSpan.FromMinutes(1)) });
            dataPoints.Add(new DataPoint("System.GameElapsedSeconds", ResourceType.System) { Value = 0, LogPolicy = DataPointLogPolicy.Interval(TimeSpan.FromMinutes(1)) });
            dataPoints.Add(new DataPoint("System.WallElapsedSeconds", ResourceType.System) { Value = 0, LogPolicy = DataPointLogPolicy.Interval(TimeSpan.FromMinutes(1)) });
            dataPoints.Add(new DataPoint("System.TotalGameSeconds", ResourceType.System) { Value = 0 });
            dataPoints.Add(new DataPoint("System.CorrectionSeconds", ResourceType.System) { Value = 0 });
            dataPoints.Add(new DataPoint("System.TimeRunning", ResourceType.System) { Value = false });
            dataPoints.Add(new DataPoint("System.IsPaused", ResourceType.System) { Value = false });
            dataPoints.Add(new DataPoint("System.CompletionPercentage", ResourceType.System) { Value = 0.0 });
            dataPoints.Add(new DataPoint("System.SkillLevel", ResourceType.System) { Value = "Normal" });
            dataPoints.Add(new DataPoint("System.TeamCount", ResourceType.System) { Value = 0 });
            dataPoints.Add(new DataPoint("System.TeamInfo", ResourceType.System) { Value = "" });

            // Dictionary.Add throws on a repeated id; the catch logs it and keeps the first entry,
            // so list order decides which object wins.
            lock (_dataPoints)
            {
                foreach (var dataPoint in dataPoints)
                {
                    try
                    {
                        _dataPoints.Add(dataPoint.Id, dataPoint);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception adding DataPoint. ObjectId: {ObjectId}, Exception: {Exception}", dataPoint.Id, ex.Message);
                    }
                }
            }

            // Subscribing last means no command reaches HandleCommand before the table is filled.
            CommandDispatcher.Instance.Subscribe(Id, this);
        }

        public void Stop()
        {
            Log.Information("Stop DataPointManager");
            // Unsubscribing before clearing stops replay requests from arriving while the table is
            // emptied.
            CommandDispatcher.Instance.Unsubscribe(Id, this);

            lock (_dataPoints)
            {
                _dataPoints.Clear();
            }
        }

        public void HandleCommand(DispatchableCommand command)
        {
            // Every other command type is ignored.
            if (command.CommandType == CommandType.cRequestAllValues)
            {
                var dataPoints = Array.Empty<DataPoint>();

                lock (_dataPoints)
                {
                    // Copying under the lock lets the notifier calls below run without holding it.
                    dataPoints = _dataPoints.Values.ToArray(); // Copy data
                }

                string? connectionId;
                // The boolean result is ignored; whatever the out variable holds is passed to each
                // notification.
                command.TryGetAttribute<string>(BuiltInAttributeKeys.ConnectionId, out connectionId);
                foreach (var dataPoint in dataPoints)
                {
                    NotifyValue(dataPoint, connectionId);
                }
            }
        }

        public void SetDataPointValue(string objectId, object value)
        {
            SetDataPointValue(objectId, value, false);
        }

        public void SetDataPointValue(string objectId, object value, bool immediateValueLog)
        {
            SetDataPointValue(objectId, value, immediateValueLog, false);
        }

        /// <summary>
        /// A change is detected with Equals on the stored object, so boxed types matter: int 0
        /// stored and int 0 set is no change, but double 0.0 set over int 0 counts as one. A null
        /// stored value always counts as a change.
        /// </summary>
        public void SetDataPointValue(string objectId, object value, bool immediateValueLog, bool suppressValueLog)
        {
            DataPoint? dataPoint = null;

            lock (_dataPoints)
            {
                // An unknown id is ignored silently, with no log and no notification.
                if (_dataPoints.TryGetValue(objectId, out var current))
                {
                    if (current.Value == null || !current.Value.Equals(value))
                    {
                        current.Value = value;
                        _dataPoints[objectId] = current;
                        dataPoint = current;
                    }
                }
            }

            // Runs after the lock is released, and only when the value actually changed.
            if (dataPoint != null)
            {
                DispatchValue(dataPoint.Value, immediateValueLog, suppressValueLog);
                NotifyValue(dataPoint.Value);
            }
        }

        /// <summary>
        /// Replaces the pulse on an entry and notifies; an unknown id is ignored.
        /// </summary>
        public void SetOutputPulse(string objectId, DtoOutputPulse? pulse)
        {
            DataPoint dataPoint;

            lock (_dataPoints)
            {
                if (!_dataPoints.TryGetValue(objectId, out dataPoint))
                {
                    return;
                }

                // Only the null-to-null case is skipped; any other assignment, including setting
                // an equal pulse again, is stored and notified.
                if (dataPoint.OutputPulse is null && pulse is null)
                {
                    return;
                }

                dataPoint.OutputPulse = pulse;
                _dataPoints[objectId] = dataPoint;
            }

            // NotifyValue sends nothing while the entry's Value is null, so a pulse on an output
            // that has never had a value is stored but not reported.
            NotifyValue(dataPoint);
        }

        /// <summary>
        /// Returns the stored instance, not a copy, or null for an unknown id.
        /// </summary>
        public DataPoint? GetDataPoint(string objectId)
        {
            lock (_dataPoints)
            {
                if (_dataPoints.TryGetValue(objectId, out var current))
                {
                    return current;
                }
            }

            return null;
        }

        public string[] GetWatchableDataPointIds()
        {
            lock (_dataPoints)
            {
                return DataPoints.Where(IsWatchableDataPoint)
                    .Select(static dp => dp.Id)
                    .ToArray();
            }
        }

        /// <summary>
        /// Lights, actuators, smart objects, game host and hint entries are not watchable, so they
        /// raise no ValueChanged actions and are left out of GetWatchableDataPointIds.
        /// </summary>
        private static bool IsWatchableDataPoint(DataPoint dp)
        {
            return dp.ResourceType == ResourceType.Input
                   || dp.ResourceType == ResourceType.TextInput
                   || dp.ResourceType == ResourceType.RfidReader
                   || dp.ResourceType == ResourceType.Sensor
                   || dp.ResourceType == ResourceType.Output
                   || dp.ResourceType == ResourceType.InternalObject
                   || dp.ResourceType == ResourceType.Device
                   || dp.ResourceType == ResourceType.DeviceNode
                   || dp.ResourceType == ResourceType.System;
        }

        /// <summary>
        /// A null connectionId is used for ordinary changes; HandleCommand passes the requester's
        /// id. Entries with a null Value are skipped.
        /// </summary>
        private void NotifyValue(DataPoint dataPoint, string? connectionId = null)
        {
            if (dataPoint.Value != null)
            {
                string? value = TypeHelper.ToStringAndType(dataPoint.Value, out var dataType);
                _eventNotifier!.NotifyDataPoint(new DtoDataPointStatus
                {
                    ObjectId = dataPoint.Id,
                    ResourceType = dataPoint.ResourceType,
                    Value = value,
                    DataType = dataType,
                    OutputPulse = dataPoint.OutputPulse
                }, connectionId);
            }
        }

        /// <summary>
        /// Does nothing when the value is null, when the action dispatcher is not running, or when
        /// the type is not watchable; the two flags only add their attributes when true.
        /// </summary>
        private static void DispatchValue(DataPoint dataPoint, bool immediateValueLog = false, bool suppressValueLog = false)
        {
            if (dataPoint.Value != null && ActionDispatcher.Instance.Running)
            {
                if (IsWatchableDataPoint(dataPoint))
                {
                    // The source comes from EventSourceContext.Current when set, otherwise from
                    // the type; e.g. an Output "o1" gives "Device feedback: o1", and System,
                    // Device and DeviceNode entries give "Core".
                    var action = new DispatchableAction(dataPoint.Id, ActionType.ValueChanged) // Create generic action for all watchable objects
                    {
                        Source = EventSourceContext.Current ?? dataPoint.ResourceType switch
                        {
                            ResourceType.Input or ResourceType.TextInput or ResourceType.RfidReader or ResourceType.Sensor => "Input: " + dataPoint.Id,
                            ResourceType.Output => "Device feedback: " + dataPoint.Id,
                            ResourceType.InternalObject => "Logic",
                            _ => "Core"
                        }
                    };
                    action.AddAttribute(BuiltInAttributeKeys.Value, dataPoint);
                    if (immediateValueLog)
                    {
                        action.AddAttribute(BuiltInAttributeKeys.ImmediateValueLog, true);
                    }
                    if (suppressValueLog)
                    {
                        action.AddAttribute(BuiltInAttributeKeys.SuppressValueLog, true);
                    }

                    ActionDispatcher.Instance.EnqueueAction(action);
                }
            }
        }

        /// <summary>
        /// Re-queues a ValueChanged action for every watchable entry with a value, using default
        /// log flags; the table is copied first so dispatching runs outside the lock.
        /// </summary>
        public void DispatchAll()
        {
            DataPoint[] dataPoints;

            lock (_dataPoints)
            {
                dataPoints = _dataPoints.Values.ToArray(); // Copy data
            }

            foreach (var dataPoint in dataPoints)
            {
                DispatchValue(dataPoint);
            }
        }
    }
}
