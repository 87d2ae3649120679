namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// Describes one logic log file; the names may come from file metadata or from the file name.
    /// </summary>
    public sealed class DtoLogicLogFile
    {
        /// <summary>
        /// Stable identifier for the log file.
        /// </summary>
        public string Id { get; set; } = null!;

        /// <summary>
        /// Whether this is the active current log file.
        /// </summary>
        public bool IsCurrent { get; set; }

        /// <summary>
        /// Room name stored in the file metadata or best-effort filename fallback.
        /// </summary>
        public string? RoomName { get; set; }

        /// <summary>
        /// Configuration name stored in the file metadata or best-effort filename fallback.
        /// </summary>
        public string? Configuration { get; set; }

        /// <summary>
        /// Business file date in the room log timezone.
        /// </summary>
        public string? FileDate { get; set; }

        /// <summary>
        /// File length in bytes.
        /// </summary>
        public long Length { get; set; }

        /// <summary>
        /// First valid message timestamp in the file.
        /// </summary>
        public DateTimeOffset? FirstTimestamp { get; set; }

        /// <summary>
        /// Last valid message timestamp in the file.
        /// </summary>
        public DateTimeOffset? LastTimestamp { get; set; }
    }
}
