// Plain stand-in for Valheim's ZoneSystem (assembly_valheim): the 64 m zones around the local player are
// spawned one per frame (SpawnZone: heightmap -> Heightmap.Built -> locations -> vegetation, the latter two
// only the first time; later ZNetScene brings the objects back) and removed again when the player is two
// rings away; the location table and the instances generated from the world
// seed; the vegetation table; ground queries; the world's global keys (saved beside the world, sent to
// clients).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Update chooses the zones around the player and SpawnZone builds each one. PlaceLocations only
/// reads m_locationInstances, so a zone spawned before GenerateLocations has run is marked
/// generated without ever getting its location. Global key edits apply on the authority, and other
/// peers forward them by RPC.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost,
    }

    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_randTilt;
        public float m_chanceToUseGroundTilt;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 90f;
        public float m_groupRadius;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public bool m_snapToWater;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public float m_exteriorRadius = 10f;
        public float m_minAltitude;
        public float m_maxAltitude = 1000f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;
    }

    public const int c_ZoneSize = 64;
    private const float GenerateRadius = 4000f;

    public static ZoneSystem instance;

    /// <summary>Rings of zones kept around the player (1 = 3x3).</summary>
    public int m_activeArea = 1;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private readonly Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
    private readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly SortedDictionary<string, string> m_globalKeys = new SortedDictionary<string, string>();

    /// <summary>Where the global keys are saved (set for a world this process owns).</summary>
    internal string m_globalKeysFile;

    public bool LocationsGenerated { get; private set; }

    private void Awake()
    {
        instance = this;
        GameData.BuildTables(this);
        foreach (ZoneLocation l in m_locations) m_locationsByHash[l.m_prefabName.GetStableHashCode()] = l;
    }

    private void OnDestroy()
    {
        foreach (GameObject root in m_zones.Values) DestroyImmediate(root);
        m_zones.Clear();
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null) return;
        if (ZNet.instance == null || ZNet.instance.IsServer())
        {
            rpc.Register<string>("SetGlobalKey", (sender, name) => SetGlobalKey(name));
            rpc.Register<string>("RemoveGlobalKey", (sender, name) => RemoveGlobalKey(name));
        }
        else
        {
            rpc.Register<ZPackage>("GlobalKeys", RPC_GlobalKeys);
            rpc.Register<ZPackage>("WorldInfo", (sender, pkg) => Game.OnWorldInfo(pkg));
        }
    }

    /// <summary>Server: a peer said hello; it gets the world (name, seed, spawn point) and the global keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewPeer(long peerID)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || WorldGenerator.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(peerID, "WorldInfo", Game.WorldInfoPackage());
        ZRoutedRpc.instance.InvokeRoutedRPC(peerID, "GlobalKeys", GlobalKeysPackage());
    }

    // ---- zones ----

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2) / c_ZoneSize),
            Mathf.FloorToInt((point.z + c_ZoneSize / 2) / c_ZoneSize));
    }

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    private bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    internal GameObject GetLocationPrefab(int hash) => m_locationsByHash.TryGetValue(hash, out ZoneLocation l) ? l.m_prefab : null;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (Game.LoadingHeld || player == null || WorldGenerator.instance == null) return;
        Vector2s c = GetZone(player.transform.position);
        // Far zones go first (their objects are removed by ZNetScene), then the nearest missing zone spawns.
        var far = new List<Vector2s>();
        foreach (Vector2s z in m_zones.Keys)
        {
            if (Math.Abs(z.x - c.x) > m_activeArea + 1 || Math.Abs(z.y - c.y) > m_activeArea + 1) far.Add(z);
        }
        foreach (Vector2s z in far)
        {
            Destroy(m_zones[z]);
            m_zones.Remove(z);
        }
        for (int ring = 0; ring <= m_activeArea; ring++)
        {
            for (int dz = -ring; dz <= ring; dz++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    var id = new Vector2s(c.x + dx, c.y + dz);
                    if (m_zones.ContainsKey(id)) continue;
                    // One spawn per frame; a spawn held back (false) is retried next frame and the next zone tried now.
                    if (!SpawnZone(id, SpawnMode.Full, out GameObject root)) continue;
                    m_zones[id] = root;
                    return;
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        Vector3 zonePos = GetZonePos(zoneID);
        root = new GameObject("Zone " + zoneID);
        root.transform.position = zonePos;
        Heightmap hmap = root.AddComponent<Heightmap>();
        hmap.Regenerate();
        if ((mode == SpawnMode.Full || mode == SpawnMode.Ghost) && !IsZoneGenerated(zoneID))
        {
            var clearAreas = new List<ClearArea>();
            var spawned = new List<GameObject>();
            PlaceLocations(zoneID, clearAreas, mode, spawned);
            PlaceVegetation(zoneID, zonePos, root.transform, hmap, clearAreas, mode, spawned);
            if (mode == SpawnMode.Ghost)
            {
                foreach (GameObject go in spawned) Destroy(go);
            }
            m_generatedZones.Add(zoneID);
        }
        // Valheim's SpawnZone can return false to hold a zone back until its terrain is ready;
        // this stub always returns true, so Update never takes its retry path.
        return true;
    }

    private void PlaceLocations(Vector2s zoneID, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawned)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out LocationInstance li)) return;
        clearAreas.Add(new ClearArea { m_center = li.m_position, m_radius = li.m_location.m_exteriorRadius });
        int seed = ZoneSeed(zoneID);
        Quaternion rot = Quaternion.Euler(0f, (seed & 0xffff) / 65536f * 360f, 0f);
        SpawnLocation(li.m_location, seed, li.m_position, rot, mode, spawned);
        li.m_placed = true;
        m_locationInstances[zoneID] = li;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects)
    {
        GameObject go = Instantiate(location.m_prefab, pos, rot);
        go.name = location.m_prefabName;
        if (mode == SpawnMode.Ghost) spawnedGhostObjects.Add(go);
        return go;
    }

    private int ZoneSeed(Vector2s zoneID)
    {
        int seed = WorldGenerator.instance?.m_world?.m_seed ?? 0;
        return unchecked(seed * 31 + zoneID.x * 7919 + zoneID.y * 104729);
    }

    /// <summary>Each entry scatters m_min..m_max groups over the zone; a point is kept when its biome, area,
    /// altitude above the sea, slope, forest factor, clear areas and static solids allow it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap,
        List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        WorldGenerator wg = WorldGenerator.instance;
        Heightmap.Biome zoneBiomes = wg.GetBiome(zoneCenterPos);
        foreach (Heightmap.Biome b in hmap.m_cornerBiomes) zoneBiomes |= b;
        float half = c_ZoneSize / 2f;
        foreach (ZoneVegetation v in m_vegetation)
        {
            if (!v.m_enable || v.m_prefab == null || (v.m_biome & zoneBiomes) == 0) continue;
            // One stream per entry and zone, so changing one entry leaves the others' placement alone.
            var rng = new System.Random(unchecked(ZoneSeed(zoneID) ^ v.m_name.GetStableHashCode()));
            float Range(float a, float b) => a + (b - a) * (float)rng.NextDouble();
            float countF = Range(v.m_min, v.m_max);
            int count = (int)countF + (rng.NextDouble() < countF - (int)countF ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                var centre = new Vector3(zoneCenterPos.x + Range(-half, half), 0f, zoneCenterPos.z + Range(-half, half));
                int group = rng.Next(v.m_groupSizeMin, Math.Max(v.m_groupSizeMin, v.m_groupSizeMax) + 1);
                for (int j = 0; j < group; j++)
                {
                    float ang = Range(0f, Mathf.PI * 2f), dist = j == 0 ? 0f : Range(0f, v.m_groupRadius);
                    Vector3 p = centre + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                    float yaw = Range(0f, 360f), tx = Range(-v.m_randTilt, v.m_randTilt), tz = Range(-v.m_randTilt, v.m_randTilt);
                    float scale = Range(v.m_scaleMin, v.m_scaleMax);
                    bool groundTilt = rng.NextDouble() < v.m_chanceToUseGroundTilt;
                    if (Mathf.Abs(p.x - zoneCenterPos.x) > half || Mathf.Abs(p.z - zoneCenterPos.z) > half) continue;
                    GetGroundData(ref p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea area, out Heightmap _);
                    if ((biome & v.m_biome) == 0 || (area & v.m_biomeArea) == 0) continue;
                    float alt = p.y - WorldGenerator.waterLevel;
                    if (alt < v.m_minAltitude || alt > v.m_maxAltitude) continue;
                    float tilt = Mathf.Acos(Mathf.Clamp(normal.y, -1f, 1f)) * Mathf.Rad2Deg;
                    if (tilt < v.m_minTilt || tilt > v.m_maxTilt) continue;
                    if (v.m_inForest)
                    {
                        float f = WorldGenerator.GetForestFactor(p);
                        if (f < v.m_forestTresholdMin || f > v.m_forestTresholdMax) continue;
                    }
                    if (InsideClearArea(clearAreas, p)) continue;
                    if (v.m_blockCheck && GetStaticSolidHeight(p, out float solid, out Vector3 _) && solid > p.y) continue;
                    if (v.m_snapToWater) p.y = WorldGenerator.waterLevel;
                    Quaternion rot = groundTilt
                        ? Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, yaw, 0f)
                        : Quaternion.Euler(tx, yaw, tz);
                    GameObject go = Instantiate(v.m_prefab, p, rot);
                    if (scale != 1f) go.transform.localScale = Vector3.one * scale;
                    spawnedObjects.Add(go);
                }
            }
        }
    }

    private static bool InsideClearArea(List<ClearArea> areas, Vector3 p)
    {
        foreach (ClearArea a in areas)
        {
            float dx = p.x - a.m_center.x, dz = p.z - a.m_center.z;
            if (dx * dx + dz * dz < a.m_radius * a.m_radius) return true;
        }
        return false;
    }

    // ---- ground ----

    /// <summary>Ground point, normal, biome and area at p (p.y set to the ground): from the zone heightmap
    /// when one is loaded there, else from WorldGenerator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        WorldGenerator wg = WorldGenerator.instance;
        Heightmap hm = Heightmap.FindHeightmap(p);
        float Ground(float x, float z) => hm != null && hm.GetWorldHeight(new Vector3(x, 0f, z), out float h) ? h : wg.GetHeight(x, z);
        p.y = Ground(p.x, p.z);
        normal = new Vector3(Ground(p.x - 1f, p.z) - Ground(p.x + 1f, p.z), 2f, Ground(p.x, p.z - 1f) - Ground(p.x, p.z + 1f)).normalized;
        biome = wg.GetBiome(p);
        biomeArea = wg.GetBiomeArea(p);
        hmap = hm;
    }

    /// <summary>Top of the highest building piece (WearNTear) within 1.5 m of p, if any.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetStaticSolidHeight(Vector3 p, out float height, out Vector3 normal)
    {
        normal = Vector3.up;
        return SolidTop(p, out height);
    }

    private static bool SolidTop(Vector3 p, out float height)
    {
        height = float.MinValue;
        foreach (WearNTear w in WearNTear.s_allInstances)
        {
            Vector3 wp = w.transform.position;
            float dx = wp.x - p.x, dz = wp.z - p.z;
            if (dx * dx + dz * dz < 1.5f * 1.5f) height = Mathf.Max(height, wp.y + w.m_height);
        }
        return height > float.MinValue;
    }

    /// <summary>Blocked by a building piece, or inside a placed location's exterior radius.</summary>
    public bool IsBlocked(Vector3 p)
    {
        if (SolidTop(p, out float _)) return true;
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (!li.m_placed) continue;
            float dx = p.x - li.m_position.x, dz = p.z - li.m_position.z;
            if (dx * dx + dz * dz < li.m_location.m_exteriorRadius * li.m_location.m_exteriorRadius) return true;
        }
        return false;
    }

    // ---- locations ----

    /// <summary>Places every location's quantity within 4 km from the world seed: one per zone, on its biome,
    /// 64 m from any other; the start temple near the centre. The same seed gives the same instances.</summary>
    public void GenerateLocations()
    {
        WorldGenerator wg = WorldGenerator.instance;
        m_locationInstances.Clear();
        var rng = new System.Random(wg.m_world.m_seed);
        var placed = new List<Vector3>();
        foreach (ZoneLocation loc in m_locations)
        {
            if (!loc.m_enable) continue;
            bool start = loc.m_prefabName == GameData.StartLocation;
            int done = 0;
            for (int attempt = 0; attempt < 4000 && done < loc.m_quantity; attempt++)
            {
                // The start temple is searched outwards from the centre, the others anywhere in range.
                float r = start ? attempt * 2f : GenerateRadius * Mathf.Sqrt((float)rng.NextDouble());
                float a = (float)(rng.NextDouble() * Math.PI * 2.0);
                var p = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                if ((wg.GetBiome(p) & loc.m_biome) == 0) continue;
                p.y = wg.GetHeight(p.x, p.z);
                float alt = p.y - WorldGenerator.waterLevel;
                if (alt < loc.m_minAltitude || alt > loc.m_maxAltitude) continue;
                Vector2s zone = GetZone(p);
                if (m_locationInstances.ContainsKey(zone) || placed.Exists(q => (q - p).sqrMagnitude < 64f * 64f)) continue;
                m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = p };
                placed.Add(p);
                done++;
            }
        }
        LocationsGenerated = true;
        Debug.Log($"[ZoneSystem] {m_locationInstances.Count} location instances generated");
    }

    /// <summary>Position of the first instance of a location, if generated.</summary>
    public bool FindLocation(string prefabName, out Vector3 pos)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location.m_prefabName != prefabName) continue;
            pos = li.m_position;
            return true;
        }
        pos = Vector3.zero;
        return false;
    }

    // ---- global keys ----

    private static string KeyName(string key)
    {
        key = key.Trim().ToLowerInvariant();
        int sp = key.IndexOf(' ');
        return sp < 0 ? key : key.Substring(0, sp);
    }

    private bool IsAuthority => ZNet.instance == null || ZNet.instance.IsServer();

    /// <summary>Sets a key ("name" or "name value"; a later value replaces the earlier one).</summary>
    public void SetGlobalKey(string name)
    {
        if (!IsAuthority)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC("SetGlobalKey", name);
            return;
        }
        m_globalKeys[KeyName(name)] = name.Trim().ToLowerInvariant();
        GlobalKeysChanged();
    }

    public void RemoveGlobalKey(string name)
    {
        if (!IsAuthority)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC("RemoveGlobalKey", name);
            return;
        }
        if (m_globalKeys.Remove(KeyName(name))) GlobalKeysChanged();
    }

    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(KeyName(name));

    /// <summary>The value of a "name value" key (empty for a key without a value).</summary>
    public bool GetGlobalKey(string name, out string value)
    {
        value = null;
        if (!m_globalKeys.TryGetValue(KeyName(name), out string full)) return false;
        int sp = full.IndexOf(' ');
        value = sp < 0 ? "" : full.Substring(sp + 1);
        return true;
    }

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys.Values);

    internal void SetGlobalKeys(IEnumerable<string> keys)
    {
        m_globalKeys.Clear();
        foreach (string k in keys) m_globalKeys[KeyName(k)] = k;
    }

    internal void LoadGlobalKeys()
    {
        if (m_globalKeysFile != null && File.Exists(m_globalKeysFile)) SetGlobalKeys(File.ReadAllLines(m_globalKeysFile));
    }

    private void GlobalKeysChanged()
    {
        // Here the keys go to their own text file, one per line; Valheim stores them inside the
        // world save.
        if (m_globalKeysFile != null) File.WriteAllLines(m_globalKeysFile, m_globalKeys.Values);
        if (ZNet.instance != null && ZRoutedRpc.instance != null && ZNet.instance.GetConnectedPeers().Count > 0)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "GlobalKeys", GlobalKeysPackage());
    }

    private ZPackage GlobalKeysPackage()
    {
        var pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (string k in m_globalKeys.Values) pkg.Write(k);
        return pkg;
    }

    private void RPC_GlobalKeys(long sender, ZPackage pkg)
    {
        var keys = new List<string>();
        for (int n = pkg.ReadInt(); n > 0; n--) keys.Add(pkg.ReadString());
        SetGlobalKeys(keys);
    }
}
