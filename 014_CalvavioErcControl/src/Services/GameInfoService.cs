/*
 * Mirrors the current game's state into System data points. Once Start subscribes to the
 * GameController id, SetGameInfo commands (the game controller's PushGameStatus) replace the stored
 * game info and rewrite the points, while ClearGameInfo (the game controller's GameStop when the
 * logics stop) drops it. Both raise GameStatusChanged only when the game state changes. A
 * clock snapshot from the previous update decides the third argument passed with the time-based
 * points, which is true when the clock jumped rather than just ticked.
 */
namespace Calvavio.ErcControl.Services;

using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using System;

public class GameInfoService : ICommandSubscriber
{
    private readonly object _lock = new();
    private bool _started;
    private DtoGameInfo? _gameInfo;
    private ClockSnapshot? _clockSnapshot;   // last mirrored snapshot
    private bool _useReleasedConfig;

    public bool UseReleasedConfig => _useReleasedConfig;

    public event EventHandler? GameStatusChanged;

    /// <summary>
    /// True from a SetGameInfo until the next ClearGameInfo; unlike GetGameInfo, it does not check
    /// whether the service is started.
    /// </summary>
    public bool GameIsActive => _gameInfo != null;

    public GameInfoService()
    {
    }

    public void Start(bool useReleasedConfig)
    {
        _useReleasedConfig = useReleasedConfig;
        if (!_started)
        {
            CommandDispatcher.Instance.Subscribe("GameController", this);
            _started = true;
        }
    }

    public void Stop()
    {
        // Dropping the snapshot makes the first update after a restart count as a clock move.
        _clockSnapshot = null;
        if (_started)
        {
            CommandDispatcher.Instance.Unsubscribe("GameController", this);
            _started = false;
        }
    }

    public string Id => "GameInfoService";

    public void HandleCommand(DispatchableCommand command)
    {
        var changed = false;
        if (command.CommandType is CommandType.SetGameInfo or CommandType.PushGameStatus)
        {
            lock (_lock)
            {
                if (command.TryGetAttribute<DtoGameInfo>("GameInfo", out var gameInfo))
                {
                    // The first game info counts as a change because null differs from any state;
                    // repeating the same state does not.
                    changed = _gameInfo?.GameState != gameInfo.GameState;
                    _gameInfo = gameInfo;
                    UpdateSystemVariables(gameInfo);
                }
            }
        }
        else if (command.CommandType is CommandType.ClearGameInfo or CommandType.GameStop)
        {
            lock (_lock)
            {
                changed = _gameInfo != null;
                _gameInfo = null;
                _clockSnapshot = null;
            }
        }

        // The event is raised after the lock is released, so handlers never run while it is held.
        if (changed)
        {
            GameStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public DtoGameInfo? GetGameInfo()
    {
        DtoGameInfo? gi = null;
        lock (_lock)
        {
            if (_started && _gameInfo != null)
            {
                gi = _gameInfo;
            }
        }

        return gi;
    }

    private void UpdateSystemVariables(DtoGameInfo gameInfo)
    {
        var prior = _clockSnapshot;
        // The clock counts as moved on the first update, on a change of state, correction, pause
        // or running flag, when either elapsed time goes backwards, or when remaining time reaches
        // zero. Example: remaining 5 s then 0 s sets it; 5 s then 4 s with nothing else changed
        // does not.
        var clockMoved = prior is null
            || prior.State != gameInfo.GameState
            || prior.Correction != gameInfo.GameCorrectionTime
            || prior.Paused != gameInfo.IsPaused
            || prior.TimeRunning != gameInfo.TimeRunning
            || gameInfo.VirtualElapsedTime < prior.Elapsed
            || gameInfo.RealElapsedTime < prior.WallElapsed
            || (prior.Remaining > TimeSpan.Zero && gameInfo.RemainingTime <= TimeSpan.Zero);
        _clockSnapshot = new ClockSnapshot(
            gameInfo.GameState,
            gameInfo.GameCorrectionTime,
            gameInfo.VirtualElapsedTime,
            gameInfo.RealElapsedTime,
            gameInfo.RemainingTime,
            gameInfo.IsPaused,
            gameInfo.TimeRunning);

        // Relies on enum order: every state from Running through FinishedFailed is published as
        // Running and all others as Stopped, while the two finished flags below keep the finer
        // distinction.
        var gameState = gameInfo.GameState is >= GameState.Running and <= GameState.FinishedFailed ? GameState.Running : GameState.Stopped;
        DataPointManager.Instance.SetDataPointValue("System.GameState", gameState.ToString());
        DataPointManager.Instance.SetDataPointValue("System.IsFinishedSuccess", gameInfo.GameState is GameState.FinishedSuccess);
        DataPointManager.Instance.SetDataPointValue("System.IsFinishedFailed", gameInfo.GameState is GameState.FinishedFailed);
        DataPointManager.Instance.SetDataPointValue("System.Language", gameInfo.CurrentLanguage ?? string.Empty);
        DataPointManager.Instance.SetDataPointValue("System.RemainingSeconds", ToWholeSeconds(gameInfo.RemainingTime), clockMoved);
        DataPointManager.Instance.SetDataPointValue("System.GameElapsedSeconds", ToWholeSeconds(gameInfo.VirtualElapsedTime), clockMoved);
        DataPointManager.Instance.SetDataPointValue("System.WallElapsedSeconds", ToWholeSeconds(gameInfo.RealElapsedTime), clockMoved);
        DataPointManager.Instance.SetDataPointValue("System.TotalGameSeconds", ToWholeSeconds(gameInfo.MaxEscapeTime));
        DataPointManager.Instance.SetDataPointValue("System.CorrectionSeconds", ToWholeSeconds(gameInfo.GameCorrectionTime));
        DataPointManager.Instance.SetDataPointValue("System.TimeRunning", gameInfo.TimeRunning);
        DataPointManager.Instance.SetDataPointValue("System.IsPaused", gameInfo.IsPaused);
        DataPointManager.Instance.SetDataPointValue("System.CompletionPercentage", gameInfo.CompletionFactor * 100);
        // A blank skill level becomes Normal unless ForceGameSettings is set; then the raw value
        // is written, even if null or blank.
        DataPointManager.Instance.SetDataPointValue("System.SkillLevel", string.IsNullOrWhiteSpace(gameInfo.SkillLevel) && !gameInfo.ForceGameSettings ? "Normal" : gameInfo.SkillLevel);
        DataPointManager.Instance.SetDataPointValue("System.TeamCount", gameInfo.TeamCount ?? 0);
        DataPointManager.Instance.SetDataPointValue("System.TeamInfo", gameInfo.TeamInfo ?? "");
    }

    private static int ToWholeSeconds(TimeSpan value)
    {
        // Floors toward negative infinity and clamps to the int range, so -0.5 s gives -1 and 2.9
        // s gives 2.
        return (int)Math.Clamp(Math.Floor(value.TotalSeconds), int.MinValue, int.MaxValue);
    }

    private sealed record ClockSnapshot(GameState State, TimeSpan Correction, TimeSpan Elapsed, TimeSpan WallElapsed, TimeSpan Remaining, bool Paused, bool TimeRunning);
}
