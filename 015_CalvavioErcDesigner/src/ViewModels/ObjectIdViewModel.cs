/*
 * Pairs an editable object ID with its original value as two plain settable properties.
 */
namespace Calvavio.ErcDesigner.ViewModels {
    public class ObjectIdViewModel {
        public string OriginalObjectId { get; set; }
        public string ObjectId { get; set; }
    }
}
