namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// How an audio output is routed to a card output.
    /// </summary>
    public enum AudioRoutingMode
    {
        Direct
    }
}
