/*
 * Checks the service as a whole, mostly by running a ServiceHost and judging by client
 * connections, files on disk and the captured log lines. The binding test calls Listener's private
 * static helpers by reflection instead. The reload tests sleep past the service's reload wait, so
 * each takes more than ten seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using log4net.Core;
using ValteMex.Sftp.Service;
using ValteMex.Sftp.Shared;
using Xunit;

namespace SftpService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The host key file beside the test assembly, which is expected to exist once the service
        /// has started.
        /// </summary>
        private static readonly string KeyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sftp.rsa");

        [Fact]
        public void StartBindsLoopbackAndStopEndsEveryServer()
        {
            // The host is not in a using block, because BoundAddresses is read again after Dispose
            // to see that every server is gone.
            var host = new ServiceHost();
            Assert.Contains(IPAddress.Loopback, host.Service.BoundAddresses);
            Assert.True(File.Exists(KeyFile));
            using (var client = host.Sftp())
                Assert.True(client.IsConnected);
            host.Dispose();
            Assert.Empty(host.Service.BoundAddresses);
            Assert.ThrowsAny<Exception>(() => host.Sftp());
        }

        [Fact]
        public void BrokenSettingsFailTheStartAndMissingSettingsGiveDefaults()
        {
            var host = new ServiceHost(start: false);
            // A cut-off file with Port "x" makes OnStart fail with FormatException, which Call
            // rethrows unwrapped.
            File.WriteAllText(SftpConstants.GetFullPathToSettings(), "<SftpServerSettings><Port>x");
            Assert.Throws<FormatException>(() => host.Call("OnStart", new object[] { new string[0] }));
            File.Delete(SftpConstants.GetFullPathToSettings());
            // With no settings file, ReadSettings gives the defaults: port 22, the IPv4 wildcard
            // subnet, SFTP, SCP and overwriting on, and no users.
            var defaults = SftpServerSettings.ReadSettings();
            Assert.Equal(22, defaults.Port);
            Assert.Equal(new[] { "0.0.0.0" }, defaults.Subnets);
            Assert.True(defaults.AllowSftp && defaults.AllowScp && defaults.AllowFileOverwrite);
            Assert.Empty(defaults.Users);
        }

        [Fact]
        public void ConsoleRunStartsAndStopsOnAKey()
        {
            var host = new ServiceHost(start: false);
            // Console.ReadKey answers at once when no console is attached, as here.
            host.Service.RunAsConsoleApp(new string[0]);
            var logs = ServiceHost.Logs.ToList();
            // "Started" must come before "Stopped service." in the captured log. If both lines are
            // missing, both indexes are -1 and the comparison fails.
            Assert.True(logs.FindIndex(l => l.EndsWith("Started")) < logs.FindIndex(l => l.EndsWith("Stopped service.")));
        }

        [Fact]
        public void InstallerRegistersTheNameTheServiceRunsUnder()
        {
            var installer = new SftpServiceInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new ValteMex.Sftp.Service.SftpService().ServiceName, installer.ServiceName);
            Assert.Equal(SftpConstants.SERVER_NAME, installer.ServiceName);
        }

        [Fact]
        public void StartLogsSettingsProtectionFailureAndFipsMode()
        {
            using (new ServiceHost())
            {
                // Mono has no Windows access lists: the failure is logged and the start goes on.
                Assert.Contains(ServiceHost.Logs, l => l.StartsWith("Can't set the access list of the settings file"));
                // The expected start line depends on whether the FIPS restriction is on in this
                // process.
                Assert.Contains("Service None " + (FIPSHelper.FIPSRestrictionEnabled ? "Started in FIPS compliant mode (only SSH2 is allowed)." : "Started"), ServiceHost.Logs);
            }
        }

        [Fact]
        public void DebugLoggingReportsEachServerAndWritesItsTrace()
        {
            string debugFile;
            using (var host = new ServiceHost(logLevel: Level.Debug))
            {
                var details = ServiceHost.Logs.First(l => l.StartsWith("WOD details:"));
                Assert.Contains("BindIP: 127.0.0.1", details);
                Assert.Contains("Port: " + host.Settings.Port, details);
                // The service names its trace file in the WOD details line, and after one SFTP
                // login that file must not be empty.
                debugFile = Regex.Match(details, @"DebugFile: (\S+)").Groups[1].Value;
                host.Sftp().Dispose();
            }
            Assert.NotEqual(0, new FileInfo(debugFile).Length);
            // Each server the host ran logs its own details line and trace file, so every file
            // named in the log is deleted.
            foreach (Match file in Regex.Matches(string.Join("\n", ServiceHost.Logs), @"DebugFile: (\S+)"))
                File.Delete(file.Groups[1].Value);
        }

        [Fact]
        public void BindingAddressesComeFromSubnets()
        {
            var listener = typeof(Listener);
            Func<string[], List<IPAddress>> bind = nets => ((IEnumerable<IPAddress>)listener
                .GetMethod("GetBindingAddresses", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { nets })).ToList();
            Func<string, string, int, bool> belongs = (address, net, cidr) => (bool)listener
                .GetMethod("BelongsToSubnet", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { IPAddress.Parse(address), IPAddress.Parse(net), cidr });
            var convert = (Dictionary<IPAddress, int>)listener.GetMethod("ConvertNets", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { "10.1.2.3/8", " fd00::1 ", "bad", "", "1.2.3.4/x", "10.1.2.3/40" } });

            Assert.Equal(new[] { IPAddress.Any, IPAddress.IPv6Any }, bind(new[] { "127.0.0.1", "::" }));
            Assert.Equal(new[] { IPAddress.Loopback, IPAddress.IPv6Loopback }, bind(new[] { "203.0.113.0/24" }));
            Assert.Equal(new Dictionary<IPAddress, int> { [IPAddress.Parse("10.1.2.3")] = 32, [IPAddress.Parse("fd00::1")] = 128 }, convert);
            Assert.True(belongs("10.9.9.9", "10.0.0.0", 8));
            Assert.False(belongs("11.0.0.1", "10.0.0.0", 8));
            Assert.True(belongs("fd00::2", "fd00::", 64));
            // fd00:0:0:1::2 differs from fd00:: in the fourth 16-bit group, bits 48 to 63, so it
            // lies outside the /64 but inside the /48.
            Assert.False(belongs("fd00:0:0:1::2", "fd00::", 64));
            Assert.True(belongs("fd00:0:0:1::2", "fd00::", 48));
            // An IPv6 address is expected not to match an IPv4 network, even with a short prefix.
            Assert.False(belongs("fd00::2", "10.0.0.0", 8));
        }

        [Fact]
        public void SettingsReloadTakesEffectAndABadEditKeepsTheOldSettings()
        {
            using (var host = new ServiceHost())
            {
                host.Settings.AllowAnonymousLogin = true;
                ServiceHost.WriteSettings(host.Settings);
                // The sleep outlasts the service's 10-second reload wait, after which anonymous
                // login must work without a restart.
                Thread.Sleep(12000);
                host.Sftp("guest", "any").Dispose();
                File.WriteAllText(SftpConstants.GetFullPathToSettings(), "<SftpServerSettings><Port>x");
                Thread.Sleep(12000);
                Assert.Contains(ServiceHost.Logs, l => l.Contains("Settings changes ignored; error parsing settings"));
                // After the broken edit is logged and ignored, the earlier reloaded settings still
                // hold, so guest can still log in.
                host.Sftp("guest", "any").Dispose();
            }
        }

        [Fact]
        public void DeletedHostKeyIsGeneratedAgainAndServersRestart()
        {
            using (var host = new ServiceHost())
            {
                var keys = new List<string>();
                var lengths = new List<int>();
                for (var i = 0; i < 2; i++)
                {
                    using (var client = new Renci.SshNet.SftpClient("127.0.0.1", host.Settings.Port, "alice", "secret"))
                    {
                        client.HostKeyReceived += (sender, e) => { keys.Add(e.FingerPrintSHA256); lengths.Add(e.KeyLength); };
                        client.Connect();
                    }
                    if (i == 0)
                    {
                        File.Delete(KeyFile);
                        // The reload waits 10 s, then a 2048-bit key takes up to a few seconds to generate.
                        Thread.Sleep(16000);
                        Assert.True(File.Exists(KeyFile));
                    }
                }
                // The regenerated key shows a different SHA-256 fingerprint on the second
                // connection and is 2048 bits long.
                Assert.NotEqual(keys[0], keys[1]);
                Assert.Equal(2048, lengths[1]);
            }
        }
    }
}
