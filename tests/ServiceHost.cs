/*
 * Runs the service in-process for the tests. Each host writes a settings file and calls OnStart by
 * reflection; on Dispose it calls OnStop and deletes its root folder. The log output of the
 * service's logging assembly goes to one static in-memory appender, which each host clears on
 * construction and Logs reads as rendered messages. Because the appender and the settings file
 * path are shared, the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Serialization;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Renci.SshNet;
using ValteMex.Logging;
using ValteMex.Sftp.Service;
using ValteMex.Sftp.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SftpService.Tests
{
    /// <summary>
    /// Starts the service as the service manager does (OnStart, OnStop), with its settings file
    /// written beside the assembly, a fresh root folder, one user and a free loopback port.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        private static readonly MemoryAppender Memory = new MemoryAppender();

        static ServiceHost()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log).Assembly), Memory);
        }

        public ServiceHost(Action<SftpServerSettings> configure = null, Level logLevel = null, bool start = true)
        {
            Memory.Clear();
            ((Hierarchy)LogManager.GetRepository(typeof(Log).Assembly)).Root.Level = logLevel ?? Level.Info;
            // Binding to port 0 lets the system pick a free loopback port. The probe is stopped
            // only after its port is read, so the service can bind that port next.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Settings = new SftpServerSettings
            {
                Port = ((IPEndPoint)probe.LocalEndpoint).Port,
                Subnets = new[] { "127.0.0.1" },
                RootDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName,
                Users = { new SftpUser { Name = "alice", Password = "secret" } }
            };
            probe.Stop();
            // The callback runs after the defaults above and before the file is written, so its
            // changes are what the service reads at start.
            configure?.Invoke(Settings);
            WriteSettings(Settings);
            // With start set to false, the settings are written but the service is left unstarted,
            // for tests that start it their own way.
            if (start)
                Call("OnStart", new object[] { new string[0] });
        }

        public ValteMex.Sftp.Service.SftpService Service { get; } = new ValteMex.Sftp.Service.SftpService();
        public SftpServerSettings Settings { get; }
        public string Root => Settings.RootDirectory;

        public static IEnumerable<string> Logs => Memory.GetEvents().Select(e => e.RenderedMessage);

        public static void WriteSettings(SftpServerSettings settings)
        {
            using (var file = File.Create(SftpConstants.GetFullPathToSettings()))
                new XmlSerializer(typeof(SftpServerSettings)).Serialize(file, settings);
        }

        public SftpClient Sftp(string login = "alice", string password = "secret")
        {
            var client = new SftpClient("127.0.0.1", Settings.Port, login, password);
            client.Connect();
            return client;
        }

        public ScpClient Scp()
        {
            // Remote paths go on the scp command line wrapped in double quotes.
            var client = new ScpClient("127.0.0.1", Settings.Port, "alice", "secret", RemotePathTransformation.DoubleQuote);
            client.Connect();
            return client;
        }

        /// <summary>
        /// Reaches OnStart and OnStop, which aren't public, through reflection. The invoked
        /// method's own exception is rethrown in place of TargetInvocationException, so tests can
        /// assert its type, such as FormatException from a broken settings file.
        /// </summary>
        public void Call(string method, params object[] args)
        {
            try
            {
                typeof(ValteMex.Sftp.Service.SftpService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .Invoke(Service, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public void Dispose()
        {
            Call("OnStop");
            Directory.Delete(Root, true);
        }
    }
}
