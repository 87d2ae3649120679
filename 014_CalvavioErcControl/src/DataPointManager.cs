using Calvavio.CommandInterface.Security;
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
        private readonly Dictionary<string, DataPoint> _dataPoints = [];
        private IEventNotifier? _eventNotifier;
        private static DataPointManager? _instance;

        private DataPointManager()
        { }

        public static DataPointManager Instance => _instance ??= new DataPointManager();
        internal IEnumerable<DataPoint> DataPoints => _dataPoints.Values;

        #region ICommandSubscriber Members
        public string Id => nameof(DataPointManager);
        #endregion

        public void Init(IEventNotifier eventNotifier)
        {
            _eventNotifier = eventNotifier;
        }

        public void Start(ResourceConfiguration resourceConfiguration)
        {
            Log.Information("Start DataPointManager");

            var dataPoints = new List<DataPoint>();
            var dmxGroupObjectIds = (resourceConfiguration.DmxGroups ?? Array.Empty<CfgDmxGroup>())
                .Where(static group => group is not null && !string.IsNullOrWhiteSpace(group.EffectiveObjectId))
                .Select(static group => group.EffectiveObjectId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            dataPoints.AddRange(resourceConfiguration.Devices.Select(o => new DataPoint(o.Id, ResourceType.eDevice) { Value = DeviceConnectionState.Disconnected }));
            dataPoints.AddRange(resourceConfiguration.Devices.SelectMany(d => d.Nodes.Select(n => d.Id + "." + n.Name)).Select(o => new DataPoint(o, ResourceType.eDeviceNode) { Value = DeviceConnectionState.Disconnected }));
            dataPoints.AddRange(resourceConfiguration.Devices.SelectMany(d => d.ModbusDevices.Select(device => d.Id + "." + device.Name)).Select(o => new DataPoint(o, ResourceType.eDeviceNode) { Value = DeviceConnectionState.Disconnected }));
            dataPoints.AddRange(resourceConfiguration.Inputs.Select(o => new DataPoint(o.Id, ResourceType.eInput)));
            dataPoints.AddRange(resourceConfiguration.TextInputs.Select(o => new DataPoint(o.Id, ResourceType.eTextInput)));
            dataPoints.AddRange(resourceConfiguration.Outputs.Select(o => new DataPoint(o.Id, ResourceType.eDeviceOutput)));
            dataPoints.AddRange(resourceConfiguration.Sensors.Select(o => new DataPoint(o.Id, ResourceType.eSensor)));
            dataPoints.AddRange(resourceConfiguration.Actuators.Select(o => new DataPoint(o.Id, ResourceType.eActuator)));
            dataPoints.AddRange(resourceConfiguration.ExternalObjects.Select(o => new DataPoint(o.Id, ResourceType.eExternal)));
            dataPoints.AddRange(resourceConfiguration.InternalObjects.Select(o => new DataPoint(o.Id, ResourceType.eInternal)));
            dataPoints.AddRange(resourceConfiguration.Lights
                .Where(light => !dmxGroupObjectIds.Contains(light.Id) || !string.IsNullOrWhiteSpace(light.DeviceId) || light.ChannelId != 0)
                .Select(o => new DataPoint(o.Id, ResourceType.eLight)));
            dataPoints.AddRange((resourceConfiguration.DmxGroups ?? Array.Empty<CfgDmxGroup>())
                .Where(static group => group is not null && !string.IsNullOrWhiteSpace(group.EffectiveObjectId) && DmxGroupCompatibility.IsValidGroupType(group.LightType))
                .Select(static group => new DataPoint(group.EffectiveObjectId, ResourceType.eLight)));
            dataPoints.AddRange(resourceConfiguration.Rfids.Select(o => new DataPoint(o.Id, ResourceType.eRfidReader)));

            // Auxiliary Objects
            dataPoints.Add(new DataPoint("GameHostAlert", ResourceType.eAuxiliaryObject));
            dataPoints.Add(new DataPoint("GameHostAlertText", ResourceType.eAuxiliaryObject));
            dataPoints.Add(new DataPoint("GameHostAlertLevel", ResourceType.eAuxiliaryObject));
            dataPoints.Add(new DataPoint("Hint", ResourceType.eHint));
            dataPoints.Add(new DataPoint("HintText", ResourceType.eHint));

            // Game
            dataPoints.Add(new DataPoint("System.GameState", ResourceType.eGame) { Value = GameState.Default.ToString() });
            dataPoints.Add(new DataPoint("System.IsFinishedSuccess", ResourceType.eGame) { Value = false });
            dataPoints.Add(new DataPoint("System.IsFinishedFailed", ResourceType.eGame) { Value = false });
            dataPoints.Add(new DataPoint("System.Language", ResourceType.eGame) { Value = "Default" });
            dataPoints.Add(new DataPoint("System.RemainingSeconds", ResourceType.eGame) { Value = 0, LogPolicy = DataPointLogPolicy.Interval(TimeSpan.FromMinutes(1)) });
            dataPoints.Add(new DataPoint("System.GameElapsedSeconds", ResourceType.eGame) { Value = 0, LogPolicy = DataPointLogPolicy.Interval(TimeSpan.FromMinutes(1)) });
            dataPoints.Add(new DataPoint("System.WallElapsedSeconds", ResourceType.eGame) { Value = 0, LogPolicy = DataPointLogPolicy.Interval(TimeSpan.FromMinutes(1)) });
            dataPoints.Add(new DataPoint("System.TotalGameSeconds", ResourceType.eGame) { Value = 0 });
            dataPoints.Add(new DataPoint("System.CorrectionSeconds", ResourceType.eGame) { Value = 0 });
            dataPoints.Add(new DataPoint("System.TimeRunning", ResourceType.eGame) { Value = false });
            dataPoints.Add(new DataPoint("System.IsPaused", ResourceType.eGame) { Value = false });
            dataPoints.Add(new DataPoint("System.CompletionPercentage", ResourceType.eGame) { Value = 0.0 });
            dataPoints.Add(new DataPoint("System.SkillLevel", ResourceType.eGame) { Value = "Normal" });
            dataPoints.Add(new DataPoint("System.TeamCount", ResourceType.eGame) { Value = 0 });
            dataPoints.Add(new DataPoint("System.TeamInfo", ResourceType.eGame) { Value = "" });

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

            CommandDispatcher.Instance.Subscribe(Id, this);
        }

        public void Stop()
        {
            Log.Information("Stop DataPointManager");
            CommandDispatcher.Instance.Unsubscribe(Id, this);

            lock (_dataPoints)
            {
                _dataPoints.Clear();
            }
        }

        public void HandleCommand(DispatchableCommand command)
        {
            if (command.CommandType == CommandType.cRequestAllValues)
            {
                var dataPoints = Array.Empty<DataPoint>();

                lock (_dataPoints)
                {
                    dataPoints = _dataPoints.Values.ToArray(); // Copy data
                }

                string? connectionId;
                command.TryGetAttribute<string>(SecurityAttributes.ConnectionId, out connectionId);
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

        public void SetDataPointValue(string objectId, object value, bool immediateValueLog, bool suppressValueLog)
        {
            DataPoint? dataPoint = null;

            lock (_dataPoints)
            {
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

            if (dataPoint != null)
            {
                DispatchValue(dataPoint.Value, immediateValueLog, suppressValueLog);
                NotifyValue(dataPoint.Value);
            }
        }

        public void SetOutputPulse(string objectId, DtoOutputPulse? pulse)
        {
            DataPoint dataPoint;

            lock (_dataPoints)
            {
                if (!_dataPoints.TryGetValue(objectId, out dataPoint))
                {
                    return;
                }

                if (dataPoint.OutputPulse is null && pulse is null)
                {
                    return;
                }

                dataPoint.OutputPulse = pulse;
                _dataPoints[objectId] = dataPoint;
            }

            NotifyValue(dataPoint);
        }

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

        private static bool IsWatchableDataPoint(DataPoint dp)
        {
            return dp.ResourceType == ResourceType.eInput
                   || dp.ResourceType == ResourceType.eTextInput
                   || dp.ResourceType == ResourceType.eRfidReader
                   || dp.ResourceType == ResourceType.eSensor
                   || dp.ResourceType == ResourceType.eDeviceOutput
                   || dp.ResourceType == ResourceType.eInternal
                   || dp.ResourceType == ResourceType.eDevice
                   || dp.ResourceType == ResourceType.eDeviceNode
                   || dp.ResourceType == ResourceType.eGame;
        }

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

        private static void DispatchValue(DataPoint dataPoint, bool immediateValueLog = false, bool suppressValueLog = false)
        {
            if (dataPoint.Value != null && ActionDispatcher.Instance.Running)
            {
                if (IsWatchableDataPoint(dataPoint))
                {
                    var action = new DispatchableAction(dataPoint.Id, ActionType.eValueChanged) // Create generic action for all watchable objects
                    {
                        Source = EventSourceContext.Current ?? dataPoint.ResourceType switch
                        {
                            ResourceType.eInput or ResourceType.eTextInput or ResourceType.eRfidReader or ResourceType.eSensor => "Input: " + dataPoint.Id,
                            ResourceType.eDeviceOutput => "Device feedback: " + dataPoint.Id,
                            ResourceType.eInternal => "Logic",
                            _ => "Core"
                        }
                    };
                    action.AddAttribute(AttributeNames.Value, dataPoint);
                    if (immediateValueLog)
                    {
                        action.AddAttribute(AttributeNames.ImmediateValueLog, true);
                    }
                    if (suppressValueLog)
                    {
                        action.AddAttribute(AttributeNames.SuppressValueLog, true);
                    }

                    ActionDispatcher.Instance.EnqueueAction(action);
                }
            }
        }

        public void DispatchAll()
        {
            foreach (var dataPoint in _dataPoints)
            {
                DispatchValue(dataPoint.Value);
            }
        }
    }
}
