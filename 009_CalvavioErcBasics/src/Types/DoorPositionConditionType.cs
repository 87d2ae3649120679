namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Door position a logic component waits for before it starts; None means no condition.
    /// </summary>
    public enum DoorPositionConditionType
    {
        None = 0,
        Closed = 1,
        Open = 2
    }
}
