using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// One decoded logic log entry; Time is relative to game start, while the timestamps are
    /// absolute.
    /// </summary>
    public class DtoLogicLogMessage
    {
        /// <summary>
        /// Time of message, time delta to game start.
        /// </summary>
        public TimeSpan Time { get; set; }

        /// <summary>
        /// Absolute UTC timestamp when the event was recorded.
        /// </summary>
        public DateTime? TimestampUtc { get; set; }

        /// <summary>
        /// Exact room name for the event file.
        /// </summary>
        public string? RoomName { get; set; }

        /// <summary>
        /// Exact configured room JSON file name for the event file.
        /// </summary>
        public string? Configuration { get; set; }

        /// <summary>
        /// Room-session identifier that groups all events of one configured room.
        /// </summary>
        public string? SessionId { get; set; }

        /// <summary>
        /// Optional globally unique identifier, preserved on legacy configurations.
        /// </summary>
        public string? MessageId { get; set; }

        /// <summary>
        /// Identifier of the daily file that stored this event after paging.
        /// </summary>
        public string? LogFileId { get; set; }

        /// <summary>
        /// Precise local event time displayed by the professional UI.
        /// </summary>
        public DateTimeOffset? TimestampLocal { get; set; }

        /// <summary>
        /// Normalized event category for stable UI icons.
        /// </summary>
        public LogicLogEventKind EventKind { get; set; }

        /// <summary>
        /// Runtime logic component that produced the event.
        /// </summary>
        public string? ComponentId { get; set; }

        /// <summary>
        /// Current component name resolved by the professional backend.
        /// </summary>
        public string? ComponentName { get; set; }

        /// <summary>
        /// Severity of the log message.
        /// </summary>
        public LogicLogLevel LogLevel { get; set; }

        /// <summary>
        /// Typed event subject used by the professional backend to classify the log message.
        /// </summary>
        public string? Subject { get; set; }

        /// <summary>
        /// Troubleshooting source without test/operator taxonomy.
        /// </summary>
        public string? Source { get; set; }

        /// <summary>
        /// Whether this is an operator action (test) entry.
        /// </summary>
        public bool IsOperatorAction { get; set; }

        /// <summary>
        /// Log message.
        /// </summary>
        public string Message { get; set; } = null!;
    }
}
