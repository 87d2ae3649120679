namespace Calvavio.Licensing.LicenseManager.Enums;

    /// <summary>
    /// Foutcodes specifiek voor het verifiëren van een lokaal certificaat
    /// </summary>
    public enum ValidationError
    {
        /// <summary>
        /// Geen certificaat gevonden (controller was nog nooit gekoppeld aan VirtualPLC)
        /// </summary>
        NoCertificateFound,
        /// <summary>
        /// Fout opgetreden bij het verwerken van het certificaat (het is geen correct JSON object)
        /// </summary>
        ErrorDeserializingCertificate,
        /// <summary>
        /// De handtekening van het certificaat is niet correct
        /// </summary>
        InvalidSignature,
        /// <summary>
        /// De controller is niet gekoppeld aan het certificaat (het hardware ID komt niet overeen)
        /// </summary>
        IncorrectHardwareId,
        /// <summary>
        /// Het certificaat is verlopen
        /// </summary>
        ExpiredCertificate,
        /// <summary>
        /// Onbekende fout opgetreden
        /// </summary>
        UnknownError
    }
