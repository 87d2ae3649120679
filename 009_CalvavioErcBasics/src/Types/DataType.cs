namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Type of a data point or attribute value. Sent as its number over the hub.
    /// </summary>
    public enum DataType
    {
        Unknown,
        Boolean,
        Integer,
        Float,
        String,
        Color,
        TimeSpan,
        Interpreted
    }
}
