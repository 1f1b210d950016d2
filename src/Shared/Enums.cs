/*
 * Shared enumerations. ServerAuthOps gives each operation its own bit, so any mix fits in one int;
 * all seven together make 127. LogMessageType names each kind of log entry, mostly in accepted and
 * refused pairs. SessionType tells whether a session is none, SFTP or SCP.
 */
using System;

namespace ValteMex.Sftp.Shared
{
    /// <summary>The operations that the settings allow.</summary>
    [Flags]
    public enum ServerAuthOps
    {
        FileUpload = 1,
        FileDownload = 2,
        FileDelete = 4,
        FileListing = 8,
        MakeDir = 16,
        DeleteDir = 32,
        Rename = 64
    }

    /// <summary>The kind of each service log message.</summary>
    public enum LogMessageType
    {
        Service,
        LoginAccessGranted,
        LoginAccessRefused,
        RequestAccessRefused,
        UploadFileAccepted,
        UploadFileRefused,
        DownloadFileAccepted,
        DownloadFileRejected,
        DeleteFileAccepted,
        DeleteFileRejected,
        ListFileAccepted,
        ListFileRejected,
        MakeDirAccepted,
        MakeDirRejected,
        RemoveDirAccepted,
        RemoveDirRejected,
        RenameAccepted,
        RenameRejected
    }

    public enum SessionType
    {
        None,
        Sftp,
        Scp
    }
}
