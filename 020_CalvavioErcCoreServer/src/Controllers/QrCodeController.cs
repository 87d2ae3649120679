using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcControl;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>The QR code (PNG) of the core's /Prepper page, for a client to show to the room preparers.</summary>
[ApiController]
[Route("api/[controller]")]
public sealed class QrCodeController(IQrCodeService qrCodeService, IServerAddressesService serverAddressesService) : ExtendedControllerBase
{
    [HttpGet("GetPrepperQrCode")]
    [ProducesResponseType(typeof(FileStreamResult), 200)]
    public IActionResult GetPrepperQrCode()
    {
        try
        {
            return File(qrCodeService.GetPrepperUrlFromIpAddress(serverAddressesService.IpAddress), "image/png");
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
