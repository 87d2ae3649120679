/*
 * Tests that the licence check stops running modules when the core has no licence. The modules are
 * started with a minimal room, then LicenseService is resolved from the core's services and
 * started by hand, and the mode is polled until it drops from Configured to DesignerOrNone.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreServer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Calvavio.Tests.CoreServer;

[Collection("CoreServer")]
public class LicenceCheckTests
{
    [Fact]
    public async Task WithoutALicenceTheCheckStopsTheModules()
    {
        await using var core = await CoreServerHost.StartAsync();
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration { RoomName = "Room" }));
        await core.Api.StartModulesAsync();
        Assert.Equal(ErcMode.Configured, (await core.Api.GetStatusAsync()).ErcMode);

        // As Program.Main does; the storage folder holds no certificate.
        var licence = core.App.Services.GetRequiredService<LicenseService>();
        await licence.StartAsync();
        try
        {
            Assert.False(licence.GetLicenseInfo().LicenseActive);
            await CoreServerHost.WaitUntilAsync(async () => (await core.Api.GetStatusAsync()).ErcMode == ErcMode.DesignerOrNone, "the licence check to stop the modules");
        }
        finally
        {
            // The service is stopped in finally, so it does not keep running when an assertion
            // fails.
            await licence.StopAsync();
        }
    }
}
