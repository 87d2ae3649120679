/*
 * Checks and reads a light command's level, given either as "ByteValue" or as "Intensity" but
 * never both.
 */
namespace Calvavio.ErcControl.Dispatcher;

internal static class LightCommandValue
{
    /// <summary>
    /// Both attributes present is invalid. A ByteValue must be an int in 0..255, and an Intensity
    /// must be a finite double. With neither present, the result is valid unless required is true.
    /// </summary>
    internal static bool IsValid(DispatchableCommand command, bool required = false)
    {
        var hasByteValue = command.ContainsAttribute("ByteValue");
        var hasIntensity = command.ContainsAttribute("Intensity");

        if (hasByteValue && hasIntensity)
        {
            return false;
        }

        if (hasByteValue)
        {
            return command.TryGetAttribute("ByteValue", out int byteValue)
                   && byteValue is >= 0 and <= 255;
        }

        if (hasIntensity)
        {
            return command.TryGetAttribute("Intensity", out double intensity)
                   && double.IsFinite(intensity);
        }

        return !required;
    }

    /// <summary>
    /// ByteValue 128 gives 128 / 255.0 ≈ 0.502. An Intensity is returned as given. Neither
    /// attribute passes IsValid but still returns false with intensity 0.
    /// </summary>
    internal static bool TryGetIntensity(DispatchableCommand command, out double intensity)
    {
        intensity = 0;
        if (!IsValid(command))
        {
            return false;
        }

        if (command.TryGetAttribute("ByteValue", out int byteValue))
        {
            intensity = byteValue / 255.0;
            return true;
        }

        return command.TryGetAttribute("Intensity", out intensity);
    }
}
