/*
 * Relays TCP connections between the PC and the logger. A subclass's listener thread accepts on
 * one side and opens the matching connection on the other. StartConnection then runs two threads
 * for each pair, one copying from PC to logger and one from logger to PC, with ProcessOutPacket
 * and ProcessInPacket as hooks that may rewrite each chunk. The connections list and each entry's
 * closed flag are guarded by LoggerConnection's shared lock. PortForwarder accepts PC clients and
 * connects to the logger; PortBackwarder accepts on the logger side and connects to the PC.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;

namespace MinoTo  {
    abstract partial class PortWarder {
        /// <summary>
        /// The PC port is read once through the pointer, so later changes to the caller's variable
        /// do not reach this object.
        /// </summary>
        protected unsafe PortWarder(LoggerConnection lc, uint ourPppAddress, uint loggersPppAddress, ushort loggerPort, uint pcAddress, ushort* pcPort, bool once) {
            this.loggerConnection = lc;
            this.ourPppAddress = ourPppAddress;
            this.loggersPppAddress = loggersPppAddress;
            this.loggerPort = loggerPort;
            this.pcAddress = pcAddress;
            this.pcPort = *pcPort;
            this.once = once;
            connections = new List<conInfo>();
        }

        public void Start() {
            listenerThread = new Thread(this.ListenerThread);
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }

        /// <summary>
        /// An override stops accepting first; then every open connection is closed and waited for.
        /// </summary>
        public virtual void Stop() {
            List<conInfo> open;

            // Join waits for the listener thread to end, which is why an override must make its
            // accept fail first.
            listenerThread.Join();
            System.Threading.Monitor.Enter(LoggerConnection.@lock);
            // The copy is taken under the lock because each outgoing thread removes its own entry
            // from connections as it finishes.
            open = new List<conInfo>(connections);
            System.Threading.Monitor.Exit(LoggerConnection.@lock);

            foreach (conInfo info in open) {
                CloseConnection(info);
                // The outgoing thread sets this event after its cleanup, so Stop returns only when
                // the relay threads of each listed connection are done with their netconn.
                info.connectionClosedEvent.WaitOne();
            }
        }

        protected unsafe void StartConnection(TcpClient client, netconn* netcon) {
            conInfo info = new conInfo();

            info.client = client;
            info.stream = client.GetStream();
            info.netcon = netcon;
            info.connectionClosedEvent = new ManualResetEvent(false);
            // Both relay threads share this conInfo, which carries the flag and the event they
            // coordinate through.
            info.outgoingThread = new Thread(() => OutgoingThread(info));
            info.incomingThread = new Thread(() => IncomingThread(info));
            info.outgoingThread.IsBackground = true;
            info.incomingThread.IsBackground = true;

            System.Threading.Monitor.Enter(LoggerConnection.@lock);
            connections.Add(info);
            System.Threading.Monitor.Exit(LoggerConnection.@lock);
            // Incoming first: the outgoing thread joins it at the end.
            info.incomingThread.Start();
            // Thread.Join throws on a thread that has not started, so the incoming thread must
            // already be running.
            info.outgoingThread.Start();
        }

        protected unsafe void CloseConnection(conInfo info) {
            bool wasClosed;

            System.Threading.Monitor.Enter(LoggerConnection.@lock);
            // Testing and setting the flag under the lock makes this idempotent: both relay
            // threads and Stop call it, and only the first caller closes the socket and the
            // netconn.
            wasClosed = info.closed;
            info.closed = true;
            System.Threading.Monitor.Exit(LoggerConnection.@lock);

            if (!wasClosed) {
                // Closing both ends wakes whichever relay thread is still blocked in a read or
                // receive, and that thread then leaves its loop.
                info.client.Close();
                Module1.netconn_close(info.netcon);
            }
        }

        /// <summary>
        /// PC to logger; when either side ends, it closes the connection and cleans up after both threads.
        /// </summary>
        protected unsafe void OutgoingThread(conInfo info) {
            byte[] data = new byte[4096];
            short bytes;
            byte* buf;

            try {
                fixed (byte* start = data) {
                    // Read returns 0 when the PC closes its side. At most 4096 bytes are read,
                    // which fits in a short.
                    while ((bytes = (short)info.stream.Read(data, 0, data.Length)) > 0) {
                        buf = start;
                        // The hook may point buf at a new buffer and change bytes, for example
                        // when a rewrite changes the length of a line.
                        ProcessOutPacket(&buf, &bytes, info);
                        int err = Module1.netconn_write(info.netcon, buf, bytes);
                        // A replaced buffer is freed only after the write has used it.
                        if (buf != start)
                            Module1.delete(buf);
                        if (err != 0)
                            break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
            }
            CloseConnection(info);
            // Waiting for the incoming thread keeps it from still using the netconn when
            // ProcessClosing and netconn_delete run.
            info.incomingThread.Join();

            ProcessClosing(info);
            Module1.netconn_delete(info.netcon);
            System.Threading.Monitor.Enter(LoggerConnection.@lock);
            connections.Remove(info);
            System.Threading.Monitor.Exit(LoggerConnection.@lock);
            // The event is set last, after the entry is removed, so a waiting Stop finds the
            // connection fully released.
            info.connectionClosedEvent.Set();
        }

        /// <summary>
        /// Logger to PC.
        /// </summary>
        protected unsafe void IncomingThread(conInfo info) {
            // Stack memory needs no pinning; the hook may still swap in a heap buffer, which is
            // freed below.
            byte* start = stackalloc byte[4096];
            short bytes;
            byte* buf;

            try {
                // The loop ends alike on 0, the end of the stream, and on a negative error code.
                while ((bytes = Module1.netconn_recv(info.netcon, start, 4096)) > 0) {
                    buf = start;
                    ProcessInPacket(&buf, &bytes, info);
                    // Copies exactly bytes bytes from the buffer, which may have been replaced, to
                    // the PC's stream.
                    new UnmanagedMemoryStream(buf, bytes).CopyTo(info.stream);
                    if (buf != start)
                        Module1.delete(buf);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
            }
            // The outgoing thread does the rest of the cleanup once it has joined this thread.
            CloseConnection(info);
        }
    }

    partial class PortForwarder {
        public override void Stop() {
            // Stopping the listener makes the pending AcceptTcpClient throw, so the listener
            // thread returns and the base Join can finish.
            listener.Stop();
            base.Stop();
        }

        protected override unsafe void ListenerThread() {
            TcpClient client;
            netconn* netcon;

            do {
                try {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException) {
                    return;
                }
                netcon = Module1.netconn_new();
                // Bound to our PPP address, so the logger sees the connection come over the link.
                if (Module1.netconn_bind(netcon, ourPppAddress, 0) != 0 || Module1.netconn_connect(netcon, loggersPppAddress, loggerPort) != 0) {
                    MyLoggerManager.LogWarning("Cannot connect to " + LoggerConnection.ToIPAddress(loggersPppAddress) + ":" + loggerPort, 3);
                    // The PC client is closed without any data, so it reads end of stream at once.
                    client.Close();
                    Module1.netconn_delete(netcon);
                }
                else {
                    StartConnection(client, netcon);
                }
            } while (!once);
        }
    }

    partial class PortBackwarder {
        public override unsafe void Stop() {
            // The flag is set before the listening netconn is closed, so the loop condition also
            // stops after an accept that was already under way.
            connectionCancelled = true;
            // Closing the listening netconn makes a pending accept fail, so the listener thread
            // returns.
            Module1.netconn_close(listenerConnection);
            base.Stop();
            // It is deleted only after the base Stop has joined the listener thread, which may
            // still be using it.
            Module1.netconn_delete(listenerConnection);
        }

        protected override unsafe void ListenerThread() {
            netconn* netcon;
            TcpClient client;

            do {
                // Any error here ends the thread, including the one caused by Stop closing the
                // netconn.
                if (Module1.netconn_accept(listenerConnection, &netcon) != 0)
                    return;
                client = new TcpClient();
                try {
                    client.Connect(LoggerConnection.ToIPAddress(pcAddress), pcPort);
                }
                catch (SocketException) {
                    MyLoggerManager.LogWarning("Cannot connect to " + LoggerConnection.ToIPAddress(pcAddress) + ":" + pcPort, 3);
                    client.Close();
                    Module1.netconn_delete(netcon);
                    // continue jumps to the loop condition, so with once set a failed connect also
                    // ends the thread.
                    continue;
                }
                StartConnection(client, netcon);
            } while (!once && !connectionCancelled);
        }
    }
}
