/*
 * Builds one zone's signed voxel field, where negative values are solid and the rest air, and
 * publishes it for later lookups. Carve first fixes the world scale and reuses a baked zone when
 * one fits. Otherwise it decides whether the zone is plain vanilla terrain, fills the padded box
 * and blurs it. It can then strip floating solids and sealed air pockets with the shared Flood
 * routine. Last, it stages bake data, derives surface heights and packs each column into a sparse
 * signed-byte band. Flood reads _cb.visitedBuf and _cb.islandQueue directly, so both must be sized
 * to the box volume and cleared before each flood.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Voxheim.Core;
using Debug = UnityEngine.Debug;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Builds the voxel field for one zone: loads it from the bake when possible, otherwise fills, blurs,
        // removes floating islands and sealed pockets, then publishes the surface heights and the sparse SDF columns.
        internal static void Carve(object grid, int ox, int oz, int width, int yLo, int yHi, float gridScale = 0f, HeightGrid heightGrid = null, int voxelFloorY = int.MinValue)
        {
            // Turns a Stopwatch tick difference into milliseconds; with a frequency of 10,000,000
            // ticks per second, 25,000 ticks give 2.5 ms.
            double Ms(long from, long to)
            {
                return (to - from) * 1000d / Stopwatch.Frequency;
            }

            // Breadth-first flood over the six neighbours, marking cells that are solid (or air when solid is false).
            void Flood(float[] cells, int sizeX, int sizeY, int start, ref int tail, bool solid)
            {
                // The scratch arrays come from _cb rather than from parameters, so callers must
                // size them to at least the box volume. Entries already queued from start up to
                // tail must already be marked visited.
                bool[] visited = _cb.visitedBuf;
                int[] queue = _cb.islandQueue;
                // Cells are laid out as ((x * sizeY) + y) * sizeX + z, and sizeX also serves as
                // the z extent because zones are square. With sizeX 4 and sizeY 3 the stride is
                // 12, and index 29 gives x 2, remainder 5, y 1, z 1.
                int stride = sizeY * sizeX;

                void Visit(int n, ref int t)
                {
                    // A value of exactly zero counts as air, so a cell joins a solid flood only
                    // when strictly negative.
                    if (!visited[n] && (solid ? cells[n] < 0f : cells[n] >= 0f))
                    {
                        // A cell is marked before it is queued, so it is enqueued at most once and
                        // the queue never needs more slots than the box volume.
                        visited[n] = true;
                        queue[t++] = n;
                    }
                }

                int head = start;
                // tail is passed by reference and grows as Visit appends neighbours, so the loop
                // ends only once no new cell is reached.
                while (head < tail)
                {
                    int idx = queue[head++];
                    int x = idx / stride;
                    int rem = idx % stride;
                    int y = rem / sizeX;
                    int z = rem % sizeX;
                    // Each bounds check stops the index arithmetic from wrapping into the next row
                    // or slab at a box edge.
                    if (x > 0) Visit(idx - stride, ref tail);
                    if (x < sizeX - 1) Visit(idx + stride, ref tail);
                    if (y > 0) Visit(idx - sizeX, ref tail);
                    if (y < sizeY - 1) Visit(idx + sizeX, ref tail);
                    if (z > 0) Visit(idx - 1, ref tail);
                    if (z < sizeX - 1) Visit(idx + 1, ref tail);
                }
            }

            float scale;
            // An explicit gridScale wins and also seeds the cached _scale if none is known yet.
            // Otherwise the cached value or the reflected static field is used.
            if (gridScale > 0f)
            {
                scale = gridScale;
                if (!_scale.HasValue || _scale.Value <= 0f)
                {
                    _scale = scale;
                    Log.LogInfo(string.Format("[ProceduralTerrain] gridScale resolved to {0}", scale));
                }
            }
            else
            {
                if (!_scale.HasValue || _scale.Value <= 0f)
                {
                    float fieldScale = _scaleField != null ? (float)_scaleField.GetValue(null) : 0f;
                    if (fieldScale <= 0f)
                        return;
                    _scale = fieldScale;
                    Log.LogInfo(string.Format("[ProceduralTerrain] s_scale resolved to {0}", _scale));
                }
                scale = _scale.Value;
            }

            WorldGenerator wg = WorldGenerator.instance;
            if (!_bakeLoadAttempted)
            {
                // The flag is set before the load, so a load that throws is not attempted again
                // through this path.
                _bakeLoadAttempted = true;
                LoadBakeFile();
            }
            BuildLocationCache();

            // Zone centre in world units; ox 64, width 32 and scale 2 give (64 + 16) * 2 = 160.
            float centerX = (ox + width * 0.5f) * scale;
            float centerZ = (oz + width * 0.5f) * scale;
            string zoneKey = string.Format("{0},{1}", ox, oz);
            int overlap = _overlap;
            // The box includes the overlap on both sides; width 32 with overlap 2 gives 36 voxels.
            int paddedWidth = width + 2 * overlap;

            // Baked zones are loaded directly, except on the pool threads of the parallel vanilla re-bake.
            if (!_parallelBakeActive || Thread.CurrentThread.ManagedThreadId == _mainThreadId)
            {
                // A bake is reused only when its stored padded width matches the current one, so a
                // bake made with another width or overlap is ignored and the zone is rebuilt.
                if (TryGetBakeZone(ox, oz, out BakeZone baked) && baked.bw == paddedWidth)
                {
                    long loadStart = Stopwatch.GetTimestamp();
                    // If populating from the bake fails, control falls through to the full build
                    // below.
                    if (PopulateSparseFromBake(ox, oz, paddedWidth, baked.bh, baked.extLo, scale, voxelFloorY, overlap))
                    {
                        double loadMs = Ms(loadStart, Stopwatch.GetTimestamp());
                        if (loadMs > 2d)
                            Log.LogDebug(string.Format("[PT-load] baked zone ({0},{1}) fused={2:F2}ms (bh={3})", ox, oz, loadMs, baked.bh));
                        return;
                    }
                }
            }

            // Profile cells per side, as ceil(paddedWidth / CellVox) + 1; 36 voxels with CellVox 4
            // give 10.
            int cw4Early = (paddedWidth + CellVox - 1) / CellVox + 1;

            // A zone is vanilla-only when neither its centre nor its (blend-widened) corners lie in a modified biome.
            bool vanillaOnly = false;
            if (wg != null && _modifiedBiomes.Count > 0)
            {
                // reach spans half the zone in world units plus the blend radius and coast fade,
                // so the four corner samples at plus or minus reach cover blending that spills in
                // from outside the zone.
                float reach = width * scale * 0.5f + _biomeBlendRadius + _coastFade;
                vanillaOnly = !_modifiedBiomes.Contains(wg.GetBiome(centerX, centerZ, 0.02f, false))
                    && !_modifiedBiomes.Contains(wg.GetBiome(centerX - reach, centerZ - reach, 0.02f, false))
                    && !_modifiedBiomes.Contains(wg.GetBiome(centerX + reach, centerZ - reach, 0.02f, false))
                    && !_modifiedBiomes.Contains(wg.GetBiome(centerX - reach, centerZ + reach, 0.02f, false))
                    && !_modifiedBiomes.Contains(wg.GetBiome(centerX + reach, centerZ + reach, 0.02f, false));
            }
            else if (_modifiedBiomes.Count == 0)
            {
                vanillaOnly = true;
            }

            long profStart = Stopwatch.GetTimestamp();
            // Blended profiles are rebuilt only for zones that may touch a modified biome.
            if (wg != null && !vanillaOnly)
                BakeBlendedProfiles(cw4Early, ox, oz, overlap, scale, wg);
            double profMs = Ms(profStart, Stopwatch.GetTimestamp());
            if (profMs > 3d)
                Log.LogDebug(string.Format("[PT-load] BakeBlendedProfiles ({0},{1}) = {2:F2}ms cw4Early={3}", ox, oz, profMs, cw4Early));

            // The centre profile cell is cw4Early / 2 on each axis; with 10 cells per side that is
            // cell (5, 5).
            CaveProfile centerProf = ProfileAtCell(cw4Early / 2, cw4Early / 2, cw4Early);
            Heightmap.Biome biome = wg?.GetBiome(centerX, centerZ, 0.02f, false) ?? Heightmap.Biome.None;
            Log.LogDebug(string.Format("[ProceduralTerrain] zone ({0},{1}) biome={2} pipeline={3} modes blur={4:F1} floorDepth={5:F1}", ox, oz, biome, _pipeline.Length, centerProf.blur_passes, centerProf.floorDepth));

            // Locations close enough to affect this zone, with their protection radius.
            float searchR = width * scale * 0.5f + 200f + LocFadeR;
            var nearbyLocs = new List<(Vector2 pos, float radius)>();
            foreach (var (pos, radius) in _locationPositions)
            {
                float dx = pos.x - centerX;
                float dz = pos.y - centerZ;
                // Each location's reach is at least LocProtectR plus its fade band.
                float locR = Mathf.Max(radius, LocProtectR) + LocFade(radius);
                // Squared distances are compared to avoid a square root; a location is kept when
                // its widened circle overlaps the zone's search circle.
                if (dx * dx + dz * dz < (searchR + locR) * (searchR + locR))
                    nearbyLocs.Add((pos, LocProtectRadius(pos, radius)));
            }

            // Vertical padding grows with the deepest floor and tallest upward extension of the blended profiles.
            int padUp = 24;
            int padDown = 24;
            if (!vanillaOnly)
            {
                float maxExtendUp = 0f;
                float maxFloorDepth = 0f;
                // The loop is bounded by both the cell count and the array length, and it stops at
                // once when no blended profiles exist.
                for (int i = 0; i < cw4Early * cw4Early && _blendedProfs != null && i < _blendedProfs.Length; i++)
                {
                    if (_blendedProfs[i].floorDepth > maxFloorDepth)
                        maxFloorDepth = _blendedProfs[i].floorDepth;
                    if (_blendedProfs[i].extendUp > maxExtendUp)
                        maxExtendUp = _blendedProfs[i].extendUp;
                }
                if (maxExtendUp > 0f)
                    padUp = Mathf.Max(24, (int)Mathf.Ceil(maxExtendUp / scale) + 8);
                if (maxFloorDepth > 0f)
                    padDown = Mathf.Max(24, (int)Mathf.Ceil(maxFloorDepth / scale) + 4);
                if (_fieldDepthLo > 0f)
                    padDown = Mathf.Max(padDown, (int)Mathf.Ceil(_fieldDepthLo / scale));
            }

            // The box spans extLo to extHi inclusive; yLo -10, yHi 40 and 24 voxels of padding
            // each way give extLo -34, extHi 64 and bh 99.
            int extLo = yLo - padDown;
            int extHi = yHi + padUp;
            int bw = width + 2 * overlap;
            int bh = extHi - extLo + 1;
            int volume = bw * bh * bw;
            // The three buffers only grow and are reused across zones, so they may be longer than
            // volume; later steps therefore loop to volume, never to Length.
            if (_cb.bufA == null || _cb.bufA.Length < volume)
                _cb.bufA = new float[volume];
            if (_cb.bufB == null || _cb.bufB.Length < volume)
                _cb.bufB = new float[volume];
            if (_cb.bufC == null || _cb.bufC.Length < volume)
                _cb.bufC = new float[volume];
            float[] buf = _cb.bufA;
            float[] tmp = _cb.bufB;
            float[] orig = _cb.bufC;

            long tStart = Stopwatch.GetTimestamp();
            InitNoise();
            BakeSdfSetup(ox, oz, overlap, scale, extLo, bh, bw, cw4Early, wg, nearbyLocs, heightGrid);
            long tSetup = Stopwatch.GetTimestamp();

            // shaped is true only when some pipeline mode has a positive value in its first
            // parameter row. Otherwise the vanilla fill is used and blur, island and pocket
            // removal are all skipped.
            bool shaped = !vanillaOnly && _pipeline.Length != 0 && _cb.bkModeParams != null
                && _pipeline.Any(m => _cb.bkModeParams[m.PipelineIndex][0].Any(v => v > 0f));
            if (shaped)
                FillTile(buf, bw, bh, extLo, scale, ox, oz, overlap, wg, cw4Early, nearbyLocs, heightGrid);
            else
                VanillaFill(buf, bw, bh, extLo, scale, ox, oz, overlap, wg, heightGrid);
            long tFill = Stopwatch.GetTimestamp();

            // Blur settings come from the blended profile at the centre cell when one exists, and
            // from centerProf otherwise.
            CaveProfile blurProf = centerProf;
            if (_blendedProfs != null)
                blurProf = _blendedProfs[(cw4Early / 2) * cw4Early + cw4Early / 2];
            // Pass count is the larger of the rounded-up profile passes and the transition passes;
            // 1.2 and 1 give 2.
            int blurPasses = shaped ? Mathf.Max(Mathf.CeilToInt(blurProf.blur_passes), _transitionBlurPasses) : 0;
            for (int pass = 0; pass < blurPasses; pass++)
            {
                // Each BlurPass gets a fresh snapshot in orig, so the second call of a pair works
                // on the result of the first; the two calls use opposite-signed factors.
                Array.Copy(buf, orig, volume);
                BlurPass(0.5f, buf, tmp, orig, bw, bh, extLo, blurProf, volume);
                Array.Copy(buf, orig, volume);
                BlurPass(-0.53f, buf, tmp, orig, bw, bh, extLo, blurProf, volume);
            }
            long tBlur = Stopwatch.GetTimestamp();

            // Island removal: solid voxels not connected to the floor are turned into air,
            // unless they reach a zone face (then neighbours' cached faces are used as extra seeds).
            if (_islandRemoval && shaped)
            {
                // Solid flood for island removal; strideX is the size of one x slab.
                int strideX = bh * bw;
                // Zone faces are the first and last unpadded columns inside the padded box;
                // overlap 2 with width 32 puts them at 2 and 33.
                int faceNegX = overlap;
                int facePosX = overlap + width - 1;
                int faceNegZ = overlap;
                int facePosZ = overlap + width - 1;
                // These must exist before Flood runs, because Flood reads them from _cb.
                if (_cb.visitedBuf == null || _cb.visitedBuf.Length < volume)
                    _cb.visitedBuf = new bool[volume];
                if (_cb.islandQueue == null || _cb.islandQueue.Length < volume)
                    _cb.islandQueue = new int[volume];
                bool[] visited = _cb.visitedBuf;

                void SeedSolidFloor(ref int tail)
                {
                    for (int x = 0; x < bw; x++)
                    {
                        for (int z = 0; z < bw; z++)
                        {
                            // With y 0 the index is x * strideX + z, so only the bottom layer
                            // seeds the solid flood.
                            int idx = x * strideX + z;
                            if (buf[idx] < 0f && !_cb.visitedBuf[idx])
                            {
                                _cb.visitedBuf[idx] = true;
                                _cb.islandQueue[tail++] = idx;
                            }
                        }
                    }
                }

                Array.Clear(visited, 0, volume);
                int queueTail = 0;
                SeedSolidFloor(ref queueTail);
                Flood(buf, bw, bh, 0, ref queueTail, true);

                bool leakNegX = false;
                bool leakPosX = false;
                bool leakNegZ = false;
                bool leakPosZ = false;
                // A solid face voxel the floor flood did not reach may still connect to the ground
                // through the neighbouring zone, so that face is flagged as leaking.
                for (int y = 0; y < bh; y++)
                {
                    for (int t = 0; t < bw; t++)
                    {
                        // On an x face, t walks along z; on a z face it walks along x.
                        int negIdx = faceNegX * strideX + y * bw + t;
                        int posIdx = facePosX * strideX + y * bw + t;
                        if (!leakNegX && buf[negIdx] < 0f && !visited[negIdx])
                            leakNegX = true;
                        if (!leakPosX && buf[posIdx] < 0f && !visited[posIdx])
                            leakPosX = true;
                    }
                }
                for (int y = 0; y < bh; y++)
                {
                    for (int t = 0; t < bw; t++)
                    {
                        int negIdx = t * strideX + y * bw + faceNegZ;
                        int posIdx = t * strideX + y * bw + facePosZ;
                        if (!leakNegZ && buf[negIdx] < 0f && !visited[negIdx])
                            leakNegZ = true;
                        if (!leakPosZ && buf[posIdx] < 0f && !visited[posIdx])
                            leakPosZ = true;
                    }
                }

                bool leaks = leakNegX || leakPosX || leakNegZ || leakPosZ;
                if (leaks)
                {
                    // Called only when some face leaks, passing each face's leak flag.
                    EnsureFixpoint(ox, oz, width, leakNegX, leakPosX, leakNegZ, leakPosZ);
                    // The neighbours' flood may have grown _cb.visitedBuf, which Flood marks.
                    visited = _cb.visitedBuf;
                    // The flood is rerun from scratch, seeded by the floor plus the matching faces
                    // of any neighbours already cached.
                    Array.Clear(visited, 0, volume);
                    queueTail = 0;
                    SeedSolidFloor(ref queueTail);
                    // Neighbours are keyed by origin offset by width. The west zone's positive-x
                    // face seeds this zone's negative-x face, and the other three sides follow the
                    // same pattern.
                    if (_zoneFaceCache.TryGetValue((ox - width, oz), out ZoneFaceCache west))
                        SeedFromNeighborFace(west.posX, west.extLo, west.bh, west.bw, faceNegX, true, buf, extLo, bh, bw, strideX, ref queueTail);
                    if (_zoneFaceCache.TryGetValue((ox + width, oz), out ZoneFaceCache east))
                        SeedFromNeighborFace(east.negX, east.extLo, east.bh, east.bw, facePosX, true, buf, extLo, bh, bw, strideX, ref queueTail);
                    if (_zoneFaceCache.TryGetValue((ox, oz - width), out ZoneFaceCache south))
                        SeedFromNeighborFace(south.posZ, south.extLo, south.bh, south.bw, faceNegZ, false, buf, extLo, bh, bw, strideX, ref queueTail);
                    if (_zoneFaceCache.TryGetValue((ox, oz + width), out ZoneFaceCache north))
                        SeedFromNeighborFace(north.negZ, north.extLo, north.bh, north.bw, facePosZ, false, buf, extLo, bh, bw, strideX, ref queueTail);
                    Flood(buf, bw, bh, 0, ref queueTail, true);
                }

                // Publish this zone's face connectivity for its neighbours.
                int faceSize = bh * bw;
                var faces = new ZoneFaceCache
                {
                    extLo = extLo,
                    bh = bh,
                    bw = bw,
                    negX = new bool[faceSize],
                    posX = new bool[faceSize],
                    negZ = new bool[faceSize],
                    posZ = new bool[faceSize],
                    negXAir = new bool[faceSize],
                    posXAir = new bool[faceSize],
                    negZAir = new bool[faceSize],
                    posZAir = new bool[faceSize],
                    percol = new bool[4, 4],
                    percolValid = false
                };
                // A face entry is true when the final solid flood reached that voxel, so later
                // neighbours can seed from it.
                for (int y = 0; y < bh; y++)
                {
                    for (int t = 0; t < bw; t++)
                    {
                        int faceIdx = y * bw + t;
                        faces.negX[faceIdx] = visited[faceNegX * strideX + y * bw + t];
                        faces.posX[faceIdx] = visited[facePosX * strideX + y * bw + t];
                    }
                }
                for (int y = 0; y < bh; y++)
                {
                    for (int t = 0; t < bw; t++)
                    {
                        int faceIdx = y * bw + t;
                        faces.negZ[faceIdx] = visited[t * strideX + y * bw + faceNegZ];
                        faces.posZ[faceIdx] = visited[t * strideX + y * bw + facePosZ];
                    }
                }
                if (_cb.percolVisited == null || _cb.percolVisited.Length < volume)
                    _cb.percolVisited = new bool[volume];
                // Percolation data reuses islandQueue as its queue, together with the separate
                // percolVisited buffer sized to volume.
                faces.percol = ComputePercolFaces(buf, null, _cb.percolVisited, _cb.islandQueue, bw, bh, strideX, faceNegX, facePosX, faceNegZ, facePosZ);
                faces.percolValid = true;
                // The faces are published before removal runs; the removal loop changes only
                // unvisited cells, so the published flags stay accurate.
                PutZoneFace((ox, oz), faces);

                // Every solid voxel the flood missed is set to +scale, which makes it air.
                int removed = 0;
                for (int i = 0; i < volume; i++)
                {
                    if (!visited[i] && buf[i] < 0f)
                    {
                        buf[i] = scale;
                        removed++;
                    }
                }
                // pre is true when no face leaked and no neighbour seeding was needed.
                Log.LogDebug(string.Format("[ProceduralTerrain] island-fill zone ({0},{1}): pre={2} seeds={3} removed={4}", ox, oz, !leaks, queueTail, removed));
            }
            long tIsland = Stopwatch.GetTimestamp();

            // Pocket removal: air not connected to the top or the side faces is filled with solid.
            if (_pocketRemoval && shaped)
            {
                // The pocket counters use Interlocked because zones can be carved on pool threads.
                Interlocked.Increment(ref _pocketZonesTotal);
                if (_cb.visitedBuf == null || _cb.visitedBuf.Length < volume)
                    _cb.visitedBuf = new bool[volume];
                if (_cb.islandQueue == null || _cb.islandQueue.Length < volume)
                    _cb.islandQueue = new int[volume];
                // Air flood for pocket removal; visited is cleared so marks from the island pass
                // do not carry over.
                Array.Clear(_cb.visitedBuf, 0, volume);
                int layer = bh * bw;
                int queueTail = 0;
                // The top layer y = bh - 1 seeds the air flood; the bottom layer is never seeded.
                for (int x = 0; x < bw; x++)
                {
                    for (int z = 0; z < bw; z++)
                        SeedAirCell(x * layer + (bh - 1) * bw + z, buf, ref queueTail);
                }
                // These two calls seed the x = 0 and x = bw - 1 faces, and the next loop seeds z =
                // 0 and z = bw - 1.
                for (int y = 0; y < bh; y++)
                {
                    for (int z = 0; z < bw; z++)
                    {
                        SeedAirCell(y * bw + z, buf, ref queueTail);
                        SeedAirCell((bw - 1) * layer + y * bw + z, buf, ref queueTail);
                    }
                }
                for (int x = 0; x < bw; x++)
                {
                    for (int y = 0; y < bh; y++)
                    {
                        SeedAirCell(x * layer + y * bw, buf, ref queueTail);
                        SeedAirCell(x * layer + y * bw + (bw - 1), buf, ref queueTail);
                    }
                }
                // After this flood, any air not reached from the top or the sides is enclosed.
                Flood(buf, bw, bh, 0, ref queueTail, false);

                int filled = 0;
                for (int i = 0; i < volume; i++)
                {
                    if (!_cb.visitedBuf[i] && buf[i] >= 0f)
                    {
                        // Each enclosed air voxel becomes -scale, which is solid.
                        buf[i] = -scale;
                        filled++;
                    }
                }
                if (filled > 0)
                {
                    Interlocked.Increment(ref _pocketFillZones);
                    Interlocked.Add(ref _pocketVoxels, filled);
                    Log.LogInfo(string.Format("[PT-pocket] zone ({0},{1}) filled={2}  (cumulative: {3}/{4} zones filled, {5} vox)", ox, oz, filled, _pocketFillZones, _pocketZonesTotal, _pocketVoxels));
                }
            }
            long tPocket = Stopwatch.GetTimestamp();

            if (_bakeWriteStream != null || _rollCapturing)
            {
                // Vanilla zones are staged only when _bakeVanilla is set; shaped zones are always
                // staged while writing or capturing.
                if (_bakeVanilla || shaped)
                    StageBakeEntry(ox, oz, bw, bh, extLo, scale, buf);
            }
            long tStage = Stopwatch.GetTimestamp();

            // Surface height per column: topmost solid voxel, interpolated towards the air voxel above it.
            float[] surface = new float[bw * bw];
            for (int x = 0; x < bw; x++)
            {
                for (int z = 0; z < bw; z++)
                {
                    // A column with no solid voxel keeps NaN as its height.
                    float height = float.NaN;
                    for (int y = bh - 1; y >= 0; y--)
                    {
                        float v = buf[(x * bh + y) * bw + z];
                        if (v < 0f)
                        {
                            float frac = 0f;
                            if (y + 1 < bh)
                            {
                                float above = buf[(x * bh + (y + 1)) * bw + z];
                                // frac is where the field reaches zero between this voxel and the
                                // one above; v -0.5 and above 1.5 give diff -2 and frac 0.25. The
                                // topmost voxel has no voxel above, so it uses frac 0.
                                float diff = v - above;
                                if (diff != 0f)
                                    frac = Mathf.Clamp01(v / diff);
                            }
                            height = (extLo + y + frac) * scale;
                            break;
                        }
                    }
                    surface[x * bw + z] = height;
                }
            }
            // Surface heights are not published while the parallel bake runs.
            if (!_parallelBakeActive)
                PutSurfH((ox, oz), (bw, extLo, scale, surface));
            long tSurf = Stopwatch.GetTimestamp();

            // Sparse SDF store: per column only the band between the first and last non-uniform byte is kept.
            if (!_parallelBakeActive || Thread.CurrentThread.ManagedThreadId == _mainThreadId)
            {
                // Crossing bytes for the current column, reset per column through crossSet.
                sbyte[] crossVal = new sbyte[bh];
                bool[] crossSet = new bool[bh];
                // The scratch covers only the unpadded width times width columns, since overlap
                // columns are not stored.
                if (_sparseScratch == null || _sparseScratch.Length < width * bh * width)
                    _sparseScratch = new sbyte[width * bh * width];
                if (_colVScratch == null || _colVScratch.Length < bh)
                    _colVScratch = new sbyte[bh];
                sbyte[] scratch = _sparseScratch;
                sbyte[] colV = _colVScratch;
                int[] colStart = new int[width * width];
                int[] colLen = new int[width * width];
                int[] colOff = new int[width * width];
                int bandLen = 0;
                for (int cx = 0; cx < width; cx++)
                {
                    for (int cz = 0; cz < width; cz++)
                    {
                        // bx and bz shift column coordinates into the padded box.
                        int bx = cx + overlap;
                        int bz = cz + overlap;
                        int col = cx * width + cz;
                        Array.Clear(crossSet, 0, bh);

                        // Exact crossings keep the interpolated zero position on both sides of the surface.
                        float prev = buf[(bx * bh + (bh - 1)) * bw + bz];
                        for (int y = bh - 2; y >= 0; y--)
                        {
                            float cur = buf[(bx * bh + y) * bw + bz];
                            bool intoSolid = prev > 0f && cur <= 0f;
                            bool intoAir = prev <= 0f && cur > 0f;
                            if (intoSolid || intoAir)
                            {
                                float diff = prev - cur;
                                // t is the fraction from cur to the zero point; prev 1 and cur -3
                                // give diff 4 and t 0.75. For a crossing into solid this gives
                                // lower -95 and upper 32.
                                float t = Mathf.Clamp01(diff != 0f ? -cur / diff : 0.5f);
                                sbyte lower, upper;
                                if (intoSolid)
                                {
                                    lower = (sbyte)Math.Round(-t * 127f);
                                    upper = (sbyte)Math.Round((1f - t) * 127f);
                                }
                                else
                                {
                                    lower = (sbyte)Math.Round(t * 127f);
                                    upper = (sbyte)Math.Round(-(1f - t) * 127f);
                                }
                                crossVal[y] = lower;
                                crossSet[y] = true;
                                // The scan runs downward, so when crossings sit in adjacent
                                // voxels, the lower crossing overwrites this upper byte.
                                crossVal[y + 1] = upper;
                                crossSet[y + 1] = true;
                            }
                            prev = cur;
                        }

                        int first = -1;
                        int last = -1;
                        for (int y = 0; y < bh; y++)
                        {
                            // Bytes not set by a crossing come from ToSDFByte on the raw value.
                            sbyte sv = crossSet[y] ? crossVal[y] : ToSDFByte(buf[(bx * bh + y) * bw + bz], scale);
                            colV[y] = sv;
                            // Below voxelFloorY a column is expected to be fully solid (-127) and
                            // elsewhere fully air (127). Only bytes that differ from that
                            // expectation widen the stored band. With the default int.MinValue
                            // floor, only 127 counts as uniform.
                            bool uniform = extLo + y < voxelFloorY ? sv == -127 : sv == 127;
                            if (!uniform)
                            {
                                if (first < 0)
                                    first = y;
                                last = y;
                            }
                        }

                        // colOff is set even for empty columns, so offsets stay monotonic through
                        // the band.
                        colOff[col] = bandLen;
                        if (first < 0)
                        {
                            // A start of -1 with length 0 marks a column that is uniform
                            // everywhere.
                            colStart[col] = -1;
                            colLen[col] = 0;
                        }
                        else
                        {
                            colStart[col] = first;
                            int len = last - first + 1;
                            colLen[col] = len;
                            Array.Copy(colV, first, scratch, bandLen, len);
                            bandLen += len;
                        }
                    }
                }
                // The band is copied out to its exact length, because the scratch is shared and
                // reused.
                sbyte[] band = new sbyte[bandLen];
                Array.Copy(scratch, 0, band, 0, bandLen);
                // The stored field is keyed by the "ox,oz" string built earlier.
                PutSdf(zoneKey, new ZoneField { extLo = extLo, bh = bh, width = width, colStart = colStart, colLen = colLen, colOff = colOff, band = band });
            }
            long tEnd = Stopwatch.GetTimestamp();

            // Phase timings are logged only when the whole build took more than 5 ms.
            if (Ms(tStart, tEnd) > 5d)
            {
                Log.LogDebug(string.Format("[PT-phases] ({0},{1}) setup={2:F1} fill={3:F1} blur={4:F1} island={5:F1} pocket={6:F1} stage={7:F1} surf={8:F1} sparse={9:F1} volume={10:F1}ms (bh={11})",
                    ox, oz, Ms(tStart, tSetup), Ms(tSetup, tFill), Ms(tFill, tBlur), Ms(tBlur, tIsland), Ms(tIsland, tPocket), Ms(tPocket, tStage), Ms(tStage, tSurf), Ms(tSurf, tEnd), Ms(tStart, tEnd), bh));
            }
            if (_dumpZonesRemaining > 0)
            {
                // Each carved zone uses up one dump until the counter reaches zero.
                _dumpZonesRemaining--;
                DumpZoneData(ox, oz, overlap, scale, wg, cw4Early, bw, bh, extLo, buf);
            }
        }
    }
}
