/*
 * Maps UpdateCertificateIssue values to English messages shown when renewing an existing
 * certificate fails, covering a missing file, a missing activation key, a bad stored signature and
 * an unreadable file, with a generic text for any other value.
 */
namespace Calvavio.Licensing.Offline;

public static class UpdateCertificateIssueExtensions
{
    public static string ToUserMessage(this UpdateCertificateIssue issue) =>
        issue switch
        {
            UpdateCertificateIssue.NotFound =>
                "No existing certificate was found on this computer.",

            UpdateCertificateIssue.MissingActivationKey =>
                "This certificate cannot be renewed because the activation key is missing.",

            UpdateCertificateIssue.InvalidStoredSignature =>
                "The existing certificate appears to be invalid or tampered with and cannot be renewed.",

            UpdateCertificateIssue.Unreadable =>
                "The existing certificate file could not be read.",

            _ => "Unknown error."
        };
}
