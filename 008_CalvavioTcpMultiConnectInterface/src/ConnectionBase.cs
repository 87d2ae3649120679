/*
 * Holds the direction and length encoding that every Communicator reads from its owner, plus
 * CommunicatorFinished, a hook each Communicator calls once after its threads end; it does nothing
 * here and is overridden by ConnectionClient and ConnectionServer.
 */
using Calvavio.Logging;

namespace Calvavio.TcpMultiConnectInterface
{
    public class ConnectionBase
    {

        private readonly CommunicationDirectionType _communicationDirection;
        private readonly EnLengthEncoding _communicateWithLength;

        public virtual void CommunicatorFinished(Communicator communicator) { }

        public ConnectionBase(CommunicationDirectionType communicationDirection, EnLengthEncoding communicateWithLength)
        {
            _communicationDirection = communicationDirection;
            _communicateWithLength = communicateWithLength;
        }
        public EnLengthEncoding CommunicateWithLength => _communicateWithLength;

        public CommunicationDirectionType CommunicationDirection => _communicationDirection;

    }
}
