namespace Calvavio.ErcLogics;
//
// Event.cs
//
using System;
using System.Collections.Generic;
using System.Linq;

using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

/// <summary>
/// Event class implements logic effecting event.
/// </summary>
internal class Event
{
    #region Variables
    /// <summary>
    /// Event type.
    /// </summary>
    private readonly EventType _eventType;

    /// <summary>
    /// Event ID / Command Sequence ID
    /// </summary>
    private readonly string _sequenceId;

    /// <summary>
    /// Conditions that are related to this event.
    /// </summary>
    private readonly Condition[] _conditions;
    #endregion // Variables

    #region Properties

    /// <summary>
    /// Event type.
    /// </summary>
    public EventType EventType
    {
        get
        {
            return _eventType;
        }
    }

    /// <summary>
    /// Conditions that are related to this event.
    /// </summary>
    public Condition[] Conditions
    {
        get
        {
            return _conditions;
        }
    }

    #endregion // Properties.

    #region Constructors

    /// <summary>
    /// Constructs the event and registers its command sequence.
    /// </summary>
    /// <param name="ownerId">ID of the owning logic component.</param>
    /// <param name="ownerName">Name of the owning logic component.</param>
    /// <param name="cfgEvent">Configuration event.</param>
    public Event(string ownerId, string ownerName, CfgEvent cfgEvent)
    {
        _eventType = cfgEvent.EventType;

        // Initialize Conditions
        _conditions = [.. cfgEvent.Conditions.Select(c => new Condition(c))];

        // Determine Id of command sequence
        _sequenceId = $"{ownerId}.{_eventType}";
        if(_eventType == EventType.Condition)
        {
            _sequenceId += "." + cfgEvent.ConditionId;
        }

        // Determine name of command sequence
        string name = $"{ownerName} ({_eventType})";
        CommandSequence sequence = new(_sequenceId, name, cfgEvent.Commands);

        // ... add it to command sequence manager
        _ = CommandSequenceManager.Instance.AddCommandSequence(sequence);
    }

    #endregion Constructors

    #region Functions

    /// <summary>
    /// Starts the command sequence with ID _sequenceId.
    /// </summary>
    /// <param name="repeatCount">Number of repetitions.</param>
    /// <param name="repeatInterval">Interval between repetitions.</param>
    /// <param name="callerList">Calling command sequences.</param>
    internal void StartCommandSequence(int repeatCount = 0, TimeSpan? repeatInterval = null, List<CommandSequence> callerList = null)
    {
        CommandSequenceManager.Instance.StartSequence(_sequenceId, repeatCount, repeatInterval, callerList);
    }

    /// <summary>
    /// Stops the command sequence with ID _sequenceId.
    /// </summary>
    internal void StopCommandSequence()
    {
        CommandSequenceManager.Instance.StopSequence(_sequenceId);
    }
    #endregion // Functions
}
