namespace Calvavio.ErcLogics.Helpers
{
    using System;
    using System.Drawing;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// A <see cref="JsonConverter{T}"/> implementation that writes <see cref="Color"/> values as human readable strings
    /// and serializes all other objects normally.
    /// </summary>
    public class JsonColorConverter : JsonConverter<object>
    {
        /// <summary>
        /// Serializes the specified object.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="options">The options.</param>
        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            if (value is Color)
            {
                Color d = (Color)value;
                writer.WriteStringValue(d.ToString());
            }
            else
            {
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
            }
        }

        /// <summary>
        /// Deserializing is not supported.
        /// </summary>
        /// <exception cref="NotImplementedException">Deserialization is not supported.</exception>
        public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotImplementedException("Deserialization is not supported.");
    }
}
