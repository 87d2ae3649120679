namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// Hue bridge found with its link button pressed, with the keys it handed out.
/// </summary>
public class DtoAuthResult
{
    public bool Success { get; set; }

    public string BridgeId { get; set; }

    public string IpAddress { get; set; }

    public string ApiKey { get; set; }

    public string ClientKey { get; set; }

    public string Message { get; set; }
}
