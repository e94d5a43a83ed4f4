// Plain stand-in for Valheim's characters and spawners (assembly_valheim): Character, Player (the local
// player: teleport), CreatureSpawner (spawns its creature once, again some time after it is gone),
// SpawnSystem (every few seconds tries points around the player against its spawn table) and
// RandomFlyingBird (circles its spawn point).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
}

public class Player : Character
{
    public static Player m_localPlayer;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The move happens at once, distantTeleport is ignored and the result is always true; the
        // game's teleport instead shows a loading screen and moves the player only after the
        // target area has loaded.
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public Vector3 GetLookDir() => transform.forward;
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 0.5f;

    private ZNetView m_nview;
    private GameObject m_spawned;
    private float m_nextSpawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        // The spawner never checks for nearby players, the time of day or the network object, so
        // it spawns as soon as nothing is alive and the timer is over; the game's spawner waits
        // for a player within its trigger distance.
        if (m_creaturePrefab == null || m_spawned != null || Time.time < m_nextSpawn) return;
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        m_nextSpawn = Time.time + m_respawnTimeMinuts * 60f;
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    public float m_interval = 4f;

    private readonly System.Random m_rng = new System.Random(1);
    private readonly Dictionary<SpawnData, List<GameObject>> m_spawned = new Dictionary<SpawnData, List<GameObject>>();
    private float m_next;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZoneSystem.instance == null || WorldGenerator.instance == null || Time.time < m_next) return;
        m_next = Time.time + m_interval;
        foreach (SpawnData spawn in m_spawners)
        {
            if (!spawn.m_enabled || spawn.m_prefab == null) continue;
            if (!m_spawned.TryGetValue(spawn, out List<GameObject> live)) m_spawned[spawn] = live = new List<GameObject>();
            live.RemoveAll(g => g == null);
            if (live.Count >= spawn.m_maxSpawned) continue;
            // A point 30..60 m from the player, on the ground.
            float a = (float)(m_rng.NextDouble() * Math.PI * 2.0), r = 30f + 30f * (float)m_rng.NextDouble();
            Vector3 p = player.transform.position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            if (!IsSpawnPointGood(spawn, p)) continue;
            ZoneSystem.instance.GetGroundData(ref p, out Vector3 _, out Heightmap.Biome _, out Heightmap.BiomeArea _, out Heightmap _);
            live.Add(Instantiate(spawn.m_prefab, p, Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f)));
        }
    }

    /// <summary>Biome, biome area, not blocked, altitude above the sea and slope of the ground at the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, Vector3 spawnPoint)
    {
        ZoneSystem zs = ZoneSystem.instance;
        zs.GetGroundData(ref spawnPoint, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea area, out Heightmap _);
        if ((spawn.m_biome & biome) == 0 || (spawn.m_biomeArea & area) == 0 || zs.IsBlocked(spawnPoint)) return false;
        float alt = spawnPoint.y - WorldGenerator.waterLevel;
        if (alt < spawn.m_minAltitude || alt > spawn.m_maxAltitude) return false;
        return normal.y >= Mathf.Cos(Mathf.Deg2Rad * spawn.m_maxTilt) && normal.y <= Mathf.Cos(Mathf.Deg2Rad * spawn.m_minTilt);
    }
}

public class RandomFlyingBird : MonoBehaviour
{
    public float m_flyRange = 20f;
    public float m_minAlt = 5f;
    public float m_maxAlt = 20f;
    public float m_landChance = 0.5f;
    public float m_landDuration = 2f;
    public float m_randomNoiseIntervalMin = 3f;
    public float m_randomNoiseIntervalMax = 6f;
    public GameObject m_flyingModel;
    public GameObject m_landedModel;

    private Vector3 m_spawnPoint;

    private void Awake()
    {
        m_spawnPoint = transform.position;
    }

    private void Update()
    {
        // The bird follows a fixed circle of radius m_flyRange around its spawn point, with its
        // height swinging between m_minAlt and m_maxAlt; the landing, noise and model fields are
        // never read, while the game's bird picks random targets and lands.
        float t = Time.time * 0.3f + GetInstanceID() % 97;
        float alt = Mathf.Lerp(m_minAlt, m_maxAlt, 0.5f + 0.5f * Mathf.Sin(t * 0.7f));
        transform.position = m_spawnPoint + new Vector3(Mathf.Cos(t) * m_flyRange, alt, Mathf.Sin(t) * m_flyRange);
    }
}
