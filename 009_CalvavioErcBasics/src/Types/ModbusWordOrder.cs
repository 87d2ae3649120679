/*
 * Which of two 16-bit registers holds the high half of a 32-bit value.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum ModbusWordOrder
    {
        HighWordFirst = 0,
        LowWordFirst,
    }
}
