namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// How a DMX output part is driven; Unknown is the unset value.
    /// </summary>
    public enum DmxOutputMode
    {
        Unknown = 0,
        Switch = 1,
        Dimmer = 2
    }
}
