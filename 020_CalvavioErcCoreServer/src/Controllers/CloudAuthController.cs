/*
 * Exposes cloud pairing, login, room linking and designer AI token operations over HTTP, with each
 * action forwarding to the injected CloudAuthService and returning its result as 200 OK. No action
 * here catches ServiceException, so failures thrown by the service are left to the framework. Only
 * GetStatus translates a cancellation. Pairing and login are split into begin and complete steps,
 * and their ordering and intermediate state are kept in the service, not in this controller.
 */
using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Services;

namespace Calvavio.ErcCoreServer.Controllers;

[ApiController]
[Route("api/[controller]")]
public sealed class CloudAuthController : ExtendedControllerBase
{
    /// <summary>
    /// Supplied through constructor injection; every action routes through this one service.
    /// </summary>
    private readonly CloudAuthService _cloudAuth;

    public CloudAuthController(CloudAuthService cloudAuth)
    {
        _cloudAuth = cloudAuth;
    }

    [HttpPost("BeginPairing")]
    [ProducesResponseType(typeof(DtoCloudPairingStart), 200)]
    public async Task<IActionResult> BeginPairing(CancellationToken ct)
    {
        // Starts pairing; CompletePairing is the second step and takes no input, so whatever links
        // the two calls must be held by the service.
        DtoCloudPairingStart result = await _cloudAuth.BeginPairingAsync(ct);
        return Ok(result);
    }

    [HttpPost("CompletePairing")]
    [ProducesResponseType(typeof(DtoCloudPairingComplete), 200)]
    public async Task<IActionResult> CompletePairing(CancellationToken ct)
    {
        DtoCloudPairingComplete result = await _cloudAuth.CompletePairingAsync(ct);
        return Ok(result);
    }

    [HttpPost("Unlink")]
    [ProducesResponseType(typeof(DtoCloudLogoutResponse), 200)]
    public async Task<IActionResult> Unlink(CancellationToken ct)
    {
        DtoCloudLogoutResponse result = await _cloudAuth.UnlinkAsync(ct);
        return Ok(result);
    }

    [HttpPost("BeginLogin")]
    [ProducesResponseType(typeof(DtoCloudLoginStart), 200)]
    public IActionResult BeginLogin(DtoCloudLoginStartRequest? request = null)
    {
        // A missing body binds as null, and request?.ForceAccountSelection == true turns a null
        // request, a null flag and false alike into false, so only an explicit true forces account
        // selection.
        return Ok(_cloudAuth.BeginLogin(request?.ForceAccountSelection == true));
    }

    [HttpPost("CompleteLogin")]
    [ProducesResponseType(typeof(DtoCloudStatus), 200)]
    public async Task<IActionResult> CompleteLogin(DtoCloudLoginCompleteRequest request, CancellationToken ct)
    {
        // Unlike BeginLogin, this takes a required body carrying whatever the login step produced,
        // and returns the resulting cloud status rather than a login-specific type.
        DtoCloudStatus result = await _cloudAuth.CompleteLoginAsync(request, ct);
        return Ok(result);
    }

    [HttpGet("GetStatus")]
    [ProducesResponseType(typeof(DtoCloudStatus), 200)]
    public async Task<IActionResult> GetStatus(CancellationToken ct)
    {
        // The when filter matches only a cancellation raised through this request's token, such as
        // the client disconnecting. That case answers with status 499 instead of an error, while
        // cancellations from any other source still propagate.
        try
        {
            DtoCloudStatus status = await _cloudAuth.GetStatusAsync(ct);
            return Ok(status);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return StatusCode(499);
        }
    }

    [HttpPost("RefreshOnlineLicense")]
    [ProducesResponseType(typeof(DtoCloudStatus), 200)]
    public async Task<IActionResult> RefreshOnlineLicense(CancellationToken ct)
    {
        DtoCloudStatus status = await _cloudAuth.RefreshOnlineLicenseAsync(ct);
        return Ok(status);
    }

    [HttpPost("Logout")]
    [ProducesResponseType(typeof(DtoCloudLogoutResponse), 200)]
    public async Task<IActionResult> Logout(CancellationToken ct)
    {
        // Same call and response as Unlink, so both routes end the cloud link identically.
        DtoCloudLogoutResponse result = await _cloudAuth.UnlinkAsync(ct);
        return Ok(result);
    }

    [HttpGet("GetRooms")]
    [ProducesResponseType(typeof(IReadOnlyList<DtoCloudRoom>), 200)]
    public async Task<IActionResult> GetRooms(CancellationToken ct)
    {
        IReadOnlyList<DtoCloudRoom> rooms = await _cloudAuth.GetRoomsAsync(ct);
        return Ok(rooms);
    }

    [HttpPost("LinkThisCoreToRoom")]
    [ProducesResponseType(typeof(DtoCloudLinkRoomResponse), 200)]
    public async Task<IActionResult> LinkThisCoreToRoom(
        DtoCloudLinkRoomRequest request,
        CancellationToken ct)
    {
        DtoCloudLinkRoomResponse result = await _cloudAuth.LinkThisCoreToRoomAsync(request, ct);
        return Ok(result);
    }

    [HttpPost("SetupRoomForDesignerAi")]
    [ProducesResponseType(typeof(DtoCloudSetupRoomResponse), 200)]
    public async Task<IActionResult> SetupRoomForDesignerAi(
        DtoCloudSetupRoomRequest request,
        CancellationToken ct)
    {
        DtoCloudSetupRoomResponse result = await _cloudAuth.SetupRoomForDesignerAiAsync(request, ct);
        return Ok(result);
    }

    [HttpPost("ClearLinkedRoom")]
    [ProducesResponseType(200)]
    public IActionResult ClearLinkedRoom()
    {
        // Synchronous and returns no body; the clearing happens entirely in the service.
        _cloudAuth.ClearLinkedRoom();
        return Ok();
    }

    [HttpPost("GetAiAccessTokenForDesigner")]
    [ProducesResponseType(typeof(DtoCloudAiTokenResponse), 200)]
    public async Task<IActionResult> GetAiAccessTokenForDesigner(
        DtoCloudAiTokenRequest request,
        CancellationToken ct)
    {
        DtoCloudAiTokenResponse result = await _cloudAuth.GetAiTokenForDesignerAsync(request, ct);
        // The service's base URL is written onto the response after the token call, overwriting
        // any value already there, so the designer receives the token and where to use it in one
        // reply.
        result.AiServiceBaseUrl = _cloudAuth.AiServiceBaseUrl;
        return Ok(result);
    }
}
