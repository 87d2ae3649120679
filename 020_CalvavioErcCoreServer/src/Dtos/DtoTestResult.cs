namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// Result of a connection test (Hue bridge, Modbus TCP).
/// </summary>
public class DtoTestResult
{
    public bool Success { get; set; }

    public string Message { get; set; }
}
