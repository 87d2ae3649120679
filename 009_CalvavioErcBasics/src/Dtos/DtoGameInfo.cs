using Calvavio.ErcBasics.Types;

using System.Text.Json.Serialization;


namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// Game snapshot sent to clients; GameState is sent as its name, while CompletionHealth has no
    /// string converter and travels as a number.
    /// </summary>
    public class DtoGameInfo
    {
        /// <summary>
        /// Current state of the game.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public GameState GameState { get; set; }

        /// <summary>
        /// Remaining time of the game.
        /// </summary>
        public TimeSpan RemainingTime { get; set; }

        /// <summary>
        /// Latest game time correction during an active game.
        /// </summary>
        public TimeSpan GameCorrectionTime { get; set; }

        /// <summary>
        /// Configured languages (1-n) in use by the logic.
        /// </summary>
        public string[] Languages { get; set; } = null!;

        /// <summary>
        /// Currently selected language.
        /// </summary>
        public string CurrentLanguage { get; set; } = null!;

        /// <summary>
        /// Progress of the game in time domain.
        /// </summary>
        public double TimeProgress { get; set; }

        /// <summary>
        /// Delayed professional-facing progress of the game. Reaches 1 when the action is solved or escaped.
        /// </summary>
        public double CompletionFactor { get; set; }

        /// <summary>
        /// Actual game-clock wall time since the last game start. Excludes stopped gaps.
        /// </summary>
        public TimeSpan RealElapsedTime { get; set; }

        /// <summary>
        /// Game time accelerated by the current skill-level factor since the last game start. Excludes stopped gaps.
        /// </summary>
        public TimeSpan VirtualElapsedTime { get; set; }

        /// <summary>
        /// Time that is remaining, when game will be counted as "lost".
        /// </summary>
        public TimeSpan MaxEscapeTime { get; set; }

        /// <summary>
        /// Final escape time in case the game is solved on a playable sub-route or all unsolved
        /// actions and final experiences are ended with the configured final escape duration.
        /// </summary>
        public TimeSpan? FinalEscapeTime { get; set; }

        /// <summary>
        /// Completion health for the professional UI. Derived from relative completion over elapsed progress budget.
        /// A value of 0 means on schedule, positive values mean slower than expected, negative values faster than expected.
        /// </summary>
        public SeverityLevel CompletionHealth { get; set; }

        /// <summary>
        /// Whether the game time is running.
        /// </summary>
        public bool TimeRunning { get; set; }

        /// <summary>
        /// Whether the game is currently paused as part of a break flow.
        /// </summary>
        public bool IsPaused { get; set; }

        /// <summary>
        /// Programm requests team count at start.
        /// </summary>
        public bool RequestTeamCount { get; set; }

        /// <summary>
        /// Mimimum team count, if programm requests team count at start.
        /// </summary>
        public int TeamCountMinimum { get; set; }

        /// <summary>
        /// Maximum team count, if programm requests team count at start.
        /// </summary>
        public int TeamCountMaximum { get; set; }

        /// <summary>
        /// Programm requests team info at start.
        /// </summary>
        public bool RequestTeamInfo { get; set; }

        /// <summary>
        /// List of detected skill levels (e.g. "Normal"). Once a team is startet, this list will be restricted to one entry.
        /// </summary>
        public string[] SkillLevels { get; set; } = [];

        /// <summary>
        /// Currenctly selected skill level.
        /// </summary>
        public string SkillLevel { get; set; } = "Normal";

        /// <summary>
        /// Manually entered info about team. By default, teams can also click into room and enter data. Only one source of data will be allowed!
        /// </summary>
        public string TeamInfo { get; set; } = "";

        /// <summary>
        /// Current group states relevant for lighting/audio transitions.
        /// </summary>
        public DtoPresentationGroupState[] GroupStates { get; set; } = [];

        /// <summary>
        /// User-facing skipped-setting information for the current game start or join flow.
        /// </summary>
        public bool ForceGameSettings { get; set; }
        /// <summary>
        /// Names of game settings skipped in the current start or join flow; empty when none were
        /// skipped.
        /// </summary>
        public string[] MissingGameSettings { get; set; } = [];

        /// <summary>
        /// Number of teams participating.
        /// </summary>
        public int? TeamCount { get; set; }

        /// <summary>
        /// Audio destination the operator microphone is routed to; null when it is closed.
        /// </summary>
        public string? ActiveMicrophoneDestinationId { get; set; }

        /// <summary>
        /// Warning messages of the emergency controls that are on.
        /// </summary>
        public string[] EmergencyMessages { get; set; } = [];

        /// <summary>
        /// Ids of the emergency buttons that are pressed, and of those released but still latched.
        /// </summary>
        public string[] PressedEmergencyButtonIds { get; set; } = [];
        public string[] ReleasedEmergencyButtonIds { get; set; } = [];
    }
}
