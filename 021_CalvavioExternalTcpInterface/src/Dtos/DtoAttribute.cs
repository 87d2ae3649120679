using Calvavio.ExternalTcpInterface.Types;
using System.Text.Json.Serialization;

namespace Calvavio.ExternalTcpInterface.Dtos
{
    public class DtoAttribute
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
