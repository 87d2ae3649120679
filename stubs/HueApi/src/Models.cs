/*
 * Stand-in for the Hue CLIP v2 client library's resource models (HueApi.Models): the light, grouped
 * light, room, zone, scene, bridge and bridge-home resources and the response envelope, with the
 * members ErcControl reads. Property names follow the bridge's JSON, so a model serialized with
 * default options reads back into another (ErcControl turns event data and grouped lights into
 * Light that way).
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HueApi.Models;

public class ResourceIdentifier
{
  [JsonPropertyName("rid")] public Guid Rid { get; set; }
  [JsonPropertyName("rtype")] public string Rtype { get; set; } = string.Empty;
}

public class Metadata
{
  [JsonPropertyName("name")] public string? Name { get; set; }
}

public class On
{
  [JsonPropertyName("on")] public bool IsOn { get; set; }
}

public class Dimming
{
  [JsonPropertyName("brightness")] public double Brightness { get; set; }
}

public class Dynamics
{
  [JsonPropertyName("duration"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Duration { get; set; }
}

public class XyPosition
{
  [JsonPropertyName("x")] public double X { get; set; }
  [JsonPropertyName("y")] public double Y { get; set; }
}

public class Gamut
{
  [JsonPropertyName("red")] public XyPosition? Red { get; set; }
  [JsonPropertyName("green")] public XyPosition? Green { get; set; }
  [JsonPropertyName("blue")] public XyPosition? Blue { get; set; }
}

public class Color
{
  [JsonPropertyName("xy")] public XyPosition? Xy { get; set; }
  [JsonPropertyName("gamut"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Gamut? Gamut { get; set; }
  [JsonPropertyName("gamut_type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? GamutType { get; set; }
}

public class MirekSchema
{
  [JsonPropertyName("mirek_minimum")] public int MirekMinimum { get; set; }
  [JsonPropertyName("mirek_maximum")] public int MirekMaximum { get; set; }
}

public class ColorTemperature
{
  [JsonPropertyName("mirek")] public int? Mirek { get; set; }
  [JsonPropertyName("mirek_valid")] public bool MirekValid { get; set; }
  [JsonPropertyName("mirek_schema"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public MirekSchema? MirekSchema { get; set; }
}

public class GradientPoint
{
  [JsonPropertyName("color")] public Color? Color { get; set; }
}

public class Gradient
{
  [JsonPropertyName("points")] public List<GradientPoint>? Points { get; set; }
  [JsonPropertyName("mode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Mode { get; set; }
}

/// <summary>Effect parameters are passed on as the bridge sent them.</summary>
public class EffectAction
{
  [JsonPropertyName("effect")] public string? Effect { get; set; }
  [JsonPropertyName("parameters"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public JsonElement? Parameters { get; set; }
}

public class EffectsV2
{
  [JsonPropertyName("action"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public EffectAction? Action { get; set; }
  [JsonPropertyName("status"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public EffectAction? Status { get; set; }
}

/// <summary>Fields every CLIP v2 resource carries.</summary>
public class HueResource
{
  [JsonPropertyName("id")] public Guid Id { get; set; }
  [JsonPropertyName("type")] public string? Type { get; set; }
  [JsonPropertyName("metadata"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Metadata? Metadata { get; set; }
}

/// <summary>Light state fields shared by the light and the grouped light.</summary>
public class LightStateResource : HueResource
{
  [JsonPropertyName("on"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public On? On { get; set; }
  [JsonPropertyName("dimming"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dimming? Dimming { get; set; }
  [JsonPropertyName("color_temperature"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ColorTemperature? ColorTemperature { get; set; }
  [JsonPropertyName("color"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Color? Color { get; set; }
}

public class Light : LightStateResource
{
  [JsonPropertyName("owner"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ResourceIdentifier? Owner { get; set; }
  [JsonPropertyName("gradient"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Gradient? Gradient { get; set; }
  [JsonPropertyName("effects_v2"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public EffectsV2? EffectsV2 { get; set; }
}

public class GroupedLight : LightStateResource
{
}

public class Room : HueResource
{
  [JsonPropertyName("children")] public List<ResourceIdentifier> Children { get; set; } = new();
  [JsonPropertyName("services")] public List<ResourceIdentifier> Services { get; set; } = new();
}

public class Zone : Room
{
}

public class BridgeHome : Room
{
}

public class Bridge : HueResource
{
  [JsonPropertyName("bridge_id")] public string? BridgeId { get; set; }
}

public class LightAction
{
  [JsonPropertyName("on"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public On? On { get; set; }
  [JsonPropertyName("dimming"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dimming? Dimming { get; set; }
  [JsonPropertyName("color"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Color? Color { get; set; }
  [JsonPropertyName("color_temperature"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ColorTemperature? ColorTemperature { get; set; }
  [JsonPropertyName("gradient"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Gradient? Gradient { get; set; }
  [JsonPropertyName("effects_v2"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public EffectsV2? EffectsV2 { get; set; }
  [JsonPropertyName("dynamics"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dynamics? Dynamics { get; set; }
}

public class SceneAction
{
  [JsonPropertyName("target")] public ResourceIdentifier Target { get; set; } = new();
  [JsonPropertyName("action")] public LightAction Action { get; set; } = new();
}

public class Scene : HueResource
{
  [JsonPropertyName("actions")] public List<SceneAction> Actions { get; set; } = new();
}

public class Error
{
  [JsonPropertyName("description")] public string? Description { get; set; }

  public override string ToString() => Description ?? string.Empty;
}

/// <summary>The bridge's answer envelope: {"errors": [...], "data": [...]}.</summary>
public class HueResponse<T>
{
  [JsonPropertyName("errors")] public List<Error> Errors { get; set; } = new();
  [JsonPropertyName("data")] public List<T> Data { get; set; } = new();

  [JsonIgnore] public bool HasErrors => Errors.Count > 0;
}

public class HuePutResponse : HueResponse<ResourceIdentifier>
{
}
