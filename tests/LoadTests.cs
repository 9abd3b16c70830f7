/*
 * Loads the plug-in once to check that it writes every default to its config file, then edits that
 * file. A second load must read the edit back, and quitting must remove the keel command and every
 * omen object.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BelowTheKeel.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadWritesEveryDefaultReadsEditsBackAndUnloadLeavesNothing()
        {
            string root;
            using (var game = new Game())
            {
                root = game.Root;
                // Only setting lines hold " = ", so comments and section headers drop out; the
                // order is the file's own.
                string[] values = File.ReadAllLines(game.ConfigPath).Where(l => l.Contains(" = ")).ToArray();
                Assert.Equal(new[] { "Minutes between omens = 20", "Least minutes apart = 6", "Least water depth = 25",
                    "Least distance from land = 250", "More often at night = 2", "Fail-safe minutes = 40", "Enabled = true",
                    "The Eye = true", "The Pacer = true", "The Half-Boat = true", "Rans Net = true" }, values);
                // The file is edited while the first host still runs, and that host then quits so
                // the next one loads afresh.
                File.WriteAllText(game.ConfigPath, File.ReadAllText(game.ConfigPath).Replace("Fail-safe minutes = 40", "Fail-safe minutes = 90"));
                game.Host.Quit();

                // The next load reads the edit back; the console has keel again.
                var again = new Example.Host("--root", root);
                Assert.Equal(90f, Plugin.FailSafeMinutes.Value);
                Assert.Contains("fail-safe at 90", string.Join("\n", again.Type("keel status")));
                again.Type("keel play pacer");
                again.Type("keel probe");
                Assert.NotEmpty(Game.Omens());
                again.Quit();
                // After quitting, keel gives no output at all.
                Assert.Empty(again.Type("keel status"));
                Assert.Empty(Game.Omens());
            }
        }
    }
}
