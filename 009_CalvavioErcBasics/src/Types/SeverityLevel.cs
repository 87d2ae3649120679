namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Severity levels; None is 0, and Neutral to Highlight count 1 to 6.
    /// </summary>
    public enum SeverityLevel
    {
        None = 0,
        Neutral,
        Good,
        Normal,
        Warning,
        Alarm,
        Highlight
    }
}
