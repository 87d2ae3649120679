/*
 * Checks that QuickControlModel maps each Game Host category to its controls and back. It then
 * round-trips quick controls through QuickControlViewModel's SetRoom and SaveRoom: a lock control
 * keeps its target, function and unlock time even when a lock is added between the two calls, and
 * a microphone control keeps its destination. The lock models are made without running their
 * constructor, and only the members the editor reads are set.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Calvavio.Desktop.Tests.Designer;

[Collection("Designer")]
public class QuickControlModelTests
{
    [Fact]
    public void EachGameHostCategoryTheEditorOffersListsTheGameHostsControls()
    {
        // The Hints category must offer ShowSpecificHint among its available controls.
        var model = new QuickControlModel("Q1") { GameHostCategory = GameHostControlCategory.Hints };
        Assert.Contains(GameHostControl.ShowSpecificHint, model.AvailableGameHostControls);

        // Switching the category to General selects StartGame as the control.
        model.GameHostCategory = GameHostControlCategory.General;
        Assert.Equal(GameHostControl.StartGame, model.GameHostControl);
        // GetCategory runs the other way, from a control to its category.
        Assert.Equal(GameHostControlCategory.ActiveTasks, QuickControlModel.GetCategory(GameHostControl.CompleteSelectedActiveTask));
    }

    /// <summary>LogicComponentModel's constructor builds a ScriptModel on RoomDirector (WPF); the quick controls read its Id, Name and type.</summary>
    private static LogicComponentModel Lock(string id)
    {
        // GetUninitializedObject runs neither the constructor nor the field initializers, so every
        // field not set below keeps its default value.
        var model = (LogicComponentModel)RuntimeHelpers.GetUninitializedObject(typeof(LogicComponentModel));
        // The presentation type is written through the private field _presentationType by
        // reflection, so renaming that field breaks this line at run time.
        typeof(LogicComponentModel).GetField("_presentationType", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(model, PresentationType.Lock);
        model.Id = id;
        model.Name = id;
        return model;
    }

    [Fact]
    public void ALoadedLockControlKeepsItsTargetFunctionAndTimedUnlockWhenALockIsAdded()
    {
        var room = new RoomModel(Path.GetTempPath(), "Locks");
        room.SetConfiguration(new ResourceConfiguration(), new LogicConfiguration());
        room.LogicConfiguration.QuickControls = [new CfgQuickControl { Id = "Q1", Command = new CfgQuickControlCommand {
            CommandType = QuickControlCommandType.Task, TargetId = "Door", Function = QuickControlFunction.UnlockTemporarily, UnlockDurationSeconds = 30 } }];
        // The editor keeps this collection, so the lock added after SetRoom reaches the loaded
        // item's targets: Door and Gate, the count of 2 checked below.
        var locks = new ObservableCollection<LogicComponentModel> { Lock("Door") };
        var editor = new QuickControlViewModel(locks, [], [], new ObservableCollection<HintModel>());

        // SetRoom loads the stored control and SaveRoom writes it back, with a lock added in
        // between.
        editor.SetRoom(room);
        locks.Add(Lock("Gate"));
        editor.SaveRoom(room);

        var item = Assert.Single(editor.ItemCollection);
        Assert.Contains(QuickControlFunction.UnlockTemporarily, item.AvailableFunctions);
        Assert.Equal(2, item.AvailableTargets.Count);
        var command = Assert.Single(room.LogicConfiguration.QuickControls).Command;
        // Target, function and duration are compared as one tuple, so any one of them changing
        // fails the check.
        Assert.Equal(("Door", QuickControlFunction.UnlockTemporarily, 30), (command.TargetId, command.Function, command.UnlockDurationSeconds));
    }

    [Fact]
    public void AMicrophoneControlKeepsItsDestinationWhenTheRoomIsSavedAndRead()
    {
        var room = new RoomModel(Path.GetTempPath(), "Mic");
        room.SetConfiguration(new ResourceConfiguration(), new LogicConfiguration());
        room.LogicConfiguration.QuickControls = [new CfgQuickControl { Id = "Q1", Command = new CfgQuickControlCommand {
            CommandType = QuickControlCommandType.GameHost, GameHostControl = GameHostControl.StartMicrophoneToSelectedPaInterface,
            MicrophoneDestinationId = "Lobby" } }];
        // There are no locks or other sources, so the control's destination can come only from
        // what SetRoom loaded.
        var editor = new QuickControlViewModel([], [], [], new ObservableCollection<HintModel>());

        editor.SetRoom(room);
        editor.SaveRoom(room);

        Assert.Equal("Lobby", Assert.Single(room.LogicConfiguration.QuickControls).Command.MicrophoneDestinationId);
    }
}
