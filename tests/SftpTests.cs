/*
 * Runs an SFTP service end to end through an SSH.NET client against a ServiceHost and checks the
 * results on the host's disk. Each test builds its own host, optionally changing its settings
 * through a callback. Prepare seeds a fixed layout before logging in, so assertions can compare
 * against exactly f.txt and d. Run maps each permission flag to one client call, so the permission
 * and root-escape tests drive every operation through the same code.
 */
using System.IO;
using System.Linq;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using ValteMex.Sftp.Shared;
using Xunit;

namespace SftpService.Tests
{
    public class SftpTests
    {
        /// <summary>Puts f.txt ("old") and the folder d in the root and logs in.</summary>
        private static SftpClient Prepare(ServiceHost host, string folder = null)
        {
            // With no folder given, the host root is seeded; another folder seeds a directory
            // beside it, while the client still logs in to the host.
            folder = folder ?? host.Root;
            // CreateDirectory returns the folder, so it exists before f.txt is written; later
            // tests check for the "old" content.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "f.txt"), "old");
            Directory.CreateDirectory(Path.Combine(folder, "d"));
            return host.Sftp();
        }

        private static void Upload(SftpClient client, string path, string text)
        {
            client.UploadFile(new MemoryStream(Encoding.UTF8.GetBytes(text)), path);
        }

        /// <summary>
        /// The prefix goes before every source path: "" targets the root, and "../name/" targets a
        /// sibling folder. The rename destination stays unprefixed.
        /// </summary>
        private static void Run(SftpClient client, ServerAuthOps operation, string prefix)
        {
            switch (operation)
            {
                case ServerAuthOps.FileUpload: Upload(client, prefix + "new.txt", "new"); break;
                case ServerAuthOps.FileDownload: client.ReadAllText(prefix + "f.txt"); break;
                case ServerAuthOps.FileListing: client.ListDirectory(prefix + "d").ToList(); break;
                case ServerAuthOps.MakeDir: client.CreateDirectory(prefix + "new"); break;
                case ServerAuthOps.DeleteDir: client.DeleteDirectory(prefix + "d"); break;
                case ServerAuthOps.FileDelete: client.DeleteFile(prefix + "f.txt"); break;
                case ServerAuthOps.Rename: client.RenameFile(prefix + "f.txt", "g.txt"); break;
            }
        }

        [Fact]
        public void FileOperationsWorkInTheRootAndBelowIt()
        {
            using (var host = new ServiceHost())
            using (var client = Prepare(host))
            {
                Upload(client, "a.txt", "up");
                Assert.Equal("up", File.ReadAllText(Path.Combine(host.Root, "a.txt")));
                Assert.Equal("old", client.ReadAllText("/f.txt"));
                // Names starting with "." are dropped so that "." and ".." entries don't affect
                // the comparison. Sorting fixes the order.
                Assert.Equal(new[] { "a.txt", "d", "f.txt" }, client.ListDirectory("/").Select(f => f.Name).Where(n => !n.StartsWith(".")).OrderBy(n => n));
                client.CreateDirectory("d/e");
                client.RenameFile("a.txt", "d/e/b.txt");
                Assert.Equal("b.txt", client.ListDirectory("d/e").Single(f => !f.Name.StartsWith(".")).Name);
                // d/e still holds b.txt, so deleting it must fail; once b.txt is removed, the same
                // call succeeds.
                Assert.Throws<SftpException>(() => client.DeleteDirectory("d/e"));
                client.DeleteFile("d/e/b.txt");
                client.DeleteDirectory("d/e");
                Assert.False(Directory.Exists(Path.Combine(host.Root, "d", "e")));
                Assert.Throws<SftpPathNotFoundException>(() => client.ReadAllText("missing.txt"));
                // The earlier failures must not drop the session.
                Assert.True(client.IsConnected);
            }
        }

        [Theory]
        [InlineData(ServerAuthOps.FileUpload)]
        [InlineData(ServerAuthOps.FileDownload)]
        [InlineData(ServerAuthOps.FileListing)]
        [InlineData(ServerAuthOps.MakeDir)]
        [InlineData(ServerAuthOps.DeleteDir)]
        [InlineData(ServerAuthOps.FileDelete)]
        [InlineData(ServerAuthOps.Rename)]
        public void EachOperationIsRefusedWithoutItsFlag(ServerAuthOps operation)
        {
            // Clearing only this flag's bit leaves every other allowed operation as the host sets
            // it.
            using (var host = new ServiceHost(s => s.AllowedOps &= ~operation))
            using (var client = Prepare(host))
            {
                Assert.Throws<SftpPermissionDeniedException>(() => Run(client, operation, ""));
                // The unchanged root contents show the refused call left no side effect.
                Assert.Equal(new[] { "d", "f.txt" }, Directory.GetFileSystemEntries(host.Root).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void PathsThatLeaveTheRootAreRefused()
        {
            using (var host = new ServiceHost())
            {
                var outside = host.Root + "-outside";
                using (var client = Prepare(host, outside))
                {
                    foreach (var operation in new[] { ServerAuthOps.FileUpload, ServerAuthOps.FileDownload, ServerAuthOps.FileListing,
                        ServerAuthOps.MakeDir, ServerAuthOps.DeleteDir, ServerAuthOps.FileDelete, ServerAuthOps.Rename })
                        Assert.ThrowsAny<SshException>(() => Run(client, operation, "../" + Path.GetFileName(outside) + "/"));
                    File.WriteAllText(Path.Combine(host.Root, "f.txt"), "inside");
                    // A rename whose destination leaves the root is refused even when its source
                    // lies inside.
                    Assert.Throws<SftpPermissionDeniedException>(() => client.RenameFile("f.txt", "../f.txt"));
                }
                // The sibling folder's unchanged layout shows that no escaping call took effect;
                // it is then removed by hand because it lies outside the root.
                Assert.Equal(new[] { "d", "f.txt" }, Directory.GetFileSystemEntries(outside).Select(Path.GetFileName).OrderBy(n => n));
                Directory.Delete(outside, true);
            }
        }

        [Fact]
        public void UploadOntoAnExistingFileFollowsTheOverwriteRules()
        {
            using (var host = new ServiceHost(s => s.AllowFileOverwrite = false))
            using (var client = Prepare(host))
            {
                Assert.Throws<SftpPermissionDeniedException>(() => Upload(client, "f.txt", "new"));
                Assert.Equal("old", File.ReadAllText(Path.Combine(host.Root, "f.txt")));
            }
            using (var host = new ServiceHost(s => s.AutoRenameOnOverwrite = true))
            using (var client = Prepare(host))
            {
                Upload(client, "f.txt", "new");
                Assert.Equal("new", File.ReadAllText(Path.Combine(host.Root, "f.txt")));
                // The overwritten content survives in exactly one f_*.txt file, and Single fails
                // if there is none or more than one.
                Assert.Equal("old", File.ReadAllText(Directory.GetFiles(host.Root, "f_*.txt").Single()));
            }
        }
    }
}
