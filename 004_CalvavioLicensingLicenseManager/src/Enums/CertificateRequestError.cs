namespace Calvavio.Licensing.LicenseManager.Enums;

/// <summary>
/// Foutcodes specifiek voor het ophalen/aanvragen van een certificaat bij de server
/// </summary>
public enum CertificateRequestError
{
    /// <summary>
    /// Licentie bestaat niet (is niet bekend bij de server)
    /// </summary>
    UnknownLicenseKey,
    /// <summary>
    /// Hardware ID is al eerder gebruikt voor een niet actieve licentie
    /// </summary>
    HardwareIdUsedBefore,
    /// <summary>
    /// Licentie is al gekoppeld aan een ander apparaat
    /// </summary>
    LicenseAlreadyCoupled,
    /// <summary>
    /// Abonnement is niet actief (bijv. verlopen)
    /// </summary>
    SubscriptionNotActive,
    /// <summary>
    /// Er is een fout opgetreden bij het opslaan van het certificaat lokaal
    /// </summary>
    ErrorSavingCertificate,
    /// <summary>
    /// Fout opgetreden bij het uitvoeren van de HTTP-aanvraag
    /// </summary>
    HttpError,
    /// <summary>
    /// Er is een fout opgetreden bij het verwerken van het certificaat (het is geen correct JSON object)
    /// </summary>
    ErrorDeserializingCertificate,
    /// <summary>
    /// Er is wel een controle ingevoerd naar een bestaand certificaat, maar die is niet op de doellocatie gevonden
    /// </summary>
    NoCertificateFound,
    /// <summary>
    /// Onbekende fout opgetreden
    /// </summary>
    UnknownError
}
