namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Byte order within a Modbus register; BigEndian is 0 and so the default.
    /// </summary>
    public enum ModbusByteOrder
    {
        BigEndian = 0,
        LittleEndian,
    }
}
