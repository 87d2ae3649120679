namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// What an emergency button does to an output. LeaveUnchanged is 0, the default.
    /// </summary>
    public enum EmergencySwitchAction
    {
        LeaveUnchanged = 0,
        TurnOn = 1,
        TurnOnUntilCleared = 2
    }
}
