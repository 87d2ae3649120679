using System.Text.Json.Serialization;

namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// Signature request for a certificate: QR code and link to the signing page.
/// </summary>
public class DtoQRRequest
{
    public byte[] PngQRCode { get; set; }

    public string CertificateNonce { get; set; }

    public string DirectUrl { get; set; }
}

/// <summary>
/// Offline licence request (protocol 2) whose code the user types back.
/// </summary>
public class DtoOfflineLicenseV2Request
{
    public byte[] PngQRCode { get; set; }

    public string RequestNonce { get; set; }

    public int ProtocolVersion { get; set; }

    public int CodeSymbolCount { get; set; }

    public string DirectUrl { get; set; }
}

public class DtoApplyOfflineLicenseV2Code
{
    public string RequestNonce { get; set; }

    public string Code { get; set; }
}

public class DtoEmergencyLicenseRequest
{
    public Guid SubscriptionId { get; set; }
}

/// <summary>Why an 8-digit signature was not stored.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SignatureIssue>))]
public enum SignatureIssue
{
    None,
    InvalidSignature,
    StateError,
    NeedsRecouple,
    ServerError,
    ServerRejected,
    SubscriptionNotActive,
    TransportUnavailable
}

/// <summary>Why an offline v2 code was not stored.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<OfflineManualLicenseV2Issue>))]
public enum OfflineManualLicenseV2Issue
{
    None,
    NotEnabled,
    MissingRequest,
    RequestExpired,
    InvalidFormat,
    InvalidSignature,
    StoreFailed
}
