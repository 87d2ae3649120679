namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// A quick control command is either Task at 0 or GameHost at 1.
    /// </summary>
    public enum QuickControlCommandType
    {
        Task = 0,
        GameHost = 1,
    }
}
