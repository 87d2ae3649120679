/*
 * Bridge description whose id, internalipaddress and port come from JSON; Lights, Rooms, Zones and
 * Scenes have no name attribute, so they use the property names.
 */
using System.Text.Json.Serialization;

namespace Calvavio.ErcControl.PhilipsHue
{
    public class HueBridgeInfo
    {
        [JsonPropertyName("id")]
        public string? BridgeId { get; set; }
        [JsonPropertyName("internalipaddress")]
        public string? IpAddress { get; set; }
        [JsonPropertyName("port")]
        public int Port { get; set; }

        public HueLightInfo[]? Lights { get; set; }
        public HueLightInfo[]? Rooms { get; set; }
        public HueLightInfo[]? Zones { get; set; }
        public HueSceneInfo[]? Scenes { get; set; }
    }
}
