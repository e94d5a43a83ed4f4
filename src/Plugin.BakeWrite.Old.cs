/*
 * Builds, resets and parses the terrain plugin's static state. WriteBakeFile picks the zones
 * within a radius and carves them in parallel. It streams them into a temporary file laid out as a
 * header, zone blocks, an index and a trailing index offset, then swaps that file in and reopens
 * it for reading. ResetWorldState and RecarveAll clear the shared static caches, and RecarveAll
 * also re-skins live voxel zones through reflected methods. ParseModeDefinition and
 * ParseTerrainProfile turn the key/value pairs of a config section into mode and profile objects;
 * a profile can only inherit from profiles already in the dictionary passed in, so section order
 * matters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MoonSharp.Interpreter;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns early, writing nothing, if the world generator does not exist yet. A radius of
        /// zero or less gives h = 0, so only the single zone at (gridOffset, gridOffset) is carved,
        /// with no circle test.
        /// </summary>
        private static void WriteBakeFile(float radius)
        {
            var wg = WorldGenerator.instance;
            if (wg == null) {
                Log.LogWarning("[ProceduralTerrain] bake: WorldGenerator not ready.");
                return;
            }
            // A missing or non-positive scale is resolved from the reflected static field, and 1
            // is used when that also reads as zero or less.
            if (_scale is null || _scale.Value <= 0f) {
                float raw = _scaleField != null ? (float)_scaleField.GetValue(null) : 0f;
                _scale = raw > 0f ? raw : 1f; // never trust an unresolved 0
                Log.LogInfo($"[ProceduralTerrain] bake: scale resolved to {_scale} (raw={raw})");
            }
            float scale = _scale.Value;
            int seed = WorldSeed();

            uint cfgHash = ComputeCfgHash();

            // Half-width of the zone grid in zones. For example, radius 1000 at scale 1 gives
            // ceil(1000 / 64) = 16, so xi and zi run from -16 to 16: 33 × 33 = 1089 candidates
            // before the circle test.
            int h = radius > 0f ? (int)Math.Ceiling(radius / (64f * scale)) : 0;
            // C# % keeps the sign of the dividend, so the +64 and second %64 bring the result into
            // 0..63. Scale 1: 32 gives -32 % 64 = -32, then +64 and %64 give 32. Scale 2: 16 gives
            // -16, which becomes 48.
            int gridOffset = (-(int)(32f / scale) % 64 + 64) % 64;
            Log.LogDebug($"[ProceduralTerrain] bake: zone grid offset={gridOffset}");
            _bakePending.Clear();

            var toCarve = new List<(int, int)>();
            for (int xi = -h; xi <= h; xi++)
                for (int zi = -h; zi <= h; zi++)
                {
                    int ox = xi * 64 + gridOffset;
                    int oz = zi * 64 + gridOffset;
                    float fox = ox * scale, foz = oz * scale;
                    // Tests the zone origin, converted to scaled units, against the radius by
                    // comparing squares, so no square root is needed.
                    if (radius > 0f && fox * fox + foz * foz > radius * radius) continue;
                    // Skip already-baked zones when resuming.
                    if (_bakeFileStep == _bakeStep && IsZoneBaked(ox, oz)) continue;
                    toCarve.Add((ox, oz));
                }
            // Leaves one core for the rest of the game, but never drops below one worker.
            int threads = Math.Max(1, Environment.ProcessorCount - 1);
            Log.LogInfo($"[ProceduralTerrain] bake: {toCarve.Count} zones to carve (radius={radius:F0}m, threads={threads})...");
            var bakeSw = Stopwatch.StartNew();
            int doneCount = 0;
            // Resets the ETA window and its moving average under the same lock the progress
            // reports use.
            lock (_etaLock) { _etaLastN = 0; _etaLastSec = 0f; _etaEmaSecPerZone = 0f; }
            _bakeProgressTotal = toCarve.Count;
            _bakeProgressDone = 0;
            // Prime each Lua mode's pool at full thread count.
            foreach (var lua in _pipeline.OfType<LuaModeDef>()) lua.WarmPool(threads);

            // Bake zones that are already indexed but lie outside this bake's
            // carve list must survive the rewrite.
            var carried = new List<(int, int, byte[] block)>();
            {
                // A hash set gives constant-time membership tests while filtering the carried
                // zones.
                var toCarveSet = new HashSet<(int, int)>(toCarve);
                var carryCoords = new List<(int, int)>();
                // In-memory bake data takes priority over the file index as the source of existing
                // zone coordinates.
                if (_bakeData != null) carryCoords.AddRange(_bakeData.Keys);
                else if (_bakeIndex != null) carryCoords.AddRange(_bakeIndex.Keys);
                // Carried zones are serialized to byte arrays here, before _bakeData is nulled and
                // the read stream is closed below.
                foreach (var (zx, zz) in carryCoords)
                    if (!toCarveSet.Contains((zx, zz))
                        && TryGetBakeZone(zx, zz, out var bz))
                        carried.Add((zx, zz, SerializeZoneBlock(zx, zz, bz)));
            }

            string path = BakeFilePath(seed, cfgHash);
            Directory.CreateDirectory(PTConfigDir);
            _bakeData = null;
            CloseBakeStream(); // releases the read FileStream and invalidates zone cache
            // Everything is written to the .tmp path and only moved over the real path after the
            // writer is disposed, so the previous bake file stays in place while this one is
            // built.
            string tmp = path + ".tmp";
            var index = new List<(int zoneX, int zoneZ, long off, int len)>(toCarve.Count + carried.Count);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20))
            using (var bw = new BinaryWriter(fs))
            {
                // Header: a uint magic value, a ushort format version (6 with crossings, 5
                // without), the seed widened to ulong through uint so a negative seed keeps its
                // 32-bit pattern, the config hash, and a zone count written as 0 and patched at
                // the end.
                bw.Write(0x564F5846u);
                bw.Write((ushort)(_bakeCrossings ? 6 : 5));
                bw.Write((ulong)(uint)seed);
                bw.Write(cfgHash);
                // Remembered so the real zone count can be written here after the index is known.
                long countPos = fs.Position;
                bw.Write((uint)0);

                // Takes the offset before writing, so each index entry points at the first byte of
                // its block.
                void WriteBlock(int zx, int zz, byte[] blk)
                {
                    long off = fs.Position;
                    bw.Write(blk, 0, blk.Length);
                    index.Add((zx, zz, off, blk.Length));
                }

                // Carried zones first, then carved ones.
                foreach (var (cx, cz, block) in carried)
                    WriteBlock(cx, cz, block);

                // Flushes the writer so fs.Position includes every carried block before the stream
                // is exposed through the shared fields below.
                bw.Flush();
                // After _bakeWriteStream is set, carved blocks append through
                // the same fs/index.
                _bakeWriteStream = fs;
                _bakeWriteIndex = index;
                _parallelBakeActive = true;
                // The bake carves at its own coarse resolution; the live values are saved here and
                // put back in the finally block.
                int liveXZ = _coarseXZ, liveY = _coarseY;
                _coarseXZ = _bakeCoarseXZ; _coarseY = _bakeCoarseY;
                Log.LogInfo($"[ProceduralTerrain] bake carve res: coarseXZ={_coarseXZ} coarseY={_coarseY} (live was {liveXZ}/{liveY})");
                try
                {
                // NoBuffering hands out one zone at a time, so workers stay balanced when carve
                // cost differs between zones. The parallelism cap matches the thread count the Lua
                // pools were warmed for.
                Parallel.ForEach(
                    Partitioner.Create(toCarve, EnumerablePartitionerOptions.NoBuffering),
                    new ParallelOptions { MaxDegreeOfParallelism = threads },
                    zone =>
                    {
                        int zox = zone.Item1, zoz = zone.Item2;
                        var (bakeMinY, bakeMaxY) = ComputeYBounds(zox, zoz, 64, scale, wg);
                        // A failing zone is logged with its coordinates and still counts as done,
                        // so the progress count can reach the total.
                        try { Carve(null, zox, zoz, 64, bakeMinY, bakeMaxY, 0f, null, int.MinValue); }
                        catch (Exception ex) { Log.LogError($"[ProceduralTerrain] bake Carve threw at zone ({zox},{zoz}) coarseXZ={_coarseXZ} coarseY={_coarseY}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); }
                        // Interlocked gives each finished zone a distinct number, so each multiple
                        // of 50 and the final count are reported by exactly one thread.
                        int done = Interlocked.Increment(ref doneCount);
                        _bakeProgressDone = done;
                        // Report every 50 zones and on the last one.
                        if (done % 50 == 0 || done == toCarve.Count)
                        {
                            try
                            {
                                float elapsed = bakeSw.ElapsedMilliseconds / 1000f;
                                float remaining;
                                lock (_etaLock) // measure the window since the last
                                {               // report: a whole-run average gets
                                                // dominated by the fast first zones.
                                    float winSec = elapsed - _etaLastSec;
                                    int winZones = done - _etaLastN;
                                    // Reports can take the lock out of order, for example done =
                                    // 100 after done = 150 has already moved the window. That
                                    // gives a negative window, which is skipped instead of
                                    // corrupting the average.
                                    if (winZones > 0 && winSec > 0f)
                                    {
                                        // Exponential moving average with weight 0.4 on the newest
                                        // window. For example, a previous 2.0 s/zone and 50 zones
                                        // in 150 s (3.0 s/zone) give 2.0 × 0.6 + 3.0 × 0.4 = 2.4
                                        // s/zone.
                                        float inst = winSec / winZones;
                                        _etaEmaSecPerZone = _etaEmaSecPerZone <= 0f
                                            ? inst : _etaEmaSecPerZone * 0.6f + inst * 0.4f;
                                        _etaLastN = done;
                                        _etaLastSec = elapsed;
                                    }
                                    // Before the first window has been measured, falls back to the
                                    // whole-run average.
                                    float spz = _etaEmaSecPerZone > 0f
                                        ? _etaEmaSecPerZone
                                        : (done > 0 ? elapsed / done : 0f);
                                    remaining = spz * (toCarve.Count - done);
                                }
                                Log.LogInfo($"[ProceduralTerrain] bake: {done}/{toCarve.Count} zones — {FmtMMSS(remaining)} remaining ({FmtMMSS(elapsed)} elapsed)");

                                // Progress is sent as done and total through a routed RPC
                                // addressed to 0L; the ?. skips sending when no routed RPC
                                // instance exists. A failure here only logs a warning and does not
                                // stop the bake.
                                var rpc = new ZPackage();
                                rpc.Write(done);
                                rpc.Write(toCarve.Count);
                                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "PTBakeProgress", rpc);
                            }
                            catch (Exception e) { Log.LogWarning($"[ProceduralTerrain] bake progress report failed (continuing): {e.Message}"); }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Don't let one failure wedge the entire file pipeline —
                    // finalize a partial bake and log how far it got.
                    Log.LogError($"[ProceduralTerrain] bake aborted mid-run after {index.Count} zones; finalizing partial bake: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                }
                finally
                {
                    // Runs even after a failure, so the shared write stream, index and parallel
                    // flag are cleared before this using block disposes the stream.
                    _parallelBakeActive = false;
                    _bakeWriteStream = null;
                    _bakeWriteIndex = null;
                    _coarseXZ = liveXZ; _coarseY = liveY; // restore for any retire after the bake
                }
                // Index section: each entry takes 20 bytes (int x, int z, long offset, int
                // length), followed by the 8-byte offset where the index starts.
                bw.Flush();
                long indexOff = fs.Position;
                foreach (var (zx, zz, off, len) in index)
                {
                    bw.Write(zx);
                    bw.Write(zz);
                    bw.Write(off);
                    bw.Write(len);
                }
                bw.Write(indexOff);
                bw.Flush();
                // Seeks back to the placeholder and writes the final entry count into the header.
                fs.Seek(countPos, SeekOrigin.Begin);
                bw.Write((uint)index.Count);
                bw.Flush();
            }
            // Closes any read handle again before the old file is deleted and the temporary file
            // is moved into its place.
            CloseBakeStream();
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            _bakeData = null; // free the material dict; index + file stay open
            // Rebuilds the lookup from the written index; a later entry for the same coordinates
            // replaces an earlier one.
            var map = new Dictionary<(int, int), (long, int)>(index.Count);
            foreach (var (zx, zz, off, len) in index)
                map[(zx, zz)] = (off, len);
            _bakeIndex = map;
            _bakeStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Recording the step and format here is what lets the next bake's resume check skip
            // zones from this file.
            _bakeFileStep = _bakeStep;
            _bakeFileV6 = _bakeCrossings;
            _bakeZoneCache.Clear();
            _bakeCacheOrder.Clear();
            _bakePending.Clear();
            // Elapsed time is in whole seconds, so zones/s reads 0 for a bake under one second.
            // The log shows minutes:seconds, so 125 s prints as 2:05.
            long elapsedSec = bakeSw.ElapsedMilliseconds / 1000;
            float zonesPerSec = elapsedSec > 0 ? (float)index.Count / elapsedSec : 0f;
            Log.LogInfo($"[ProceduralTerrain] Bake written (v{(_bakeCrossings ? 6 : 5)} streamed): {index.Count} zones in {elapsedSec / 60}:{elapsedSec % 60:00} ({zonesPerSec:F1} zones/s), radius={radius:F0}m → {path}");
        }

        // Scoped reset of the session's static caches between worlds.
        internal static void ResetWorldState()
        {
            // Reload biomes.cfg so live edits reach the next world.
            LoadBiomeConfig();
            // Bake data, the bake stream and the load flag are reset together, so the next world's
            // bake is looked up again.
            _bakePending.Clear();
            _bakeData = null;
            CloseBakeStream();
            _bakeLoadAttempted = false;
            _sdfCache.Clear();
            _groundworkedZones.Clear();
            _groundworkCache.Clear();
            _heightCache.Clear();
            VanillaHeight.Clear();
            lock (_surfHCache) _surfHCache.Clear();
            _zoneFaceCache.Clear();
            // Location positions are refreshed for the new world — see _locationsCached.
            _locationPositions.Clear();
            // Clearing the flag together with the positions makes location positions be gathered
            // again for the new world.
            _locationsCached = false;
            // The noise pool and all warp fields are dropped, so nothing from the previous world's
            // noise setup carries over.
            _noisePool = null;
            _warpX = _warpY = _warpZ = null;
            _warpX2 = _warpY2 = _warpZ2 = null;
            _hmWarpX = _hmWarpZ = null;
        }

        // Drop the runtime carve/height/surface/face caches and re-activate
        // every live zone (Unskin+Skin).
        private static void RecarveAll()
        {
            // Caches are cleared before the reflection check, so they are dropped even when
            // re-skinning is skipped.
            _sdfCache.Clear();
            _heightCache.Clear();
            VanillaHeight.Clear();
            ClearComposedSurfCache();
            lock (_surfHCache) _surfHCache.Clear();
            _zoneFaceCache.Clear();

            // All three reflected handles are needed to re-skin a zone; without them only the
            // cache clear happens.
            if (_skinMethod == null || _unskinMethod == null || _hmapField == null) {
                Log.LogWarning("[ProceduralTerrain] Hot-reload reflection handles missing — skipping.");
                return;
            }

            Type vzType = FindType("Voxheim.Unity.VoxelZone", "Voxheim");
            if (vzType == null) return;
            // FindObjectsOfTypeAll also returns inactive objects, not only those in the active
            // scene.
            UnityEngine.Object[] zones = Resources.FindObjectsOfTypeAll(vzType);
            Log.LogInfo($"[ProceduralTerrain] Hot-reload: re-activating {zones.Length} zone(s).");
            foreach (UnityEngine.Object zone in zones)
            {
                if (zone == null) continue;
                var zoneObj = (UnityEngine.Object)zone;
                // Unity's overloaded bool conversion is false for destroyed objects that are not
                // C# null.
                if (!zoneObj) continue;
                // Zones without a heightmap object cannot be re-skinned and are skipped with a
                // warning.
                object hmap = _hmapField.GetValue(zone);
                if (hmap == null) { Log.LogWarning("[ProceduralTerrain] Hot-reload: zone has no hmap, skipping."); continue; }
                string label = "";
                // The origin label is only for log messages and stays empty when the origin fields
                // were not found.
                if (_zoneOriginX != null && _zoneOriginZ != null) {
                    int ox = (int)_zoneOriginX.GetValue(zone);
                    int oz = (int)_zoneOriginZ.GetValue(zone);
                    label = $"{ox},{oz}";
                }
                try
                {
                    // Unskin runs on the zone instance first, then the static skin method rebuilds
                    // it from the zone's heightmap object.
                    _unskinMethod.Invoke(zone, null);
                    _skinMethod.Invoke(null, new object[] { hmap });
                    Log.LogDebug($"[ProceduralTerrain] Hot-reload: re-skinned zone {label}.");
                }
                catch (Exception ex)
                {
                    // Reflection Invoke wraps exceptions in TargetInvocationException, so the
                    // inner exception is logged when there is one; one zone's failure does not
                    // stop the loop.
                    Exception real = ex.InnerException ?? ex;
                    Log.LogWarning($"[ProceduralTerrain] Hot-reload zone {label}: {real.GetType().Name}: {real.Message}\n{real.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Maps each listed biome, including Ocean and None, to CaveProfile.Default.
        /// </summary>
        private static Dictionary<Heightmap.Biome, CaveProfile> BuildDefaultProfiles()
        {
            return new Dictionary<Heightmap.Biome, CaveProfile>
            {
                [Heightmap.Biome.Meadows] = CaveProfile.Default,
                [Heightmap.Biome.BlackForest] = CaveProfile.Default,
                [Heightmap.Biome.Swamp] = CaveProfile.Default,
                [Heightmap.Biome.Mountain] = CaveProfile.Default,
                [Heightmap.Biome.Plains] = CaveProfile.Default,
                [Heightmap.Biome.Mistlands] = CaveProfile.Default,
                [Heightmap.Biome.AshLands] = CaveProfile.Default,
                [Heightmap.Biome.DeepNorth] = CaveProfile.Default,
                [Heightmap.Biome.Ocean] = CaveProfile.Default,
                [Heightmap.Biome.None] = CaveProfile.Default,
            };
        }

        /// <summary>
        /// Folder under the BepInEx config path that holds biomes.cfg and, next to it, the modes
        /// folder used for Lua scripts.
        /// </summary>
        internal static string PTConfigDir => Path.Combine(Paths.ConfigPath, "ProceduralTerrain");

        internal static string ConfigPath => Path.Combine(PTConfigDir, "biomes.cfg");

        // Missing resource returns "" (callers guard with empty checks).
        internal static string ReadEmbeddedConfig(string logicalName)
        {
            // The resource name must match the assembly's manifest name exactly. A missing
            // resource logs a warning and returns "".
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(logicalName))
            {
                if (stream == null) {
                    Log.LogWarning($"[ProceduralTerrain] embedded config '{logicalName}' missing.");
                    return "";
                }
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Key comparisons are exact and case-sensitive, so keys must arrive in lower case. The
        /// first "type" key decides the kind of mode, and its value is matched in upper case. A
        /// missing type returns null.
        /// </summary>
        private static ModeDefinition ParseModeDefinition(string name, List<(string, string)> kvs)
        {
            var ci = CultureInfo.InvariantCulture;
            string type = null;
            foreach (var (key, value) in kvs)
            {
                if (key != "type") continue;
                type = value.Trim().ToUpperInvariant();
                break;
            }
            if (type == null) {
                Log.LogWarning($"[ProceduralTerrain] Mode '{name}': missing or invalid type.");
                return null;
            }

            if (type == "LUA")
            {
                // For Lua modes, file, blend, blend_k and surfaceanchored are read as text. Every
                // other key with an unparsable value is dropped without a warning.
                var lua = new LuaModeDef { Name = name };
                var numeric = new List<(string, float)>();
                string file = null, blend = null, blendK = null;
                foreach (var (key, value) in kvs)
                {
                    if (key == "type") continue;
                    if (key == "file") file = value.Trim();
                    else if (key == "blend") blend = value.Trim().ToLowerInvariant();
                    else if (key == "blend_k") blendK = value.Trim();
                    else if (key == "surfaceanchored")
                        lua.SurfaceAnchoredFlag = value.Trim() == "1" || value.Trim().ToLowerInvariant() == "true";
                    else if (float.TryParse(value, NumberStyles.Float, ci, out float v))
                    {
                        // Amplitude goes into its own property and is not added to the numeric
                        // list.
                        if (key == "amplitude") lua.Amplitude = v;
                        else numeric.Add((key, v));
                    }
                }
                if (blend != null) lua.Blend = blend;
                // An unparsable blend_k is ignored, leaving BlendK as it was.
                if (blendK != null && float.TryParse(blendK, NumberStyles.Float, ci, out float k))
                    lua.BlendK = k;

                // Amplitude always comes first in the dynamic parameter list.
                var dynParams = new List<(string, float)> { ("amplitude", lua.Amplitude) };
                foreach (var p in numeric)
                    if (p.Item1 != "amplitude") dynParams.Add(p);
                lua.SetDynParams(dynParams);
                // A script file name is resolved inside the modes folder next to biomes.cfg.
                // LoadScript is called whether or not a file was given.
                if (file != null)
                    lua.FilePath = Path.Combine(Path.GetDirectoryName(ConfigPath), "modes", file);
                lua.LoadScript();
                return lua;
            }

            // The factory is looked up by the upper-cased type, and each call produces a new
            // definition that gets this section's name.
            if (_nativeModes.TryGetValue(type, out var factory))
            {
                NativeModeDef native = factory();
                native.Name = name;
                foreach (var (key, value) in kvs)
                {
                    if (key == "type") continue;
                    if (key == "blend")
                        native.Blend = value.Trim().ToLowerInvariant();
                    else if (key == "blend_k")
                    {
                        // An unparsable blend_k is ignored. Any other key whose value does not
                        // parse as a float is skipped, and the rest are passed to SetParam.
                        if (float.TryParse(value, NumberStyles.Float, ci, out float bk)) native.BlendK = bk;
                    }
                    else if (float.TryParse(value, NumberStyles.Float, ci, out float v))
                        native.SetParam(key, v);
                }
                return native;
            }

            Log.LogWarning($"[ProceduralTerrain] Mode '{name}': unknown type '{type}' (expected 'lua' or a native mode name).");
            return null;
        }

        /// <summary>
        /// Mode-parameter overrides go into the caller's dictionary keyed by mode name, not into
        /// the returned profile. Parents are looked up in namedProfiles, so they must have been
        /// parsed first.
        /// </summary>
        private static TerrainProfile ParseTerrainProfile(string name, List<(string, string)> kvs,
            Dictionary<string, TerrainProfile> namedProfiles,
            Dictionary<string, Dictionary<string, float>> profileParamOverrides)
        {
            var ci = CultureInfo.InvariantCulture;
            var profile = new TerrainProfile { Name = name };
            foreach (var (key, value) in kvs)
            {
                // "mode.param = value" overrides a mode parameter for this profile.
                int dot = key.IndexOf('.');
                // A key that starts with a dot has dot == 0 and falls through to the ordinary
                // handling below. When its value does not parse, a dotted key is dropped and not
                // treated as an ordinary key.
                if (dot > 0)
                {
                    string modeName = key.Substring(0, dot);
                    string param = key.Substring(dot + 1);
                    if (float.TryParse(value, NumberStyles.Float, ci, out float pv))
                    {
                        if (!profileParamOverrides.TryGetValue(modeName, out var overrides))
                        {
                            overrides = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                            profileParamOverrides[modeName] = overrides;
                        }
                        // A later value for the same mode and parameter replaces an earlier one;
                        // parameter names are matched case-insensitively.
                        overrides[param] = pv;
                    }
                    continue;
                }

                switch (key)
                {
                    // Mode names from all parents are concatenated in the listed order, while each
                    // scalar field ends up with the value of the last parent found. These copies
                    // overwrite any scalar set earlier in the section.
                    case "profiles":
                    {
                        var inherited = new List<string>();
                        foreach (string part in value.Split(','))
                        {
                            string parent = part.Trim();
                            if (parent.Length == 0) continue;
                            if (namedProfiles.TryGetValue(parent, out var baseProfile))
                            {
                                inherited.AddRange(baseProfile.ModeNames);
                                profile.FloorDepth = baseProfile.FloorDepth;
                                profile.FloorFade = baseProfile.FloorFade;
                                profile.FloorLevel = baseProfile.FloorLevel;
                                profile.VegDensity = baseProfile.VegDensity;
                                profile.VegForestWiden = baseProfile.VegForestWiden;
                                profile.VegInForest = baseProfile.VegInForest;
                                profile.VegForestMax = baseProfile.VegForestMax;
                                profile.VegGroupSize = baseProfile.VegGroupSize;
                                profile.VegGroupRadius = baseProfile.VegGroupRadius;
                                profile.VegTiltInherit = baseProfile.VegTiltInherit;
                                profile.VegRandTilt = baseProfile.VegRandTilt;
                                profile.VegMaxTilt = baseProfile.VegMaxTilt;
                                profile.VegConformMaxTilt = baseProfile.VegConformMaxTilt;
                                profile.VegSupportRadius = baseProfile.VegSupportRadius;
                                profile.BlurPasses = baseProfile.BlurPasses;
                                profile.PeronaK = baseProfile.PeronaK;
                                profile.PeronaLambda = baseProfile.PeronaLambda;
                                profile.ExtendUp = baseProfile.ExtendUp;
                            }
                            else
                            {
                                Log.LogWarning($"[ProceduralTerrain] Profile '{name}': parent profile '{parent}' not found.");
                            }
                        }
                        // Inherited modes always go before the profile's own. For example, "modes
                        // = z" followed by "profiles = a, b" (a has x, b has y) gives x, y, z.
                        profile.ModeNames.InsertRange(0, inherited);
                        continue;
                    }
                    case "modes":
                        foreach (string part in value.Split(','))
                        {
                            string mode = part.Trim();
                            // Empty items, such as those from trailing commas, are skipped;
                            // duplicates are kept.
                            if (!string.IsNullOrEmpty(mode)) profile.ModeNames.Add(mode);
                        }
                        continue;
                }

                // Every remaining key needs a numeric value; non-numeric values and unknown keys
                // are ignored without a warning.
                if (!float.TryParse(value, NumberStyles.Float, ci, out float v)) continue;
                switch (key)
                {
                    case "floordepth": profile.FloorDepth = v; break;
                    case "floorfade": profile.FloorFade = v; break;
                    case "floorlevel": profile.FloorLevel = v; break;
                    case "vegdensity": profile.VegDensity = v; break;
                    case "vegforestwiden": profile.VegForestWiden = v; break;
                    // Stored as a bool: values above 0.5 count as true, so 1 is true and 0 is
                    // false.
                    case "veginforest": profile.VegInForest = v > 0.5f; break;
                    case "vegforestmax": profile.VegForestMax = v; break;
                    // Mathf.RoundToInt rounds .5 to the even integer, so 2.5 becomes 2 and 3.5
                    // becomes 4.
                    case "veggroupsize": profile.VegGroupSize = Mathf.RoundToInt(v); break;
                    case "veggroupradius": profile.VegGroupRadius = v; break;
                    case "vegtiltinherit": profile.VegTiltInherit = v; break;
                    case "vegrandtilt": profile.VegRandTilt = v; break;
                    case "vegmaxtilt": profile.VegMaxTilt = v; break;
                    case "vegconformmaxtilt": profile.VegConformMaxTilt = v; break;
                    case "vegsupportradius": profile.VegSupportRadius = v; break;
                    case "blur_passes": profile.BlurPasses = v; break;
                    case "perona_k": profile.PeronaK = v; break;
                    case "perona_lambda": profile.PeronaLambda = v; break;
                    case "extendup": profile.ExtendUp = v; break;
                }
            }
            return profile;
        }
    }
}
