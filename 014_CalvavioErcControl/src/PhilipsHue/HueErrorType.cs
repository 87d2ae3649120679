/*
 * Hue error categories that tell a missing resource apart from any other error.
 */
namespace Calvavio.ErcControl.PhilipsHue
{
    public enum HueErrorType
    {
        NotFound = 0,
        Error = 1,
    }
}
