/*
 * Holds the server's settings, which XmlSerializer fills from sftp_cfg.xml. Each property's
 * initializer is its value when the file has no element for it. ReadSettings builds the whole
 * object in one step, and SftpUserList.Validate checks logins against the stored user names and
 * passwords.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ValteMex.Sftp.Shared
{
    /// <summary>
    /// The settings in sftp_cfg.xml. A missing file gives the defaults; a file that can't be
    /// parsed throws FormatException.
    /// </summary>
    public class SftpServerSettings
    {
        public int Port { get; set; } = 22;

        /// <summary>Single addresses or CIDR subnets to bind; 0.0.0.0 or :: binds all.</summary>
        [XmlArrayItem("Subnet")]
        public string[] Subnets { get; set; } = { "0.0.0.0" };

        public string RootDirectory { get; set; }

        public bool AllowSftp { get; set; } = true;

        public bool AllowScp { get; set; } = true;

        /// <summary>
        /// All seven operation flags, 127, apply unless the file gives a narrower set.
        /// </summary>
        public ServerAuthOps AllowedOps { get; set; } = ServerAuthOps.FileUpload | ServerAuthOps.FileDownload |
            ServerAuthOps.FileDelete | ServerAuthOps.FileListing | ServerAuthOps.MakeDir | ServerAuthOps.DeleteDir |
            ServerAuthOps.Rename;

        public bool AllowFileOverwrite { get; set; } = true;

        public bool AutoRenameOnOverwrite { get; set; }

        public bool AllowAnonymousLogin { get; set; }

        [XmlArrayItem("User")]
        public SftpUserList Users { get; set; } = new SftpUserList();

        public static SftpServerSettings ReadSettings()
        {
            var path = SftpConstants.GetFullPathToSettings();
            // A missing file is no error: every setting takes its default, and the user list is
            // empty.
            if (!File.Exists(path))
                return new SftpServerSettings();
            try
            {
                using (var stream = File.OpenRead(path))
                    return (SftpServerSettings)new XmlSerializer(typeof(SftpServerSettings)).Deserialize(stream);
            }
            catch (InvalidOperationException e)
            {
                // XmlSerializer wraps parse faults in InvalidOperationException. The inner
                // exception, such as an XmlException with its line and position, carries the
                // useful text, so it goes into the message after the path. Other failures, such as
                // an IOException from opening the file, pass through unchanged.
                throw new FormatException(path + ": " + (e.InnerException ?? e).Message, e);
            }
        }
    }

    public class SftpUser
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Password { get; set; }
    }

    public class SftpUserList : List<SftpUser>
    {
        /// <summary>The name is compared without case, the password exactly.</summary>
        public bool Validate(string login, string password)
        {
            // For example, a stored user Admin with password Secret accepts the login admin with
            // Secret but not with secret. An empty list accepts no one, and with duplicate names
            // any matching entry is enough.
            return Exists(user => string.Equals(user.Name, login, StringComparison.OrdinalIgnoreCase) &&
                user.Password == password);
        }
    }
}
