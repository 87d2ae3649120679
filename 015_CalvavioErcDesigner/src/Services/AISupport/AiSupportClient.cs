/*
 * Defines two asynchronous contracts: one sends an AiChatRequest and returns an AiChatResponse,
 * and the other supplies an access token string. Both take a CancellationToken.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Calvavio.ErcDesigner.Services.AISupport
{
    public interface IAiSupportClient
    {
        Task<AiChatResponse> SendMessageAsync(AiChatRequest request, CancellationToken cancellationToken);
    }

    public interface IAiAccessTokenProvider
    {
        Task<string> GetAccessTokenAsync(CancellationToken cancellationToken);
    }
}
