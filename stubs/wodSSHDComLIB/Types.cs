// Stand-in for the wodSSHD COM component, which can't be had here: the types its events hand to
// the service. Only what the service uses is here.
using System.Threading;

namespace wodSSHDComLIB
{
    public enum SSHActions
    {
        AllowOperation,
        RefuseOperation
    }

    public enum SSHServiceTypes
    {
        Sftp,
        Scp,
        /// <summary>Any other exec or shell request.</summary>
        Other
    }

    public enum SSHKeyTypes
    {
        Base64SSH2RSA,
        Base64SSH2DSS,
        Base64SSH2ECDSA
    }

    public enum ServerStates
    {
        Stopped,
        Listening
    }

    /// <summary>One for each SSH session.</summary>
    public class SSHUser
    {
        private int _requests;

        public string Login { get; set; }
        public string RemoteIP { get; internal set; }
        public string HomeDir { get; set; }
        public object Tag { get; set; }

        internal int NextRequestIndex()
        {
            return Interlocked.Increment(ref _requests);
        }
    }

    public delegate void LoginPasswordHandler(SSHUser user, string login, string password, ref SSHActions action);

    public delegate void ServiceRequestHandler(SSHUser user, int serviceIndex, ref SSHServiceTypes serviceType, ref string servicePath, ref SSHActions action);

    public delegate void ServiceStartHandler(SSHUser user, int serviceIndex, SSHServiceTypes serviceType, string serviceName);

    public delegate void FileOperationHandler(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action);

    public delegate void RenameHandler(SSHUser user, string relativePath, ref string resolvedPath, ref string newName, ref SSHActions action);
}
