/*
 * Finishes a buffered bake download from the network and saves it as the bake file for the current
 * seed and config hash, then flags a hot reload. It also keeps the cave placement table, loading
 * it from a text config file, or from a compiled fallback when the file defines no placements. The
 * loaded rules are matched to scene prefabs lazily, and the file is re-read when its timestamp
 * changes. Small helpers supply the active scale, cell sizes and world seed, build a seeded noise
 * pool, cap the zone-face cache, and find the direction away from the nearest ocean.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Does nothing unless a download is active and its buffer exists. It reads the sender's
        /// total byte count and ends the download. The buffer is copied out and released before the
        /// length check, so a corrupt transfer is also cleared. Only a transfer whose length
        /// matches is written to disk and triggers a reload.
        /// </summary>
        internal static void RPC_BakeEnd(long sender, ZPackage pkg)
        {
            if (!_bakeDownloadActive || _bakeDownloadBuffer == null) return;

            int totalBytes = pkg.ReadInt();
            _bakeDownloadActive = false;

            BakeProgressUI.Hide();

            byte[] data = _bakeDownloadBuffer.ToArray();
            _bakeDownloadBuffer.Dispose();
            _bakeDownloadBuffer = null;

            // If 1000 bytes were announced and 998 arrived, nothing is written and the existing
            // bake file is left as it was.
            if (data.Length != totalBytes)
            {
                Log.LogError($"[ProceduralTerrain] Bake download corrupt: got {data.Length} bytes, expected {totalBytes}.");
                return;
            }

            int seed = WorldSeed();
            uint cfgHash = ComputeCfgHash();
            // The path is built from both the seed and the config hash, so bakes for different
            // worlds or settings are stored under separate names.
            string bakeFile = BakeFilePath(seed, cfgHash);
            Directory.CreateDirectory(PTConfigDir);
            // The current bake stream is closed before WriteAllBytes replaces the file, so the old
            // file is not held open while it is overwritten.
            CloseBakeStream();
            File.WriteAllBytes(bakeFile, data);

            // If no timer was started, the log reports 0.0s instead of failing.
            long ms = _bakeDownloadTimer?.ElapsedMilliseconds ?? 0;
            Log.LogInfo($"[ProceduralTerrain] Bake downloaded in {ms / 1000.0:F1}s — written to {bakeFile}. Reloading.");

            // Clearing the cached bake and the attempted flag lets the next load read the newly
            // written file, and _hotReloadPending marks that a reload is due.
            _bakeData = null;
            _bakeLoadAttempted = false;
            _hotReloadPending = true;
        }

        // Compiled placement table, used when the config file defines no placements.
        internal static List<Placement> BuildBuiltinPlacements()
        {
            // Each rule below builds its own HashSet from mtn, so changing one rule's Biomes later
            // cannot affect another rule.
            HashSet<Heightmap.Biome> mtn = new() { Heightmap.Biome.Mountain };
            List<Placement> list = new();
            list.Add(OreRule("tin", new[] { "MineRock_Tin" }, 10f, 0f, false, 0f, 60f, 4f));
            list.Add(OreRule("flint", new[] { "Pickable_Flint" }, 7f, 0f, false, 0f, 60f, 4f));
            list.Add(OreRule("obsidian", new[] { "MineRock_Obsidian" }, 4f, 0f, false, 0f, 60f, 4f));
            list.Add(OreRule("copper", new[] { "rock4_copper" }, 10f, 1f, true, 0f, 60f, 6f));
            list.Add(OreRule("muddyscrap", new[] { "mudpile2", "mudpile" }, 10f, 4f, true, 0f, 60f, 4f));
            list.Add(OreRule("silver", new[] { "silvervein" }, 2f, 4f, true, 0f, 60f, 4f));
            list.Add(new Placement
            {
                Name = "giant_sword",
                Kind = PlacementKind.Object,
                Biomes = new HashSet<Heightmap.Biome>(mtn),
                PrefabCands = new[] { "giant_sword1", "giant_sword2" },
                Weight = 1f,
                Prob = 0.02f,
                Cap = 1,
                Spacing = 40f,
                FloorOnly = true,
                Upright = true,
                DepthMin = 40f,
                ZoneChance = 0.2f,
            });
            list.Add(new Placement
            {
                Name = "giant_helmet",
                Kind = PlacementKind.Object,
                Biomes = new HashSet<Heightmap.Biome>(mtn),
                PrefabCands = new[] { "giant_helmet1", "giant_helmet2" },
                Weight = 1f,
                Prob = 0.02f,
                Cap = 1,
                Spacing = 40f,
                FloorOnly = true,
                Upright = true,
                DepthMin = 40f,
                ZoneChance = 0.2f,
            });
            list.Add(SpawnerRule("wolf", new[] { "Spawner_Ulv" }, "Wolf", 8f, 7));
            list.Add(SpawnerRule("fenring", new[] { "Spawner_Fenring" }, null, 1f, 2));
            list.Add(SpawnerRule("golem", new[] { "Spawner_StoneGolem" }, null, 1f, 1));
            // Unlike the relic objects, bats are not floor-only and use DepthFull rather than
            // DepthMin. They allow up to 20 spawners packed 4 units apart.
            list.Add(new Placement
            {
                Name = "bat",
                Kind = PlacementKind.Spawner,
                Biomes = new HashSet<Heightmap.Biome>(mtn),
                PrefabCands = new[] { "Spawner_Bat" },
                Weight = 1f,
                Prob = 0.02f,
                Cap = 20,
                Spacing = 4f,
                DepthFull = 60f,
            });
            return list;
        }

        /// <summary>
        /// The next ResolvePlacements call will look up every prefab again instead of returning
        /// early.
        /// </summary>
        internal static void InvalidatePlacementResolution() { _placementsResolved = false; }

        // ------------------------------------------------------------
        // Data-driven placement table (cave content as readable text)
        // ------------------------------------------------------------
        // Parse one [Placement: name] block into a Placement (null = skipped,
        // kvs = the block's lowercased key→value lines, file order).
        internal static Placement ParsePlacement(string name, List<(string k, string v)> kvs)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // A value that fails to parse keeps the current field value, so "weight=abc" leaves
            // Weight at its default or at an earlier line's value.
            float F(string s, float def) => float.TryParse(s, NumberStyles.Float, inv, out float x) ? x : def;
            Placement p = new() { Name = name };
            bool hasKind = false;
            // Lines are applied in file order, so a repeated key overrides the earlier one. Keys
            // this switch does not list are ignored without a warning.
            foreach ((string k, string v) in kvs)
            {
                switch (k)
                {
                    case "kind":
                        // An unrecognised kind rejects the whole block, not just this line.
                        if (v.Equals("spawner", StringComparison.OrdinalIgnoreCase)) p.Kind = PlacementKind.Spawner;
                        else if (v.Equals("object", StringComparison.OrdinalIgnoreCase)) p.Kind = PlacementKind.Object;
                        else { Log.LogWarning($"[PT-cave] placement '{name}': unknown kind '{v}' (object|spawner)."); return null; }
                        hasKind = true;
                        break;
                    case "biome":
                        foreach (string bn in v.Split(','))
                        {
                            string t = bn.Trim();
                            if (t.Length == 0) continue;
                            // "*" or "all" adds every Heightmap.Biome value. Names are matched
                            // case-insensitively, and unknown names are skipped with a warning
                            // while the rest of the list still applies.
                            if (t == "*" || t.Equals("all", StringComparison.OrdinalIgnoreCase))
                                foreach (Heightmap.Biome bio in Enum.GetValues(typeof(Heightmap.Biome))) p.Biomes.Add(bio);
                            else if (Enum.TryParse(t, true, out Heightmap.Biome bv)) p.Biomes.Add(bv);
                            else Log.LogWarning($"[PT-cave] placement '{name}': unknown biome '{t}'.");
                        }
                        break;
                    // prefab and chassis are aliases. The later line replaces the list rather than
                    // adding to it, and blank entries are dropped, so "a, ,b" becomes [a, b].
                    case "prefab": case "chassis":
                        p.PrefabCands = v.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                        break;
                    case "creature":                p.CreatureOverride = string.IsNullOrWhiteSpace(v) ? null : v.Trim(); break;
                    case "weight":      p.Weight     = F(v, p.Weight);     break;
                    case "prob":        p.Prob       = F(v, p.Prob);       break;
                    case "biomepure":   p.BiomePure  = F(v, p.BiomePure);  break;
                    // The value is parsed as a float and then truncated, so "cap=3.9" gives 3.
                    case "cap":         p.Cap        = (int)F(v, p.Cap);   break;
                    case "spacing":     p.Spacing    = F(v, p.Spacing);    break;
                    case "depthmin":    p.DepthMin   = F(v, p.DepthMin);   break;
                    case "depthfull":   p.DepthFull  = F(v, p.DepthFull);  break;
                    case "zonechance":  p.ZoneChance = F(v, p.ZoneChance); break;
                    // floor and surface count any value except "0" or "false" as true, so "yes"
                    // enables them. upright is the reverse: only "1" or "true" enables it.
                    case "floor":       p.FloorOnly  = v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase); break;
                    case "embed":       p.Embed      = F(v, p.Embed);      break;
                    case "cover":       p.Cover      = F(v, p.Cover);      break;
                    case "lift":        p.Lift       = F(v, p.Lift);       break;
                    case "upright":     p.Upright    = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "surface":     p.Surface    = v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase); break;
                    case "miny":        p.MinY       = F(v, p.MinY);       break;
                    case "minnormaly":  p.MinNormalY = F(v, p.MinNormalY); break;
                    case "randtilt":    p.RandTilt   = F(v, p.RandTilt);   break;
                }
            }
            // Validation runs after every line has been read, so kind, biome and prefab may appear
            // in any order within the block.
            if (!hasKind)              { Log.LogWarning($"[PT-cave] placement '{name}': missing kind= (object|spawner)."); return null; }
            if (p.Biomes.Count == 0)   { Log.LogWarning($"[PT-cave] placement '{name}': no biome= — rule is inert."); return null; }
            if (p.PrefabCands.Length == 0) { Log.LogWarning($"[PT-cave] placement '{name}': no prefab=/chassis=."); return null; }
            return p;
        }

        private static void ResolvePlacements()
        {
            // The result is cached until InvalidatePlacementResolution clears the flag.
            if (_placementsResolved) return;
            ZNetScene scene = ZNetScene.instance;
            // With no scene yet, it returns without setting the flag, so a later call tries again.
            if (scene == null) return;
            foreach (Placement p in _placements)
            {
                List<GameObject> found = new();
                List<string> missing = new();
                foreach (string want in p.PrefabCands)
                {
                    GameObject g = scene.GetPrefab(want);
                    // Names that are not found are left out of Resolved, which can therefore be
                    // empty. The log lists them as MISSING.
                    if (g != null) found.Add(g);
                    else missing.Add(want);
                }
                p.Resolved = found.ToArray();
                // A null or empty override gives hash 0, and 0 is also the value the log line
                // below treats as "no override".
                p.CreatureHash = string.IsNullOrEmpty(p.CreatureOverride) ? 0 : p.CreatureOverride.GetStableHashCode();
                string ovr = p.CreatureHash != 0 ? $" → {p.CreatureOverride}" : "";
                string miss = missing.Count > 0 ? "  MISSING (won't resolve): [" + string.Join(",", missing) + "]" : "";
                // For example, "pool=1/2 [giant_sword1]" means one of the two candidate names
                // matched a prefab.
                Log.LogInfo($"[PT-cave] resolve {p.Name} ({p.Kind}): pool={found.Count}/{p.PrefabCands.Length} [" + string.Join(",", found.ConvertAll(g => g.name)) + $"]{ovr}{miss}");
            }
            _placementsResolved = true;
        }

        internal static string PlacementConfigPath => Path.Combine(PTConfigDir, "placements.cfg");

        /// <summary>
        /// Creates the default file if needed. The first pass groups non-comment lines into
        /// bracketed sections, and the second pass reads placements, CaveContent and Vegetation
        /// from those sections. Sections with any other name are ignored.
        /// </summary>
        internal static void LoadPlacementConfig()
        {
            string path = PlacementConfigPath;
            if (!File.Exists(path))
                WriteDefaultPlacementConfig(path);

            List<(string sec, List<(string k, string v)> kvs)> blocks = new();
            List<(string k, string v)> current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string t = raw.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                // Any line starting with '[' opens a new block. Trimming the brackets turns
                // "[Placement: bats]" into "Placement: bats".
                if (t[0] == '[') { current = new List<(string, string)>(); blocks.Add((t.Trim('[', ']').Trim(), current)); continue; }
                // key=value lines that come before the first section have no block and are
                // dropped.
                if (current == null) continue;
                int eq = t.IndexOf('=');
                if (eq < 0) continue;
                string val = t.Substring(eq + 1);
                // Anything after a '#' in a value is treated as a comment, so a value cannot
                // contain '#'.
                int hash = val.IndexOf('#');
                if (hash >= 0) val = val.Substring(0, hash);
                // Keys are lowercased, which makes them case-insensitive, but values keep their
                // case.
                current.Add((t.Substring(0, eq).Trim().ToLowerInvariant(), val.Trim()));
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            List<Placement> list = new();
            foreach ((string section, List<(string k, string v)> kvs) in blocks)
            {
                if (section.StartsWith("Placement:", StringComparison.OrdinalIgnoreCase))
                {
                    // 10 is the length of "Placement:", so "Placement: bats" gives the name
                    // "bats".
                    Placement p = ParsePlacement(section.Substring(10).Trim(), kvs);
                    if (p != null) list.Add(p);
                }
                else if (section.Equals("CaveContent", StringComparison.OrdinalIgnoreCase))
                {
                    foreach ((string k, string v) in kvs)
                    {
                        // Here only the exact strings "1" or "true" turn the setting on, so "True"
                        // counts as false. Numeric values are clamped to zero or above, and keys
                        // that fail to parse leave the previous value.
                        if (k == "enabled") _caveContent = v == "1" || v == "true";
                        else if (k == "objectprob" && float.TryParse(v, NumberStyles.Float, inv, out float f)) _ccObjectProb = Mathf.Max(0f, f);
                        else if (k == "objectcap" && int.TryParse(v, out int oc)) _ccObjectCap = Mathf.Max(0, oc);
                        else if (k == "objectspacing" && float.TryParse(v, NumberStyles.Float, inv, out float os)) _ccObjectSpacing = Mathf.Max(0f, os);
                        else if (k == "spawnerprob" && float.TryParse(v, NumberStyles.Float, inv, out float sp)) _ccSpawnerProb = Mathf.Max(0f, sp);
                        else if (k == "spawnercap" && int.TryParse(v, out int sc)) _ccSpawnerCap = Mathf.Max(0, sc);
                        else if (k == "spawnerspacing" && float.TryParse(v, NumberStyles.Float, inv, out float ss)) _ccSpawnerSpacing = Mathf.Max(0f, ss);
                    }
                }
                else if (section.Equals("Vegetation", StringComparison.OrdinalIgnoreCase))
                {
                    foreach ((string k, string v) in kvs)
                    {
                        // The maxtilt value is clamped to 0–90 and supportradius to 0.5–8, so
                        // supportradius=12 becomes 8.
                        if (k == "disable") { bool d = v == "1" || v == "true"; _disableVegetation = d; }
                        else if (k == "conform") _vegetationConform = v != "0" && v != "false";
                        else if (k == "maxtilt" && float.TryParse(v, NumberStyles.Float, inv, out float mt)) _vegMaxTilt = Mathf.Clamp(mt, 0f, 90f);
                        else if (k == "supportradius" && float.TryParse(v, NumberStyles.Float, inv, out float sr)) _vegSupportRadius = Mathf.Clamp(sr, 0.5f, 8f);
                    }
                }
            }
            // Placements defined in the file replace the built-in table completely. Without any,
            // the built-ins are used only when cave content is enabled; otherwise the table is
            // empty.
            _placements = list.Count > 0 ? list : (_caveContent ? BuildBuiltinPlacements() : new List<Placement>());
            // The placement list has just been replaced, so the prefab lookup must run again.
            InvalidatePlacementResolution();
            // The timestamp is stored here so the watcher does not reload the file straight after
            // this load.
            _placementCfgLastWrite = File.GetLastWriteTimeUtc(path);
            Log.LogInfo($"[ProceduralTerrain] Placement config loaded: {_placements.Count} placements, cavecontent={_caveContent}, veg(conform={_vegetationConform},maxTilt={_vegMaxTilt:F0},disable={_disableVegetation}).");
        }

        // Hot reload: editing the .cfg while the game runs re-parses it
        // when its last-write timestamp changes.
        internal static void WatchPlacementConfigReload()
        {
            // Runs each time it is called and reloads only when the file's timestamp differs from
            // the one stored at the last load.
            DateTime stamp = File.GetLastWriteTimeUtc(PlacementConfigPath);
            if (stamp != _placementCfgLastWrite)
            {
                _placementCfgLastWrite = stamp;
                LoadPlacementConfig();
            }
        }

        /// <summary>
        /// Copies the embedded default config text to disk, creating the folder first.
        /// </summary>
        private static void WriteDefaultPlacementConfig(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, ReadEmbeddedConfig("ProceduralTerrain.placements.cfg"));
            Log.LogInfo($"[ProceduralTerrain] Wrote default placement config to {path}");
        }

        // ==============================================================
        // Baked terrain — the load contract
        // ==============================================================

        internal static float ActiveScale()
        {
            // The scale comes from _scale if it is a positive float, then from the static field
            // read through reflection, and otherwise 1. Zero or negative values are skipped.
            if (_scale is float p && p > 0) return p;
            if (_scaleField != null && _scaleField.GetValue(null) is float f && f > 0) return f;
            return 1f;
        }

        /// <summary>
        /// Values below 1 become 1, so callers always get a cell size of at least one voxel.
        /// </summary>
        internal static int CellVox  => _coarseXZ >= 1 ? _coarseXZ : 1;    // = _coarseXZ
        internal static int CellVoxY => _coarseY  >= 1 ? _coarseY  : 1;    // = _coarseY
        internal static int WorldSeed()
        {
            World w = WorldGenerator.instance?.m_world;
            // Without a generator or world, 12345 is returned. The bake path and noise seeds then
            // use that value instead of the real seed.
            if (w == null) return 12345; // safe fallback
            return w.m_seed;
        }
        // ==============================================================
        // Noise pools
        // ==============================================================

        internal static void RebuildNoisePool(int count)
        {
            // Generator i is seeded with baseSeed + 1337 + i*7919. With seed 100, generator 2 gets
            // 100 + 1337 + 15838 = 17275. The frequency is set to 1, so callers must scale the
            // coordinates they pass in.
            _noiseCount = count;
            int baseSeed = WorldSeed();
            FastNoiseLite[] pool = new FastNoiseLite[count];
            for (int i = 0; i < count; i++)
            {
                FastNoiseLite fn = new(baseSeed + 1337 + i * 7919);
                fn.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                fn.SetFrequency(1f);
                pool[i] = fn;
            }
            // The new array replaces the old one only after it is fully built, so code reading
            // _noisePool never sees a half-filled pool.
            _noisePool = pool;
        }

        /// <summary>
        /// Stores the entry and queues its key. Then it removes the oldest queued keys until the
        /// count is back within ZoneFaceCap or the queue is empty. The key just added is never the
        /// one removed.
        /// </summary>
        internal static void PutZoneFace((int, int) key, ZoneFaceCache c)
        {
            _zoneFaceCache[key] = c;
            _zoneFaceOrder.Enqueue(key);
            while (_zoneFaceCache.Count > ZoneFaceCap && _zoneFaceOrder.TryDequeue(out var k))
                if (!k.Equals(key)) _zoneFaceCache.TryRemove(k, out var _);
        }

        // Searches rings of growing radius for the nearest ocean sample;
        // inland points away from it.
        private static bool CanalNearestOcean(WorldGenerator wg, float wx, float wz, float maxR, out Vector2 inland)
        {
            inland = Vector2.zero;
            // Rings are spaced 8 units apart, out to maxR. If maxR is below 8, no ring is checked
            // and the result is false.
            for (float r = 8f; r <= maxR; r += 8f)
            {
                // Each ring takes at least 8 samples, or about one sample per 4 units of radius: r
                // = 64 gives 16.
                int steps = Mathf.Max(8, Mathf.RoundToInt(r / 4f));
                float bestSq = float.MaxValue;
                Vector2 best = Vector2.zero;
                bool found = false;
                for (int s = 0; s < steps; s++)
                {
                    float ang = s * 6.2831855f / steps;
                    float x = wx + r * Mathf.Cos(ang);
                    float z = wz + r * Mathf.Sin(ang);
                    if (wg.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Ocean)
                    {
                        float dSq = (x - wx) * (x - wx) + (z - wz) * (z - wz);
                        // All samples on one ring are the same distance r from the centre, so the
                        // strict < comparison keeps the first ocean sample found on that ring.
                        if (dSq < bestSq)
                        {
                            bestSq = dSq;
                            best = new Vector2(x - wx, z - wz);
                            found = true;
                        }
                    }
                }
                // The first ring with any ocean sample ends the search, so a nearer ring always
                // takes priority over a farther one.
                if (found)
                {
                    // The offset points toward the ocean. Negating and normalising it gives a unit
                    // vector pointing inland.
                    inland = (-best).normalized;
                    return true;
                }
            }
            return false;
        }
    }
}
