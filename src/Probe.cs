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
