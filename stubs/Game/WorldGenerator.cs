// Stand-in for the host game's WorldGenerator: the one place the world's shape is written. A round world of 10000 m radius,
// open ocean well below the water level (30) with a few bodies of land near the centre, each of one biome.
using UnityEngine;

public class WorldGenerator
{
    public const float worldSize = 10000f;
    public const float waterLevel = 30f;
    // The sea floor lies this far below the water, rising and falling a little.
    public const float oceanDepth = 40f;

    public static WorldGenerator instance;

    // One body of land: its centre, radius, highest point above the water and biome.
    public class Land
    {
        public float m_x;
        public float m_z;
        public float m_radius;
        public float m_peak;
        public Heightmap.Biome m_biome;

        public Land(float x, float z, float radius, float peak, Heightmap.Biome biome)
        {
            m_x = x;
            m_z = z;
            m_radius = radius;
            m_peak = peak;
            m_biome = biome;
        }
    }

    public static readonly Land[] s_lands =
    {
        new Land(0f, 0f, 320f, 18f, Heightmap.Biome.Meadows),
        new Land(900f, 450f, 260f, 30f, Heightmap.Biome.BlackForest),
        new Land(-750f, -600f, 240f, 6f, Heightmap.Biome.Swamp),
        new Land(-500f, 1100f, 280f, 110f, Heightmap.Biome.Mountain),
        new Land(1200f, -900f, 250f, 12f, Heightmap.Biome.Plains),
    };

    public int m_seed;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        instance = this;
    }

    public static void Deinitialize() => instance = null;

    // `!WorldGenerator.instance` reads as "no world".
    public static implicit operator bool(WorldGenerator generator) => !(generator is null);

    public int GetSeed() => m_seed;

    public float GetHeight(float wx, float wy)
    {
        float floor = waterLevel - oceanDepth + 3f * Mathf.Sin(wx * 0.004f) * Mathf.Cos(wy * 0.0053f);
        float height = floor;
        foreach (Land land in s_lands)
        {
            float t = 1f - Distance(land, wx, wy) / land.m_radius;
            if (t <= 0f) continue;
            // From the sea floor at the rim up to the peak over the inner half.
            float top = waterLevel + land.m_peak;
            height = Mathf.Max(height, floor + (top - floor) * Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t * 2f)));
        }
        return height;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    // Land (and its shallows) takes the biome of the nearest body of land; the rest is ocean.
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (wx * wx + wy * wy > worldSize * worldSize) return Heightmap.Biome.Ocean;
        if (GetHeight(wx, wy) < waterLevel - 2f) return Heightmap.Biome.Ocean;
        Land nearest = null;
        float best = float.MaxValue;
        foreach (Land land in s_lands)
        {
            float d = Distance(land, wx, wy) / land.m_radius;
            if (d < best)
            {
                best = d;
                nearest = land;
            }
        }
        return nearest != null ? nearest.m_biome : Heightmap.Biome.Ocean;
    }

    private static float Distance(Land land, float wx, float wy)
    {
        float dx = wx - land.m_x, dz = wy - land.m_z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
