/*
 * Maps each CertificateIssue value to an English message for end users, where None reads as "OK"
 * and any value not listed falls back to a generic unknown-error text, so callers always get a
 * displayable string.
 */
namespace Calvavio.Licensing.Offline;

public static class CertificateIssueExtensions
{
    public static string ToUserMessage(this CertificateIssue issue) =>
        issue switch
        {
            CertificateIssue.None => "OK",
            CertificateIssue.NotFound => "No certificate found on this computer.",
            CertificateIssue.Unreadable => "The certificate file could not be read.",
            CertificateIssue.MissingSignature => "The certificate is not activated yet.",
            CertificateIssue.InvalidSignature => "The certificate appears to be invalid or tampered with.",
            CertificateIssue.Expired => "The certificate has expired.",
            CertificateIssue.HardwareMismatch => "The certificate belongs to a different server.",
            _ => "Unknown certificate error."
        };
}
