namespace Calvavio.ErcCoreServer.Services
{
    public interface ILicenseSigningApiClient
    {
        /// <summary>
        /// Gibt das Ergebnis der Online Signaturcode Abfrage zurück.
        /// Erneute Ausstellung für Eigenen Servernamen optional möglich
        /// </summary>
        Task<SignCodeApiResult> GetSignatureCodeAsync(string encryptedPayloadD, bool allowRecouple, CancellationToken ct = default);
    }
}
