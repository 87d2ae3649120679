/*
 * Describes one command aimed at an object, with optional timing and attributes. Times are held as
 * TimeSpan for code and JSON, while XML reads and writes them through string shadow properties in
 * the xs:duration text form.
 */
using System;
using Calvavio.ErcBasics.Types;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgCommand
{
    [XmlAttribute]
    public string ObjectId { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public CommandType CommandType { get; set; }

    [XmlIgnore]
    public TimeSpan PointInTime { get; set; }

    /// <summary>
    /// XmlConvert turns 90 seconds into text like PT1M30S, and an unparseable string throws a
    /// FormatException while the XML is read.
    /// </summary>
    [JsonIgnore]
    [XmlAttribute("PointInTime", DataType = "duration")]
    public string XmlPointInTime
    {
        get => XmlConvert.ToString(PointInTime);
        set => PointInTime = XmlConvert.ToTimeSpan(value);
    }

    [XmlIgnore]
    public TimeSpan MediaDuration { get; set; }

    [JsonIgnore]
    [XmlAttribute("MediaDuration", DataType = "duration")]
    public string XmlMediaDuration
    {
        get => XmlConvert.ToString(MediaDuration);
        set => MediaDuration = XmlConvert.ToTimeSpan(value);
    }

    [XmlArrayItem("Attribute")]
    public CfgAttribute[] Attributes { get; set; } = [];

    public bool ShouldSerializeAttributes()
    {
        return Attributes.Length > 0;
    }

    /// <summary>
    /// A zero time is left out, so a missing attribute reads back as TimeSpan.Zero.
    /// </summary>
    public bool ShouldSerializeXmlPointInTime()
    {
        return PointInTime != TimeSpan.Zero;
    }

    public bool ShouldSerializeXmlMediaDuration()
    {
        return MediaDuration != TimeSpan.Zero;
    }
}
