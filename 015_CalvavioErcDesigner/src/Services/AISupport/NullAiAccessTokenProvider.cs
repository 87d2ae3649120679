/*
 * Provides a token provider that always yields no access token, shared as one instance because its
 * constructor is private.
 */
namespace Calvavio.ErcDesigner.Services.AISupport
{
    public sealed class NullAiAccessTokenProvider : IAiAccessTokenProvider
    {
        public static readonly NullAiAccessTokenProvider Instance = new();

        private NullAiAccessTokenProvider()
        {
        }

        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult<string?>(null);
        }
    }
}
