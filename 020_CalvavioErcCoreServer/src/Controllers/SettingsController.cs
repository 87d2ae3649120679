/*
 * Serves audio settings through SettingsService. A box posts its capabilities under its box id,
 * the same id reads them back, and an audio device fetches its configuration by device id. The two
 * reads turn a ServiceException into GetResult's response, with 404 declared as a possible result.
 */
using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>
/// Audio boxes publish their audio capabilities (cards, outputs, inputs) and fetch their audio
/// configuration; the Designer reads the capabilities of a box.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public sealed class SettingsController(SettingsService settingsService) : ExtendedControllerBase
{
    [HttpGet("GetAudioCapabilities")]
    [ProducesResponseType(typeof(DtoAudioCapabilities), 200)]
    [ProducesResponseType(404)]
    public IActionResult GetAudioCapabilities(string boxId)
    {
        try
        {
            return Ok(settingsService.GetAudioCapabilities(boxId));
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    /// <summary>
    /// Publishing has no exception mapping, so a failure in the service propagates out of the
    /// action instead of becoming a GetResult response.
    /// </summary>
    [HttpPost("PublishAudioCapabilities")]
    public IActionResult PublishAudioCapabilities(string boxId, [FromBody] DtoAudioCapabilities audioCapabilities)
    {
        settingsService.PublishAudioCapabilities(boxId, audioCapabilities);
        return Ok();
    }

    [HttpGet("GetAudioConfiguration")]
    [ProducesResponseType(typeof(DtoAudioConfiguration), 200)]
    [ProducesResponseType(404)]
    public IActionResult GetAudioConfiguration(string deviceId)
    {
        try
        {
            return Ok(settingsService.GetAudioConfiguration(deviceId));
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
