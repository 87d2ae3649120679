namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// How the conditions of an event combine. All is 0, so a missing value reads back as All.
    /// </summary>
    public enum ConditionMatch
    {
        All = 0,
        Any = 1
    }
}
