/*
 * Win32 window message numbers seen by MainWindow's thread message hook.
 */
namespace Calvavio.ErcGameHost.Native;

internal static class Methods
{
    internal const int WM_KEYDOWN = 0x0100;
    internal const int WM_KEYUP = 0x0101;
    internal const int WM_SYSKEYDOWN = 0x0104;
    internal const int WM_SYSKEYUP = 0x0105;
}
