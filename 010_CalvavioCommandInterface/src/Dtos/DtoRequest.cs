using System.Text.Json;
using System.Text.Json.Serialization;
using Calvavio.CommandInterface.Types;


namespace Calvavio.CommandInterface.Dtos;


public class DtoRequest
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RequestType RequestType { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DtoServerInfo ServerInfo { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DtoGameInfo GameInfo { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DtoCommand Command { get; set; }


    public string ToJson(bool indented = false)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = indented,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        return JsonSerializer.Serialize(this, options);
    }


    public static DtoRequest FromJson(string jsonString)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        return JsonSerializer.Deserialize<DtoRequest>(jsonString, options);
    }
}
