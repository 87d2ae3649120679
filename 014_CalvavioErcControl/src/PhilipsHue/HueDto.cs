/*
 * Describes one light, room or zone of a bridge, optionally bound to a device channel.
 */
using Calvavio.ErcBasics.Types;
using System;

namespace Calvavio.ErcControl.PhilipsHue;

public class HueLightInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string HueType { get; set; }

    public LightType LightType { get; set; }

    public DeviceChannel Channel { get; set; }
}
