/*
 * Runs a quick control whose command is a Game Host control (CfgQuickControlCommand.GameHostControl)
 * on this Game Host: game, language, hint, task and microphone routing commands through the
 * services, hint and microphone list commands and the open dialog through the main window
 * (ExecuteInWindowAsync, so the other commands run without WPF). The microphone holds run from the
 * keys (QuickControlShortcutService); recording, prompt, boss hint, music fade, party microphone
 * and mobile link controls have no implementation here and do nothing.
 */
using System.Windows;
using System.Windows.Input;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Models;

namespace Calvavio.ErcGameHost.Services;

internal class GameHostControlService
{
    internal static GameHostControlService Instance { get; } = new();

    public async Task ExecuteAsync(string quickControlId)
    {
        var quickControl = RoomManager.Instance.Configuration?.QuickControls?.FirstOrDefault(item => item.Id == quickControlId);
        if (quickControl?.Command == null)
            return;
        switch (quickControl.Command.GameHostControl)
        {
            case GameHostControl.StartGame:
                await GameService.Instance.StartGameAsync();
                break;
            case GameHostControl.ResetGame:
                await GameService.Instance.ResetGameAsync();
                break;
            case GameHostControl.AddTime:
                await GameService.AddTimeAsync();
                break;
            case GameHostControl.SubtractTime:
                await GameService.SubtractTimeAsync();
                break;
            case GameHostControl.ToggleProgressOverride:
                VisualTasksService.Instance.ToggleProgressOverride();
                break;
            case GameHostControl.SelectNextLanguage:
                await SelectNextLanguageAsync();
                break;
            case GameHostControl.ShowSpecificHint:
                if (RoomManager.Instance.Model.AllHints.FirstOrDefault(hint => hint.Id == quickControl.Command.HintId) is { } specificHint)
                    HintService.Instance.ShowHint(specificHint);
                break;
            case GameHostControl.RepeatLastHint:
                HintService.Instance.ShowLastHint();
                break;
            case GameHostControl.HideActiveHint:
                HintService.Instance.HideHint();
                break;
            case GameHostControl.SelectNextActiveTask:
                SelectActiveTask(1);
                break;
            case GameHostControl.SelectPreviousActiveTask:
                SelectActiveTask(-1);
                break;
            case GameHostControl.CompleteSelectedActiveTask:
                // As the tile's button: only a task that offers completion is completed.
                if (RoomManager.Instance.Model.InteractiveTaskList.FirstOrDefault(task => task.ShortcutSelected && task.TaskState == TaskState.Active) is { CanComplete: true } selectedTask)
                    await VisualTasksService.Instance.ExecuteFunctionAsync(selectedTask, selectedTask.FunctionAvailability);
                break;
            case GameHostControl.CancelMicrophone:
            case GameHostControl.MicrophoneClearDestination:
            case GameHostControl.StopMicrophoneToSelectedPaInterface:
                await MicrophoneService.Instance.SendAsync(null, false);
                break;
            case GameHostControl.MicrophoneRouteToDestination:
                await MicrophoneService.Instance.SendAsync(quickControl.Command.MicrophoneDestinationId, true);
                break;
            default:
                await ExecuteInWindowAsync(quickControl.Command.GameHostControl);
                break;
        }
    }

    /// <summary>
    /// The language after the current one in the configured list (the first after the last), as
    /// the game settings offer it: only with more than one language.
    /// </summary>
    private static Task SelectNextLanguageAsync()
    {
        var info = RoomManager.Instance.GameInfo;
        if (!info.LanguageChangeAvailable || ConnectionService.Instance.ConnectionHubConnector is not { } connector)
            return Task.CompletedTask;
        int current = Array.FindIndex(info.Languages, language => string.Equals(language, info.Language, StringComparison.OrdinalIgnoreCase));
        string next = info.Languages[(current + 1) % info.Languages.Length];
        return connector.EnqueueAction("GameController", ActionType.SetLanguage, [DtoTypedAttribute.FromValue("Language", next)]);
    }

    /// <summary>
    /// Moves the selection (TaskModel.ShortcutSelected) among the active tasks; with none selected
    /// the first (forward) or last (backward) is taken.
    /// </summary>
    private static void SelectActiveTask(int direction)
    {
        var tasks = RoomManager.Instance.Model.InteractiveTaskList;
        var active = tasks.Where(task => task.TaskState == TaskState.Active).ToList();
        if (active.Count == 0)
            return;
        int index = active.FindIndex(task => task.ShortcutSelected);
        int next = index < 0 ? (direction > 0 ? 0 : active.Count - 1) : (index + direction + active.Count) % active.Count;
        foreach (var task in tasks)
            task.ShortcutSelected = false;
        active[next].ShortcutSelected = true;
    }

    private static async Task ExecuteInWindowAsync(GameHostControl control)
    {
        var window = Application.Current?.MainWindow as MainWindow;
        switch (control)
        {
            case GameHostControl.OpenRoomHintList:
                window?.OpenHintPanel(HintSelectionMode.Room);
                break;
            case GameHostControl.OpenPuzzleHintList:
                window?.OpenHintPanel(HintSelectionMode.Puzzle);
                break;
            case GameHostControl.CloseHintList:
                window?.CloseHintPanel();
                window?.CloseMicrophonePanel();
                break;
            case GameHostControl.SelectNextHint:
                if (window?.SelectNextHint() != true)
                    window?.SelectMicrophoneRouting(1);
                break;
            case GameHostControl.SelectPreviousHint:
                if (window?.SelectPreviousHint() != true)
                    window?.SelectMicrophoneRouting(-1);
                break;
            case GameHostControl.ShowSelectedHint:
                if (window?.ShowSelectedHint() != true && window != null)
                    await window.ActivateSelectedMicrophoneRoutingAsync();
                break;
            case GameHostControl.FocusCustomHintInput:
                window?.FocusCustomHintInput();
                break;
            case GameHostControl.StartMicrophone:
                window?.OpenMicrophoneRoutingList();
                break;
            case GameHostControl.ConfirmDialog:
            case GameHostControl.CancelDialog:
                // As Enter or Escape in the open dialog (preferences, password, game settings,
                // licence): its IsDefault or IsCancel button is pressed.
                if (Application.Current?.Windows.OfType<Window>().FirstOrDefault(item => item.IsActive && item != window) is { } dialog)
                    AccessKeyManager.ProcessKey(PresentationSource.FromVisual(dialog), control == GameHostControl.ConfirmDialog ? "\r" : "\u001b", false);
                break;
        }
    }
}
