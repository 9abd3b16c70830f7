// Stand-in for the game's world: the sea level, the land's heights and biomes, the time of day and its
// weather, and the prefabs.
using System.Collections.Generic;
using UnityEngine;

public enum LiquidType { All, Water }

public sealed class Heightmap
{
    public enum Biome { Meadows = 1, Ocean = 256 }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    void Awake() => instance = this;
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    // The island: its middle and the radius of its cliffs.
    static readonly Vector3 Island = new Vector3(100f, 0f, -50f);
    const float IslandRadius = 300f;

    // The sea floor lies about 30 m under the water, rolling a few metres; the island stands 10 m out of it,
    // its cliffs falling to the floor within 80 m.
    public float GetHeight(float wx, float wy)
    {
        float floor = 3f * Mathf.Sin(wx / 370f) * Mathf.Cos(wy / 290f);
        float d = Vector3.Distance(new Vector3(wx, 0f, wy), Island);
        return Mathf.Max(floor, Mathf.Min(40f, 40f + (IslandRadius - d) * 0.5f));
    }

    public Heightmap.Biome GetBiome(Vector3 point) =>
        GetHeight(point.x, point.z) < ZoneSystem.instance.m_waterLevel ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
}

public static class Floating
{
    // The sea is flat.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => ZoneSystem.instance.m_waterLevel;
}

public sealed class EnvSetup
{
    public string m_name;
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    const double DayLength = 1800;
    readonly EnvSetup m_current = new EnvSetup { m_name = "Clear" };

    void Awake()
    {
        instance = this;
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Exponential;
        RenderSettings.fogDensity = 0.008f;
    }

    public EnvSetup GetCurrentEnvironment() => m_current;

    // Night is the first and last quarter of each day.
    public static bool IsNight()
    {
        double day = ZNet.instance.GetTimeSeconds() % DayLength / DayLength;
        return day < 0.25 || day > 0.75;
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}
