/*
 * Holds the work-light and demo override switch settings, each created at construction so neither
 * starts as null.
 */
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public sealed record CfgOverrideLightSwitches
{
    public CfgOverrideLightSwitch WorkLight { get; set; } = new();

    public CfgOverrideLightSwitch Demo { get; set; } = new();

    /// <summary>
    /// A plain with expression would share the two switch records with the original. This gives the
    /// copy its own instances and replaces a null switch with a default one.
    /// </summary>
    public CfgOverrideLightSwitches Copy()
    {
        return this with
        {
            WorkLight = WorkLight == null ? new CfgOverrideLightSwitch() : WorkLight with { },
            Demo = Demo == null ? new CfgOverrideLightSwitch() : Demo with { }
        };
    }

}
