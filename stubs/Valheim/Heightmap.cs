// Plain stand-in for Valheim's terrain pieces (assembly_valheim): Heightmap (a zone's height grid, built
// from WorldGenerator through HeightmapBuilder), HeightmapBuilder, TerrainModifier (the level/smooth
// areas of locations), TerrainLod (one distant low-detail heightmap) and ParticleMist.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3,
    }

    /// <summary>Raised when a zone heightmap (not a distant LOD one) has its heights, before the zone's
    /// locations and vegetation are placed.</summary>
    public static event Action<Heightmap> Built;

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    /// <summary>(m_width + 1)² heights, rows along z: index = z * (m_width + 1) + x.</summary>
    public List<float> m_heights = new List<float>();
    /// <summary>Biomes at the corners (-x -z), (+x -z), (-x +z), (+x +z).</summary>
    public Biome[] m_cornerBiomes = new Biome[4];

    private bool m_dirty;

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    /// <summary>A poked heightmap is rebuilt (and Built raised again) on its next Update.</summary>
    public void Poke() => m_dirty = true;

    /// <summary>Pokes the zone heightmaps a change at <paramref name="point"/> within <paramref name="radius"/> touches.</summary>
    public static void PokeAt(Vector3 point, float radius)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h != null && h.IsPointInside(point, radius)) h.Poke();
        }
    }

    private void Update()
    {
        if (!m_dirty) return;
        m_dirty = false;
        Regenerate();
    }

    /// <summary>Builds the heights around the current position and raises Built for zone heightmaps.</summary>
    public void Regenerate()
    {
        HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.RequestTerrainSync(
            transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
        m_heights = data.m_baseHeights;
        m_cornerBiomes = Array.ConvertAll(data.m_cornerBiomes, c => c.Biome);
        if (m_isDistantLod) return;
        if (!s_heightmaps.Contains(this)) s_heightmaps.Add(this);
        Built?.Invoke(this);
    }

    public float GetHeight(int x, int z) => m_heights[z * (m_width + 1) + x];

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half
            && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    /// <summary>Bilinear height at a world point inside this heightmap.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || m_heights.Count == 0 || !IsPointInside(worldPos)) return false;
        float half = m_width * m_scale * 0.5f;
        float lx = (worldPos.x - (transform.position.x - half)) / m_scale;
        float lz = (worldPos.z - (transform.position.z - half)) / m_scale;
        int ix = Mathf.Clamp((int)lx, 0, m_width - 1), iz = Mathf.Clamp((int)lz, 0, m_width - 1);
        float tx = Mathf.Clamp01(lx - ix), tz = Mathf.Clamp01(lz - iz);
        float h0 = Mathf.LerpUnclamped(GetHeight(ix, iz), GetHeight(ix + 1, iz), tx);
        float h1 = Mathf.LerpUnclamped(GetHeight(ix, iz + 1), GetHeight(ix + 1, iz + 1), tx);
        height = Mathf.LerpUnclamped(h0, h1, tz);
        return true;
    }

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : m_cornerBiomes[0];

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h != null && h.IsPointInside(point)) return h;
        }
        return null;
    }
}

public class HeightmapBuilder
{
    /// <summary>The biome at one corner of a build.</summary>
    public struct CornerBiome
    {
        public Heightmap.Biome Biome;

        public CornerBiome(Heightmap.Biome biome)
        {
            Biome = biome;
        }
    }

    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod;
        public WorldGenerator m_worldGen;
        public List<float> m_baseHeights;
        public List<Color> m_baseMask;
        public CornerBiome[] m_cornerBiomes;

        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        {
            m_center = center;
            m_width = width;
            m_scale = scale;
            m_distantLod = distantLod;
            m_worldGen = worldGen;
        }
    }

    private static HeightmapBuilder s_instance;

    public static HeightmapBuilder instance => s_instance ??= new HeightmapBuilder();

    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        var data = new HMBuildData(center, width, scale, distantLod, worldGen);
        Build(data);
        return data;
    }

    /// <summary>Samples (width + 1)² heights, rows along z, from the corner (-half, -half) of the centre.</summary>
    private void Build(HMBuildData data)
    {
        int num = data.m_width + 1;
        float half = data.m_width * data.m_scale * 0.5f;
        float x0 = data.m_center.x - half, z0 = data.m_center.z - half;
        data.m_baseHeights = new List<float>(num * num);
        data.m_baseMask = new List<Color>(num * num);
        WorldGenerator wg = data.m_worldGen;
        for (int z = 0; z < num; z++)
        {
            for (int x = 0; x < num; x++)
            {
                data.m_baseHeights.Add(wg.GetHeight(x0 + x * data.m_scale, z0 + z * data.m_scale, out Color mask));
                data.m_baseMask.Add(mask);
            }
        }
        data.m_cornerBiomes = new[]
        {
            new CornerBiome(wg.GetBiome(x0, z0)), new CornerBiome(wg.GetBiome(x0 + 2f * half, z0)),
            new CornerBiome(wg.GetBiome(x0, z0 + 2f * half)), new CornerBiome(wg.GetBiome(x0 + 2f * half, z0 + 2f * half)),
        };
    }
}

/// <summary>A level/smooth/paint area, e.g. the flattened ground of a location; adding or removing one
/// pokes the heightmaps under it, so they are built again with it.</summary>
public class TerrainModifier : MonoBehaviour
{
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public int m_sortOrder;
    public bool m_playerModifiction;
    public bool m_level;
    public float m_levelRadius = 2f;
    public float m_levelOffset;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_square = true;
    public bool m_paintCleared = true;
    public float m_paintRadius = 2f;

    private void Awake()
    {
        s_instances.Add(this);
        Heightmap.PokeAt(transform.position, GetRadius());
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
        Heightmap.PokeAt(transform.position, GetRadius());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<TerrainModifier> GetAllInstances() => s_instances;

    public float GetRadius()
    {
        float r = 0f;
        if (m_level && m_levelRadius > r) r = m_levelRadius;
        if (m_smooth && m_smoothRadius > r) r = m_smoothRadius;
        if (m_paintCleared && m_paintRadius > r) r = m_paintRadius;
        return r;
    }
}

/// <summary>The distant landscape: one coarse heightmap (64 cells of 16 m) kept centred on the camera.</summary>
public class TerrainLod : MonoBehaviour
{
    public class HeightmapWithOffset
    {
        public Heightmap m_heightmap;
        public Vector3 m_offset;
    }

    public float m_cellSize = 16f;
    private readonly List<HeightmapWithOffset> m_heightmaps = new List<HeightmapWithOffset>();
    private Vector3 m_lastCenter = new Vector3(float.MaxValue, 0f, 0f);

    private void Awake()
    {
        var go = new GameObject("Terrain_lod");
        go.transform.SetParent(transform, false);
        Heightmap hm = go.AddComponent<Heightmap>();
        hm.m_isDistantLod = true;
        hm.m_scale = m_cellSize;
        m_heightmaps.Add(new HeightmapWithOffset { m_heightmap = hm });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null || WorldGenerator.instance == null) return;
        Vector3 p = cam.transform.position;
        // Recentred on a 256 m grid, so small moves keep the same LOD.
        var c = new Vector3(Mathf.Round(p.x / 256f) * 256f, 0f, Mathf.Round(p.z / 256f) * 256f);
        if (c == m_lastCenter) return;
        m_lastCenter = c;
        foreach (HeightmapWithOffset h in m_heightmaps)
        {
            h.m_heightmap.transform.position = c + h.m_offset;
            h.m_heightmap.Regenerate();
        }
    }
}

/// <summary>The ambient mist around the camera.</summary>
public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;

    private ParticleSystem m_ps;

    private void Awake()
    {
        instance = this;
        m_ps = GetComponent<ParticleSystem>() ?? gameObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = m_ps.main;
        main.startLifetime = 8f;
        main.maxParticles = 200;
        m_ps.emission.rateOverTime = 20f;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam != null) transform.position = cam.transform.position;
        if (!m_ps.isPlaying) m_ps.Play();
    }
}
