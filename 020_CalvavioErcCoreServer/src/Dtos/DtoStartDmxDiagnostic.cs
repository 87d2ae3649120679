using Calvavio.ErcControl.DmxControl;

namespace Calvavio.ErcCoreServer.Dtos;

public class DtoStartDmxDiagnostic
{
    public DmxDiagnosticPattern Pattern { get; set; }

    public int DurationSeconds { get; set; }
}
