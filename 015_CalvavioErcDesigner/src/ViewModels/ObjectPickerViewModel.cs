using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public sealed class ObjectPickerState
{
    public string GroupId { get; set; } = "";
    public ObjectPickerMode Mode { get; set; }
    public ResourceType? Type { get; set; }
    public string SearchText { get; set; } = "";
}

public sealed record ObjectPickerType(ResourceType Value, string Name);

public sealed record ObjectPickerChoice(
    ObjectModel Item,
    RoomOrganizationNodeModel Group,
    string SubgroupName,
    string TypeName,
    bool SubgroupFirst = false)
{
    public string Name => Item is LogicComponentModel ? Item.Name : Item.Id;

    public string DisplayName => SubgroupFirst
        ? (SubgroupName == "(No subgroup)" ? Name : $"{SubgroupName} - {Name}")
        : Name;

    public string SuggestionName => SubgroupFirst ? DisplayName : Name;

    public string Context => SubgroupName == "(No subgroup)"
        ? $"{TypeName} · {Group.Name}"
        : $"{TypeName} · {Group.Name} / {SubgroupName}";

    public string SearchLabel => $"{Name} {Item.Id} {Item.Name} {Context}";
}
