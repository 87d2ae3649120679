/*
 * Ties a named shortcut to what fires it and what it does, and says whether it is offered while
 * the game runs, while it is stopped, or both. Both flags start true, and Trigger and Command
 * start as new objects.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgQuickControl
{
    [XmlAttribute]
    public string Id { get; set; }

    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public bool AvailableWhenGameRunning { get; set; } = true;

    [XmlAttribute]
    public bool AvailableWhenGameStopped { get; set; } = true;

    public CfgQuickControlTrigger Trigger { get; set; } = new();

    public CfgQuickControlCommand Command { get; set; } = new();
}
