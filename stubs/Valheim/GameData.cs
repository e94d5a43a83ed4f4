// Plain stand-in for Valheim's content (assembly_valheim): the prefabs ZNetScene registers (trees, rocks,
// ores, pickables, creatures and their spawners, birds, building pieces), the locations and the vegetation
// and spawn tables. Templates are kept under one inactive object, so they never wake; Instantiate gives
// live copies.
using System;
using System.Collections.Generic;
using UnityEngine;
using B = Heightmap.Biome;

internal static class GameData
{
    internal const string StartLocation = "StartTemple";

    private static GameObject s_holder;
    private static List<GameObject> s_prefabs;
    private static readonly Dictionary<string, GameObject> s_locations = new Dictionary<string, GameObject>();

    private static Transform Holder()
    {
        if (s_holder == null)
        {
            s_holder = new GameObject("_Prefabs");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
        }
        return s_holder.transform;
    }

    /// <summary>An inactive template: parented first, so adding the components runs no Awake.</summary>
    private static GameObject Template(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ?? Holder(), false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    private static GameObject Net(string name, params Type[] components)
    {
        var all = new List<Type> { typeof(ZNetView) };
        all.AddRange(components);
        GameObject go = Template(name, null, all.ToArray());
        s_prefabs.Add(go);
        return go;
    }

    internal static List<GameObject> Prefabs()
    {
        if (s_prefabs != null) return s_prefabs;
        s_prefabs = new List<GameObject>();
        // Only this fixed handful of prefabs is registered, far fewer than the game's ZNetScene
        // holds.
        foreach (string n in new[] { "Beech1", "Oak1", "Birch1", "FirTree", "Pine1", "SwampTree1" })
            Net(n, typeof(TreeBase));
        foreach (string n in new[] { "Rock_3", "rock4_forest", "Bush01", "MineRock_Tin", "MineRock_Obsidian", "rock4_copper",
                     "silvervein", "mudpile", "mudpile2", "giant_sword1", "giant_sword2", "giant_helmet1", "giant_helmet2" })
            Net(n, typeof(Destructible));
        foreach (string n in new[] { "Pickable_Flint", "Pickable_Stone", "Pickable_Mushroom", "RaspberryBush", "Pickable_Thistle" })
            Net(n, typeof(Pickable));
        foreach (string n in new[] { "stone_wall_2x1", "wood_wall_half" })
            Net(n, typeof(WearNTear));
        Net("sapling_carrot", typeof(Plant));
        Net("VineAsh", typeof(Vine));
        Net("vfx_Place_stone", typeof(TimedDestruction));
        var creatures = new Dictionary<string, GameObject>();
        foreach (string n in new[] { "Wolf", "Ulv", "Fenring", "StoneGolem", "Bat", "Greyling", "Deer", "Boar", "Neck", "Skeleton", "Draugr", "Goblin" })
        {
            GameObject c = Net(n, typeof(Character));
            c.GetComponent<Character>().m_name = n;
            creatures[n] = c;
        }
        foreach (string n in new[] { "Ulv", "Fenring", "StoneGolem", "Bat", "Greyling", "Skeleton", "Draugr" })
            Net("Spawner_" + n, typeof(CreatureSpawner)).GetComponent<CreatureSpawner>().m_creaturePrefab = creatures[n];
        foreach (string n in new[] { "Crow", "Seagal" })
        {
            GameObject bird = Net(n, typeof(RandomFlyingBird));
            RandomFlyingBird rfb = bird.GetComponent<RandomFlyingBird>();
            rfb.m_flyingModel = Template("flying", bird.transform);
            rfb.m_landedModel = Template("landed", bird.transform);
        }
        return s_prefabs;
    }

    /// <summary>A location: a networked root, a leveling/smoothing terrain modifier and two wall pieces.</summary>
    private static GameObject LocationPrefab(string name, float radius)
    {
        if (s_locations.TryGetValue(name, out GameObject go)) return go;
        // Every location is built to the same shape, a leveling and smoothing modifier plus two
        // wall pieces scaled by radius, whereas the game's location prefabs carry their own
        // buildings and content.
        go = Template(name, null, typeof(ZNetView));
        TerrainModifier tm = Template("leveler", go.transform, typeof(TerrainModifier)).GetComponent<TerrainModifier>();
        tm.m_level = true;
        tm.m_levelRadius = radius * 0.6f;
        tm.m_smooth = true;
        tm.m_smoothRadius = radius;
        tm.m_paintRadius = radius * 0.5f;
        for (int i = 0; i < 2; i++)
        {
            GameObject wall = Template(i == 0 ? "stone_wall_2x1" : "wood_wall_half", go.transform, typeof(ZNetView), typeof(WearNTear));
            wall.transform.localPosition = new Vector3(i == 0 ? radius * 0.3f : -radius * 0.3f, 0f, radius * 0.2f);
        }
        s_locations[name] = go;
        return go;
    }

    internal static void BuildTables(ZoneSystem zs)
    {
        void Loc(string name, B biome, int quantity, float radius, float minAlt = 1f, float maxAlt = 1000f)
            => zs.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = name, m_prefab = LocationPrefab(name, radius), m_biome = biome, m_quantity = quantity,
                m_exteriorRadius = radius, m_minAltitude = minAlt, m_maxAltitude = maxAlt,
            });
        Loc(StartLocation, B.Meadows, 1, 20f, 2f);
        Loc("Eikthyrnir", B.Meadows, 2, 20f);
        Loc("WoodFarm1", B.Meadows, 6, 20f);
        Loc("StoneCircle", B.Meadows, 4, 12f);
        Loc("Runestone_Meadows", B.Meadows, 8, 6f);
        Loc("Crypt2", B.BlackForest, 6, 14f);
        Loc("TrollCave02", B.BlackForest, 4, 16f);
        Loc("SwampRuin1", B.Swamp, 4, 14f, 0f);
        Loc("MountainGrave01", B.Mountain, 4, 12f, 40f);
        Loc("DrakeNest01", B.Mountain, 4, 10f, 50f);
        Loc("GoblinCamp2", B.Plains, 4, 24f);

        ZNetScene scene = ZNetScene.instance;
        ZoneSystem.ZoneVegetation Veg(string prefab, B biome, float min, float max, float maxTilt = 35f)
        {
            var v = new ZoneSystem.ZoneVegetation
            {
                m_name = prefab, m_prefab = scene?.GetPrefab(prefab), m_biome = biome, m_min = min, m_max = max,
                m_minAltitude = 0.5f, m_maxTilt = maxTilt, m_scaleMin = 0.8f, m_scaleMax = 1.2f,
            };
            zs.m_vegetation.Add(v);
            return v;
        }
        ZoneSystem.ZoneVegetation Forest(ZoneSystem.ZoneVegetation v, float max, int gMin, int gMax, float radius)
        {
            v.m_inForest = true;
            v.m_forestTresholdMax = max;
            v.m_groupSizeMin = gMin;
            v.m_groupSizeMax = gMax;
            v.m_groupRadius = radius;
            v.m_chanceToUseGroundTilt = 0.2f;
            v.m_randTilt = 4f;
            return v;
        }
        Forest(Veg("Beech1", B.Meadows, 4f, 8f), 1.0f, 1, 3, 6f);
        Veg("Oak1", B.Meadows, 0f, 1.5f);
        Forest(Veg("Birch1", B.Meadows | B.Plains, 1f, 3f), 1.1f, 1, 2, 5f);
        Forest(Veg("FirTree", B.BlackForest | B.Mountain, 6f, 12f, 45f), 1.15f, 2, 4, 8f);
        Forest(Veg("Pine1", B.BlackForest, 2f, 5f), 1.0f, 1, 3, 6f);
        Forest(Veg("SwampTree1", B.Swamp, 3f, 6f), 2f, 1, 2, 6f).m_minAltitude = -1f;
        Veg("Bush01", B.Meadows | B.BlackForest, 2f, 5f).m_chanceToUseGroundTilt = 1f;
        Veg("Rock_3", B.Meadows | B.BlackForest | B.Plains, 0f, 2f, 60f).m_chanceToUseGroundTilt = 1f;
        Veg("rock4_forest", B.BlackForest, 1f, 2f, 60f);
        ZoneSystem.ZoneVegetation flint = Veg("Pickable_Flint", B.Meadows | B.BlackForest, 0f, 2f);
        flint.m_minAltitude = -1f;
        flint.m_maxAltitude = 2f;
        Veg("Pickable_Stone", B.Meadows, 1f, 2f);
        Forest(Veg("Pickable_Mushroom", B.Meadows | B.BlackForest, 1f, 3f), 1.2f, 1, 3, 3f);
        Veg("RaspberryBush", B.Meadows, 0f, 2f);
        Veg("Pickable_Thistle", B.BlackForest, 0f, 1f);
        ZoneSystem.ZoneVegetation tin = Veg("MineRock_Tin", B.BlackForest, 0f, 1f);
        tin.m_minAltitude = -1f;
        tin.m_maxAltitude = 2f;
        Veg("rock4_copper", B.BlackForest, 0f, 1f, 30f);
        Veg("silvervein", B.Mountain, 0f, 1f, 50f).m_biomeArea = Heightmap.BiomeArea.Median;
        Veg("MineRock_Obsidian", B.Mountain, 0f, 1f, 50f);
        Veg("mudpile", B.Swamp, 0f, 1f).m_minAltitude = -1f;
    }

    internal static void BuildSpawnTable(SpawnSystem ss)
    {
        ZNetScene scene = ZNetScene.instance;
        void Spawn(string prefab, B biome, int max, float minAlt = 0f, float maxAlt = 1000f)
            => ss.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = prefab, m_prefab = scene?.GetPrefab(prefab), m_biome = biome, m_maxSpawned = max,
                m_minAltitude = minAlt, m_maxAltitude = maxAlt,
            });
        // The spawn table holds one entry per creature with only biome, count and altitude limits;
        // the game's spawn data also has conditions that this stub's SpawnData lacks, such as time
        // of day.
        Spawn("Deer", B.Meadows, 2);
        Spawn("Boar", B.Meadows, 2);
        Spawn("Neck", B.Meadows, 1, -1f, 2f);
        Spawn("Greyling", B.BlackForest, 2);
        Spawn("Skeleton", B.BlackForest, 1);
        Spawn("Draugr", B.Swamp, 2);
        Spawn("Wolf", B.Mountain, 2, 20f);
        Spawn("Goblin", B.Plains, 2);
        Spawn("Crow", B.Meadows | B.BlackForest, 1);
    }
}
