/*
 * Holds issuer, audience, signing key and lifetime for assistant-service access tokens, five
 * minutes by default.
 */
namespace Calvavio.Cloud.Common;

public sealed class AiAccessTokenOptions
{
    public string Issuer { get; set; } = "Calvavio.Cloud";
    public string Audience { get; set; } = "Calvavio.AIService";
    public string SigningKey { get; set; } = string.Empty;
    public int TokenLifetimeMinutes { get; set; } = 5;
}
