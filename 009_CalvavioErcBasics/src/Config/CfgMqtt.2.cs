/*
 * Holds the MQTT broker host and port, defaulting to localhost and 1883.
 */
namespace Calvavio.ErcBasics.Config;

public class CfgMqtt
{
    public string MqttHostName { get; set; } = "localhost";
    public int    MqttPort     { get; set; } = 1883;
}
