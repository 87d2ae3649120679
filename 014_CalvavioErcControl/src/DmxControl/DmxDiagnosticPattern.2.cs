/*
 * Names the diagnostic patterns available for DMX output.
 */
namespace Calvavio.ErcControl.DmxControl;

public enum DmxDiagnosticPattern
{
    SolidCounter8,

    Counter32,

    Constant5
}
