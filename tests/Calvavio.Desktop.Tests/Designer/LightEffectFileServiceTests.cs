/*
 * Saves a two-frame light effect as "Old", then saves it again under a padded new name with the
 * old file name passed in. It checks the trimmed file name, that the old file is gone, that the
 * content round-trips, and that saving over an existing name with no old file is refused.
 */
using Calvavio.ErcBasics.LightEffects;
using Calvavio.ErcDesigner.Services;
using Xunit;

namespace Calvavio.Desktop.Tests.Designer;

public class LightEffectFileServiceTests
{
    [Fact]
    public void SavedUnderANewNameReadsBackAndReplacesTheOldFile()
    {
        var dir = Directory.CreateTempSubdirectory("rxeffect").FullName;
        try
        {
            var effect = new LightEffectDefinition
            {
                Version = LightEffectValidator.CurrentVersion, FrameRate = 10, Description = "pulse",
                Frames = [new LightEffectFrame { Intensity = 0.25 }, new LightEffectFrame { Intensity = 1, Color = "#FF0000" }]
            };
            var old = LightEffectFileService.Save(dir, null, "Old", effect);

            // "  Strobe " is trimmed and given the .rxeffect extension, and passing old as the
            // previous file removes it.
            var saved = LightEffectFileService.Save(dir, old, "  Strobe ", effect);

            Assert.Equal("Strobe.rxeffect", saved);
            Assert.False(File.Exists(Path.Combine(dir, old)));
            var read = LightEffectFileService.Load(Path.Combine(dir, saved));
            Assert.Equal("pulse", read.Description);
            Assert.Equal([0.25, 1.0], read.Frames!.Select(f => f.Intensity!.Value));
            Assert.Equal("#FF0000", read.Frames![1].Color);
            // Strobe.rxeffect already exists and no previous file is named, so the save throws
            // IOException.
            Assert.Throws<IOException>(() => LightEffectFileService.Save(dir, null, "Strobe", effect));
        }
        finally { Directory.Delete(dir, true); }
    }
}
