using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using System.Collections.ObjectModel;

namespace Calvavio.Desktop.Tests.Designer;

[Collection("Designer")]
public class QuickControlModelTests
{
    [Fact]
    public void EachGameHostCategoryTheEditorOffersListsTheGameHostsControls()
    {
        var model = new QuickControlModel("Q1") { GameHostCategory = GameHostControlCategory.Hints };
        Assert.Contains(GameHostControl.ShowSpecificHint, model.AvailableGameHostControls);

        model.GameHostCategory = GameHostControlCategory.General;
        Assert.Equal(GameHostControl.StartGame, model.GameHostControl);
        Assert.Equal(GameHostControlCategory.ActiveTasks, QuickControlModel.GetCategory(GameHostControl.CompleteSelectedActiveTask));
    }

    [Fact]
    public void AMicrophoneControlKeepsItsDestinationWhenTheRoomIsSavedAndRead()
    {
        var room = new RoomModel(Path.GetTempPath(), "Mic");
        room.SetConfiguration(new ResourceConfiguration(), new LogicConfiguration());
        room.LogicConfiguration.QuickControls = [new CfgQuickControl { Id = "Q1", Command = new CfgQuickControlCommand {
            CommandType = QuickControlCommandType.GameHost, GameHostControl = GameHostControl.StartMicrophoneToSelectedPaInterface,
            MicrophoneDestinationId = "Lobby" } }];
        var editor = new QuickControlViewModel([], [], [], new ObservableCollection<HintModel>());

        editor.SetRoom(room);
        editor.SaveRoom(room);

        Assert.Equal("Lobby", Assert.Single(room.LogicConfiguration.QuickControls).Command.MicrophoneDestinationId);
    }
}
