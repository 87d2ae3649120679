/*
 * The game master's game commands: start and reset go to the core's REST routes, time and pause
 * go to the game controller over the hub.
 */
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

    public async Task StartGameAsync()
    {
        try
        {
            if (ConnectionService.Instance.ErcCoreApi is { } api)
                await api.StartGameAsync();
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
