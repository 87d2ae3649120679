/*
 * Checks a Light Pattern definition and collects every problem as a readable message instead of
 * stopping at the first one. EnsureValid turns a non-empty list into one InvalidDataException with
 * one message per line. A null definition or a null frame array ends the check early, so the
 * header rules apply only once frames exist. Each frame must control at least one channel, keep
 * its values between 0 and 1, and carry either a temperature or a six-digit hex color, not both.
 */
using System.Text.RegularExpressions;

namespace Calvavio.ErcBasics.LightEffects;

public static class LightEffectValidator
{
    public const int CurrentVersion = 1;
    public const int MaximumFrameRate = 46;
    public const int MaximumDurationSeconds = 600;
    /// <summary>
    /// Only '#' followed by exactly six hex digits passes, so '#FF0000' is accepted while named
    /// colors and forms such as '#FF0000FF' are rejected.
    /// </summary>
    private static readonly Regex RgbColorPattern = new("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

    public static IReadOnlyList<string> Validate(
        LightEffectDefinition? effect,
        bool requireFrames = false,
        int maximumDurationSeconds = MaximumDurationSeconds)
    {
        var messages = new List<string>();
        if (effect is null)
        {
            messages.Add("The Light Pattern definition is missing.");
            return messages;
        }
        // A pattern with no frame array counts as not yet authored: version and frame rate are not
        // checked, and it is an error only when frames are required.
        if (effect.Frames is null)
        {
            if (requireFrames) messages.Add("The Light Pattern does not contain any frames yet.");
            return messages;
        }
        if (effect.Version != CurrentVersion) messages.Add($"Unsupported Light Pattern version '{effect.Version}'.");
        if (effect.FrameRate is < 1 or > MaximumFrameRate) messages.Add("The Light Pattern uses an unsupported internal timing resolution.");
        if (requireFrames && effect.Frames.Length == 0) messages.Add("The Light Pattern does not contain any frames yet.");
        // The length limit in frames is rate times seconds, so at 46 frames per second and 600
        // seconds up to 27,600 frames pass; the FrameRate > 0 guard skips this check when the rate
        // is already reported invalid.
        if (effect.FrameRate > 0 && effect.Frames.Length > effect.FrameRate * maximumDurationSeconds)
            messages.Add($"The Light Pattern may not be longer than {maximumDurationSeconds} seconds.");

        for (int index = 0; index < effect.Frames.Length; index++)
        {
            LightEffectFrame? frame = effect.Frames[index];
            if (frame is null)
            {
                messages.Add($"Frame {index + 1} is missing.");
                continue;
            }
            if (!frame.Intensity.HasValue &&
                !frame.Temperature.HasValue &&
                string.IsNullOrWhiteSpace(frame.Color))
                messages.Add($"Frame {index + 1} does not control intensity, temperature or color.");
            if (frame.Intensity.HasValue && !IsFraction(frame.Intensity.Value))
                messages.Add($"Frame {index + 1} has an invalid intensity.");
            if (frame.Temperature.HasValue && !string.IsNullOrWhiteSpace(frame.Color))
                messages.Add($"Frame {index + 1} cannot contain both temperature and color.");
            if (frame.Temperature.HasValue && !IsFraction(frame.Temperature.Value))
                messages.Add($"Frame {index + 1} has an invalid temperature.");
            if (!string.IsNullOrWhiteSpace(frame.Color) && !RgbColorPattern.IsMatch(frame.Color))
                messages.Add($"Frame {index + 1} has an invalid RGB color.");
        }
        return messages;
    }

    public static void EnsureValid(
        LightEffectDefinition? effect,
        bool requireFrames = false,
        int maximumDurationSeconds = MaximumDurationSeconds)
    {
        IReadOnlyList<string> messages = Validate(effect, requireFrames, maximumDurationSeconds);
        if (messages.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, messages));
    }

    private static bool IsFraction(double value) => double.IsFinite(value) && value is >= 0 and <= 1;
}
