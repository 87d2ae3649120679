namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Kind of emergency button. Latching is 0, the type default.
    /// </summary>
    public enum EmergencyButtonType
    {
        Latching = 0,
        Momentary = 1
    }
}
