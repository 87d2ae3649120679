/*
 * Holds per-sensor settings as public fields, which XmlSerializer also serializes. It defaults to
 * a hysteresis of 0.05 and a value range of 0 to 1024.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgSensorSetup
{
    [XmlAttribute] public string?  Id          { get; set; }

    [XmlArrayItem("Threshold")]
    public double[] Thresholds = [];

    [XmlAttribute] public double   Hysteresis = 0.05;
    [XmlAttribute] public int      MinValue;
    [XmlAttribute] public int      MaxValue   = 1024;
}
