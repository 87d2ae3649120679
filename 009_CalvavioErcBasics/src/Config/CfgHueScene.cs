/*
 * Identifies a Hue scene by Guid and name; both are written as XML elements.
 */
using System;

namespace Calvavio.ErcBasics.Config;

public class CfgHueScene
{
    public Guid Id { get; set; }
    public string Name { get; set; }
}
