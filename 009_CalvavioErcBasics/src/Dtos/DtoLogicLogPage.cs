namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// A page of log messages read backward through a file; NextOffset turns negative once the file
    /// start is reached.
    /// </summary>
    public sealed class DtoLogicLogPage
    {
        /// <summary>
        /// Decoded logic messages newest first.
        /// </summary>
        public DtoLogicLogMessage[] Messages { get; set; } = [];

        /// <summary>
        /// Whether this page was read from the active log.
        /// </summary>
        public bool IsCurrent { get; set; }

        /// <summary>
        /// Offset returned by ERC Core in physical file coordinates.
        /// </summary>
        public long Offset { get; set; }

        /// <summary>
        /// Next backward offset in physical file coordinates; negative at the start of the file.
        /// </summary>
        public long NextOffset { get; set; }

        /// <summary>
        /// Lower bound of the active snapshot in physical file coordinates; zero for saved files.
        /// </summary>
        public long SnapshotLength { get; set; }

        /// <summary>
        /// Number of skipped invalid lines.
        /// </summary>
        public int SkippedLines { get; set; }

        /// <summary>
        /// Whether an active-log tail line is still being written.
        /// </summary>
        public bool IncompleteTail { get; set; }
    }
}
