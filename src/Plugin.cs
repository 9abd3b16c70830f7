/*
 * Binds the mod's settings, clears leftover character and health-bar state, registers the
 * commands, then drives the omens once per frame. The five "When" timing entries are bound through
 * the ServerSettings object `Synced`, and the five "Omens" toggles through `Config` directly.
 * `Update` calls `Synced.Update` before `Director.Update`. `OnDestroy` calls the teardown methods
 * of Visuals, Look, Director and Commands, disposes `Synced`, and clears the static references.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelowTheKeel
{
    /// <summary>
    /// Below the Keel: out on open water, omens appear beneath the ship: the Eye, the Pacer,
    /// the Half-Boat and the Ran's Net. When and how often they come is set by the server.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides naming the plugin, this string is passed as the key of the ServerSettings
        /// instance built in Awake.
        /// </summary>
        public const string Guid = "modmaker.valheim.belowthekeel";
        public const string Name = "BelowTheKeel";
        public const string Version = "1.0.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>The settings the server owns and syncs to the players who join it.</summary>
        internal static HeaveHo.Shared.ServerSettings Synced;

        internal static ConfigEntry<float> MinutesBetween;
        internal static ConfigEntry<float> MinutesApart;
        internal static ConfigEntry<float> MinDepth;
        internal static ConfigEntry<float> LandDistance;
        internal static ConfigEntry<float> NightFactor;
        internal static ConfigEntry<float> FailSafeMinutes;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Eye;
        internal static ConfigEntry<bool> Pacer;
        internal static ConfigEntry<bool> HalfBoat;
        internal static ConfigEntry<bool> RansNet;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // `Synced` must exist before any of the timing entries below are bound through it.
            Synced = new HeaveHo.Shared.ServerSettings(Guid, Config, Logger);
            // Saving on every set is switched off while the entries are bound and switched back on
            // after them, followed by one explicit Save, so the file is written once instead of
            // once per Bind.
            Config.SaveOnConfigSet = false;
            MinutesBetween = Synced.Bind("1 - When", "Minutes between omens", 20f,
                "On average, how many minutes of sailing in deep water pass between two omens.", new AcceptableValueRange<float>(2f, 120f));
            MinutesApart = Synced.Bind("1 - When", "Least minutes apart", 6f,
                "Two omens never come closer together than this.", new AcceptableValueRange<float>(1f, 60f));
            MinDepth = Synced.Bind("1 - When", "Least water depth", 25f,
                "Omens only come where the sea is at least this deep under the ship (metres), and only in the Ocean biome. "
                + "Valheim's open sea is about 30 m deep almost everywhere (keel depths): the distance from land below is what keeps them out at sea.",
                new AcceptableValueRange<float>(10f, 60f));
            LandDistance = Synced.Bind("1 - When", "Least distance from land", 250f,
                "Omens only come when no land is this close to the ship (metres).",
                new AcceptableValueRange<float>(0f, 1000f));
            NightFactor = Synced.Bind("1 - When", "More often at night", 2f,
                "How many times more often omens come at night.", new AcceptableValueRange<float>(1f, 5f));
            FailSafeMinutes = Synced.Bind("1 - When", "Fail-safe minutes", 40f,
                "After this many minutes on the open sea with no omen (by bad luck, or because they came due near land), the next chance out at sea brings one. "
                + "Counted by the ship (its owner's game), so the whole crew shares it. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 240f));
            Enabled = Config.Bind("2 - Omens", "Enabled", true, "See omens at all.");
            Eye = Config.Bind("2 - Omens", "The Eye", true, "A vast eye opens far below the ship.");
            Pacer = Config.Bind("2 - Omens", "The Pacer", true, "Something long and dark keeps pace beneath the ship, and never seems to end.");
            HalfBoat = Config.Bind("2 - Omens", "The Half-Boat", true, "A drowned man rows half a boat past you in the fog.");
            RansNet = Config.Bind("2 - Omens", "Rans Net", true, "The drowned hang still in the water under the ship.");
            Config.SaveOnConfigSet = true;
            Config.Save();

            // The shared character list is pruned of entries that compare equal to null, which for
            // Unity objects includes ones already destroyed.
            Character.GetAllCharacters().RemoveAll(c => c == null);
            RemoveDeadHuds();
            Commands.Register();
            Logger.LogInfo($"{Name} {Version} loaded");
        }

        /// <summary>Remove the health bars of characters that are gone from EnemyHud's list, and any stray
        /// objects under its root that belong neither to its own templates nor to a listed character.</summary>
        private static void RemoveDeadHuds()
        {
            // With no EnemyHud yet there is nothing to clean, so the method returns at once.
            if (EnemyHud.instance == null) return;
            // `m_huds` is private, so it is read by reflection and handled as a non-generic
            // IDictionary whose keys are Characters.
            var huds = AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance) as System.Collections.IDictionary;
            var dead = new List<object>();
            // Dead keys are gathered first and removed in a second loop, because removing entries
            // while enumerating the dictionary would throw.
            foreach (System.Collections.DictionaryEntry entry in huds)
                if ((Character)entry.Key == null) dead.Add(entry.Key);
            foreach (var key in dead)
            {
                // Each hud value's type is not public, so its `m_gui` object is read through
                // Traverse.
                var gui = Traverse.Create(huds[key]).Field("m_gui").GetValue<GameObject>();
                if (gui != null) Destroy(gui);
                huds.Remove(key);
            }
            // Anything else under the HUD root that is neither a template nor a listed character's bar is a stray.
            var known = new HashSet<GameObject> { EnemyHud.instance.m_baseHud, EnemyHud.instance.m_baseHudBoss, EnemyHud.instance.m_baseHudPlayer, EnemyHud.instance.m_baseHudMount };
            foreach (var hud in huds.Values) known.Add(Traverse.Create(hud).Field("m_gui").GetValue<GameObject>());
            int strays = 0;
            // Destroy only takes effect at the end of the frame, so destroying children inside
            // this loop does not disturb the enumeration of the transform.
            foreach (Transform child in EnemyHud.instance.m_hudRoot.transform)
                if (!known.Contains(child.gameObject)) { Destroy(child.gameObject); strays++; }
            // The count includes both dead entries and strays, and the line is logged only when at
            // least one was removed.
            if (dead.Count + strays > 0)
                Log.LogInfo($"Removed {dead.Count + strays} stuck health bar(s)");
        }

        private void Update()
        {
            // The null-conditional call skips the settings update whenever `Synced` is null.
            Synced?.Update();
            Director.Update();
        }

        private void OnDestroy()
        {
            Visuals.ClearAll();
            Look.Forget();
            Director.Reset();
            Commands.Unregister();
            // `Synced` is disposed first and only then set to null, so the object that was bound
            // in Awake is the one released.
            Synced?.Dispose();
            Instance = null;
            Synced = null;
        }
    }
}
