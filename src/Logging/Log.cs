/*
 * Routes the program's logging through log4net. Each Log wraps the log4net logger for the type
 * given to its constructor and forwards every call unchanged. The static Configure loads log4net
 * settings from the given file into the repository log4net keeps for the assembly that holds Log.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;

namespace ValteMex.Logging
{
    /// <summary>
    /// Thin wrapper over log4net; Configure reads the log4net section of the given file.
    /// </summary>
    public class Log
    {
        private readonly ILog log;

        public Log(Type type)
        {
            log = LogManager.GetLogger(type);
        }

        /// <summary>
        /// Lets a caller skip building costly debug text when debug output is off for this logger.
        /// </summary>
        public bool IsDebugEnabled => log.IsDebugEnabled;

        public static void Configure(string configFile)
        {
            XmlConfigurator.Configure(LogManager.GetRepository(typeof(Log).Assembly), new FileInfo(configFile));
        }

        public void Debug(string message) => log.Debug(message);

        public void Info(string message) => log.Info(message);

        public void Warn(string message, Exception exception) => log.Warn(message, exception);

        public void Error(string message, Exception exception) => log.Error(message, exception);

        public void Fatal(string message) => log.Fatal(message);

        public void DebugFormat(string format, params object[] args) => log.DebugFormat(format, args);

        public void InfoFormat(string format, params object[] args) => log.InfoFormat(format, args);

        public void ErrorFormat(string format, params object[] args) => log.ErrorFormat(format, args);
    }
}
