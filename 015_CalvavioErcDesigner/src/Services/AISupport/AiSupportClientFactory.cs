/*
 * Picks the AI client from configuration: a non-blank AiSupport:BaseUrl gives the HTTP client with
 * a cloud access-token provider, and otherwise the stub client is returned.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner.Services.AISupport;

public static class AiSupportClientFactory
{
    public static IAiSupportClient Create()
    {
        var baseUrl = RoomDirector.Instance.Configuration.GetValue<string>("AiSupport:BaseUrl");

        return !string.IsNullOrWhiteSpace(baseUrl)
            ? new HttpAiSupportClient(baseUrl, new CoreCloudAiAccessTokenProvider())
            : new StubAiSupportClient();
    }
}
