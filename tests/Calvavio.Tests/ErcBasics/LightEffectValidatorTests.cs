/*
 * Checks LightEffectValidator on effects read from JSON. EnsureValid turns a problem into an
 * InvalidDataException, Validate returns every message in order, and missing frames count as a
 * problem only when requireFrames is set.
 */
using System.Text.Json;
using Calvavio.ErcBasics.LightEffects;

namespace Calvavio.Tests.ErcBasics;

public class LightEffectValidatorTests
{
    static LightEffectDefinition Read(string json) => JsonSerializer.Deserialize<LightEffectDefinition>(json)!;

    [Fact]
    public void ValidEffectPasses_BrokenRuleIsRefused()
    {
        // Each frame controls exactly one of intensity, color or temperature, so nothing is
        // thrown.
        LightEffectValidator.EnsureValid(Read("""{"version":1,"frameRate":25,"frames":[{"intensity":0.5},{"color":"#FF8800"},{"temperature":1}]}"""), true);

        var ex = Assert.Throws<InvalidDataException>(() => LightEffectValidator.EnsureValid(
            Read("""{"version":1,"frameRate":25,"frames":[{"intensity":0.5},{"temperature":0.2,"color":"#FF8800"}]}""")));
        Assert.Equal("Frame 2 cannot contain both temperature and color.", ex.Message);
    }

    [Fact]
    public void FrameChecksReportEveryProblem()
    {
        // This effect breaks several rules at once: version 2, three frames at one frame per
        // second against a two second limit, an empty frame, an intensity above 1 and a color that
        // is not #RRGGBB. Frame numbers in the messages count from 1.
        var messages = LightEffectValidator.Validate(
            Read("""{"version":2,"frameRate":1,"frames":[{},{"intensity":1.5},{"color":"red"}]}"""),
            maximumDurationSeconds: 2);
        Assert.Equal(
        [
            "Unsupported Light Pattern version '2'.",
            "The Light Pattern may not be longer than 2 seconds.",
            "Frame 1 does not control intensity, temperature or color.",
            "Frame 2 has an invalid intensity.",
            "Frame 3 has an invalid RGB color."
        ], messages);
    }

    [Fact]
    public void MissingFramesFailOnlyWhenRequired()
    {
        // Version 9 with no frames gives no message by default, and only the missing-frames
        // message when requireFrames is true.
        var effect = Read("""{"version":9}""");
        Assert.Empty(LightEffectValidator.Validate(effect));
        Assert.Equal(["The Light Pattern does not contain any frames yet."], LightEffectValidator.Validate(effect, requireFrames: true));
    }
}
