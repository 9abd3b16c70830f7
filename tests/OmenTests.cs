/*
 * Plays each omen and pose from the console, then waits game time to check where its parts are,
 * what materials, lights and ropes it carries, and when it is gone. Omens are found through
 * Game.Omens and their parts by name through Part, measured against the local ship's position.
 * Static options such as PacerOmen.Glow and RansNetOmen.Side are checked to read 1 and 0 after
 * runs with their own options. The last test renders pictures with keel plate and checks the
 * files, and that the scene's fog and layers are put back.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BelowTheKeel.Tests
{
    // The omens played from the console, each through to its end in the stand-in world.
    public class OmenTests
    {
        /// <summary>
        /// Exactly one top-level omen must have the root name; inside it the first transform with
        /// the part name is taken, inactive ones included.
        /// </summary>
        static Transform Part(string root, string name) =>
            Game.Omens().Single(g => g.name == root).GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        static Vector3 ShipAt => Ship.GetLocalShip().transform.position;

        [Fact]
        public void TheEyeRisesOpensTurnsToThePlayerAndSinksIn26Seconds()
        {
            using var game = new Game();
            Assert.Equal(new[] { "Playing eye" }, game.Type("keel play eye"));
            game.Wait(0.1f);
            // The eyeball's height 0.1 s in is the low point the rise is measured from.
            Transform ball = Part("BelowTheKeel_Eye", "Eyeball"), lid = Part("BelowTheKeel_Eye", "LidA");
            float low = ball.position.y;
            Assert.Equal(313f, lid.localRotation.eulerAngles.x, 0);
            Assert.Equal("BelowTheKeel_EyeFire", ball.GetComponent<MeshRenderer>().sharedMaterial.name);
            // The eye comes up 20.6 to 27.1 m to one side of the ship, either side.
            Assert.InRange(Mathf.Abs(ball.position.x - ShipAt.x), 20.6f, 27.1f);
            game.Wait(10f);
            // Ten seconds in, the ball sits between 30 - 6.75 - 18 = 5.25 and 30 - 6.25 - 18 =
            // 5.75 m.
            Assert.InRange(ball.position.y, 30f - 6.75f - 18f, 30f - 6.25f - 18f);
            Assert.Equal(62f, lid.localRotation.eulerAngles.x, 0);
            // By then it has turned between 1 and 35 degrees from its rest rotation.
            Assert.InRange(Quaternion.Angle(Quaternion.identity, ball.localRotation), 1f, 35f);
            game.Wait(13f);
            Assert.True(ball.position.y < low + 40f);
            game.Wait(4f);
            // It is gone 27 s after playing.
            Assert.Empty(Game.Omens());
        }

        [Fact]
        public void TheEyesFormsWidthsDepthsAndHeldAges()
        {
            using var game = new Game();
            game.Type("keel play eye classic");
            // The classic form keeps the plain material name, without Fire.
            Assert.Equal("BelowTheKeel_Eye", Part("BelowTheKeel_Eye", "Eyeball").GetComponent<MeshRenderer>().sharedMaterial.name);
            // Waiting 27 s clears the first eye before the next one plays.
            game.Wait(27f);
            Assert.Equal(new[] { "Playing eye, 24 m across, top -3 m down" }, game.Type("keel play eye 24 -3"));
            game.Wait(10f);
            Assert.Equal(new Vector3(200f, 60f, 140f), Part("BelowTheKeel_Eye", "Hide").localScale);
            // 24 across gives a 12 m radius, and top -3 m down puts the top at 33 with the water
            // at 30, so the eyeball's centre ends at 33 - 12 = 21.
            Assert.Equal(33f - 12f, Part("BelowTheKeel_Eye", "Eyeball").position.y, 2);
            game.Wait(17f);
            // at 10 holds the eye as it stands 10 s in, for a minute.
            Assert.Equal(new[] { "Eye held at 10 s for a minute" }, game.Type("keel play eye at 10"));
            game.Wait(30f);
            // 30 s later it still has the 10 s height checked in the first test.
            Assert.InRange(Part("BelowTheKeel_Eye", "Eyeball").position.y, 30f - 6.75f - 18f, 30f - 6.25f - 18f);
            game.Wait(31f);
            // 61 s after the hold began it has gone.
            Assert.Empty(Game.Omens());
            Assert.Equal(new[] { "The eye, lifted above the water beside the ship for a minute" }, game.Type("keel play eye show"));
            game.Wait(1f);
            Transform shown = Part("BelowTheKeel_Eye", "Eyeball");
            Assert.Equal(33f, shown.position.y, 2);
            // show lifts it to 33 m, 69 m out from the ship.
            Assert.Equal(69f, Mathf.Abs(shown.position.x - ShipAt.x), 1);
        }

        [Fact]
        public void ThePacerIsRebuiltBesideTheShipEachFrameFor45To60Seconds()
        {
            using var game = new Game();
            game.Type("keel play pacer");
            GameObject pacer = Game.Omens().Single();
            Mesh mesh = pacer.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] before = mesh.vertices;
            // The mesh has 91 × 15 = 1365 vertices.
            Assert.Equal(91 * 15, before.Length);
            game.Wait(20f);
            // The vertices are rewritten while it plays, so a sample vertex has changed 20 s on.
            Assert.NotEqual(before[500], mesh.vertices[500]);
            // It keeps pace with the ship: x within 5 m of it, level with it in z, and 21.6 to
            // 23.9 m high.
            Assert.InRange(pacer.transform.position.x - ShipAt.x, -5f, 5f);
            Assert.InRange(pacer.transform.position.y, 30f - 8.4f, 30f - 6.1f);
            Assert.Equal(ShipAt.z, pacer.transform.position.z, 3);
            game.Wait(24f);
            // Still there at 44 s and gone by 62 s, which brackets its 45 to 60 s life.
            Assert.NotEmpty(Game.Omens());
            game.Wait(18f);
            Assert.Empty(Game.Omens());

            Assert.Equal(new[] { "Playing pacer 26 m to the side, its middle -5 m down" }, game.Type("keel play pacer 26 -5 glow 2"));
            game.Wait(10f);
            pacer = Game.Omens().Single();
            Assert.Equal(26f, pacer.transform.position.x - ShipAt.x, 1);
            // With the water at 30, -5 m down puts the middle near 35.
            Assert.InRange(pacer.transform.position.y, 34.5f, 35.5f);
            Material glow = pacer.GetComponent<MeshRenderer>().sharedMaterial;
            // With glow 2 the emission's green is 0.4.
            Assert.Equal(0.4f, glow.GetColor("_EmissionColor").g, 3);
            // The static Glow still reads 1 while this pacer plays with glow 2.
            Assert.Equal(1f, PacerOmen.Glow);
        }

        [Fact]
        public void TheHalfBoatIsBuiltFromTheWreckWithTheDrownedRowerAndPasses()
        {
            using var game = new Game();
            Assert.Equal(new[] { "Playing halfboat" }, game.Type("keel play halfboat"));
            // The log names the wreck it was built from and reports no missing bones for the
            // rower.
            Assert.Contains("Half-boat: wreck", game.Log);
            Assert.DoesNotContain("missing bones", game.Log);
            var names = Game.Omens().Single().GetComponentsInChildren<Transform>().Select(t => t.name).ToList();
            Assert.Contains("BelowTheKeel_shipwreck_karve_stern", names);
            Assert.Contains("BelowTheKeel_shipwreck_karve_sternpost", names);
            Assert.Contains("BelowTheKeel_Draugr", names);
            // Two oars, and every renderer of the rower uses the drowned material.
            Assert.Equal(2, names.Count(n => n == "Oar"));
            Assert.All(Part("BelowTheKeel_HalfBoat", "BelowTheKeel_Draugr").GetComponentsInChildren<Renderer>(),
                r => Assert.Equal("BelowTheKeel_Drowned_Creature_mat", r.sharedMaterial.name));
            // The offset along z from the ship when the half-boat appears.
            float along = Game.Omens().Single().transform.position.z - ShipAt.z;
            game.Wait(30f);
            // After 30 s it has fallen more than 100 m further back in z.
            Assert.True(Game.Omens().Single().transform.position.z - ShipAt.z < along - 100f);
            game.Wait(120f);
            // Gone within 150 s.
            Assert.Empty(Game.Omens());

            string said = game.Say("keel play halfboat near 12");
            // near 12 holds it 12 m to starboard for a minute instead of letting it pass, and the
            // message carries the ship's position, 2000.0 in x.
            Assert.StartsWith("Half-boat holding 12 m to starboard for a minute; ship at 2000.0", said);
            game.Wait(10f);
            Assert.Equal(12f, Game.Omens().Single().transform.position.x - ShipAt.x, 1);
            game.Wait(52f);
            // Gone 62 s later.
            Assert.Empty(Game.Omens());
        }

        [Fact]
        public void RansNetHangsSixToNineDrownedWithRopesAndLightsUntilTheShipLeavesThem()
        {
            using var game = new Game();
            Assert.Equal(new[] { "Playing ransnet -10 m to the side" }, game.Type("keel play ransnet side -10"));
            GameObject net = Game.Omens().Single();
            int drowned = net.GetComponentsInChildren<Transform>().Count(t => t.name == "Drowned");
            // Between 6 and 9 drowned, each with one light and one rope.
            Assert.InRange(drowned, 6, 9);
            Assert.Equal(drowned, net.GetComponentsInChildren<Light>().Length);
            Assert.Equal(drowned, net.GetComponentsInChildren<Transform>().Count(t => t.name == "Rope"));
            // side -10 puts the net at the ship's x minus 10.
            Assert.Equal(ShipAt.x - 10f, net.transform.position.x, 1);
            game.Wait(15f);
            Assert.Contains("Ran's Net: eyes open at 11.0 s", game.Log);
            // The log shows the eyes opening at 11 s, and the lights then shine above intensity 6.
            Assert.True(net.GetComponentsInChildren<Light>()[0].intensity > 6f);
            // Each rope is tied on between a body's toes and hangs down from there.
            Transform[] toes = net.GetComponentsInChildren<Transform>().Where(t => t.name == "LeftFoot_end").ToArray();
            // A rope's top end is its centre plus half its world height along its up axis, and
            // each one must lie within 0.3 m of some LeftFoot_end.
            Assert.All(net.GetComponentsInChildren<Transform>().Where(t => t.name == "Rope"),
                rope => Assert.Contains(toes, toe => Vector3.Distance(toe.position, rope.position + rope.rotation * Vector3.up * rope.lossyScale.y / 2f) < 0.3f));
            game.Wait(20f);
            Assert.Contains("Ran's Net: left behind at", game.Log);
            // By 35 s the ship has left it behind and every light is off.
            Assert.All(net.GetComponentsInChildren<Light>(), l => Assert.Equal(0f, l.intensity));
            game.Wait(12f);
            Assert.Empty(Game.Omens());
            // Gone by 47 s, and the static side is back at 0.
            Assert.Equal(0f, RansNetOmen.Side);
        }

        [Fact]
        public void PoseHoldsOneDrownedAboveTheWaterToStarboardForAMinute()
        {
            using var game = new Game();
            Vector3 ship = ShipAt;
            // The reply puts the feet 7 m to starboard at the ship's x + 7, 32.5 m high, facing
            // yaw 90.
            Assert.Equal(new[] { $"One of Ran's drowned, above the water 7 m to starboard, for a minute (eyes open 11 s in): feet at {ship.x + 7f:0.0} 32.5 {ship.z:0.0}, facing yaw 90 until its eyes open" },
                game.Type("keel pose"));
            Transform drowned = Part("BelowTheKeel_RansNetPose", "Drowned");
            game.Wait(9f);
            // Nine seconds in, before the eyes open at 11 s, the Drowned transform stands at about
            // 32.5 m.
            Assert.Equal(32.5f, drowned.position.y, 0);
            game.Wait(53f);
            // Gone after 62 s.
            Assert.Empty(Game.Omens());
        }

        [Fact]
        public void HandsRestOnTheRailForAMinuteWhileThePlayerIsHidden()
        {
            using var game = new Game();
            Renderer body = Player.m_localPlayer.GetComponentInChildren<Renderer>();
            Assert.Matches("^Hands on the rail for a minute. Camera at the eyes: view here -?\\d\\.\\d\\d 1\\.\\d\\d 0\\.\\d\\d 0 <pitch>$", game.Say("keel hands"));
            // The player's renderer is switched off as soon as the command runs.
            Assert.False(body.enabled);
            game.Wait(1f);
            Transform hand = Part("BelowTheKeel_Hands", "RightHand");
            // A second later the right hand rests at about 31.67 m, 1.54 m out in x from the
            // ship's centre.
            Assert.Equal(31.6f + 0.07f, hand.position.y, 1);
            Assert.Equal(1.54f, hand.position.x - ShipAt.x, 1);
            // A second pose takes the first one's place, and the player stays hidden.
            game.Type("keel hands 0.2 -0.2 marks");
            game.Wait(1f);
            Assert.False(body.enabled);
            // The elbow bends out to the arm's own side and down, off the line from the shoulder to the wrist.
            hand = Part("BelowTheKeel_Hands", "RightHand");
            Transform shoulder = Part("BelowTheKeel_Hands", "RightArm"), elbow = Part("BelowTheKeel_Hands", "RightForeArm");
            Vector3 line = (hand.position - shoulder.position).normalized, bend = elbow.position - shoulder.position;
            // off is the part of shoulder-to-elbow at right angles to shoulder-to-hand; it must
            // point down and more than 0.1 m to the player's right.
            Vector3 off = bend - line * Vector3.Dot(bend, line);
            Assert.True(off.y < 0f && Vector3.Dot(off, Player.m_localPlayer.transform.right) > 0.1f);
            Assert.Equal(2, Game.Omens().Single().GetComponentsInChildren<Transform>().Count(t => t.name == "Sphere"));
            game.Wait(60f);
            // Once the second pose's minute is over, the body shows again and the hands are gone.
            Assert.True(body.enabled);
            Assert.Empty(Game.Omens());
        }

        [Fact]
        public void PlateSavesPicturesOfTheSizeAskedAndPutsFogAndLayersBack()
        {
            using var game = new Game();
            string shots = Path.Combine(game.Root, "claude", "shots");
            // The last argument, 16, is the picture's size in pixels.
            Assert.Equal(new[] { "Plate: " + Path.Combine(shots, "plate_p.png") }, game.Type("keel plate p 0 1.6 0 0 0 60 16"));
            byte[] png = File.ReadAllBytes(Path.Combine(shots, "plate_p.png"));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // A PNG begins with its signature, and bytes 16 to 23 are the IHDR width and height,
            // here 16 by 16.
            Assert.Equal(new byte[] { 0, 0, 0, 16, 0, 0, 0, 16 }, png.Skip(16).Take(8));

            Assert.Equal(new[] { $"Plate (cut, 4 parts of the ship and what's on it): {Path.Combine(shots, "plate_c_black.png")} and {Path.Combine(shots, "plate_c_white.png")}" },
                game.Type("keel plate c 0 1.6 0 0 0 60 8 cut"));
            // cut saves a black and a white picture of the chosen parts, and the two differ.
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(shots, "plate_c_black.png")), File.ReadAllBytes(Path.Combine(shots, "plate_c_white.png")));
            Assert.True(RenderSettings.fog);
            // Afterwards fog is back on and the ship's renderers are back on layer 10.
            Assert.All(Ship.GetLocalShip().GetComponentsInChildren<MeshRenderer>(), r => Assert.Equal(10, r.gameObject.layer));
            game.Type("keel play eye");
            Assert.StartsWith("Plate (cut, 4 parts of the omens)", game.Say("keel plate o 0 1.6 0 0 0 60 8 cut omens"));
            game.Wait(0.1f);
            // The eye played before the plate is still the one omen showing.
            Assert.Single(Game.Omens());
        }
    }
}
