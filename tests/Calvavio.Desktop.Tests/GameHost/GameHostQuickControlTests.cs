using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Services;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.GameHost;

/// <summary>
/// Quick controls with a Game Host command, invoked at the core, which hands them back to the Game
/// Hosts (NotifyGameHostQuickControl), run in the Game Host (GameHostControlService).
/// </summary>
[Collection("CoreServer")]
public class GameHostQuickControlTests
{
    [Fact]
    public void QuickControlsSelectTheNextLanguageAndShowASpecificHint() => GameHostTests.OneThread.Run(WalkAsync);

    private static CfgQuickControl Control(string id, GameHostControl control, string? hintId = null) =>
        new() { Id = id, Name = id, Command = new() { CommandType = QuickControlCommandType.GameHost, GameHostControl = control, HintId = hintId } };

    private static async Task WalkAsync()
    {
        await using var core = await CoreServerHost.StartAsync();
        await core.Api.ApplyDefaultConfigAsync(new DtoConfiguration
        {
            ResourceConfiguration = CoreServerHost.Xml(new ResourceConfiguration { RoomName = "Quick room" }),
            LogicConfiguration = CoreServerHost.Xml(new LogicConfiguration
            {
                Languages = ["Dutch", "English"],
                Hints = [new CfgHint { Id = "H1", Name = "Look up", TextList = ["Look up"] }, new CfgHint { Id = "H2", Name = "Look down", TextList = ["Look down"] }],
                LogicComponents = [new CfgLogicComponent { Id = "RoomStart", PresentationType = PresentationType.System }],
                QuickControls = [Control("Language", GameHostControl.SelectNextLanguage), Control("Hint", GameHostControl.ShowSpecificHint, "H2")]
            })
        });
        var room = RoomManager.Instance;
        Assert.True(await ConnectionService.Instance.ConnectAsync(core.BaseUrl));
        await core.Api.LoadAndStartSavedConfigurationAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Configuration != null && room.GameInfo.Language == "Dutch"), "the started room in its first language");
        var connector = ConnectionService.Instance.ConnectionHubConnector!;

        // The next language, and after the last one the first again.
        await connector.InvokeQuickControlAsync("Language");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.Language == "English"), "the next language");
        await connector.InvokeQuickControlAsync("Language");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.Language == "Dutch"), "the first language again");

        // The hint the control names, not the first or the last shown.
        await connector.InvokeQuickControlAsync("Hint");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(HintService.Instance.LastHint?.Id == "H2"), "the named hint shown");
        Assert.True(room.Model.HintPanelViewModel.ActualHintVisible);

        await room.StopConfigurationAsync();
        await room.StopAsync();
    }
}
