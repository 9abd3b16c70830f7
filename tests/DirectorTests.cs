/*
 * Checks when Director rolls omens by itself. Each roll depends only on Director.Fires for a ship
 * and slot, and nothing plays in the slot the game loads in or near land. A fail-safe is counted
 * on the ship's ZDO, hits closer than the minimum gap are suppressed, and night raises the chance.
 * Configs are written before loading so that rolls hit often or the fail-safe comes quickly.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BelowTheKeel.Tests
{
    // Omens by themselves: Director.Update rolls once per ship per 30 s slot, out on open deep water.
    public class DirectorTests
    {
        const string Often = "[1 - When]\nMinutes between omens = 2\nLeast minutes apart = 1\n";
        /// <summary>
        /// With 120 minutes between omens, rolls rarely hit, so the 2-minute fail-safe is what
        /// plays.
        /// </summary>
        const string FailSafe = "[1 - When]\nMinutes between omens = 120\nLeast minutes apart = 1\nFail-safe minutes = 2\n";

        static ulong Id => Director.ShipId(Ship.GetLocalShip());
        /// <summary>
        /// Each omen played writes a line starting Omen: to the log.
        /// </summary>
        static string[] Played(Game game) => Regex.Matches(game.Log, "Omen: .*").Select(m => m.Value).ToArray();

        [Fact]
        public void OmensComeByTheirRollsButNotInTheFirstSlotAfterLoading()
        {
            using var game = new Game(Often);
            long slot = 81;
            while (!Director.Fires(Id, slot, out _, out _)) slot++;
            // Loaded in a slot that rolls a hit: it is only recorded.
            ZNet.instance.m_netTime = slot * Director.SlotSeconds + 1;
            game.Wait(28f);
            Assert.Empty(Played(game));
            game.Wait(600f);
            // The expected list recomputes the hits in the next 20 slots and passes each omen
            // through Playable, since an omen that cannot play is swapped for another.
            var expected = Enumerable.Range(1, 20).Select(i => slot + i).Where(s => Director.Fires(Id, s, out _, out _))
                .Select(s => { Director.Fires(Id, s, out Omen o, out _); return "Omen: " + Director.Playable(o, Ship.GetLocalShip()).Name; });
            Assert.Equal(expected, Played(game));
            // Guards against passing with no hits at all.
            Assert.NotEmpty(expected);
        }

        [Fact]
        public void NoOmensNearLand()
        {
            // Speed 0 keeps the ship where it starts, near land.
            using var game = new Game(Often, "--at", "100", "450", "--speed", "0");
            game.Wait(600f);
            Assert.Empty(Played(game));
            Assert.Equal(0f, Director.OpenSeaSeconds(Ship.GetLocalShip()));
        }

        [Fact]
        public void TheFailSafePlaysOneAfterItsMinutesOfOpenSeaCountedOnTheShipsZdo()
        {
            using var game = new Game(FailSafe);
            game.Wait(100f);
            Assert.Empty(Played(game));
            float counted = Ship.GetLocalShip().GetComponent<ZNetView>().GetZDO().GetFloat(Director.OpenSeaKey);
            // The open-sea time is read straight from the ship's ZDO under Director.OpenSeaKey.
            Assert.Equal(90f, counted);
            game.Wait(60f);
            Assert.Single(Played(game));
            // After 160 s, past the 2 minutes, exactly one omen has played, marked as the
            // fail-safe, and the counter is back at 0.
            Assert.EndsWith(" (fail-safe)", Played(game)[0]);
            Assert.Equal(0f, Director.OpenSeaSeconds(Ship.GetLocalShip()));
        }

        [Fact]
        public void WithOmensOffTheFailSafeStillCountsButShowsNothing()
        {
            using var game = new Game(FailSafe + "[2 - Omens]\nEnabled = false\n");
            game.Wait(160f);
            Assert.Empty(Played(game));
            Assert.Empty(Game.Omens());
            // The counter is reset all the same, so the fail-safe still fired, only without
            // showing anything.
            Assert.Equal(0f, Director.OpenSeaSeconds(Ship.GetLocalShip()));
        }

        [Fact]
        public void AnEarlierHitInsideTheQuietWindowSuppressesALaterOne()
        {
            using var game = new Game(Often);
            long s = 0;
            while (!(Director.Fires(Id, s, out _, out _) && Director.Fires(Id, s + 3, out _, out _))) s++;
            // Widening the gap to 1.5 minutes puts s + 3 inside the quiet window after the hit at
            // s.
            Plugin.MinutesApart.Value = 1.5f;
            Assert.False(Director.Fires(Id, s + 3, out Omen none, out _));
            // A suppressed roll gives out no omen.
            Assert.Null(none);
        }

        [Fact]
        public void AnOmenThatCannotPlayGivesWayToTheNextOne()
        {
            using var game = new Game();
            Ship ship = Ship.GetLocalShip();
            // At the load time the half-boat cannot play and ransnet takes its place, while the
            // eye plays as asked.
            Assert.Equal("ransnet", Director.Playable(Omens.Find("halfboat"), ship).Name);
            Assert.Equal("eye", Director.Playable(Omens.Find("eye"), ship).Name);
            ZNet.instance.m_netTime = 3700;
            // At time 3700 the half-boat plays as itself.
            Assert.Equal("halfboat", Director.Playable(Omens.Find("halfboat"), ship).Name);
        }

        [Fact]
        public void NightMultipliesTheChanceOfAHit()
        {
            using var game = new Game("[1 - When]\nLeast minutes apart = 1\n");
            // Sets the clock before each roll, since Fires depends on it.
            bool Fires(long slot, double time) { ZNet.instance.m_netTime = time; return Director.Fires(Id, slot, out _, out _); }
            long s = 0;
            while (Fires(s, 2400) || !Fires(s, 3700)) s++;
            Plugin.NightFactor.Value = 1f;
            Assert.False(Fires(s, 3700));
        }
    }
}
