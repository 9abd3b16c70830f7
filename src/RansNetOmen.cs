using System;
using UnityEngine;

// The fishers' net, taken up: six to nine rows of it set about the ship, each with its own height, yaw and sway.
namespace BelowTheKeel
{
    internal sealed class RansNetOmen : Omen
    {
        internal static float Side;
        internal override string Name => "ransnet";

        protected override BepInEx.Configuration.ConfigEntry<bool> Setting => Plugin.RansNet;

        internal override void Play(Ship ship, uint seed)
        {
            System.Random rng = new System.Random((int) seed);
            float life = Range(rng, 35f, 45f);
            GameObject go = Visuals.Spawn("RansNet", ship.transform.position, Quaternion.identity, life + 1f);
            RansNet net = go.AddComponent<RansNet>();

            // The upper bound of Next is exclusive, giving 6 to 9 rows.
            int rows = rng.Next(6, 10);
            for (int row = 0; row < rows; row++)
            {
                // A failed Add stops adding rows, and the net plays with whatever rows it already
                // has.
                if (!net.Add(new Vector3(Range(rng, -9f, 9f), 0f, Range(rng, -1f, 1f)),
                    Range(rng, 4.5f, 7.5f), Range(rng, 0f, 360f), Range(rng, -8f, 8f), Range(rng, 0f, 10f))) break;
            }
            net.Begin(life, ship, Side);
            // Side is used once, by the next play only, and then cleared back to 0.
            Side = 0f;
        }

        // A still net set off the starboard beam for a look at the pose; returns where its feet are.
        internal static string Pose(Ship ship)
        {
            Vector3 center = ship.transform.position + ship.transform.right * 7f;
            float yaw = ship.transform.eulerAngles.y + 90f;
            GameObject go = Visuals.Spawn("RansNetPose", new Vector3(center.x, Sea.WaterLevel, center.z),
                Quaternion.identity, 61f);
            RansNet net = go.AddComponent<RansNet>();
            // Height -2.5 is matched by the feet height reported below, WaterLevel + 2.5.
            net.Add(Vector3.zero, -2.5f, yaw, 0f, 0f);
            // A null ship with a 60 s life, against a 61 s spawn, so the pose stands still and is
            // gone a second after.
            net.Begin(60f, null, 0f);
            return string.Format("feet at {0:0.0} {1:0.0} {2:0.0}, facing yaw {3:0} until its eyes open",
                center.x, Sea.WaterLevel + 2.5f, center.z, Mathf.Repeat(yaw, 360f));
        }

        private static float Range(System.Random rng, float min, float max) => min + (float) rng.NextDouble() * (max - min);
    }
}
