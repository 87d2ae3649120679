/*
 * Runs LightPatternAiService over the stub AI client. When intensity and colour channels are
 * allowed, the stub's answer becomes one frame that the validator accepts. When only intensity
 * channels are selected, a request for colours is refused with an InvalidOperationException.
 */
using Calvavio.ErcBasics.LightEffects;
using Calvavio.ErcDesigner.Services.AISupport;
using Xunit;

namespace Calvavio.Desktop.Tests.Designer;

public class LightPatternAiServiceTests
{
    /// <summary>
    /// The current definition passed as context: the validator's current version at 10 frames per
    /// second, with no frames.
    /// </summary>
    private static readonly LightEffectDefinition Current = new() { Version = LightEffectValidator.CurrentVersion, FrameRate = 10 };

    [Fact]
    public async Task TheStubAnswersWithAPatternOfFrames()
    {
        var service = new LightPatternAiService(new StubAiSupportClient());

        var result = await service.GenerateAsync("warm glow", "Glow", null, Current,
            LightPatternChannelSelection.IntensityAndColorOrTemperature, CancellationToken.None);

        Assert.Equal("Glow", result.Name);
        var frame = Assert.Single(result.Definition.Frames!);
        Assert.Equal(0.65, frame.Intensity);
        Assert.Equal("#FF9A45", frame.Color);
        // With requireFrames set, an empty list means the generated definition has frames and
        // passes every check.
        Assert.Empty(LightEffectValidator.Validate(result.Definition, requireFrames: true));
    }

    [Fact]
    public async Task AColourRequestWithOnlyIntensityChannelsIsRefused()
    {
        var service = new LightPatternAiService(new StubAiSupportClient());

        // "rainbow colors" asks for colour, which IntensityOnly leaves out, so generation throws
        // instead of returning a pattern.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync("rainbow colors", "Rainbow", null,
            Current, LightPatternChannelSelection.IntensityOnly, CancellationToken.None));

        Assert.Contains("excluded by the selected Pattern channels", error.Message);
    }
}
