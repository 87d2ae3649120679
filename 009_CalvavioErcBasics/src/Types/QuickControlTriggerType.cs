namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// What fires a quick control: a keyboard shortcut at 1 or a hardware condition at 2.
    /// </summary>
    public enum QuickControlTriggerType
    {
        None = 0,
        KeyboardShortcut,
        HardwareCondition,
    }
}
