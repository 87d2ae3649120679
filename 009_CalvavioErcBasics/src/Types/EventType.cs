namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Kind of event that a logic component raises; stored by name in the project files.
    /// </summary>
    public enum EventType
    {
        None,
        Activate,
        Activated,
        Active,
        Change,
        Changed,
        Complete,
        Completed,
        Condition,
        Conditional,
        Deactivated,
        Event,
        FinalUnlock,
        Launch,
        LockClosed,
        LockOpened,
        NoEvent,
        Off,
        On,
        OnActivate,
        OnClear,
        OnCondition,
        OnDeactivate,
        OnExecute,
        OnStart,
        OnTask,
        Opened,
        Operation,
        Reset,
        SolutionFocus,
        Start,
        Started,
        StateClosed,
        StateOpen,
        Stop,
        Stopped,
        TaskCancelled,
        TaskEnded,
        TaskStarted,
        Unknown,
        Unlock
    }
}
