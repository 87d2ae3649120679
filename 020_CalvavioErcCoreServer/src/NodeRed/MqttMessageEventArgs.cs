using Calvavio.ErcControl;
using Serilog;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;

namespace Calvavio.ErcCoreServer.NodeRed
{
    /// <summary>
    /// Event arguments carrying an MQTT topic and its payload
    /// </summary>
    public class MqttMessageEventArgs : EventArgs
    {
        public string Topic { get; set; }
        public string Payload { get; set; }
    }
}
