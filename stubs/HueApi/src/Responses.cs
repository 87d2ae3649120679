/*
 * Stand-in for the Hue CLIP v2 client library's event-stream models (HueApi.Models.Responses): one
 * event-stream message and the changed resources it carries. Fields other than id and type are kept
 * as they came and written back unchanged when the data is serialized.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HueApi.Models.Responses;

public class EventStreamResponse
{
  [JsonPropertyName("type")] public string? Type { get; set; }
  [JsonPropertyName("data")] public List<EventStreamData> Data { get; set; } = new();
}

public class EventStreamData
{
  [JsonPropertyName("id")] public Guid Id { get; set; }
  [JsonPropertyName("type")] public string? Type { get; set; }
  [JsonExtensionData] public Dictionary<string, JsonElement>? Fields { get; set; }
}

public class RegisterEntertainmentResult
{
  public string? Username { get; set; }
  public string? StreamingClientKey { get; set; }
}
