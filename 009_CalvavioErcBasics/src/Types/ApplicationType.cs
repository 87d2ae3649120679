namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// The program a client or log belongs to.
    /// </summary>
    public enum ApplicationType
    {
        Unknown,
        Server,
        Designer,
        GameHost,
        AudioBox,
        MediaBoxWin,
        MediaBoxPi
    }
}
