using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>
/// Support logs: a client's log file is stored beside the core's own logs, and the logs of a
/// date range (yyyyMMdd) are sent to the log upload server (setting LogUpload:ServerUrl).
/// </summary>
[ApiController]
[Route("api/[controller]")]
public sealed class LogController(ILogService logService) : ExtendedControllerBase
{
    [HttpPost("UploadFile")]
    [DisableRequestSizeLimit]
    public async Task<IActionResult> UploadFile(long creationTimeUtc, long modifiedTimeUtc, IFormFile file)
    {
        try
        {
            await logService.SaveFileAsync(file, creationTimeUtc, modifiedTimeUtc);
            return Ok();
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    [HttpPost("UploadLogsToCalvavio")]
    public async Task<IActionResult> UploadLogsToCalvavio(string reference, string fromDate, string toDate)
    {
        try
        {
            await logService.UploadLogsToCalvavioAsync(reference, fromDate, toDate);
            return Ok();
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
