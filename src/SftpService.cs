/*
 * Hosts the SFTP listener as a Windows service and keeps it in step with its files on disk.
 * OnStart reads the settings, configures a Listener with them and watches the settings directory;
 * OnStop tears these pieces down again. Watcher events for the key files or the settings file are
 * debounced and arm one of two 10-second timers. Their handlers reload the private key, or re-read
 * the settings and reconfigure the live listener. The timers, the watcher and the listener are
 * shared by these handlers, so the timers are stopped before the listener is disposed.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;
using System.Timers;
using ValteMex.Logging;
using ValteMex.Sftp.Shared;
using Timer = System.Timers.Timer;

#endregion

namespace ValteMex.Sftp.Service
{
    public sealed class SftpService : ServiceBase
    {
        private static readonly Log log = new Log(typeof(SftpService));
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static SftpService Instance { get; private set; }

        /// <summary>
        /// Time of the last accepted change event for each file group; MinValue lets the first
        /// event through.
        /// </summary>
        private DateTime _lastSettingsChange = DateTime.MinValue;
        private DateTime _lastPrivateKeyChange = DateTime.MinValue;

        private TcpChannel _channel;
        private FileSystemWatcher _fsWatcher;
        private Listener _listener;
        private Timer _tmrKeyReload;
        private Timer _tmrSettingsReload;
        private readonly ISettingsPermissionApplier settingsPermissionApplier;
        private IContainer components;

        public SftpService()
        {
            InitializeComponent();

            log.Debug("Constructing SftpService instance...");
            Instance = this;
            ServiceName = SftpConstants.SERVER_NAME;

            // Both timers are created stopped and are started only by FileChangedHandler; their
            // handlers stop them again, so each armed timer fires once.
            _tmrKeyReload = new Timer();
            _tmrKeyReload.Interval = 10000; // 10 seconds
            _tmrKeyReload.Elapsed += OnKeyReload;

            _tmrSettingsReload = new Timer();
            _tmrSettingsReload.Interval = 10000; // 10 seconds
            _tmrSettingsReload.Elapsed += OnSettingsReload;

            this.settingsPermissionApplier = new SettingsPermissionApplier(new RegistryHelper(), new FileAccessControl());
        }

        /// <summary>
        /// Returns an empty list before OnStart or after OnStop, when no listener exists.
        /// </summary>
        internal List<IPAddress> BoundAddresses
        {
            get
            {
                if (_listener == null)
                    return new List<IPAddress>();

                return _listener.BoundAddresses;
            }
        }

        protected override void OnStart(string[] args)
        {
            log.Debug("OnStart()");
            log.InfoFormat(
                "{0} {1} {2}", LogMessageType.Service, SessionType.None, "Starting..."
            );
            _listener = new Listener();

            SftpServerSettings cfg = null;
            // Load configuration and bind listener
            try
            {
                // A read failure is logged and rethrown, so the service fails to start and the new
                // listener is never configured.
                cfg = SftpServerSettings.ReadSettings();
            }
            catch (FormatException e)
            {
                log.InfoFormat(
                    "{0} {1} {2}", LogMessageType.Service, SessionType.None,
                    "Error parsing settings: " + e.Message
                );
                log.ErrorFormat("Error parsing settings:{0}{1}", Environment.NewLine, e);
                throw;
            }
            catch (Exception e)
            {
                log.InfoFormat(
                    "{0} {1} {2}", LogMessageType.Service, SessionType.None,
                    "Unexpected error while reading settings: " + e.Message
                );
                log.ErrorFormat("Error loading settings:{0}{1}", Environment.NewLine, e);
                throw;
            }
            _listener.Reconfigure(cfg);

            var settingsPath = SftpConstants.GetFullPathToSettings();
            // Permissions are applied only when the settings file already exists, with LogError
            // passed as the callback for reporting errors.
            if (File.Exists(settingsPath))
            {
                this.settingsPermissionApplier.Apply(settingsPath, this.LogError);
            }

            // The whole settings directory is watched; FileChangedHandler picks out the key and
            // settings files by name.
            _fsWatcher = new FileSystemWatcher(Path.GetDirectoryName(settingsPath));
            _fsWatcher.NotifyFilter = NotifyFilters.CreationTime | NotifyFilters.FileName | NotifyFilters.Size |
                                      NotifyFilters.Attributes | NotifyFilters.LastWrite | NotifyFilters.Security;
            _fsWatcher.Changed += FileChangedHandler;
            _fsWatcher.Deleted += FileChangedHandler;
            _fsWatcher.Created += FileChangedHandler;
            _fsWatcher.Renamed += FileRenamedHandler;
            _fsWatcher.EnableRaisingEvents = true;
            log.InfoFormat(
                "{0} {1} {2}", LogMessageType.Service, SessionType.None,
                FIPSHelper.FIPSRestrictionEnabled
                    ? "Started in FIPS compliant mode (only SSH2 is allowed)."
                    : "Started"
            );
            log.Debug("OnStart() finished.");
        }

        protected override void OnStop()
        {
            log.Debug("OnStop()");

            // Timers are stopped first so no reload runs against a listener that is about to be
            // disposed, and the watcher is disabled before disposal so no new reload is armed.
            _tmrKeyReload.Stop();
            _tmrKeyReload.Dispose();
            _tmrKeyReload = null;

            _tmrSettingsReload.Stop();
            _tmrSettingsReload.Dispose();
            _tmrSettingsReload = null;

            _fsWatcher.EnableRaisingEvents = false;
            _fsWatcher.Changed -= FileChangedHandler;
            _fsWatcher.Dispose();
            _fsWatcher = null;

            _listener.Dispose();
            _listener = null;

            log.InfoFormat("{0} {1} {2}", LogMessageType.Service, SessionType.None, "Stopped service.");
            log.DebugFormat("OnStop() finished.");
        }

        public void RunAsConsoleApp(string[] args)
        {
            // Exceptions from OnStart propagate to Main; otherwise the service runs until a key is
            // pressed and is then stopped through the same OnStop path the service manager uses.
            OnStart(args);
            Console.WriteLine("Service started. Press any key to stop.");
            Console.ReadKey();
            Console.WriteLine("Service stopping.");
            OnStop();
        }

        private void OnKeyReload(object sender, ElapsedEventArgs e)
        {
            // Stopping the timer makes this a one-shot reload; the watcher is switched off during
            // the reload, so events raised meanwhile are not handled.
            _tmrKeyReload.Stop();
            _fsWatcher.EnableRaisingEvents = false;
            _listener.ReloadPrivateKey();
            _fsWatcher.EnableRaisingEvents = true;
            log.InfoFormat("{0} {1} {2}", LogMessageType.Service, SessionType.None, "Reloaded private key.");
        }

        private void OnSettingsReload(object sender, ElapsedEventArgs e)
        {
            // If the new settings cannot be read, the running listener keeps its previous
            // configuration and the error is only logged.
            _tmrSettingsReload.Stop();

            SftpServerSettings cfg = null;
            try
            {
                cfg = SftpServerSettings.ReadSettings();
            }
            catch (FormatException x)
            {
                log.InfoFormat(
                    "{0} {1} {2}", LogMessageType.Service, SessionType.None,
                    "Settings changes ignored; error parsing settings: " + x.Message
                );
                log.ErrorFormat("Error parsing settings:{0}{1}", Environment.NewLine, x);
                return;
            }
            catch (Exception x)
            {
                log.InfoFormat(
                    "{0} {1} {2}", LogMessageType.Service, SessionType.None,
                    "Settings changes ignored; unexpected error: " + x.Message
                );
                log.ErrorFormat("Error loading settings:{0}{1}", Environment.NewLine, x);
                return;
            }
            _listener.Reconfigure(cfg);
            log.InfoFormat("{0} {1} {2}", LogMessageType.Service, SessionType.None, "Settings reloaded.");
        }

        private void FileRenamedHandler(object sender, RenamedEventArgs e)
        {
            FileChangedHandler(
                sender, e
            );
            // A rename is handled under both the new and the old name, so moving a key or settings
            // file away, or moving one into place, arms a reload.
            FileChangedHandler(sender, new FileSystemEventArgs(e.ChangeType, Path.GetFullPath(e.OldFullPath), Path.GetFileName(e.OldFullPath)));
        }

        private void FileChangedHandler(object sender, FileSystemEventArgs e)
        {
            if (Path.GetFileName(e.FullPath).Equals("sftp.rsa") || Path.GetFileName(e.FullPath).Equals("sftp.dsa"))
            {
                // NOTE: Workaround for FileSystemWatcher bug that causes events to be raised twice or thrice.
                // Return if less than a sec since last update.
                var currTime = DateTime.Now;
                // Events within one second of the last accepted one are dropped: with the last
                // change at t, an event at t+0.4 s is ignored, while one at t+1.2 s is accepted
                // and restarts the timer.
                if (_lastPrivateKeyChange.AddSeconds(1).CompareTo(currTime) > 0) return;
                _lastPrivateKeyChange = currTime;

                // Stop then Start restarts the 10-second countdown, so a burst of accepted events
                // yields a single reload 10 seconds after the latest one.
                _tmrKeyReload.Stop();
                _tmrKeyReload.Start();

                var delay = (int) (_tmrKeyReload.Interval / 1000);
                log.InfoFormat(
                    "{0} {1} {2}", LogMessageType.Service, SessionType.None,
                    "Detected change in private key file; reloading private key in " + delay + " seconds."
                );
            }
            else if (Path.GetFileName(e.FullPath).Equals("sftp_cfg.xml"))
            {
                // NOTE: Workaround for FileSystemWatcher bug that causes events to be raised twice or thrice.
                // Return if less than a sec since last update.
                var currTime = DateTime.Now;
                // Same one-second debounce as for the key files, tracked separately so a key
                // change does not suppress a settings change.
                if (_lastSettingsChange.AddSeconds(1).CompareTo(currTime) > 0) return;
                _lastSettingsChange = currTime;

                _tmrSettingsReload.Stop();
                _tmrSettingsReload.Start();

                var delay = (int) (_tmrKeyReload.Interval / 1000);
                log.InfoFormat(
                    "{0} {1} {2}", LogMessageType.Service, SessionType.None,
                    "Detected change in settings file; reloading settings in " + delay + " seconds."
                );
            }
        }

        private void LogError(string message, Exception ex)
        {
            log.Error(message, ex);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the container created in InitializeComponent before the base service
            // cleanup.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName set here is overwritten in the constructor by SftpConstants.SERVER_NAME,
        /// which runs after this call.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }
    }
}
