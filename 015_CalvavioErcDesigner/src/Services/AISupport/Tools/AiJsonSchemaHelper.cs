/*
 * Builds JSON Schema fragments as nested dictionaries and serializes a finished schema to compact
 * JSON. ObjectSchema and Property produce the closed object nodes and typed leaf nodes that
 * callers nest inside each other, and Serialize turns the root dictionary into text with "$schema"
 * written as the first key.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text;
using System.Text.Encodings.Web;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>
/// Creates strict JSON Schema 2020-12 descriptors.
/// </summary>
internal static class AiJsonSchemaHelper
{
	public const string Draft202012 = "https://json-schema.org/draft/2020-12/schema";

	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		WriteIndented = false
	};

	/// <summary>
	/// The schema is serialized, parsed back and copied property by property so that "$schema" can
	/// be written first. Any "schema" or "$schema" key the caller set is dropped, so the result
	/// always carries Draft202012. The root must serialize to a JSON object, because
	/// EnumerateObject throws on any other kind of value.
	/// </summary>
	public static string Serialize(object schema)
	{
		using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(schema, JsonOptions));
		using MemoryStream stream = new MemoryStream();
		// The writer lives in its own block so that disposing it flushes the buffered output into
		// the stream before ToArray reads it.
		using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
		{
			writer.WriteStartObject();
			writer.WriteString("$schema", Draft202012);
			foreach (JsonProperty property in document.RootElement.EnumerateObject())
			{
				if (property.Name is not ("schema" or "$schema"))
				{
					property.WriteTo(writer);
				}
			}
			writer.WriteEndObject();
		}
		return Encoding.UTF8.GetString(stream.ToArray());
	}

	public static Dictionary<string, object?> ObjectSchema(
		string title,
		string description,
		Dictionary<string, object?> properties,
		IEnumerable<string> required)
	{
		return new Dictionary<string, object?>
		{
			["title"] = title,
			["description"] = description,
			["type"] = "object",
			["properties"] = properties,
			["required"] = required.ToArray(),
			["additionalProperties"] = false
		};
	}

	/// <summary>
	/// A null or unset optional argument adds no keyword. As a result, a null constant cannot be
	/// expressed as "const".
	/// </summary>
	public static Dictionary<string, object?> Property(
		string title,
		string type,
		string? description = null,
		object? constant = null,
		object[]? enumValues = null,
		double? minimum = null,
		double? maximum = null,
		bool nullable = false)
	{
		Dictionary<string, object?> result = new Dictionary<string, object?>
		{
			["title"] = title,
			["type"] = nullable ? new[] { type, "null" } : type
		};
		if (description != null)
		{
			result["description"] = description;
		}
		if (constant != null)
		{
			result["const"] = constant;
		}
		if (enumValues != null)
		{
			result["enum"] = enumValues;
		}
		if (minimum.HasValue)
		{
			result["minimum"] = minimum.Value;
		}
		if (maximum.HasValue)
		{
			result["maximum"] = maximum.Value;
		}
		return result;
	}
}
