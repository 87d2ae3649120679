/*
 * Tests two pages the core serves outside its API. One is the HTML page of a web player device,
 * found by its numeric module id, with its media reached relative to that page. The other is the
 * Prepper page, which lists tasks and switches from the running logic configuration.
 */
using System.Net;
using System.Text;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreServer.Services;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Microsoft.Extensions.DependencyInjection;

namespace Calvavio.Tests.CoreServer;

/// <summary>The core's web pages: the page a Media Box opens for its device, and the Prepper page.</summary>
[Collection("CoreServer")]
public class WebPagesTests
{
    [Fact]
    public async Task TheMediaBoxAddressServesThePageAndTheMediaOfItsDevice()
    {
        await using var core = await CoreServerHost.StartAsync();
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice { Id = "Player1", Type = DeviceType.WebPlayer }]
        }));
        // As the Designer uploads them: the device's files under "<deviceId>_", the media by category.
        await Upload(core, "Device", "Player1_mediaplayer.html", "<html>player</html>");
        // The media file is uploaded under the Video category, and the page reaches it through its
        // Media path.
        await Upload(core, "Video", "clip.mp4", "video");
        await core.Api.StartModulesAsync();
        // ErcCoreService comes from the core's own service provider, so the numeric module id can
        // be looked up after the modules start.
        var ercCore = core.App.Services.GetRequiredService<ErcCoreService>();
        // Ids from 1 to 100000 are tried until GetModule returns the module with Id Player1. First
        // throws if no id in that range matches.
        var numericId = Enumerable.Range(1, 100000).First(id => ercCore.GetModule(id)?.Id == "Player1");

        using var http = new HttpClient { BaseAddress = new Uri(core.BaseUrl) };
        var page = await http.GetAsync($"ExternalServiceWeb?numId={numericId}");
        Assert.Equal(("<html>player</html>", "text/html"), (await page.Content.ReadAsStringAsync(), page.Content.Headers.ContentType?.MediaType));
        // Media/clip.mp4 is resolved against the URI the page was requested from, so the media
        // path works relative to ExternalServiceWeb.
        Assert.Equal("video", await http.GetStringAsync(new Uri(page.RequestMessage!.RequestUri!, "Media/clip.mp4")));
        // The only configured device is Player1, and the next numeric id is expected to have no
        // page.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"ExternalServiceWeb?numId={numericId + 1}")).StatusCode);
    }

    [Fact]
    public async Task ThePrepperPageListsTheTasksAndVisibleSwitchesOfTheRunningRoom()
    {
        await using var core = await CoreServerHost.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(core.BaseUrl) };
        // With no configuration started, the page only says that no room is running.
        Assert.Contains("No room is running.", await http.GetStringAsync("Prepper"));

        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration { RoomName = "Test room" }));
        await core.Api.StartModulesAsync();
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration
        {
            LogicComponents =
            [
                new CfgLogicComponent { Id = "Key", Title = "Find the key", PresentationType = PresentationType.Puzzle },
                new CfgLogicComponent { Id = "Safe", Title = "Reset the safe", PresentationType = PresentationType.Action, ManualCompletion = true },
                new CfgLogicComponent { Id = "Fog", Title = "Fog machine", PresentationType = PresentationType.Switch, ShowTriggerGameStopped = true },
                new CfgLogicComponent { Id = "Hidden", Title = "Hidden switch", PresentationType = PresentationType.Switch },
            ]
        }));
        await core.Api.StartLogicsAsync();

        // The page is read only after StartLogicsAsync, since it is built from the running logics.
        var page = await http.GetStringAsync("Prepper");
        Assert.Contains("<tr data-id=\"Key\">", page);
        Assert.Contains("Find the key", page);
        Assert.Contains("<tr data-id=\"Safe\">", page);
        // Safe has ManualCompletion, and its Confirm button is rendered disabled.
        Assert.Contains("data-action=\"Complete\" disabled>Confirm</button>", page);
        Assert.Contains("<tr data-id=\"Fog\"", page);
        // Fog is listed because ShowTriggerGameStopped is set. Hidden is a switch without that
        // flag, and it is left out.
        Assert.DoesNotContain("Hidden switch", page);
    }

    /// <summary>
    /// The helper uploads text content as an octet-stream file under the given category and file
    /// name.
    /// </summary>
    private static Task Upload(CoreServerHost core, string category, string fileName, string content) =>
        core.Api.FileUploadFileAsync(category, false, 0, 0,
            new FileParameter(new MemoryStream(Encoding.UTF8.GetBytes(content)), fileName, "application/octet-stream"));
}
