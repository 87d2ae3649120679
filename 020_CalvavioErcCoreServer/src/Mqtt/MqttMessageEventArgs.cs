/*
 * Carries one MQTT message's topic and text payload to event handlers.
 */
using System;

namespace Calvavio.ErcCoreServer.Mqtt
{
    public class MqttMessageEventArgs : EventArgs
    {
        public string Topic { get; set; }
        public string Payload { get; set; }
    }
}
