/*
 * Drives the service through SSH.NET clients against a ServiceHost and checks logins and channel
 * requests by what the client sees and by the service's log lines. Each test builds its own host
 * and changes one setting through a lambda.
 */
using System;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

namespace SftpService.Tests
{
    public class LoginAndChannelTests
    {
        [Fact]
        public void UserListLoginSetsTheHomeFolderAndRefusesWrongPasswords()
        {
            using (var host = new ServiceHost())
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(host.Root, "home.txt"), "home");
                // Login "ALICE" works for user "alice" while password "Secret" fails, so the name
                // is expected to match without regard to case and the password with it.
                using (var client = host.Sftp("ALICE", "secret"))
                    Assert.Equal("home", client.ReadAllText("home.txt"));
                Assert.Throws<SshAuthenticationException>(() => host.Sftp("alice", "Secret"));
                Assert.Throws<SshAuthenticationException>(() => host.Sftp("bob", "secret"));
            }
        }

        [Fact]
        public void AnonymousLoginWhenAllowedAndNoLoginWithoutUsers()
        {
            using (var host = new ServiceHost(s => s.AllowAnonymousLogin = true))
                host.Sftp("guest", "anything").Dispose();
            // With the users list empty, even alice's valid login is refused and the reason is
            // logged.
            using (var host = new ServiceHost(s => s.Users.Clear()))
            {
                Assert.Throws<SshAuthenticationException>(() => host.Sftp());
                Assert.Contains(ServiceHost.Logs, l => l.Contains("due to not configured users list"));
            }
        }

        [Fact]
        public void ChannelsFollowTheSettingsAndASessionCarriesOne()
        {
            using (var host = new ServiceHost(s => s.AllowSftp = false))
            {
                Assert.Throws<SshException>(() => host.Sftp());
                // SshCommand waits on a refused channel, so the service's log tells what was started.
                using (var client = new SshClient("127.0.0.1", host.Settings.Port, "alice", "secret"))
                {
                    client.Connect();
                    client.CreateCommand("ls").BeginExecute();
                    client.CreateCommand("scp -f a.txt").BeginExecute();
                    client.CreateCommand("scp -f b.txt").BeginExecute();
                }
                // Logs holds whole messages, so Contains and DoesNotContain compare whole lines.
                // "ls" got index 1 and was refused, and no line without the action shows it
                // starting. The first SCP got index 2 and started; the second, index 3, did not.
                Assert.Contains("127.0.0.1 alice 1 Other ls RefuseOperation", ServiceHost.Logs);
                Assert.DoesNotContain("127.0.0.1 alice 1 Other ls", ServiceHost.Logs);
                Assert.Contains("127.0.0.1 alice 2 Scp a.txt", ServiceHost.Logs);
                Assert.DoesNotContain("127.0.0.1 alice 3 Scp b.txt", ServiceHost.Logs);
            }
            using (var host = new ServiceHost(s => s.AllowScp = false))
                Assert.Throws<SshException>(() => host.Scp().Download("a.txt", new System.IO.MemoryStream()));
        }
    }
}
