/*
 * Broker connection settings, defaulting to localhost on port 1883, the standard unencrypted MQTT
 * port.
 */
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgMqtt
{
    public string MqttHostName { get; set; } = "localhost";
    public int MqttPort { get; set; } = 1883;
}
