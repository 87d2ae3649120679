namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Default switch state; IsOn is 0, so an unset value reads as IsOn.
    /// </summary>
    public enum SwitchDefaultType
    {
        IsOn = 0,
        IsOff,
        IsUnchanged
    }

}
