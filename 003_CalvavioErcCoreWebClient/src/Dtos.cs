using System.Text.Json.Serialization;

namespace Calvavio.ErcCoreWebClient;

/// <summary>
/// A file sent as multipart form data (field "file").
/// </summary>
public class FileParameter
{
    public FileParameter(Stream data, string fileName, string contentType)
    {
        Data = data;
        FileName = fileName;
        ContentType = contentType;
    }

    public Stream Data { get; }

    public string FileName { get; }

    public string ContentType { get; }
}

/// <summary>
/// Resource and logic configuration (XML) saved on the core as its default project.
/// </summary>
public class DtoConfiguration
{
    public string ResourceConfiguration { get; set; }

    public string LogicConfiguration { get; set; }
}

public class DtoHint
{
    public string Text { get; set; }

    public string AudioFile { get; set; }

    public string ImageFile { get; set; }

    public string VideoFile { get; set; }

    /// <summary>The scenes of a light hint (controller id and scene id).</summary>
    public Calvavio.ErcBasics.Config.CfgHintScene[] LightScenes { get; set; }
}

/// <summary>
/// Live colour of a light: white with a colour temperature (0..1), or a colour.
/// </summary>
public class DtoLightColorStatus
{
    public bool IsWhite { get; set; }

    public double? TemperatureFraction { get; set; }
}

/// <summary>
/// Result of a connection test (Hue bridge, Modbus TCP).
/// </summary>
public class DtoTestResult
{
    public bool Success { get; set; }

    public string Message { get; set; }
}

/// <summary>
/// Hue bridge found with its link button pressed, with the keys it handed out.
/// </summary>
public class DtoAuthResult
{
    public bool Success { get; set; }

    public string BridgeId { get; set; }

    public string IpAddress { get; set; }

    public string ApiKey { get; set; }

    public string ClientKey { get; set; }

    public string Message { get; set; }
}

public class DtoHueBridgeInfo
{
    public string BridgeId { get; set; }

    public string Ip { get; set; }

    public DtoHueLightInfo[] Lights { get; set; }

    public DtoHueLightInfo[] Rooms { get; set; }

    public DtoHueLightInfo[] Zones { get; set; }

    public DtoHueSceneInfo[] Scenes { get; set; }
}

/// <summary>
/// A Hue light, room or zone. LightType holds the name of an ErcBasics LightType.
/// </summary>
public class DtoHueLightInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string HueType { get; set; }

    public string LightType { get; set; }
}

public class DtoHueSceneInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; }
}

/// <summary>
/// An ERC box found on the network. DeviceType holds the name of a DeviceType.
/// </summary>
public class DtoBoxInfo
{
    public string BoxId { get; set; }

    public string DeviceType { get; set; }

    public string Ip { get; set; }

    public byte BoxInterfaceVersion { get; set; }

    public bool IsFixedIpAddress { get; set; }

    public string ApplicationVersion { get; set; }

    public bool IsOutdated { get; set; }

    public bool IsLatestVersion { get; set; }

    public bool IsIndicating { get; set; }

    public DtoNodeInfo[] NodeList { get; set; }
}

/// <summary>
/// A node of a discovered box. NodeType holds the name of a DeviceNodeType.
/// </summary>
public class DtoNodeInfo
{
    public string NodeId { get; set; }

    public string NodeType { get; set; }

    public bool IsIndicating { get; set; }
}

/// <summary>
/// A file stored on the core; times are Unix milliseconds (UTC).
/// </summary>
public class DtoFileInfo
{
    public string FileName { get; set; }

    public long FileLength { get; set; }

    public long CreationTimeUnixUtc { get; set; }

    public long ModifiedTimeUnixUtc { get; set; }
}

/// <summary>
/// Licence state of the core. RequestedUserAction and CurrentError hold names of
/// CertificateUserAction and CertificateErrorType; CertificateKind is "online", "offline",
/// "emergency" or "legacy".
/// </summary>
public class DtoLicenseInfo
{
    public string CertificateKind { get; set; }

    public bool LicenseActive { get; set; }

    public DateTimeOffset? ExpiryTime { get; set; }

    public bool WarnForExpiration { get; set; }

    public bool OfflineCertificateV2Available { get; set; }

    public string RenewalAttentionMessage { get; set; }

    public string RequestedUserAction { get; set; }

    public string CurrentError { get; set; }
}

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
