using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcGameHost;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Services;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.GameHost;

/// <summary>
/// The Game Host's services against the real core on loopback. RoomManager and the services are
/// process-wide singletons, so one test walks the game master's path.
/// </summary>
public class GameHostTests
{
    [Fact]
    public async Task TheGameHostLoadsTheRunningConfigurationAndRunsTheGame()
    {
        await using var core = await CoreServerHost.StartAsync();
        await core.Api.ApplyDefaultConfigAsync(new DtoConfiguration
        {
            ResourceConfiguration = CoreServerHost.Xml(new ResourceConfiguration { RoomName = "Game room" }),
            LogicConfiguration = CoreServerHost.Xml(new LogicConfiguration
            {
                Languages = ["Dutch", "English"],
                HintDuration = TimeSpan.FromSeconds(3),
                Hints = [new CfgHint { Id = "H1", Name = "Look up", TextList = ["Look up"] }]
            })
        });

        Assert.True(await ConnectionService.Instance.ConnectAsync(core.BaseUrl));
        var room = RoomManager.Instance;
        await room.LoadAndStartConfigurationAsync();
        Assert.NotNull(room.Configuration);
        Assert.Equal(TimeSpan.FromSeconds(3), room.HintDuration);
        Assert.Equal("H1", Assert.Single(room.Model.AllHints).Id);
        Assert.Equal("Game room", room.Model.RoomName);

        await GameService.Instance.StartGameAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(GameService.Instance.GameIsRunning), "the running game in GameInfoModel");

        await GameService.AddTimeAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.GameCorrectionTime == TimeSpan.FromMinutes(1)), "the added minute");

        await GameService.Instance.ResetGameAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(GameService.Instance.GameIsStopped), "the reset game");

        // A custom hint goes to the core and shows in the operator window until HintDuration ends.
        HintService.Instance.ShowCustomHint("Try the red box");
        Assert.True(room.Model.HintPanelViewModel.ActualHintVisible);
        Assert.Equal("Try the red box", HintService.Instance.LastHint!.GetLanguageBasedText());
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(!room.Model.HintPanelViewModel.ActualHintVisible), "the hint hidden after its duration");

        await room.StopConfigurationAsync();
        Assert.Null(room.Configuration);
        Assert.Equal(ErcMode.DesignerOrNone, (await core.Api.GetStatusAsync()).ErcMode);
        await room.StopAsync();
    }
}
