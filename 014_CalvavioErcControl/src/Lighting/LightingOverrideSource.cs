/*
 * Kinds of lighting override origin, passed with each override request.
 */
namespace Calvavio.ErcControl.Lighting
{
    public enum LightingOverrideSource
    {
        Hint = 0,
        Support = 1,
        RoomPreset = 2,
    }
}
