/*
 * Checks a flow graph of components and directed edges that must run Room Start → Game Start →
 * Game Finish, returns readable error messages, and repeats that check once per skill level.
 * ValidateSkillLevels filters the edges for each level and chooses which components to check. It
 * then hands both to ValidateLogicChain, which builds adjacency lists and uses DfsFrom to find
 * what is reachable. FormatSkillLevelValidation merges the per-level results into one text and
 * depends on the header sentence that ValidateLogicChain puts first in any non-empty error list.
 */
namespace Calvavio.ErcDesigner.Helpers;

public static class LogicChainValidator
{
    public static IReadOnlyList<string> ValidateLogicChain(IEnumerable<(string Id, string Title)> components, IEnumerable<(string From, string To)> edges)
    {
        var errors = new List<string>();
        // A null sequence counts as empty, so a null component list yields the single "no
        // components" error and null edges give a graph without connections.
        var componentList = components?.ToList() ?? Enumerable.Empty<(string, string)>().ToList();
        var edgeList = edges?.ToList() ?? Enumerable.Empty<(string, string)>().ToList();
        if (componentList.Count == 0) return ["No logic components were found."];

        // Ids are compared ordinally, so case matters; a duplicate Id makes ToDictionary throw, so
        // the component Ids must be unique.
        var byId = componentList.ToDictionary(n => n.Id, n => n, StringComparer.Ordinal);
        var friendly = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["RoomStart"] = "Room Start",
            ["GameStart"] = "Game Start",
            ["GameFinish"] = "Game Finish"
        };
        // The non-short-circuiting | runs all three lookups, so each missing required component
        // gets its own message; the list is then returned without the header sentence.
        if (!RequireComponent("RoomStart", out var roomStart) |
            !RequireComponent("GameStart", out var gameStart) |
            !RequireComponent("GameFinish", out var gameFinish))
            return errors;

        var roomStartTitle = SafeTitle(roomStart.Title, friendly["RoomStart"]);
        var gameStartTitle = SafeTitle(gameStart.Title, friendly["GameStart"]);
        var gameFinishTitle = SafeTitle(gameFinish.Title, friendly["GameFinish"]);

        var outgoing = componentList.ToDictionary(n => n.Id, _ => new List<string>(), StringComparer.Ordinal);
        var incoming = componentList.ToDictionary(n => n.Id, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var edge in edgeList)
        {
            // Edges that name an Id outside the component list are dropped, which matters when
            // ValidateSkillLevels passes only a subset of the components.
            if (!byId.ContainsKey(edge.From) || !byId.ContainsKey(edge.To)) continue;
            outgoing[edge.From].Add(edge.To);
            incoming[edge.To].Add(edge.From);
        }

        // RoomStart is the entry point, so any edge leading into it is reported.
        if (incoming[roomStart.Id].Count > 0)
            errors.Add($"“{roomStartTitle}” should only start the flow and must not have incoming connections.");

        var reachableFromRoomStart = DfsFrom(outgoing, roomStart.Id);
        var reachableFromGameStart = DfsFrom(outgoing, gameStart.Id);
        // Reachability is transitive, so if RoomStart reaches GameStart it also reaches everything
        // GameStart reaches; the third message can therefore only appear together with one of the
        // first two.
        if (!reachableFromRoomStart.Contains(gameStart.Id))
            errors.Add($"The flow does not continue from “{roomStartTitle}” to “{gameStartTitle}”.");
        if (!reachableFromGameStart.Contains(gameFinish.Id))
            errors.Add($"The flow does not continue from “{gameStartTitle}” to “{gameFinishTitle}”.");
        if (!reachableFromRoomStart.Contains(gameFinish.Id))
            errors.Add($"The flow does not continue all the way from “{roomStartTitle}” to “{gameFinishTitle}”.");

        var required = new HashSet<string>(StringComparer.Ordinal) { "RoomStart", "GameStart", "GameFinish" };
        foreach (var item in componentList)
        {
            // The three fixed components are already covered by the checks above.
            if (required.Contains(item.Id)) continue;
            var title = SafeTitle(item.Title, "Untitled component");
            // An unreachable component gets only this message; the continue skips the parent
            // checks for it.
            if (!reachableFromRoomStart.Contains(item.Id))
            {
                errors.Add($"“{title}” is not connected to the main game flow that starts at “{roomStartTitle}”.");
                continue;
            }
            var parentIds = incoming[item.Id];
            if (parentIds.Count == 0)
                errors.Add($"“{title}” has no incoming connection from the main flow.");
            else if (!parentIds.Any(reachableFromRoomStart.Contains))
                errors.Add($"“{title}” is connected, but not as part of the main flow.");
        }
        // FormatSkillLevelValidation finds this header by its opening sentence, so changing that
        // wording here breaks the merging there.
        if (errors.Count > 0)
            errors.Insert(0,
                $"There are errors in your game flow. " +
                $"The flow must go like this: “{roomStartTitle}” → “{gameStartTitle}” → “{gameFinishTitle}”. " +
                $"Details:");
        return errors;

        // Shares byId, errors and friendly with the enclosing method; on failure node is left as
        // the default tuple and a message with the friendly name is added.
        bool RequireComponent(string id, out (string Id, string Title) node)
        {
            if (byId.TryGetValue(id, out node))
                return true;
            errors.Add($"The required “{friendly[id]}” component is missing.");
            return false;
        }
    }

    /// <summary>
    /// Uses the fallback when a title is null, empty or whitespace, so a component titled " " is
    /// shown under the fallback name.
    /// </summary>
    static string SafeTitle(string title, string fallback) => string.IsNullOrWhiteSpace(title) ? fallback : title;

    public sealed record SkillLevelValidation(string SkillLevel, IReadOnlyList<string> Errors);

    public static string FormatSkillLevelValidation(IEnumerable<SkillLevelValidation> results, bool hasDefinedSkillLevels)
    {
        var invalid = results.Where(result => result.Errors.Count > 0).ToArray();
        // Results without errors are ignored; the success text is returned only when no level
        // failed, which includes an empty results sequence.
        if (invalid.Length == 0) return "Diagram is valid";

        var levels = invalid.Select(result => result.SkillLevel)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Builds a readable list: ["Easy"] gives "Easy", and ["Easy", "Normal", "Hard"] gives
        // "Easy, Normal and Hard"; names that differ only in case count once.
        var quotedLevels = levels.Length == 1
            ? levels[0]
            : string.Join(", ", levels.Take(levels.Length - 1)) + " and " + levels.Last();
        List<string> lines = new()
        {
            hasDefinedSkillLevels
                ? $"Diagram is not valid for skill {(levels.Length == 1 ? "level" : "levels")} {quotedLevels}."
                : "Diagram is not valid."
        };

        // Only the first header found is kept, so the flow description appears once even when
        // several levels failed; its titles come from the first failing level that has one.
        var connectionError = invalid.SelectMany(result => result.Errors)
            .FirstOrDefault(error => error.StartsWith("There are errors in your game flow.", StringComparison.Ordinal));
        if (connectionError != null)
            lines.Add(connectionError);

        // The other messages are grouped by exact text across levels, so the same error in Easy
        // and Hard becomes one line ending " Skill levels: Easy, Hard."; without defined levels
        // that suffix is left off.
        foreach (var group in invalid.SelectMany(result => result.Errors
                     .Where(error => !error.StartsWith("There are errors in your game flow.", StringComparison.Ordinal))
                     .Select(error => (Error: error, result.SkillLevel)))
                     .GroupBy(item => item.Error, StringComparer.Ordinal))
        {
            var affectedLevels = string.Join(", ", group.Select(item => item.SkillLevel).Distinct(StringComparer.OrdinalIgnoreCase));
            lines.Add(group.Key + (hasDefinedSkillLevels ? $" Skill levels: {affectedLevels}." : string.Empty));
        }

        return string.Join("\n", lines);
    }

    public static IReadOnlyList<SkillLevelValidation> ValidateSkillLevels(
        IEnumerable<(string Id, string Title)> components,
        IEnumerable<(string From, string To, Calvavio.ErcBasics.Config.CfgDependency Dependency)> edges,
        IEnumerable<string> skillLevels)
    {
        var nodes = components.ToList();
        var links = edges.ToList();
        // Blank names are dropped and the rest are trimmed and deduplicated case-insensitively, so
        // " Easy" and "easy" make one level.
        var levels = (skillLevels ?? [])
            .Where(level => !string.IsNullOrWhiteSpace(level))
            .Select(level => level.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        bool hasDefinedLevels = levels.Length > 0;
        // With no named levels, a single pass runs under the name "Default".
        if (!hasDefinedLevels)
            levels = ["Default"];

        // Reachability from RoomStart using every edge, before any level filtering.
        var originallyReachable = Reachability(nodes, links);
        var required = new HashSet<string>(StringComparer.Ordinal)
        {
            "RoomStart",
            "GameStart",
            "GameFinish"
        };

        return levels.Select(level =>
        {
            // Edges not limited to skill levels always count; limited edges count only when named
            // levels exist and the dependency applies to this level, so without named levels every
            // limited edge is dropped.
            var activeLinks = links.Where(edge =>
                !edge.Dependency.LimitSkillLevels ||
                (hasDefinedLevels && edge.Dependency.AppliesToSkillLevel(level))).ToList();
            var reachable = Reachability(nodes, activeLinks);
            // Keeps the required components, those reachable in this level, and those unreachable
            // even with all edges; a component that loses its connection only because of this
            // level's filtering is left out and so is not reported for this level.
            var checkedNodes = nodes.Where(node =>
                required.Contains(node.Id) ||
                reachable.Contains(node.Id) ||
                !originallyReachable.Contains(node.Id));
            return new SkillLevelValidation(
                level,
                ValidateLogicChain(
                    checkedNodes,
                    activeLinks.Select(edge => (edge.From, edge.To))));
        }).ToArray();
    }

    /// <summary>
    /// Builds adjacency lists from the nodes, skips edges with an endpoint outside them, and
    /// searches from the fixed Id "RoomStart".
    /// </summary>
    static HashSet<string> Reachability(IEnumerable<(string Id, string Title)> nodes, IEnumerable<(string From, string To, Calvavio.ErcBasics.Config.CfgDependency Dependency)> connections)
    {
        var outgoing = nodes.ToDictionary(node => node.Id, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var edge in connections)
            if (outgoing.ContainsKey(edge.From) && outgoing.ContainsKey(edge.To))
                outgoing[edge.From].Add(edge.To);
        // If RoomStart is not among the nodes, the result is still a set holding just "RoomStart".
        return DfsFrom(outgoing, "RoomStart");
    }

    /// <summary>
    /// Iterative depth-first search; the start Id is always in the result even without an entry in
    /// outgoing, and Ids without an entry are recorded but not expanded.
    /// </summary>
    static HashSet<string> DfsFrom(Dictionary<string, List<string>> outgoing, string startId)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        stack.Push(startId);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            // A node can be pushed more than once before it is popped; Add returning false
            // discards the repeats.
            if (!visited.Add(cur) || !outgoing.TryGetValue(cur, out var neighbors)) continue;
            foreach (var n in neighbors)
                if (!visited.Contains(n)) stack.Push(n);
        }
        return visited;
    }
}
