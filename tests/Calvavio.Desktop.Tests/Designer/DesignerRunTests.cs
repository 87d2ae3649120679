using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// The Designer's run with game settings against the real core: DesignerRunLauncher applies the
/// run panel's selection as ConnectionService.StartGameAsync sends it, waits for the core's game
/// info to confirm it, then starts the game.
/// </summary>
[Collection("CoreServer")]
public class DesignerRunTests
{
    [Fact]
    public async Task TheRunAppliesTheChosenSettingsThenStartsTheGame()
    {
        await using var core = await CoreServerHost.StartAsync();
        await core.Api.ApplyDefaultConfigAsync(new DtoConfiguration
        {
            ResourceConfiguration = CoreServerHost.Xml(new ResourceConfiguration { RoomName = "Run room" }),
            LogicConfiguration = CoreServerHost.Xml(new LogicConfiguration
            {
                Languages = ["EN", "NL"], SkillLevels = ["Easy", "Hard"],
                RequestTeamCount = true, TeamCountMinimum = 2, TeamCountMaximum = 6, RequestTeamInfo = true,
                LogicComponents = [new CfgLogicComponent { Id = "RoomStart", PresentationType = PresentationType.System }]
            })
        });
        await using var hub = await core.ConnectAsync();
        await core.Api.LoadAndStartSavedConfigurationAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(hub.GameInfos.Any(info => info.GameState == GameState.Ready)), "the ready room");

        var launcher = new DesignerRunLauncher(new DesignerRunSelection("NL", "Hard", "4", "Designer test"));
        DtoGameInfo? latest = null, atStart = null;
        using var feeding = new CancellationTokenSource();
        // The Designer's hub connector hands every game info to the launcher (ConnectionService.SetGameInfo).
        var feed = Task.Run(async () =>
        {
            while (!feeding.IsCancellationRequested)
            {
                while (hub.GameInfos.TryDequeue(out var info))
                    launcher.Observe(latest = info);
                await Task.Delay(20);
            }
        });
        await launcher.StartAsync(
            attributes => hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "GameController", nameof(ActionType.SetGameSettings), attributes),
            () =>
            {
                atStart = latest;
                return core.Api.StartGameAsync();
            });
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(latest?.GameState == GameState.Running), "the started game");
        feeding.Cancel();
        await feed;

        // Applied before the start, and the game runs with them.
        foreach (var info in new[] { atStart!, latest! })
            Assert.Equal(("NL", "Hard", 4, "Designer test"), (info.CurrentLanguage, info.SkillLevel, info.TeamCount, info.TeamInfo));
        Assert.Equal(GameState.Ready, atStart!.GameState);
    }

    /// <summary>The run panel takes "004" (digits only, in range); the core applies it as 4.</summary>
    [Fact]
    public void ATeamCountWithLeadingZerosIsConfirmedByTheCoresCount()
    {
        var selection = new DesignerRunSelection(null!, null!, "004", null!);

        Assert.True(selection.Matches(new DtoGameInfo { GameState = GameState.Ready, TeamCount = 4 }));
    }
}
