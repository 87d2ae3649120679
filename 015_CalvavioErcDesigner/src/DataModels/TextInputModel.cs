/*
 * Object model whose resource type is fixed to TextInput, with nothing added.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels;

public class TextInputModel : ObjectModel
{
    public override ResourceType ResourceType => ResourceType.TextInput;
}
