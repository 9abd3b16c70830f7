using UnityEngine;

namespace BelowTheKeel;

internal static class Probe
{
    // Depths below the ship, in metres, at which the probe discs are placed.
    static readonly float[] Depths = { 2f, 4f, 8f, 12f, 20f, 30f, 45f };
    const float Spacing = 7f;
    const float DiscSize = 5f;
    const float Seconds = 120f;
    static GameObject _root;
    static readonly System.Collections.Generic.List<Material> Materials = new();

    // Two shaders to compare: a real lit one starboard, an unlit glow port.
    static Shader LitShader => FirstShader("Custom/Creature", "Legacy Shaders/Diffuse");
    static Shader GlowShader => FirstShader("Unlit/Color");

    static Shader FirstShader(params string[] names)
    {
        var all = Resources.FindObjectsOfTypeAll<Shader>();
        foreach (var name in names)
            foreach (var shader in all)
                if (shader.name == name && shader.isSupported) return shader;
        // When no named shader is found or supported, the shader of Look.DarkSerpent() is used
        // instead.
        return Look.DarkSerpent().shader;
    }

    internal static string Show(Ship ship)
    {
        Clear();
        _root = new GameObject("BelowTheKeel_Probe");
        _root.transform.SetParent(ship.transform, false);
        // Tracked objects destroy themselves after 120 s, even if Clear is never called.
        Visuals.Track(_root, Seconds);

        // One disc visible from the bridge, 12 m off the bow, a metre above the sea,
        // in a colour your eye can find.
        Disc(new Vector3(0, Sea.WaterLevel + 1f - ship.transform.position.y, 12), Color.red, Color.red);

        for (var i = 0; i < Depths.Length; i++)
        {
            // Discs move outward from 6 m, 7 m further apart at each depth: 6, 13, 20 and on to 48
            // m for the seventh depth, so the discs do not overlap.
            var d = 6 + i * Spacing;

            // Starboard, a real lit shader: does it pick up the sun and our lights?
            Disc(new Vector3(d, -Depths[i], 0), new Color(0.02f, 0.02f, 0.03f), Color.black);

            // Port, a shader that draws its colour no matter what's around it.
            Disc(new Vector3(-d, -Depths[i], 0), new Color(0.6f, 0.7f, 0.65f), new Color(0.35f, 0.45f, 0.4f));
        }

        return $"Shaders {LitShader.name} and {GlowShader.name}. A red disc 1 m above the water, "
             + $"12 m ahead of the ship. Probe: discs at {string.Join(", ", System.Array.ConvertAll(Depths, d => $"{d} m"))} below, "
             + "nearest first. Dark to starboard (right), glowing to port (left).";
    }

    internal static void Clear()
    {
        // Destroy is deferred, so the old root can still be drawn until the end of the frame.
        // Nulling the field at once lets Show start a new root.
        if (_root != null) Object.Destroy(_root);
        _root = null;
        // The discs' materials are made here and go with them, even when the root expired first.
        foreach (var m in Materials) Object.Destroy(m);
        Materials.Clear();
    }

    static void Disc(Vector3 local, Color color, Color glow)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder); // lies along Y
        // DestroyImmediate takes the collider off this frame; a deferred Destroy would leave it
        // able to collide until the end of the frame.
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(_root.transform, false);
        go.transform.localPosition = local;
        go.transform.localScale = new Vector3(DiscSize, 0.05f, DiscSize);

        var r = go.GetComponent<MeshRenderer>();
        // Color.black as `glow` picks the lit shader, and any other colour picks the unlit one.
        // `glow` has no other use, so the port discs show `color` unlit.
        var mat = new Material(glow != Color.black ? GlowShader : LitShader) { color = color };
        r.sharedMaterial = mat;
        Materials.Add(mat);
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
}

internal static class Sea
{
    // How many points around a ring while asking whether the sea is deep enough to count.
    const int RingPoints = 16;

    // How far out across the sea you can see, in metres, judged from the distance fog.
    // For exponential fog the figures are where the fog is effectively all there is.
    internal static float SightDistance()
    {
        // The floor keeps a density of zero from dividing by zero. At the floor the result is
        // 35,000 m for the default case.
        var density = Mathf.Max(RenderSettings.fogDensity, 0.0001f);
        switch (RenderSettings.fogMode)
        {
            case FogMode.Linear: return RenderSettings.fogEndDistance;
            // 1.87 / density is about sqrt(3.5) / density. With density 0.01, exponential fog
            // gives 350 m and exponential-squared fog gives 187 m.
            case FogMode.ExponentialSquared: return 1.87f / density;
            default: return 3.5f / density;
        }
    }

    // The level of the sea, in the world's units; 30 while there is no zone system.
    internal static float WaterLevel
    {
        get
        {
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        }
    }

    // Depth of the water at `p`, in metres. Zero or less is land.
    internal static float Depth(Vector3 p)
    {
        return WaterLevel - WorldGenerator.instance.GetHeight(p.x, p.z);
    }

    // `true` if `p` is open sea: the Ocean biome, at least `MinDepth` deep, and no land
    // out every direction for `LandDistance` metres. `why` says what's off if not.
    internal static bool IsDeep(Vector3 p, out string why)
    {
        why = null;
        if (WorldGenerator.instance == null) { why = "no world"; return false; }

        if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Ocean)
        {
            why = "not the Ocean biome";
            return false;
        }

        var depth = Depth(p);
        if (depth < Plugin.MinDepth.Value)
        {
            why = $"only {depth:0} m deep (needs {Plugin.MinDepth.Value:0})";
            return false;
        }

        var land = Plugin.LandDistance.Value;
        // A `LandDistance` of zero or less turns off the land check. Biome and depth are still
        // required.
        if (land <= 0f) return true;

        // Two rings, at half of `land` and at `land`.
        for (var ring = 1; ring <= 2; ring++)
        {
            // With `land` = 100 the rings are at 50 m and 100 m, with 16 points each, 22.5° apart.
            // Land between the points or between the rings is not seen.
            var d = land * ring / 2f;
            for (var i = 0; i < RingPoints; i++)
            {
                var a = i * Mathf.PI * 2f / RingPoints;
                var q = p + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                // Zero depth is counted as land, which matches the `Depth` rule.
                if (Depth(q) <= 0f)
                {
                    why = $"land within {d:0} m";
                    return false;
                }
            }
        }
        return true;
    }
}

internal static class Visuals
{
    static GameObject _holder;
    static readonly System.Collections.Generic.List<GameObject> Live = new();

    internal static GameObject Spawn(string name, Vector3 position, Quaternion rotation,
        float seconds)
    {
        var go = new GameObject("BelowTheKeel_" + name);
        go.transform.SetPositionAndRotation(position, rotation);
        Track(go, seconds);
        return go;
    }

    // A copy of a prefab's own look, and that is all it is: its colliders, dynamics,
    // sounds and scripts are stripped off, so the body can never collide with the ship
    // or act on anything. Parented under a disabled holder while it is being prepared,
    // so none of its scripts wake up on the copy.
    //
    // `part`, if given, is copied rather than the whole prefab.
    internal static GameObject CloneLook(string prefabName, Transform parent, string part = "Visual")
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            Plugin.Log.LogWarning($"No prefab named {prefabName}");
            return null;
        }

        if (_holder == null)
        {
            _holder = new GameObject("BelowTheKeel_Holder");
            _holder.SetActive(false);
            // The holder survives scene loads, so it is only dropped by ClearAll or made again
            // when it is found null.
            Object.DontDestroyOnLoad(_holder);
        }

        var source = part != null ? prefab.transform.Find(part) : prefab.transform;
        if (source == null)
        {
            Plugin.Log.LogWarning($"{prefabName} has no {part}");
            return null;
        }

        // Instantiating under the inactive holder keeps Awake and OnEnable from running on the
        // copy's scripts before they are removed.
        var go = Object.Instantiate(source.gameObject, _holder.transform);

        // A script another one depends on can't go while that one is still there:
        // remove them all, and ask again until none are left, at most five times.
        for (var pass = 0; pass < 5; pass++)
        {
            // Each pass fetches the scripts again, since some DestroyImmediate calls can leave a
            // script in place while another one still requires it; an empty array ends the loop
            // early.
            var scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
            if (scripts.Length == 0) break;
            foreach (var script in scripts) Object.DestroyImmediate(script);
        }

        // After five passes some scripts may still be on the copy. It is destroyed rather than
        // shown with live behaviour, and the caller gets null.
        if (go.GetComponentsInChildren<MonoBehaviour>(true).Length > 0)
        {
            Plugin.Log.LogWarning($"Couldn't strip every script off {prefabName}: not shown");
            Object.DestroyImmediate(go);
            return null;
        }

        foreach (var joint in go.GetComponentsInChildren<Joint>(true)) Object.DestroyImmediate(joint);
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
        foreach (var col in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
        foreach (var audio in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);

        go.name = "BelowTheKeel_" + prefabName;
        // The copy only becomes active once it moves under `parent`, after everything but its
        // renderers and meshes has been taken off. Passing false keeps the prefab part's local
        // position, rotation and scale.
        go.transform.SetParent(parent, false);
        return go;
    }

    internal static void Track(GameObject go, float seconds)
    {
        Live.Add(go);
        Object.Destroy(go, seconds);
    }

    /// <summary>
    /// Destroyed objects compare equal to null in Unity, so expired ones are removed before
    /// counting.
    /// </summary>
    internal static int Count { get { Live.RemoveAll(go => go == null); return Live.Count; } }

    // What there is, with its world position and heading, so the world can be
    // checked without having to stand somewhere specific to see every one of them.
    internal static System.Collections.Generic.IEnumerable<string> Where()
    {
        Live.RemoveAll(go => go == null);
        foreach (var go in Live)
        {
            var p = go.transform.position;
            yield return $"{go.name.Replace("BelowTheKeel_", "")} at {p.x:0.0} {p.y:0.0} {p.z:0.0}, facing {go.transform.eulerAngles.y:0}";
        }
    }

    // Everything that is drawing itself, including the parts under each object as children.
    internal static System.Collections.Generic.List<Renderer> Renderers()
    {
        Live.RemoveAll(go => go == null);
        var result = new System.Collections.Generic.List<Renderer>();
        foreach (var go in Live)
            result.AddRange(go.GetComponentsInChildren<Renderer>());
        return result;
    }

    internal static void ClearAll()
    {
        foreach (var go in Live)
            if (go != null) Object.Destroy(go);
        // The list is emptied at once, even though the Destroy calls above only take effect at the
        // end of the frame.
        Live.Clear();

        // The holder goes too; it is made again when next needed.
        if (_holder != null) Object.Destroy(_holder);
        _holder = null;
    }
}
