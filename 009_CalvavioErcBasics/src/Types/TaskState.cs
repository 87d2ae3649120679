namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Task states; Unready is 0 and so the default of an unset field.
    /// </summary>
    public enum TaskState
    {
        Unready = 0,
        Inactive,
        Active,
        Completed
    }

}
