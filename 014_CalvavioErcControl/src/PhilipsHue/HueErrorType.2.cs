/*
 * Distinguishes a not-found result from other errors.
 */
namespace Calvavio.ErcControl.PhilipsHue;

public enum HueErrorType
{
    NotFound,
    Error
}
