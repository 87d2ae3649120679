/*
 * Maps SignatureAcceptIssue values to user-facing English messages, such as the rule that a code
 * must be 8 digits, and any unlisted value gives a generic error.
 */
namespace Calvavio.Licensing.Offline;

public static class SignatureAcceptIssueExtensions
{
    public static string ToUserMessage(this SignatureAcceptIssue issue) =>
        issue switch
        {
            SignatureAcceptIssue.MissingState => "No license request exists.",
            SignatureAcceptIssue.InvalidFormat => "The code must be exactly 8 digits.",
            SignatureAcceptIssue.InvalidSignature => "This code is not valid for this certificate.",
            _ => "Unknown error."
        };
}
