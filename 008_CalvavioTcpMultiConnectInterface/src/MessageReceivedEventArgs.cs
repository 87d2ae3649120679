/*
 * Carries one received message, the sent message it answers in synchronous mode (null otherwise),
 * the sender's endpoint text and the UTC creation time.
 */
using System;
using System.IO;

namespace Calvavio.TcpMultiConnectInterface
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public Stream MessageReceived { get; internal set; }
        public Stream MessageSent { get; internal set; }

        public string SenderId { get; set; }
        public DateTime ConstructDateTime { get; private set; } = DateTime.UtcNow;

    }
}
