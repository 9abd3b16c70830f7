using HarmonyLib;
using UnityEngine;

namespace BelowTheKeel;

// Rolls each ship, once per 30-second slot, against the time of day, and owns the fail-safe.
internal static class Director
{
    internal const double SlotSeconds = 30d;
    internal const string OpenSeaKey = "BelowTheKeel.deepSeconds";

    static long _lastSlot = long.MinValue;
    // Starts at minus infinity, not zero: a fail-safe that armed off time.time at zero would sit dead
    // for the first while after every load.
    static float _lastPlayed = float.NegativeInfinity;

    /// <summary>
    /// Makes the next Update only record its slot, as after a fresh load.
    /// </summary>
    internal static void Reset() { _lastSlot = long.MinValue; _lastPlayed = float.NegativeInfinity; }

    internal static void Update()
    {
        if (ZNet.instance == null || Player.m_localPlayer == null) return;
        Ship ship = Ship.GetLocalShip();
        if (ship == null) return;
        long slot = (long)(ZNet.instance.GetTimeSeconds() / SlotSeconds);
        if (slot == _lastSlot) return;
        bool firstEver = _lastSlot == long.MinValue;
        _lastSlot = slot;
        // The first slot seen is only recorded, so joining or loading mid-slot never fires an omen
        // at once.
        if (firstEver) return;

        // Out of deep water an omen is withheld, and the open-sea clock stops rather than counting toward a
        // fail-safe that does nothing while the ship is ashore.
        if (!Sea.IsDeep(ship.transform.position, out _)) return;
        ulong id = ShipId(ship);
        bool rolled = Fires(id, slot, out Omen omen, out uint seed);
        bool failsafe = false;
        // The fail-safe takes the same seeded pick as a normal roll would, so it stays
        // deterministic per ship and slot.
        if (!rolled && FailSafeDue(ship)) { Pick(id, slot, out omen, out seed); rolled = failsafe = true; }
        if (rolled) omen = Playable(omen, ship);
        // The clock resets only when something can actually play; otherwise it keeps adding 30 s.
        CountOpenSea(ship, omen != null && rolled);
        if (!rolled || omen == null) return;

        _lastPlayed = Time.time;
        if (!Plugin.Enabled.Value || !omen.IsEnabled) return; // still counted for the cadence, but not shown
        Plugin.Log.LogInfo("Omen: " + omen.Name + (failsafe ? " (fail-safe)" : ""));
        omen.Play(ship, seed);
    }

    // Internal so the console can preview rolls ahead.
    internal static bool Fires(ulong shipId, long slot, out Omen omen, out uint seed)
    {
        omen = null; seed = 0;
        if (!RawHit(shipId, slot)) return false;
        // Slots in the quiet window: MinutesApart of 10 gives 20 slots looked back.
        int window = Mathf.CeilToInt(Plugin.MinutesApart.Value * 60f / (float)SlotSeconds);
        for (long back = slot - 1; back >= slot - window; back--)
            if (RawHit(shipId, back)) return false; // an earlier hit inside the window suppresses this one
        Pick(shipId, slot, out omen, out seed);
        return true;
    }

    static void Pick(ulong shipId, long slot, out Omen omen, out uint seed)
    {
        // Salt 2 picks the omen and salt 3 the seed, each separate from the hit roll's salt 1.
        omen = Omens.All[Hash(shipId, slot, 2) % (uint)Omens.All.Length];
        seed = Hash(shipId, slot, 3);
    }

    // The rolled omen, or the first one after it that can play for this ship.
    internal static Omen Playable(Omen picked, Ship ship)
    {
        int at = System.Array.IndexOf(Omens.All, picked);
        for (int i = 0; i < Omens.All.Length; i++)
        {
            // Wraps round from the picked omen; picked not found gives -1 and the search starts at
            // the last omen.
            Omen o = Omens.All[(at + i) % Omens.All.Length];
            if (o.CanPlay(ship)) return o;
        }
        return null;
    }

    internal static float OpenSeaSeconds(Ship ship)
    {
        ZDO zdo = ShipZdo(ship);
        return zdo == null ? 0f : zdo.GetFloat(OpenSeaKey, 0f);
    }

    static bool FailSafeDue(Ship ship)
    {
        float limit = Plugin.FailSafeMinutes.Value * 60f;
        // A limit of zero or less turns the fail-safe off.
        if (limit <= 0f) return false;
        if (Time.time - _lastPlayed < Plugin.MinutesApart.Value * 60f) return false;
        return OpenSeaSeconds(ship) >= limit;
    }

    static void CountOpenSea(Ship ship, bool reset)
    {
        ZNetView view = ship.GetComponent<ZNetView>();
        // Only the owner writes, so clients never race on the stored count.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        ZDO zdo = view.GetZDO();
        zdo.Set(OpenSeaKey, reset ? 0f : zdo.GetFloat(OpenSeaKey, 0f) + (float)SlotSeconds);
    }

    static bool RawHit(ulong shipId, long slot)
    {
        float slots = Plugin.MinutesBetween.Value * 60f / (float)SlotSeconds;
        // Per-slot chance: MinutesBetween of 20 gives 40 slots, p = 1/40; at night it is scaled by
        // NightFactor.
        float p = 1f / slots;
        if (EnvMan.IsNight()) p *= Plugin.NightFactor.Value;
        // Maps the 32-bit hash onto 0..1.
        return Hash(shipId, slot, 1) / 4294967295f < p;
    }

    static ZDO ShipZdo(Ship ship)
    {
        ZNetView view = ship.GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    internal static ulong ShipId(Ship ship)
    {
        ZDO zdo = ShipZdo(ship);
        // A ship without a valid ZDO gets id 0, so all such ships roll alike.
        if (zdo == null) return 0;
        // Mixes both halves of the ZDO id so ships from the same user still differ.
        return (ulong)(zdo.m_uid.UserID * -7046029254386353131L) ^ zdo.m_uid.ID;
    }

    internal static uint Hash(ulong a, long b, uint salt)
    {
        // splitmix64 finaliser
        ulong z = a ^ ((ulong)b * 0xbf58476d1ce4e5b9UL) ^ (salt * 0x94d049bb133111ebUL);
        z ^= z >> 30; z *= 0xbf58476d1ce4e5b9UL;
        z ^= z >> 27; z *= 0x94d049bb133111ebUL;
        z ^= z >> 31;
        return (uint)z;
    }
}
