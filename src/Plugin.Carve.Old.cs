/*
 * Turns one spawn zone into a signed voxel field and publishes it as a compact per-column byte
 * band. Carve first resolves the grid scale, then either replays a pre-baked zone or runs the full
 * pipeline. That pipeline bakes blended cave profiles, sizes a vertical band, fills a padded
 * bw×bh×bw buffer, blurs it, and flood-fills away disconnected negative regions and enclosed
 * non-negative pockets. The result can be staged for a bake file, is reduced to per-column surface
 * heights in _surfHCache, and is written as a sparse band into _sdfCache. Scratch buffers in _cb
 * are reused across calls, and neighbouring zones exchange border connectivity through
 * _zoneFaceCache.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using Voxheim.Core;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        #region carve

        /// Carve voxels for a spawn zone.
        /// Parameters use voxel coordinate space.
        internal static void Carve(object grid, int ox, int oz, int width,
                                    int yLo, int yHi, float gridScale = 0f,
                                    HeightGrid heightGrid = null,
                                    int voxelFloorY = int.MinValue)
        {
            // ms-precision stage stopwatch
            static double _pms(long nx, long ny) => (ny - nx) * 1000.0 / Stopwatch.Frequency;

            // The scale converts voxel indices to world units. It comes from the caller when
            // positive; otherwise it comes from the cached _scale, which is read once through
            // _scaleField by reflection.
            float scale;
            if (gridScale > 0f)
            {
                // Fast path: caller supplied scale — no reflection
                scale = gridScale;
                // opportunistic seed so any later Carve path resolves faster, without depending on it
                if (!_scale.HasValue || _scale.Value <= 0f)
                {
                    // Only the first positive value is cached. A later call with a different
                    // gridScale uses its own value for its zone but leaves _scale unchanged.
                    _scale = scale;
                    Log.LogInfo($"[ProceduralTerrain] gridScale resolved to {scale}");
                }
            }
            else
            {
                if (!_scale.HasValue || _scale.Value <= 0f)
                {
                    // A null field reads as 0, which leads to the early return below.
                    var reflected = _scaleField != null
                        ? (float)_scaleField.GetValue(null) : 0f;
                    // With no positive scale, nothing is carved and no cache entry is written. A
                    // later call can still succeed once the reflected field holds a positive
                    // value.
                    if (reflected <= 0f) return;
                    _scale = reflected;
                    Log.LogInfo($"[ProceduralTerrain] s_scale resolved to {_scale}");
                }
                scale = _scale.Value;
            }

            // wg may be null; the biome lookups below check for that before calling into it.
            var wg = WorldGenerator.instance;
            // Load bake data on first Carve (mod may be enabled after world load)
            if (!_bakeLoadAttempted) { _bakeLoadAttempted = true; LoadBakeFile(); }
            // Runs before _locationPositions is enumerated further down.
            BuildLocationCache();

            // World-space centre of the zone interior: e.g. ox=64, width=32, scale=2 gives
            // (64+16)*2=160.
            float zWorldX = (ox + width * 0.5f) * scale;
            float zWorldZ = (oz + width * 0.5f) * scale;
            string zoneKey = $"{ox},{oz}";

            // overlap pads each XZ side of the zone, so the working width is width+2*overlap; e.g.
            // width 32 with overlap 4 gives 40.
            int overlap = _overlap;
            int w    = width + 2 * overlap;
            // Bake-replay: a zone that was baked offline lifts its pre-computed voxels
            // instead of re-running the noise pipeline. While a parallel bake runs,
            // only the main thread replays.
            if ((!_parallelBakeActive || Thread.CurrentThread.ManagedThreadId == _mainThreadId)
                && TryGetBakeZone(ox, oz, out BakeZone bake) && bake.bw == w)
            {
                // Times only the replay, for the slow-replay log below.
                long _tf = Stopwatch.GetTimestamp();
                // Replay is attempted only when the baked width equals the current padded width.
                // If PopulateSparseFromBake returns false, control falls through to the full
                // pipeline, so a non-matching bake costs only the attempt.
                if (PopulateSparseFromBake(ox, oz, w, bake.bh, bake.extLo, scale, voxelFloorY,
                                           overlap))
                {
                    // Replays taking over 2ms are logged at debug level; faster ones return
                    // silently.
                    double _mfus = (Stopwatch.GetTimestamp() - _tf) * 1000.0 / Stopwatch.Frequency;
                    if (_mfus > 2.0)
                        Log.LogDebug($"[PT-load] baked zone ({ox},{oz}) " +
                            $"fused={_mfus:F2}ms (bh={bake.bh})");
                    return;
                }
            }
            // Number of profile cells along one axis: the ceiling of w/CellVox plus one. E.g. w=40
            // with CellVox=8 gives (40+7)/8+1=6, so the profile grid has 36 cells.
            int cw4 = (w + CellVox - 1) / CellVox + 1;

            // Check if any modified biome affects this zone.
            bool useVanilla = false;
            // The zone goes vanilla only when none of five samples (the centre and four corners
            // offset by zoneReach) falls in a modified biome. With no modified biomes at all it is
            // always vanilla; with modified biomes but no generator it stays non-vanilla.
            if (wg != null && _modifiedBiomes.Count > 0)
            {
                // Reach from the zone centre to each corner sample; e.g. width 32, scale 2, blend
                // radius 10 and coast fade 5 give 32+10+5=47 world units on each axis.
                float zoneReach = width * scale * 0.5f + _biomeBlendRadius + _coastFade;
                useVanilla = !_modifiedBiomes.Contains(wg.GetBiome(zWorldX, zWorldZ, 0.02f))
                          && !_modifiedBiomes.Contains(wg.GetBiome(zWorldX - zoneReach, zWorldZ - zoneReach, 0.02f))
                          && !_modifiedBiomes.Contains(wg.GetBiome(zWorldX + zoneReach, zWorldZ - zoneReach, 0.02f))
                          && !_modifiedBiomes.Contains(wg.GetBiome(zWorldX - zoneReach, zWorldZ + zoneReach, 0.02f))
                          && !_modifiedBiomes.Contains(wg.GetBiome(zWorldX + zoneReach, zWorldZ + zoneReach, 0.02f));
            }
            else if (_modifiedBiomes.Count == 0)
            {
                useVanilla = true;
            }

            // Pre-bake per-cell blended cave profiles once per zone so the union max
            // (floorDepth / extendUp) is available for the band extents below.
            long _t0 = Stopwatch.GetTimestamp();
            // Skipped for vanilla zones and when there is no generator.
            if (wg != null && !useVanilla)
                BakeBlendedProfiles(cw4, ox, oz, overlap, scale, wg);
            // Elapsed time of the profile bake; only values above 3ms are logged.
            double _baked = (Stopwatch.GetTimestamp() - _t0) * 1000.0 / Stopwatch.Frequency;
            if (_baked > 3) Log.LogDebug($"[PT-load] BakeBlendedProfiles ({ox},{oz}) = {_baked:F2}ms cw4Early={cw4}");

            // Centre-cell representative profile — used for the log line and as the blur default.
            var cp = GetCaveProfile(cw4 / 2, cw4 / 2, ref _cb);

            // The biome found here feeds only the debug line below.
            var biome = wg?.GetBiome(zWorldX, zWorldZ, 0.02f) ?? Heightmap.Biome.None;
            Log.LogDebug($"[ProceduralTerrain] zone ({ox},{oz}) biome={biome} pipeline={_pipeline.Length} modes blur={cp.blur_passes:F1} floorDepth={cp.floorDepth:F1}");

            // Half the zone width in world units plus a 210-unit margin. A location is kept when
            // its centre lies within this value plus max(radius,10)+10 of the zone centre,
            // measured as a circle.
            float zoneBlockHalf = width * scale * 0.5f + 200f + 10f;
            var zoneLocations = new List<(Vector2 pos, float radius)>();
            foreach (var (pos, radius) in _locationPositions)
            {
                // The Vector2 y component holds the world Z coordinate here.
                float dx = pos.x - zWorldX, dz = pos.y - zWorldZ;
                float zoneReach = Mathf.Max(radius, 10f) + 10f;
                // Squared distances are compared, so no square root is taken. Kept entries carry
                // LocProtectRadius rather than the raw radius.
                if (dx*dx + dz*dz < (zoneBlockHalf + zoneReach) * (zoneBlockHalf + zoneReach))
                    zoneLocations.Add((pos, LocProtectRadius(pos, radius)));
            }

            // --- Band extension: floorDepth widens the band downward, extendUp upward ---
            int xb = 24, pb = 24;
            // xb and pb are extra voxels above yHi and below yLo, each at least 24; vanilla zones
            // keep both at 24.
            if (!useVanilla)
            {
                float maxExtendUp = 0f;
                float maxFloor = 0f;
                // The loop stops at the shorter of cw4*cw4 and the profile array length, and does
                // nothing when _blendedProfs is null.
                for (int i = 0; i < cw4 * cw4 && _blendedProfs != null && i < _blendedProfs.Length; i++)
                {
                    if (_blendedProfs[i].floorDepth > maxFloor)  maxFloor  = _blendedProfs[i].floorDepth;
                    if (_blendedProfs[i].extendUp  > maxExtendUp) maxExtendUp = _blendedProfs[i].extendUp;
                }
                // Example at scale 2: maxExtendUp 30 gives ceil(15)+8=23, which is raised to the
                // 24 minimum; maxFloor 50 gives ceil(25)+4=29.
                if (maxExtendUp > 0f) xb = Mathf.Max(24, (int)Mathf.Ceil(maxExtendUp / scale) + 8);
                if (maxFloor > 0f) pb = Mathf.Max(24, (int)Mathf.Ceil(maxFloor / scale) + 4);
                // Field-only floor depth must also be allowed through clamp
                if (_fieldDepthLo > 0f) pb = Mathf.Max(pb, (int)Mathf.Ceil(_fieldDepthLo / scale));
            }
            // Band bottom and top in absolute voxel Y; buffer row y maps to extLo+y.
            int extLo = yLo - pb;
            int extHi = yHi + xb;
            int bw = width + 2 * overlap;
            // Both ends are inclusive: yLo=10 and yHi=40 with pb=xb=24 give extLo=-14, extHi=64
            // and bh=79.
            int bh = extHi - extLo + 1;

            // All three buffers use the layout buf[(x*bh+y)*bw+z]. They only ever grow, so they
            // can be longer than bSz and keep data from earlier zones past that point.
            int bSz = bw * bh * bw;
            if (_cb.bufA == null || _cb.bufA.Length < bSz) _cb.bufA = new float[bSz];
            if (_cb.bufB == null || _cb.bufB.Length < bSz) _cb.bufB = new float[bSz];
            if (_cb.bufC == null || _cb.bufC.Length < bSz) _cb.bufC = new float[bSz];
            // buf holds the working field; tmp and orig are scratch space for SmoothPass.
            float[] buf  = _cb.bufA;
            float[] tmp  = _cb.bufB;
            float[] orig = _cb.bufC;

            bool skipCarve = false;
            // p_t0..p_t8 mark stage boundaries. A stage that does not run keeps the previous mark,
            // so it reports 0ms in the phase log.
            var p_t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            long p_t1 = p_t0, p_t2 = p_t0, p_t3 = p_t0, p_t4 = p_t0, p_t5 = p_t0, p_t6 = p_t0, p_t7 = p_t0, p_t8 = p_t0;
            bool pipelineActive = false;
            if (!skipCarve)
            {

            // Pre-compute noise parameters as floats
            InitNoise();

            // SDF setup — sample HeightGrid/DensityGrid once, bake caves/bands.
            BakeSdfSetup(ox, oz, overlap, scale, extLo, bh, bw,
                         cw4, wg, zoneLocations, heightGrid);
            // The mode pipeline is active only outside vanilla zones, and only when at least one
            // mode's first parameter row in bkModeParams holds a positive value.
            p_t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Decide whether the mode pipeline will actually emit cave voxels for this
            // zone. If all modes have zero peak intensity the pipeline fill is skipped.
            pipelineActive = !useVanilla &&
                _pipeline.Length > 0 &&
                _cb.bkModeParams != null &&
                _pipeline.Any(m => _cb.bkModeParams[m.PipelineIndex][0].Any(v => v > 0f));
            // pipelineActive chooses the fill and also gates the blur, island and pocket stages
            // below.
            if (pipelineActive)
            {
                // Pre-smoothing density fill with sharp surface
                FillPhase1(buf, bw, bh, extLo, scale, ox, oz, overlap,
                           wg, cw4,
                           zoneLocations, heightGrid);
            }
            else
            {
                // No-op preset or vanilla zone — materialise buf via vanilla noise.
                VanillaFill(buf, bw, bh, extLo, scale, ox, oz, overlap, wg, heightGrid);
            }
            p_t2 = System.Diagnostics.Stopwatch.GetTimestamp();

            // Blur: skip when the pipeline is inactive (vanilla or all-zero pipeline).
            // The centre blended profile sets the pass count; _transitionBlurPasses is the floor.
            CaveProfile blurProf = cp;
            // When blended profiles exist, the centre cell replaces cp; e.g. cw4=6 reads index
            // 3*6+3=21.
            if (_blendedProfs != null)
            {
                // The row and column index are both cw4/2.
                int mpCi = cw4 / 2, mpCj = cw4 / 2;
                blurProf = _blendedProfs[mpCi * cw4 + mpCj];
            }
            // Post-smoothing density fill with smooth surface
            int blurPasses = pipelineActive ? Mathf.Max(Mathf.CeilToInt(blurProf.blur_passes), _transitionBlurPasses) : 0;
            // Equal to bSz, so whole buffers are copied and smoothed.
            int pbSz = bw * bh * bw;
            for (int pass = 0; pass < blurPasses; pass++)
            {
                // orig is refreshed before each SmoothPass, so each call reads the field as the
                // previous call left it.
                System.Array.Copy(buf, orig, pbSz);
                SmoothPass(0.5f, buf, tmp, orig, bw, bh, blurProf, pbSz);
                System.Array.Copy(buf, orig, pbSz);
                // The second call of each iteration uses -0.53, a negative weight slightly larger
                // in magnitude than the first call's 0.5.
                SmoothPass(-0.53f, buf, tmp, orig, bw, bh, blurProf, pbSz);
            }
            p_t3 = System.Diagnostics.Stopwatch.GetTimestamp();

            // --- Island prune ---
            // Flood-fills negative voxels from the zone bottom plane (and, when an interior
            // face holds unreached cave voxels, from the cached faces of neighbour zones).
            // Negative voxels that are not reached are islands and are refilled as solid.
            if (_islandRemoval & pipelineActive)
            {
                // strideX is one x-slab of bh*bw voxels; e.g. bh=79 and bw=40 give 3160.
                int totalVox = bw * bh * bw;
                int strideX  = bh * bw;

                // Interior zone bounds: voxels in [overlap, overlap+width) on each XZ axis
                int cxLo = overlap;
                // Interior faces sit on the first and last interior columns; e.g. overlap 4 and
                // width 32 give local 4 and 35.
                int cxHi = overlap + width - 1;
                int czLo = overlap;
                int czHi = overlap + width - 1;

                // Reuse per-thread scratch buffers
                if (_cb.visitedBuf == null || _cb.visitedBuf.Length < totalVox)
                    _cb.visitedBuf = new bool[totalVox];
                // The queue is sized to the whole block. Because visitedBuf is set on enqueue,
                // every voxel enters at most once and qTail cannot exceed totalVox.
                if (_cb.islandQueue == null || _cb.islandQueue.Length < totalVox)
                    _cb.islandQueue = new int[totalVox];
                // Only the first totalVox flags are cleared; no index at or beyond that is read.
                System.Array.Clear(_cb.visitedBuf, 0, totalVox);

                int qHead = 0;
                int qTail = 0;

                // Seed: every negative voxel on the zone bottom plane
                // buf indexing: buf[(x*bh + y)*bw + z]
                for (int ly = 0; ly < bw; ly++)
                for (int li = 0; li < bw; li++)
                {
                    // With y fixed at 0, idx=x*strideX+z covers the lowest layer of the padded
                    // block.
                    int idx = ly * strideX + li;
                    if (buf[idx] < 0f && !_cb.visitedBuf[idx])
                    {
                        _cb.visitedBuf[idx] = true;
                        _cb.islandQueue[qTail++] = idx;
                    }
                }

                // BFS through full 6-neighbor adjacency of negative voxels
                while (qHead < qTail)
                {
                    int idx = _cb.islandQueue[qHead++];
                    // Index decode: with bw=40 and bh=100, strideX=4000, idx 4123 gives x=1, rem
                    // 123, y=123/40=3, z=3.
                    int ly = idx / strideX;
                    int rem = idx % strideX;
                    int vj = rem / bw;
                    int li = rem % bw;

                    // -x neighbor
                    if (ly > 0)
                    {
                        // Each neighbour is bounds-checked on its own axis, so flat index steps
                        // never wrap into an adjacent row or slab.
                        int nIdx = idx - strideX;
                        if (!_cb.visitedBuf[nIdx] && buf[nIdx] < 0f)
                        {
                            _cb.visitedBuf[nIdx] = true;
                            _cb.islandQueue[qTail++] = nIdx;
                        }
                    }
                    // +x neighbor
                    if (ly < bw - 1)
                    {
                        int nIdx = idx + strideX;
                        if (!_cb.visitedBuf[nIdx] && buf[nIdx] < 0f)
                        {
                            _cb.visitedBuf[nIdx] = true;
                            _cb.islandQueue[qTail++] = nIdx;
                        }
                    }
                    // -y neighbor
                    if (vj > 0)
                    {
                        int nIdx = idx - bw;
                        if (!_cb.visitedBuf[nIdx] && buf[nIdx] < 0f)
                        {
                            _cb.visitedBuf[nIdx] = true;
                            _cb.islandQueue[qTail++] = nIdx;
                        }
                    }
                    // +y neighbor
                    if (vj < bh - 1)
                    {
                        int nIdx = idx + bw;
                        if (!_cb.visitedBuf[nIdx] && buf[nIdx] < 0f)
                        {
                            _cb.visitedBuf[nIdx] = true;
                            _cb.islandQueue[qTail++] = nIdx;
                        }
                    }
                    // -z neighbor
                    if (li > 0)
                    {
                        int nIdx = idx - 1;
                        if (!_cb.visitedBuf[nIdx] && buf[nIdx] < 0f)
                        {
                            _cb.visitedBuf[nIdx] = true;
                            _cb.islandQueue[qTail++] = nIdx;
                        }
                    }
                    // +z neighbor
                    if (li < bw - 1)
                    {
                        int nIdx = idx + 1;
                        if (!_cb.visitedBuf[nIdx] && buf[nIdx] < 0f)
                        {
                            _cb.visitedBuf[nIdx] = true;
                            _cb.islandQueue[qTail++] = nIdx;
                        }
                    }
                }

                // Edge detection: which interior faces hold cave voxels the fill did not reach?
                bool faceLoHas = false;  // local x = cxLo
                // A face flag is set when that interior plane holds at least one negative voxel
                // the bottom-seeded fill did not reach.
                bool faceHiHas = false;  // local x = cxHi
                bool czFaceLoHas = false;  // local z = czLo
                bool czFaceHiHas = false;  // local z = czHi
                // X faces are scanned over all y and z; the loop below scans Z faces over all y
                // and x.
                for (int vj = 0; vj < bh; vj++)
                for (int li = 0; li < bw; li++)
                {
                    int lo = cxLo * strideX + vj * bw + li;
                    int hi = cxHi * strideX + vj * bw + li;
                    if (!faceLoHas && buf[lo] < 0f && !_cb.visitedBuf[lo])
                        faceLoHas = true;
                    if (!faceHiHas && buf[hi] < 0f && !_cb.visitedBuf[hi])
                        faceHiHas = true;
                }
                for (int li = 0; li < bh; li++)
                for (int ly = 0; ly < bw; ly++)
                {
                    int loIdx = ly * strideX + li * bw + czLo;
                    int hiIdx = ly * strideX + li * bw + czHi;
                    if (!czFaceLoHas && buf[loIdx] < 0f && !_cb.visitedBuf[loIdx])
                        czFaceLoHas = true;
                    if (!czFaceHiHas && buf[hiIdx] < 0f && !_cb.visitedBuf[hiIdx])
                        czFaceHiHas = true;
                }
                // Without such a face, the first fill's visited set is kept and the neighbour
                // merge is skipped.
                bool facesNeedFix = faceLoHas || faceHiHas || czFaceLoHas || czFaceHiHas;

                // Only zones with such a face pay for the fixpoint and the re-seeded fill.
                if (facesNeedFix)
                {
                    // Called with the flagged faces before the neighbour face cache is read below.
                    EnsureFixpoint(ox, oz, width, faceLoHas, faceHiHas,
                                   czFaceLoHas, czFaceHiHas);

                    // The second fill starts over from an empty visited set and the same
                    // bottom-layer seeds.
                    System.Array.Clear(_cb.visitedBuf, 0, totalVox);
                    qHead = 0;
                    qTail = 0;
                    for (int ly = 0; ly < bw; ly++)
                    for (int li = 0; li < bw; li++)
                    {
                        int idx = ly * strideX + li;
                        if (buf[idx] < 0f && !_cb.visitedBuf[idx])
                        {
                            _cb.visitedBuf[idx] = true;
                            _cb.islandQueue[qTail++] = idx;
                        }
                    }

                    // Seed from the touching faces of already-processed neighbour zones so
                    // caves merge across zone borders before the fill.
                    if (_zoneFaceCache.TryGetValue((ox - width, oz), out var aboveX0))
                        SeedHaloFromFace(aboveX0.posX, aboveX0.extLo, aboveX0.bh, aboveX0.bw,
                                         cxLo, islandX: true, buf, bw, bh, extLo, strideX, ref qTail);
                    if (_zoneFaceCache.TryGetValue((ox + width, oz), out var aboveXW))
                        SeedHaloFromFace(aboveXW.negX, aboveXW.extLo, aboveXW.bh, aboveXW.bw,
                                         cxHi, islandX: true, buf, bw, bh, extLo, strideX, ref qTail);
                    if (_zoneFaceCache.TryGetValue((ox, oz - width), out var aboveZ0))
                        SeedHaloFromFace(aboveZ0.posZ, aboveZ0.extLo, aboveZ0.bh, aboveZ0.bw,
                                         czLo, islandX: false, buf, bw, bh, extLo, strideX, ref qTail);
                    if (_zoneFaceCache.TryGetValue((ox, oz + width), out var aboveZW))
                        SeedHaloFromFace(aboveZW.negZ, aboveZW.extLo, aboveZW.bh, aboveZW.bw,
                                         czHi, islandX: false, buf, bw, bh, extLo, strideX, ref qTail);

                    // BFS (6-connected) on negative voxels — reached = connected to a seed
                    while (qHead < qTail)
                    {
                        int idx = _cb.islandQueue[qHead++];
                        // Same index decode as in the first fill.
                        int limo = idx / strideX; int rem = idx % strideX;
                        int vjmo = rem / bw; int lamo = rem % bw;
                        // 6-neighbors (±x, ±y, ±z)
                        int[] ds = new int[6];
                        int dn = 0;
                        // -x
                        if (limo > 0) ds[dn++] = idx - strideX;
                        // +x
                        if (limo < bw - 1) ds[dn++] = idx + strideX;
                        // -y
                        if (vjmo > 0) ds[dn++] = idx - bw;
                        // +y
                        if (vjmo < bh - 1) ds[dn++] = idx + bw;
                        // -z
                        if (lamo > 0) ds[dn++] = idx - 1;
                        // +z
                        if (lamo < bw - 1) ds[dn++] = idx + 1;

                        // Only the first dn entries are valid; edge voxels have fewer than six
                        // neighbours.
                        for (int di = 0; di < dn; di++)
                        {
                            if (!_cb.visitedBuf[ds[di]] && buf[ds[di]] < 0f)
                            {
                                _cb.visitedBuf[ds[di]] = true;
                                _cb.islandQueue[qTail++] = ds[di];
                            }
                        }
                    }
                }

                // Cache this zone's reached-voxel faces for its neighbours.
                int faceSz = bh * bw;
                // The face cache is built after whichever fill ran last, so it reflects the merged
                // connectivity when the second pass happened.
                var zq = new ZoneFaceCache { extLo = extLo, bh = bh, bw = bw,
                    negX = new bool[faceSz], posX = new bool[faceSz],
                    negZ = new bool[faceSz], posZ = new bool[faceSz],
                    negXAir = new bool[faceSz], posXAir = new bool[faceSz],
                    negZAir = new bool[faceSz], posZAir = new bool[faceSz],
                    percol = new bool[4, 4], percolValid = false };
                // X faces are stored as y*bw+z, and Z faces below as y*bw+x.
                for (int vj = 0; vj < bh; vj++)
                for (int li = 0; li < bw; li++)
                {
                    int bi = vj * bw + li;
                    zq.negX[bi] = _cb.visitedBuf[cxLo * strideX + vj * bw + li];
                    zq.posX[bi] = _cb.visitedBuf[cxHi * strideX + vj * bw + li];
                }
                for (int li = 0; li < bh; li++)
                for (int ly = 0; ly < bw; ly++)
                {
                    int bi = li * bw + ly;
                    zq.negZ[bi] = _cb.visitedBuf[ly * strideX + li * bw + czLo];
                    zq.posZ[bi] = _cb.visitedBuf[ly * strideX + li * bw + czHi];
                }

                // Directional percolation flags per face, computed before the island refill.
                int visitedCap = bw * bh * bw;
                // percolVisited is a separate scratch array, so the percolation pass leaves
                // visitedBuf intact for the refill below.
                if (_cb.percolVisited == null || _cb.percolVisited.Length < visitedCap)
                    _cb.percolVisited = new bool[visitedCap];
                // Runs before the refill, while unreached negative voxels still hold their values
                // in buf.
                zq.percol = ComputePercolFaces(buf, null, _cb.percolVisited, _cb.islandQueue,
                    bw, bh, strideX, cxLo, cxHi, czLo, czHi);
                zq.percolValid = true;

                // Stored before this zone's refill, so later neighbours read this zone's reached
                // flags and percolation data.
                PutZoneFace((ox, oz), zq);

                // Visited negatives are connected and stay cave; unvisited negatives are
                // islands and become solid.
                int islandCount = 0;
                // Every negative voxel still unvisited is set to +scale.
                for (int i = 0; i < totalVox; i++)
                {
                    if (!_cb.visitedBuf[i] && buf[i] < 0f)
                    {
                        buf[i] = scale;
                        islandCount++;
                    }
                }
                // pre is true when the bottom-seeded fill alone was used; seeds is qTail, the
                // total number of voxels enqueued, not only initial seeds.
                Log.LogDebug($"[ProceduralTerrain] island-fill zone ({ox},{oz}): pre={!facesNeedFix} seeds={qTail} removed={islandCount}");
            }
            p_t4 = System.Diagnostics.Stopwatch.GetTimestamp();

            // Pocket removal — flood fill 6-connected through non-negative voxels from the
            // top plane and the four side faces; any non-negative voxel not reached is an
            // enclosed pocket and is set to -scale.
            if (_pocketRemoval & pipelineActive)
            {
                // Reuses the island-prune scratch with the sign test reversed. It is seeded from
                // the top layer (y=bh-1) and the four side planes of the padded block, not the
                // bottom.
                int pTotal = bw * bh * bw;
                if (_cb.visitedBuf == null || _cb.visitedBuf.Length < pTotal)
                    _cb.visitedBuf = new bool[pTotal];
                if (_cb.islandQueue == null || _cb.islandQueue.Length < pTotal)
                    _cb.islandQueue = new int[pTotal];
                Array.Clear(_cb.visitedBuf, 0, pTotal);

                int pStride = bh * bw;
                int qHead = 0, qTail = 0;

                // Seed every border voxel with buf[idx] >= 0
                for (int pi = 0; pi < bw; pi++)
                    for (int pj = 0; pj < bw; pj++)
                    {
                        // bot is the y=bh-1 layer despite its name.
                        int bot = pi * pStride + (bh - 1) * bw + pj;
                        if (buf[bot] >= 0f && !_cb.visitedBuf[bot]) { _cb.visitedBuf[bot] = true; _cb.islandQueue[qTail++] = bot; }
                    }
                for (int pc = 0; pc < bh; pc++)
                    for (int pj = 0; pj < bw; pj++)
                    {
                        // left and right are the x=0 and x=bw-1 planes.
                        int left = pc * bw + pj;
                        if (buf[left] >= 0f && !_cb.visitedBuf[left]) { _cb.visitedBuf[left] = true; _cb.islandQueue[qTail++] = left; }
                        int right = (bw - 1) * pStride + pc * bw + pj;
                        if (buf[right] >= 0f && !_cb.visitedBuf[right]) { _cb.visitedBuf[right] = true; _cb.islandQueue[qTail++] = right; }
                    }
                for (int pi = 0; pi < bw; pi++)
                    for (int pc = 0; pc < bh; pc++)
                    {
                        // back and front are the z=0 and z=bw-1 planes. Edge and corner voxels
                        // shared by several planes are enqueued once, thanks to the visited check.
                        int back = pi * pStride + pc * bw;
                        if (buf[back] >= 0f && !_cb.visitedBuf[back]) { _cb.visitedBuf[back] = true; _cb.islandQueue[qTail++] = back; }
                        int front = pi * pStride + pc * bw + (bw - 1);
                        if (buf[front] >= 0f && !_cb.visitedBuf[front]) { _cb.visitedBuf[front] = true; _cb.islandQueue[qTail++] = front; }
                    }

                // Six-connected fill through non-negative voxels, with the same bounds checks as
                // the island fill.
                while (qHead < qTail)
                {
                    int idx = _cb.islandQueue[qHead++];
                    int pi = idx / pStride, rem = idx % pStride;
                    int pj = rem / bw, pc = rem % bw;
                    if (pi > 0) { int n0 = idx - pStride; if (!_cb.visitedBuf[n0] && buf[n0] >= 0f) { _cb.visitedBuf[n0] = true; _cb.islandQueue[qTail++] = n0; } }
                    if (pi < bw - 1) { int n0 = idx + pStride; if (!_cb.visitedBuf[n0] && buf[n0] >= 0f) { _cb.visitedBuf[n0] = true; _cb.islandQueue[qTail++] = n0; } }
                    if (pj > 0) { int n0 = idx - bw; if (!_cb.visitedBuf[n0] && buf[n0] >= 0f) { _cb.visitedBuf[n0] = true; _cb.islandQueue[qTail++] = n0; } }
                    if (pj < bh - 1) { int n0 = idx + bw; if (!_cb.visitedBuf[n0] && buf[n0] >= 0f) { _cb.visitedBuf[n0] = true; _cb.islandQueue[qTail++] = n0; } }
                    if (pc > 0) { int n0 = idx - 1; if (!_cb.visitedBuf[n0] && buf[n0] >= 0f) { _cb.visitedBuf[n0] = true; _cb.islandQueue[qTail++] = n0; } }
                    if (pc < bw - 1) { int n0 = idx + 1; if (!_cb.visitedBuf[n0] && buf[n0] >= 0f) { _cb.visitedBuf[n0] = true; _cb.islandQueue[qTail++] = n0; } }
                }

                // Each non-negative voxel the fill did not reach becomes -scale.
                int filled = 0;
                for (int pi = 0; pi < pTotal; pi++)
                    if (!_cb.visitedBuf[pi] && buf[pi] >= 0f) { buf[pi] = -scale; filled++; }

                Log.LogDebug($"[ProceduralTerrain] pocket-fill zone ({ox},{oz}): filled={filled}");
            }
            p_t5 = System.Diagnostics.Stopwatch.GetTimestamp();

            }

            // Stage the carved voxels for the bake file when one is being written;
            // vanilla zones only when _bakeVanilla is set.
            if (!skipCarve && _bakeWriteStream != null
                && (_bakeVanilla | pipelineActive))
                StageBakeEntry(ox, oz, bw, bh, extLo, scale, buf);

            // Marks the end of bake staging for the phase log.
            p_t6 = System.Diagnostics.Stopwatch.GetTimestamp();

            {
                // Per-XZ surface height: topmost negative voxel with a sub-voxel fraction.
                float[] cachedIntY = new float[bw * bw];
                // li is x and lj is z; every padded column is scanned.
                for (int li = 0; li < bw; li++)
                for (int lj = 0; lj < bw; lj++)
                {
                    float intY = float.NaN;
                    // Scan top-down for first negative voxel
                    for (int vj = bh - 1; vj >= 0; vj--)
                    {
                        // The scan runs top-down and stops at the first negative voxel.
                        float cv = buf[li * bh * bw + vj * bw + lj];
                        if (cv < 0f)
                        {
                            float yFracO = 0f;
                            // Example: cv=-0.5 with the voxel above at 1.5 gives dd=-2 and
                            // fraction 0.25, so intY=(extLo+vj+0.25)*scale. The top row has no
                            // neighbour above and uses fraction 0.
                            if (vj + 1 < bh)
                            {
                                float cbOther = buf[li * bh * bw + (vj + 1) * bw + lj];
                                float dd = cv - cbOther;
                                if (dd != 0f)
                                    yFracO = Mathf.Clamp01(cv / dd);
                            }
                            // A column with no negative voxel keeps NaN.
                            intY = (extLo + vj + yFracO) * scale;
                            break;
                        }
                    }
                    cachedIntY[li * bw + lj] = intY;
                }

                // _surfHCache is skipped while a parallel bake runs.
                if (!_parallelBakeActive)
                {
                    // The lock guards concurrent writers; an existing entry for (ox,oz) is
                    // replaced with a freshly allocated height array.
                    lock (_surfHCache)
                        _surfHCache[(ox, oz)] = (bw, extLo, scale, cachedIntY);
                }
                p_t7 = System.Diagnostics.Stopwatch.GetTimestamp();

                // Sparse column output: per interior column, the SDF bytes between the first
                // and last row that are not the column's fill value (-127 below voxelFloorY,
                // 127 otherwise). While a parallel bake runs, only the main thread writes it.
                if (!_parallelBakeActive
                    || Thread.CurrentThread.ManagedThreadId == _mainThreadId)
                {
                    // colBytes and colSet are per call. The two scratch arrays are static fields,
                    // which is why this block runs only on the main thread during a parallel bake.
                    sbyte[] colBytes = new sbyte[bh];
                    bool[] colSet = new bool[bh];
                    // Sized for the case where every interior column stores all bh bytes.
                    if (_sparseScratch == null || _sparseScratch.Length < width * bh * width)
                        _sparseScratch = new sbyte[width * bh * width];
                    if (_colVScratch == null || _colVScratch.Length < bh)
                        _colVScratch = new sbyte[bh];
                    var sparseScratch = _sparseScratch;
                    var colVScratch = _colVScratch;

                    var colStart = new int[width * width];
                    var colLen   = new int[width * width];
                    var colOff   = new int[width * width];
                    int localOut = 0;
                    int floorVox = voxelFloorY;
                    for (int li = 0; li < width; li++)
                    for (int lk = 0; lk < width; lk++)
                    {
                        // Only interior columns are emitted; the overlap padding is dropped.
                        int i = li + overlap;
                        int k = lk + overlap;
                        int idx = li * width + lk;
                        Array.Clear(colSet, 0, bh);

                        // Sign crossings get bytes from the interpolated crossing position.
                        float above = buf[(i * bh + (bh - 1)) * bw + k];
                        // Walks downward, pairing each voxel j with the voxel j+1 above it.
                        for (int j = bh - 2; j >= 0; j--)
                        {
                            float cur = buf[(i * bh + j) * bw + k];
                            bool down = above > 0f && cur <= 0f;
                            bool up = above <= 0f && cur > 0f;
                            if (down | up)
                            {
                                float diff = above - cur;
                                // t is the fraction from cur toward above where the field reaches
                                // zero, or 0.5 when both are equal.
                                float t = Mathf.Clamp01(diff != 0f ? -cur / diff : 0.5f);
                                sbyte lower, upper;
                                if (down)
                                {
                                    // Example: above 0.6 and cur -0.2 give diff 0.8 and t 0.25, so
                                    // lower=round(-31.75)=-32 and upper=round(95.25)=95.
                                    lower = (sbyte)Math.Round(-t * 127f);
                                    upper = (sbyte)Math.Round((1f - t) * 127f);
                                }
                                else
                                {
                                    lower = (sbyte)Math.Round(t * 127f);
                                    upper = (sbyte)Math.Round(-(1f - t) * 127f);
                                }
                                // When two adjacent crossings share a voxel, the value from the
                                // lower crossing is kept, because the scan runs downward and
                                // writes it last.
                                colBytes[j] = lower;
                                colSet[j] = true;
                                colBytes[j + 1] = upper;
                                colSet[j + 1] = true;
                            }
                            above = cur;
                        }

                        int first = -1;
                        int last = -1;
                        for (int j = 0; j < bh; j++)
                        {
                            // Voxels without a crossing value are quantised by ToSDFByte at this
                            // scale.
                            sbyte v = colSet[j] ? colBytes[j] : ToSDFByte(buf[(i * bh + j) * bw + k], scale);
                            colVScratch[j] = v;
                            // A byte counts as content when it differs from the fill: -127 for
                            // rows below voxelFloorY, 127 for all other rows.
                            if (!(extLo + j < floorVox ? v == -127 : v == 127))
                            {
                                if (first < 0) first = j;
                                last = j;
                            }
                        }

                        // colOff is set for every column, including empty ones, and points at the
                        // current end of the packed band.
                        colOff[idx] = localOut;
                        if (first < 0)
                        {
                            // An all-fill column stores nothing and is marked with start -1 and
                            // length 0.
                            colStart[idx] = -1;
                            colLen[idx] = 0;
                        }
                        else
                        {
                            colStart[idx] = first;
                            int len = last - first + 1;
                            colLen[idx] = len;
                            // Only the span from first to last is kept; e.g. first 20 and last 27
                            // copy 8 bytes, and rows outside that span are implied fill.
                            Array.Copy(colVScratch, first, sparseScratch, localOut, len);
                            localOut += len;
                        }
                    }

                    // The band is trimmed to the bytes actually written, and any existing
                    // _sdfCache entry for zoneKey is replaced.
                    var band = new sbyte[localOut];
                    Array.Copy(sparseScratch, 0, band, 0, localOut);
                    _sdfCache[zoneKey] = new ZoneField
                    {
                        extLo = extLo, bh = bh, width = width,
                        colStart = colStart, colLen = colLen, colOff = colOff,
                        band = band,
                    };
                }
                p_t8 = System.Diagnostics.Stopwatch.GetTimestamp();

                // Per-phase timings are logged only when the whole carve took over 5ms.
                if (_pms(p_t0, p_t8) > 5.0)
                    Log.LogDebug($"[PT-phases] ({ox},{oz}) setup={_pms(p_t0, p_t1):F1} fill={_pms(p_t1, p_t2):F1} " +
                        $"blur={_pms(p_t2, p_t3):F1} island={_pms(p_t3, p_t4):F1} pocket={_pms(p_t4, p_t5):F1} " +
                        $"stage={_pms(p_t5, p_t6):F1} surf={_pms(p_t6, p_t7):F1} sparse={_pms(p_t7, p_t8):F1} " +
                        $"total={_pms(p_t0, p_t8):F1}ms (bh={bh})");

                // Each carve consumes one dump until the counter reaches zero.
                if (_dumpZonesRemaining > 0)
                {
                    _dumpZonesRemaining--;
                    DumpZoneData(ox, oz, overlap, scale, wg, cw4, bw, bh, extLo, buf);
                }
            }
        }

        #endregion
    }
}
