/*
 * Game lifecycle states with implicit values; Unknown is 0 and so the default.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum GameState
    {
        Unknown,
        Stopped,
        Ready,

        Running,
        RunningFailed,

        FinishedSuccess,
        FinishedFailed
    }
}
