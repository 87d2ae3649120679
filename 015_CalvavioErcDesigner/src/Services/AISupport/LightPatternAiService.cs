/*
 * Sends the instruction, requested name, current file name, channel selection and current
 * definition as JSON to the AI client, then cuts the JSON object out of the answer and builds a
 * LightEffectDefinition from it. Keyframes are sorted by time and sampled once per frame across
 * the cycle. Intensity noise modulations then jitter the sampled intensities, and ensureOff zeroes
 * the last frame. A reported missing channel or an empty keyframe list ends in
 * InvalidOperationException, while absent or wrongly typed properties fall back to defaults
 * through the Get helpers.
 */
using System.Text.Json;
using Calvavio.ErcBasics.LightEffects;

namespace Calvavio.ErcDesigner.Services.AISupport
{
    /// <summary>
    /// Asks the AI service for a DMX Light Pattern and turns the returned keyframes and
    /// modulations into the frames of a LightEffectDefinition.
    /// </summary>
    internal sealed class LightPatternAiService
    {
        private const int DefaultFrameRate = 30;
        private readonly IAiSupportClient _client;

        public LightPatternAiService(IAiSupportClient client)
        {
            _client = client;
        }

        public async Task<GeneratedLightPattern> GenerateAsync(string instruction, string? requestedName, string? currentFileName,
            LightEffectDefinition current, LightPatternChannelSelection channelSelection, CancellationToken cancellationToken)
        {
            var request = new AiChatRequest
            {
                SystemPrompt = "You create a DMX Light Pattern for the Calvavio ERC Designer. Answer with one JSON object: "
                    + "missingRequiredChannel, missingChannelMessage, suggestedResolution, patternName, description, cycleMs, loop, "
                    + "ensureOff, mixMode, keyframes [{atMs, interpolation (Linear|Hold), intensity 0..1, colorTemperature, color #RRGGBB}] "
                    + "and modulations [{attribute, mode, amount, ratePerSecond, min, max, step, seed}]. Use only the channels in channelSelection.",
                UserMessage = JsonSerializer.Serialize(new
                {
                    instruction,
                    requestedName,
                    currentFileName,
                    channelSelection = channelSelection.ToString(),
                    current
                })
            };
            AiChatResponse response = await _client.SendMessageAsync(request, cancellationToken);
            // A cancellation that arrives while the request is running stops here, before any
            // parsing.
            cancellationToken.ThrowIfCancellationRequested();

            using JsonDocument document = JsonDocument.Parse(Workflow.AiWorkflowJson.ExtractJson(response.AssistantMessage ?? string.Empty));
            JsonElement root = document.RootElement;
            // The exception message joins the two texts that are not blank; when both are blank
            // the message is empty.
            if (GetBool(root, "missingRequiredChannel"))
            {
                throw new InvalidOperationException(string.Join(" ",
                    new[] { GetString(root, "missingChannelMessage"), GetString(root, "suggestedResolution") }
                        .Where(text => !string.IsNullOrWhiteSpace(text))));
            }

            // The current frame rate is kept only when it lies between 1 and the validator's
            // maximum; a null current definition or an out-of-range rate gives 30.
            int frameRate = current?.FrameRate is > 0 and <= LightEffectValidator.MaximumFrameRate ? current.FrameRate : DefaultFrameRate;
            // A keyframe without a numeric atMs sorts as time 0.
            var keyframes = root.TryGetProperty("keyframes", out JsonElement keyframeArray) && keyframeArray.ValueKind == JsonValueKind.Array
                ? keyframeArray.EnumerateArray().OrderBy(k => GetDouble(k, "atMs") ?? 0d).ToArray()
                : [];
            if (keyframes.Length == 0)
                throw new InvalidOperationException("The AI service returned a Light Pattern without keyframes.");

            // The cycle is stretched to the last keyframe's time so that every keyframe is
            // reached. Example: cycleMs 2000 at 30 fps gives 60 frames at 0, 33.3 and so on up to
            // 1966.7 ms; a zero cycle still yields one frame.
            double cycleMs = Math.Max(GetDouble(root, "cycleMs") ?? 0d, GetDouble(keyframes[^1], "atMs") ?? 0d);
            int frameCount = Math.Max(1, (int)Math.Round(cycleMs / 1000d * frameRate));
            var frames = new LightEffectFrame[frameCount];
            for (int index = 0; index < frameCount; index++)
            {
                frames[index] = Sample(keyframes, index * 1000d / frameRate);
            }
            if (root.TryGetProperty("modulations", out JsonElement modulations) && modulations.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement modulation in modulations.EnumerateArray())
                    ApplyIntensityNoise(frames, modulation);
            }
            // A pattern of a single frame is left as it is, as is a last frame with no intensity.
            if (GetBool(root, "ensureOff") && frames.Length > 1 && frames[^1].Intensity is not null)
                frames[^1].Intensity = 0d;

            var definition = new LightEffectDefinition
            {
                Version = LightEffectValidator.CurrentVersion,
                FrameRate = frameRate,
                Description = GetString(root, "description") ?? string.Empty,
                Loop = GetBool(root, "loop"),
                Frames = frames
            };
            string name = GetString(root, "patternName");
            // A blank patternName falls back to requestedName, then to an empty string.
            return new GeneratedLightPattern(string.IsNullOrWhiteSpace(name) ? requestedName ?? string.Empty : name, definition);
        }

        private static LightEffectFrame Sample(JsonElement[] keyframes, double atMs)
        {
            // Times before the first keyframe find no match (a default JsonElement is Undefined)
            // and hold the first keyframe.
            JsonElement before = keyframes.LastOrDefault(k => (GetDouble(k, "atMs") ?? 0d) <= atMs);
            if (before.ValueKind == JsonValueKind.Undefined) before = keyframes[0];
            JsonElement after = keyframes.FirstOrDefault(k => (GetDouble(k, "atMs") ?? 0d) > atMs);
            double t = 0d;
            // Only a Linear keyframe that has a later keyframe blends toward it; Hold, unknown
            // modes and the last keyframe keep their own values with t at 0. Example: intensity
            // 0.2 at 0 ms (Linear) and 0.8 at 1000 ms give 0.35 at 250 ms.
            if (after.ValueKind != JsonValueKind.Undefined
                && string.Equals(GetString(before, "interpolation"), "Linear", StringComparison.OrdinalIgnoreCase))
            {
                double start = GetDouble(before, "atMs") ?? 0d, end = GetDouble(after, "atMs") ?? 0d;
                // Equal times give t = 0, which avoids a division by zero.
                t = end > start ? (atMs - start) / (end - start) : 0d;
            }
            else
            {
                after = before;
            }
            return new LightEffectFrame
            {
                Intensity = Lerp(GetDouble(before, "intensity"), GetDouble(after, "intensity"), t),
                Temperature = Lerp(GetDouble(before, "colorTemperature"), GetDouble(after, "colorTemperature"), t),
                Color = t < 0.5 ? GetString(before, "color") : GetString(after, "color")
            };
        }

        /// <summary>
        /// When one side is null the other is taken unblended, so a value that is present in only
        /// one keyframe is held flat.
        /// </summary>
        private static double? Lerp(double? from, double? to, double t) =>
            from is null ? to : to is null ? from : from + (to - from) * t;

        /// <summary>
        /// Only an Intensity modulation in Noise mode is applied; rate, min, max and step are not
        /// read, and a non-positive amount does nothing.
        /// </summary>
        private static void ApplyIntensityNoise(LightEffectFrame[] frames, JsonElement modulation)
        {
            if (!string.Equals(GetString(modulation, "attribute"), "Intensity", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GetString(modulation, "mode"), "Noise", StringComparison.OrdinalIgnoreCase))
                return;
            double amount = GetDouble(modulation, "amount") ?? 0d;
            if (amount <= 0d) return;
            // A fixed seed makes the noise repeat identically across runs.
            var random = new Random((int)(GetDouble(modulation, "seed") ?? 0d));
            foreach (LightEffectFrame frame in frames.Where(f => f.Intensity is not null))
                frame.Intensity = Math.Clamp(frame.Intensity!.Value + (random.NextDouble() * 2d - 1d) * amount, 0d, 1d);
        }

        private static string? GetString(JsonElement element, string name) =>
            element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        private static double? GetDouble(JsonElement element, string name) =>
            element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

        private static bool GetBool(JsonElement element, string name) =>
            element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
    }
}
