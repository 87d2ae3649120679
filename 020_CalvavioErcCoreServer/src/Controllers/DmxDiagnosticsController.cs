/*
 * Starts, stops and reports DMX diagnostic runs for a single device addressed in the route,
 * delegating each request to ErcCoreService. A ServiceException from the service is turned into a
 * 404, 400 or 500 problem response by the inherited GetResult, so unknown devices or rejected
 * parameters do not surface as unhandled errors.
 */
using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcControl.DmxControl;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;

[ApiController]
[Route("api/dmx-diagnostics")]
public sealed class DmxDiagnosticsController : ExtendedControllerBase
{
    private ErcCoreService _ercCore;
    public DmxDiagnosticsController(ErcCoreService ercCoreService)
    {
        _ercCore = ercCoreService;
    }

    [HttpPost("{deviceId}/start")]
    [ProducesResponseType(typeof(DmxDiagnosticStatus), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public IActionResult Start(
        string deviceId,
        [FromBody] DtoStartDmxDiagnostic request)
    {
        // Guards against a null body before request.Pattern and request.DurationSeconds are read
        // below.
        if (request == null)
        {
            return BadRequest("A diagnostic request body is required.");
        }

        try
        {
            // Pattern and duration are passed through unchecked; any range rules are left to the
            // service and come back as a ServiceException.
            return Ok(_ercCore.StartDmxDiagnostic(
                deviceId,
                request.Pattern,
                request.DurationSeconds));
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    [HttpDelete("{deviceId}")]
    [ProducesResponseType(typeof(DmxDiagnosticStatus), 200)]
    [ProducesResponseType(404)]
    public IActionResult Stop(string deviceId)
    {
        try
        {
            // Stopping uses DELETE on the device path itself, while starting is a POST to its
            // start sub-path.
            return Ok(_ercCore.StopDmxDiagnostic(deviceId));
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    [HttpGet("{deviceId}")]
    [ProducesResponseType(typeof(DmxDiagnosticStatus), 200)]
    [ProducesResponseType(404)]
    public IActionResult GetStatus(string deviceId)
    {
        try
        {
            return Ok(_ercCore.GetDmxDiagnosticStatus(deviceId));
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
