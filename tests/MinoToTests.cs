/*
 * Exercises MinoTo end to end against device lines written to a temporary file and against
 * loopback addresses. A logger's PPP address is a loopback address where the test listens as the
 * logger, and the PC side is another loopback address. Helpers load the configuration, build a
 * LoggerConnection directly or let the service's detection build it, and poll with timeouts
 * because links, listeners and detection passes all run on their own threads. The tests cover
 * configuration defaults and persistence, HTTP and FTP forwarding, detection with address
 * assignment and a second start, and stopping the service process.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MinoTo;
using Xunit;

// The tests share the devices file variable, the configuration and LoggerConnection.connections.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs as root under Xvfb: the forwarders listen on ports 80 and 21, LoggerList is a form.
/// </summary>
public class MinoToTests {
    static OptionSection Options() {
        return (OptionSection)MinoToConfigurationManager.config.GetSection("optionsSection");
    }

    static LoggerConfigCollection Loggers() {
        return ((LoggerSection)MinoToConfigurationManager.config.GetSection("loggerSection")).LoggerCollection;
    }

    static void Devices(params string[] lines) {
        // Every call uses the same path, so each call replaces the whole device list.
        string file = Path.Combine(Path.GetTempPath(), "minoto-devices.txt");
        File.WriteAllLines(file, lines);
        Environment.SetEnvironmentVariable("MINOTO_DEVICES", file);
    }

    static bool WaitFor(Func<bool> condition) {
        // Polls up to 100 times, 100 ms apart, about 10 seconds in all, then returns the
        // condition's final value so the caller can assert it.
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
        return condition();
    }

    static LoggerConnection Connection(string serialNo) {
        // The lock is needed because LoggerConnection constructors on other threads add entries
        // under it.
        Monitor.Enter(LoggerConnection.@lock);
        try {
            foreach (LoggerConnection connection in LoggerConnection.connections.Values)
                if (connection.serialNo == serialNo)
                    return connection;
            return null;
        }
        finally {
            Monitor.Exit(LoggerConnection.@lock);
        }
    }

    static string EventLogText(string eventLog) {
        // A missing directory gives empty text, so a Contains check just keeps polling.
        return Directory.Exists(eventLog) ? string.Concat(Array.ConvertAll(Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories), File.ReadAllText)) : "";
    }

    static TcpClient ConnectWhenListening(string address, int port) {
        // The forwarder's listener only starts after the link comes up on another thread, so
        // refusals are retried every 100 ms; the filter lets the 51st failure propagate.
        for (int i = 0; ; i++) {
            try {
                return new TcpClient(address, port) { ReceiveTimeout = 10000 };
            }
            catch (SocketException) when (i < 50) {
                Thread.Sleep(100);
            }
        }
    }

    static TcpClient Accept(TcpListener listener) {
        // Waiting for Pending first turns a missing connection into a failed assertion instead of
        // a hung test.
        Assert.True(WaitFor(listener.Pending));
        return new TcpClient { Client = listener.AcceptSocket(), ReceiveTimeout = 10000 };
    }

    static LoggerConnection Connect(string serialNo, string pcAddress) {
        MinoToConfigurationManager.GetAppConfiguration();
        // Browser launch is turned off in the loaded configuration, which the connection thread
        // reads once the link is up.
        Options().LaunchBrowser.LaunchBrowser = false;
        LoggerList list = new LoggerList();
        // A no-op, since the connection thread calls it at the end of teardown.
        list.loggerStateMayHaveChangedDelegate = delay => { };
        // The connection is built directly, without detection and without an assigned address
        // part.
        return new LoggerConnection(serialNo, "", LoggerConnection.ToUInt32(IPAddress.Parse(pcAddress)), list);
    }

    [Fact]
    public void ConfigurationStartsWithDefaultsAndKeepsLoggers() {
        MinoToConfigurationManager.GetAppConfiguration();
        // Deleting the file makes the next load start from defaults.
        File.Delete(MinoToConfigurationManager.config.FilePath);

        MinoToConfigurationManager.GetAppConfiguration();
        Assert.Equal(0x7F010100u, Options().IpBase.IpBase);
        Assert.Equal(5000u, Options().DetectionDelay.DetectionDelay);
        Assert.True(Options().LaunchBrowser.LaunchBrowser);

        LoggerConfigElement logger = new LoggerConfigElement("CF0001");
        logger.IPAddressVarPart = 7;
        Loggers().Add(logger);
        MinoToConfigurationManager.config.Save(ConfigurationSaveMode.Modified);
        MinoToConfigurationManager.GetAppConfiguration();
        // Reloading reads the saved file back, and an absent serial number gives null rather than
        // throwing.
        Assert.Equal(7, Loggers()["CF0001"].IPAddressVarPart);
        Assert.Null(Loggers()["CF0002"]);
    }

    [Fact]
    public void ConnectionForwardsHttpUntilClosed() {
        string eventLog = Path.Combine(Path.GetTempPath(), "minoto-eventlog-" + Guid.NewGuid());
        // Points Mono's event log at a fresh local directory so the test can read what the
        // connection logged.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
        Devices("0403 D000 HT0001 127.0.0.12 127.0.0.13 Web");
        LoggerConnection connection = Connect("HT0001", "127.1.3.1");
        Assert.Same(connection, Connection("HT0001"));

        // No server on the logger yet: the client is let go.
        using (TcpClient client = ConnectWhenListening("127.1.3.1", 80))
            Assert.Equal(0, client.GetStream().Read(new byte[16], 0, 16));

        TcpListener logger = new TcpListener(IPAddress.Parse("127.0.0.12"), 80);
        logger.Start();
        try {
            // Two rounds show that the HTTP forwarder keeps accepting after its first client.
            for (int i = 0; i < 2; i++) {
                using (TcpClient client = ConnectWhenListening("127.1.3.1", 80)) {
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    writer.Write("GET / HTTP/1.0\r\n\r\n");
                    using (TcpClient server = Accept(logger)) {
                        // The logger sees the peer at our PPP address from the device line because
                        // the forwarder binds its outgoing connection there.
                        Assert.Equal("127.0.0.13", ((IPEndPoint)server.Client.RemoteEndPoint).Address.ToString());
                        Assert.Equal("GET / HTTP/1.0", new StreamReader(server.GetStream()).ReadLine());
                        new StreamWriter(server.GetStream()) { AutoFlush = true }.Write("HTTP/1.0 200 OK\r\n\r\npage");
                    }
                    // ReadToEnd returns only because the server's close also ends the forwarded
                    // connection on the PC side.
                    Assert.Equal("HTTP/1.0 200 OK\r\n\r\npage", new StreamReader(client.GetStream()).ReadToEnd());
                }
            }
        }
        finally {
            logger.Stop();
            // Closing stops the forwarders, so afterwards the map has no entry and port 80 on the
            // PC address refuses connections.
            LoggerConnection.Close("HT0001");
        }

        Assert.Null(Connection("HT0001"));
        Assert.Throws<SocketException>(() => new TcpClient("127.1.3.1", 80));
        // The test expects the connected message, which names the serial number, in the event log.
        Assert.Contains("HT0001", EventLogText(eventLog));
    }

    [Fact]
    public void FtpPortIsRewrittenToOurAddressAndItsDataCarriedBack() {
        Devices("0403 D000 FT0001 127.0.0.22 127.0.0.23 Ftp");
        TcpListener logger = new TcpListener(IPAddress.Parse("127.0.0.22"), 21);
        // Port 0 lets the system pick a free port for the PC client's FTP data listener.
        TcpListener clientData = new TcpListener(IPAddress.Parse("127.1.3.2"), 0);
        logger.Start();
        clientData.Start();
        Connect("FT0001", "127.1.3.2");
        try {
            int port = ((IPEndPoint)clientData.LocalEndpoint).Port;
            using (TcpClient client = ConnectWhenListening("127.1.3.2", 21))
            using (TcpClient server = Accept(logger)) {
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                StreamReader reader = new StreamReader(server.GetStream());
                writer.Write("USER anonymous\r\n");
                Assert.Equal("USER anonymous", reader.ReadLine());
                // FTP PORT sends the port as its high and low bytes: 50000 becomes 195,80.
                writer.Write("PORT 127,1,3,2," + port / 256 + "," + port % 256 + "\r\n");
                // The logger receives the same port, but with the PC address replaced by our PPP
                // address 127.0.0.23.
                Assert.Equal("PORT 127,0,0,23," + port / 256 + "," + port % 256, reader.ReadLine());

                using (TcpClient data = new TcpClient()) {
                    // Acting as the logger, the test opens the data connection to the rewritten
                    // address, and it must arrive at the PC client's listener.
                    data.Connect("127.0.0.23", port);
                    new StreamWriter(data.GetStream()) { AutoFlush = true }.Write("listing\r\n");
                    using (TcpClient received = Accept(clientData))
                        Assert.Equal("listing", new StreamReader(received.GetStream()).ReadLine());
                }
            }
        }
        finally {
            logger.Stop();
            clientData.Stop();
            LoggerConnection.Close("FT0001");
        }
    }

    [Fact]
    public void StartedProgramConnectsOurLoggersAndAnswersASecondStart() {
        // PID 6001 is not one of ours, so only DT0001 gets a connection.
        Devices("0403 D000 DT0001 127.0.0.32 127.0.0.33 A", "0403 6001 DT0002 127.0.0.34 127.0.0.35 Foreign");
        MinoToConfigurationManager.GetAppConfiguration();
        // Starting without a configuration file makes DT0001 the first logger to get a part.
        File.Delete(MinoToConfigurationManager.config.FilePath);
        MinoToWinService service = new MinoToWinService();
        Options().LaunchBrowser.LaunchBrowser = false;
        service.StartFromConsoleApp(new string[] { "-console" });
        try {
            Assert.True(WaitFor(() => Connection("DT0001") != null));
            Assert.Null(Connection("DT0002"));

            // A logger added after a restart gets the next part; the first one's stays in the file.
            MinoToConfigurationManager.GetAppConfiguration();
            Options().LaunchBrowser.LaunchBrowser = false;
            Devices("0403 D000 DT0001 127.0.0.32 127.0.0.33 A", "0403 D000 DT0003 127.0.0.36 127.0.0.37 B");
            // Wakes the detection thread now instead of after the detection delay.
            service.loggerManager.ReportLoggerStatemayHaveChanged(0);
            Assert.True(WaitFor(() => Connection("DT0003") != null));
            MinoToConfigurationManager.GetAppConfiguration();
            // The new logger's part is one above the highest stored part, which here is DT0001's.
            Assert.Equal(Loggers()["DT0001"].IPAddressVarPart + 1, Loggers()["DT0003"].IPAddressVarPart);
            // Each connection's PC address is IpBase plus its stored part.
            foreach (string serialNo in new string[] { "DT0001", "DT0003" })
                Assert.Equal(Options().IpBase.IpBase + (uint)Loggers()[serialNo].IPAddressVarPart, Connection(serialNo).pcAddress);

            // DT0001 drops out of the listing, so the next pass closes its connection.
            Devices("0403 D000 DT0003 127.0.0.36 127.0.0.37 B");
            service.loggerManager.ReportLoggerStatemayHaveChanged(0);
            Assert.True(WaitFor(() => Connection("DT0001") == null));
            Assert.NotNull(Connection("DT0003"));

            // Runs Main again on its own thread. The semaphore from the first start exists, so
            // this call only releases it and returns instead of starting a second instance.
            Thread secondStart = new Thread(() => typeof(MinoToWinService).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { "-console" } }));
            secondStart.Start();
            // A run that does not return within 5 seconds fails the test.
            Assert.True(secondStart.Join(5000));
        }
        finally {
            // The pass that this report starts closes what is left; none follows it.
            service.loggerManager.Stop();
            Devices();
            service.loggerManager.ReportLoggerStatemayHaveChanged(0);
            WaitFor(() => Connection("DT0001") == null && Connection("DT0003") == null);
        }
    }

    [Fact]
    public void ServiceEndsWhenStoppedWithALoggerConnected() {
        string eventLog = Path.Combine(Path.GetTempPath(), "minoto-eventlog-" + Guid.NewGuid());
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
        Devices("0403 D000 SV0001 127.0.0.42 127.0.0.43 Service");
        // --no-daemon keeps mono-service in the foreground so the test holds its process, and -l
        // names the lock file next to the event log directory.
        Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + eventLog + ".lock " + typeof(MinoToWinService).Assembly.Location) { UseShellExecute = false });
        try {
            Assert.True(WaitFor(() => EventLogText(eventLog).Contains("SV0001")));
            // SIGTERM asks mono-service to stop the service, which must end within 10 seconds even
            // with a logger connected.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(10000));
        }
        finally {
            // A process still running is killed so that it does not outlive the test.
            if (!service.HasExited)
                service.Kill();
        }
    }
}
