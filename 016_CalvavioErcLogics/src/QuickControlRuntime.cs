/*
 * Holds one configured quick control and the conditions built from its trigger. It remembers
 * whether all conditions were solved when last checked, so the caller can tell rising and falling
 * changes apart.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcLogics;

internal sealed class QuickControlRuntime
{
    private readonly Condition[] _conditions;
    private bool _wasSatisfied;

    internal QuickControlRuntime(CfgQuickControl configuration)
    {
        Configuration = configuration;
        _conditions = (configuration.Trigger?.Conditions ?? [])
            .Select(condition => new Condition(condition))
            .ToArray();
    }

    internal CfgQuickControl Configuration { get; }
    internal bool IsHardwareCondition => Configuration.Trigger?.TriggerType == QuickControlTriggerType.HardwareCondition;
    internal IEnumerable<string> WatchedObjectIds => _conditions.Select(condition => condition.ObjectId).Distinct();
    internal bool Watches(string objectId) => _conditions.Any(condition => condition.ObjectId == objectId);
    internal void Initialize() => _wasSatisfied = AreConditionsSatisfied();
    internal bool ObserveConditions() => Observe(AreConditionsSatisfied());
    internal bool ConditionsSatisfied => _wasSatisfied;

    /// <summary>
    /// Returns true only on a change from unmet to met: false then true gives true, but true then
    /// true gives false. The new value is always stored.
    /// </summary>
    internal bool Observe(bool isSatisfied)
    {
        var result = isSatisfied && !_wasSatisfied;
        _wasSatisfied = isSatisfied;
        return result;
    }

    /// <summary>
    /// An empty condition list never counts as met, so a condition trigger without conditions never
    /// fires.
    /// </summary>
    private bool AreConditionsSatisfied() => _conditions.Length != 0 && _conditions.All(condition => condition.IsSolved);
}
