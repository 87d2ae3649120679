/*
 * Gives one subgroup an Id and a display Name.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgRoomSubgroup
{
    [XmlAttribute] public string Id { get; set; } = null!;
    [XmlAttribute] public string Name { get; set; } = null!;
}
