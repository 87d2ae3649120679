/*
 * Carries a snapshot of the game: its state, timings in seconds, the pause and time-running flags,
 * language and skill level, all as plain settable properties.
 */
using System.Text.Json.Serialization;
using Calvavio.CommandInterface.Types;


namespace Calvavio.CommandInterface.Dtos;


public class DtoGameInfo
{
    /// <summary>
    /// The converter writes the state as "Stopped" or "Running" rather than as 0 or 1.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GameState GameState { get; set; }
    public double RemainingSeconds { get; set; }
    public bool TimeRunning { get; set; }
    public string CurrentLanguage { get; set; }
    public double GameElapsedSeconds { get; set; }
    public double WallElapsedSeconds { get; set; }
    public double TotalGameSeconds { get; set; }
    public double CorrectionSeconds { get; set; }
    public bool IsPaused { get; set; }
    public string SkillLevel { get; set; }
}
