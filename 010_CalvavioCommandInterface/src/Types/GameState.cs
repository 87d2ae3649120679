/*
 * Two game states. An unset GameState defaults to Stopped, which is the zero value.
 */
namespace Calvavio.CommandInterface.Types;


public enum GameState
{
    Stopped,
    Running
}
