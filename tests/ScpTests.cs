/*
 * Copies files to and from the service's root folder over SCP with SSH.NET's ScpClient, with paths
 * relative to that root. Refusals are checked by the ScpException the client throws and by the
 * file on disk keeping its old text.
 */
using System;
using System.IO;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using ValteMex.Sftp.Shared;
using Xunit;

namespace SftpService.Tests
{
    public class ScpTests
    {
        private static void Upload(ScpClient client, string path, string text)
        {
            client.Upload(new MemoryStream(Encoding.UTF8.GetBytes(text)), path);
        }

        private static string Download(ScpClient client, string path)
        {
            var stream = new MemoryStream();
            client.Download(path, stream);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        [Fact]
        public void UploadAndDownloadAFile()
        {
            // A session carries one SCP channel, so each copy has a client of its own.
            using (var host = new ServiceHost())
            {
                Directory.CreateDirectory(Path.Combine(host.Root, "d"));
                using (var client = host.Scp())
                    Upload(client, "d/u.txt", "scp up");
                Assert.Equal("scp up", File.ReadAllText(Path.Combine(host.Root, "d", "u.txt")));
                using (var client = host.Scp())
                    Assert.Equal("scp up", Download(client, "d/u.txt"));
            }
        }

        [Theory]
        [InlineData(ServerAuthOps.FileUpload, "f.txt")]
        [InlineData(ServerAuthOps.FileDownload, "f.txt")]
        [InlineData(ServerAuthOps.FileUpload, "../outside.txt")]
        [InlineData(ServerAuthOps.FileDownload, "../outside.txt")]
        public void RefusalsReachTheClient(ServerAuthOps operation, string path)
        {
            var outside = path.StartsWith("..");
            // For a path inside the root, only the tested operation's flag is cleared from
            // AllowedOps. For a path outside it, AllowedOps ANDed with itself stays unchanged, so
            // the refusal can come only from the path leaving the root.
            using (var host = new ServiceHost(s => s.AllowedOps &= outside ? s.AllowedOps : ~operation))
            using (var client = host.Scp())
            {
                // The outside file takes its name from the root folder: for example, root /tmp/abc
                // turns the path into ../abc-outside.txt, which is /tmp/abc-outside.txt, beside
                // the root and as unique as the root's name.
                path = path.Replace("outside", Path.GetFileName(host.Root) + "-outside");
                var file = Path.GetFullPath(Path.Combine(host.Root, path));
                File.WriteAllText(file, "old");
                var refusal = Assert.Throws<ScpException>(() =>
                {
                    if (operation == ServerAuthOps.FileUpload)
                        Upload(client, path, "new");
                    else
                        Download(client, path);
                });
                // The refusal text reaches the client inside ScpException, and the file must still
                // hold "old".
                Assert.Contains("permission denied", refusal.Message);
                Assert.Equal("old", File.ReadAllText(file));
                File.Delete(file);
            }
        }

        [Fact]
        public void UploadOntoAnExistingFileIsRefusedWhenOverwritingIsOff()
        {
            using (var host = new ServiceHost(s => s.AllowFileOverwrite = false))
            using (var client = host.Scp())
            {
                File.WriteAllText(Path.Combine(host.Root, "f.txt"), "old");
                Assert.Throws<ScpException>(() => Upload(client, "f.txt", "new"));
                Assert.Equal("old", File.ReadAllText(Path.Combine(host.Root, "f.txt")));
            }
        }
    }
}
