/*
 * Game states; Stopped is 0 and is the default value.
 */
using System.Text.Json.Serialization;

namespace Calvavio.ExternalTcpInterface.Types
{
    public enum GameState
    {
        Stopped,
        Running,
    }
}
