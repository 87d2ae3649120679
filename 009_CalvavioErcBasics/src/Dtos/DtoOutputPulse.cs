namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// Exposed data point value pulsed by a Logic DigitalOut with a pulse interval.
    /// </summary>
    public sealed record DtoOutputPulse
    {
        /// <summary>
        /// Whether the pulse interval is active.
        /// </summary>
        public bool Repeating { get; init; }

        /// <summary>
        /// UTC timestamp where the active pulse interval was started.
        /// </summary>
        public DateTime StartedUtc { get; init; }

        /// <summary>
        /// Visible high duration before switching back to off.
        /// </summary>
        public TimeSpan HighDuration { get; init; }

        /// <summary>
        /// Visible low duration after an on phase.
        /// </summary>
        public TimeSpan LowDuration { get; init; }

        /// <summary>
        /// Digital value exposed during the high phase.
        /// </summary>
        public int PulseValue { get; init; }

        /// <summary>
        /// Runtime component identifier responsible for the pulse, when known.
        /// </summary>
        public string? Source { get; init; }
    }
}
