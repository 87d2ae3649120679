using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;

namespace Calvavio.Tests.CoreServer;

[Collection("CoreServer")]
public class ErcCoreTests
{
    [Fact]
    public async Task AWrongConfigurationIsRefusedWithTheDeserializeError()
    {
        await using var core = await CoreServerHost.StartAsync();

        var error = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => core.Api.SetResourceConfigAsync("<ResourceConfiguration"));

        Assert.Equal(400, error.StatusCode);
        Assert.StartsWith("Exception in ResourceConfiguration.Deserialize", error.Result.Detail);
        Assert.Equal(ErcMode.DesignerOrNone, (await core.Api.GetStatusAsync()).ErcMode);
    }
}
