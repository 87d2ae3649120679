/*
 * Turns a configured event into condition objects and one command sequence, registered with the
 * shared manager under an id built from owner and event type. The start and stop calls reach that
 * sequence only through the same id, so the constructor must run first.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcLogics;

internal class Event
{
    private readonly EventType _eventType;
    public EventType EventType => _eventType;

    private readonly string _sequenceId;
    private readonly Condition[] _conditions;
    private readonly ConditionMatch _conditionMatch;

    internal bool MatchesConditionsFor(string objectId)
    {
        // Conditions are checked only when the changed object feeds one of them; otherwise the
        // event never fires, even if conditions are already solved.
        if (_conditions.Any(condition => condition.ObjectId == objectId))
        {
            if (_conditionMatch == ConditionMatch.All) return _conditions.All(condition => condition.IsSolved);
            return _conditions.Any(condition => condition.IsSolved);
        }
        return false;
    }

    public Event(string ownerId, string ownerName, CfgEvent cfgEvent)
    {
        _eventType = cfgEvent.EventType;
        _conditionMatch = cfgEvent.ConditionMatch;
        _conditions = [.. cfgEvent.Conditions.Select(c => new Condition(c))];

        _sequenceId = $"{ownerId}.{_eventType}";
        // Condition events (the Designer's OnCondition) append the condition id, so owner "r1" with
        // condition "c2" gives "r1.Condition.c2", keeping several condition events of one owner distinct.
        if (_eventType is EventType.Condition or EventType.OnCondition) _sequenceId += "." + cfgEvent.ConditionId;

        string dsc = $"{ownerName} ({_eventType})";
        CommandSequence commandSequence = new(_sequenceId, dsc, cfgEvent.Commands);
        CommandSequenceManager.Instance.AddCommandSequence(commandSequence);
    }

    internal void StartCommandSequence(
        int repeatCount = 0,
        TimeSpan? repeatInterval = null,
        List<CommandSequence>? callerList = null)
    {
        CommandSequenceManager.Instance.StartSequence(_sequenceId, repeatCount, repeatInterval, callerList);
    }

    internal void StopCommandSequence()
    {
        CommandSequenceManager.Instance.StopSequence(_sequenceId);
    }
}
