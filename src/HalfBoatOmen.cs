using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BelowTheKeel
{
/// <summary>
/// A half-boat that travels beside the ship for a while. It plays at night, or whenever the sight
/// distance at sea is short.
/// </summary>
internal sealed class HalfBoatOmen : Omen
{
    private const float MaxSight = 250f;
    private const float RowSpeed = 2.5f;

    internal override string Name { get { return "halfboat"; } }
    protected override ConfigEntry<bool> Setting { get { return Plugin.HalfBoat; } }

    internal override bool CanPlay(Ship ship)
    {
        // Either condition alone is enough to allow a sighting.
        return EnvMan.IsNight() || Sea.SightDistance() <= MaxSight;
    }

    internal override void Play(Ship ship, uint seed)
    {
        Play(ship, seed, 0f);
    }

    /// <summary><paramref name="lateral"/> of zero picks a random side and distance; any other value
    /// is used as given, and the sighting then has a fixed length.</summary>
    internal static void Play(Ship ship, uint seed, float lateral)
    {
        System.Random rng = new System.Random((int)seed);
        float sight = Mathf.Clamp(Sea.SightDistance() * 1.1f, 60f, MaxSight);
        Rigidbody rb = ship.GetComponent<Rigidbody>();
        // Reversing counts as zero, so length cannot turn negative.
        float speed = rb != null ? Mathf.Max(0f, Vector3.Dot(rb.linearVelocity, ship.transform.forward)) : 0f;
        // how long it keeps pace: twice the sight distance over the ship's forward speed plus the rowing speed
        float length = Mathf.Clamp(2f * sight / (speed + RowSpeed), 35f, 150f);

        bool held = lateral != 0f;
        // A given lateral gives a fixed 60 s and skips the random side.
        if (held) length = 60f;
        else
        {
            lateral = 35f + (float)rng.NextDouble() * 15f;
            if (rng.Next(2) == 0) lateral = -lateral;
        }

        // One second beyond the boat's run, so the boat finishes before Spawn's
        // lifetime ends.
        GameObject go = Visuals.Spawn("HalfBoat", ship.transform.position, Quaternion.identity, length + 1f);
        HalfBoat boat = go.AddComponent<HalfBoat>();
        // If Build fails, the spawned object is removed so nothing is left behind.
        if (!boat.Build()) { UnityEngine.Object.Destroy(go); return; }
        boat.Begin(ship, length, lateral, sight, 3f + (float)rng.NextDouble() * 0.8f, held);
    }
}
}
