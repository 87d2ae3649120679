/*
 * Gives a resource type and display name to a view model that keeps no items of its own, so
 * loading, saving and closing a room leave the room untouched.
 */
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels
{
    /// <summary>
    /// Generic View Model used to abstract things like Inputs/Outputs/Virtual IO
    /// </summary>
    class GenericResourceViewModel : ResourceViewModelBase
    {
        /// <summary>
        /// Set once in the constructor and returned by ResourceType and ResourceCollectionName.
        /// </summary>
        public readonly Calvavio.ErcBasics.Types.ResourceType _resourceType;
        public readonly string _resourceName;
        public GenericResourceViewModel(Calvavio.ErcBasics.Types.ResourceType resourceType, string resourceName)
        {
            _resourceType = resourceType;
            _resourceName = resourceName;
        }

        public override Calvavio.ErcBasics.Types.ResourceType ResourceType {  get { return _resourceType; } }
        public override string ResourceCollectionName { get { return _resourceName;  } }

        public override void CloseRoom()
        { }

        public override void SaveRoom(RoomModel room)
        {
        }

        public override void SetRoom(RoomModel room)
        {
        }
    }
}
