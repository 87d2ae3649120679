/*
 * A CCT light: a cold and a warm white channel that always show a colour temperature (0 warm,
 * 1 cold); a colour sent to it is ignored.
 */
using Calvavio.ErcBasics.Config;

namespace Calvavio.ErcControl.DmxControl;

internal sealed class FxCct : FixturePart
{
    public FxCct(string id, CfgDmxChannelDefinition definition, int startIndex) : base(id, definition, startIndex)
    {
        UsesTemperature = true;
    }

    protected override (double Red, double Green, double Blue, double White, double Cold, double Warm) GetComponents()
    {
        UsesTemperature = true;
        return base.GetComponents();
    }
}
