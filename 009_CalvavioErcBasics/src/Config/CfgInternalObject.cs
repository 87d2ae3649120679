/*
 * Gives an internal object an id and a type; JSON writes the type by its enum name.
 */
using Calvavio.ErcBasics.Types;
using System;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

[Serializable]
public class CfgInternalObject : CfgOrganizedItem
{
    [XmlAttribute]
    public string Id { get; set; }
    
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public InternalObjectType ObjectType { get; set; }
}
