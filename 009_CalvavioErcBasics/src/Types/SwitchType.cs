namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Switch kinds: Output at 0, Virtual at 1 and Latched at 2.
    /// </summary>
    public enum SwitchType
    {
        Output = 0,
        Virtual,
        Latched,
    }

}
