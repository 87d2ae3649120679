/*
 * Runs a quick control whose command is a Game Host control (CfgQuickControlCommand.GameHostControl)
 * on this Game Host: game commands through GameService, hint and microphone list commands through
 * the main window.
 */
using System.Windows;
using Calvavio.ErcBasics.Types;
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
        var window = Application.Current?.MainWindow as MainWindow;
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
            case GameHostControl.RepeatLastHint:
                HintService.Instance.ShowLastHint();
                break;
            case GameHostControl.HideActiveHint:
                HintService.Instance.HideHint();
                break;
            case GameHostControl.FocusCustomHintInput:
                window?.FocusCustomHintInput();
                break;
            case GameHostControl.StartMicrophone:
                window?.OpenMicrophoneRoutingList();
                break;
            case GameHostControl.CancelMicrophone:
                await MicrophoneService.Instance.SendAsync(null, false);
                break;
        }
    }
}
