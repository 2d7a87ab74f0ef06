/*
 * Bridges one USB logger to the PC. The constructor opens the device, starts a PPP link over it,
 * registers the object in the shared connections map and starts a background thread that waits for
 * the link. LinkStatusCallback, called by the link layer, copies the negotiated addresses and
 * signals either link-up or link-closed. Once the link is up, the thread listens on the logger's
 * PC address for HTTP on port 80 and FTP on port 21 and hands each port to a forwarder. Close or a
 * dropped link makes the thread tear everything down in order.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace MinoTo  {
    public partial class LoggerConnection {
        public unsafe LoggerConnection(string serialNo, string description, uint pcAddress, LoggerList loggerList) {
            void* handle;

            this.serialNo = serialNo;
            this.description = description;
            this.pcAddress = pcAddress;
            this.loggerList = loggerList;
            loggerDisconnectedEvent = new AutoResetEvent(false);
            pppClosedEvent = new AutoResetEvent(false);
            connectionEstablishedEvent = new AutoResetEvent(false);

            // If the open fails, the constructor returns before any link, map entry or thread
            // exists.
            if (Module1.FT_OpenEx(serialNo, &handle) != Module1.FT_OK) {
                MyLoggerManager.LogError("Cannot open logger " + serialNo, 1);
                return;
            }
            ftHandle = handle;
            // This block is unmanaged so the link callback can fill it through a pointer; the
            // forwarders later read both PPP addresses from it.
            pppAddresses = (ppp_addrs*)Marshal.AllocHGlobal(sizeof(ppp_addrs));

            // The link callback looks the connection up under the same lock.
            System.Threading.Monitor.Enter(@lock);
            // The lock is held across the open because the link may come up on another thread
            // before the map entry is stored; the callback then waits for the lock instead of
            // missing the connection and losing the established signal.
            connectionHandle = Module1.pppOverSerialOpen(ftHandle, LinkStatusCallback);
            connections[connectionHandle] = this;
            System.Threading.Monitor.Exit(@lock);

            loggerConnectionThread = new Thread(this.LoggerConnectionThread);
            loggerConnectionThread.Name = "Logger " + serialNo;
            loggerConnectionThread.IsBackground = true;
            loggerConnectionThread.Start();
        }

        public static IPAddress ToIPAddress(uint address) {
            // Takes an address whose first octet is in the high byte: 0x7F010101 becomes
            // 127.1.1.1.
            return new IPAddress((uint)IPAddress.HostToNetworkOrder((int)address));
        }

        public static uint ToUInt32(IPAddress address) {
            return (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(address.GetAddressBytes(), 0));
        }

        public void Close() {
            // Only signals; the connection thread does the teardown.
            loggerDisconnectedEvent.Set();
        }

        private static unsafe void LinkStatusCallback(uint pd, int errCode, ppp_addrs* addrs) {
            LoggerConnection connection;

            System.Threading.Monitor.Enter(@lock);
            if (connections.TryGetValue(pd, out connection)) {
                // The addresses are copied before the event is set, so the connection thread sees
                // them once its wait returns. A handle that is not in the map is ignored.
                if (errCode == Module1.PPPERR_NONE) {
                    *connection.pppAddresses = *addrs;
                    connection.connectionEstablishedEvent.Set();
                }
                else {
                    connection.pppClosedEvent.Set();
                }
            }
            System.Threading.Monitor.Exit(@lock);
        }

        protected unsafe void LoggerConnectionThread() {
            string url = "http://" + ToIPAddress(pcAddress) + "/";

            // Index 0 means the link came up. A Close before that skips forwarding and goes
            // straight to teardown.
            if (WaitHandle.WaitAny(new WaitHandle[] { connectionEstablishedEvent, loggerDisconnectedEvent }) == 0) {
                AddForwarder(80, false);
                AddForwarder(21, true);
                MyLoggerManager.LogInfo("Logger " + serialNo + " (" + description + ") is at " + url, 0);

                if (((OptionSection)MinoToConfigurationManager.config.GetSection("optionsSection")).LaunchBrowser.LaunchBrowser) {
                    // Mono's shell execute finds no handler for a URL; xdg-open is what it would call.
                    try {
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                            Process.Start(url);
                        else
                            Process.Start("xdg-open", url);
                    }
                    catch (Win32Exception e) {
                        MyLoggerManager.LogWarning("Cannot open a browser on " + url + ": " + e.Message, 4);
                    }
                }
                // Blocks until Close is called or the link drops.
                WaitHandle.WaitAny(new WaitHandle[] { loggerDisconnectedEvent, pppClosedEvent });
            }

            // The forwarders go first, while the link still carries their connections. After
            // pppClose, waiting for the closed callback makes sure the link is down before the
            // device handle is closed.
            RemoveForwarders();
            Module1.pppClose(connectionHandle);
            pppClosedEvent.WaitOne();
            Module1.FT_Close(ftHandle);
            // The logger list's delegate is called last, once the device is closed.
            loggerList.loggerStateMayHaveChangedDelegate(0);
        }

        protected unsafe void AddForwarder(ushort port, bool ftp) {
            TcpListener listener = new TcpListener(ToIPAddress(pcAddress), port);
            PortWarder forwarder;

            try {
                // A port that is already taken or not permitted is logged, and only this forwarder
                // is skipped; the connection keeps running.
                listener.Start();
            }
            catch (SocketException e) {
                MyLoggerManager.LogError("Cannot listen on " + ToIPAddress(pcAddress) + ":" + port + ": " + e.Message, 2);
                return;
            }
            // Both kinds connect from our PPP address to the logger's address on the same port
            // number. The plain one is built with once false, so it keeps accepting clients.
            if (ftp)
                forwarder = new FtpPortForwarder(this, pppAddresses->our_ipaddr, pppAddresses->his_ipaddr, port, pcAddress, &port, listener);
            else
                forwarder = new PortForwarder(this, pppAddresses->our_ipaddr, pppAddresses->his_ipaddr, port, pcAddress, &port, false, listener);

            System.Threading.Monitor.Enter(@lock);
            // It is put in the forwarders list under the shared lock before its thread starts
            // accepting.
            forwarders.Add(forwarder);
            System.Threading.Monitor.Exit(@lock);
            forwarder.Start();
        }
    }
}
