/*
 * Names the possible license outcomes, from success through certificate, key, subscription and
 * HTTP failures.
 */
namespace Calvavio.ErcBasics.Types;
public enum LicenseErrorType
{
    /// <summary>
    /// Value 0, so it is also the default.
    /// </summary>
    NoError,
    NoCertificate,
    CertificateCorrupt,
    CertificateExpired,
    UnknownLicenseKey,
    HardwareIdUsedBefore,
    LicenseAlreadyCoupled,
    SubscriptionNotActive,
    ErrorSavingCertificate,
    HttpErrorOnRenew,
    HttpErrorOnActivate,
    UnknownError
}
