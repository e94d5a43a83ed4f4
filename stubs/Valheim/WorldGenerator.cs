// Plain stand-in for Valheim's World and WorldGenerator (assembly_valheim): a small noise terrain made
// from the world seed. Heights run from the sea floor (~0 m) over the shore (sea level 30 m) to mountains
// (~120 m); biomes come from the same base field, the distance from the centre and a few noise fields;
// rivers are a noise band cut into the land. Nothing here is a constant answer.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;

    /// <summary>For a world read back from disk (the save holds the fields).</summary>
    public World()
    {
    }

    /// <summary>A new world: the seed is the stable hash of the seed name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        m_seed = string.IsNullOrEmpty(seed) ? 0 : seed.GetStableHashCode();
    }
}

public class WorldGenerator
{
    public const float waterLevel = 30f;
    public const float worldSize = 10000f;

    public static WorldGenerator instance;

    public World m_world;
    private readonly int m_seed;

    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world.m_seed;
    }

    public static void Initialize(World world) => instance = new WorldGenerator(world);

    public static void Deinitialize() => instance = null;

    // ---- noise ----

    private static float Hash01(int x, int z, int seed)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + z * 668265263 + seed * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return (h & 0xFFFFFF) / 16777216f;
        }
    }

    /// <summary>Smooth value noise in 0..1.</summary>
    private static float Value(float x, float z, int seed)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        float a = Hash01(ix, iz, seed), b = Hash01(ix + 1, iz, seed);
        float c = Hash01(ix, iz + 1, seed), d = Hash01(ix + 1, iz + 1, seed);
        float ab = a + (b - a) * fx, cd = c + (d - c) * fx;
        return ab + (cd - ab) * fz;
    }

    /// <summary>Several octaves of value noise, normalised to 0..1 (values cluster around 0.5).</summary>
    private static float Fbm(float x, float z, int seed, int octaves)
    {
        float sum = 0f, norm = 0f, amp = 1f;
        for (int i = 0; i < octaves; i++)
        {
            sum += amp * Value(x, z, seed + i * 1013);
            norm += amp;
            amp *= 0.5f;
            x = x * 2.03f + 17.1f;
            z = z * 2.03f - 9.7f;
        }
        return sum / norm;
    }

    // ---- fields ----

    /// <summary>The large-scale land field: below 0.02 is sea, above 0.4 mountain.</summary>
    private float BaseHeight(float wx, float wz)
    {
        float d = Mathf.Sqrt(wx * wx + wz * wz);
        float b = (Fbm(wx / 1800f, wz / 1800f, m_seed, 5) - 0.5f) * 1.46f + 0.12f;
        // Around the start the land is kept low and dry.
        b = Mathf.Lerp(Mathf.Clamp(b, 0.08f, 0.3f), b, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(300f, 900f, d)));
        // The world ends in open sea.
        if (d > worldSize - 500f) b -= (d - (worldSize - 500f)) / 500f;
        return b;
    }

    private float SwampFactor(float wx, float wz, float b)
    {
        float d = Mathf.Sqrt(wx * wx + wz * wz);
        float n = Fbm(wx / 700f, wz / 700f, m_seed + 11, 3);
        return Mathf.InverseLerp(0.56f, 0.6f, n)
            * Mathf.InverseLerp(0.03f, 0.06f, b) * (1f - Mathf.InverseLerp(0.22f, 0.26f, b))
            * Mathf.InverseLerp(900f, 1200f, d);
    }

    /// <summary>River band: weight 1 in the middle of a river, 0 away from it; width in metres.</summary>
    private void GetRiverWeight(float wx, float wy, out float weight, out float width)
    {
        RiverWeight(wx, wy, BaseHeight(wx, wy), out weight, out width);
    }

    private void RiverWeight(float wx, float wy, float b, out float weight, out float width)
    {
        float r = Fbm(wx / 900f, wy / 900f, m_seed + 23, 3);
        float half = 0.01f + 0.01f * Value(wx / 2000f, wy / 2000f, m_seed + 29);
        width = half * 1600f;
        weight = (1f - Mathf.SmoothStep(0f, 1f, Mathf.Abs(r - 0.5f) / half))
            * Mathf.InverseLerp(0.02f, 0.08f, b) * (1f - Mathf.InverseLerp(0.3f, 0.4f, b));
    }

    public float GetHeight(float wx, float wy)
    {
        return GetHeight(wx, wy, out Color _);
    }

    /// <summary>Ground height; mask.r is the river weight, mask.g the swamp factor.</summary>
    public float GetHeight(float wx, float wy, out Color mask)
    {
        float b = BaseHeight(wx, wy);
        float land = Mathf.InverseLerp(-0.02f, 0.1f, b);
        float detail = Fbm(wx / 120f, wy / 120f, m_seed + 3, 3) - 0.5f;
        float h = waterLevel + b * 100f + detail * 14f * land;
        float ridges = 1f - Mathf.Abs(2f * Fbm(wx / 300f, wy / 300f, m_seed + 5, 4) - 1f);
        h += Mathf.InverseLerp(0.35f, 0.55f, b) * ridges * 35f;
        float swamp = SwampFactor(wx, wy, b);
        h = Mathf.Lerp(h, waterLevel + 1f + detail * 4f, swamp * 0.85f);
        RiverWeight(wx, wy, b, out float river, out float _);
        h = Mathf.Min(h, Mathf.Lerp(h, waterLevel - 4f, river));
        mask = new Color(river, swamp, 0f, 0f);
        return Mathf.Max(h, 0f);
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        float b = BaseHeight(wx, wy);
        float edge = (Fbm(wx / 1000f, wy / 1000f, m_seed + 7, 2) - 0.5f) * 1600f;
        if (wy + edge < -7000f) return Heightmap.Biome.AshLands;
        if (waterAlwaysOcean ? GetHeight(wx, wy) <= waterLevel : b <= oceanLevel) return Heightmap.Biome.Ocean;
        if (wy + edge > 7000f) return b > 0.4f ? Heightmap.Biome.Mountain : Heightmap.Biome.DeepNorth;
        if (b > 0.4f) return Heightmap.Biome.Mountain;
        if (SwampFactor(wx, wy, b) > 0.5f) return Heightmap.Biome.Swamp;
        if (d > 5000f && Fbm(wx / 1500f, wy / 1500f, m_seed + 13, 3) > 0.56f) return Heightmap.Biome.Mistlands;
        if (d > 2500f && d < 8000f && Fbm(wx / 1200f, wy / 1200f, m_seed + 17, 3) > 0.54f) return Heightmap.Biome.Plains;
        if ((d > 500f && Fbm(wx / 900f, wy / 900f, m_seed + 19, 3) > 0.53f) || d > 5000f) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }

    /// <summary>Median when the biome is the same half a zone away on all four sides, else Edge.</summary>
    public Heightmap.BiomeArea GetBiomeArea(Vector3 point)
    {
        Heightmap.Biome b = GetBiome(point.x, point.z);
        if (GetBiome(point.x - 32f, point.z) == b && GetBiome(point.x + 32f, point.z) == b
            && GetBiome(point.x, point.z - 32f) == b && GetBiome(point.x, point.z + 32f) == b)
            return Heightmap.BiomeArea.Median;
        return Heightmap.BiomeArea.Edge;
    }

    /// <summary>Forest density field (about 0..2, lower is denser forest); the same in every world.</summary>
    public static float GetForestFactor(Vector3 pos)
    {
        return Fbm(pos.x * 0.005f, pos.z * 0.005f, 4242, 3) * 2f;
    }
}
