namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Functions a quick control can perform; None is 0, and the rest follow implicitly from Lock
    /// at 1 to Clear at 12.
    /// </summary>
    public enum QuickControlFunction
    {
        None = 0,
        Lock,
        Unlock,
        On,
        Off,
        Toggle,
        LaunchOperation,
        CancelOperation,
        UnlockTemporarily,
        Activate,
        Release,
        SetDigits,
        Clear,
    }
}
