/*
 * The game master's game commands: start and reset go to the core's REST routes, time and pause
 * go to the game controller over the hub. A start the core refuses while emergency overrides are
 * on is asked again with them confirmed once the operator confirms them (MainWindow).
 */
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.CoreConnection;
using Serilog;

namespace Calvavio.ErcGameHost.Services;

internal class GameService
{
    internal static GameService Instance { get; } = new();

    public bool GameIsRunning => RoomManager.Instance.GameInfo.GameIsRunning;

    /// <summary>
    /// A game can be started (or a task tested) only in these states, as the core allows it.
    /// </summary>
    public bool GameIsStopped => RoomManager.Instance.GameInfo.GameState is GameState.Stopped or GameState.Ready;

    /// <summary>
    /// Asks the operator to confirm the overrides that are on; MainWindow sets it.
    /// </summary>
    internal Func<DtoActiveStartOverride[], bool>? ConfirmStartOverrides { get; set; }

    public async Task StartGameAsync()
    {
        try
        {
            if (ConnectionService.Instance.ErcCoreApi is { } api)
            {
                var result = await api.StartGameAsync();
                if (!result.Started && result.ActiveOverrides.Length > 0 && ConfirmStartOverrides?.Invoke(result.ActiveOverrides) == true)
                    await api.StartGameAsync(result.ActiveOverrides.Select(item => item.Id).ToArray());
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The game could not be started.");
        }
    }

    public async Task ResetGameAsync()
    {
        try
        {
            if (ConnectionService.Instance.ErcCoreApi is { } api)
                await api.StopGameAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The game could not be reset.");
        }
    }

    public static Task AddTimeAsync() => EnqueueAsync(ActionType.IncreaseCorrectionTime);

    public static Task SubtractTimeAsync() => EnqueueAsync(ActionType.DecreaseCorrectionTime);

    public static Task PauseGameTimeAsync() => EnqueueAsync(ActionType.PauseTime);

    public static Task ResumeGameTimeAsync() => EnqueueAsync(ActionType.ResumeTime);

    private static Task EnqueueAsync(ActionType actionType) =>
        ConnectionService.Instance.ConnectionHubConnector?.EnqueueAction("GameController", actionType) ?? Task.CompletedTask;
}
