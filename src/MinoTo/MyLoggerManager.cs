/*
 * Runs the tray side of the program: a notify icon whose menu opens the LoggerList dialog on a
 * chosen tab, event-log helpers, and two background threads. Start and Stop only set and reset
 * serviceStartStopEvent. loggerStateMayHaveChangedEvent is an auto-reset signal raised through
 * ReportLoggerStatemayHaveChanged, which the dialog calls after a save. A system-wide named
 * semaphore brings up the dialog on the form's UI thread each time a count is released on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

namespace MinoTo  {
    public partial class MyLoggerManager {

        /// <summary>
        /// Manual-reset, so it stays signalled for every waiter from Start until Stop.
        /// </summary>
        protected ManualResetEvent serviceStartStopEvent;
        /// <summary>
        /// Auto-reset: each Set lets one waiter through. It starts signalled (see its creation), so
        /// the first wait passes at once.
        /// </summary>
        protected AutoResetEvent loggerStateMayHaveChangedEvent;

        protected ContextMenu contextMenu;
        protected MenuItem showDialogMenu;
        protected MenuItem setupMenu;
        protected MenuItem aboutMenu;
        protected NotifyIcon notifyIcon;

        protected LoggerList loggerListForm;

        protected Semaphore instanceSemaphore;

        public MyLoggerManager() {
            Thread thread;


            // Named, so any process that opens "MINOTO" shares it. It starts at 0, so
            // NewInstanceNotifyThread blocks until a count is released, with at most 100 pending.
            instanceSemaphore = new System.Threading.Semaphore(0, 100, "MINOTO");
            MinoToConfigurationManager.GetAppConfiguration();

            notifyIcon = new System.Windows.Forms.NotifyIcon();
            contextMenu = new System.Windows.Forms.ContextMenu();
            showDialogMenu = new MenuItem();
            setupMenu = new MenuItem();
            aboutMenu = new System.Windows.Forms.MenuItem();
            // Initialize menu.
            showDialogMenu.Index = 3;
            showDialogMenu.Text = "&Loggers";
            //Add an event handler for the menu item.
            showDialogMenu.Click += new System.EventHandler(this.notifyIcon_ShowDialog);

            //Initialize menu.
            setupMenu.Index = 2;
            setupMenu.Text = "&Configuration";
            //Add an event handler for the menu item.
            setupMenu.Click += new System.EventHandler(this.notifyIcon_Setup);

            aboutMenu.Index = 1;
            aboutMenu.Text = "&About";
            //Add an event handler for the menu item.
            aboutMenu.Click += new System.EventHandler(this.notifyIcon_About);

            MenuItem[]  contextMenus = new MenuItem[3];
            contextMenus[0] = this.showDialogMenu;
            contextMenus[1] = this.setupMenu;
            contextMenus[2] = this.aboutMenu;
            contextMenu.MenuItems.AddRange(contextMenus);

            notifyIcon.ContextMenu = this.contextMenu;

            Assembly execAssembly = Assembly.GetExecutingAssembly();
            Stream stream = execAssembly.GetManifestResourceStream("notify.ico");

            this.notifyIcon.Icon = new System.Drawing.Icon(stream);
            this.notifyIcon.BalloonTipTitle = "Lorrilin";
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);


            this.notifyIcon.Visible = true;

            loggerListForm = new LoggerList();
            // Lets the dialog's Save button wake whatever waits on loggerStateMayHaveChangedEvent.
            loggerListForm.loggerStateMayHaveChangedDelegate = this.ReportLoggerStatemayHaveChanged;

            serviceStartStopEvent = new ManualResetEvent(false);
            loggerStateMayHaveChangedEvent = new AutoResetEvent(true);

            // Both threads loop forever; as background threads they let the process end after OnStop.
            thread = new Thread(this.LoggerDetectionThread);
            thread.Name = "Detection";
            thread.IsBackground = true;
            thread.Start();

            thread = new Thread(this.NewInstanceNotifyThread);
            thread.Name = "Instance";
            thread.IsBackground = true;
            thread.Start();
        }

        public void Start() {
            serviceStartStopEvent.Set();
        }

        public void Stop() {
            serviceStartStopEvent.Reset();
        }


        /// <summary>
        /// Sleeps on the caller's thread before signalling; with the 0 used by the Save button it
        /// returns at once.
        /// </summary>
        public void ReportLoggerStatemayHaveChanged(int delay) {
            Thread.Sleep(delay);
            loggerStateMayHaveChangedEvent.Set();
        }


        /// <summary>
        /// Writes one entry to the Application log under the MINOTO source, creating the source if
        /// it is missing or its existence cannot be checked. Any SystemException, including a
        /// failed create, is swallowed, so logging never throws to the caller.
        /// </summary>
        public static void logToEventLog(string description, int number, EventLogEntryType type) {
            string sSource = null;
            bool lNoSource;
            string sLog = null;

            try {
                sSource = "MINOTO";
                sLog = "Application";
                lNoSource = false;
                try {
                    if (!(EventLog.SourceExists(sSource))) {
                        lNoSource = true;
                    }
                }
                catch (System.Security.SecurityException) {
                    lNoSource = true;
                }
                if (lNoSource) {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                EventLog.WriteEntry(sSource, description, type, number);
            }
            catch (System.SystemException) {
            }
        }

        public void KillNotifyIcon() {
            notifyIcon.Visible = false;
        }


        public static void LogError(string description, int number) {
            logToEventLog(description, number, EventLogEntryType.Error);
        }


        public static void LogWarning(string description, int number) {
            logToEventLog(description, number, EventLogEntryType.Warning);
        }

        public static void LogInfo(string description, int number) {
            logToEventLog(description, number, EventLogEntryType.Information);
        }

        /// <summary>
        /// True only for that exact vendor and product pair.
        /// </summary>
        public static bool IsOurs(ushort vid, ushort pid) {
            return vid == 0x0403 && pid == 0xD000;
        }

        protected void notifyIcon_DoubleClick(object sender, System.EventArgs e) {
            this.notifyIcon_ShowDialog(sender, e);
        }


        protected void notifyIcon_ShowDialog(object sender, System.EventArgs e) {
            loggerListForm.ShowDialog(LoggerList.tabs.loggers);
        }

        protected void notifyIcon_About(object sender, System.EventArgs e) {
            loggerListForm.ShowDialog(LoggerList.tabs.about);
        }

        protected void notifyIcon_Setup(object sender, System.EventArgs e) {
            loggerListForm.ShowDialog(LoggerList.tabs.setup);
        }


        /// <summary>
        /// For each semaphore count, waits until the form has a window handle, polling every 100
        /// ms, because BeginInvoke needs one; the dialog is then shown on the UI thread that owns
        /// the form.
        /// </summary>
        protected void NewInstanceNotifyThread() {
            while (true) {
                instanceSemaphore.WaitOne();
                while (!loggerListForm.IsHandleCreated)
                    Module1.Sleep(100);

                loggerListForm.BeginInvoke(new AnotherInstanceDelegate(this.notifyAnotherInstanceStarted));
            }
        }
        protected delegate void AnotherInstanceDelegate();

        /// <summary>
        /// Runs on the form's thread; if the dialog is already visible, it is only activated.
        /// </summary>
        public void notifyAnotherInstanceStarted() {
            loggerListForm.ShowDialog(LoggerList.tabs.loggers);
        }
    }
}
