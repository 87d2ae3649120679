/*
 * Keeps a singleton map of the current values of every watchable data point and keeps it up to
 * date from dispatched actions. Start fills the map from the data point manager, seeds the log
 * gate with the values already known and subscribes to each watched id. Stop clears all of this
 * and unsubscribes. HandleAction logs output pulses and commands, and stores value changes after
 * converting them through DataPointToState. It also decides through the gate whether to log each
 * change, notifies the script agent and logic component managers, and publishes to the MQTT router
 * when one is set. Lookups return null for ids that are not watched, and before Start.
 */
using System.Collections.Generic;
using System.Linq;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Serilog;

namespace Calvavio.ErcLogics
{


	/// <summary>
	/// Acts as an actual value model for all value objects and commands in the logic to observe and react on the values.
	/// </summary>
	public class ActualValueStore : IActionSubscriber
	{
		private static ActualValueStore _instance;

		internal static ActualValueStore Instance { get { return _instance ?? (_instance = new ActualValueStore()); } }

		public string Id { get { return nameof(ActualValueStore); } }
		public SubscriberPriority Priority { get { return SubscriberPriority.First; } }

		/// <summary>
		/// Records exactly the ids subscribed in Start, so that Stop can unsubscribe the same set.
		/// </summary>
		private readonly List<string> _objectIdWatchList = new List<string>();

		/// <summary>
		/// Keyed by data point id. Start replaces the whole dictionary; ToDictionary throws if two
		/// data points share an id.
		/// </summary>
		private Dictionary<string, Models.ActualValueModel> _actualValues = new Dictionary<string, Models.ActualValueModel>();
		private readonly ValueLogGate _valueLogGate = new ValueLogGate();

		private ActualValueStore() { }

		/// <summary>
		/// Start the observation by subscribing to the actions.
		/// </summary>
		public void Start()
		{
			_valueLogGate.Clear();
			var watchIds = LogicMaster.Instance.DataPointManager.GetWatchableDataPointIds();
			// Ids for which GetDataPoint returns no data point are dropped, so they get no entry
			// and no value handling.
			var dataPoints = watchIds
				.Select(id => LogicMaster.Instance.DataPointManager.GetDataPoint(id))
				.Where(dp => dp != null)
				.ToArray();
			_actualValues = dataPoints
				.Select(dp => new Models.ActualValueModel(dp!.Value.Id, dp!.Value.ResourceType, DataPointToState(dp!.Value)))
				.ToDictionary(x => x.Id);
			// Aktuelle Werte als zuletzt geloggte Werte säen.
			foreach (var dataPoint in dataPoints)
			{
				// Only points that already carry a value are seeded, so a null-valued point has no
				// previous logged value in the gate.
				if (dataPoint!.Value.Value is not null)
				{
					_valueLogGate.Seed(dataPoint.Value.Id, DataPointToState(dataPoint.Value));
				}
			}
			foreach (var value in _actualValues.Values)
			{
				Log.Debug("ActualValueStore Watching {ObjectId}, ResourceType {ResourceType}, Value {Value}", value.Id, value.ResourceType, value.Value);
			}
			_objectIdWatchList.AddRange(watchIds);
			// Add the outputs to the watch list
			_objectIdWatchList.Add("OutputActivity");

			foreach (var id in _objectIdWatchList)
			{
				ActionDispatcher.Instance.Subscribe(id, this);
			}
		}

		/// <summary>
		/// Stop all observations by unsubscribing from all watched objects.
		/// </summary>
		public void Stop()
		{
			_valueLogGate.Clear();
			_actualValues.Clear();
			foreach (var id in _objectIdWatchList)
			{
				ActionDispatcher.Instance.Unsubscribe(id, this);
			}
			_objectIdWatchList.Clear();
		}

		/// <summary>
		/// Updates only ids already present. An unknown id is ignored and never adds an entry.
		/// </summary>
		public void SetValue(string id, object value)
		{
			if(_actualValues.TryGetValue(id, out var actualValue))
			{
				actualValue.Value = value;
			}
		}

		public Models.ActualValueModel? Get(string id)
		{
			_actualValues.TryGetValue(id, out var actualValue);
			return actualValue;
		}

		public object? GetValue(string id)
		{
			_actualValues.TryGetValue(id, out var actualValue);
			return actualValue?.Value;
		}

		/// <summary>
		/// Output pulses and commands are only logged and return early. Any action type other than
		/// ValueChanged is ignored.
		/// </summary>
		public void HandleAction(DispatchableAction action)
		{
			// Log the output command
			if (action.ActionType == ActionType.OutputPulse)
			{
				var pulse = action.GetAttribute<DtoOutputPulse>("Value");
				var deviceId = action.GetAttribute<string>("DeviceId");
				var outputId = action.GetAttribute<string>("Id");
				// ChannelPath is optional; when it is absent the formatter receives null.
				var channelPath = action.TryGetAttribute<string>("ChannelPath", out var p) ? p : null;
				LogicLogger.LogGameInfo(action.LogContext ?? "Output", LogicLogFormatter.Pulse(outputId, deviceId, pulse, channelPath), eventKind: action.IsOperatorRequest ? LogicLogEventKind.OperatorInjected : LogicLogEventKind.None);
				return;
			}

			if (action.ActionType == ActionType.OutputCommand)
			{
				var outputId = action.GetAttribute<string>("Id");
				var deviceId = action.GetAttribute<string>("DeviceId");
				var commandType = action.GetAttribute<CommandType>("CommandType");
				var value = action.GetAttribute<int>("Value");
				var channelPath = action.TryGetAttribute<string>("ChannelPath", out var p) ? p : null;
				var outputInfo = LogicLogFormatter.Output(outputId, deviceId, commandType, value, channelPath);
				// When a Text attribute is present, the command is logged as a warning with the
				// text appended, instead of as game info.
				if (action.TryGetAttribute<string>("Text", out var text))
				{
					LogicLogger.LogWarning(action.LogContext ?? "Output", outputInfo + ": " + text, eventKind: action.IsOperatorRequest ? LogicLogEventKind.OperatorInjected : LogicLogEventKind.None);
					return;
				}
				LogicLogger.LogGameInfo(action.LogContext ?? "Output", outputInfo, eventKind: action.IsOperatorRequest ? LogicLogEventKind.OperatorInjected : LogicLogEventKind.None);
				return;
			}

			if (action.ActionType != ActionType.ValueChanged)
			{
				return;
			}

			var dataPoint = action.GetAttribute<DataPoint>("Value");
			// The converted value, not the raw one, is what gets stored, logged, passed to the
			// managers and published.
			var actualValue = DataPointToState(dataPoint);
			SetValue(dataPoint.Id, actualValue);

			if (_actualValues.TryGetValue(dataPoint.Id, out var model))
			{
				model.Value = actualValue;
			}

			if (dataPoint.ResourceType == ResourceType.Input || dataPoint.ResourceType == ResourceType.Sensor
				|| dataPoint.ResourceType == ResourceType.TextInput || dataPoint.ResourceType == ResourceType.RfidReader
				|| dataPoint.ResourceType == ResourceType.InternalObject || dataPoint.ResourceType == ResourceType.SmartObject || dataPoint.ResourceType == ResourceType.Output)
			{
				// Internal objects are logged under the label "Variable". Every other type uses
				// its enum name.
				var resource = dataPoint.ResourceType == ResourceType.InternalObject ? "Variable" : dataPoint.ResourceType.ToString();
				action.TryGetAttribute<bool>("ImmediateValueLog", out var immediateLog);
				action.TryGetAttribute<bool>("SuppressValueLog", out var suppressLog);
				// Missing attributes leave both flags false. SuppressValueLog overrides the data
				// point's policy with Never, while ImmediateValueLog is passed to the gate.
				if (_valueLogGate.ShouldLog(dataPoint.Id, actualValue, suppressLog ? DataPointLogPolicy.Never : dataPoint.LogPolicy, immediateLog))
				{
					LogicLogger.LogGameInfo(resource, $"{dataPoint.Id}: {LogicLogFormatter.Value("Value", actualValue)}");
				}
				// Only the resource types listed above reach the script agents and logic
				// components. Actuators are published but not notified.
				ScriptAgentManager.Instance.OnEvent(action.ObjectId, actualValue);
				LogicComponentManager.Instance.OnEvent(action.ObjectId);
			}

			// Forward value change to MQTT router
			if (dataPoint.ResourceType == ResourceType.Input ||
				dataPoint.ResourceType == ResourceType.Sensor ||
				dataPoint.ResourceType == ResourceType.Sensor ||
				dataPoint.ResourceType == ResourceType.RfidReader ||
				dataPoint.ResourceType == ResourceType.InternalObject ||
				dataPoint.ResourceType == ResourceType.TextInput ||
				dataPoint.ResourceType == ResourceType.Actuator ||
				dataPoint.ResourceType == ResourceType.Output)
			{
				// When no router is set, the null-conditional call skips publishing.
				LogicMaster.Instance.MqttMessageRouter?.Publish(dataPoint.ResourceType, action.ObjectId, actualValue);
			}
		}

		/// <summary>
		/// Publishes all current values in the value store to the MQTT router.
		/// Useful for backfilling the MQTT router when it starts up.
		/// </summary>
		public void PublishAllValues()
		{
			// Every stored entry is published, including entries whose value is still null.
			foreach (var value in _actualValues.Values)
			{
				LogicMaster.Instance.MqttMessageRouter?.Publish(value.ResourceType, value.Id, value.Value);
			}
		}

		/// <summary>
		/// Converts a DataPoint to its state value.
		/// </summary>
		public static object? DataPointToState(DataPoint dp)
		{
			// Sensors with an Interpreted value return its inner value, which is also written back
			// into dp.Value. Any other sensor value, including null, yields 0.
			if (dp.ResourceType == ResourceType.Sensor)
			{
				if (dp.Value is Interpreted interpreted)
				{
					return dp.Value = interpreted.Value;
				}
				return 0;
			}
			else if (dp.ResourceType == ResourceType.RfidReader)
			{
				// A null RFID value is passed on as an empty string.
				return RfidLibrary.Instance.RfidTranslate(dp.Value?.ToString()??string.Empty);
			}

			return dp.Value;
		}
	}
}
