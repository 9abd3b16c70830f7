using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelowTheKeel;

// Console commands, for tuning:
//   keel status                          where the ship is, and whether omens may come there
//   keel next                            the next few omens this ship would roll
//   keel play <eye|pacer|...> [args]     play one now: eye, pacer, halfboat, ransnet
//   keel probe | keel probe off          show the probe for the ship, or remove it
//   keel pose                            the pose of one of Ran's drowned, applied, for a minute
//   keel hands [up] [out] [marks]        one set of hands at the ship's side
//   keel plate <name> <cam...> [fov]     render one plate from a vantage
//   keel depths                          how deep the ocean is, over the whole world
//   keel shaders [word]                  the shaders loaded in the game whose names hold the word
//   keel material <prefab>               a prefab's materials, with their shader keywords and properties
internal static class Commands
{
    const string Command = "keel";
    const string Usage = "keel status | keel next | keel play <eye [classic] [width] [depth] | eye [classic] at <seconds> | eye [classic] show [at <seconds>]|pacer [side] [depth] [glow x]|halfboat [near [metres]]|ransnet [side <metres>]> | keel probe [off] | keel pose | keel hands [up] [out] [marks] | keel plate <name> <x> <y> <z> <yaw> <pitch> [fov] [size] [cut [omens]] | keel depths | keel shaders [text] | keel material <prefab>";

    // Terminal has no public way to remove a command, so remove our own entry from the dictionary it registered into.
    readonly static AccessTools.FieldRef<Dictionary<string, Terminal.ConsoleCommand>> TerminalCommands =
        AccessTools.StaticFieldRefAccess<Dictionary<string, Terminal.ConsoleCommand>>(AccessTools.Field(typeof(Terminal), "commands"));

    internal static void Register()
    {
        // The lambda reads Context and Args on every call, so the handler keeps no state between
        // runs.
        new Terminal.ConsoleCommand(Command, "Below the Keel: " + Usage, args => Run(args.Context, args.Args));
    }

    internal static void Unregister()
    {
        // Removes only this mod's entry by its name; a second call finds nothing and does no harm.
        TerminalCommands().Remove(Command);
    }

    static string Spread(List<float> depths)
    {
        // Indexes into the sorted list by fraction: with 11 depths, 0.5 picks index 5 and 0.9
        // picks index 9.
        float At(float q) => depths[Mathf.Clamp((int)(q * (depths.Count - 1)), 0, depths.Count - 1)];
        // Checked before At is first used, since an empty list would make the clamp's upper bound
        // minus one.
        if (depths.Count == 0) return "none";
        // Sorts the caller's list in place; the depths command passes throwaway lists.
        depths.Sort();
        return $"{depths.Count} points, deepest {depths[depths.Count - 1]:0} m; 10% {At(0.1f):0}, half {At(0.5f):0}, 90% {At(0.9f):0} m";
    }

    static void Run(Terminal t, string[] a)
    {
        // Reads argument i as an invariant-culture float, so a decimal point parses the same on
        // every locale; a missing or unparseable argument gives the default d.
        float F(int i, float d) => a.Length > i && float.TryParse(a[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : d;

        // With no subcommand the status report is shown.
        string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "status";
        Ship ship = Ship.GetLocalShip();
        switch (sub)
        {
            case "status":
            {
                if (ship == null) { t.AddString("Not aboard a ship."); return; }
                Vector3 pos = ship.transform.position;
                bool allowed = Sea.IsDeep(pos, out string reason);
                t.AddString($"Depth {Sea.Depth(pos):0} m, biome {WorldGenerator.instance.GetBiome(pos)}: " + (allowed ? "omens may come" : "no omens (" + reason + ")"));
                t.AddString($"Ship id {Director.ShipId(ship):X}, {Visuals.Count} omen object(s) showing");
                foreach (string s in Visuals.Where()) t.AddString("  " + s);
                t.AddString($"Open sea since its last omen: {Director.OpenSeaSeconds(ship) / 60f:0.0} min (fail-safe at {Plugin.FailSafeMinutes.Value:0})");
                t.AddString($"Weather {EnvMan.instance.GetCurrentEnvironment()?.m_name}, fog {RenderSettings.fogMode} density {RenderSettings.fogDensity:0.0000} (sight {Sea.SightDistance():0} m), night {EnvMan.IsNight()}");
                break;
            }
            case "next":
            {
                if (ship == null) { t.AddString("Not aboard a ship."); return; }
                ulong id = Director.ShipId(ship);
                double now = ZNet.instance.GetTimeSeconds();
                // Slot numbers are computed the same way as in Director.Update, so the preview
                // lines up with the real rolls.
                long current = (long)(now / Director.SlotSeconds);
                int found = 0;
                // Scans at most 1999 slots of 30 s, about 1000 minutes, and stops after three
                // hits.
                for (long slot = current + 1; slot < current + 2000 && found < 3; slot++)
                {
                    // The preview uses the current night state for every future slot, which is why
                    // each line prints it.
                    if (Director.Fires(id, slot, out Omen o, out uint _))
                    {
                        float minutes = (float)((slot * Director.SlotSeconds - now) / 60d);
                        t.AddString($"In {minutes:0.0} min: {o.Name} (if the ship is in deep water then; night now: {EnvMan.IsNight()})");
                        found++;
                    }
                }
                if (found == 0) t.AddString("None in the next 1000 minutes.");
                break;
            }
            case "play":
            {
                // Plays one omen now.
                if (ship == null) { t.AddString("Not aboard a ship."); return; }
                Omen o = a.Length > 2 ? Omens.Find(a[2]) : null;
                if (o == null) { t.AddString(Usage); return; }
                // IndexOf > 2 only counts words after the omen name, so a prefab or omen called
                // "classic" in a[2] does not switch it on.
                EyeOmen.Classic = o is EyeOmen && System.Array.IndexOf(a, "classic") > 2;
                bool show = o is EyeOmen && System.Array.IndexOf(a, "show") > 2;
                var rest = new List<string>(a);
                // The flag words are stripped so the positional checks below see the numbers at
                // fixed indices.
                rest.Remove("fire"); rest.Remove("classic"); rest.Remove("show"); a = rest.ToArray();
                if (show)
                {
                    // Lifted above the water beside the ship, held at 10 s unless another time is given.
                    EyeOmen.Show = true;
                    int at = System.Array.IndexOf(a, "at");
                    // "at" is searched after stripping, so "show at 5" finds the time right after
                    // it.
                    EyeOmen.FreezeAt = at > 0 && a.Length > at + 1 ? float.Parse(a[at + 1], System.Globalization.CultureInfo.InvariantCulture) : 10f;
                    EyeOmen.Play(ship, (uint)Random.Range(int.MinValue, int.MaxValue), 12f, -9f);
                    t.AddString("The eye, lifted above the water beside the ship for a minute");
                    break;
                }
                // keel play eye at 10: the real thing at any age, frozen partway through.
                if (o is EyeOmen && a.Length > 4 && a[3] == "at")
                {
                    float at = float.Parse(a[4], System.Globalization.CultureInfo.InvariantCulture);
                    EyeOmen.FreezeAt = at;
                    o.Play(ship, (uint)Random.Range(int.MinValue, int.MaxValue));
                    t.AddString($"Eye held at {at:0.##} s for a minute");
                    break;
                }
                // keel play eye 36: the stock eye alone, the width in metres; keel play eye 24 -3: and how far below the hull.
                if (o is EyeOmen && a.Length > 3)
                {
                    // An unparseable width falls back to 36 m, and any width is clamped to 2-120 m
                    // before playing.
                    float w = Mathf.Clamp(float.TryParse(a[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float wv) ? wv : 36f, 2f, 120f);
                    // NaN means no depth was given; the omen then picks its own, reported below as
                    // 6-7 m.
                    float depth = a.Length > 4 && float.TryParse(a[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float dv) ? dv : float.NaN;
                    EyeOmen.Play(ship, (uint)Random.Range(int.MinValue, int.MaxValue), w, depth);
                    t.AddString($"Playing eye, {w:0} m across, top {(!float.IsNaN(depth) ? depth.ToString("0.#") + " m" : "6-7 m")} down");
                    break;
                }
                // keel play pacer 26: the pacer 26 m off the side; keel play pacer 26 -5: and how far down its middle is.
                if (o is PacerOmen && a.Length > 3)
                {
                    float side = a[3] != "glow" ? float.Parse(a[3], System.Globalization.CultureInfo.InvariantCulture) : float.NaN;
                    // A "glow" in third or fourth place means no side or depth was given.
                    float depth = a.Length > 4 && a[3] != "glow" && a[4] != "glow" ? float.Parse(a[4], System.Globalization.CultureInfo.InvariantCulture) : float.NaN;
                    // keel play pacer 26 -5 glow 1: and the strength of its glow.
                    int gi = System.Array.IndexOf(a, "glow");
                    PacerOmen.Glow = gi > 0 && a.Length > gi + 1 ? float.Parse(a[gi + 1], System.Globalization.CultureInfo.InvariantCulture) : 1f;
                    try { PacerOmen.Play(ship, (uint)Random.Range(int.MinValue, int.MaxValue), side, depth); }
                    finally { PacerOmen.Glow = 1f; }
                    t.AddString("Playing pacer" + (float.IsNaN(side) ? "" : $" {side:0} m to the side") + (float.IsNaN(depth) ? "" : $", its middle {depth:0.#} m down"));
                    break;
                }
                // keel play ransnet side -10: the net 10 m to one side; side 10: on the other side.
                if (o is RansNetOmen && a.Length > 4 && a[3] == "side")
                {
                    // Side is static and is not reset here, so it stays in effect for later plays
                    // of the net.
                    RansNetOmen.Side = float.Parse(a[4], System.Globalization.CultureInfo.InvariantCulture);
                    o.Play(ship, (uint)Random.Range(int.MinValue, int.MaxValue));
                    t.AddString($"Playing ransnet {a[4]} m to the side");
                    break;
                }
                // keel play halfboat near 12: the half-boat 12 m to starboard of the ship; near -12: to port.
                if (o is HalfBoatOmen && a.Length > 3 && a[3] == "near")
                {
                    float side = a.Length > 4 && float.TryParse(a[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 12f;
                    // Keeps the sign as the side and clamps the distance to 4-200 m: near 2
                    // becomes 4 m to starboard, near -500 becomes 200 m to port.
                    side = Mathf.Sign(side) * Mathf.Clamp(Mathf.Abs(side), 4f, 200f);
                    HalfBoatOmen.Play(ship, (uint)Random.Range(int.MinValue, int.MaxValue), side);
                    t.AddString($"Half-boat holding {Mathf.Abs(side):0} m to {(side < 0 ? "port" : "starboard")} for a minute; ship at {ship.transform.position.x:0.0} {ship.transform.position.z:0.0}, heading {ship.transform.eulerAngles.y:0}");
                    break;
                }
                o.Play(ship, (uint)Random.Range(int.MinValue, int.MaxValue));
                t.AddString("Playing " + o.Name);
                break;
            }
            case "probe":
            {
                // Removing the probe needs no ship, so it is checked before the aboard test.
                if (a.Length > 2 && a[2] == "off") { Probe.Clear(); t.AddString("Probe removed."); break; }
                if (ship == null) { t.AddString("Not aboard a ship."); return; }
                t.AddString(Probe.Show(ship));
                break;
            }
            case "hands":
            {
                // Test one set of hands by hand: stand aboard, at the ship's side, and look over it:
                // keel hands [up] [out] [marks].
                if (Player.m_localPlayer == null || ship == null) { t.AddString("Stand aboard a ship, at its side, facing over it."); return; }
                Hands.Markers = System.Array.IndexOf(a, "marks") > 1;
                var nums = new List<float>();
                // Takes the numbers in the order given, skipping the words; the first is up, the
                // second out, each 0 if absent.
                for (int i = 2; i < a.Length; i++)
                    if (float.TryParse(a[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float nv)) nums.Add(nv);
                t.AddString(Hands.Show(Player.m_localPlayer, ship, nums.Count > 0 ? nums[0] : 0f, nums.Count > 1 ? nums[1] : 0f));
                break;
            }
            case "plate":
            {
                // Needs at least name, x, y, z, yaw and pitch, which end at a[7].
                if (Player.m_localPlayer == null || ship == null || a.Length < 8) { t.AddString("keel plate <name> <x> <y> <z> <yaw> <pitch> [fov=60] [size=2048] [cut]"); break; }
                bool cut = System.Array.IndexOf(a, "cut") > 0;
                t.AddString(Plate.Render(Player.m_localPlayer, ship, a[2], new Vector3(F(3, 0), F(4, 1.6f), F(5, 0)), F(6, 0), F(7, 0), F(8, 60), (int)F(9, 2048), cut, System.Array.IndexOf(a, "omens") > 0));
                break;
            }
            case "pose":
            {
                if (ship == null) { t.AddString("Not aboard a ship."); return; }
                t.AddString("One of Ran's drowned, above the water 7 m to starboard, for a minute (eyes open 11 s in): " + RansNetOmen.Pose(ship));
                break;
            }
            case "depths":
            {
                var all = new List<float>();
                var usable = new List<float>();
                float was = Plugin.MinDepth.Value;
                // Lowers the depth floor so IsDeep only tests the other conditions, such as
                // distance from land; the finally puts the setting back even if sampling throws.
                Plugin.MinDepth.Value = -1000f;
                try
                {
                    for (float x = -10000f; x <= 10000f; x += 200f)
                    for (float z = -10000f; z <= 10000f; z += 200f)
                    {
                        // Keeps only points within a 10 km radius; with 200 m steps that is about
                        // 7,850 samples before the ocean filter.
                        if (x * x + z * z > 10000f * 10000f) continue;
                        var p = new Vector3(x, 0f, z);
                        if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Ocean) continue;
                        float d = Sea.Depth(p);
                        all.Add(d);
                        if (Sea.IsDeep(p, out _)) usable.Add(d);
                    }
                }
                finally { Plugin.MinDepth.Value = was; }
                t.AddString("Ocean depth (every 200 m over the world): " + Spread(all));
                t.AddString($"Away from land ({Plugin.LandDistance.Value:0} m): " + Spread(usable));
                foreach (float d in new float[] { 20f, 25f, 30f, 35f, 40f, 50f, 60f })
                    t.AddString($"  at least {d:0} m deep: {100f * usable.FindAll(x => x >= d).Count / Mathf.Max(1, usable.Count):0}% of it");
                break;
            }
            case "shaders":
            {
                // The shaders the game has loaded whose names hold the word, with their support and queue.
                string word = a.Length > 2 ? a[2] : "";
                // A sorted set drops duplicate lines and lists them alphabetically.
                var seen = new SortedSet<string>();
                Shader[] loaded = Resources.FindObjectsOfTypeAll<Shader>();
                for (int i = 0; i < loaded.Length; i++)
                {
                    Shader sh = loaded[i];
                    if (sh.name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    seen.Add($"{sh.name} ({(sh.isSupported ? "ok" : "unsupported")}, queue {sh.renderQueue})");
                }
                foreach (string s in seen) t.AddString(s);
                break;
            }
            case "material":
            {
                // keel material Resin_boat_half: its renderers, and each material's shader keywords and properties.
                GameObject prefab = a.Length > 2 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(a[2]) : null;
                if (prefab == null) { t.AddString("No such prefab."); return; }
                Renderer[] renders = prefab.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renders.Length; i++)
                {
                    Renderer rend = renders[i];
                    foreach (Material m in rend.sharedMaterials)
                    {
                        // Empty material slots are skipped.
                        if (m == null) continue;
                        t.AddString($"{rend.name}: {m.name} ({m.shader.name}) keywords [{string.Join(" ", m.shaderKeywords)}]");
                        Shader sh = m.shader;
                        for (int p = 0; p < sh.GetPropertyCount(); p++)
                        {
                            string pn = sh.GetPropertyName(p);
                            string v = sh.GetPropertyType(p) switch
                            {
                                UnityEngine.Rendering.ShaderPropertyType.Vector => m.GetVector(pn).ToString(),
                                UnityEngine.Rendering.ShaderPropertyType.Color => m.GetColor(pn).ToString(),
                                UnityEngine.Rendering.ShaderPropertyType.Texture => m.GetTexture(pn) ? m.GetTexture(pn).name : "-",
                                _ => m.GetFloat(pn).ToString("0.###")
                            };
                            t.AddString($"  {pn} = {v}");
                        }
                    }
                }
                break;
            }
            default:
                t.AddString(Usage);
                break;
        }
    }
}
