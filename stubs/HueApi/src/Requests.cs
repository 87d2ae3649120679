/*
 * Stand-in for the Hue CLIP v2 client library's update bodies (HueApi.Models.Requests): the PUT
 * bodies for a light, a grouped light and a scene recall. Fields left null are not sent.
 */
using System.Text.Json.Serialization;

namespace HueApi.Models.Requests;

public class UpdateGroupedLight
{
  [JsonPropertyName("on"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public On? On { get; set; }
  [JsonPropertyName("dimming"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dimming? Dimming { get; set; }
  [JsonPropertyName("color"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Color? Color { get; set; }
  [JsonPropertyName("color_temperature"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ColorTemperature? ColorTemperature { get; set; }
  [JsonPropertyName("dynamics"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dynamics? Dynamics { get; set; }
}

public class UpdateLight : UpdateGroupedLight
{
  [JsonPropertyName("gradient"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Gradient? Gradient { get; set; }
  [JsonPropertyName("effects_v2"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public EffectsV2? EffectsV2 { get; set; }
}

[JsonConverter(typeof(JsonStringEnumConverter<SceneRecallAction>))]
public enum SceneRecallAction
{
  active,
}

public class Recall
{
  [JsonPropertyName("action")] public SceneRecallAction Action { get; set; }
}

public class UpdateScene
{
  [JsonPropertyName("recall"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Recall? Recall { get; set; }
}
