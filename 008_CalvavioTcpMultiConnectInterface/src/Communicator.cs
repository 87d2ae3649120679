/*
 * Runs one TCP connection on dedicated threads, depending on the owner's direction. A send thread
 * drains a queue of streams and writes each one, and a receive thread reads messages and raises
 * MessageReceived. Framing follows the owner's length setting: either a 4-byte length prefix in
 * little- or big-endian order, or raw reads with a one-second timeout. The receive thread waits
 * until StartReceiving is called, so handlers attached after construction see every message. In
 * BothSynchronous mode there is no receive thread; the send thread reads one reply after each
 * message and reports both together. Whichever thread ends first calls Stop, which closes the
 * socket and wakes the other, and the owner's CommunicatorFinished runs once, after every started
 * thread has ended.
 */
using Calvavio.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Calvavio.TcpMultiConnectInterface
{
    /// <summary>
    /// Thrown when the peer closes the connection during a read, or when a send writes fewer bytes
    /// than given; both thread loops catch it and close the client.
    /// </summary>
    public class ConnectionClosedException : Exception
    {
        public ConnectionClosedException()
        {
        }
    }

    public class Communicator
    {
        private readonly TcpClient _tcpClient;
        private readonly ConcurrentQueue<Stream> _sendQueue = new ConcurrentQueue<Stream>();
        private readonly Thread _receiveThread;
        /// <summary>
        /// Set by the receive thread as it exits; FinishCommunicator reads it under _finishLock to
        /// decide when the owner is told.
        /// </summary>
        private bool _receiveThreadFinished = false;
        private readonly Thread _sendThread;
        /// <summary>
        /// Created only together with the send thread; SendMessage and Stop set it to wake that
        /// thread.
        /// </summary>
        private readonly AutoResetEvent _sendSignal;
        /// <summary>
        /// Gate that the receive thread waits on before its first read; it is released by
        /// StartReceiving, or by Stop so a thread still waiting can exit.
        /// </summary>
        private readonly ManualResetEventSlim _receiveAllowed = new ManualResetEventSlim(false);
        /// <summary>
        /// Set by the send thread as it exits, with the same use as _receiveThreadFinished.
        /// </summary>
        private bool _sendThreadFinished = false;
        private readonly ConnectionBase _owner;
        /// <summary>
        /// Makes Stop run its body once, because callers and both threads may each call it.
        /// </summary>
        private bool stopped;
        /// <summary>
        /// Guarded by _finishLock so the owner is notified at most once.
        /// </summary>
        private bool notifiedFinished;
        private readonly object _finishLock = new object();
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public EndPoint RemoteEndpoint { get; set; }
        public ConnectionBase Owner => _owner;
        public TcpClient MCTcpClient => _tcpClient;
        private readonly Guid _communicatorId;
        private static bool readToNewline = false;
        public Guid ID => _communicatorId;

        public Communicator(TcpClient tcpClient, ConnectionBase owner)
        {
            _owner = owner;
            _tcpClient = tcpClient;
            _communicatorId = Guid.NewGuid();

            // Captured while the socket is open, so the logs and SenderId can still show it after
            // the client is closed.
            RemoteEndpoint = tcpClient.Client.RemoteEndPoint;

            // BothSynchronous gets only a send thread, because that thread also reads the replies.
            if (owner.CommunicationDirection == CommunicationDirectionType.Sender || owner.CommunicationDirection == CommunicationDirectionType.Both || owner.CommunicationDirection == CommunicationDirectionType.BothSynchronous)
            {
                _sendSignal = new AutoResetEvent(false);
                _sendThread = new Thread(Send);
                _sendThread.Start();
            }
            if (owner.CommunicationDirection == CommunicationDirectionType.Receiver || owner.CommunicationDirection == CommunicationDirectionType.Both)
            {
                _receiveThread = new Thread(Receive);
                _receiveThread.Start();
            }

            TraceLog.Info($"Communicator created for client {tcpClient.Client.RemoteEndPoint}");
        }

        /// <summary>Lets the receive thread pass on messages, once the owner's subscribers are attached to MessageReceived.</summary>
        public void StartReceiving() => _receiveAllowed.Set();

        /// <summary>
        /// Closes the client and wakes both threads so their loops see Connected as false and end;
        /// it does not wait for them.
        /// </summary>
        public void Stop()
        {
            if (!stopped)
            {
                stopped = true;
                // Without this, a receive thread whose gate was never opened would block forever
                // and the owner would never be notified.
                _receiveAllowed.Set();
                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                }
                if (_sendThread != null)
                {
                    _sendSignal.Set();
                }
            }
        }

        /// <summary>
        /// Blocks until the started threads have exited; calling it from the send or receive
        /// thread, or from a MessageReceived handler running on one, would make that thread wait on
        /// itself.
        /// </summary>
        public void WaitStopped()
        {
            if (_sendThread != null)
            {
                _sendThread.Join();
            }
            if (_receiveThread != null)
            {
                _receiveThread.Join();
            }
        }

        protected void Receive()
        {
            // Holds back the first read until subscribers are in place or Stop was called.
            _receiveAllowed.Wait();
            TraceLog.Info($"Thread Started. Endpoint: {RemoteEndpoint}");
            bool isDisconnected = false;
            while (Connected && !isDisconnected)
            {
                try
                {
                    MemoryStream msg;

                    // With a zero timeout, the socket counts as readable also when the peer has
                    // closed; a peek that returns 0 bytes then marks a graceful close without
                    // taking data away from ReadData.
                    if (_tcpClient.Client.Poll(0, SelectMode.SelectRead))
                    {
                        byte[] buff = new byte[1];
                        if (_tcpClient.Client.Receive(buff, SocketFlags.Peek) == 0)
                        {
                            // Client disconnected
                            isDisconnected = true;
                        }
                    }

                    // In NoLength mode a timeout returns null, so the loop re-checks Connected
                    // about once a second instead of blocking.
                    msg = ReadData();
                    if (msg != null)
                    {
                        ProcessMessage(msg, null);
                    }
                }
                catch (ThreadAbortException)
                {
                    TraceLog.Info($"Thread Aborted. Endpoint: {RemoteEndpoint}");
                    _receiveThreadFinished = true;
                    FinishCommunicator();
                }
                catch (ConnectionClosedException)
                {
                    _tcpClient.Close();
                    TraceLog.Info($"Thread Connection Closed. Endpoint: {RemoteEndpoint}");
                }
                catch (IOException ex)
                {
                    _tcpClient.Close();
                    TraceLog.Info($"Thread IO Exception. Endpoint: {RemoteEndpoint}, Exception: {ex.Message}");
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and the loop runs again while the client is
                    // still connected.
                    TraceLog.Error(ex);
                }
            }
            TraceLog.Info($"Thread Ended. Endpoint: {RemoteEndpoint}");
            _receiveThreadFinished = true;
            FinishCommunicator();
        }

        /// <summary>
        /// Picks the framing from the owner's setting and returns one message, or null when nothing
        /// was read or the connection was aborted.
        /// </summary>
        private MemoryStream ReadData()
        {
            MemoryStream msg;
            // read number 
            if (_owner.CommunicateWithLength == EnLengthEncoding.NoLength)
            {
                msg = ReadData(_tcpClient);
            }
            else
            {
                // Blocks until exactly 4 prefix bytes have arrived, or throws
                // ConnectionClosedException if the peer closes first.
                BinaryReader msgLengthReceived = new BinaryReader(ReadData(_tcpClient, 4));
                byte[] readBytes = msgLengthReceived.ReadBytes(4);
                if (_owner.CommunicateWithLength == EnLengthEncoding.BigEndian)
                {
                    // The bytes arrive most significant first, so they are reversed for
                    // BitConverter; for example, 00 00 01 00 becomes 00 01 00 00, which reads as
                    // 256 on a little-endian machine.
                    Array.Reverse(readBytes);
                }

                int msgLength = BitConverter.ToInt32(readBytes, 0);
                // Only lengths from 0 to 99999 are read; 0 yields an empty stream that is still
                // raised as a message, while 100000 or a negative value closes the client.
                if (msgLength >= 0)
                {
                    if (msgLength < 100000)
                    {
                        msg = ReadData(_tcpClient, msgLength);
                    }
                    else
                    {
                        TraceLog.Error($@"Error in MessageCommunicator, message exceeds max length of > {100} KByte. Message length is {msgLength} bytes. Connection will be aborted.");
                        _tcpClient.Close();
                        return null;
                    }
                }
                else
                {
                    TraceLog.Error("Thread message length is negative. Connection will be aborted.");
                    _tcpClient.Close();
                    return null;
                }
            }
            return msg;
        }

        /// <summary>
        /// Loops until datalength bytes are filled, because a single Read may return fewer; a
        /// zero-byte read means the peer closed, so the client is closed and the exception ends the
        /// current read.
        /// </summary>
        private static MemoryStream ReadData(TcpClient tcpClient, int datalength)
        {
            int read = 0;
            byte[] msg = new byte[datalength];
            while (read < datalength)
            {
                int bytesRead = tcpClient.GetStream().Read(msg, read, msg.Length - read);
                if (bytesRead == 0)
                {
                    tcpClient.Close();
                    throw new ConnectionClosedException();
                }

                read += bytesRead;
            }
            return new MemoryStream(msg);
        }

        /// <summary>
        /// Reads whatever one Read returns, up to 1,000,000 bytes, with no framing; when
        /// ReadToNewline is on, it keeps reading until the last byte received is a newline.
        /// </summary>
        private static MemoryStream ReadData(TcpClient tcpClient)
        {
            byte[] msg = new byte[1000000];

            // A one-second receive timeout makes Read throw; the catch below turns that into null,
            // like any other failure.
            tcpClient.ReceiveTimeout = 1000;
            try
            {
                int read = 0;

                read += tcpClient.GetStream().Read(msg, read, msg.Length - read);

                if (read > 0)
                {
                    // A zero-byte read ends the loop early, and the bytes gathered so far are
                    // returned without a trailing newline.
                    while (readToNewline && msg[read - 1] != (byte)'\n')
                    {
                        int bytesRead = tcpClient.GetStream().Read(msg, read, msg.Length - read);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        read += bytesRead;
                    }

                    return new MemoryStream(msg, 0, read);
                }
                // A first read of 0 bytes returns null, which callers treat as no message.
                return null;
            }
            catch
            {
                TraceLog.Error("Timeout on reading from " + tcpClient.Client?.RemoteEndPoint);
                return null;
            }
        }

        /// <summary>
        /// Checks for null before reading TcpClient.Connected, so it stays false rather than
        /// throwing once the client is gone.
        /// </summary>
        public bool Connected => _tcpClient != null && _tcpClient.Client != null && _tcpClient.Connected;

        /// <summary>
        /// With this property you can allow the ReadData method to read from a stream until a newline is reached. This parameter is STATIC and 
        /// therfor applies to ALL communicators of single process! Use it with care and make sure that ONLY streamreader communicators are in the process you turn this parameter to true.
        /// </summary>
        public bool ReadToNewline { get => readToNewline; set => readToNewline = value; }

        /// <summary>
        /// Only queues the stream and wakes the send thread. The stream is read later from position
        /// 0, and in BothSynchronous mode it is handed back as MessageSent with the reply.
        /// </summary>
        public void SendMessage(Stream message)
        {
            _sendQueue.Enqueue(message);
            _sendSignal.Set();
        }

        /// <summary>
        /// Function for asynchronous sending
        /// </summary>
        private void Send()
        {
            TraceLog.Info($"Thread Started. Endpoint: {RemoteEndpoint}");
            while (Connected)
            {
                try
                {
                    // An AutoResetEvent wakes the thread once per wait, so the inner loop drains
                    // every message queued since then, not just one.
                    _sendSignal.WaitOne();
                    while (_sendQueue.TryDequeue(out Stream msgToSend))
                    {
                        if (!_tcpClient.Connected)
                        {
                            throw new ConnectionClosedException();
                        }

                        // Get length prefix bytes
                        msgToSend.Position = 0;
                        // The prefix counts payload bytes only: for a 5-byte payload with
                        // LittleEndian on a little-endian machine, 05 00 00 00 is followed by the
                        // 5 bytes, 9 bytes in all.
                        int lengthMsgSent = (int)msgToSend.Length;

                        byte[] intBytes = BitConverter.GetBytes(lengthMsgSent);
                        byte[] msgbytes = new byte[lengthMsgSent];
                        msgToSend.ReadExactly(msgbytes);

                        MemoryStream ms = new MemoryStream();
                        BinaryWriter msgToBeSent = new BinaryWriter(ms);

                        if (_owner.CommunicateWithLength != EnLengthEncoding.NoLength)
                        {
                            if (_owner.CommunicateWithLength == EnLengthEncoding.BigEndian)
                            {
                                Array.Reverse(intBytes);
                            }
                            msgToBeSent.Write(intBytes);
                        }

                        // Send first the length prefix, then the message
                        msgToBeSent.Write(msgbytes);
                        ms.Close();
                        // ToArray still works on a closed MemoryStream, so the prefix and payload
                        // go out in one Send call.
                        byte[] msgToSendCompletely = ms.ToArray();

                        if (_tcpClient.Client.Send(msgToSendCompletely) != msgToSendCompletely.Length)
                        {
                            //Error handling!
                            throw new ConnectionClosedException();
                        }

                        // The reply is read on this thread right after the send, so it is paired
                        // with msgToSend.
                        if (Owner.CommunicationDirection == CommunicationDirectionType.BothSynchronous)
                        {
                            MemoryStream msg;
                            msg = ReadData();
                            if (msg != null)
                            {
                                ProcessMessage(msg, msgToSend);
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    TraceLog.Info($"Thread Aborted. Endpoint: {RemoteEndpoint}");
                    _sendThreadFinished = true;
                    FinishCommunicator();
                }
                catch (ConnectionClosedException)
                {
                    _tcpClient.Close();
                    TraceLog.Error($"Error sending Message. TcpClient is disconnected! EndPoint: {RemoteEndpoint}");
                }
                catch (Exception ex)
                {
                    // Closing here makes Connected false, so any failure while sending also ends
                    // the loop.
                    _tcpClient.Close();
                    TraceLog.Error(ex);
                }
            }
            TraceLog.Info($"Thread Ended. Endpoint: {RemoteEndpoint}");
            _sendThreadFinished = true;
            FinishCommunicator();
        }

        /// <summary>
        /// Each thread calls this as it ends. Stop closes the client so the other thread also
        /// finishes, and the lock checks that every started thread has ended before the owner is
        /// told. With Both, for example, the first thread to end finds the other still running and
        /// does not notify; the second one does.
        /// </summary>
        private void FinishCommunicator()
        {
            //stop everything
            Stop();
            lock (_finishLock)
            {
                if (!notifiedFinished)
                {
                    bool sendThreadFinished = (_sendThread == null || _sendThreadFinished);
                    if (sendThreadFinished)
                    {
                        bool receiveThreadFinished = (_receiveThread == null || _receiveThreadFinished);
                        if (receiveThreadFinished)
                        {
                            notifiedFinished = true;
                            _owner.CommunicatorFinished(this);
                            TraceLog.Info($"Communicator Finished. Endpoint: {RemoteEndpoint}");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Raises the event on the calling thread, so a slow handler delays the next read or send;
        /// MessageSent is null for messages read by the receive thread.
        /// </summary>
        private void ProcessMessage(MemoryStream msgToProcess, Stream msgSent)
        {
            MessageReceived?.Invoke(this, new MessageReceivedEventArgs() { SenderId = $"{RemoteEndpoint}", MessageReceived = msgToProcess, MessageSent = msgSent });
        }
    }
}
