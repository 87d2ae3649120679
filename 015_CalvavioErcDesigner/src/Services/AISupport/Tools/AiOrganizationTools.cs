/*
 * Builds JSON-ready views of how the live room's objects and logic components are arranged into
 * groups and subgroups, and turns a free-text name into candidate entities. Each public entry
 * point rebuilds the room configuration from RoomDirector's room overview view model and resolves
 * each item's stored Group and Subgroup through ResolvePlacement, so results follow the in-memory
 * project. Overview walks the General pseudo-group first, then each configured group, and Members
 * scans all non-logic objects plus all logic components for an exact placement match. FindEntities
 * flattens groups, subgroups, objects, logic components, devices, fixtures and DMX templates into
 * labelled candidates and matches the query against those labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

static class AiOrganizationTools
{
    /// <summary>
    /// Concat is lazy, so the four collections are read only when the caller enumerates the result,
    /// in the order items, locks, switches, operations.
    /// </summary>
    internal static IEnumerable<LogicComponentModel> LogicComponents()
    {
        var logic = RoomDirector.Instance.LogicComponentViewModel;
        return logic.ItemCollection.Concat(logic.LockCollection).Concat(logic.SwitchCollection).Concat(logic.OperationCollection);
    }

    internal static object Placement(ObjectModel item)
    {
        var cfg = RoomDirector.Instance.RoomOverviewViewModel.ToConfiguration();
        // ResolvePlacement maps the stored Group and Subgroup to the ids used in the
        // configuration; a null groupId stands for the General group.
        var (groupId, subgroupId) = cfg.ResolvePlacement(item.Group, item.Subgroup);
        var group = cfg.Groups.FirstOrDefault(g => g.Id == groupId);
        // When no group matches, as for General, the subgroup is looked up among the
        // configuration's top-level Subgroups, which Overview and FindEntities also treat as
        // General's subgroups.
        var subgroup = (group?.Subgroups ?? cfg.Subgroups).FirstOrDefault(s => s.Id == subgroupId);
        // path has one name when the item sits directly in its group and two when it is in a
        // subgroup, e.g. ["(General)"] or ["GroupA", "Sub1"].
        return new
        {
            groupId,
            groupName = group?.Name ?? "(General)",
            subgroupId,
            subgroupName = subgroup?.Name,
            path = subgroup == null ? new[] { group?.Name ?? "(General)" } : new[] { group?.Name ?? "(General)", subgroup.Name }
        };
    }

    internal static string ComponentType(LogicComponentModel item) => item.PresentationType == PresentationType.Operation ? "Operation" : item.PresentationType.ToString();

    static IEnumerable<object> Members(string? groupId, string? subgroupId)
    {
        var catalog = RoomDirector.Instance.RoomOverviewViewModel.ToConfiguration();
        // A null subgroupId selects only items placed directly in the group, so subgroup members
        // are not repeated at group level. Sorting is ordinal, so uppercase names come before
        // lowercase ones, and ToArray fixes the list at call time.
        return RoomDirector.Instance.ObjectCollection.Where(o => o is not LogicComponentModel).Concat(LogicComponents()).Where(item =>
        {
            var placement = catalog.ResolvePlacement(item.Group, item.Subgroup);
            return placement.Item1 == groupId && placement.Item2 == subgroupId;
        }).OrderBy(item => item.Name, StringComparer.Ordinal).Select(item => (object)new
        {
            // Logic components are identified by Name and other objects by Id, the identifiers the
            // semantics text tells callers to copy exactly.
            entityKind = item is LogicComponentModel ? "LogicComponent" : "Object",
            entityId = item is LogicComponentModel ? item.Name : item.Id,
            isDmxGroup = item is LightModel { IsDmxGroup: true },
            displayType = item is LogicComponentModel component ? ComponentType(component) : item.ResourceType.GetEnumName()
        }).ToArray();
    }

    /// <summary>
    /// members holds only the group's direct items; each subgroup entry carries its own member
    /// list.
    /// </summary>
    static object Group(string? id, string name, CfgRoomSubgroup[] subgroups) => new
    {
        entityKind = "Group",
        groupId = id,
        groupName = name,
        members = Members(id, null),
        subgroups = subgroups.Select(s => Subgroup(id, s.Id, s.Name)).ToArray()
    };

    static object Subgroup(string? groupId, string id, string name) => new
    {
        entityKind = "Subgroup",
        subgroupId = id,
        groupId,
        subgroupName = name,
        members = Members(groupId, id)
    };

    public static object Overview()
    {
        var cfg = RoomDirector.Instance.RoomOverviewViewModel.ToConfiguration();
        return new
        {
            available = true,
            source = "Current in-memory Designer project, including unsaved changes.",
            groups = new[] { Group(null, "(General)", cfg.Subgroups) }.Concat(cfg.Groups.Select(g => Group(g.Id, g.Name, g.Subgroups))).ToArray(),
            semantics = new[] { "Group/Subgroup placement is independent of hardware channels, DMX groups, logic flow and references from Locks, Switches, scripts, conditions or effects.", "Null groupId means the visible fixed Group (General). Null subgroupId means no Subgroup: the object is directly in its Group. There is no visible or named default Subgroup; (No subgroup) is only a dropdown choice, not an entity.", "Subgroup names are unique only within their parent. Use IDs and paths to distinguish them.", "Object IDs and Logic Component names are case sensitive. Copy identifiers exactly. Groups and subgroups are not executable Function targets." }
        };
    }

    public static string GetOrganization() => JsonSerializer.Serialize(Overview());

    public static string FindEntities(string name)
    {
        // Null or whitespace-only input returns missing_name before any project data is read.
        var query = name?.Trim() ?? "";
        if (query.Length == 0) return JsonSerializer.Serialize(new { status = "missing_name", candidates = Array.Empty<object>() });
        var cfg = RoomDirector.Instance.RoomOverviewViewModel.ToConfiguration();
        // Candidates keep insertion order: each group followed by its subgroups, then objects,
        // logic components, each device followed by its fixtures, then DMX templates; returned
        // candidates follow this order.
        var candidates = new List<(string Label, object Value)>();
        void Add(string label, object value) => candidates.Add((label, value));
        void AddGroup(string? id, string label, CfgRoomSubgroup[] subgroups) {
            Add(label, new { entityKind = "Group", groupId = id, groupName = label, path = new[] { label } });
            foreach (var sub in subgroups) Add(sub.Name, new { entityKind = "Subgroup", subgroupId = sub.Id, groupId = id, subgroupName = sub.Name, path = new[] { label, sub.Name } });
        }
        AddGroup(null, "(General)", cfg.Subgroups);
        foreach (var g in cfg.Groups) AddGroup(g.Id, g.Name, g.Subgroups);
        foreach (var item in RoomDirector.Instance.ObjectCollection.Where(o => o is not LogicComponentModel))
            Add(item.Id, new { entityKind = "Object", entityId = item.Id, displayType = item is ExternalObjectModel eo ? eo.ObjectType.GetEnumName() : item.ResourceType.GetEnumName(), isDmxGroup = item is LightModel { IsDmxGroup: true }, Placement = Placement(item) });
        foreach (var item in LogicComponents())
            Add(item.Name, new { entityKind = "LogicComponent", entityId = item.Name, displayType = ComponentType(item), Placement = Placement(item) });
        foreach (var dev in RoomDirector.Instance.DeviceViewModel.ItemCollection)
        {
            Add(dev.Id, new { entityKind = "Device", entityId = dev.Id, displayType = dev.DeviceType.GetEnumName() });
            foreach (var fx in dev.FixtureList) Add(fx.Name, new { entityKind = "DmxFixture", entityId = fx.Name, parentDeviceId = dev.Id, displayType = fx.TypeLabel, path = new[] { dev.Id, fx.Name } });
        }
        // Templates are matched by Title but identified by Name.
        foreach (var personality in RoomDirector.Instance.DmxPersonalityViewModel.ItemCollection)
            Add(personality.Title, new { entityKind = "DmxTemplate", entityId = personality.Name, displayType = personality.Title });
        var exact = candidates.Where(c => string.Equals(c.Label, query, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Any exact match ignoring case suppresses the substring pass: with labels Door and Door2,
        // query door returns only Door as unique_match, while query oor falls back to partial_name
        // and returns both as ambiguous.
        var matches = exact.Length > 0 ? exact : candidates.Where(c => c.Label?.Contains(query, StringComparison.OrdinalIgnoreCase) == true).ToArray();
        // matchMode reports partial_name whenever no exact match exists, including the not_found
        // case.
        return JsonSerializer.Serialize(new { query, matchMode = exact.Length > 0 ? "name_ignoring_case" : "partial_name", status = matches.Length == 0 ? "not_found" : matches.Length == 1 ? "unique_match" : "ambiguous", candidates = matches.Select(c => c.Value).ToArray(), instruction = "Use entityKind and hierarchy to interpret the name. Do not choose one of multiple matches without context or clarification. Copy returned ObjectIds and Logic Component names with exact casing into code and work items." });
    }
}
