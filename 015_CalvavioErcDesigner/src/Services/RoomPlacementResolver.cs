using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.Services;

/// <summary>A room presence: the group and subgroup where the claim applies, plus the lock depended on.</summary>
public sealed record RoomPlacement(string? Group, string? Subgroup, string? OwnerLockId);

/// <summary>
/// Resolves where an object's direct room assignment places it.
/// </summary>
public static class RoomPlacementResolver
{
    /// <summary>Resolves a group and optional subgroup for an object from its direct assignment.</summary>
    public static IReadOnlyList<RoomPlacement> Resolve(
        CfgRoomOrganization organization,
        ObjectModel item,
        IEnumerable<LogicComponentModel> components)
    {
        var (group, subgroup) = organization.ResolvePlacement(item.Group, item.Subgroup);
        return [new(group, subgroup, null)];
    }
}
