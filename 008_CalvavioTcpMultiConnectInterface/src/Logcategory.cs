/*
 * Defines three log categories with fixed ushort values, 0 through 2.
 */
namespace Calvavio.TcpMultiConnectInterface
{
    public enum LogCategory : ushort
    {
        Connections = 0,
        MessageProcessing = 1,
        TcpMessageInformation = 2
    }
}
