/*
 * Outgoing response DTO with camel-case JSON conversion in both directions.
 */
using Calvavio.ExternalTcpInterface.Types;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calvavio.ExternalTcpInterface.Dtos
{
    public class DtoResponse
    {
        /// <summary>
        /// Written as the ResponseType name, for example "HeartBeatReply", not its number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ResponseType ResponseType { get; set; }
        /// <summary>
        /// A null StatusReport or ObjectInfo is omitted from the JSON instead of being written as
        /// null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DtoStatusReport StatusReport { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DtoObjectInfo ObjectInfo { get; set; }

        /// <summary>
        /// Creates new options on each call and writes camel-case names, so ResponseType becomes
        /// "responseType".
        /// </summary>
        public string ToJson(bool indented = false)
        {
            var options = new JsonSerializerOptions { WriteIndented = indented, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            return JsonSerializer.Serialize(this, options);
        }

        /// <summary>
        /// Returns null when the input is the JSON literal null.
        /// </summary>
        public static DtoResponse? FromJson(string jsonString)
        {
            var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
            return JsonSerializer.Deserialize<DtoResponse>(jsonString, options);
        }

    }
}
