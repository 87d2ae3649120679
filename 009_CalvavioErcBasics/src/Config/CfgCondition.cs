/*
 * A condition compares an object's value with a stored string by an operator; JSON writes the
 * operator by its enum name.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgCondition
{
    [XmlAttribute]
    public string ObjectId { get; set; }

    [XmlAttribute]
    public string Value { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public ConditionOperator ConditionOperator { get; set; }
}
