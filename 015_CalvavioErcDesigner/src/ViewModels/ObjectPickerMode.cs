/*
 * Lists object picker selection modes; Group is zero and is the default.
 */
using Calvavio.ErcPrimitives;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Delimits different types of object selection
/// </summary>
public enum ObjectPickerMode
{
    Group,
    Type,
    Search
}
