/*
 * Keeps one client connection to a fixed server and port on a background thread. The thread
 * creates a TcpClient, connects, wraps it in a Communicator, raises Started, opens receiving, and
 * then blocks on _connectionSignal. CommunicatorFinished raises Stopped and, when retrying is on
 * and Stop was not called, clears the communicator and sets the signal, so the loop connects
 * again. Failed connects raise Stopped and are retried every two seconds, unless retryToConnect is
 * false for socket errors. Stop sets _stopping first, so neither the loop nor CommunicatorFinished
 * starts a new connection while it shuts everything down.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Calvavio.Logging;

namespace Calvavio.TcpMultiConnectInterface
{
    public class ConnectionClient : ConnectionBase
    {
        private Communicator _communicator;
        private Thread _connectionThread;
        private AutoResetEvent _connectionSignal;
        private TcpClient _tcpClient;
        public event EventHandler<CommunicatorEventArgs> CommunicatorStateChanged;
        private readonly string _server;
        private readonly int _port;
        private bool _stopping;
        private readonly bool _retryToConnect;

        public ConnectionClient(string server, int port, CommunicationDirectionType communicationDirection, EnLengthEncoding communicateWithLength, bool retryToConnect = true) : base(communicationDirection, communicateWithLength)
        {
            _server = server;
            _port = port;
            _retryToConnect = retryToConnect;
        }

        /// <summary>
        /// Does nothing while a connection thread exists; each start gets a fresh signal, so no
        /// leftover Set skips the wait.
        /// </summary>
        public void Start()
        {
            if (_connectionThread == null)
            {
                _stopping = false;
                _connectionSignal?.Dispose();
                _connectionSignal = new AutoResetEvent(false);
                _connectionThread = new Thread(Connect);
                _connectionThread.Start();
            }
        }

        /// <summary>
        /// Stops the communicator, disposes the client to end a Connect that may be pending, wakes
        /// the loop from its wait, and then joins the communicator's threads and the connection
        /// thread. Because _stopping is set, the old communicator is not cleared, so on the next
        /// Start the loop's first pass stops it and clears it in the else branch before connecting.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            _communicator?.Stop();
            _tcpClient?.Dispose();
            _connectionSignal?.Set();
            _communicator?.WaitStopped();
            _connectionThread?.Join();

            _connectionThread = null;
            _tcpClient = null;
            TraceLog.Info("ConnectionClient Stopped");
        }

        /// <summary>
        /// Stays true after a non-retrying connect failure ends the thread, until Stop clears it.
        /// </summary>
        public bool IsStarted => _connectionThread != null;

        private void Connect()
        {
            while (!_stopping)
            {
                try
                {
                    if (_communicator == null)
                    {
                        _tcpClient?.Dispose();
                        _tcpClient = new TcpClient() { NoDelay = true };
                        // Raised before Connect, which blocks until it succeeds or throws.
                        CommunicatorStateChanged?.Invoke(this, new CommunicatorEventArgs() { Communicator = null, CommunicatorState = CommunicatorEventArgs.State.Connecting });
                        _tcpClient.Connect(_server, _port);
                        // Stop may have run during Connect, in which case no communicator is
                        // created and the loop ends.
                        if (!_stopping)
                        {
                            _communicator = new Communicator(_tcpClient, this);
                            CommunicatorStateChanged?.Invoke(this, new CommunicatorEventArgs() { Communicator = _communicator, CommunicatorState = CommunicatorEventArgs.State.Started });
                            // Opened only after the Started handlers have run, so a handler that
                            // subscribes to MessageReceived gets the first message.
                            _communicator.StartReceiving();
                            // Blocks until CommunicatorFinished asks for a reconnect or Stop wakes
                            // it.
                            _connectionSignal.WaitOne();
                        }
                    }
                    else
                    {
                        TraceLog.Error("Variable 'communicator' is not null and was expected to be null. The current communicator will be closed");
                        _communicator.Stop();
                        _communicator = null;
                    }
                }
                catch (ThreadAbortException)
                {
                    TraceLog.Info("Thread Aborted");
                }
                catch (SocketException ex)
                {
                    TraceLog.Info(ex.Message.Replace("could be made because", ":"));
                    CommunicatorStateChanged?.Invoke(this, new CommunicatorEventArgs() { Communicator = null, CommunicatorState = CommunicatorEventArgs.State.Stopped });
                    if (!_retryToConnect)
                    {
                        // With retrying off, the first socket error ends the connection thread.
                        break;
                    }
                    if (!_stopping)
                    {
                        // Waits two seconds between connection attempts.
                        Thread.Sleep(2000);
                    }
                }
                catch (Exception ex)
                {
                    TraceLog.Error(ex);
                    CommunicatorStateChanged?.Invoke(this, new CommunicatorEventArgs() { Communicator = null, CommunicatorState = CommunicatorEventArgs.State.Stopped });
                    if (!_stopping)
                    {
                        Thread.Sleep(2000);
                    }
                }
            }
            TraceLog.Info("Thread Stopped");
        }

        /// <summary>
        /// Runs on the communicator's own thread. Without retry the signal stays unset, so the
        /// connection thread keeps waiting until Stop.
        /// </summary>
        public override void CommunicatorFinished(Communicator communicator)
        {
            CommunicatorStateChanged?.Invoke(this, new CommunicatorEventArgs() { Communicator = communicator, CommunicatorState = CommunicatorEventArgs.State.Stopped });
            if (!_stopping)
            {
                _communicator = null;
                if (_retryToConnect)
                {
                    _connectionSignal.Set();
                }
            }
        }
    }
}
