/*
 * Builds and queries per-zone connectivity data for the voxel terrain, plus a JSON debug dump of
 * one zone's biome, blend-profile and SDF state. EnsureFixpoint walks outward from a zone's open
 * faces, and for each zone without valid percolation data it calls ComputeYBounds and then
 * ComputeZoneFaceCache. That method bakes blend profiles, fills an SDF tile into the shared _cb
 * scratch buffers, runs two flood fills and ComputePercolFaces, and stores the result with
 * PutZoneFace. Results depend on which neighbours are already in _zoneFaceCache. The last three
 * lookups map world positions to 64-cell zone origins and read cached surface heights from
 * _surfHCache or a baked zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Voxheim;
using Voxheim.Generation;
using Voxheim.Generation.Biomes;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes one zone's state as a JSON file in the BepInEx config folder, named by origin so
        /// a later dump of the same zone overwrites it. Any exception is caught and logged, so a
        /// failed dump never reaches the caller.
        /// </summary>
        private static void DumpZoneData(int ox, int oz, int overlap, float s, WorldGenerator wg,
                                          int cw4, int bw, int bh, int extLo, float[] buf)
        {
            try
            {
                float cellWorld = CellVox * s;
                // The biome grid is padded by the blend radius in cells plus two on each side. For
                // example, a cell 4 world units wide and a radius of 10 give cbn = 2 + 2 = 4, so
                // pcw = cw4 + 8.
                int cbn = (int)(_biomeBlendRadius / cellWorld) + 2;
                int pcw = cw4 + 2 * cbn;

                var sb = new StringBuilder();
                sb.AppendLine("{");

                sb.AppendLine($"  \"zone\": {{ \"ox\": {ox}, \"oz\": {oz}, \"overlap\": {overlap}, \"s\": {s}, \"bw\": {bw}, \"bh\": {bh}, \"extLo\": {extLo}, \"cw4\": {cw4}, \"blendRadius\": {_biomeBlendRadius} }},");

                sb.Append("  \"biomeGrid\": { \"pcw\": ");
                sb.Append(pcw);
                sb.AppendLine(",");
                sb.Append("    \"data\": [");
                // Each padded cell is written as its strongest biome slot. Ties keep the lower
                // slot, and a cell whose fractions are all zero writes 0. When _biomeFrac is null
                // the data array is left empty.
                if (_biomeFrac != null)
                {
                    int nCells = pcw * pcw;
                    for (int i = 0; i < nCells; i++)
                    {
                        if (i > 0) sb.Append(',');
                        int best = 0;
                        float bestF = 0f;
                        for (int bi = 0; bi < MaxBiomeSlots; bi++)
                        {
                            float bf = _biomeFrac[i * MaxBiomeSlots + bi];
                            if (bf > bestF) { bestF = bf; best = bi; }
                        }
                        sb.Append(best);
                    }
                }
                sb.AppendLine("] },");

                sb.AppendLine("  \"blendedProfs\": [");
                for (int cx4 = 0; cx4 < cw4; cx4++)
                {
                    for (int cz4 = 0; cz4 < cw4; cz4++)
                    {
                        int cellFlat = cx4 * cw4 + cz4;
                        bool last = cx4 == cw4 - 1 && cz4 == cw4 - 1;
                        // World position of the cell's corner: the zone origin minus the overlap,
                        // plus cx4 whole cells, scaled to world units.
                        float wx = (ox - overlap + cx4 * CellVox) * s;
                        float wz = (oz - overlap + cz4 * CellVox) * s;

                        // Shifts by cbn on both axes to find the same cell inside the padded biome
                        // grid.
                        int pcellFlat = (cx4 + cbn) * pcw + (cz4 + cbn);
                        // Stays -1 when _biomeFrac is null or every fraction is zero, unlike the
                        // biome grid above, which writes 0.
                        int dom = -1;
                        if (_biomeFrac != null)
                        {
                            float bf = 0f;
                            for (int bi = 0; bi < MaxBiomeSlots; bi++)
                            {
                                float f = _biomeFrac[pcellFlat * MaxBiomeSlots + bi];
                                if (f > bf) { bf = f; dom = bi; }
                            }
                        }

                        // -1 marks values that are missing because an array is null or shorter
                        // than this zone's cell grid.
                        float totW = (_biomeTotW != null && cellFlat < _biomeTotW.Length) ? _biomeTotW[cellFlat] : -1f;
                        float blur = (_blendedProfs != null && cellFlat < _blendedProfs.Length)
                            ? _blendedProfs[cellFlat].blur_passes : -1f;
                        float floorD = (_blendedProfs != null && cellFlat < _blendedProfs.Length)
                            ? _blendedProfs[cellFlat].floorDepth : -1f;
                        sb.AppendLine($"    {{\"cx4\":{cx4},\"cz4\":{cz4},\"wx\":{wx:F1},\"wz\":{wz:F1},\"biome\":{dom},\"totW\":{totW:F3},\"blur\":{blur:F2},\"floorDepth\":{floorD:F2}}}{(last ? "" : ",")}");
                    }
                }
                sb.AppendLine("  ],");

                // Dumps a single X/Y slice at the middle buffer Z. The buffer is indexed (x * bh +
                // y) * bw + z, so z varies fastest.
                int fixedZ = bw / 2;
                sb.AppendLine($"  \"sdfSlice\": {{ \"fixedBufZ\": {fixedZ}, \"worldZ\": {oz * s + (fixedZ - overlap) * s:F1},");
                sb.Append("    \"data\": [");
                for (int bx = 0; bx < bw; bx++)
                {
                    if (bx > 0) sb.Append(',');
                    sb.Append('[');
                    for (int by = 0; by < bh; by++)
                    {
                        if (by > 0) sb.Append(',');
                        float v = buf[(bx * bh + by) * bw + fixedZ];
                        sb.Append(v.ToString("F3"));
                    }
                    sb.Append(']');
                }
                sb.AppendLine("] }");

                sb.AppendLine("}");

                string filename = Path.Combine(BepInEx.Paths.ConfigPath, $"voxcaves_dump_{ox}_{oz}.json");
                File.WriteAllText(filename, sb.ToString());
                Log.LogInfo($"[ProceduralTerrain] Dump written → {filename}");
                Log.LogInfo($"[ProceduralTerrain] Dump → {filename}");
            }
            catch (Exception ex)
            {
                Log.LogError($"[ProceduralTerrain] Dump failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Internal pass-through so code outside this class can use the private bounds calculation.
        /// </summary>
        internal static (int minY, int maxY) ComputeYBoundsPublic(int ox, int oz, int w, float s, WorldGenerator wg)
        {
            return ComputeYBounds(ox, oz, w, s, wg);
        }

        /// <summary>
        /// Returns the voxel Y range of the ground under a zone and its overlap ring, widened by 2
        /// voxels each way. Both loop ends are inclusive, so w = 64 and ov = 4 sample 73 × 73
        /// columns. Heights are divided by s so the result is in voxel units, not world units.
        /// </summary>
        private static (int minY, int maxY) ComputeYBounds(int ox, int oz, int w, float s, WorldGenerator wg)
        {
            int ov = _overlap;
            float minG = float.MaxValue, maxG = float.MinValue;
            for (int lx = -ov; lx <= w + ov; lx++)
                for (int lz = -ov; lz <= w + ov; lz++)
                {
                    float g = GroundHeight((ox + lx) * s, (oz + lz) * s, wg) / s;
                    if (g < minG) minG = g;
                    if (g > maxG) maxG = g;
                }
            int lo = (int)Math.Floor(minG) - 2;
            int hi = (int)Math.Ceiling(maxG) + 2;
            return (lo, hi);
        }

        /// <summary>
        /// Breadth-first walk over neighbouring zones, following open faces and percolation links
        /// so that every zone a cavity can run through has face data. The four flags pick which of
        /// this zone's faces start the walk, in order -X, +X, -Z, +Z.
        /// </summary>
        private static void EnsureFixpoint(int ox, int oz, int w,
            bool ungNX, bool ungPX,
            bool ungNZ, bool ungPZ)
        {
            float s = _scale ?? 1f;
            var wg = WorldGenerator.instance;
            // Nothing is computed without a world generator; _lastFixpointHops then keeps the
            // value of the previous call.
            if (wg == null) return;

            int maxZones = _fixpointMaxZones;
            var queue = new Queue<(int ox, int oz, int sf)>();
            var visitedSeed = new HashSet<(int, int)>();
            // The starting zone is marked visited first, so a chain of links never loops back into
            // it.
            visitedSeed.Add((ox, oz));
            int hops = 0;
            _lastFixpointHops = 0;

            bool[] ung = { ungNX, ungPX, ungNZ, ungPZ };
            for (int f = 0; f < 4; f++)
            {
                if (!ung[f]) continue;
                // FaceHops[f] gives the step to the neighbour across face f, and the face index
                // stored as the neighbour's entry face.
                var (fdx, fdz, fIdx) = FaceHops[f];
                int nox = ox + fdx * w;
                int noz = oz + fdz * w;
                if (visitedSeed.Add((nox, noz)))
                    queue.Enqueue((nox, noz, fIdx));
            }

            while (queue.Count > 0)
            {
                // The cap counts zones actually computed, not zones dequeued, so zones that
                // already have valid data pass through without using it up. Anything still queued
                // when the cap is reached is dropped and counted in _fixpointHitCapCalls.
                if (hops >= maxZones)
                {
                    Interlocked.Increment(ref _fixpointHitCapCalls);
                    Log.LogWarning($"[ProceduralTerrain] EnsureFixpoint ({ox},{oz}): hit cap ({maxZones}), {queue.Count} zones skipped");
                    break;
                }
                var (zox, zoz, entrySF) = queue.Dequeue();

                // Recomputes only when the zone is missing or its percolation data is marked
                // invalid.
                if (!_zoneFaceCache.TryGetValue((zox, zoz), out var zec) || !zec.percolValid)
                {
                    var (zMinY, zMaxY) = ComputeYBounds(zox, zoz, w, s, wg);
                    ComputeZoneFaceCache(zox, zoz, w, zMinY, zMaxY);
                    hops++;
                }

                if (_zoneFaceCache.TryGetValue((zox, zoz), out var newZec))
                {
                    for (int f = 0; f < 4; f++)
                    {
                        // Moves on only through faces that percol links to the face we entered by.
                        // The entry face itself is skipped, and percol[f, f] is always false
                        // anyway.
                        if (f == entrySF) continue;
                        if (!newZec.percol[entrySF, f]) continue;

                        var (fdx, fdz, fIdx) = FaceHops[f];
                        int nextOx = zox + fdx * w;
                        int nextOz = zoz + fdz * w;
                        if (visitedSeed.Add((nextOx, nextOz)))
                            queue.Enqueue((nextOx, nextOz, fIdx));
                    }
                }
            }

            _lastFixpointHops = hops;
            if (hops > 0)
            {
                // Interlocked keeps these shared counters consistent if several threads run
                // fixpoints at once.
                Interlocked.Add(ref _fixpointNeighborsComputed, hops);
                Log.LogInfo($"[ProceduralTerrain] EnsureFixpoint ({ox},{oz}): {hops} neighbor zone(s) computed");
            }
        }

        /// <summary>
        /// Computes one zone's connectivity record: which cells on each of its four boundary planes
        /// belong to connected negative and non-negative regions, and which faces reach which
        /// through negative cells. The buffer covers the zone plus ov cells of overlap on each
        /// side; for example, w = 64 and ov = 4 give bwZ = 72.
        /// </summary>
        private static void ComputeZoneFaceCache(int ox, int oz, int w, int yLo, int yHi)
        {
            int ov = _overlap;
            float s = _scale ?? 1f;
            var wg = WorldGenerator.instance;
            int bwZ = w + 2 * ov;
            int cw4Z = (bwZ + CellVox - 1) / CellVox + 1;

            // BakeBlendedProfiles fills _blendedProfs, which the cap loop below and the tile fill
            // read.
            if (wg != null)
                BakeBlendedProfiles(cw4Z, ox, oz, ov, s, wg);
            // The vertical padding above and below the ground range defaults to 24 cells. It grows
            // to the largest profile extendUp plus 8 cells, or the largest floorDepth plus 4
            // cells. For example, floorDepth 60 at s = 0.5 gives ceil(120) + 4 = 124 cells below.
            int aboveCapCells = 24;
            int belowCapCells = 24;
            {
                float maxExtUp = 0f;
                float maxFloor = 0f;
                int cf = cw4Z * cw4Z;
                for (int i = 0; i < cf && _blendedProfs != null && i < _blendedProfs.Length; i++)
                {
                    if (_blendedProfs[i].floorDepth > maxFloor) maxFloor = _blendedProfs[i].floorDepth;
                    if (_blendedProfs[i].extendUp > maxExtUp) maxExtUp = _blendedProfs[i].extendUp;
                }
                if (maxExtUp > 0f)
                    aboveCapCells = Mathf.Max(24, (int)Mathf.Ceil(maxExtUp / s) + 8);
                if (maxFloor > 0f)
                    belowCapCells = Mathf.Max(24, (int)Mathf.Ceil(maxFloor / s) + 4);
            }
            // A positive field depth can deepen the lower padding further, but never makes it
            // shallower.
            if (_fieldDepthLo > 0f)
                belowCapCells = Mathf.Max(belowCapCells, (int)Mathf.Ceil(_fieldDepthLo / s));
            int exLo = yLo - belowCapCells;
            int yHi2 = yHi + aboveCapCells;

            int bhZ = yHi2 - exLo + 1;
            int volZ = bwZ * bhZ * bwZ;
            // Scratch buffers in _cb are shared and only ever grown, so sizes must be computed
            // from volZ, never from Length.
            if (_cb.precomputeBuf == null || _cb.precomputeBuf.Length < volZ) _cb.precomputeBuf = new float[volZ];
            float[] bufZ = _cb.precomputeBuf;
            InitNoise();

            // Keeps only locations whose protection area could reach this zone. The test compares
            // squared distance from the zone centre against the squared sum of the zone's reach
            // and the location's protected radius plus fade.
            float wox = (ox + w * 0.5f) * s;
            float woz = (oz + w * 0.5f) * s;
            float reachR = w * s * 0.5f + 200f + LocFadeR;
            var locsZ = new List<(Vector2 pos, float r)>();
            foreach (var (locPos, locR) in _locationPositions)
            {
                float dzx = locPos.x - wox, dzz = locPos.y - woz;
                float protA = Mathf.Max(locR, LocProtectR) + LocFade(locR);
                if (dzx * dzx + dzz * dzz < (reachR + protA) * (reachR + protA))
                    locsZ.Add((locPos, LocProtectRadius(locPos, locR)));
            }
            // The setup must run before FillTile, which writes the SDF values into bufZ.
            BakeSdfSetup(ox, oz, ov, s, exLo, bhZ, bwZ, cw4Z, wg, locsZ, null);
            FillTile(bufZ, bwZ, bhZ, exLo, s, ox, oz, ov, wg, cw4Z, locsZ, null);

            int stXz = bhZ * bwZ;
            if (_cb.visitedBuf == null || _cb.visitedBuf.Length < volZ) _cb.visitedBuf = new bool[volZ];
            if (_cb.islandQueue == null || _cb.islandQueue.Length < volZ) _cb.islandQueue = new int[volZ];
            Array.Clear(_cb.visitedBuf, 0, volZ);
            int qHZ = 0, qTZ = 0;
            // First flood seeds every negative cell in the bottom layer (y = 0).
            for (int ix = 0; ix < bwZ; ix++)
                for (int iz2 = 0; iz2 < bwZ; iz2++)
                {
                    int fi = ix * stXz + iz2;
                    if (bufZ[fi] < 0f && !_cb.visitedBuf[fi]) { _cb.visitedBuf[fi] = true; _cb.islandQueue[qTZ++] = fi; }
                }
            // The terrain planes are the first and last columns inside the zone, skipping the
            // overlap on each side. Their masks are what neighbouring zones compare against.
            int terNXZ = ov, terPXZ = ov + w - 1;
            int terNZZ = ov, terPZZ = ov + w - 1;
            var scan = new IslandScan { bwZ = bwZ, bhZ = bhZ, extLo = exLo, stX = stXz, qTail = qTZ, buf = bufZ };
            // Also seeds from each neighbour that already has a record, using that neighbour's
            // mask of the face touching this zone. So the result depends on which neighbours were
            // computed before this one.
            if (_zoneFaceCache.TryGetValue((ox - w, oz), out var nX))
                SeedFromNeighborFace(nX.posX, nX.extLo, nX.bh, nX.bw, terNXZ, true, ref scan);
            if (_zoneFaceCache.TryGetValue((ox + w, oz), out var pX))
                SeedFromNeighborFace(pX.negX, pX.extLo, pX.bh, pX.bw, terPXZ, true, ref scan);
            if (_zoneFaceCache.TryGetValue((ox, oz - w), out var nZ))
                SeedFromNeighborFace(nZ.posZ, nZ.extLo, nZ.bh, nZ.bw, terNZZ, false, ref scan);
            if (_zoneFaceCache.TryGetValue((ox, oz + w), out var pZ))
                SeedFromNeighborFace(pZ.negZ, pZ.extLo, pZ.bh, pZ.bw, terPZZ, false, ref scan);
            // SeedFromNeighborFace advances the tail through the ref struct, so the local tail has
            // to be read back before the flood starts.
            qTZ = scan.qTail;
            // Six-neighbour breadth-first fill through negative cells. Each cell is marked before
            // it is queued, so it enters at most once, and a queue of volZ entries is always big
            // enough.
            while (qHZ < qTZ)
            {
                int cell = _cb.islandQueue[qHZ++];
                // Cells are x * stXz + y * bwZ + z.
                int lx = cell / stXz;
                int localC = cell % stXz;
                int ly = localC / bwZ;
                int lz = localC % bwZ;
                if (lx > 0) { int nb = cell - stXz; if (!_cb.visitedBuf[nb] && bufZ[nb] < 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (lx < bwZ - 1) { int nb = cell + stXz; if (!_cb.visitedBuf[nb] && bufZ[nb] < 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (ly > 0) { int nb = cell - bwZ; if (!_cb.visitedBuf[nb] && bufZ[nb] < 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (ly < bhZ - 1) { int nb = cell + bwZ; if (!_cb.visitedBuf[nb] && bufZ[nb] < 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (lz > 0) { int nb = cell - 1; if (!_cb.visitedBuf[nb] && bufZ[nb] < 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (lz < bwZ - 1) { int nb = cell + 1; if (!_cb.visitedBuf[nb] && bufZ[nb] < 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
            }
            int faceSzZ = bhZ * bwZ;
            var zc = new ZoneFaceCache
            {
                extLo   = exLo,
                bh      = bhZ,
                bw      = bwZ,
                negX    = new bool[faceSzZ],
                posX    = new bool[faceSzZ],
                negZ    = new bool[faceSzZ],
                posZ    = new bool[faceSzZ],
                negXAir = new bool[faceSzZ],
                posXAir = new bool[faceSzZ],
                negZAir = new bool[faceSzZ],
                posZAir = new bool[faceSzZ],
            };
            // X-face masks are indexed y * bwZ + z and Z-face masks y * bwZ + x, each holding bhZ
            // * bwZ entries. They are copied now because visitedBuf is cleared for the second
            // flood.
            for (int by = 0; by < bhZ; by++)
                for (int bz = 0; bz < bwZ; bz++)
                {
                    int kf = by * bwZ + bz;
                    zc.negX[kf] = _cb.visitedBuf[terNXZ * stXz + by * bwZ + bz];
                    zc.posX[kf] = _cb.visitedBuf[terPXZ * stXz + by * bwZ + bz];
                }
            for (int by = 0; by < bhZ; by++)
                for (int bx = 0; bx < bwZ; bx++)
                {
                    int kf = by * bwZ + bx;
                    zc.negZ[kf] = _cb.visitedBuf[bx * stXz + by * bwZ + terNZZ];
                    zc.posZ[kf] = _cb.visitedBuf[bx * stXz + by * bwZ + terPZZ];
                }
            // Second flood, over non-negative cells, with EnqueueOpenCell handed every cell of the top
            // layer and of the four outer walls.
            Array.Clear(_cb.visitedBuf, 0, volZ);
            // The ref struct's tail is reset too, so EnqueueOpenCell appends from the start of the
            // queue.
            qHZ = 0; qTZ = 0; scan.qTail = 0;
            for (int ix = 0; ix < bwZ; ix++)
                for (int iz2 = 0; iz2 < bwZ; iz2++)
                    EnqueueOpenCell(ix * stXz + (bhZ - 1) * bwZ + iz2, ref scan);
            for (int iy = 0; iy < bhZ; iy++)
                for (int iz = 0; iz < bwZ; iz++)
                {
                    EnqueueOpenCell(iy * bwZ + iz, ref scan);
                    EnqueueOpenCell((bwZ - 1) * stXz + iy * bwZ + iz, ref scan);
                }
            for (int ix = 0; ix < bwZ; ix++)
                for (int iy = 0; iy < bhZ; iy++)
                {
                    EnqueueOpenCell(ix * stXz + iy * bwZ, ref scan);
                    EnqueueOpenCell(ix * stXz + iy * bwZ + (bwZ - 1), ref scan);
                }
            qTZ = scan.qTail;
            // Spreads through non-negative cells connected to what was enqueued, using the same
            // six-neighbour walk.
            while (qHZ < qTZ)
            {
                int cell = _cb.islandQueue[qHZ++];
                int lx = cell / stXz;
                int localC = cell % stXz;
                int ly = localC / bwZ;
                int lz = localC % bwZ;
                int nb;
                if (lx > 0) { nb = cell - stXz; if (!_cb.visitedBuf[nb] && bufZ[nb] >= 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (lx < bwZ - 1) { nb = cell + stXz; if (!_cb.visitedBuf[nb] && bufZ[nb] >= 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (ly > 0) { nb = cell - bwZ; if (!_cb.visitedBuf[nb] && bufZ[nb] >= 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (ly < bhZ - 1) { nb = cell + bwZ; if (!_cb.visitedBuf[nb] && bufZ[nb] >= 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (lz > 0) { nb = cell - 1; if (!_cb.visitedBuf[nb] && bufZ[nb] >= 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
                if (lz < bwZ - 1) { nb = cell + 1; if (!_cb.visitedBuf[nb] && bufZ[nb] >= 0f) { _cb.visitedBuf[nb] = true; _cb.islandQueue[qTZ++] = nb; } }
            }
            for (int by = 0; by < bhZ; by++)
                for (int bz = 0; bz < bwZ; bz++)
                {
                    int kf = by * bwZ + bz;
                    zc.negXAir[kf] = _cb.visitedBuf[terNXZ * stXz + by * bwZ + bz];
                    zc.posXAir[kf] = _cb.visitedBuf[terPXZ * stXz + by * bwZ + bz];
                }
            for (int by = 0; by < bhZ; by++)
                for (int bx = 0; bx < bwZ; bx++)
                {
                    int kf = by * bwZ + bx;
                    zc.negZAir[kf] = _cb.visitedBuf[bx * stXz + by * bwZ + terNZZ];
                    zc.posZAir[kf] = _cb.visitedBuf[bx * stXz + by * bwZ + terPZZ];
                }
            // Gets its own visited buffer because visitedBuf still holds the second flood's marks,
            // which are passed in as the exclusion set.
            if (_cb.percolVisited == null || _cb.percolVisited.Length < volZ) _cb.percolVisited = new bool[volZ];
            zc.percol = ComputePercolFaces(bufZ, _cb.visitedBuf, _cb.percolVisited, _cb.islandQueue,
                bwZ, bhZ, stXz, terNXZ, terPXZ, terNZZ, terPZZ);
            // Marks the record complete, so EnsureFixpoint will use it instead of recomputing it.
            zc.percolValid = true;
            PutZoneFace((ox, oz), zc);
        }

        /// <summary>
        /// Returns result[a, b] = true when negative, non-excluded cells on face a's terrain plane
        /// connect to face b's plane, moving only inside the zone's interior columns across the
        /// full height. Faces are numbered 0 = -X, 1 = +X, 2 = -Z, 3 = +Z, and the diagonal is
        /// always false.
        /// </summary>
        private static bool[,] ComputePercolFaces(
            float[] buf, bool[] exclude, bool[] percolVisited, int[] queue,
            int bwD, int bhD, int stX,
            int terNegX, int terPosX, int terNegZ, int terPosZ)
        {
            var result = new bool[4, 4];
            int totD = bwD * bhD * bwD;

            for (int startFace = 0; startFace < 4; startFace++)
            {
                // Each start face gets a fresh visited buffer, so the four searches do not affect
                // one another.
                Array.Clear(percolVisited, 0, totD);
                int qH2 = 0, qT2 = 0;
                bool m0 = false, m1 = false, m2 = false, m3 = false;
                int remainingFaces = 3;

                // Seeds are limited to the interior span of the other axis, so overlap columns
                // never take part.
                if (startFace <= 1)
                {
                    int tx = startFace == 0 ? terNegX : terPosX;
                    for (int py = 0; py < bhD; py++)
                        for (int pz = terNegZ; pz <= terPosZ; pz++)
                        {
                            int flat = tx * stX + py * bwD + pz;
                            if (buf[flat] < 0f && (exclude == null || !exclude[flat]) && !percolVisited[flat])
                            { percolVisited[flat] = true; queue[qT2++] = flat; }
                        }
                }
                else
                {
                    int tz = startFace == 2 ? terNegZ : terPosZ;
                    for (int py = 0; py < bhD; py++)
                        for (int px = terNegX; px <= terPosX; px++)
                        {
                            int flat = px * stX + py * bwD + tz;
                            if (buf[flat] < 0f && (exclude == null || !exclude[flat]) && !percolVisited[flat])
                            { percolVisited[flat] = true; queue[qT2++] = flat; }
                        }
                }

                // Stops early once all three other faces have been reached, since further flooding
                // cannot change the row.
                while (qH2 < qT2 && remainingFaces > 0)
                {
                    int cell = queue[qH2++];
                    int lx = cell / stX;
                    int localC = cell % stX;
                    int ly = localC / bwD;
                    int lz = localC % bwD;

                    // A face counts as reached when any dequeued cell lies on its plane, including
                    // seed cells on the corner lines shared by two faces.
                    if (lx == terNegX && startFace != 0 && !m0) { m0 = true; remainingFaces--; }
                    if (lx == terPosX && startFace != 1 && !m1) { m1 = true; remainingFaces--; }
                    if (lz == terNegZ && startFace != 2 && !m2) { m2 = true; remainingFaces--; }
                    if (lz == terPosZ && startFace != 3 && !m3) { m3 = true; remainingFaces--; }

                    int nb;
                    // The X and Z steps are bounded by the terrain planes, not by the buffer
                    // edges, so the search never leaves the zone interior.
                    if (lx > terNegX) { nb = cell - stX; if (!percolVisited[nb] && buf[nb] < 0f && (exclude == null || !exclude[nb])) { percolVisited[nb] = true; queue[qT2++] = nb; } }
                    if (lx < terPosX) { nb = cell + stX; if (!percolVisited[nb] && buf[nb] < 0f && (exclude == null || !exclude[nb])) { percolVisited[nb] = true; queue[qT2++] = nb; } }
                    if (ly > 0) { nb = cell - bwD; if (!percolVisited[nb] && buf[nb] < 0f && (exclude == null || !exclude[nb])) { percolVisited[nb] = true; queue[qT2++] = nb; } }
                    if (ly < bhD - 1) { nb = cell + bwD; if (!percolVisited[nb] && buf[nb] < 0f && (exclude == null || !exclude[nb])) { percolVisited[nb] = true; queue[qT2++] = nb; } }
                    if (lz > terNegZ) { nb = cell - 1; if (!percolVisited[nb] && buf[nb] < 0f && (exclude == null || !exclude[nb])) { percolVisited[nb] = true; queue[qT2++] = nb; } }
                    if (lz < terPosZ) { nb = cell + 1; if (!percolVisited[nb] && buf[nb] < 0f && (exclude == null || !exclude[nb])) { percolVisited[nb] = true; queue[qT2++] = nb; } }
                }

                result[startFace, 0] = m0;
                result[startFace, 1] = m1;
                result[startFace, 2] = m2;
                result[startFace, 3] = m3;
            }
            return result;
        }

        /// <summary>
        /// Snaps a world position to a zone origin on a 64-cell grid, shifted by an offset derived
        /// from 32 / s and reduced into 0..63. At s = 1 the offset is 32, so world x = 100 gives
        /// floor(68 / 64) = 1, and the origin is 96. Flooring also handles negatives: x = -10 gives
        /// -1, and the origin is -32.
        /// </summary>
        internal static (int ox, int oz) ZoneOriginFromWorld(float worldX, float worldZ, float s)
        {
            int offset = (-(int)(32f / s) % 64 + 64) % 64;
            int prefOx = (int)Math.Floor((worldX / s - offset) / 64f) * 64 + offset;
            int prefOz = (int)Math.Floor((worldZ / s - offset) / 64f) * 64 + offset;
            return (prefOx, prefOz);
        }

        /// <summary>
        /// Lifts a Y value to the cached carved surface height of the nearest column, never
        /// lowering it. The original value comes back when the zone is not cached or the column's
        /// entry is NaN.
        /// </summary>
        internal static float FindCarvedSurfaceY(float worldX, float originalY, float worldZ)
        {
            float s = ActiveScale();
            int ov = _overlap;
            int cellX = Mathf.RoundToInt(worldX / s);
            int cellZ = Mathf.RoundToInt(worldZ / s);
            var (prefOx, prefOz) = ZoneOriginFromWorld(worldX, worldZ, s);

            (int, int, float, float[]) entry;
            // Only the dictionary lookup is locked; the height array is read after the lock is
            // released.
            lock (_surfHCache)
                if (!_surfHCache.TryGetValue((prefOx, prefOz), out entry)) return originalY;

            // The cached grid starts at origin minus overlap, and its width is in Item1. Columns
            // outside it are clamped to the nearest edge instead of being rejected.
            int lx = Mathf.Clamp(cellX - (prefOx - ov), 0, entry.Item1 - 1);
            int lz = Mathf.Clamp(cellZ - (prefOz - ov), 0, entry.Item1 - 1);
            float yc = entry.Item4[lx * entry.Item1 + lz];
            return float.IsNaN(yc) ? originalY : Mathf.Max(originalY, yc);
        }

        /// <summary>
        /// Diagnostic string: the zone key for a position, plus up to four keys currently in the
        /// cache, in dictionary enumeration order.
        /// </summary>
        internal static string SurfKeyFor(float worldX, float worldZ)
        {
            float s = ActiveScale();
            var (prefOx, prefOz) = ZoneOriginFromWorld(worldX, worldZ, s);
            lock (_surfHCache)
            {
                var keys = new List<string>();
                foreach (var k in _surfHCache.Keys) { keys.Add($"({k.Item1},{k.Item2})"); if (keys.Count >= 4) break; }
                return $"({prefOx},{prefOz}) present[{string.Join(",", keys)}]";
            }
        }

        /// <summary>
        /// Reads the top surface height at a world position from a baked zone's per-column crossing
        /// lists. Returns false when the zone, its crossings or the column is missing, when the
        /// column has no crossings, or when the zone grid is not square.
        /// </summary>
        internal static bool TryGetBakeSurfaceY(float worldX, float worldZ, out float sh)
        {
            sh = 0f;
            float s = ActiveScale();

            var (ox, oz) = ZoneOriginFromWorld(worldX, worldZ, s);
            if (!TryGetBakeZone(ox, oz, out var zone) || zone == null) return false;

            if (zone.colCross == null) return false;
            int nsx = zone.nsx;
            int nsz = zone.nsz;
            if (nsx <= 0 || nsz != nsx) return false;

            int cellX = Mathf.RoundToInt(worldX / s);
            int cellZ = Mathf.RoundToInt(worldZ / s);
            // Column coordinates are relative to the origin with no overlap offset, unlike
            // FindCarvedSurfaceY.
            int mx = cellX - ox;
            int mz = cellZ - oz;
            if (mx < 0 || mx >= nsx || mz < 0 || mz >= nsz) return false;

            int col = mx * nsz + mz;
            int totalCols = nsx * nsz;

            // Lazy-build the prefix offsets.
            int[] xoff = zone.colXOff;
            if (xoff == null)
            {
                // xoff[i] is the sum of the crossing counts of all earlier columns, so a column's
                // crossings start at colCross[xoff[col]]. Only the low 7 bits of colNCross count,
                // giving 0..127 per column. The table is stored on the zone, so it is built once.
                xoff = new int[totalCols + 1];
                for (int i = 0; i < totalCols; i++)
                    xoff[i + 1] = xoff[i] + (zone.colNCross[i] & 0x7F);
                zone.colXOff = xoff;
            }

            int nCross = zone.colNCross[col] & 0x7F;
            if (nCross == 0) return false;

            // Takes the column's last crossing, floors it, shifts it by extLo into voxel Y, then
            // scales it to world units. For example, lastCross 37.6 with extLo -40 gives (37 - 40)
            // * s.
            float lastCross = zone.colCross[xoff[col] + nCross - 1];
            sh = (Mathf.Floor(lastCross) + zone.extLo) * s;
            return true;
        }
    }
}
