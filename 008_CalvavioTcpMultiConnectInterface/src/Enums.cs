/*
 * Direction picks which Communicator threads run; length encoding picks the byte order of the
 * prefix, or no prefix at all.
 */
using Calvavio.Logging;

namespace Calvavio.TcpMultiConnectInterface
{
    public enum CommunicationDirectionType
    {
        Sender,
        Receiver,
        Both,
        BothSynchronous
    }
    public enum EnLengthEncoding
    {
        NoLength,
        LittleEndian ,
        BigEndian
    }
}
