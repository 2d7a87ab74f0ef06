/*
 * Polls the USB device list and connects the loggers of ours that it finds. Each pass waits on the
 * start/stop event, then sleeps for the configured detection delay unless a state-change signal
 * wakes it early. It snapshots the serial numbers of open connections. It opens a LoggerConnection
 * for each matching device not in the snapshot, at the PC address IpBase plus that logger's stored
 * part, and closes those that no longer appear. GetLoggerConfig supplies and stores the part for a
 * serial number seen for the first time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;

namespace MinoTo  {
    public partial class MyLoggerManager {
        protected void LoggerDetectionThread() {
            OptionSection options;
            List<string> connected = new List<string>();
            uint count, i, id;
            string serialNo, description;

            while (true) {
                serviceStartStopEvent.WaitOne();
                options = (OptionSection)MinoToConfigurationManager.config.GetSection("optionsSection");
                loggerStateMayHaveChangedEvent.WaitOne((int)options.DetectionDelay.DetectionDelay);

                connected.Clear();
                System.Threading.Monitor.Enter(LoggerConnection.@lock);
                foreach (LoggerConnection connection in LoggerConnection.connections.Values)
                    connected.Add(connection.serialNo);
                System.Threading.Monitor.Exit(LoggerConnection.@lock);

                Module1.FT_CreateDeviceInfoList(out count);
                for (i = 0; i < count; i++) {
                    Module1.FT_GetDeviceInfoDetail(i, out id, out serialNo, out description);
                    // What stays in connected afterwards is gone.
                    if (IsOurs((ushort)(id >> 16), (ushort)id) && !connected.Remove(serialNo))
                        new LoggerConnection(serialNo, description, options.IpBase.IpBase + (uint)GetLoggerConfig(serialNo).IPAddressVarPart, loggerListForm);
                }

                foreach (string gone in connected)
                    LoggerConnection.Close(gone);
            }
        }

        /// <summary>
        /// A logger seen for the first time gets the next free address part, kept at once.
        /// </summary>
        protected LoggerConfigElement GetLoggerConfig(string serialNo) {
            LoggerConfigCollection loggers = ((LoggerSection)MinoToConfigurationManager.config.GetSection("loggerSection")).LoggerCollection;
            LoggerConfigElement logger = loggers[serialNo];
            int last = 0;

            if (logger == null) {
                foreach (LoggerConfigElement other in loggers)
                    last = Math.Max(last, other.IPAddressVarPart);
                logger = new LoggerConfigElement(serialNo);
                // The new part is one above the highest stored part, or 1 for an empty collection:
                // parts 1 and 7 give 8.
                logger.IPAddressVarPart = last + 1;
                loggers.Add(logger);
                MinoToConfigurationManager.config.Save(ConfigurationSaveMode.Modified);
            }
            return logger;
        }
    }
}
