namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// The four Modbus data tables, from coils to holding registers, numbered 0 to 3.
    /// </summary>
    public enum ModbusDataArea
    {
        Coil = 0,
        DiscreteInput,
        InputRegister,
        HoldingRegister,
    }
}
