using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.LightEffects;

/// <summary>
/// Each check is null-tolerant at every level and treats a missing effect or frame list as false.
/// </summary>
public static class LightEffectChannels
{
    /// <summary>Indicates whether <c>Intensity</c> is present in at least one frame.</summary>
    public static bool HasIntensity(LightEffectDefinition? effect)
        => effect?.Frames?.Any(static frame => frame?.Intensity.HasValue ?? false) == true;

    /// <summary>Indicates whether <c>Color</c> is present in at least one frame.</summary>
    public static bool HasRgbColor(LightEffectDefinition? effect)
        => effect?.Frames?.Any(static frame => !string.IsNullOrWhiteSpace(frame?.Color)) == true;

    /// <summary>Indicates whether <c>Temperature</c> is present in at least one frame.</summary>
    public static bool HasTemperature(LightEffectDefinition? effect)
        => effect?.Frames?.Any(static frame => frame?.Temperature.HasValue ?? false) == true;

    /// <summary>
    /// Indicates whether at least one frame contains either color or color temperature.
    /// </summary>
    public static bool HasColorOrTemperature(LightEffectDefinition? effect)
        => effect?.Frames?.Any(static frame =>
            (frame?.Temperature.HasValue ?? false) ||
            !string.IsNullOrWhiteSpace(frame?.Color)) == true;
}

/// <summary>
/// Light Pattern made of frames. A frame stores at most one color source:
/// either an RGB <see cref="LightEffectFrame.Color"/> or a color <see cref="LightEffectFrame.Temperature"/>.
/// </summary>
public sealed class LightEffectDefinition
{
    /// <summary>
    /// Version, frame rate and loop are left out of the JSON when they hold their defaults, so a
    /// missing version reads back as 0.
    /// </summary>
    [JsonPropertyName("version")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Version { get; set; }
    [JsonPropertyName("frameRate")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int FrameRate { get; set; }
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
    [JsonPropertyName("loop")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Loop { get; set; }
    /// <summary>
    /// A null frame list is omitted entirely, which the validator treats differently from an empty
    /// array.
    /// </summary>
    [JsonPropertyName("frames")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LightEffectFrame[]? Frames { get; set; }
}

public sealed class LightEffectFrame
{
    /// <summary>
    /// All three channels are optional per frame; a frame keeps only the values it sets, and null
    /// ones are not written.
    /// </summary>
    [JsonPropertyName("intensity")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Intensity { get; set; }
    [JsonPropertyName("temperature")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Temperature { get; set; }
    [JsonPropertyName("color")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Color { get; set; }
}
