// Stand-in, not the real thing: it plays the native code that MinoTo links on Windows (the C++
// runtime's delete, Win32's Sleep, FTDI's D2XX USB driver, lwIP's PPP link and netconn API) and
// the logger device behind them. The devices are the lines of the file named by the environment
// variable MINOTO_DEVICES, read afresh at each listing:
//     VID PID serialNumber loggerAddress ourAddress [description...]   (VID and PID in hex)
// A PPP link comes up with the line's two addresses; a netconn is a TCP socket of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace MinoTo  {
    public struct ppp_addrs {
        public uint our_ipaddr, his_ipaddr, netmask, dns1, dns2;
    }

    public struct netconn {
        public int socket;
    }

    public unsafe delegate void PppLinkStatusCallback(uint pd, int errCode, ppp_addrs* addrs);

    public static unsafe class Module1 {
        public const int FT_OK = 0;
        public const int FT_DEVICE_NOT_FOUND = 2;
        public const int PPPERR_NONE = 0;
        public const int PPPERR_USER = 5;
        public const int ERR_CONN = -11;

        static string[][] devices = new string[0][];
        // Open devices, links and sockets by number.
        static readonly Dictionary<int, object> handles = new Dictionary<int, object>();
        static int lastHandle;

        static int Add(object o) {
            lock (handles) {
                handles[++lastHandle] = o;
                return lastHandle;
            }
        }

        static object Get(int number) {
            lock (handles) {
                return handles[number];
            }
        }

        static void Remove(int number) {
            lock (handles) {
                handles.Remove(number);
            }
        }

        public static void delete(void* p) {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        public static void Sleep(int ms) {
            Thread.Sleep(ms);
        }

        static string[][] ReadDevices() {
            string file = Environment.GetEnvironmentVariable("MINOTO_DEVICES");
            List<string[]> list = new List<string[]>();

            if (file != null && File.Exists(file))
                foreach (string line in File.ReadAllLines(file)) {
                    string[] fields = line.Split(new char[] { ' ', '\t' }, 6, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length >= 5)
                        list.Add(fields);
                }
            return list.ToArray();
        }

        public static int FT_CreateDeviceInfoList(out uint count) {
            devices = ReadDevices();
            count = (uint)devices.Length;
            return FT_OK;
        }

        public static int FT_GetDeviceInfoDetail(uint index, out uint id, out String serialNumber, out String description) {
            string[] device = devices[index];

            id = Convert.ToUInt32(device[0], 16) << 16 | Convert.ToUInt32(device[1], 16);
            serialNumber = device[2];
            description = device.Length > 5 ? device[5] : "";
            return FT_OK;
        }

        public static int FT_OpenEx(String serialNumber, void** handle) {
            foreach (string[] device in ReadDevices())
                if (device[2] == serialNumber) {
                    *handle = (void*)Add(device);
                    return FT_OK;
                }
            return FT_DEVICE_NOT_FOUND;
        }

        public static int FT_Close(void* handle) {
            Remove((int)handle);
            return FT_OK;
        }

        /// <summary>
        /// The link comes up on another thread, as it would once the device has answered.
        /// </summary>
        public static uint pppOverSerialOpen(void* fd, PppLinkStatusCallback linkStatus) {
            string[] device = (string[])Get((int)fd);
            uint our = LoggerConnection.ToUInt32(IPAddress.Parse(device[4]));
            uint his = LoggerConnection.ToUInt32(IPAddress.Parse(device[3]));
            uint pd = (uint)Add(linkStatus);

            new Thread(() => {
                ppp_addrs addrs = new ppp_addrs();
                addrs.our_ipaddr = our;
                addrs.his_ipaddr = his;
                linkStatus(pd, PPPERR_NONE, &addrs);
            }).Start();
            return pd;
        }

        public static void pppClose(uint pd) {
            PppLinkStatusCallback linkStatus = (PppLinkStatusCallback)Get((int)pd);

            Remove((int)pd);
            new Thread(() => linkStatus(pd, PPPERR_USER, null)).Start();
        }

        static int Try(Action action) {
            try {
                action();
                return 0;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) {
                return ERR_CONN;
            }
        }

        static netconn* NewConn(Socket socket) {
            netconn* conn = (netconn*)Marshal.AllocHGlobal(sizeof(netconn));

            conn->socket = Add(socket);
            return conn;
        }

        static Socket SocketOf(netconn* conn) {
            return (Socket)Get(conn->socket);
        }

        public static netconn* netconn_new() {
            return NewConn(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
        }

        public static int netconn_bind(netconn* conn, uint addr, ushort port) {
            Socket socket = SocketOf(conn);
            return Try(() => socket.Bind(new IPEndPoint(LoggerConnection.ToIPAddress(addr), port)));
        }

        public static int netconn_connect(netconn* conn, uint addr, ushort port) {
            Socket socket = SocketOf(conn);
            return Try(() => socket.Connect(new IPEndPoint(LoggerConnection.ToIPAddress(addr), port)));
        }

        public static int netconn_listen(netconn* conn) {
            Socket socket = SocketOf(conn);
            return Try(() => socket.Listen(8));
        }

        public static int netconn_accept(netconn* conn, netconn** newConn) {
            Socket socket = SocketOf(conn), accepted = null;
            int err = Try(() => accepted = socket.Accept());

            if (err == 0)
                *newConn = NewConn(accepted);
            return err;
        }

        /// <summary>
        /// Returns the bytes read, 0 at the end of the stream, or an error below 0.
        /// </summary>
        public static short netconn_recv(netconn* conn, byte* buf, short size) {
            Socket socket = SocketOf(conn);
            byte[] data = new byte[size];
            int read = 0;
            int err = Try(() => read = socket.Receive(data));

            Marshal.Copy(data, 0, (IntPtr)buf, read);
            return (short)(err != 0 ? err : read);
        }

        public static int netconn_write(netconn* conn, byte* data, short size) {
            Socket socket = SocketOf(conn);
            byte[] bytes = new byte[size];

            Marshal.Copy((IntPtr)data, bytes, 0, size);
            return Try(() => socket.Send(bytes));
        }

        /// <summary>
        /// Also ends an accept or a recv that waits on the netconn.
        /// </summary>
        public static int netconn_close(netconn* conn) {
            SocketOf(conn).Close();
            return 0;
        }

        public static int netconn_delete(netconn* conn) {
            SocketOf(conn).Close();
            Remove(conn->socket);
            Marshal.FreeHGlobal((IntPtr)conn);
            return 0;
        }
    }
}
