namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Start condition: DontCare at 0, then Solved at 1 and Unsolved at 2.
    /// </summary>
    public enum StartConditionType
    {
        DontCare = 0,
        Solved,
        Unsolved
    }

}
