/*
 * Checks that a generated resource property and a ResourceManager built on the same base name both
 * resolve strings from the language assembly.
 */
using System.Resources;
using Calvavio.ErcLanguage;

namespace Calvavio.Tests.ErcLanguage;

public class ResourcesTests
{
    [Fact]
    public void KeysResolveFromTheEmbeddedResources()
    {
        Assert.Equal("Dimmer", Resources.enum_LightType_Dimmer);
        var manager = new ResourceManager("Calvavio.ErcLanguage.Resources", typeof(Resources).Assembly);
        Assert.False(string.IsNullOrEmpty(manager.GetString("message_CustomizePlayerHtml")));
    }
}
