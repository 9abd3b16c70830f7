/*
 * Runs the example host as two real processes, a dedicated server and a joining player, each with
 * its own config root, and reads what the player's console prints. The server's settings differ
 * from the player's in the fail-safe, the gap between omens and whether the eye is on. The player
 * must switch to the server's timing, space its next omens by the server's gap, and leave its own
 * config file as it was.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace BelowTheKeel.Tests
{
    // Server settings: two example processes on this machine, a dedicated server and a player who joins it.
    public class ServerTests
    {
        static Process Example(params string[] args)
        {
            // Input and output are redirected so the test can type commands and read the replies.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Example.Host).Assembly.Location);
            foreach (string a in args) start.ArgumentList.Add(a);
            return Process.Start(start);
        }

        /// <summary>
        /// Writes cfg into the config file of a new temp root, where the plug-in reads it.
        /// </summary>
        static string Root(string cfg)
        {
            string root = Path.Combine(Path.GetTempPath(), "keel-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", Plugin.Guid + ".cfg"), cfg);
            return root;
        }

        [Fact]
        public void APlayerWhoJoinsUsesTheServersWhenSettingsAndKeepsItsOwnFile()
        {
            // Binding to port 0 has the system pick a free port, which is read and then released.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            string serverRoot = Root("[1 - When]\nFail-safe minutes = 90\nMinutes between omens = 120\nLeast minutes apart = 60\n[2 - Omens]\nThe Eye = false\n");
            string playerRoot = Root("[1 - When]\nFail-safe minutes = 40\n[2 - Omens]\nThe Eye = true\n");
            using Process server = Example("--server", port, "--root", serverRoot);
            // The server's first line ends with loaded once it is up, so the player starts only
            // after that.
            Assert.EndsWith("loaded", server.StandardOutput.ReadLine());

            using Process player = Example("--connect", port, "--root", playerRoot);
            // The player waits 2 s, then types status and next; closing its input ends its
            // session.
            player.StandardInput.Write("wait 2\nkeel status\nkeel next\n");
            player.StandardInput.Close();
            string said = player.StandardOutput.ReadToEnd();
            player.WaitForExit();
            // Closing the server's input lets it exit.
            server.StandardInput.Close();
            server.WaitForExit();

            Assert.Contains("Using the server's settings", said);
            Assert.Contains("(fail-safe at 90)", said);
            // Omens at least the server's 60 minutes apart, where the player's own file says 6.
            float[] next = Regex.Matches(said, "In ([0-9.]+) min").Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(3, next.Length);
            Assert.All(next.Zip(next.Skip(1)), pair => Assert.True(pair.Second - pair.First >= 60f));
            // The player's file still holds its own values, along with the default 6 minutes
            // written for the setting it lacked.
            string[] kept = File.ReadAllLines(Path.Combine(playerRoot, "config", Plugin.Guid + ".cfg"));
            Assert.Contains("Fail-safe minutes = 40", kept);
            Assert.Contains("Least minutes apart = 6", kept);
            Assert.Contains("The Eye = true", kept);
            Directory.Delete(serverRoot, true);
            Directory.Delete(playerRoot, true);
        }
    }
}
