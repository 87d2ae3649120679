using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Json;

/// <summary>
/// Reads an ISO 8601 date-time string; a value without an offset is taken as local time.
/// Writes the round-trip format with its offset.
/// </summary>
public sealed class JsonLocalDateTimeConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTimeOffset.Parse(reader.GetString() ?? throw new JsonException("A date-time value is missing."),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("O", CultureInfo.InvariantCulture));
}
