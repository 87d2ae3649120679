/*
 * Selectable DMX diagnostic test patterns, numbered explicitly from zero.
 */
namespace Calvavio.ErcControl.DmxControl
{
    public enum DmxDiagnosticPattern
    {
        SolidCounter8 = 0,
        Counter32 = 1,
        Constant5 = 2
    }
}
