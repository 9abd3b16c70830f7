using UnityEngine;

namespace BelowTheKeel;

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
