/*
 * Checks that a light command carries at most one of ByteValue and Intensity, and that the value
 * it carries is well-formed. It then turns either value into a brightness fraction. IsValid is the
 * gate: TryGetIntensity calls it first and only then reads the value, dividing a ByteValue by 255.
 */
#nullable enable

namespace Calvavio.ErcControl.Dispatcher;

/// <summary>
/// Validation and typed conversion for the single numeric value a light output can carry: either the classic
/// Intensity fraction (0 to 1) of brightness attributes or the direct channel level (0 to 255) of ByteValue.
/// ByteValue skips the classic attributes' roughly 1/255 quantization of the output channel for each RGB(WW)
/// color channel, which would otherwise flatten the smooth part of color transitions on high-resolution fixtures.
/// </summary>
internal static class LightCommandValue
{
    /// <summary>
    /// A command carries at most one of the two values, and must carry one when required. Exceptions: a
    /// command must not carry both; a ByteValue must lie within 0-255; an Intensity must be a finite number
    /// (non-finite values would otherwise drop silently at device conversion or caught conversion paths).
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
            // The cast does not convert, so a ByteValue stored as any type other than int, such as
            // a string or a long, makes the command invalid.
            return command.TryGetAttribute("ByteValue", out int byteValue) &&
                byteValue >= 0 && byteValue <= 255;
        }

        if (hasIntensity)
        {
            // Intensity must be stored as a double; a boxed int or float fails the cast, which
            // makes the command invalid.
            return command.TryGetAttribute("Intensity", out double intensity) &&
                double.IsFinite(intensity);
        }

        // A command with neither value is valid unless a value is required.
        return !required;
    }

    /// <summary>
    /// Brightness fraction (0-255 mapped to 0-1) of a carried value; false when the command needs no check
    /// (no value present) or carries an invalid one.
    /// </summary>
    internal static bool TryGetIntensity(DispatchableCommand command, out double intensity)
    {
        intensity = 0;
        if (!IsValid(command))
        {
            return false;
        }

        // Example: a ByteValue of 128 gives an intensity of 128 / 255, about 0.502.
        if (command.TryGetAttribute("ByteValue", out int byteValue))
        {
            intensity = byteValue / 255d;
            return true;
        }

        // Intensity is returned without clamping, so a finite 1.5 comes back as 1.5; a command
        // with neither value returns false here.
        return command.TryGetAttribute("Intensity", out intensity);
    }
}
