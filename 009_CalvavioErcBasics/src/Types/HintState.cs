/*
 * Hint visibility; Undefined is 0, so an unset field reads as Undefined.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum HintState
    {
        Undefined,
        Visible,
        Hidden,
    }
}
