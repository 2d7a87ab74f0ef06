/*
 * Holds per-logger connection state, the port forwarders that relay TCP traffic over a logger's
 * PPP link, and the Windows Forms dialog that lists connections and edits options.
 * LoggerConnection keeps a static map of live connections keyed by handle. Closing by serial
 * number closes a connection, waits for its thread and disposes it, which takes it out of the map.
 * Each connection's forwarder list, like the map in the dialog, is read and changed under the
 * shared static lock object. FtpPortForwarder rewrites PORT commands so an active-mode data
 * connection lands on a one-shot PortBackwarder on our PPP address. The dialog reads and saves the
 * optionsSection configuration and signals the manager after a save.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MinoTo  {
    public partial class LoggerConnection : IDisposable {
        public AutoResetEvent loggerDisconnectedEvent;
        public AutoResetEvent pppClosedEvent;
        public AutoResetEvent connectionEstablishedEvent;

        /// <summary>
        /// Key of this object in connections; ReleaseResources removes the entry under this key.
        /// </summary>
        public uint connectionHandle;
        /// <summary>
        /// Unmanaged block freed by Module1.delete in ReleaseResources, so it must not be used once
        /// the connection is disposed.
        /// </summary>
        public unsafe ppp_addrs* pppAddresses;
        public string serialNo;

        /// <summary>
        /// Shown in the dialog as the http URL of this logger.
        /// </summary>
        public uint pcAddress;
        public readonly System.Collections.ArrayList forwarders = new System.Collections.ArrayList();

        public static Dictionary<uint, LoggerConnection> connections = new Dictionary<uint, LoggerConnection>();
        /// <summary>
        /// A boxed int used only as a monitor; the static field is not reassigned in this code, so
        /// each Monitor call locks the same boxed object.
        /// </summary>
        public static System.ValueType @lock = 0;

        protected unsafe void* ftHandle;
        protected LoggerList loggerList;
        protected string description;
        protected Thread loggerConnectionThread;

        /// <summary>
        /// Runs only on the disposing path of Dispose(bool).
        /// </summary>
        private unsafe void ReleaseResources() {
            connections.Remove(connectionHandle);
            Module1.delete(pppAddresses);
        }

        /// <summary>
        /// Closes every connection whose serialNo matches. The keys are copied first because
        /// Dispose removes entries, and changing a Dictionary while enumerating its keys throws.
        /// </summary>
        public static void Close(string serialNo) {
            uint connectionNr;
            int i;
            uint[] keys = null;

            keys = new uint[connections.Count];
            connections.Keys.CopyTo(keys, 0);

            for (i = 0; i < keys.Length; i++) {

                connectionNr = keys[i];
                // Re-checks the key because the entry may already be gone by the time the loop
                // reaches it.
                if (connections.ContainsKey(connectionNr) && connections[connectionNr].serialNo == serialNo) {

                    // Order matters: the connection is told to close, its thread is joined, and
                    // only after the thread has ended is the entry removed and pppAddresses freed.
                    connections[connectionNr].Close();
                    connections[connectionNr].loggerConnectionThread.Join();
                    connections[connectionNr].Dispose();

                }
            }
        }

        /// <summary>
        /// Empties the forwarder list one entry at a time, so forwarders added while it runs are
        /// stopped as well; the loop ends on the first pass that finds the list empty.
        /// </summary>
        protected void RemoveForwarders() {
            PortWarder p = null;

            do {
                System.Threading.Monitor.Enter(@lock);
                if (forwarders.Count > 0) {
                    p = (PortWarder)forwarders[0];
                }
                else {
                    p = null;
                }
                // When the list is empty p is null, and ArrayList.Remove of an absent item does
                // nothing.
                forwarders.Remove(p);
                System.Threading.Monitor.Exit(@lock);

                // Stop is called with the lock released, so other threads adding or removing
                // forwarders are not held up while a forwarder shuts down.
                if (p != null) {
					p.Stop();

				}
            } while (p != null);
        }

        /// <summary>
        /// Standard dispose pattern: unmanaged and shared state is released only when called from
        /// Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                ReleaseResources();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    abstract partial class PortWarder : IDisposable {
        protected LoggerConnection loggerConnection;
        protected uint ourPppAddress;
        protected uint loggersPppAddress;
        protected ushort loggerPort;
        protected uint pcAddress;
        protected ushort pcPort;
        protected bool once;

        protected TcpListener listener;
        protected Thread listenerThread;
        protected List<conInfo> connections;

		protected bool log;

        /// <summary>
        /// One relayed TCP connection: a netconn on the PPP side and a TcpClient with its stream on
        /// the PC side, with one thread per direction and an event for when it closes.
        /// </summary>
        protected class conInfo {
            public unsafe netconn* netcon;

            public NetworkStream stream;
            public TcpClient client;
            public Thread outgoingThread;
            public Thread incomingThread;
            public System.Threading.ManualResetEvent connectionClosedEvent;
            public bool closed;
        }

        /// <summary>
        /// Each subclass accepts connections its own way: PortForwarder is handed a TcpListener,
        /// while PortBackwarder listens on a netconn.
        /// </summary>
        protected abstract void ListenerThread();

        protected virtual void Dispose(bool disposing) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called with the connection being closed; FtpPortForwarder uses it to drop that
        /// connection's data port.
        /// </summary>
        protected virtual void ProcessClosing(conInfo myConInfo) {
            return;
        }

        /// <summary>
        /// Receives pointers to the buffer pointer and its length so an override can replace the
        /// whole packet; the default leaves it unchanged.
        /// </summary>
        protected virtual unsafe void ProcessOutPacket(byte** buf, short* bytes, conInfo myConInfo) {
            return;
        }

        protected virtual unsafe void ProcessInPacket(byte** buf, short* bytes, conInfo myConInfo) {
            return;
        }
    }

    partial class PortForwarder : PortWarder {
        public unsafe PortForwarder(LoggerConnection lc, uint ourPppAddress, uint loggersPppAddress, ushort loggerPort, uint pcAddress, ushort* pcPort, bool once, TcpListener l) :
            base(lc, ourPppAddress, loggersPppAddress, loggerPort, pcAddress, pcPort, once) {
            // disp becomes true only once the body has finished, so any exception before that
            // disposes the object before propagating.
            bool disp = false;
            try {
                this.listener = l;
                disp = true;
            }
            finally {
                if (!disp)
                    base.Dispose(true);
            }
        }
    }

    partial class PortBackwarder : PortWarder {
        /// <summary>
        /// Listening netconn bound to ourPppAddress and loggerPort by the constructor.
        /// </summary>
        protected unsafe netconn* listenerConnection;
        protected bool connectionCancelled;

        public unsafe PortBackwarder(LoggerConnection lc, uint ourPppAddress, uint loggersPppAddress, ushort loggerPort, uint pcAddress, ushort* pcPort, bool once):
            base(lc, ourPppAddress, loggersPppAddress, loggerPort, pcAddress, pcPort, once) {
            bool disp = false;
            try {
                connectionCancelled = false;
                // Listening before the constructor returns, so the logger can connect at once.
                listenerConnection = Module1.netconn_new();
                Module1.netconn_bind(listenerConnection, ourPppAddress, loggerPort);
                Module1.netconn_listen(listenerConnection);
                disp = true;
            }
            finally {
                if (!disp)
                    base.Dispose(true);
            }
        }
    }

    class FtpPortForwarder : PortForwarder {
        /// <summary>
        /// Maps each control connection to the one data-port backwarder it currently has;
        /// RemoveDataPort clears the entry.
        /// </summary>
        protected Dictionary<conInfo, PortWarder> dataPorts;

        public unsafe FtpPortForwarder(LoggerConnection lc, uint ourPppAddress, uint loggersPppAddress, ushort loggerPort, uint pcAddress, ushort* pcPort, TcpListener l) :
            base(lc, ourPppAddress, loggersPppAddress, loggerPort, pcAddress, pcPort, false, l) {
            bool disp = false;
            try {
                dataPorts = new Dictionary<conInfo, PortWarder>();
                disp = true;
            }
            finally {
                if (!disp)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Builds a backwarder with once set, listening on our PPP address at the client's port and
        /// forwarding to the same port on pcAddress.
        /// </summary>
        protected unsafe void StartActiveDataPortBackwarder(ushort* portNo, conInfo myConInfo) {
			dataPorts[myConInfo] = new PortBackwarder(loggerConnection, ourPppAddress, loggersPppAddress, *portNo, pcAddress, portNo, true);
            // Registered in the connection's list so that RemoveForwarders also stops it; Start
            // follows once it is listed.
            System.Threading.Monitor.Enter(LoggerConnection.@lock);
            loggerConnection.forwarders.Add(dataPorts[myConInfo]);
            System.Threading.Monitor.Exit(LoggerConnection.@lock);
            dataPorts[myConInfo].Start();
        }

        /// <summary>
        /// Does nothing if this control connection has no data port.
        /// </summary>
        protected void RemoveDataPort(conInfo myConInfo) {
            if (!dataPorts.ContainsKey(myConInfo))
                return;

            // Waits 300 ms before stopping the backwarder.
            Module1.Sleep(300);

            // Stops, unregisters under the lock, disposes, and then forgets the backwarder, in
            // that order.
            dataPorts[myConInfo].Stop();

            System.Threading.Monitor.Enter(LoggerConnection.@lock);
            loggerConnection.forwarders.Remove(dataPorts[myConInfo]);
            System.Threading.Monitor.Exit(LoggerConnection.@lock);

            dataPorts[myConInfo].Dispose();
            dataPorts.Remove(myConInfo);
        }

        /// <summary>
        /// When a control connection closes, its data-port backwarder goes with it.
        /// </summary>
        protected override void ProcessClosing(conInfo myConInfo) {
            RemoveDataPort(myConInfo);
        }

        /// <summary>
        /// Active mode: the logger cannot reach the client's address, so PORT names a one-shot
        /// backwarder on our PPP address that carries the data connection on to the client.
        /// </summary>
        protected override unsafe void ProcessOutPacket(byte** buf, short* bytes, conInfo myConInfo) {
            // The whole packet must be a single PORT command, optionally ending in CR and/or LF;
            // any other packet passes through unchanged.
            Match port = Regex.Match(Encoding.ASCII.GetString(*buf, *bytes), @"^PORT \d+,\d+,\d+,\d+,(\d+),(\d+)\r?\n?$", RegexOptions.IgnoreCase);
            ushort portNo;
            byte[] command;

            if (!port.Success)
                return;
            // The last two numbers give the port as high*256+low. For example, "PORT
            // 192,168,1,5,19,137" gives 19*256+137 = 5001; the ushort cast keeps only the low 16
            // bits.
            portNo = (ushort)(int.Parse(port.Groups[1].Value) * 256 + int.Parse(port.Groups[2].Value));
            // A repeated PORT on the same control connection replaces the earlier backwarder
            // rather than adding a second one.
            RemoveDataPort(myConInfo);
            StartActiveDataPortBackwarder(&portNo, myConInfo);

            command = Encoding.ASCII.GetBytes("PORT " + LoggerConnection.ToIPAddress(ourPppAddress).ToString().Replace('.', ',') + "," + port.Groups[1].Value + "," + port.Groups[2].Value + "\r\n");
            *bytes = (short)command.Length;
            *buf = (byte*)Marshal.AllocHGlobal(command.Length);
            // Buffer pointer and length are replaced through the pointers, so the caller goes on
            // with the rewritten command held in memory from the unmanaged heap.
            Marshal.Copy(command, 0, (IntPtr)(*buf), command.Length);
        }
    }

    public class LoggerList : Form {
        /// <summary>
        /// Values are used as tab page indices, so their order must match the order the pages are
        /// added in the constructor.
        /// </summary>
        public enum tabs { loggers, setup, about }

        public delegate void LoggerStateMayHaveChangedDelegate(int delay);
        /// <summary>
        /// Set by MyLoggerManager; saveButton_Click calls it without a null check, so it must be
        /// set before Save is clicked.
        /// </summary>
        public LoggerStateMayHaveChangedDelegate loggerStateMayHaveChangedDelegate;

        protected TabControl tabControl;
        protected ListBox loggerListBox;
        protected TextBox ipBaseTextBox;
        protected NumericUpDown detectionDelayUpDown;
        protected CheckBox launchBrowserCheckBox;

        public LoggerList() {
            FlowLayoutPanel setupPanel = new FlowLayoutPanel();
            Button saveButton = new Button();
            Label aboutLabel = new Label();

            Text = "MinoTo";
            tabControl = new TabControl();
            tabControl.Dock = DockStyle.Fill;
            tabControl.TabPages.Add("Loggers");
            tabControl.TabPages.Add("Configuration");
            tabControl.TabPages.Add("About");

            loggerListBox = new ListBox();
            loggerListBox.Dock = DockStyle.Fill;
            tabControl.TabPages[(int)tabs.loggers].Controls.Add(loggerListBox);

            ipBaseTextBox = new TextBox();
            detectionDelayUpDown = new NumericUpDown();
            // DetectionDelay is saved as a uint, so the control allows the full uint range.
            detectionDelayUpDown.Maximum = uint.MaxValue;
            launchBrowserCheckBox = new CheckBox();
            launchBrowserCheckBox.Text = "LaunchBrowser";
            launchBrowserCheckBox.AutoSize = true;
            saveButton.Text = "Save";
            saveButton.Click += new EventHandler(this.saveButton_Click);
            setupPanel.Dock = DockStyle.Fill;
            setupPanel.FlowDirection = FlowDirection.TopDown;
            // Labels and controls stack top to bottom, each label above the field it names.
            setupPanel.Controls.AddRange(new Control[] { new Label { Text = "IpBase", AutoSize = true }, ipBaseTextBox, new Label { Text = "DetectionDelay (ms)", AutoSize = true }, detectionDelayUpDown, launchBrowserCheckBox, saveButton });
            tabControl.TabPages[(int)tabs.setup].Controls.Add(setupPanel);

            aboutLabel.Text = Application.ProductName + " " + Application.ProductVersion;
            aboutLabel.Dock = DockStyle.Fill;
            tabControl.TabPages[(int)tabs.about].Controls.Add(aboutLabel);

            Controls.Add(tabControl);
            // NewInstanceNotifyThread may BeginInvoke before the dialog was ever shown.
            CreateHandle();
        }

        /// <summary>
        /// Shows the dialog on that tab, filled afresh; a dialog already showing is only activated.
        /// </summary>
        public void ShowDialog(tabs tab) {
            // Every opening reloads the fields from the configuration, so edits left unsaved in an
            // earlier showing are discarded.
            OptionSection options = (OptionSection)MinoToConfigurationManager.config.GetSection("optionsSection");

            tabControl.SelectedIndex = (int)tab;
            loggerListBox.Items.Clear();
            // The list is rebuilt under the shared lock because other threads add and remove
            // connections; each item is the serial number and its PC address as a URL.
            System.Threading.Monitor.Enter(LoggerConnection.@lock);
            foreach (LoggerConnection connection in LoggerConnection.connections.Values)
                loggerListBox.Items.Add(connection.serialNo + "    http://" + LoggerConnection.ToIPAddress(connection.pcAddress) + "/");
            System.Threading.Monitor.Exit(LoggerConnection.@lock);
            ipBaseTextBox.Text = LoggerConnection.ToIPAddress(options.IpBase.IpBase).ToString();
            detectionDelayUpDown.Value = options.DetectionDelay.DetectionDelay;
            launchBrowserCheckBox.Checked = options.LaunchBrowser.LaunchBrowser;

            if (Visible)
                Activate();
            else
                ShowDialog();
        }

        /// <summary>
        /// Writes the three options back to optionsSection and saves the file.
        /// </summary>
        protected void saveButton_Click(object sender, EventArgs e) {
            OptionSection options = (OptionSection)MinoToConfigurationManager.config.GetSection("optionsSection");
            IPAddress ipBase;

            // Only an IPv4 address is accepted; anything else shows a message and nothing is
            // saved.
            if (!IPAddress.TryParse(ipBaseTextBox.Text, out ipBase) || ipBase.AddressFamily != AddressFamily.InterNetwork) {
                MessageBox.Show(this, "IpBase is not an address: " + ipBaseTextBox.Text, Text);
                return;
            }
            // Stored as a uint; ShowDialog turns it back into an address.
            options.IpBase.IpBase = LoggerConnection.ToUInt32(ipBase);
            options.DetectionDelay.DetectionDelay = (uint)detectionDelayUpDown.Value;
            options.LaunchBrowser.LaunchBrowser = launchBrowserCheckBox.Checked;
            // Modified would leave out the loggers read from the file under Mono.
            MinoToConfigurationManager.config.Save(ConfigurationSaveMode.Full);
            // A delay of 0 signals the manager at once that logger state may have changed.
            loggerStateMayHaveChangedDelegate(0);
        }
    }
} 
