using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace MinoTo  {
    static class Program {
        /// <summary>
        /// -console runs the tray program, which a second start only tells to show its Loggers tab;
        /// without it the service manager (mono-service under Mono) runs the service.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            Semaphore running;
            MinoToWinService service;

            if (args.Length > 0 && args[0] == "-console") {
                if (Semaphore.TryOpenExisting("MINOTO", out running)) {
                    running.Release();
                    return;
                }
                service = new MinoToWinService();
                service.StartFromConsoleApp(args);
                Application.AddMessageFilter(new MessageQuitFilter());
                Application.Run();
                service.loggerManager.KillNotifyIcon();
                Environment.Exit(0);
            }
            else {
                ServiceBase.Run(new MinoToWinService());
            }
        }
    }
}
