/*
 * Gives an override light switch a title and says when the game host shows it and whether reset
 * turns it on. As a record, it compares by value and copies through with.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public sealed record CfgOverrideLightSwitch
{
    [XmlAttribute]
    public string CustomTitle { get; set; }

    [XmlAttribute]
    public bool ShowInGameHostWhenStopped { get; set; }

    [XmlAttribute]
    public bool ShowInGameHostWhenRunning { get; set; }

    [XmlAttribute]
    public bool AutoSwitchOnOnReset { get; set; }

}
