/*
 * Places cave content on the crossings of a zone's cached field columns, and runs the
 * server–client exchange of config text, location lists and bake files over routed RPCs.
 * PlaceCaveContent sorts the placements for the zone's biome into objects, spawners and
 * depth-ramped layers. It then walks every column for sign changes and hands each crossing to
 * PickPlacement and TryPlace through one CaveZoneContext passed by ref. The location helpers read
 * ZoneSystem's instance dictionary by reflection to fill _locationPositions, which LocationFactor
 * turns into a fade near locations. On a client, a received location list triggers PTBakeQuery,
 * then PTBakeInfo, then PTBakeRequest, then a stream of PTBakeChunk packets and a final PTBakeEnd.
 */
using MoonSharp.Interpreter;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Per-zone state shared by the cave content placement helpers.</summary>
        private struct CaveZoneContext
        {
            /// <summary>
            /// The caller's list, stored before any early return so every helper that gets the
            /// context sees the same list.
            /// </summary>
            public List<GameObject> spawnedObjects;
            public WorldGenerator generator;
            /// <summary>
            /// World units per grid cell: column ix maps to world X as (originX + ix) * scale, and
            /// grid level L to height (extLo + L) * scale.
            /// </summary>
            public float scale;
            /// <summary>
            /// Zone origin in grid cells; it also seeds every CCRand draw, so a zone gets the same
            /// placements on every run.
            /// </summary>
            public int originX;
            public int originZ;
            public ZoneField field;
            public bool ghost;
            /// <summary>
            /// Per-placement results that the helpers fill; this method only reads them for the
            /// summary log at the end.
            /// </summary>
            public Dictionary<Placement, PlaceState> stats;
            /// <summary>
            /// Columns per side; the field holds width * width columns.
            /// </summary>
            public int width;
        }

        // Cave content: scatter objects, spawners and layered placements on the
        // surface crossings of a zone's cached SDF columns. Deterministic per
        // (column, crossing) seed so placements are repeatable.
        internal static void PlaceCaveContent(Vector3 zoneCenterPos, object mode, List<GameObject> spawnedObjects)
        {
            // default zeroes every field; the struct is then passed by ref so that changes the
            // helpers make to it persist across crossings.
            CaveZoneContext ctx = default;
            ctx.spawnedObjects = spawnedObjects;
            // Returns before any world access when cave content is off or nothing is configured.
            if (!_caveContent || _placements.Count == 0)
                return;
            ctx.generator = WorldGenerator.instance;
            if (ctx.generator == null)
                return;

            // Both calls run for every zone, before the filter below reads placement.Resolved.
            CaveContentDump();
            ResolvePlacements();

            // The biome is sampled once at the zone centre, so every column in the zone uses the
            // same placement set.
            Heightmap.Biome biome = ctx.generator.GetBiome(zoneCenterPos.x, zoneCenterPos.z, 0.02f, false);
            // This counter is shared with the cache-miss warning below, which only fires while it
            // is under 5, so both logs fall silent after the first zones.
            if (_ccLogged < 25)
            {
                _ccLogged++;
                Log.LogDebug(string.Format("[PT-cave] zone center ({0:F0},{1:F0}) biome={2}", zoneCenterPos.x, zoneCenterPos.z, biome));
            }

            List<Placement> objects = new List<Placement>();
            List<Placement> spawners = new List<Placement>();
            List<Placement> layers = new List<Placement>();
            foreach (Placement placement in _placements)
            {
                if (placement.Resolved.Length == 0 || !placement.Biomes.Contains(biome))
                    continue;
                // A non-negative Prob marks a layer whatever its Kind; only a negative Prob routes
                // by Kind. For example, Prob 0.3 with Kind Spawner still goes to layers.
                if (placement.Prob >= 0f)
                    layers.Add(placement);
                else if (placement.Kind == PlacementKind.Spawner)
                    spawners.Add(placement);
                else
                    objects.Add(placement);
            }
            if (objects.Count == 0 && spawners.Count == 0 && layers.Count == 0)
                return;

            ctx.scale = ActiveScale();
            (int, int) origin = ZoneOriginFromWorld(zoneCenterPos.x, zoneCenterPos.z, ctx.scale);
            ctx.originX = origin.Item1;
            ctx.originZ = origin.Item2;
            if (!_sdfCache.TryGetValue(string.Format("{0},{1}", ctx.originX, ctx.originZ), out ctx.field))
            {
                if (_ccLogged < 5)
                {
                    _ccLogged++;
                    Log.LogWarning(string.Format("[PT-cave] zone ({0},{1}) SDF not cached — skipped.", ctx.originX, ctx.originZ));
                }
                return;
            }

            // mode arrives as object and is compared by its text; any value other than "Ghost"
            // spawns normally.
            ctx.ghost = mode.ToString() == "Ghost";
            ctx.stats = new Dictionary<Placement, PlaceState>();

            bool[] layerActive = new bool[layers.Count];
            // Each layer decides once per zone whether it takes part: a ZoneChance of 1 or more
            // always does, otherwise a draw with salt 6 from the zone origin and layer index must
            // fall under the chance.
            for (int i = 0; i < layers.Count; i++)
                layerActive[i] = layers[i].ZoneChance >= 1f || CCRand(ctx.originX, ctx.originZ, i, 6) < layers[i].ZoneChance;

            // Both caps count across the whole zone, not per column.
            int objectCount = 0;
            int spawnerCount = 0;
            ctx.width = ctx.field.width;
            for (int ix = 0; ix < ctx.width; ix++)
            {
                for (int iz = 0; iz < ctx.width; iz++)
                {
                    // Columns are stored with ix as the slow index: width 32, ix 2, iz 5 gives
                    // column 69.
                    int col = ix * ctx.width + iz;
                    int start = ctx.field.colStart[col];
                    // A negative start marks a column with no stored band.
                    if (start < 0)
                        continue;
                    // The column's len samples begin at band[off], and sample k stands for grid
                    // level start + k.
                    int len = ctx.field.colLen[col];
                    int off = ctx.field.colOff[col];

                    // topmost sign change in this column
                    int top = -1;
                    // The loop keeps overwriting top, so it ends at the highest k where two
                    // adjacent samples differ in sign; a column without a crossing is skipped.
                    for (int k = 1; k < len; k++)
                    {
                        if (ctx.field.band[off + k - 1] < 0 != ctx.field.band[off + k] < 0)
                            top = start + k;
                    }
                    if (top < 0)
                        continue;

                    // topY is the highest crossing and the reference for depth at every crossing
                    // in this column.
                    float topY = (ctx.field.extLo + top) * ctx.scale;
                    float worldX = (ctx.originX + ix) * ctx.scale;
                    float worldZ = (ctx.originZ + iz) * ctx.scale;
                    // Crossings are numbered from 1 upward, and the number is part of every seed,
                    // so each crossing in a column draws independently.
                    int crossing = 0;
                    for (int k = 1; k < len; k++)
                    {
                        bool below = ctx.field.band[off + k - 1] < 0;
                        bool above = ctx.field.band[off + k] < 0;
                        if (below == above)
                            continue;

                        int level = start + k;
                        crossing++;
                        float y = (ctx.field.extLo + level) * ctx.scale;
                        // For example, with scale 0.5 the top at level 40 and this crossing at
                        // level 30, depth is 5 world units; within 1 unit of the top the crossing
                        // counts as surface and depth is clamped to 0.
                        float depth = topY - y;
                        bool surface = depth <= 1f;
                        if (surface)
                            depth = 0f;
                        // True when the lower sample is negative and the upper one is not; the
                        // opposite transition is passed as false.
                        bool floor = below && !above;
                        // Salt 7 gives one yaw per crossing, shared by the object, the spawner and
                        // every layer placed there.
                        float yaw = CCRand(ctx.originX + ix, ctx.originZ + iz, crossing, 7) * 360f;

                        // Salts 1 and 2 keep the object and spawner draws apart. The counter only
                        // rises when TryPlace reports success, so a failed pick or spawn does not
                        // use up the cap.
                        if (objectCount < _ccObjectCap && objects.Count > 0 && CCRand(ctx.originX + ix, ctx.originZ + iz, crossing, 1) < _ccObjectProb)
                        {
                            // The pick salt differs for objects (3) and spawners (10), so the two
                            // choices at one crossing don't move together.
                            Placement pick = PickPlacement(objects, floor, depth, ix, iz, crossing, 3, ref ctx);
                            if (pick != null && TryPlace(pick, ix, iz, crossing, floor, surface, y, worldX, worldZ, yaw, ref ctx))
                                objectCount++;
                        }
                        if (spawnerCount < _ccSpawnerCap && spawners.Count > 0 && CCRand(ctx.originX + ix, ctx.originZ + iz, crossing, 2) < _ccSpawnerProb)
                        {
                            Placement pick = PickPlacement(spawners, floor, depth, ix, iz, crossing, 10, ref ctx);
                            if (pick != null && TryPlace(pick, ix, iz, crossing, floor, surface, y, worldX, worldZ, yaw, ref ctx))
                                spawnerCount++;
                        }
                        // Layers have no cap and add to neither counter, so several layers can
                        // place at the same crossing.
                        for (int li = 0; li < layers.Count; li++)
                        {
                            if (!layerActive[li])
                                continue;
                            Placement layer = layers[li];
                            float ramp = layer.Ramp(depth);
                            // The chance is Prob times the depth ramp: Prob 0.2 at a ramp of 0.5
                            // places when the draw is under 0.1. A ramp of 0 or less skips the
                            // layer, and salt 20 + li is unique per layer.
                            if (ramp <= 0f || CCRand(ctx.originX + ix, ctx.originZ + iz, crossing, 20 + li) >= layer.Prob * ramp)
                                continue;
                            TryPlace(layer, ix, iz, crossing, floor, surface, y, worldX, worldZ, yaw, ref ctx);
                        }
                    }
                }
            }

            // Only placements with a nonzero count are listed, and nothing is logged when the
            // total is 0.
            if (ctx.stats.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                int total = 0;
                foreach (KeyValuePair<Placement, PlaceState> kv in ctx.stats)
                {
                    if (kv.Value.count > 0)
                    {
                        sb.Append(string.Format(" {0}={1}", kv.Key.Name, kv.Value.count));
                        total += kv.Value.count;
                    }
                }
                if (total > 0)
                    Log.LogDebug(string.Format("[PT-cave] zone ({0},{1}):{2}", ctx.originX, ctx.originZ, sb));
            }
        }

        /// <summary>
        /// Compares squared distances, which avoids a square root, and returns at the first point
        /// strictly closer than min. It gives false for an empty list, and also when min is 0.
        /// </summary>
        private static bool TooClose(List<Vector3> pts, Vector3 p, float min)
        {
            float minSq = min * min;
            for (int i = 0; i < pts.Count; i++)
            {
                if ((pts[i] - p).sqrMagnitude < minSq)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Ghost init brackets Instantiate, and the new object joins spawnedObjects only in ghost
        /// mode. A nonzero overrideCreature is written to the object's ZDO under
        /// CreatureSpawnerOverridePatch.Key; if ZNetScene resolves it to a prefab with a Character,
        /// the spawner's creature is swapped as well. Any exception is logged and yields false.
        /// </summary>
        private static bool SpawnCave(GameObject prefab, Vector3 pos, Quaternion rot, bool ghost, List<GameObject> spawnedObjects, int overrideCreature = 0)
        {
            try
            {
                if (ghost)
                    ZNetView.StartGhostInit();
                GameObject go = Instantiate(prefab, pos, rot);
                if (ghost)
                {
                    spawnedObjects.Add(go);
                    ZNetView.FinishGhostInit();
                }
                if (overrideCreature != 0)
                {
                    go.GetComponent<ZNetView>()?.GetZDO()?.Set(CreatureSpawnerOverridePatch.Key, overrideCreature, false);
                    CreatureSpawner spawner = go.GetComponent<CreatureSpawner>();
                    GameObject creature = ZNetScene.instance?.GetPrefab(overrideCreature);
                    if (spawner != null && creature != null && creature.GetComponent<Character>() != null)
                        spawner.m_creaturePrefab = creature;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[PT-cave] spawn " + prefab.name + " failed: " + ex.Message);
                // The ghost bracket is also closed on failure, so a throw from Instantiate does
                // not leave ghost init open.
                if (ghost)
                    ZNetView.FinishGhostInit();
                return false;
            }
        }

        /// <summary>
        /// Returns the height of the crossing in column (nix, niz) nearest to targetY; for example,
        /// crossings at 12 and 20 with target 17 give 20. An out-of-grid column, an empty column or
        /// one without a crossing returns fallback.
        /// </summary>
        private static float NearestCrossingY(ZoneField field, int nix, int niz, int width, float targetY, float s, float fallback)
        {
            if (nix < 0 || nix >= width || niz < 0 || niz >= width)
                return fallback;
            int col = nix * width + niz;
            int start = field.colStart[col];
            if (start < 0)
                return fallback;
            int len = field.colLen[col];
            int off = field.colOff[col];
            float best = fallback;
            float bestDist = 1e9f;
            for (int k = 1; k < len; k++)
            {
                if (field.band[off + k - 1] < 0 != field.band[off + k] < 0)
                {
                    float y = (field.extLo + start + k) * s;
                    float dist = Mathf.Abs(y - targetY);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = y;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Central differences over two cells: xPos 3, xNeg 1 and s 1 give dx 1 and a normal of
        /// about (-0.71, 0.71, 0). A missing neighbour falls back to cyY, so at the grid edge only
        /// the inner side adds slope.
        /// </summary>
        private static Vector3 CaveFloorNormal(ZoneField field, int ix, int iz, int width, float cyY, float s)
        {
            float xPos = NearestCrossingY(field, ix + 1, iz, width, cyY, s, cyY);
            float xNeg = NearestCrossingY(field, ix - 1, iz, width, cyY, s, cyY);
            float zPos = NearestCrossingY(field, ix, iz + 1, width, cyY, s, cyY);
            float zNeg = NearestCrossingY(field, ix, iz - 1, width, cyY, s, cyY);
            float dx = (xPos - xNeg) / (2f * s);
            float dz = (zPos - zNeg) / (2f * s);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        // ZoneSystem.m_locationInstances and its value type are not public,
        // so instances are read and written field by field via reflection.
        private static List<(Vector3, float, int)> ReadLocationInstances()
        {
            // Each entry is (position, exterior radius, stable hash of the prefab name). The list
            // is empty when ZoneSystem, the cached field or the dictionary is missing.
            List<(Vector3, float, int)> result = new List<(Vector3, float, int)>();
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || _locationInstancesField == null)
                return result;
            object dict = _locationInstancesField.GetValue(zs);
            if (dict == null)
                return result;
            IEnumerable values = dict.GetType().GetProperty("Values")?.GetValue(dict) as IEnumerable;
            if (values == null)
                return result;

            FieldInfo posField = null;
            FieldInfo locField = null;
            foreach (object inst in values)
            {
                if (inst == null)
                    continue;
                // The FieldInfos come from the first non-null value and are reused for the rest,
                // since all values share one type.
                if (posField == null)
                    posField = inst.GetType().GetField("m_position");
                if (locField == null)
                    locField = inst.GetType().GetField("m_location");
                // Entries without a Vector3 position are skipped; a missing location still adds
                // the position, with radius 0 and hash 0.
                if (posField?.GetValue(inst) is Vector3 pos)
                {
                    ZoneSystem.ZoneLocation loc = locField?.GetValue(inst) as ZoneSystem.ZoneLocation;
                    float radius = loc != null ? loc.m_exteriorRadius : 0f;
                    int hash = loc != null ? StringExtensionMethods.GetStableHashCode(loc.m_prefabName) : 0;
                    result.Add((pos, radius, hash));
                }
            }
            return result;
        }

        private static void BuildLocationCache()
        {
            // Runs only once, but stays retryable until locations are generated and at least one
            // instance exists.
            if (_locationsCached)
                return;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || !zs.LocationsGenerated)
                return;
            List<(Vector3, float, int)> instances = ReadLocationInstances();
            if (instances.Count == 0)
                return;

            // Only the XZ position and radius are kept; the hash is dropped.
            _locationPositions.Clear();
            foreach ((Vector3, float, int) inst in instances)
            {
                Vector3 pos = inst.Item1;
                float radius = inst.Item2;
                _locationPositions.Add((new Vector2(pos.x, pos.z), radius));
            }
            _locationsCached = true;
            // Setting the pending flag lets the terrain be rebuilt once location data exists.
            _hotReloadPending = true;
            Log.LogInfo(string.Format("[ProceduralTerrain] Location cache built: {0} location(s) loaded.", _locationPositions.Count));
        }

        private static float LocProtectRadius(Vector2 pos, float extR)
        {
            // Starts at extR with a floor of 10 and grows to enclose each terrain modifier that
            // comes within 4 units of slack. For example, radius 10 and a modifier of radius 5 at
            // distance 12: 12 <= 19, so the radius becomes 17.
            float radius = Mathf.Max(extR, 10f);
            List<TerrainModifier> mods = TerrainModifier.GetAllInstances();
            for (int i = 0; i < mods.Count; i++)
            {
                TerrainModifier mod = mods[i];
                if (mod == null)
                    continue;
                Vector3 mp = mod.transform.position;
                float dx = mp.x - pos.x;
                // pos.y holds world Z here, because location positions are stored as XZ in a
                // Vector2.
                float dz = mp.z - pos.y;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                float modRadius = mod.GetRadius();
                if (dist <= radius + modRadius + 4f)
                {
                    float reach = dist + modRadius;
                    if (reach > radius)
                        radius = reach;
                }
            }
            return radius;
        }

        private static float LocFactor((Vector2, float) loc, float worldX, float worldZ)
        {
            float dx = worldX - loc.Item1.x;
            float dz = worldZ - loc.Item1.y;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            // Returns 0 inside max(radius, 10) and rises linearly to 1 over the next 10 units:
            // radius 20 at distance 25 gives 0.5.
            float radius = Mathf.Max(loc.Item2, 10f);
            return Mathf.Clamp01((dist - radius) / 10f);
        }

        private static float LocDist((Vector2, float) loc, float worldX, float worldZ)
        {
            float dx = worldX - loc.Item1.x;
            float dz = worldZ - loc.Item1.y;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static float LocationFactor(float worldX, float worldZ, List<(Vector2, float)> nearbyLocs)
        {
            // Returns 1 when protection is off or no location is nearby; otherwise the smallest
            // factor wins, so the location the point is most deeply inside decides.
            if (!_protectLocations || nearbyLocs.Count == 0)
                return 1f;
            float factor = 1f;
            for (int i = 0; i < nearbyLocs.Count; i++)
            {
                float f = LocFactor(nearbyLocs[i], worldX, worldZ);
                if (f < factor)
                    factor = f;
            }
            return factor;
        }

        internal static void SendCfgSyncToPeer(long peerID)
        {
            string path = ConfigPath;
            // A missing config file sends empty text but still sends the computed hash. The text
            // is written before the hash, and the receiver reads them in the same order.
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            uint hash = ComputeCfgHash();
            ZPackage pkg = new ZPackage();
            pkg.Write(text);
            pkg.Write(hash);
            ZRoutedRpc.instance.InvokeRoutedRPC(peerID, "PTCfgSync", pkg);
            Log.LogInfo(string.Format("[ProceduralTerrain] Sent cfg to peer {0} (hash={1:X8}, {2} chars).", peerID, hash, text.Length));
        }

        internal static void RPC_ReceiveCfgSync(long sender, ZPackage pkg)
        {
            // Only the server peer may push a config; anything else is logged and dropped.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                Log.LogWarning(string.Format("[ProceduralTerrain] Cfg sync from non-server peer {0} ignored.", sender));
                return;
            }
            string text = pkg.ReadString();
            uint hash = pkg.ReadUInt();
            // Splitting on '\n' alone leaves any '\r' at the ends of lines from a CRLF file.
            _serverCfgLines = text.Split('\n', StringSplitOptions.None);
            _serverCfgHash = hash;
            // The lines and hash are stored before LoadBiomeConfig runs, and a rebuild is flagged
            // afterwards.
            LoadBiomeConfig();
            _hotReloadPending = true;
            Log.LogInfo(string.Format("[ProceduralTerrain] Applied server cfg (hash={0:X8}) — scheduling recarve.", hash));
        }

        internal static void SendLocationListToPeer(long peerID)
        {
            List<(Vector3, float, int)> instances = ReadLocationInstances();
            ZPackage pkg = new ZPackage();
            // Wire format: a count, then a Vector3 and an int hash per instance. The radius is not
            // sent; the receiver looks it up from the hash in its own location table.
            pkg.Write(instances.Count);
            foreach ((Vector3, float, int) inst in instances)
            {
                pkg.Write(inst.Item1);
                pkg.Write(inst.Item3);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peerID, "PTLocationList", pkg);
            Log.LogInfo(string.Format("[ProceduralTerrain] Sent {0} location instances (pos+hash) to peer {1}.", instances.Count, peerID));
        }

        private static ZoneSystem.ZoneLocation GetZoneLocationByHash(ZoneSystem zs, int hash)
        {
            try
            {
                if (_locByHashField == null)
                {
                    // The FieldInfo is cached in a static after the first lookup, trying the
                    // non-public field first and the public one second.
                    _locByHashField = typeof(ZoneSystem).GetField("m_locationsByHash", BindingFlags.Instance | BindingFlags.NonPublic)
                                   ?? typeof(ZoneSystem).GetField("m_locationsByHash", BindingFlags.Instance | BindingFlags.Public);
                }
                IDictionary byHash = _locByHashField?.GetValue(zs) as IDictionary;
                // An unknown hash or any reflection error gives null.
                if (byHash != null && byHash.Contains(hash))
                    return byHash[hash] as ZoneSystem.ZoneLocation;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[PT] loc-by-hash: " + ex.Message);
            }
            return null;
        }

        private static void ClearClientLocationInstances()
        {
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null || _locationInstancesField == null)
                    return;
                (_locationInstancesField.GetValue(zs) as IDictionary)?.Clear();
            }
            catch (Exception ex)
            {
                Log.LogWarning("[PT] clear loc instances: " + ex.Message);
            }
        }

        private static bool AddClientLocationInstance(ZoneSystem zs, ZoneSystem.ZoneLocation zloc, Vector3 pos)
        {
            try
            {
                IDictionary dict = _locationInstancesField?.GetValue(zs) as IDictionary;
                if (dict == null)
                    return false;
                // The value type and its three FieldInfos are found once, from the dictionary's
                // second generic argument, and then cached in statics.
                if (_locInstType == null)
                {
                    Type[] args = dict.GetType().GetGenericArguments();
                    if (args.Length != 2)
                        return false;
                    _locInstType = args[1];
                    _liLoc = _locInstType.GetField("m_location");
                    _liPos = _locInstType.GetField("m_position");
                    _liPlaced = _locInstType.GetField("m_placed");
                }
                Vector2s zone = ZoneSystem.GetZone(pos);
                // The dictionary is keyed by zone, so a second location in an occupied zone is not
                // added and returns false.
                if (dict.Contains(zone))
                    return false;
                object inst = Activator.CreateInstance(_locInstType);
                _liLoc?.SetValue(inst, zloc);
                _liPos?.SetValue(inst, pos);
                // Marked as placed, so the entry stands for an existing instance.
                _liPlaced?.SetValue(inst, true);
                dict[zone] = inst;
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[PT] add loc instance: " + ex.Message);
                return false;
            }
        }

        internal static void RPC_ReceiveLocationList(long sender, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            // Replaces the position list wholesale with the server's.
            _locationPositions.Clear();
            ZoneSystem zs = ZoneSystem.instance;
            int rebuilt = 0;
            int unknown = 0;
            ClearClientLocationInstances();
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = pkg.ReadVector3();
                int hash = pkg.ReadInt();
                // Hash 0 or a missing ZoneSystem counts as unknown, but the position is still
                // recorded, with radius 0, so it is still considered by LocationFactor.
                ZoneSystem.ZoneLocation loc = zs != null && hash != 0 ? GetZoneLocationByHash(zs, hash) : null;
                float radius = loc != null ? loc.m_exteriorRadius : 0f;
                _locationPositions.Add((new Vector2(pos.x, pos.z), radius));
                if (loc != null)
                {
                    if (AddClientLocationInstance(zs, loc, pos))
                        rebuilt++;
                }
                else
                {
                    unknown++;
                }
            }
            // The cache and rebuild flags are only set when at least one position arrived.
            if (_locationPositions.Count > 0)
            {
                _locationsCached = true;
                _hotReloadPending = true;
                Log.LogInfo(string.Format("[ProceduralTerrain] Received {0} location instances from server — rebuilt {1} into m_locationInstances ({2} unknown type) — scheduling recarve.", _locationPositions.Count, rebuilt, unknown));
            }

            // The bake query is always sent back to the sender with the local config hash, even
            // for an empty list; the chain continues in RPC_BakeInfo.
            ZPackage query = new ZPackage();
            query.Write(ComputeCfgHash());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeQuery", query);
            Log.LogInfo(string.Format("[ProceduralTerrain] Sent PTBakeQuery to server (cfgHash={0:X8}).", ComputeCfgHash()));
        }

        internal static void RPC_BakeProgress(long sender, ZPackage pkg)
        {
            int done = pkg.ReadInt();
            int total = pkg.ReadInt();
            _bakeProgressDone = done;
            _bakeProgressTotal = total;
            // The first progress packet starts the timer and shows the bar; later packets only
            // update the counts.
            if (!_bakeInProgress)
            {
                _bakeInProgress = true;
                _bakeProgressTimer = Stopwatch.StartNew();
                BakeProgressUI.ShowBake();
            }
            // A total of 0 counts as done at once. On a client, completion sends a fresh query so
            // the finished bake can be downloaded.
            if (done >= total)
            {
                _bakeInProgress = false;
                BakeProgressUI.HideBake();
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    ZPackage query = new ZPackage();
                    query.Write(ComputeCfgHash());
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeQuery", query);
                    Log.LogInfo("[ProceduralTerrain] Bake complete — re-querying server to download it.");
                }
            }
        }

        internal static void RPC_ClearBake(long sender, ZPackage _pkg)
        {
            // Sender 0 is treated as a local call; otherwise the peer's host name must be in the
            // admin list.
            bool isAdmin = sender == 0L;
            if (!isAdmin)
            {
                string host = ZNet.instance?.GetPeer(sender)?.m_rpc?.GetSocket()?.GetHostName();
                isAdmin = host != null && (ZNet.instance?.GetAdminList()?.Contains(host) ?? false);
            }
            if (!isAdmin)
            {
                Log.LogWarning(string.Format("[ProceduralTerrain] ClearBake from non-admin peer {0} rejected.", sender));
                return;
            }

            int seed = WorldSeed();
            // The seed is written as 8 hex digits, so seed 255 matches
            // "procedural_terrain_bake_000000FF_*.bin", removing this seed's bakes for every
            // config hash.
            string pattern = string.Format("procedural_terrain_bake_{0:X8}_*.bin", seed);
            string[] files = Directory.GetFiles(PTConfigDir, pattern);
            string msg;
            if (files.Length != 0)
            {
                // The bake stream is closed before the files are deleted; the data is then cleared
                // and the load flag reset so the next access can load again.
                CloseBakeStream();
                foreach (string file in files)
                    File.Delete(file);
                _bakeData = null;
                _bakeLoadAttempted = false;
                msg = string.Format("Deleted {0} server bake file(s).", files.Length);
                Log.LogInfo("[ProceduralTerrain] " + msg);
            }
            else
            {
                msg = "No server bake file found.";
                Log.LogInfo("[ProceduralTerrain] " + msg);
            }

            // A reply is only routed to a remote caller; a local call just logs.
            if (sender != 0L)
            {
                ZPackage result = new ZPackage();
                result.Write(msg);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTClearBakeResult", result);
            }
        }

        internal static void RPC_ClearBakeResult(long sender, ZPackage pkg)
        {
            string msg = pkg.ReadString();
            Log.LogInfo("[ProceduralTerrain] Server: " + msg);
            global::Console.instance?.Print("[ProceduralTerrain] Server: " + msg);
        }

        internal static void RPC_ListBakes(long sender, ZPackage _pkg)
        {
            bool isAdmin = sender == 0L;
            if (!isAdmin)
            {
                string host = ZNet.instance?.GetPeer(sender)?.m_rpc?.GetSocket()?.GetHostName();
                isAdmin = host != null && (ZNet.instance?.GetAdminList()?.Contains(host) ?? false);
            }
            if (!isAdmin)
            {
                Log.LogWarning(string.Format("[ProceduralTerrain] ListBakes from non-admin peer {0} rejected.", sender));
                return;
            }

            // Lists bakes for every seed, not only the current world.
            string[] files = Directory.GetFiles(PTConfigDir, "procedural_terrain_bake_*.bin");
            ZPackage result = new ZPackage();
            result.Write(files.Length);
            foreach (string file in files)
            {
                result.Write(Path.GetFileName(file));
                result.Write(new FileInfo(file).Length);
            }
            // A local caller gets the result printed directly, without a round trip.
            if (sender == 0L)
            {
                RPC_ListBakesResult(0L, result);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTListBakesResult", result);
        }

        internal static void RPC_ListBakesResult(long sender, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            if (count == 0)
            {
                global::Console.instance?.Print("[ProceduralTerrain] Server: No bake files found.");
                return;
            }
            global::Console.instance?.Print(string.Format("[ProceduralTerrain] Server: {0} bake file(s):", count));
            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                // Integer division, so files under 1 MB show as 0 MB.
                long mb = pkg.ReadLong() / (1024L * 1024L);
                global::Console.instance?.Print(string.Format("  {0}  ({1} MB)", name, mb));
            }
        }

        internal static void RPC_BakeExecute(long sender, ZPackage pkg)
        {
            float radius = pkg.ReadSingle();
            bool isAdmin = sender == 0L;
            if (!isAdmin)
            {
                string host = ZNet.instance?.GetPeer(sender)?.m_rpc?.GetSocket()?.GetHostName();
                isAdmin = host != null && (ZNet.instance?.GetAdminList()?.Contains(host) ?? false);
            }
            if (!isAdmin)
            {
                Log.LogWarning(string.Format("[ProceduralTerrain] Bake request from non-admin peer {0} rejected.", sender));
                return;
            }
            Log.LogInfo(string.Format("[ProceduralTerrain] Bake request accepted from peer {0} — running server-side (background).", sender));
            // The bake runs on the thread pool and the handler returns at once; progress reaches
            // clients through RPC_BakeProgress.
            Task.Run(() => WriteBakeFile(radius));
        }

        internal static void RPC_BakeQuery(long sender, ZPackage pkg)
        {
            uint clientHash = pkg.ReadUInt();
            int seed = WorldSeed();
            uint hash = ComputeCfgHash();
            string path = BakeFilePath(seed, hash);
            ZPackage info = new ZPackage();
            // A running bake always answers 0, which the client reads as "no bake". A size is only
            // sent when the client's config hash equals the server's and the file exists.
            if (_parallelBakeActive)
            {
                info.Write(0L);
                Log.LogInfo(string.Format("[ProceduralTerrain] Bake query from {0}: bake in progress, not yet available.", sender));
            }
            else if (hash == clientHash && File.Exists(path))
            {
                long size = new FileInfo(path).Length;
                info.Write(size);
                Log.LogInfo(string.Format("[ProceduralTerrain] Bake query from {0}: sending info (size={1}).", sender, size));
            }
            else
            {
                info.Write(0L);
                Log.LogInfo(string.Format("[ProceduralTerrain] Bake query from {0}: no compatible bake file.", sender));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeInfo", info);
        }

        internal static void RPC_BakeRequest(long sender, ZPackage _pkg)
        {
            int seed = WorldSeed();
            uint hash = ComputeCfgHash();
            string path = BakeFilePath(seed, hash);
            if (_parallelBakeActive)
            {
                Log.LogInfo(string.Format("[ProceduralTerrain] Bake request from {0} refused: bake still running.", sender));
                return;
            }
            if (!File.Exists(path))
                return;
            byte[] data = File.ReadAllBytes(path);
            // Chunks are 256 KiB, so 600,000 bytes gives ceil(2.29) = 3 chunks; the client must
            // use the same formula to count them.
            int chunks = (int)Math.Ceiling(data.Length / (256d * 1024d));
            Log.LogInfo(string.Format("[ProceduralTerrain] Streaming bake to {0}: {1} bytes in {2} chunks.", sender, data.Length, chunks));
            // The whole file is read into memory and handed to a coroutine on ZNetScene, so
            // streaming spreads over frames.
            ZNetScene.instance.StartCoroutine(StreamBakeCoroutine(sender, data, chunks));
        }

        private static IEnumerator StreamBakeCoroutine(long sender, byte[] data, int total)
        {
            ZNetPeer peer = ZNet.instance?.GetPeer(sender);
            for (int i = 0; i < total; i++)
            {
                // wait while the peer's send queue is above the window
                while (peer != null && peer.m_socket?.GetSendQueueSize() > BakeSendWindowBytes)
                    yield return null;
                // Stops without the end packet when the peer is gone or disconnected.
                if (peer == null || !peer.m_socket.IsConnected())
                    yield break;

                int offset = i * 256 * 1024;
                // Only the last chunk is short: with 600,000 bytes, chunk 2 starts at 524,288 and
                // carries 75,712 bytes.
                int len = Math.Min(256 * 1024, data.Length - offset);
                byte[] chunk = new byte[len];
                Array.Copy(data, offset, chunk, 0, len);
                ZPackage pkg = new ZPackage();
                // Index and total go before the bytes, the order RPC_BakeChunk reads them in.
                pkg.Write(i);
                pkg.Write(total);
                pkg.Write(chunk);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeChunk", pkg);
                // At most one chunk is sent per frame.
                yield return null;
            }
            ZPackage end = new ZPackage();
            // The end packet carries the full byte length.
            end.Write(data.Length);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeEnd", end);
        }

        internal static void RPC_BakeInfo(long sender, ZPackage pkg)
        {
            long size = pkg.ReadLong();
            // Size 0 means the server has nothing compatible or is still baking.
            if (size <= 0L)
            {
                Log.LogInfo("[ProceduralTerrain] Server has no bake file — using live calc.");
                return;
            }
            string path = BakeFilePath(WorldSeed(), ComputeCfgHash());
            // A local file of the same size counts as a match; the contents are not compared.
            if (File.Exists(path) && new FileInfo(path).Length == size)
            {
                Log.LogInfo(string.Format("[ProceduralTerrain] Local bake matches server ({0} MB) — skipping download.", size / 1024L / 1024L));
                return;
            }
            // Sizes beyond int.MaxValue are refused, because the chunk count is later held in an
            // int.
            if (size > int.MaxValue)
            {
                Log.LogWarning(string.Format("[ProceduralTerrain] Server bake size {0} exceeds the download buffer limit — using live calc.", size));
                return;
            }
            Log.LogInfo(string.Format("[ProceduralTerrain] Server bake available ({0} MB) — requesting download.", size / 1024L / 1024L));
            _bakeDownloadBuffer = new MemoryStream();
            // Expected chunks use the same 256 KiB ceiling as the sender, so progress can be shown
            // before any chunk arrives.
            _bakeChunksExpected = (int)Math.Ceiling(size / (256d * 1024d));
            _bakeChunksReceived = 0;
            _bakeDownloadActive = true;
            _bakeDownloadTimer = Stopwatch.StartNew();
            BakeProgressUI.Show();
            // The request is an empty package; the server reads nothing from it.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeRequest", new ZPackage());
        }

        internal static void RPC_BakeChunk(long sender, ZPackage pkg)
        {
            // Chunks are ignored unless a download was started by RPC_BakeInfo.
            if (!_bakeDownloadActive || _bakeDownloadBuffer == null)
                return;
            int index = pkg.ReadInt();
            int total = pkg.ReadInt();
            byte[] chunk = pkg.ReadByteArray();
            // Bytes are appended in arrival order; the index is not used to position them.
            _bakeDownloadBuffer.Write(chunk, 0, chunk.Length);
            // Progress follows the index of the latest chunk, and the expected count is refreshed
            // from the sender's total.
            _bakeChunksReceived = index + 1;
            _bakeChunksExpected = total;
        }
    }
}
