/*
 * Represents a resource category whose type and collection name are fixed at construction. It
 * keeps no items, so setting, saving and closing a room never read or change the room model.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

internal class GenericResourceViewModel(ResourceType resourceType, string resourceName) : ResourceViewModelBase
{
    public override ResourceType ResourceType => _resourceType;
    public readonly ResourceType _resourceType = resourceType;

    public override string ResourceCollectionName => _resourceName;
    public readonly string _resourceName = resourceName;

    public override void CloseRoom()
    { }

    public override void SaveRoom(RoomModel room)
    { }

    public override void SetRoom(RoomModel room)
    {}
}
