/*
 * Starts the SFTP server process, either as a Windows service or as a console program when a user
 * runs it interactively. Main allocates a console for interactive runs and configures logging from
 * the file next to the assembly. It then hooks a last-chance exception logger, sets OPENSSL_CONF
 * when absent, and hands control to SftpService through RunAsConsoleApp or ServiceBase.Run.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using ValteMex.Logging;
using Log = ValteMex.Logging.Log;

#endregion

namespace ValteMex.Sftp.Service
{
    internal static class Program
    {
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeConsole();

        private static readonly Log log = new Log(typeof(Program));

        private static void Main(String[] args)
        {
            // Configure logging before first message
            var fullPath = typeof(Program).Assembly.Location + ".config";
            // The console is allocated before logging is configured, so it already exists when the
            // configuration is read.
            if (Environment.UserInteractive)
            {
                AllocConsole();
            }
            ValteMex.Logging.Log.Configure(fullPath);

            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            log.Debug("Main");
            try
            {
                // Only a missing or empty process-level value is replaced, so a value inherited
                // from the environment is kept; it is set before any service object is built.
                if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("OPENSSL_CONF", EnvironmentVariableTarget.Process)))
                {
                    log.Debug("Configuring OPENSSL_CONF path to: " + AppDomain.CurrentDomain.BaseDirectory);
                    Environment.SetEnvironmentVariable(
                        "OPENSSL_CONF", AppDomain.CurrentDomain.BaseDirectory,
                        EnvironmentVariableTarget.Process
                    );
                }
                if (Environment.UserInteractive)
                {

                    log.Debug("Running in user context");
                    var service = new SftpService();
                    service.RunAsConsoleApp(args);
                    FreeConsole();
                }else
                {
                    log.Debug("Running as a service");
                    ServiceBase.Run(new ServiceBase[] {new SftpService()});
                }
            }
            catch (Exception e)
            {
                log.Fatal($"{e}");
                // Rethrowing after the fatal log lets the failure end the process instead of
                // exiting quietly.
                throw;
            }
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            log.Fatal($"{e.ExceptionObject}");
        }
    }
}
