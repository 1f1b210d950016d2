using System;
using System.IO;

namespace ValteMex.Sftp.Shared
{
    public static class SftpConstants
    {
        public const string SERVER_NAME = "ValteMexSftp";

        /// <summary>
        /// sftp_cfg.xml in the application's folder; the key files sftp.rsa and sftp.dsa sit beside it.
        /// </summary>
        public static string GetFullPathToSettings()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sftp_cfg.xml");
        }
    }
}
