/*
 * Sorts bell, hint and intercom components, and the tasks the Designer places in room groups
 * (puzzle, action, experience, operation), into presentation groups and reports one combined state
 * per group. The constructor places each component by its subgroup's parent group or its own
 * group, and sends unknown or missing groups to the unnamed group "". Observe keeps a running
 * number for the order in which groups became active, and Snapshot reads it. Neither method stores
 * component states; both ask the caller's state function for each member Id.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcLogics;

internal sealed class PresentationGroupStates
{
	/// <summary>
	/// The "" group is always present, so components without a known group still have a list to
	/// join, and Snapshot always lists it with a null GroupId.
	/// </summary>
	private readonly Dictionary<string, List<string>> members = new(StringComparer.Ordinal) { [""] = [] };
	private readonly Dictionary<string, string> componentGroups = new(StringComparer.Ordinal);
	private readonly Dictionary<string, long> activationOrders = new(StringComparer.Ordinal);
	/// <summary>
	/// Starts at 0 and is raised before use, so the first active group gets order 1 and 0 from
	/// GetValueOrDefault means not active.
	/// </summary>
	private long nextActivationOrder;

	public PresentationGroupStates(LogicConfiguration configuration)
	{
		var groups = configuration.PresentationGroups ?? [];
		foreach (var group in groups)
			members.TryAdd(group.Id, []);
		// Maps each subgroup Id to its parent group Id; ToDictionary throws if two groups declare
		// the same subgroup Id.
		var subgroupGroups = groups.SelectMany(group => (group.Subgroups ?? []).Select(subgroup => (subgroup.Id, group.Id))).ToDictionary(pair => pair.Item1, pair => pair.Item2, StringComparer.Ordinal);
		foreach (var component in configuration.LogicComponents ?? [])
		{
			if (component.PresentationType is not (PresentationType.Bell or PresentationType.Hint or PresentationType.Intercom
				or PresentationType.Puzzle or PresentationType.Action or PresentationType.Experience or PresentationType.Operation))
				continue;
			// A known subgroup takes precedence over the component's own Group.
			var group = component.Subgroup != null && subgroupGroups.TryGetValue(component.Subgroup, out var resolved) ? resolved : component.Group;
			group = group != null && members.ContainsKey(group) ? group : "";
			members[group].Add(component.Id);
			componentGroups[component.Id] = group;
		}
	}

	public void Observe(string componentId, Func<string, TaskState?> state)
	{
		if (!componentGroups.TryGetValue(componentId, out var group)) return;
		// Any member On keeps the group active; only the first change into active takes a number,
		// so a group that stays on keeps its place. A group that goes fully off loses its entry
		// and gets a new, higher number when it turns on again.
		if (members[group].Any(id => state(id) == TaskState.Active))
		{
			if (!activationOrders.ContainsKey(group)) activationOrders.Add(group, ++nextActivationOrder);
		}
		else activationOrders.Remove(group);
	}

	public DtoPresentationGroupState[] Snapshot(Func<string, TaskState?> state) => members.Select(group =>
	{
		var values = group.Value.Select(state).ToArray();
		var result = new DtoPresentationGroupState { GroupId = group.Key.Length == 0 ? null : group.Key, HasFlowElements = values.Length != 0, ActivationOrder = activationOrders.GetValueOrDefault(group.Key) };
		// On wins over Solved; Solved needs every member solved, e.g. states [Solved, Off] give
		// None, and an empty group is None.
		result.State = values.Any(value => value == TaskState.Active) ? PresentationGroupState.Active : values.Length != 0 && values.All(value => value == TaskState.Completed) ? PresentationGroupState.Done : PresentationGroupState.NotActive;
		return result;
	}).ToArray();
}
