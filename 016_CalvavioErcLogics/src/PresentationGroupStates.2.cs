/*
 * Groups flow-element components by presentation group from the logic configuration and summarises
 * each group's live task states. The constructor fills a fixed map from group id to component ids.
 * A component in a known subgroup counts toward that subgroup's parent group. A component with a
 * missing or unknown group goes into the empty-key bucket, which is always present and is reported
 * with a null GroupId. Snapshot takes a per-component state lookup and returns one entry per
 * bucket.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using System.Linq;

namespace Calvavio.ErcLogics
{
    internal sealed class PresentationGroupStates
    {
        private readonly Dictionary<string, List<string>> members =
            new(StringComparer.Ordinal)
            {
                [string.Empty] = []
            };

        public PresentationGroupStates(LogicConfiguration configuration)
        {
            CfgRoomGroup[] groups = configuration.PresentationGroups ?? [];

            foreach (CfgRoomGroup group in groups)
            {
                members.TryAdd(group.Id, []);
            }

            // A subgroup id that appears under two groups makes ToDictionary throw, so subgroup
            // ids must be unique across all groups.
            var groupIdsBySubgroupId = groups
                .SelectMany(group => (group.Subgroups ?? [])
                    .Select(subgroup => (SubgroupId: subgroup.Id, GroupId: group.Id)))
                .ToDictionary(pair => pair.SubgroupId, pair => pair.GroupId, StringComparer.Ordinal);

            foreach (CfgLogicComponent component in configuration.LogicComponents ?? [])
            {
                // Only presentation types whose values lie strictly between the default and Lock
                // count as flow elements; all others are skipped.
                if (component.PresentationType is not (> default(PresentationType) and < PresentationType.Lock))
                {
                    continue;
                }

                string ownerId = component.Subgroup is not null &&
                    groupIdsBySubgroupId.TryGetValue(component.Subgroup, out string subgroupOwnerId)
                    ? subgroupOwnerId
                    : component.Group;

                members[ownerId is not null && members.ContainsKey(ownerId) ? ownerId : string.Empty].Add(component.Id);
            }
        }

        public DtoPresentationGroupState[] Snapshot(Func<string, TaskState?> state) =>
            [.. members.Select(group =>
            {
                TaskState?[] states = [.. group.Value.Select(state)];

                // A group is Active if any member is Active. It is Completed only if it has
                // members and all are Completed. Otherwise it is Inactive, including an empty
                // group, which also reports HasFlowElements false. A null state counts toward
                // neither Active nor Completed.
                return new DtoPresentationGroupState
                {
                    GroupId = group.Key.Length == 0 ? null : group.Key,
                    HasFlowElements = states.Length != 0,
                    State = states.Any(value => value == TaskState.Active)
                        ? PresentationGroupState.Active
                        : states.Length != 0 && states.All(value => value == TaskState.Completed)
                            ? PresentationGroupState.Completed
                            : PresentationGroupState.Inactive
                };
            })];
    }
}
