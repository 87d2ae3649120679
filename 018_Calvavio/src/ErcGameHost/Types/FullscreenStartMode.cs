/*
 * How the window starts: Off keeps the normal window, On starts in fullscreen, Locked starts in
 * fullscreen and asks for the password before the window is restored (MainWindow).
 */
namespace Calvavio.ErcGameHost.Types;

public enum FullscreenStartMode
{
    Off,
    On,
    Locked
}
