namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// How a task depends on another. Standard: the task completes by its own conditions, script,
    /// operator or process; Implicit: it completes through the tasks it depends on.
    /// </summary>
    public enum DependencyType
    {
        Standard,
        Hard,
        Soft,
        Implicit
    }
}
