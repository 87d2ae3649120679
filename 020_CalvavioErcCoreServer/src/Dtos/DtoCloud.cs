/*
 * Data passed between the core's cloud routes and their clients: account and link status, device
 * pairing, browser login and logout, AI access tokens, and room linking or set-up. String fields
 * start as empty strings and lists as empty collections rather than null. The members declared
 * nullable are the values a reply may leave out.
 */
namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// Snapshot of the cloud connection: the signed-in account, its entitlements, and the linked room
/// and installation, whose ids are nullable.
/// </summary>
public class DtoCloudStatus
{
    public bool IsConfigured { get; set; }
    public bool IsLoggedIn { get; set; }
    public bool IsLinked { get; set; }
    public bool UsesLegacyUserSession { get; set; }
    public bool HasDesignerAi { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public IReadOnlyList<string> Entitlements { get; set; } = [];
    public Guid? LinkedRoomId { get; set; }
    public Guid? LinkedInstallationId { get; set; }
    public string LinkedRoomName { get; set; } = "";
    public string LicenseLinkError { get; set; } = "";
    public string Error { get; set; } = "";
}

public class DtoCloudRoom
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}

public class DtoCloudInstallation
{
    public Guid Id { get; set; }
}

/// <summary>
/// The field set follows the OAuth device authorization response: a user code, the verification URI
/// with and without the code, an expiry and a poll interval.
/// </summary>
public class DtoCloudPairingStart
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public string UserCode { get; set; } = "";
    public string VerificationUri { get; set; } = "";
    public string VerificationUriComplete { get; set; } = "";
    public DateTime ExpiresAtUtc { get; set; }
    public int PollIntervalSeconds { get; set; }
}

/// <summary>
/// Result of a pairing poll. IsPending with RetryAfterSeconds describes a poll to repeat, and
/// Status is nullable.
/// </summary>
public class DtoCloudPairingComplete
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public bool IsPending { get; set; }
    public int RetryAfterSeconds { get; set; }
    public DtoCloudStatus? Status { get; set; }
}

/// <summary>
/// Start of a browser login. State and RedirectUri return in DtoCloudLoginCompleteRequest together
/// with the authorization code.
/// </summary>
public class DtoCloudLoginStart
{
    public bool IsConfigured { get; set; }
    public string Error { get; set; } = "";
    public string State { get; set; } = "";
    public string RedirectUri { get; set; } = "";
    public string AuthorizationUrl { get; set; } = "";
}

public class DtoCloudLoginStartRequest
{
    public bool ForceAccountSelection { get; set; }
}

public class DtoCloudLoginCompleteRequest
{
    public string? State { get; set; }
    public string? Code { get; set; }
    public string? RedirectUri { get; set; }
}

public class DtoCloudLogoutResponse
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public string LogoutUrl { get; set; } = "";
}

public class DtoCloudAiTokenRequest
{
    public Guid? RoomId { get; set; }
    public Guid? InstallationId { get; set; }
}

/// <summary>
/// An AI access token with its expiry. On failure, Error is set, and the nullable retry fields can
/// give the wait either as seconds or as an instant.
/// </summary>
public class DtoCloudAiTokenResponse
{
    public string AccessToken { get; set; } = "";
    public DateTime ExpiresAtUtc { get; set; }
    public string? AiServiceBaseUrl { get; set; }
    public string Error { get; set; } = "";
    public int? RetryAfterSeconds { get; set; }
    public DateTime? RetryAtUtc { get; set; }
}

public class DtoCloudLinkRoomRequest
{
    public Guid RoomId { get; set; }
    public string Label { get; set; } = "";
}

public class DtoCloudLinkRoomResponse
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public Guid RoomId { get; set; }
    public Guid InstallationId { get; set; }
    public bool HasActiveSubscription { get; set; }
    public bool SubscriptionClaimed { get; set; }
}

/// <summary>
/// Set-up in one call from an activation key and a room name. The reply nests the room, the link
/// result and the status, each nullable.
/// </summary>
public class DtoCloudSetupRoomRequest
{
    public string ActivationKey { get; set; } = "";
    public string RoomName { get; set; } = "";
}

public class DtoCloudSetupRoomResponse
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public DtoCloudRoom? Room { get; set; }
    public DtoCloudLinkRoomResponse? Link { get; set; }
    public DtoCloudStatus? Status { get; set; }
}
