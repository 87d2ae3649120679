/*
 * Lists default commands; the XML writer skips the whole Commands element when the list is empty.
 */
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;

namespace Calvavio.ErcBasics.Config;

public class CfgDefaults
{
    [XmlArrayItem("Command")]
    public List<CfgCommand> Commands { get; set; } = [];

    public bool ShouldSerializeCommands()
    {
        return Commands.Any();
    }
}
