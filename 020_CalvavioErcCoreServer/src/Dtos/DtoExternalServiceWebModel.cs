namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// The configured external web service device (media or audio box) a web client serves.
/// </summary>
public class DtoExternalServiceWebModel
{
    public string DeviceId { get; set; }
}
