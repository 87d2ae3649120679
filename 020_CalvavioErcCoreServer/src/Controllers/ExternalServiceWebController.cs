using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Calvavio.ErcCoreServer.Services;
using Calvavio.ErcCoreServer.Types;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>
/// The page of a Media Box or Web Player device. The Media Box opens ExternalServiceWeb?numId=
/// with the numeric id the core gave it; that leads to the device's own files (mediaplayer.html,
/// mediaplayer.js, uploaded by the Designer as "&lt;deviceId&gt;_&lt;file&gt;") and to the room's media.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class ExternalServiceWebController(IExternalServiceWebService externalServiceWebService) : ExtendedControllerBase
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public IActionResult Index(int numId) =>
        Serve(() => Redirect($"/ExternalServiceWeb/{Uri.EscapeDataString(externalServiceWebService.GetModelByNumId(numId).DeviceId)}/mediaplayer.html"));

    [HttpGet("ExternalServiceWeb/{deviceId}/{fileName}")]
    public IActionResult DeviceFile(string deviceId, string fileName) => Serve(() => FileOf(deviceId, deviceId + "_" + fileName));

    [HttpGet("ExternalServiceWeb/{deviceId}/Media/{fileName}")]
    public IActionResult Media(string deviceId, string fileName) => Serve(() => FileOf(deviceId, fileName));

    private IActionResult FileOf(string deviceId, string fileName) =>
        File(externalServiceWebService.GetFile(deviceId, fileName),
            ContentTypes.TryGetContentType(fileName, out var contentType) ? contentType : "application/octet-stream", enableRangeProcessing: true);

    private IActionResult Serve(Func<IActionResult> result)
    {
        try
        {
            return result();
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
