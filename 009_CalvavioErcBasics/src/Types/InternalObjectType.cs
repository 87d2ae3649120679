/*
 * Two kinds of internal object: Variable at 0 and Timer at 1.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum InternalObjectType
    {
        Variable,
        Timer,
    }

}
