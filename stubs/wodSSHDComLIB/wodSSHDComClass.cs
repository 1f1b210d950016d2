// Stand-in for the wodSSHD COM server component, which can't be had here. It hands the SSH
// protocol to Microsoft.DevTunnels.Ssh and raises the component's events for every login, channel
// request and file operation, so the service decides them as it would with the real component.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.IO;
using Microsoft.DevTunnels.Ssh.Messages;

namespace wodSSHDComLIB
{
    /// <summary>
    /// Start opens a TCP listener on BindIP and the given port, sets up the trace, takes the host
    /// credentials from Keys and leaves a background loop accepting connections until Stop closes
    /// the listener and disposes the tracked sessions. Each connection gets its own SSHUser and
    /// SshServerSession, which are kept in a locked list and dropped when the session closes. A
    /// password attempt raises LoginPassword, and a subsystem, exec or shell request on a session
    /// channel raises ServiceRequest with a per-user index; both refuse unless a handler answers
    /// AllowOperation. An allowed request is answered with success, then ServiceStart is raised and
    /// SFTP or SCP runs on the channel. The channel is then closed with the service's exit status,
    /// which is 1 when the service throws or the request is of type Other. The internal Decide
    /// methods raise the file-operation events after mapping the client's path under HomeDir, and
    /// they throw when the answer is a refusal.
    /// </summary>
    public class wodSSHDComClass
    {
        private readonly SshSessionConfiguration _config = new SshSessionConfiguration(true, false, false);
        private readonly List<SshServerSession> _sessions = new List<SshServerSession>();
        private TcpListener _listener;
        private SshServerCredentials _credentials;
        private TraceSource _trace;

        public wodSSHDComClass()
        {
            _config.AuthenticationMethods.Clear();
            _config.AuthenticationMethods.Add(AuthenticationMethods.Password);
        }

        public event LoginPasswordHandler LoginPassword;
        public event ServiceRequestHandler ServiceRequest;
        public event ServiceStartHandler ServiceStart;
        public event FileOperationHandler SftpUploadFile;
        public event FileOperationHandler SftpDownloadFile;
        public event FileOperationHandler SftpDeleteFile;
        public event FileOperationHandler SftpListDir;
        public event FileOperationHandler SftpMakeDir;
        public event FileOperationHandler SftpRemoveDir;
        public event RenameHandler SftpRename;

        public Keys Keys { get; } = new Keys();
        public string BindIP { get; set; } = IPAddress.Any.ToString();
        public int Port { get; set; } = 22;
        /// <summary>Only SSH2 is spoken, so FIPS mode changes nothing here.</summary>
        public bool FIPS { get; set; }
        /// <summary>When set, the SSH library's trace is written to this file.</summary>
        public string DebugFile { get; set; }
        public ServerStates Status => _listener == null ? ServerStates.Stopped : ServerStates.Listening;

        public string Authentication => string.Join(",", _config.AuthenticationMethods);
        public string BannerText => string.Empty;
        public uint BufferSize => SshChannel.DefaultMaxPacketSize;
        public string Encryption => EncryptionList.Split(',')[0];
        public string EncryptionList => string.Join(",", _config.EncryptionAlgorithms.Where(a => a != null).Select(a => a.Name));
        public string HMacList => string.Join(",", _config.HmacAlgorithms.Where(a => a != null).Select(a => a.Name));
        public int KeepAlives => 0;
        public string KeyExchangeList => string.Join(",", _config.KeyExchangeAlgorithms.Where(a => a != null).Select(a => a.Name));
        public string Language => string.Empty;
        public int MaxLoginAttempts => _config.MaxClientAuthenticationAttempts;
        public bool MonitorTransfers => false;
        public string MyHostname => Dns.GetHostName();
        public string MyIP => BindIP;
        public string Protocol => "SSH2";
        public string ServerName => SshSession.LocalVersion.ToString();
        public string Shell => string.Empty;
        public string TerminalEmulation => string.Empty;
        public int Timeout => 0;
        public bool UseIPv6 => IPAddress.Parse(BindIP).AddressFamily == AddressFamily.InterNetworkV6;
        public string Version => typeof(SshSession).Assembly.GetName().Version.ToString();

        /// <summary>Listens on BindIP:port; an IPv6 socket accepts IPv6 only.</summary>
        public void Start(int port)
        {
            Port = port;
            var address = IPAddress.Parse(BindIP);
            var listener = new TcpListener(address, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
            listener.Start();
            _trace = new TraceSource("wodSSHD", DebugFile == null ? SourceLevels.Off : SourceLevels.All);
            _trace.Listeners.Clear();
            if (DebugFile != null)
                _trace.Listeners.Add(new TextWriterTraceListener(DebugFile) { TraceOutputOptions = TraceOptions.DateTime });
            _credentials = Keys.ToCredentials();
            _listener = listener;
            Task.Run(() => AcceptSessions(listener, _trace));
        }

        /// <summary>Stops listening and ends every session; Start works again after it.</summary>
        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            SshServerSession[] sessions;
            lock (_sessions)
                sessions = _sessions.ToArray();
            foreach (var session in sessions)
                session.Dispose();
            _trace?.Close();
        }

        private async Task AcceptSessions(TcpListener listener, TraceSource trace)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                var user = new SSHUser { RemoteIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() };
                var session = new SshServerSession(_config, trace) { Credentials = _credentials };
                session.Authenticating += (sender, e) => OnAuthenticating(user, e);
                session.ChannelOpening += (sender, e) => OnChannelOpening(user, e);
                session.Closed += (sender, e) =>
                {
                    lock (_sessions)
                        _sessions.Remove(session);
                    client.Close();
                };
                lock (_sessions)
                    _sessions.Add(session);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await session.ConnectAsync(client.GetStream(), CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        await session.CloseAsync(SshDisconnectReason.ProtocolError, ex).ConfigureAwait(false);
                    }
                });
            }
        }

        /// <summary>Each password attempt raises LoginPassword; AllowOperation authenticates the session.</summary>
        private void OnAuthenticating(SSHUser user, SshAuthenticatingEventArgs e)
        {
            if (e.AuthenticationType != SshAuthenticationType.ClientPassword)
                return;
            user.Login = e.Username;
            var action = SSHActions.RefuseOperation;
            LoginPassword?.Invoke(user, e.Username, e.Password, ref action);
            if (action == SSHActions.AllowOperation)
                e.AuthenticationTask = Task.FromResult(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, e.Username) }, "password")));
        }

        private void OnChannelOpening(SSHUser user, SshChannelOpeningEventArgs e)
        {
            if (e.Request.ChannelType != SshChannel.SessionChannelType)
            {
                e.FailureReason = SshChannelOpenFailureReason.UnknownChannelType;
                return;
            }
            var channel = e.Channel;
            channel.Request += (sender, request) => OnChannelRequest(user, channel, request);
        }

        /// <summary>
        /// A subsystem, exec or shell request raises ServiceRequest; on AllowOperation it succeeds,
        /// ServiceStart is raised and the service runs on the channel. Other requests (env, pty)
        /// are not services and fail.
        /// </summary>
        private void OnChannelRequest(SSHUser user, SshChannel channel, SshRequestEventArgs<ChannelRequestMessage> e)
        {
            var serviceType = SSHServiceTypes.Other;
            string servicePath;
            ScpChannel scp = null;
            switch (e.RequestType)
            {
                case "subsystem":
                    servicePath = e.Request.ConvertTo<SubsystemRequestMessage>().Name;
                    if (servicePath == "sftp")
                        serviceType = SSHServiceTypes.Sftp;
                    break;
                case ChannelRequestTypes.Command:
                    servicePath = e.Request.ConvertTo<CommandRequestMessage>().Command;
                    scp = ScpChannel.Parse(servicePath);
                    if (scp != null)
                    {
                        serviceType = SSHServiceTypes.Scp;
                        servicePath = scp.Path;
                    }
                    break;
                case ChannelRequestTypes.Shell:
                    servicePath = string.Empty;
                    break;
                default:
                    return;
            }
            var serviceIndex = user.NextRequestIndex();
            var action = SSHActions.RefuseOperation;
            ServiceRequest?.Invoke(user, serviceIndex, ref serviceType, ref servicePath, ref action);
            if (action != SSHActions.AllowOperation)
            {
                e.IsAuthorized = false;
                return;
            }
            e.IsAuthorized = true;
            e.ResponseTask = Task.FromResult<SshMessage>(new ChannelSuccessMessage());
            e.ResponseContinuation = response =>
            {
                ServiceStart?.Invoke(user, serviceIndex, serviceType, servicePath);
                Task.Run(() => RunService(user, channel, serviceType, scp));
                return Task.CompletedTask;
            };
        }

        private async Task RunService(SSHUser user, SshChannel channel, SSHServiceTypes serviceType, ScpChannel scp)
        {
            uint exitStatus = 1;
            try
            {
                var stream = new SshStream(channel);
                if (serviceType == SSHServiceTypes.Sftp)
                    exitStatus = new SftpChannel(this, user, stream).Run();
                else if (serviceType == SSHServiceTypes.Scp)
                    exitStatus = scp.Run(this, user, stream);
            }
            catch (Exception ex)
            {
                _trace.TraceEvent(TraceEventType.Error, 0, ex.ToString());
            }
            if (!channel.IsClosed)
                await channel.CloseAsync(exitStatus, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Raises the event that decides a file operation and gives back the path it leaves;
        /// a refusal throws UnauthorizedAccessException.
        /// </summary>
        private string Decide(FileOperationHandler handler, SSHUser user, string relativePath, bool folder)
        {
            var resolvedPath = Resolve(user, relativePath, folder);
            var action = SSHActions.RefuseOperation;
            handler?.Invoke(user, relativePath, ref resolvedPath, ref action);
            if (action != SSHActions.AllowOperation)
                throw new UnauthorizedAccessException("Permission denied");
            return resolvedPath;
        }

        internal string DecideUpload(SSHUser user, string relativePath) => Decide(SftpUploadFile, user, relativePath, false);
        internal string DecideDownload(SSHUser user, string relativePath) => Decide(SftpDownloadFile, user, relativePath, false);
        internal string DecideDelete(SSHUser user, string relativePath) => Decide(SftpDeleteFile, user, relativePath, false);
        internal string DecideListDir(SSHUser user, string relativePath) => Decide(SftpListDir, user, relativePath, true);
        internal string DecideMakeDir(SSHUser user, string relativePath) => Decide(SftpMakeDir, user, relativePath, true);
        internal string DecideRemoveDir(SSHUser user, string relativePath) => Decide(SftpRemoveDir, user, relativePath, true);

        internal void DecideRename(SSHUser user, string relativePath, string relativeNewName, out string resolvedPath, out string newName)
        {
            resolvedPath = Resolve(user, relativePath, false);
            newName = Resolve(user, relativeNewName, false);
            var action = SSHActions.RefuseOperation;
            SftpRename?.Invoke(user, relativePath, ref resolvedPath, ref newName, ref action);
            if (action != SSHActions.AllowOperation)
                throw new UnauthorizedAccessException("Permission denied");
        }

        /// <summary>
        /// The full local path of a client's path under the home folder, which the client sees as
        /// "/"; a folder's path ends with the separator. A path that leaves the home folder is
        /// resolved as written.
        /// </summary>
        internal static string Resolve(SSHUser user, string path, bool folder)
        {
            var full = Path.GetFullPath(Path.Combine(user.HomeDir, path.TrimStart('/')));
            if (folder && !full.EndsWith(Path.DirectorySeparatorChar.ToString()))
                full += Path.DirectorySeparatorChar;
            return full;
        }

        private class SubsystemRequestMessage : ChannelRequestMessage
        {
            public string Name { get; private set; }

            protected override void OnRead(ref SshDataReader reader)
            {
                base.OnRead(ref reader);
                Name = reader.ReadString(System.Text.Encoding.UTF8);
            }
        }
    }
}
