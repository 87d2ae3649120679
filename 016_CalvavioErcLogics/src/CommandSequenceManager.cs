using System;
using System.Collections.Generic;
using System.Linq;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.Logging;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcLogics
{
	public class CommandSequenceManager : IActionSubscriber
	{
		public SubscriberPriority Priority { get { return SubscriberPriority.Last; } }

		private readonly Dictionary<string, CommandSequence> _commandSequences = [];
		private readonly HashSet<CommandSequence> _anonymousSequences = [];
		private bool _started = false;

		private static CommandSequenceManager? _instance;
		internal static CommandSequenceManager Instance { get { return _instance ?? (_instance = new CommandSequenceManager()); } }

		public string Id { get { return nameof(CommandSequenceManager); } }

		internal void Start(Calvavio.ErcBasics.Config.LogicConfiguration logicConfiguration)
		{
			if (!_started)
			{
				TraceLog.Info("Start CommandSequenceManager");
				_started = true;
			}
		}

		internal void Stop()
		{
			if (_started)
			{
				try
				{
					TraceLog.Info("Stop CommandSequenceManager");
					Reset();
					foreach (var cs in _commandSequences.Values)
					{
						ActionDispatcher.Instance.Unsubscribe(cs.Id, this);
					}
					_commandSequences.Clear();
				}
				finally
				{
					_started = false;
				}
			}
		}

		internal void Reset()
		{
			foreach (var commandSequence in _commandSequences.Values)
			{
				commandSequence.Stop();
			}

			// Cancel anonymous sequences (chains of unnamed nested effect sequences), which no longer live in the dictionary
			foreach (var sequence in _anonymousSequences.ToArray())
			{
				sequence.Stop();
			}
		}

		#region command sequence management

		/// <summary>
		/// Keeps track of a running, unnamed command sequence (chains of unnamed nested effect sequences).
		/// </summary>
		internal void TrackAnonymous(CommandSequence sequence)
		{
			if (_started)
			{
				_anonymousSequences.Add(sequence);
			}
		}

		/// <summary>
		/// Stops tracking an unnamed command sequence (when it is finished or stopped).
		/// </summary>
		internal void ForgetAnonymous(CommandSequence sequence)
		{
			_anonymousSequences.Remove(sequence);
		}

		/// <summary>
		/// Starts a managed command sequence by its id. A cyclic start within the call chain is refused.
		/// </summary>
		internal void StartSequence(string id, int repeat, TimeSpan? repeatInterval, List<CommandSequence>? callerList = null)
		{
			if (_started && _commandSequences.TryGetValue(id, out var cs))
			{
				if (callerList != null && callerList.Any(x => x.Id == cs.Id))
				{
					LogicLogger.LogError("Effect Sequence", "Cyclic effect sequence start detected, call chain stopped. Name: " + cs.Name);
				}
				else
				{
					cs.Stop();
					cs.Start(repeat, repeatInterval, callerList);
				}
			}
		}


		/// <summary>
		/// Stops a managed command sequence by its id.
		/// </summary>
		internal void StopSequence(string id)
		{
			if (_started && _commandSequences.TryGetValue(id, out var cs))
			{
				cs.Stop();
			}
		}

		/// <summary>
		/// Starts or stops a managed command sequence on a dispatched action.
		/// </summary>
		public void HandleAction(DispatchableAction action)
		{
			if (_commandSequences.ContainsKey(action.ObjectId))
			{
				var cs = _commandSequences[action.ObjectId];
				switch (action.ActionType)
				{
					case ActionType.CmdsEffectSequenceStart:
						action.TryGetAttribute<int>("RepeatCount", out var repeat);
						action.TryGetAttribute<TimeSpan>("Duration", out var duration);
						cs.Start(repeat, duration);
						break;
					case ActionType.CmdsEffectSequenceStop:
						cs.Stop();
						break;
				}
			}
		}

		internal void AddCommandSequence(CommandSequence cs)
		{
			_commandSequences.Add(cs.Id, cs);
			ActionDispatcher.Instance.Subscribe(cs.Id, this);
		}

		internal void UpdateCommands(string id, CommandDefinition[] commands)
		{
			if (_commandSequences.TryGetValue(id, out var cs))
			{
				cs.UpdateCommands(commands);
			}
		}

		internal bool HasSequence(string id)
		{
			return _started && _commandSequences.ContainsKey(id);
		}

		#endregion
	}
}
