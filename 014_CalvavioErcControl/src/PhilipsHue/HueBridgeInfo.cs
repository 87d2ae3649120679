/*
 * Holds one bridge's identity and address as read from JSON, where id, internalipaddress and port
 * map to the properties, together with the lights, rooms, zones and scenes found on it.
 */
using System.Text.Json.Serialization;

namespace Calvavio.ErcControl.PhilipsHue
{
    public class HueBridgeInfo
    {
        [JsonPropertyName("id")]
        public string BridgeId { get; set; }

        [JsonPropertyName("internalipaddress")]
        public string IpAddress { get; set; }

        [JsonPropertyName("port")]
        public int Port { get; set; }

        public HueLightInfo[] Lights { get; set; }

        /// <summary>
        /// Rooms and zones reuse the light info type.
        /// </summary>
        public HueLightInfo[] Rooms { get; set; }

        public HueLightInfo[] Zones { get; set; }

        public HueSceneInfo[] Scenes { get; set; }
    }
}
