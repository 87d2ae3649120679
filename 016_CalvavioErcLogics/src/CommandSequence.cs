using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System;
using Serilog;

namespace Calvavio.ErcLogics
{
	internal class CommandDefinition
	{
		public string ObjectId { get; set; }
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public CommandType CommandType { get; set; }
		public TimeSpan PointInTime { get; set; } = TimeSpan.Zero;
		public Dictionary<string, object?> Attributes { get; set; } = [];

		public static CommandDefinition CreateFromConfig(CfgCommand cgfCommand)
		{
			return new CommandDefinition()
			{
				ObjectId = cgfCommand.ObjectId,
				CommandType = cgfCommand.CommandType,
				PointInTime = cgfCommand.PointInTime,
				Attributes = cgfCommand.Attributes.ToDictionary(a => a.Name, b => (object?)TypeHelper.ToObject(b.Value, b.DataType))
			};
		}

		public string ToJson(bool writeIndented = false)
		{
			var _serializerOptions = new JsonSerializerOptions
			{
				WriteIndented = writeIndented,
				Converters = { new Helpers.JsonColorConverter() },
			};

			return JsonSerializer.Serialize(this, _serializerOptions);
		}
	}


	/// <summary>
	/// Represents the sequence of command definitions for one Run e.g. 10 downhill level.<br></br>
	/// A command definition is a scheduled action to execute e.g. start a motion with appropriate attributes.<br></br>
	/// A sequence can be started one or many times for a certain time with a delay between each loop.
	/// </summary>
	internal class CommandSequence : IActionSubscriber
	{
		public enum CommandSequenceState
		{
			Idle, Running, Finished
		};

		private const double cMinimumRepeatIntervalMs = 250;
		private const string cAnonymous = "<Anonymous>";

		private readonly string _id;
		private readonly string _name;
		private readonly string _subject;

		private CommandDefinition[] _commands;
		private CommandDefinition[] _nextCommands;

		private static readonly JsonSerializerOptions _serializerOptions = new JsonSerializerOptions
		{
			WriteIndented = false,
			DefaultIgnoreCondition =  JsonIgnoreCondition.WhenWritingDefault,
			Converters = { new Helpers.JsonColorConverter() },
		};

		private CommandSequenceState _state;
		private int _currentCommandIndex;

		private TimeSpan _repeatInterval;
		private int _repeatCount;

		private int _loopProgress;
		private DateTime _sequenceStarted;

		// The EventSource the sequence was started from (script < command-sequence). Wird beim Start erfasst und
		// beim Dispatch der Kommandos/Tasks als Teil der Kette (" > ") weitergereicht.
		private string? _source;


		// Call from CommandSequenceManager
		internal void UpdateCommands(CommandDefinition[] commands) { _nextCommands = commands; }


		public string Id { get { return _id; } }
		public string Name { get { return _name; } }
		public SubscriberPriority Priority { get { return SubscriberPriority.Last; } }

		public CommandSequenceState State { get { return _state; } }

		/// <summary>
		/// Constructor for unnamed, temporary command sequence that is not managed by the tasks and resources store of the logic and won't be restarted automatically.
		/// </summary>
		public CommandSequence(IEnumerable<CommandDefinition> commands, string? context = null)
		{
			_id = cAnonymous;
			_name = context ?? "Temporary commands";
			_subject = _name; // Anonymous sequence
			_commands = [.. commands.OrderBy(c => c.PointInTime)];
		}

		/// <summary>
		/// Constructor for command sequence with a name and a list of command configurations.
		/// </summary>
		public CommandSequence(string id, string name, IEnumerable<CfgCommand> commands)
		{
			_id = id;
			_name = name;
			_subject = "Effect Sequence: " + name;
			_commands = [.. commands.Select(cfg => CommandDefinition.CreateFromConfig(cfg)).OrderBy(c => c.PointInTime)];
		}

		/// <summary>
		/// Start the effect sequence. After the first run the sequence is repeated repeatCount times, each loop after repeatInterval.<br></br>
		/// If the sequence is already running, it will be restarted.
		/// </summary>
		public void Start(int repeatCount = 0, TimeSpan? repeatInterval = null, List<CommandSequence>? callerList = null)
		{
			_source = EventSourceContext.Current;
			// Activate new command list if in next cycle
			if (_nextCommands != null)
			{
				_commands = _nextCommands;
				_nextCommands = null;
			}

			if (repeatCount > 0)
			{
				if (!repeatInterval.HasValue)
				{
					repeatInterval = TimeSpan.FromSeconds(1.0);
				}
				else if(repeatInterval < TimeSpan.FromSeconds(1.0))
				{
					repeatInterval = TimeSpan.FromSeconds(1.0);
				}
			}
			TraceLog.Info($"Start CommandSequence: {_name}, RepeatCount: {repeatCount} , RepeatInterval: {repeatInterval}");

			if (_state == CommandSequenceState.Idle)
			{
				ActionDispatcher.Instance.Subscribe("System", this);
			}

			_repeatCount = repeatCount;
			_repeatInterval = TimeSpan.FromMilliseconds(Math.Max(repeatInterval?.TotalMilliseconds ?? cMinimumRepeatIntervalMs, cMinimumRepeatIntervalMs));
			_loopProgress = 0;
			_sequenceStarted = DateTime.UtcNow;
			_currentCommandIndex = 0;
			_state = CommandSequenceState.Running;

			// Anonymous sequences have no lookupable id; remember them so they can be stopped on reset
			if (_id == cAnonymous)
			{
				CommandSequenceManager.Instance.TrackAnonymous(this);
			}

			ProcessEffects(TimeSpan.FromSeconds(0), callerList);
		}

		/// <summary>
		/// Stops the effect sequence.
		/// </summary>
		public void Stop()
		{
			if (_id == cAnonymous)
			{
				CommandSequenceManager.Instance.ForgetAnonymous(this);
			}

			if (_state != CommandSequenceState.Idle)
			{
				if(_state == CommandSequenceState.Finished)
				{
					TraceLog.Info("Finish CommandSequence: " + _name);
				}
				else
				{
					TraceLog.Info("Stop CommandSequence: " + _name);
				}

				_state = CommandSequenceState.Idle;
				_currentCommandIndex = 0;

				ActionDispatcher.Instance.Unsubscribe("System", this);
			}
		}

		/// <summary>
		/// Timer tick of the system: executes the due effects and handles the repeats of the sequence.
		/// </summary>
		public void HandleAction(DispatchableAction Action)
		{
			if (Action.ObjectId == "System" && Action.ActionType == ActionType.Timer100ms)
			{
				if (_state == CommandSequenceState.Running)
				{
					var passedTime = DateTime.UtcNow - _sequenceStarted;
					ProcessEffects(passedTime);

					if (_loopProgress < _repeatCount)
					{
						if (passedTime > _repeatInterval)
						{
							_loopProgress += 1;
							_sequenceStarted = DateTime.UtcNow;
							_currentCommandIndex = 0;
						}
					}
					else if (_currentCommandIndex >= _commands.Length)
					{
						_state = CommandSequenceState.Finished;
						if (_id == cAnonymous)
						{
							Stop();
						}
					}
				}
			}
		}

		/// <summary>
		/// Process all effects that are due to be executed based on the time that has passed since the start of the effect sequence.
		/// </summary>
		/// <param name="passedTime">The time that has passed since the start of the effect sequence.</param>
		private void ProcessEffects(TimeSpan passedTime, List<CommandSequence>? callerList = null)
		{
			bool isNotifyingMaster = false;
			if(callerList == null)
			{
				callerList = new List<CommandSequence>();
			}
			callerList.Add(this);

			while (_currentCommandIndex < _commands.Length)
			{
				var cmd = _commands[_currentCommandIndex];
				if (passedTime >= cmd.PointInTime)
				{
					DispatchCommand(cmd, callerList);
					_currentCommandIndex += 1;
					isNotifyingMaster = true;
				}
				else
				{
					break; // effects are sorted by PointInTime, no point checking further effects
				}
			}

			if(isNotifyingMaster && callerList[0] == this)
			{
				CommandDispatcher.Instance.DispatchCommand(new DispatchableCommand("CommandSequence", CommandType.CommandSequence));
			}
		}

		public static string DispatchableToJson<Type>(Type dispatchable)
		{
			return JsonSerializer.Serialize(dispatchable, _serializerOptions);
		}


		/// <summary>
		/// Dispatches a command based on the provided command definition.
		/// </summary>
		/// <param name="command">The command definition to be dispatched.</param>
		private void DispatchCommand(CommandDefinition command, List<CommandSequence>? callerList = null)
		{
			using var __origin = EventSourceContext.Begin(string.IsNullOrEmpty(_source) || _source == _subject ? _subject : _source + " > " + _subject, _subject);

			if (command.CommandType == CommandType.VisualTask
				|| command.CommandType == CommandType.VisualListTask
				|| command.CommandType == CommandType.ChangeListPosition
				|| command.CommandType == CommandType.StopTask
				|| command.CommandType == CommandType.StopAllTasks
				|| command.CommandType == CommandType.ParallelTask
				|| command.CommandType is CommandType.StartOperation or CommandType.CancelOperation or CommandType.LockOperation
					or CommandType.UnlockOperation or CommandType.SwitchOnOperation or CommandType.SwitchOffOperation)
			{
				// Visual-task effects are handed as action to the target logic component.
				var action = PrepareAction(command);
				if (action.TryGetAttribute<string>("TaskId", out var targetId))
				{
					var st = LogicComponentManager.Instance.GetLogicComponent(targetId);
					if(st != null)
					{
						Log.Information("Visual task action '{ActionType}' for '{taskId}'. TaskName: {TaskName}", action.ActionType, st.Id, st.Title);
						st.HandleTaskAction(action, callerList);
					}
					else
					{
						LogicLogger.LogWarning(_subject, $"Cannot execute: unknown component '{targetId}'.");
					}
				}
			}
			else
			{
				var action = new DispatchableCommand(command.ObjectId, command.CommandType);
				foreach (var attribute in command.Attributes)
				{
					action.AddAttribute(attribute.Key, attribute.Value);
				}

				// Log the effect command, unless it is a discrete output command with a subscribed component,
				// which logs its own command with the actual value.
				if (!Calvavio.ErcBasics.Types.CommandTypeExtensions.IsDiscreteOutputCommand(command.CommandType)
					|| !CommandDispatcher.Instance.HasSubscribers(command.ObjectId))
				{
					LogicLogger.LogGameInfo(_subject, LogicLogFormatter.Command(command));
				}
				CommandDispatcher.Instance.DispatchCommand(action);
			}
		}

		private DispatchableAction PrepareAction(CommandDefinition command)
		{
			// The operation commands that effects aim at a task are the task actions of the same meaning.
			var actionType = command.CommandType switch
			{
				CommandType.StartOperation => ActionType.Launch,
				CommandType.CancelOperation => ActionType.Cancel,
				CommandType.LockOperation => ActionType.Lock,
				CommandType.UnlockOperation => ActionType.Unlock,
				CommandType.SwitchOnOperation => ActionType.SwitchOn,
				CommandType.SwitchOffOperation => ActionType.SwitchOff,
				_ => Enum.Parse<ActionType>(command.CommandType.ToString())
			};
			var action = new DispatchableAction("VisualTaskManager", actionType);

			action.AddAttribute("TaskId", command.ObjectId);
			foreach (var attribute in command.Attributes)
			{
				action.AddAttribute(attribute.Key, attribute.Value);
			}

			return action;
		}
	}
}
