namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Modbus value types; Int32, UInt32 and Float32 each span two 16-bit registers.
    /// </summary>
    public enum ModbusDataType
    {
        Boolean = 0,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Float32,
    }
}
