/*
 * Pairs one trigger with one command for a quick control, which is available by default both while
 * a game runs and while it is stopped. Trigger and Command start as new instances, so they are not
 * null when XML omits them.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgQuickControl
{
    [XmlAttribute] public string?                Id                    { get; set; }
    [XmlAttribute] public string?                Name                  { get; set; }
    [XmlAttribute] public bool                   AvailableWhenGameRunning { get; set; } = true;
    [XmlAttribute] public bool                   AvailableWhenGameStopped { get; set; } = true;
    public CfgQuickControlTrigger Trigger               { get; set; } = new();
    public CfgQuickControlCommand Command               { get; set; } = new();
}
