/*
 * Holds one named, typed value as text; Value starts as an empty string rather than null.
 */
using Calvavio.ErcBasics.Types;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgAttribute
{
    [XmlAttribute]
    public string Name { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public DataType DataType { get; set; }

    [XmlAttribute]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// A data type of Unknown writes no DataType attribute to the XML.
    /// </summary>
    public bool ShouldSerializeDataType()
    {
        return DataType != DataType.Unknown;
    }
}
