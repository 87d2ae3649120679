/*
 * Creates the fixture part for one light of a DMX fixture, or a virtual one that only tracks the
 * commanded value of a light group (its frame is a scratch buffer).
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.DmxControl;

internal static class DmxFixturePartFactory
{
    /// <param name="startIndex">Zero-based index of the part's first channel in the 512-byte frame.</param>
    public static FixturePart Create(string objectId, CfgDmxChannelDefinition definition, int startIndex)
    {
        return definition.ResourceType == ResourceType.Light && definition.LightType == LightType.Cct
            ? new FxCct(objectId, definition, startIndex)
            : new FxLight(objectId, definition, startIndex);
    }

    public static FixturePart CreateVirtualStatusFixture(string objectId, LightType lightType)
    {
        return Create(objectId, new CfgDmxChannelDefinition { Name = objectId, LightType = lightType }, 0);
    }
}
