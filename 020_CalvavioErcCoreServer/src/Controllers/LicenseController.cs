/*
 * Routes licence requests to LicenseService and emergency-licence requests to CloudAuthService,
 * wrapping each result in a 200 response. Calls that return a DTO go through Execute, which maps a
 * ServiceException through GetResult. The signature and offline-code calls return an issue enum
 * instead, so a failure reaches the client as a value inside a successful response. The
 * certificateNonce taken by the two verify routes matches the CertificateNonce field that
 * activation and renewal return in their DtoQRRequest.
 */
using Microsoft.AspNetCore.Mvc;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Services;
using Calvavio.ErcCoreServer.Types;

namespace Calvavio.ErcCoreServer.Controllers;

/// <summary>
/// The core's licence: state, activation and renewal by signature code, offline v2 code and the
/// cloud's emergency certificate (routes called by ErcCoreApi and the Designer's LicenseService).
/// </summary>
[ApiController]
[Route("api/[controller]")]
public sealed class LicenseController(LicenseService license, CloudAuthService cloudAuth) : ExtendedControllerBase
{
    [HttpGet("GetLicenseInfo")]
    [ProducesResponseType(typeof(DtoLicenseInfo), 200)]
    public IActionResult GetLicenseInfo() => Execute(license.GetLicenseInfo);

    [HttpPost("TryActivate")]
    [ProducesResponseType(typeof(DtoQRRequest), 200)]
    public IActionResult TryActivate(string activationKey) => Execute(() => license.TryActivate(activationKey));

    [HttpPost("TryRenewCertificate")]
    [ProducesResponseType(typeof(DtoQRRequest), 200)]
    public IActionResult TryRenewCertificate() => Execute(license.TryRenewCertificate);

    /// <summary>
    /// The online variant is asynchronous and forwards the request's cancellation token. The other
    /// variant takes the serial directly and runs synchronously.
    /// </summary>
    [HttpPost("TryVerifySignatureAndStoreOnline")]
    [ProducesResponseType(typeof(SignatureIssue), 200)]
    public async Task<IActionResult> TryVerifySignatureAndStoreOnline(string certificateNonce, CancellationToken ct) =>
        Ok(await license.TryVerifySignatureAndStoreOnlineAsync(certificateNonce, ct));

    [HttpPost("TryVerifySignatureAndStore")]
    [ProducesResponseType(typeof(SignatureIssue), 200)]
    public IActionResult TryVerifySignatureAndStore(string certificateNonce, string serial) =>
        Ok(license.TryVerifySignatureAndStore(certificateNonce, serial));

    [HttpPost("CreateOfflineLicenseV2Request")]
    [ProducesResponseType(typeof(DtoOfflineLicenseV2Request), 200)]
    public IActionResult CreateOfflineLicenseV2Request() => Execute(license.CreateOfflineLicenseV2Request);

    /// <summary>
    /// Pairs with CreateOfflineLicenseV2Request. The body carries that request's nonce together
    /// with the code, and the outcome comes back as an OfflineManualLicenseV2Issue.
    /// </summary>
    [HttpPost("ApplyOfflineLicenseV2Code")]
    [ProducesResponseType(typeof(OfflineManualLicenseV2Issue), 200)]
    public IActionResult ApplyOfflineLicenseV2Code(DtoApplyOfflineLicenseV2Code request) =>
        Ok(license.ApplyOfflineLicenseV2Code(request));

    [HttpGet("GetEmergencyLicenseEligibility")]
    [ProducesResponseType(typeof(DtoEmergencyLicenseEligibility), 200)]
    public async Task<IActionResult> GetEmergencyLicenseEligibility(CancellationToken ct) =>
        Ok(await cloudAuth.GetEmergencyLicenseEligibilityAsync(ct));

    /// <summary>
    /// Only the subscription id from the body is passed on to the cloud service.
    /// </summary>
    [HttpPost("RequestEmergencyLicense")]
    [ProducesResponseType(typeof(DtoEmergencyLicenseResult), 200)]
    public async Task<IActionResult> RequestEmergencyLicense(DtoEmergencyLicenseRequest request, CancellationToken ct) =>
        Ok(await cloudAuth.RequestEmergencyLicenseAsync(request.SubscriptionId, ct));

    /// <summary>
    /// Wraps synchronous service calls: success becomes 200 with the returned value, and a
    /// ServiceException becomes GetResult's response. Any other exception propagates.
    /// </summary>
    private IActionResult Execute<T>(Func<T> action)
    {
        try
        {
            return Ok(action());
        }
        catch (ServiceException ex)
        {
            return GetResult(ex);
        }
    }
}
