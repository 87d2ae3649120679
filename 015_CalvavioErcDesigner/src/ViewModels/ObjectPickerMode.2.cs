/*
 * Three ways to pick objects; Group, value zero, is the default.
 */
namespace Calvavio.ErcDesigner.ViewModels
{
    public enum ObjectPickerMode
    {
        Group,
        Type,
        Search
    }
}
