namespace Calvavio.Licensing.Offline;

/// <summary>Why a stored certificate is not in force.</summary>
public enum CertificateIssue
{
    None,
    NotFound,
    Unreadable,
    MissingSignature,
    InvalidSignature,
    Expired,
    HardwareMismatch
}

/// <summary>Why a stored certificate cannot be renewed.</summary>
public enum UpdateCertificateIssue
{
    None,
    NotFound,
    MissingActivationKey,
    InvalidStoredSignature,
    Unreadable
}

/// <summary>Why an 8-digit signature code was not accepted.</summary>
public enum SignatureAcceptIssue
{
    None,
    MissingState,
    InvalidFormat,
    InvalidSignature
}

/// <summary>Why a v2 certificate fails the <see cref="LicenseCertificateV2Policy"/>.</summary>
public enum LicenseCertificateV2Issue
{
    None,
    Unreadable,
    UntrustedIssuer,
    InvalidSignature,
    WrongEnvironment,
    WrongAudience,
    HardwareMismatch,
    NotYetValid,
    Expired
}
