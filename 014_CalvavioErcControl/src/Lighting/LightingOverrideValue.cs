/*
 * Carries one lighting override request: an intensity plus either a color or a color temperature,
 * an optional raw byte value, and an internal pattern with its speed factor.
 */
using System.Drawing;
using Calvavio.ErcControl.DmxControl;

namespace Calvavio.ErcControl.Lighting;

public sealed record LightingOverrideValue(
    double Intensity,
    Color? Color = null,
    double? Temperature = null)
{
    public int? ByteValue { get; init; }
    internal LightPattern Pattern { get; init; }
    internal double PatternSpeedFactor { get; init; } = 1d;

    /// <summary>
    /// Construction checks nothing, so this must be called explicitly. NaN and infinity fail the
    /// range checks, and Pattern and PatternSpeedFactor are not checked.
    /// </summary>
    public void Validate()
    {
        if (ByteValue is < 0 or > 255)
            throw new ArgumentOutOfRangeException(nameof(ByteValue), "Value must be between 0 and 255.");
        if (!double.IsFinite(Intensity) || Intensity is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(Intensity), "Intensity must be between 0 and 1.");
        if (Temperature is not null && (!double.IsFinite(Temperature.Value) || Temperature.Value is < 0 or > 1))
            throw new ArgumentOutOfRangeException(nameof(Temperature), "Temperature must be between 0 and 1.");
        if (Color is not null && Temperature is not null)
            throw new ArgumentException("Specify either color or temperature.");
    }
}
