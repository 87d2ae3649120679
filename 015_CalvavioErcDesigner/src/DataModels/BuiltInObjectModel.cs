/*
 * Built-in resource object: its id and type are fixed at construction, and it reports no
 * interaction state.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner.DataModels
{
    public class BuiltInObjectModel : ObjectModel
    {
        public ResourceType _resourceType;

        public override string Id
        {
            get => base.Id;
            set
            {
                // Assignments are ignored and only logged as errors, so the id stays as
                // constructed.
                TraceLog.Error("Not allowed to set new id for BuiltIn object. BuiltInId " + Id + ", NewId: " + value);
            }
        }
        public override ResourceType ResourceType => _resourceType;
        public override bool HasInteractionState => false;

        public BuiltInObjectModel(string id, ResourceType resourceType)
        {
            // Goes to base.Id to bypass the rejecting override.
            base.Id = id;
            _resourceType = resourceType;
        }
    }
}
