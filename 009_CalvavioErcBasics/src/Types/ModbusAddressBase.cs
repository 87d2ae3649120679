namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Whether Modbus addresses count from zero or one; ZeroBased is the default.
    /// </summary>
    public enum ModbusAddressBase
    {
        ZeroBased = 0,
        OneBased,
    }
}
