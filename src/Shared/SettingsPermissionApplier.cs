/*
 * Locks down the access list of the server's settings file. SettingsPermissionApplier reads the
 * file's security through FileAccessControl and cuts it off from inherited rules. It then drops
 * the explicit rules and grants full control to SYSTEM, the Administrators group and the service's
 * logon account, which RegistryHelper reads from the service's registry key. Last, it writes the
 * result back. Registry and file access sit behind their own small classes, which are passed in
 * through the constructor.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace ValteMex.Sftp.Shared
{
    public interface ISettingsPermissionApplier
    {
        void Apply(string path, Action<string, Exception> logError);
    }

    /// <summary>
    /// Gives the settings file, which holds passwords, an access list of its own: full control for
    /// SYSTEM, Administrators and the service's account, nothing inherited.
    /// </summary>
    public class SettingsPermissionApplier : ISettingsPermissionApplier
    {
        private readonly RegistryHelper registryHelper;
        private readonly FileAccessControl fileAccessControl;

        public SettingsPermissionApplier(RegistryHelper registryHelper, FileAccessControl fileAccessControl)
        {
            this.registryHelper = registryHelper;
            this.fileAccessControl = fileAccessControl;
        }

        /// <summary>Any failure goes to logError; the caller goes on.</summary>
        public void Apply(string path, Action<string, Exception> logError)
        {
            try
            {
                var security = fileAccessControl.GetAccessControl(path);
                // True protects the list from inheritance, and false discards the inherited rules
                // rather than copying them in as explicit ones.
                security.SetAccessRuleProtection(true, false);
                // Only explicit rules are listed, keyed by SID, so after this loop and the step
                // above, only the rules added below are left.
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                    security.RemoveAccessRule(rule);
                security.AddAccessRule(FullControl(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)));
                security.AddAccessRule(FullControl(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)));
                var account = registryHelper.GetServiceAccount();
                // LocalSystem is already covered by the SYSTEM rule, and the check ignores case.
                // Any other name, such as a domain account, gets its own rule. A name that maps to
                // no account throws, and the catch below handles it.
                if (!string.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase))
                    security.AddAccessRule(FullControl(new NTAccount(account)));
                fileAccessControl.SetAccessControl(path, security);
            }
            catch (Exception e)
            {
                // The error is logged, not rethrown. The file keeps its old list, because every
                // change before SetAccessControl touches only the in-memory FileSecurity.
                logError("Can't set the access list of the settings file " + path, e);
            }
        }

        private static FileSystemAccessRule FullControl(IdentityReference identity)
        {
            return new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow);
        }
    }

    public class RegistryHelper
    {
        /// <summary>The account the service logs on as; LocalSystem when the service's key has none.</summary>
        public string GetServiceAccount()
        {
            // ObjectName is the service's logon account. A missing key (the service isn't
            // installed) or a missing value gives LocalSystem, and disposing a null key in using
            // is allowed.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + SftpConstants.SERVER_NAME))
                return key?.GetValue("ObjectName") as string ?? "LocalSystem";
        }
    }

    public class FileAccessControl
    {
        public FileSecurity GetAccessControl(string path) => File.GetAccessControl(path);

        public void SetAccessControl(string path, FileSecurity security) => File.SetAccessControl(path, security);
    }
}
