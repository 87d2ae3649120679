/*
 * Builds a report for an AI assistant on how skill-level limits on connections shape routes
 * through the Designer's component graph. Configured levels are cleaned first, and then
 * LogicChainValidator checks the components and edges. For each result it returns, the edges
 * active at that level are chosen, reachability is spread out from RoomStart, and breadth-first
 * searches look for RoomStart→GameStart and GameStart→GameFinish. The output mixes fixed text that
 * explains the rules with each level's errors, reachable and unreachable components, blocked
 * frontier edges, and targets that have several reached sources.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

internal static class AiSkillLevelAnalysis
{
    public sealed record Edge(
        string SourceId,
        string SourceName,
        string TargetId,
        string TargetName,
        bool LimitSkillLevels,
        string[] SkillLevels)
    {
        /// <summary>
        /// Creates a new CfgDependency on each read, so later changes to the returned object do not
        /// affect this edge.
        /// </summary>
        public CfgDependency Settings => new() { LimitSkillLevels = LimitSkillLevels, SkillLevels = SkillLevels };
    }

    public static object Build(
        IEnumerable<(string Id, string Name)> components,
        IEnumerable<Edge> connections,
        IEnumerable<string> configuredLevels)
    {
        var nodes = components.ToArray();
        var edges = connections.ToArray();
        // Drops blank entries, trims, and removes duplicates case-insensitively, keeping the first
        // spelling, so [" Easy", "easy", ""] becomes ["Easy"].
        var levels = configuredLevels.Where(level => !string.IsNullOrWhiteSpace(level)).Select(level => level.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var validations = LogicChainValidator.ValidateSkillLevels(
            nodes, edges.Select(edge => (edge.SourceId, edge.TargetId, edge.Settings)), levels);

        // When no component matches, FirstOrDefault returns a default tuple whose Name is null, so
        // the label falls back to the id itself.
        object Label(string id) => new { id, name = nodes.FirstOrDefault(node => node.Id == id).Name ?? id };

        return new
        {
            success = true,
            availableLevels = levels,
            currentMemberLevel = levels.FirstOrDefault() ?? "Normal",
            currentStateScope = "Current in-memory Designer configuration, including unsaved changes. This is not a live core route snapshot; no current player skill or remembered decisions are inferred.",
            connectionSemantics = "Unconditional arrows allow every level. Restricted arrows allow matching configured levels only; matching is case-insensitive. An empty or entirely undefined selection disables the arrow. A game needs a complete route Room Start -> Game Start -> Game Finish per level. Intentionally disabled alternatives are not disconnected errors. Multiple active incoming prerequisites can still require completion; route existence alone does not prove gameplay can finish.",
            skillChangeSemantics =
                "A skill change affects only unreached branch choices. Entered branches remain selected; completed and active tasks stay visible, and alternatives no longer activatable stay hidden. Reset clears the choices. Scripts separately choose frozen-on-activation or dynamic skill behavior.",
            connections = edges.Select(edge => new
            {
                edge.SourceId,
                edge.SourceName,
                edge.TargetId,
                edge.TargetName,
                edge.LimitSkillLevels,
                edge.SkillLevels,
                undefinedLevels = edge.SkillLevels.Where(level => !levels.Contains(level, StringComparer.OrdinalIgnoreCase)).ToArray()
            }),
            levels = validations.Select(result =>
            {
                // An unrestricted edge is always active. A restricted edge is active only when at
                // least one level is configured and its settings apply to this level, so with no
                // configured levels every restricted edge is left out.
                var active = edges.Where(edge => !edge.LimitSkillLevels ||
                    levels.Length > 0 && edge.Settings.AppliesToSkillLevel(result.SkillLevel)).ToArray();
                var reached = new HashSet<string>();
                // The search starts only if a RoomStart component exists; otherwise reached stays
                // empty and every component is reported unreachable.
                if (nodes.Any(node => node.Id == "RoomStart")) reached.Add("RoomStart");
                bool changed;
                // Rescans the active edges until a pass adds no new target. A target id missing
                // from the component list can still be added, and it is then labelled by its id.
                do
                {
                    changed = false;
                    foreach (var edge in active)
                        if (reached.Contains(edge.SourceId))
                            changed |= reached.Add(edge.TargetId);
                } while (changed);

                string[] ShortestPath(string source, string target)
                {
                    // Returns an empty path when either endpoint is not a known component, which
                    // routeBuilt then treats the same as no route.
                    if (!nodes.Any(node => node.Id == source) || !nodes.Any(node => node.Id == target)) return [];
                    // previous also serves as the visited set, so TryAdd enqueues each node once,
                    // and its first discovery gives the fewest hops.
                    var previous = new Dictionary<string, string?> { [source] = null };
                    var queue = new Queue<string>();
                    queue.Enqueue(source);
                    while (queue.TryDequeue(out var current))
                    {
                        if (current == target)
                        {
                            List<string> segment = [];
                            // Follows predecessor links back from the target until it reaches the
                            // source's null entry.
                            for (string? id = target; id is not null; id = previous[id]) segment.Add(id);
                            segment.Reverse();
                            return [.. segment];
                        }

                        foreach (var edge in active.Where(edge => edge.SourceId == current))
                            if (previous.TryAdd(edge.TargetId, current))
                                queue.Enqueue(edge.TargetId);
                    }

                    return [];
                }

                var startPath = ShortestPath("RoomStart", "GameStart");
                var finishPath = ShortestPath("GameStart", "GameFinish");
                // The combined path drops the repeated GameStart, so [RoomStart, A, GameStart] and
                // [GameStart, B, GameFinish] give RoomStart, A, GameStart, B, GameFinish.
                var routeBuilt = startPath.Length > 0 && finishPath.Length > 0;
                // Blocked connections are inactive edges that lead from a reached node to an
                // unreached one. Multiple prerequisites group the reached active edges by target
                // and keep targets that have more than one distinct source.
                return new
                {
                    skillLevel = result.SkillLevel,
                    logicValid = result.Errors.Count == 0,
                    errors = result.Errors,
                    hasClearPath = routeBuilt,
                    clearPath = routeBuilt ? startPath.Concat(finishPath.Skip(1)).Select(Label).ToArray() : [],
                    reachableComponents = reached.Select(Label).ToArray(),
                    unreachableComponents = nodes.Where(node => !reached.Contains(node.Id)).Select(node => Label(node.Id)).ToArray(),
                    blockedConnections = edges.Except(active).Where(edge => reached.Contains(edge.SourceId) && !reached.Contains(edge.TargetId))
                        .Select(edge => new
                        {
                            edge.SourceName,
                            edge.TargetName,
                            edge.SkillLevels
                        }).ToArray(),
                    multipleIncomingPrerequisites = active.Where(edge => reached.Contains(edge.SourceId))
                        .GroupBy(edge => edge.TargetId).Where(group => group.Select(edge => edge.SourceId).Distinct().Count() > 1)
                        .Select(group => new
                        {
                            target = Label(group.Key),
                            sources = group.Select(edge => edge.SourceId).Distinct().Select(Label).ToArray()
                        }).ToArray()
                };
            }).ToArray(),
            branchingGuidance = "Blocked frontier arrows are evidence of excluded connections, not automatically errors or a unique repair. Explain confirmed errors by level and named components. Inspect conditions/scripts for deeper concerns and label uncertainty. Offer manual corrections; never claim to edit arrows or skill settings."
        };
    }
}
