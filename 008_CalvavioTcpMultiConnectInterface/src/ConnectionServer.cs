/*
 * Accepts clients on the given port on all interfaces and gives each one its own Communicator,
 * kept in a list while it runs. The listener thread creates each Communicator, adds it to the
 * list, raises Started and then opens receiving. CommunicatorFinished, called from a
 * communicator's thread, raises Stopped and removes it. Stop sets _stopped, stops the listener to
 * end the accept loop, stops each communicator and joins the listener thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calvavio.Logging;

namespace Calvavio.TcpMultiConnectInterface
{
    public class ConnectionServer : ConnectionBase
    {
        /// <summary>
        /// Guarded by locking on itself, because the listener thread adds to it and communicator
        /// threads remove from it.
        /// </summary>
        private readonly List<Communicator> _messageReceiverList = new List<Communicator>();
        private readonly TcpListener _tcpListener;
        private readonly int _portNum;
        private Thread _listenerThread;
        /// <summary>
        /// Volatile because Stop writes it on one thread while Listen reads it on the listener
        /// thread.
        /// </summary>
        private volatile bool _stopped;

        public event EventHandler<CommunicatorEventArgs> CommunicatorStateChanged;

        public ConnectionServer(int port, CommunicationDirectionType communicationDirection, EnLengthEncoding communicateWithLength) : base(communicationDirection, communicateWithLength)
        {
            _portNum = port;

            _tcpListener = new TcpListener(IPAddress.Any, _portNum);
        }

        /// <summary>
        /// Does nothing while a listener thread exists; Stop clears the thread so the server can
        /// start again.
        /// </summary>
        public void Start()
        {
            if (_listenerThread == null)
            {
                TraceLog.Info("Listener Starting");
                _stopped = false;
                _tcpListener.Start();
                _listenerThread = new Thread(Listen);
                _listenerThread.Start();
            }
        }

        public void Stop()
        {
            // Ends the listen loop also when the listener thread is not waiting in AcceptTcpClient.
            _stopped = true;
            // The copy lets the loop below call Stop outside the lock while communicator threads
            // remove themselves from the live list.
            List<Communicator> messageReceiverListCopy = new List<Communicator>();
            lock (_messageReceiverList)
            {
                messageReceiverListCopy.AddRange(_messageReceiverList);
            }

            // Stopping the listener makes a blocked AcceptTcpClient throw, so Listen reaches its
            // catch and, with _stopped already set, leaves the loop without the pause.
            _tcpListener.Stop();

            foreach (var item in messageReceiverListCopy)
            {
                // The communicators are not awaited, so their Stopped events may arrive after this
                // method returns.
                item.Stop();
            }
            _listenerThread?.Join();
            _listenerThread = null;
            TraceLog.Info("Thread Stopped");
        }

        protected void Listen()
        {
            TraceLog.Info($"Started listen on *.*.*.*:{_portNum}");

            while (!_stopped)
            {
                try
                {
                    TcpClient tcpClient = _tcpListener.AcceptTcpClient();
                    if (tcpClient != null)
                    {
                        // A client accepted while Stop is running is not wrapped in a
                        // Communicator.
                        if (!_stopped)
                        {
                            Communicator communicator = new Communicator(tcpClient, this);

                            // Added before Started is raised, so a communicator that ends at once
                            // can already be found and removed.
                            lock (_messageReceiverList)
                            {
                                _messageReceiverList.Add(communicator);
                            }
                            CommunicatorStateChanged?.Invoke(this, new CommunicatorEventArgs() { Communicator = communicator, CommunicatorState = CommunicatorEventArgs.State.Started });
                            // Opened after the Started handlers run, so subscribers attached there
                            // see the first message.
                            communicator.StartReceiving();
                            TraceLog.Info($"Communicator {communicator.RemoteEndpoint} added. EndPoints: {string.Join(", ", _messageReceiverList.Select(x => x.RemoteEndpoint.ToString()))}");
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    TraceLog.Info("Thread Aborted");
                }
                catch (SocketException ex)
                {
                    // Interrupted ends the loop at once; other socket errors are logged and
                    // accepting resumes after a five-second pause.
                    if (ex.SocketErrorCode == SocketError.Interrupted)
                    {
                        TraceLog.Info("Thread interrupted, thread will end");
                        _stopped = true;
                    }
                    else
                    {
                        TraceLog.Info(ex.Message);
                        if (!_stopped)
                        {
                            Thread.Sleep(5000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceLog.Info(ex.Message);
                    if (!_stopped)
                    {
                        Thread.Sleep(5000);
                    }
                }
            }
        }

        /// <summary>
        /// Called once per communicator, after its threads have ended, on one of those threads.
        /// </summary>
        public override void CommunicatorFinished(Communicator communicator)
        {
            CommunicatorStateChanged?.Invoke(this, new CommunicatorEventArgs() { Communicator = communicator, CommunicatorState = CommunicatorEventArgs.State.Stopped });
            lock (_messageReceiverList)
            {
                _messageReceiverList.Remove(communicator);
                TraceLog.Info($"Communicator {communicator.RemoteEndpoint} removed. EndPoints: {string.Join(", ", _messageReceiverList.Select(x => x.RemoteEndpoint.ToString()))}");
            }
        }
    }
}
