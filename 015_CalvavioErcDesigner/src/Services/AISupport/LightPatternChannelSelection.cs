/*
 * Selects which light channels a pattern covers: intensity, color or temperature, or both.
 */
namespace Calvavio.ErcDesigner.Services.AISupport
{
    internal enum LightPatternChannelSelection
    {
        IntensityOnly,
        ColorOrTemperatureOnly,
        IntensityAndColorOrTemperature
    }
}
