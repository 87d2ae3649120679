namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Who performs the action of an action task. Player is 0, the default.
    /// </summary>
    public enum ActionPerformer
    {
        Player = 0,
        Automatic = 1,
        Actor = 2
    }
}
