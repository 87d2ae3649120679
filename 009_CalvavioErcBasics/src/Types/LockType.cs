namespace Calvavio.ErcBasics.Types
{
   
    /// <summary>
    /// Lock kinds; ElectroMagnetic is pinned to 0, and the rest count up to AutoLock at 4.
    /// </summary>
    public enum LockType
    {
        ElectroMagnetic = 0,
        Mechanical,
        Virtual,
        Switch,
        AutoLock
    }

}
