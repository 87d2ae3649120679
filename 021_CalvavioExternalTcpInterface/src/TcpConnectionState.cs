/*
 * Connection states reported by ConnectionListener; Unconfigured is the default value, 0.
 */
namespace Calvavio.ExternalTcpInterface
{
    public enum TcpConnectionState
    {
        Unconfigured,
        Connected,
        Connecting,
        Disconnected

    }
}
