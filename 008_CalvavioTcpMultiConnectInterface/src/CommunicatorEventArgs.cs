using System;

namespace Calvavio.TcpMultiConnectInterface
{
    /// <summary>
    /// This Event is fired when a Communicator is added or removed. Use this event!
    /// </summary>
    public class CommunicatorEventArgs : EventArgs
    {
        public Communicator Communicator { get; internal set; }
        public State CommunicatorState { get; internal set; }

        public enum State
        {
            Connecting,
            Started,
            Stopped
        } 
    }
}
