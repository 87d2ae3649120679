using System.Text.Json.Serialization;
using Calvavio.ErcControl.DmxControl;

namespace Calvavio.ErcCoreServer.Dtos;

public class DtoStartDmxDiagnostic
{
    /// <summary>Read by name (as ErcCoreApi sends it) or by number.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DmxDiagnosticPattern Pattern { get; set; }

    public int DurationSeconds { get; set; }
}
