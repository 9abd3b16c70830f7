/*
 * Drives the plug-in's keel console command through Game, typing lines and checking the text each
 * subcommand returns or the objects it leaves in the scene. Status and next are checked against
 * values the test recomputes from Director. The depth, shader and material listings are checked
 * against fixed text or patterns, and probe against the discs it builds and then removes. The last
 * test adds a new Plugin component to a game that is already running and checks that it clears
 * dead character entries and health bars with no owner.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BelowTheKeel.Tests
{
    // The console jobs that look: each line typed into the game's console, as a player types it in the example.
    public class ConsoleTests
    {
        [Theory]
        [InlineData("2000 1500", "biome Ocean", "omens may come")]
        [InlineData("100 450", "Depth 30 m, biome Ocean", "no omens (land within 250 m)")]
        [InlineData("100 -50", "biome Meadows", "no omens (not the Ocean biome)")]
        public void StatusSaysWhetherOmensMayComeWhereTheShipIs(string at, string where, string verdict)
        {
            // The at string holds an x and a z separated by one space, passed after --at: 2000
            // 1500 is open ocean, 100 450 lies within 250 m of land and 100 -50 is in Meadows.
            using var game = new Game(null, "--at", at.Split(' ')[0], at.Split(' ')[1]);
            var lines = game.Type("keel status");
            Assert.Contains(where, lines[0]);
            Assert.EndsWith(verdict, lines[0]);
            // The second line shows the ship id in upper-case hex and no omen objects yet.
            Assert.Matches("^Ship id [0-9A-F]+, 0 omen object\\(s\\) showing$", lines[1]);
            // Nothing has been counted on a fresh load, and the fail-safe shows its default of 40
            // minutes.
            Assert.Equal("Open sea since its last omen: 0.0 min (fail-safe at 40)", lines[2]);
            Assert.Equal("Weather Clear, fog Exponential density 0.0080 (sight 438 m), night False", lines[3]);
            // With no subcommand the status is shown.
            Assert.Equal(lines, game.Type("keel"));
        }

        [Fact]
        public void NextListsTheNextThreeOmensThatTheDirectorWouldRoll()
        {
            using var game = new Game();
            var lines = game.Type("keel next");
            Assert.Equal(3, lines.Count);
            ulong id = Director.ShipId(Ship.GetLocalShip());
            // Counting starts at the slot after the one the clock is in.
            long slot = (long)(ZNet.instance.GetTimeSeconds() / Director.SlotSeconds) + 1;
            foreach (string line in lines)
            {
                while (!Director.Fires(id, slot, out _, out _)) slot++;
                Director.Fires(id, slot, out Omen omen, out _);
                // Minutes run from now to the start of the hit slot, and the post-increment moves
                // past that slot for the next line. Say SlotSeconds were 30 and the time 2400:
                // slot 81 would give (2430 - 2400) / 60 = 0.5 min.
                float minutes = (float)((slot++ * Director.SlotSeconds - ZNet.instance.GetTimeSeconds()) / 60d);
                Assert.Equal($"In {minutes:0.0} min: {omen.Name} (if the ship is in deep water then; night now: False)", line);
            }
        }

        [Fact]
        public void DepthsGivesTheSpreadOfTheOceanAndOfThePartAwayFromLand()
        {
            using var game = new Game();
            var lines = game.Type("keel depths");
            // Group 1 captures the number of ocean points sampled over the whole world.
            var all = System.Text.RegularExpressions.Regex.Match(lines[0], "^Ocean depth \\(every 200 m over the world\\): (\\d+) points, deepest 3\\d m; 10% 2\\d, half 3\\d, 90% 3\\d m$");
            var away = System.Text.RegularExpressions.Regex.Match(lines[1], "^Away from land \\(250 m\\): (\\d+) points");
            Assert.True(all.Success && away.Success, string.Join("\n", lines));
            // The island and the sea near it are left out of the second count.
            Assert.InRange(int.Parse(away.Groups[1].Value), 7000, int.Parse(all.Groups[1].Value) - 5);
            Assert.Equal("  at least 20 m deep: 100% of it", lines[2]);
            Assert.Equal("  at least 60 m deep: 0% of it", lines[8]);
            // Listing the depths leaves the depth setting at its default of 25.
            Assert.Equal(25f, Plugin.MinDepth.Value);
        }

        [Fact]
        public void ShadersListTheLoadedOnesWhoseNamesHoldTheWord()
        {
            using var game = new Game();
            // The word is matched without regard to case, so creat finds Custom/Creature and
            // nothing else.
            Assert.Equal(new[] { "Custom/Creature (ok, queue 2000)" }, game.Type("keel shaders creat"));
            // With no word every loaded shader is listed; Superset over sets only asks that these
            // four are among them, in any order.
            Assert.Superset(new[] { "Custom/Creature (ok, queue 2000)", "Custom/Piece (ok, queue 2000)", "Legacy Shaders/Diffuse (ok, queue 2000)",
                "Unlit/Color (ok, queue 2000)" }.ToHashSet(), game.Type("keel shaders").ToHashSet());
        }

        [Fact]
        public void MaterialListsEachRenderersMaterialsAndTheirProperties()
        {
            using var game = new Game();
            // Draugr has one renderer, Body, and each property follows on its own line indented by
            // two spaces; a texture slot with nothing in it shows as a dash.
            Assert.Equal(new[] { "Body: Creature_mat (Custom/Creature) keywords []", "  _Color = RGBA(0.400, 0.450, 0.400, 1.000)", "  _MainTex = -",
                "  _BumpMap = -", "  _EmissionColor = RGBA(0.200, 0.800, 0.600, 1.000)", "  _EmissionMap = -" }, game.Type("keel material Draugr"));
            Assert.Equal(new[] { "No such prefab." }, game.Type("keel material Nope"));
            // No name at all gets the same answer as an unknown one.
            Assert.Equal(new[] { "No such prefab." }, game.Type("keel material"));
        }

        [Fact]
        public void ProbeShowsTheDiscsUnderTheShipAndOffRemovesThem()
        {
            using var game = new Game();
            string said = game.Say("keel probe");
            Assert.StartsWith("Shaders Custom/Creature and Unlit/Color. A red disc 1 m above the water", said);
            GameObject probe = Game.Omens().Single();
            Assert.Equal("BelowTheKeel_Probe", probe.name);
            var discs = probe.GetComponentsInChildren<MeshRenderer>();
            // The probe is one root with 15 disc renderers under it, 8 of them on Unlit/Color.
            Assert.Equal(15, discs.Length);
            Assert.Equal(8, discs.Count(d => d.sharedMaterial.shader.name == "Unlit/Color"));
            // The first disc sits at 31 m, 1 m above the water, and the lowest one 45 m below the
            // root.
            Assert.Equal(31f, discs[0].transform.position.y, 3);
            Assert.Equal(-45f, discs.Min(d => d.transform.localPosition.y));
            // The discs carry no colliders.
            Assert.Empty(probe.GetComponentsInChildren<Collider>());
            Assert.Equal(new[] { "Probe removed." }, game.Type("keel probe off"));
            // Destroyed objects only go at the end of a frame, hence the short wait.
            game.Wait(0.1f);
            Assert.Empty(Game.Omens());
        }

        [Fact]
        public void AnUnknownSubcommandGivesTheUsage()
        {
            using var game = new Game();
            Assert.StartsWith("keel status | keel next | keel play <eye", game.Say("keel foo"));
            Assert.StartsWith("keel status | keel next | keel play <eye", game.Say("keel play nothing"));
        }

        [Fact]
        public void LoadingIntoARunningGameRemovesDeadCharactersAndStuckHealthBars()
        {
            using var game = new Game();
            // A Draugr is spawned and given a frame so EnemyHud builds its health bar.
            GameObject draugr = Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), null);
            game.Wait(0.1f);
            // m_huds is private and is reached by reflection; its single entry holds the bar in
            // m_gui.
            var huds = (System.Collections.IDictionary)AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance);
            GameObject bar = Traverse.Create(huds.Values.Cast<object>().Single()).Field("m_gui").GetValue<GameObject>();
            // This child sits under the hud root, but no hud entry owns it.
            var stray = new GameObject("Stray");
            stray.transform.SetParent(EnemyHud.instance.m_hudRoot.transform, false);
            // DestroyImmediate leaves the dead Draugr as a null entry in the character list.
            Object.DestroyImmediate(draugr);
            Assert.Contains(Character.GetAllCharacters(), c => c == null);

            // Adding Plugin to a new object loads it into the running game, and a frame later its
            // cleanup has run.
            new GameObject("Loader").AddComponent<Plugin>();
            game.Wait(0.1f);
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c == null);
            Assert.Empty(huds);
            // Unity's == reports destroyed objects as null, so both the bar and the stray child
            // have been destroyed.
            Assert.True(bar == null && stray == null);
            // Four children stay under the hud root.
            Assert.Equal(4, EnemyHud.instance.m_hudRoot.transform.childCount);
            Assert.Contains(" stuck health bar(s)", game.Log);
        }
    }
}
