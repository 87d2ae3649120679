namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Licence certificate state as the clients read it from the core's licence information;
    /// the names are those of the core's LicenseErrorType, plus FailedAutoRenewal.
    /// </summary>
    public enum CertificateErrorType
    {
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
        UnknownError,
        FailedAutoRenewal
    }
}
