namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Action the licence information asks the user to take; the names are those of LicenseUserAction.
    /// </summary>
    public enum CertificateUserAction
    {
        None,
        Activate,
        MoveLicense,
        RenewCertificate
    }
}
