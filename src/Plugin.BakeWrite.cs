/*
 * Writes, merges and installs the streamed bake file, and parses the plugin's sectioned config
 * text. A bake file holds a header (magic, version, seed, config hash, then a zone count at byte
 * 18), then zone blocks back to back, then an index of x, z, offset and length per zone, then the
 * index's start as a trailing long. WriteBakeFile carves zones in parallel into a .tmp file before
 * renaming it into place. RollingMergeAndPromoteDownload appends local zones to a downloaded .part
 * file in the same layout. ResetWorldState and RecarveAll drop cached terrain state, and
 * ParseSectionsInto splits config lines into (name, key/value) sections, the shape
 * ParseModeDefinition and ParseTerrainProfile take.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Merges zones present only in the locally rolled bake into the downloaded server bake,
        // then swaps the result into place.
        internal static void RollingMergeAndPromoteDownload(byte[] serverData, int seed, uint cfgHash)
        {
            // The server bytes go to a side file first, so the live bake file stays in place until
            // the final swap.
            string bakePath = BakeFilePath(seed, cfgHash);
            string partPath = bakePath + ".part";
            Directory.CreateDirectory(PTConfigDir);
            // The write, merge and swap all run under _bakeStreamLock, which serialises them with
            // other holders of that lock.
            lock (_bakeStreamLock)
            {
                File.WriteAllBytes(partPath, serverData);
                int merged = 0;
                try
                {
                    // With no locally rolled bake on disk there is nothing to merge, and the
                    // server bytes are promoted unchanged.
                    if (File.Exists(bakePath))
                    {
                        using (var rolled = new FileStream(bakePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
                        using (var server = new FileStream(partPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1048576))
                        {
                            var serverIndex = ReadStreamedIndex(server, out long serverIndexPos, out ushort serverVersion);
                            var rolledIndex = ReadStreamedIndex(rolled, out long rolledIndexPos, out ushort rolledVersion);
                            // Blocks are copied as raw bytes, so they are only mixed between files
                            // of the same version; on a mismatch the server file is taken as it
                            // is.
                            if (serverVersion == rolledVersion)
                            {
                                // Only zones the server lacks are taken; for a zone present in
                                // both files, the server's block is kept.
                                var rolledOnly = new List<KeyValuePair<(int, int), (long, int)>>();
                                foreach (var kv in rolledIndex)
                                    if (!serverIndex.ContainsKey(kv.Key)) rolledOnly.Add(kv);

                                if (rolledOnly.Count > 0)
                                {
                                    // The new index lists every server entry at its unchanged
                                    // offset, followed by one entry for each appended block.
                                    var entries = new List<(int x, int z, long offset, int length)>(serverIndex.Count + rolledOnly.Count);
                                    foreach (var kv in serverIndex)
                                        entries.Add((kv.Key.Item1, kv.Key.Item2, kv.Value.Item1, kv.Value.Item2));

                                    // Appended blocks overwrite the server file's old index.
                                    server.Seek(serverIndexPos, SeekOrigin.Begin);
                                    var w = new BinaryWriter(server, Encoding.UTF8, true);
                                    foreach (var kv in rolledOnly)
                                    {
                                        // Each rolled-only block is read from its offset in the
                                        // rolled file and written where the old index began; the
                                        // read loop retries short reads until the block is full or
                                        // the stream ends.
                                        long pos = server.Position;
                                        byte[] block = new byte[kv.Value.Item2];
                                        rolled.Seek(kv.Value.Item1, SeekOrigin.Begin);
                                        int read = 0;
                                        while (read < block.Length)
                                        {
                                            int n = rolled.Read(block, read, block.Length - read);
                                            if (n <= 0) break;
                                            read += n;
                                        }
                                        w.Write(block, 0, block.Length);
                                        entries.Add((kv.Key.Item1, kv.Key.Item2, pos, block.Length));
                                    }

                                    // The rewritten index starts right after the last appended
                                    // block and is followed by its own start position as the
                                    // trailer.
                                    long indexPos = server.Position;
                                    foreach (var entry in entries)
                                    {
                                        w.Write(entry.x);
                                        w.Write(entry.z);
                                        w.Write(entry.offset);
                                        w.Write(entry.length);
                                    }
                                    w.Write(indexPos);
                                    w.Flush();
                                    // SetLength cuts the file right after the trailer, so no bytes
                                    // left over from the downloaded file can follow it.
                                    server.SetLength(server.Position);
                                    // Entry count lives after magic, version, seed and cfg hash.
                                    server.Seek(18L, SeekOrigin.Begin);
                                    w.Write((uint)entries.Count);
                                    w.Flush();
                                    // merged is set only after the whole splice is written, and it
                                    // only feeds the final log line.
                                    merged = rolledOnly.Count;
                                }
                            }
                            else
                            {
                                Log.LogWarning($"[ProceduralTerrain] bake merge skipped: rolled v{rolledVersion} != server v{serverVersion} — taking server bake.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error while reading or splicing is logged, and the swap below still goes
                    // ahead with the .part file as it stands.
                    Log.LogWarning("[ProceduralTerrain] bake merge failed (" + ex.Message + ") — taking server bake as-is.");
                }

                // The read stream on the old bake is closed before that file is deleted; File.Move
                // fails if its target exists, hence the delete.
                CloseBakeStream();
                if (File.Exists(bakePath)) File.Delete(bakePath);
                File.Move(partPath, bakePath);
                Log.LogInfo("[ProceduralTerrain] bake download promoted"
                    + (merged > 0 ? $" (merged {merged} rolled-only zones)" : "") + " → " + bakePath);
            }
        }

        /// <summary>
        /// Bakes around the world origin.
        /// </summary>
        private static void WriteBakeFile(float radius)
        {
            WriteBakeFile(radius, 0f, 0f);
        }

        /// <summary>
        /// Carves each zone in a circle of radius world units around (centerX, centerZ) that is not
        /// yet baked or was baked at another step, keeps the other baked zones, and writes them all
        /// as a new bake file. A radius of 0 or less bakes only the centre zone.
        /// </summary>
        private static void WriteBakeFile(float radius, float centerX, float centerZ)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null)
            {
                Log.LogWarning("[ProceduralTerrain] bake: WorldGenerator not ready.");
                return;
            }

            // Scale is resolved once from the reflected field and cached in _scale; a missing
            // field or a non-positive value falls back to 1.
            if (!_scale.HasValue || _scale.Value <= 0f)
            {
                float raw = _scaleField != null ? (float)_scaleField.GetValue(null) : 0f;
                _scale = raw > 0f ? raw : 1f;
                Log.LogInfo($"[ProceduralTerrain] bake: scale resolved to {_scale} (raw={raw})");
            }
            float scale = _scale.Value;

            int seed = WorldSeed();
            uint cfgHash = ComputeCfgHash();
            // A zone spans 64 units on the unscaled grid, which is 64 * scale world units. For
            // example, radius 200 at scale 1 gives ceil(200 / 64) = 4, a 9 x 9 square of
            // candidates that the circle test then trims.
            int zoneRadius = radius > 0f ? (int)Math.Ceiling(radius / (64f * scale)) : 0;
            // gridOffset is -(32 / scale) wrapped into [0, 64). Scale 1 gives (-32 % 64 + 64) % 64
            // = 32, scale 2 gives 48, and scale 0.5 gives 0.
            int gridOffset = (-(int)(32f / scale) % 64 + 64) % 64;
            Log.LogDebug($"[ProceduralTerrain] bake: zone grid offset={gridOffset}");
            // The world centre is converted to unscaled units, shifted by the grid offset and
            // rounded to the nearest zone index. For example, centerX 1000 at scale 1 gives
            // round((1000 - 32) / 64) = round(15.125) = 15.
            int centerIx = (int)Math.Round((centerX / scale - gridOffset) / 64f);
            int centerIz = (int)Math.Round((centerZ / scale - gridOffset) / 64f);
            if (centerX != 0f || centerZ != 0f)
                Log.LogInfo($"[ProceduralTerrain] bake: centred on world ({centerX:F0},{centerZ:F0}) → zone index ({centerIx},{centerIz}).");

            _bakePending.Clear();

            var toCarve = new List<(int, int)>();
            for (int dx = -zoneRadius; dx <= zoneRadius; dx++)
            {
                for (int dz = -zoneRadius; dz <= zoneRadius; dz++)
                {
                    // x and z are unscaled zone coordinates on the offset grid, while relX and
                    // relZ are world-unit distances from the centre, so the circle test compares
                    // like units with radius.
                    int x = (centerIx + dx) * 64 + gridOffset;
                    int z = (centerIz + dz) * 64 + gridOffset;
                    float relX = x * scale - centerX;
                    float relZ = z * scale - centerZ;
                    if (radius > 0f && relX * relX + relZ * relZ > radius * radius) continue;
                    // A step change since the file was written forces every zone in the circle to
                    // be carved again.
                    if (_bakeFileStep != _bakeStep || !IsZoneBaked(x, z))
                        toCarve.Add((x, z));
                }
            }

            // One core is left free; on a single-core machine one worker still runs.
            int threads = Math.Max(1, Environment.ProcessorCount - 1);
            Log.LogInfo($"[ProceduralTerrain] bake: {toCarve.Count} zones to carve (radius={radius:F0}m, threads={threads})...");
            Stopwatch bakeSw = Stopwatch.StartNew();
            int doneCount = 0;
            bool cancelled = false;
            // The ETA state is shared by progress reports from the worker threads and is reset
            // under its lock at the start of each bake.
            lock (_etaLock)
            {
                _etaLastN = 0;
                _etaLastSec = 0f;
                _etaEmaSecPerZone = 0f;
            }
            _bakeProgressTotal = toCarve.Count;
            _bakeProgressDone = 0;

            // Zones already baked outside this run are carried into the new file.
            var carried = new List<(int x, int z, byte[] block)>();
            var carveSet = new HashSet<(int, int)>(toCarve);
            var existing = new List<(int, int)>();
            // The key list is taken from _bakeData when it is present, otherwise from the streamed
            // index, and it must be read before _bakeData is cleared below.
            if (_bakeData != null) existing.AddRange(_bakeData.Keys);
            else if (_bakeIndex != null) existing.AddRange(_bakeIndex.Keys);
            foreach (var key in existing)
            {
                // Zones about to be carved are left out, because their new blocks come from this
                // run; zones TryGetBakeZone can't return are dropped.
                if (!carveSet.Contains(key) && TryGetBakeZone(key.Item1, key.Item2, out BakeZone baked))
                    carried.Add((key.Item1, key.Item2, SerializeZoneBlock(key.Item1, key.Item2, baked)));
            }

            string bakePath = BakeFilePath(seed, cfgHash);
            Directory.CreateDirectory(PTConfigDir);
            _bakeData = null;
            CloseBakeStream();
            // Writing to .tmp keeps the existing bake file usable until the finished file replaces
            // it.
            string tmpPath = bakePath + ".tmp";
            var index = new List<(int x, int z, long offset, int length)>(toCarve.Count + carried.Count);

            using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1048576))
            using (var w = new BinaryWriter(fs))
            {
                // The version is 6 when crossings are baked, else 5. The seed is widened through
                // uint, so a negative seed is zero-extended, not sign-extended.
                w.Write(1448040518u);
                w.Write((ushort)(_bakeCrossings ? 6 : 5));
                w.Write((ulong)(uint)seed);
                w.Write(cfgHash);
                // countPos is byte 18, the slot the real count is written back into once the index
                // is final.
                long countPos = fs.Position;
                w.Write(0u);
                // Carried blocks are written first, and their entries open the index.
                foreach (var (cx, cz, block) in carried)
                {
                    long pos = fs.Position;
                    w.Write(block, 0, block.Length);
                    index.Add((cx, cz, pos, block.Length));
                }
                w.Flush();

                // These shared fields expose the open file and the index list while
                // _parallelBakeActive is set; the finally block below resets all of them.
                _bakeWriteStream = fs;
                _bakeWriteIndex = index;
                _parallelBakeActive = true;
                // The live coarse resolution is swapped for the bake resolution during the run and
                // restored in finally, even on cancel or error.
                int liveCoarseXZ = _coarseXZ;
                int liveCoarseY = _coarseY;
                _coarseXZ = _bakeCoarseXZ;
                _coarseY = _bakeCoarseY;
                Log.LogInfo($"[ProceduralTerrain] bake carve res: coarseXZ={_coarseXZ} coarseY={_coarseY} (live was {liveCoarseXZ}/{liveCoarseY})");
                BakeStats.Begin(toCarve.Count);
                try
                {
                    // NoBuffering hands out zones one at a time, so uneven carve times don't leave
                    // workers idle behind a buffered chunk. Cancelling _bakeCts stops new zones
                    // and surfaces as OperationCanceledException.
                    Parallel.ForEach(
                        Partitioner.Create(toCarve, EnumerablePartitionerOptions.NoBuffering),
                        new ParallelOptions
                        {
                            MaxDegreeOfParallelism = threads,
                            CancellationToken = _bakeCts?.Token ?? CancellationToken.None
                        },
                        zone =>
                        {
                            int zx = zone.Item1;
                            int zz = zone.Item2;
                            // Vertical bounds are computed before the stopwatch starts, so zoneSw
                            // times only the carve.
                            var (yMin, yMax) = ComputeYBounds(zx, zz, 64, scale, wg);
                            Stopwatch zoneSw = Stopwatch.StartNew();
                            try
                            {
                                // A zone whose carve throws is logged and still counted as done,
                                // so one failure does not stop the bake.
                                Carve(null, zx, zz, 64, yMin, yMax, 0f, null, int.MinValue);
                            }
                            catch (Exception ex)
                            {
                                Log.LogError($"[ProceduralTerrain] bake Carve threw at zone ({zx},{zz}) coarseXZ={_coarseXZ} coarseY={_coarseY}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                            }
                            zoneSw.Stop();
                            // Interlocked gives each finished zone a distinct count across
                            // threads; done - 1 is its zero-based slot in the stats.
                            int done = Interlocked.Increment(ref doneCount);
                            BakeStats.Record(done - 1, zx, zz, zoneSw.ElapsedTicks * 1000f / Stopwatch.Frequency);
                            _bakeProgressDone = done;
                            // Progress is reported every 50 zones and at the last zone.
                            if (done % 50 == 0 || done == toCarve.Count)
                            {
                                try
                                {
                                    float elapsed = bakeSw.ElapsedMilliseconds / 1000f;
                                    float remaining;
                                    // Reports from different threads can arrive out of order, so a
                                    // report whose count is not ahead of the last one (dn <= 0)
                                    // leaves the average unchanged.
                                    lock (_etaLock)
                                    {
                                        float dt = elapsed - _etaLastSec;
                                        int dn = done - _etaLastN;
                                        if (dn > 0 && dt > 0f)
                                        {
                                            float perZone = dt / dn;
                                            // Seconds per zone is an exponential average that
                                            // gives the newest interval a weight of 0.4. For
                                            // example, an average of 0.2 s/zone followed by 50
                                            // zones in 6 s (0.12) gives 0.2 * 0.6 + 0.12 * 0.4 =
                                            // 0.168.
                                            _etaEmaSecPerZone = _etaEmaSecPerZone <= 0f ? perZone : _etaEmaSecPerZone * 0.6f + perZone * 0.4f;
                                            _etaLastN = done;
                                            _etaLastSec = elapsed;
                                        }
                                        // The estimate is seconds per zone times zones left; with
                                        // no average yet, it falls back to the overall mean
                                        // elapsed / done.
                                        remaining = (_etaEmaSecPerZone > 0f ? _etaEmaSecPerZone : done > 0 ? elapsed / done : 0f) * (toCarve.Count - done);
                                    }
                                    Log.LogInfo($"[ProceduralTerrain] bake: {done}/{toCarve.Count} zones — {FmtMMSS(remaining)} remaining ({FmtMMSS(elapsed)} elapsed)");
                                    SendBakeProgress(done, toCarve.Count);
                                }
                                catch (Exception ex)
                                {
                                    // A failed report is only logged, so it cannot abort the
                                    // parallel loop.
                                    Log.LogWarning("[ProceduralTerrain] bake progress report failed (continuing): " + ex.Message);
                                }
                            }
                        });
                }
                catch (OperationCanceledException)
                {
                    // A cancelled run still falls through to write the index, so the zones
                    // finished so far are kept in the file.
                    cancelled = true;
                    Log.LogInfo($"[ProceduralTerrain] bake cancelled after {index.Count} zones; finalizing partial bake.");
                }
                catch (Exception ex)
                {
                    // Other failures, which the parallel loop wraps in an aggregate exception,
                    // also finalize the partial file.
                    Log.LogError($"[ProceduralTerrain] bake aborted mid-run after {index.Count} zones; finalizing partial bake: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                }
                finally
                {
                    _parallelBakeActive = false;
                    _bakeWriteStream = null;
                    _bakeWriteIndex = null;
                    _coarseXZ = liveCoarseXZ;
                    _coarseY = liveCoarseY;
                }

                w.Flush();
                // The index goes at the current end of the file, after every carried and carved
                // block.
                long indexPos = fs.Position;
                foreach (var entry in index)
                {
                    w.Write(entry.x);
                    w.Write(entry.z);
                    w.Write(entry.offset);
                    w.Write(entry.length);
                }
                w.Write(indexPos);
                w.Flush();
                // The count is patched in last, once the number of index entries is known.
                fs.Seek(countPos, SeekOrigin.Begin);
                w.Write((uint)index.Count);
                w.Flush();
            }

            // The read stream on the old bake is closed before that file is deleted, because
            // File.Move refuses an existing target.
            CloseBakeStream();
            if (File.Exists(bakePath)) File.Delete(bakePath);
            File.Move(tmpPath, bakePath);

            _bakeData = null;
            // The in-memory index is rebuilt from the list just written; if a key appears twice,
            // the later entry wins.
            var bakeIndex = new Dictionary<(int, int), (long, int)>(index.Count);
            foreach (var entry in index)
                bakeIndex[(entry.x, entry.z)] = (entry.offset, entry.length);
            _bakeIndex = bakeIndex;
            _bakeStream = new FileStream(bakePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Recording the step lets the next bake skip zones already carved at this step.
            _bakeFileStep = _bakeStep;
            _bakeFileV6 = _bakeCrossings;
            // The zone cache, its order list and the pending set are cleared together with the
            // file swap.
            _bakeZoneCache.Clear();
            _bakeCacheOrder.Clear();
            _bakePending.Clear();

            long secs = bakeSw.ElapsedMilliseconds / 1000L;
            // The rate uses whole seconds; a bake under one second reports 0 instead of dividing
            // by zero.
            float rate = secs > 0L ? (float)index.Count / secs : 0f;
            Log.LogInfo(string.Format("[ProceduralTerrain] Bake written (v{0} streamed): {1} zones in {2}:{3:00} ({4:F1} zones/s), radius={5:F0}m → {6}",
                _bakeCrossings ? 6 : 5, index.Count, secs / 60L, secs % 60L, rate, radius, bakePath));
            BakeStats.Write(bakePath, seed, cfgHash, doneCount, carried.Count, bakeSw.Elapsed.TotalSeconds,
                threads, _bakeCoarseXZ, _bakeCoarseY, radius, centerX, centerZ, _bakeCrossings, cancelled);
            // A cancelled or aborted bake sent no last progress report: with the partial file in
            // place, this one ends the bake for the clients as after a finished one.
            if (doneCount < toCarve.Count)
                SendBakeProgress(doneCount, doneCount);
        }

        // Broadcasts a bake's progress, done of total zones, to every peer; done == total ends it.
        private static void SendBakeProgress(int done, int total)
        {
            var pkg = new ZPackage();
            pkg.Write(done);
            pkg.Write(total);
            // When ZRoutedRpc.instance is null, the null-conditional call skips the send without
            // error.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "PTBakeProgress", pkg);
        }

        /// <summary>
        /// Drops state tied to the current world: it stops the rolling bake first, reloads the
        /// biome config, and clears or nulls bake data, caches, location lists and the noise and
        /// warp fields.
        /// </summary>
        internal static void ResetWorldState()
        {
            RollingBake.Stop();
            LoadBiomeConfig();
            _bakePending.Clear();
            _bakeData = null;
            CloseBakeStream();
            _bakeLoadAttempted = false;
            _sdfCache.Clear();
            _ptHeightmapWritten.Clear();
            _heightCache.Clear();
            VanillaHeight.Clear();
            // _surfHCache is cleared under its own lock, both here and in RecarveAll.
            lock (_surfHCache)
            {
                _surfHCache.Clear();
            }
            _zoneFaceCache.Clear();
            _locationPositions.Clear();
            _locationsCached = false;
            _noisePool = null;
            _warpX = null;
            _warpY = null;
            _warpZ = null;
            _warpX2 = null;
            _warpY2 = null;
            _warpZ2 = null;
            _hmWarpX = null;
            _hmWarpZ = null;
        }

        /// <summary>
        /// Hot-reload: empties the terrain caches, then un-skins and re-skins every VoxelZone
        /// found, through reflected methods.
        /// </summary>
        private static void RecarveAll()
        {
            // The caches are cleared even when the reflection handles below are missing and the
            // re-skin is skipped.
            _sdfCache.Clear();
            _heightCache.Clear();
            VanillaHeight.Clear();
            ClearComposedSurfCache();
            lock (_surfHCache)
            {
                _surfHCache.Clear();
            }
            _zoneFaceCache.Clear();

            if (_skinMethod == null || _unskinMethod == null || _hmapField == null)
            {
                Log.LogWarning("[ProceduralTerrain] Hot-reload reflection handles missing — skipping.");
                return;
            }
            Type zoneType = FindType("Voxheim.Unity.VoxelZone", "Voxheim");
            if (zoneType == null) return;

            // FindObjectsOfTypeAll also returns inactive objects; the !zone check skips ones Unity
            // has destroyed.
            UnityEngine.Object[] zones = Resources.FindObjectsOfTypeAll(zoneType);
            Log.LogInfo($"[ProceduralTerrain] Hot-reload: re-activating {zones.Length} zone(s).");
            foreach (UnityEngine.Object zone in zones)
            {
                if (!zone) continue;
                object hmap = _hmapField.GetValue(zone);
                if (hmap == null)
                {
                    Log.LogWarning("[ProceduralTerrain] Hot-reload: zone has no hmap, skipping.");
                    continue;
                }
                // The label stays empty when the origin fields weren't resolved, and it only feeds
                // log lines.
                string label = "";
                if (_zoneOriginX != null && _zoneOriginZ != null)
                {
                    int ox = (int)_zoneOriginX.GetValue(zone);
                    int oz = (int)_zoneOriginZ.GetValue(zone);
                    label = $"{ox},{oz}";
                }
                try
                {
                    // Unskin is called on the zone, while the static skin method takes the zone's
                    // hmap. Reflection wraps exceptions thrown inside them, so the inner exception
                    // is logged.
                    _unskinMethod.Invoke(zone, null);
                    _skinMethod.Invoke(null, new object[] { hmap });
                    Log.LogDebug("[ProceduralTerrain] Hot-reload: re-skinned zone " + label + ".");
                }
                catch (Exception ex)
                {
                    Exception inner = ex.InnerException ?? ex;
                    Log.LogWarning("[ProceduralTerrain] Hot-reload zone " + label + ": " + inner.GetType().Name + ": " + inner.Message + "\n" + inner.StackTrace);
                }
            }
        }

        /// <summary>
        /// Maps the ten listed biome values to CaveProfile.Default.
        /// </summary>
        private static Dictionary<Heightmap.Biome, CaveProfile> BuildDefaultProfiles()
        {
            return new Dictionary<Heightmap.Biome, CaveProfile>
            {
                [Heightmap.Biome.Meadows]     = CaveProfile.Default,
                [Heightmap.Biome.BlackForest] = CaveProfile.Default,
                [Heightmap.Biome.Swamp]       = CaveProfile.Default,
                [Heightmap.Biome.Mountain]    = CaveProfile.Default,
                [Heightmap.Biome.Plains]      = CaveProfile.Default,
                [Heightmap.Biome.Mistlands]   = CaveProfile.Default,
                [Heightmap.Biome.AshLands]    = CaveProfile.Default,
                [Heightmap.Biome.DeepNorth]   = CaveProfile.Default,
                [Heightmap.Biome.Ocean]       = CaveProfile.Default,
                [Heightmap.Biome.None]        = CaveProfile.Default,
            };
        }

        /// <summary>
        /// The plugin's config files live in a ProceduralTerrain folder under BepInEx's config
        /// path.
        /// </summary>
        internal static string PTConfigDir => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ProceduralTerrain");
        internal static string ConfigPath => System.IO.Path.Combine(PTConfigDir, "biomes.cfg");
        internal static string ClientConfigPath => System.IO.Path.Combine(PTConfigDir, "client.cfg");

        // Built-in configs ship as embedded resources in the assembly.
        internal static string ReadEmbeddedConfig(string logicalName)
        {
            using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream(logicalName))
            {
                // A missing resource is logged and yields an empty string instead of an exception.
                if (s == null) { Log.LogWarning("[ProceduralTerrain] embedded config '" + logicalName + "' missing."); return ""; }
                using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Builds a native mode from one section. The first type key selects the constructor from
        /// _nativeModes by its upper-cased name, and type=lua is refused. Blend, blend_k and the
        /// numeric keys then fill in the definition. Any rejection returns null.
        /// </summary>
        private static ModeDefinition ParseModeDefinition(
            string name, List<(string k, string v)> kvs)
        {
            string typeStr = null;
            foreach (var (k, v) in kvs)
                if (k == "type") { typeStr = v.Trim().ToUpperInvariant(); break; }

            if (typeStr == null)
            {
                Log.LogWarning($"[ProceduralTerrain] Mode '{name}': missing or invalid type.");
                return null;
            }
            if (typeStr == "LUA")
            {
                Log.LogWarning($"[ProceduralTerrain] Mode '{name}': type=lua is no longer supported (Lua/MoonSharp removed). Use a native mode.");
                return null;
            }
            if (!_nativeModes.TryGetValue(typeStr, out var ctor))
            {
                Log.LogWarning($"[ProceduralTerrain] Mode '{name}': unknown type '{typeStr}' (expected a native mode name).");
                return null;
            }

            var def    = ctor();
            def.Name   = name;
            var inv    = CultureInfo.InvariantCulture;
            // Values that don't parse as invariant-culture floats are skipped, except blend;
            // blend_k sets BlendK and is never passed to SetParam.
            foreach (var (k, v) in kvs)
            {
                if (k == "type")   continue;
                if (k == "blend")  { def.Blend = v.Trim().ToLowerInvariant(); continue; }
                if (k == "blend_k")
                {
                    if (float.TryParse(v, NumberStyles.Float, inv, out float bk)) def.BlendK = bk;
                    continue;
                }
                if (float.TryParse(v, NumberStyles.Float, inv, out float f))
                    def.SetParam(k, f);
            }
            return def;
        }
        /// <summary>
        /// Builds a profile from one section, with keys applied in section order: profiles copies
        /// settings from parents parsed earlier, modes appends names, and numeric keys set fields.
        /// A later key overwrites an earlier one, so a profiles line placed after an explicit
        /// setting replaces that setting.
        /// </summary>
        private static TerrainProfile ParseTerrainProfile(
            string name, List<(string k, string v)> kvs,
            Dictionary<string, TerrainProfile> namedProfiles,
            Dictionary<string, Dictionary<string, float>> profileParamOverrides)
        {
            var inv  = CultureInfo.InvariantCulture;
            var prof = new TerrainProfile { Name = name };

            foreach (var (k, v) in kvs)
            {
                // <mode>.<param> keys
                int dotIdx = k.IndexOf('.');
                // dotIdx > 0 keeps a key that starts with '.' out of this branch. Overrides go
                // into the caller's shared profileParamOverrides, keyed by mode name, with
                // case-insensitive param names. For example, "a.b = 2" stores 2 under mode a,
                // param b. Non-numeric values are dropped.
                if (dotIdx > 0)
                {
                    string modeName = k.Substring(0, dotIdx);
                    string param    = k.Substring(dotIdx + 1);
                    if (float.TryParse(v, NumberStyles.Float, inv, out float pf))
                    {
                        if (!profileParamOverrides.TryGetValue(modeName, out var pd))
                        {
                            pd = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                            profileParamOverrides[modeName] = pd;
                        }
                        pd[param] = pf;
                    }
                    continue;
                }

                switch (k)
                {
                    case "profiles":
                        var inheritedNames = new List<string>();
                        // Each parent found in namedProfiles adds its mode names in order and
                        // overwrites all the copied settings, so with several parents the last
                        // one's settings win; an unknown parent is only logged.
                        foreach (string pn in v.Split(','))
                        {
                            string trimmed = pn.Trim();
                            if (trimmed.Length == 0) continue;
                            if (namedProfiles.TryGetValue(trimmed, out var src))
                            {
                                inheritedNames.AddRange(src.ModeNames);
                                prof.FloorDepth    = src.FloorDepth;
                                prof.FloorFade     = src.FloorFade;
                                prof.FloorLevel    = src.FloorLevel;
                                prof.VegDensity    = src.VegDensity;
                                prof.VegForestWiden= src.VegForestWiden;
                                prof.VegInForest   = src.VegInForest;
                                prof.VegForestMax  = src.VegForestMax;
                                prof.VegGroupSize  = src.VegGroupSize;
                                prof.VegGroupRadius= src.VegGroupRadius;
                                prof.VegTiltInherit= src.VegTiltInherit;
                                prof.VegRandTilt   = src.VegRandTilt;
                                prof.VegMaxTilt    = src.VegMaxTilt;
                                prof.VegConformMaxTilt = src.VegConformMaxTilt;
                                prof.VegSupportRadius  = src.VegSupportRadius;
                                prof.VegVanillaHeight  = src.VegVanillaHeight;
                                prof.BlurPasses        = src.BlurPasses;
                                prof.PeronaK           = src.PeronaK;
                                prof.PeronaLambda      = src.PeronaLambda;
                                prof.ExtendUp          = src.ExtendUp;
                                prof.ComposeSmoothY    = src.ComposeSmoothY;
                            }
                            else Log.LogWarning($"[ProceduralTerrain] Profile '{name}': parent profile '{trimmed}' not found.");
                        }
                        // Inherited modes go in front of any names already added, including names
                        // from a modes line that came earlier in the section.
                        prof.ModeNames.InsertRange(0, inheritedNames);
                        break;
                    case "modes":
                        // Empty items between commas are skipped; duplicate names are kept.
                        foreach (string mn in v.Split(','))
                        {
                            string trimmed = mn.Trim();
                            if (!string.IsNullOrEmpty(trimmed)) prof.ModeNames.Add(trimmed);
                        }
                        break;
                    default:
                        // Non-numeric values and unrecognised keys are ignored.
                        if (!float.TryParse(v, NumberStyles.Float, inv, out float pf)) break;
                        switch (k)
                        {
                            case "floordepth":      prof.FloorDepth    = pf; break;
                            case "floorfade":       prof.FloorFade     = pf; break;
                            case "floorlevel":      prof.FloorLevel    = pf; break;
                            case "vegdensity":      prof.VegDensity    = pf; break;
                            case "vegforestwiden":  prof.VegForestWiden= pf; break;
                            // Flags are given as numbers: a value above 0.5 is true, so 1 turns a
                            // flag on and 0 turns it off.
                            case "veginforest":     prof.VegInForest   = pf > 0.5f; break;
                            case "vegforestmax":    prof.VegForestMax  = pf; break;
                            case "veggroupsize":    prof.VegGroupSize  = Mathf.RoundToInt(pf); break;
                            case "veggroupradius":  prof.VegGroupRadius= pf; break;
                            case "vegtiltinherit":  prof.VegTiltInherit= pf; break;
                            case "vegrandtilt":     prof.VegRandTilt   = pf; break;
                            case "vegmaxtilt":      prof.VegMaxTilt    = pf; break;
                            case "vegconformmaxtilt":   prof.VegConformMaxTilt = pf; break;
                            case "vegsupportradius":    prof.VegSupportRadius  = pf; break;
                            case "vegvanillaheight":    prof.VegVanillaHeight  = pf > 0.5f; break;
                            case "blur_passes":     prof.BlurPasses    = pf; break;
                            case "perona_k":        prof.PeronaK       = pf; break;
                            case "perona_lambda":   prof.PeronaLambda  = pf; break;
                            case "extendup":        prof.ExtendUp      = pf; break;
                            case "composesmoothy":  prof.ComposeSmoothY = pf; break;
                        }
                        break;
                }
            }

            return prof;
        }

        /// <summary>
        /// Splits INI-style lines into sections in file order: each '[name]' line opens a section,
        /// and the key=value lines after it join that section. A repeated section name yields a
        /// separate entry.
        /// </summary>
        private static void ParseSectionsInto(string[] lines,
            List<(string name, List<(string k, string v)> kvs)> sections)
        {
            List<(string k, string v)> cur = null;
            foreach (string line in lines)
            {
                string t = line.Trim();
                // Blank lines and '#' comment lines are skipped; lines before the first header and
                // lines without '=' are dropped.
                if (t.Length == 0 || t[0] == '#') continue;
                if (t[0] == '[')
                {
                    cur = new List<(string, string)>();
                    // Trim('[', ']') strips all leading and trailing brackets, and the second Trim
                    // removes the spaces left inside them.
                    sections.Add((t.Trim('[', ']').Trim(), cur));
                    continue;
                }
                if (cur == null) continue;
                int eq = t.IndexOf('=');
                if (eq < 0) continue;
                string v = t.Substring(eq + 1);
                // An inline '#' cuts off the rest of the value, so a value cannot contain '#'.
                // Keys are lower-cased but values are not. For example, "  Blend_K = 0.3 # soft"
                // gives ("blend_k", "0.3").
                int cmt = v.IndexOf('#'); if (cmt >= 0) v = v.Substring(0, cmt);
                cur.Add((t.Substring(0, eq).Trim().ToLowerInvariant(), v.Trim()));
            }
        }
    }
}
