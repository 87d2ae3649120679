/*
 * Thin HTTP front for IHueService's bridge set-up: finding a bridge whose link button is pressed,
 * testing a connection with a bridge id and key, and reading a bridge's lights, rooms, zones and
 * scenes. The two calls that take a key turn a ServiceException into GetResult's response. Bridge
 * discovery has no such handling.
 */
using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>Hue bridge set-up (IHueService).</summary>
[ApiController]
[Route("api/[controller]")]
public sealed class HueController(IHueService hueService) : ExtendedControllerBase
{
    [HttpGet("FindBridgeWithButtonPressed")]
    [ProducesResponseType(typeof(DtoAuthResult), 200)]
    public async Task<IActionResult> FindBridgeWithButtonPressed() => Ok(await hueService.FindBridgeWithButtonPressedAsync());

    [HttpGet("TestConnection")]
    [ProducesResponseType(typeof(DtoTestResult), 200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> TestConnection(string bridgeId, string key)
    {
        try
        {
            return Ok(await hueService.TestConnectionAsync(bridgeId, key));
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }

    [HttpGet("GetBridgeData")]
    [ProducesResponseType(typeof(DtoHueBridgeInfo), 200)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> GetBridgeData(string bridgeId, string key)
    {
        try
        {
            return Ok(await hueService.GetBridgeData(bridgeId, key));
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
