namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Quick control target kinds, from None at 0 up to Display at 6.
    /// </summary>
    public enum QuickControlTargetType
    {
        None = 0,
        Lock,
        Switch,
        Operation,
        Button,
        LED,
        Display,
    }
}
