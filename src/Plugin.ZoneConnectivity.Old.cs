/*
 * Computes per-zone connectivity data for procedural terrain. A zone's SDF buffer, covering the
 * zone plus overlap, is filled and flooded twice. The cells on the zone's four boundary planes are
 * copied into face maps, and a 4×4 face-to-face percolation table is stored in the zone face
 * cache. EnsureFixpoint walks outward through neighbor zones along those percolation links and
 * computes any missing caches, up to a cap. Other helpers snap world positions to zone origins,
 * sample the cached carved surface height, and write a JSON debug dump. The flood buffers in _cb
 * are shared, grown on demand and overwritten by each zone computation.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes a JSON debug snapshot of one zone to voxcaves_dump_{ox}_{oz}.json in the BepInEx
        /// config folder. It holds the zone parameters, the top biome slot of each padded grid
        /// cell, blend data per center, and one Z slice of buf. It reads the shared _biomeFrac,
        /// _biomeTotW and _blendedProfs, so it shows whatever the last bake left there.
        /// </summary>
        static void DumpZoneData(int ox, int oz, int overlap, float s, WorldGenerator wg,
            int cw4, int bw, int bh, int extLo, float[] buf)
        {
            // Any exception, including a file write failure or an index past the end of buf, is
            // caught and logged with its message only; nothing reaches the caller.
            try
            {
                float cs = CellVox * s;
                // brZ pads the grid by the blend radius in cells plus two; e.g. radius 10 with cs
                // 4 gives 2 + 2 = 4, so cw4 19 gives pcwZ 27.
                int brZ = (int)(_biomeBlendRadius / cs) + 2;
                int pcwZ = cw4 + 2 * brZ;

                var sb = new System.Text.StringBuilder();

                // ── Zone metadata ──
                sb.AppendLine("{");
                sb.AppendLine($"  \"zone\": {{ \"ox\": {ox}, \"oz\": {oz}, \"overlap\": {overlap}, \"s\": {s}, \"bw\": {bw}, \"bh\": {bh}, \"extLo\": {extLo}, \"cw4\": {cw4}, \"blendRadius\": {_biomeBlendRadius} }},");

                // ── Canonical biome grid (pcw×pcw: integer grid indices, cw4+2·brZ) ──
                sb.Append($"  \"biomeGrid\": {{ \"pcw\": {pcwZ},{Environment.NewLine}    \"data\": [");
                if (_biomeFrac != null)
                {
                    // _biomeFrac holds MaxBiomeSlots consecutive fractions per cell, so slot k of
                    // cell i is at i * MaxBiomeSlots + k.
                    for (int i = 0; i < pcwZ * pcwZ; i++)
                    {
                        if (i > 0) sb.Append(',');
                        // Strict > keeps the lowest slot on ties; a cell whose fractions are all
                        // zero reports 0 here, while the per-center loop below reports -1 for the
                        // same case.
                        int best = 0; float bf = 0f;
                        for (int k = 0; k < MaxBiomeSlots; k++)
                        {
                            float f = _biomeFrac[i * MaxBiomeSlots + k];
                            if (f > bf) { bf = f; best = k; }
                        }
                        sb.Append(best);
                    }
                }
                sb.AppendLine("] },");

                // ── Blended profiles per center (one top biome per line) + totW ──
                sb.AppendLine("  \"blendedProfs\": [");
                for (int cx4 = 0; cx4 < cw4; cx4++)
                {
                    for (int cz4 = 0; cz4 < cw4; cz4++)
                    {
                        // ci indexes the unpadded cw4×cw4 center arrays, while pi shifts by brZ on
                        // both axes into the padded pcwZ grid, so both address the same center.
                        int ci = cx4 * cw4 + cz4;
                        bool last = (cx4 == cw4 - 1 && cz4 == cw4 - 1);
                        // The buffer starts at ox - overlap in voxels, centers sit CellVox voxels
                        // apart, and s converts the result to world units.
                        float wx = (ox - overlap + cx4 * CellVox) * s;
                        float wz = (oz - overlap + cz4 * CellVox) * s;
                        int pi = (cx4 + brZ) * pcwZ + (cz4 + brZ);
                        int top = -1;
                        if (_biomeFrac != null)
                        {
                            float bfz = 0f;
                            for (int k = 0; k < MaxBiomeSlots; k++)
                            {
                                float f = _biomeFrac[pi * MaxBiomeSlots + k];
                                if (f > bfz) { bfz = f; top = k; }
                            }
                        }
                        // -1 marks a null array or an index past its end, so partly filled data
                        // still dumps.
                        float totW = (_biomeTotW != null && ci < _biomeTotW.Length) ? _biomeTotW[ci] : -1f;
                        float blur = (_blendedProfs != null && ci < _blendedProfs.Length) ? _blendedProfs[ci].blur_passes : -1f;
                        float fd   = (_blendedProfs != null && ci < _blendedProfs.Length) ? _blendedProfs[ci].floorDepth    : -1f;
                        sb.AppendLine($"    {{\"cx4\":{cx4},\"cz4\":{cz4},\"wx\":{wx:F1},\"wz\":{wz:F1},\"biome\":{top},\"totW\":{totW:F3},\"blur\":{blur:F2},\"floorDepth\":{fd:F2}}}{(last ? "" : ",")}");
                    }
                }
                sb.AppendLine("  ],");

                // ── SDF slice at Z=midpoint of fixed buf [bw][bh][bw] ──
                int midZ = bw / 2;
                // buf is laid out [x][y][z] with index (x*bh + y)*bw + z; the slice fixes z at
                // bw/2 (bw 72 gives 36), and worldZ maps that index back through the overlap
                // offset.
                sb.AppendLine($"  \"sdfSlice\": {{ \"fixedBufZ\": {midZ}, \"worldZ\": {oz * s + (midZ - overlap) * s:F1},");
                sb.Append("    \"data\": [");
                for (int x = 0; x < bw; x++)
                {
                    if (x > 0) sb.Append(',');
                    sb.Append('[');
                    for (int y = 0; y < bh; y++)
                    {
                        if (y > 0) sb.Append(',');
                        float v = buf[(x * bh + y) * bw + midZ];
                        sb.Append(v.ToString("F3"));
                    }
                    sb.Append(']');
                }
                sb.AppendLine("] }");

                sb.AppendLine("}");

                string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, $"voxcaves_dump_{ox}_{oz}.json");
                System.IO.File.WriteAllText(path, sb.ToString());
                Log.LogInfo($"[ProceduralTerrain] Dump written → {path}");
                Log.LogInfo($"[ProceduralTerrain] Dump → {path}");
            }
            catch (Exception ex) { Log.LogError($"[ProceduralTerrain] Dump failed: {ex.Message}"); }
        }

        /// <summary>
        /// Internal pass-through so other code can get the same bounds that face-cache computation
        /// uses.
        /// </summary>
        internal static (int yLo, int yHi) ComputeYBoundsPublic(int ox, int oz, int w, float s, WorldGenerator wg)
            => ComputeYBounds(ox, oz, w, s, wg);

        /// <summary>
        /// Samples GroundHeight at every voxel column from -_overlap to w + _overlap inclusive on
        /// both axes, divides by s to get voxel units, and pads the range by 2 on each side; e.g.
        /// heights 10.3 to 25.7 at s 1 give (8, 28).
        /// </summary>
        static (int yLo, int yHi) ComputeYBounds(int ox, int oz, int w, float s, WorldGenerator wg)
        {
            int ov = _overlap;
            float hMin = float.MaxValue, hMax = float.MinValue;
            for (int px = -ov; px <= w + ov; px++)
                for (int pz = -ov; pz <= w + ov; pz++)
                {
                    float h = GroundHeight((ox + px) * s, (oz + pz) * s, wg) / s;
                    if (h < hMin) hMin = h;
                    if (h > hMax) hMax = h;
                }
            return ((int)Math.Floor(hMin) - 2, (int)Math.Ceiling(hMax) + 2);
        }

        /// <summary>
        /// Breadth-first walk that gives every neighbor zone reachable through open connectivity a
        /// valid face cache. It starts from the faces of zone (ox, oz) flagged ungrounded. From
        /// each visited zone it continues only across faces that percol says connect to the face it
        /// entered by. Only zones actually computed count toward _fixpointMaxZones and
        /// _lastFixpointHops; zones already cached don't.
        /// </summary>
        static void EnsureFixpoint(int ox, int oz, int w, bool ungNX, bool ungPX, bool ungNZ, bool ungPZ)
        {
            float s = _scale ?? 1f;
            WorldGenerator wg = WorldGenerator.instance;
            // Without a generator nothing is computed and _lastFixpointHops keeps its previous
            // value.
            if (wg == null) return;
            int maxZones = _fixpointMaxZones;
            var queue = new Queue<(int, int, int)>();
            // The start zone is marked up front so the walk never re-enqueues it; every other
            // origin is enqueued at most once.
            var enqueued = new HashSet<(int, int)> { (ox, oz) };
            int cnt = 0;
            _lastFixpointHops = 0;
            bool[] ungroundedFaces = new[] { ungNX, ungPX, ungNZ, ungPZ };
            for (int f = 0; f < 4; f++)
            {
                if (!ungroundedFaces[f]) continue;
                // FaceHops[f] gives the step direction for face f and the face index by which the
                // neighbor is entered; offsets are multiples of w because zones tile at width w.
                var (ddx, ddz, nf) = FaceHops[f];
                int nx = ox + ddx * w, nz = oz + ddz * w;
                if (enqueued.Add((nx, nz))) queue.Enqueue((nx, nz, nf));
            }
            while (queue.Count > 0)
            {
                // The cap is checked before dequeuing, and the warning reports how many queued
                // zones are left unvisited.
                if (cnt >= maxZones)
                {
                    Log.LogWarning($"[ProceduralTerrain] EnsureFixpoint ({ox},{oz}): hit cap ({maxZones}), {queue.Count} zones skipped");
                    break;
                }
                var (zx, zz, nf) = queue.Dequeue();
                // An entry with percolValid false is recomputed as if it were absent.
                if (!_zoneFaceCache.TryGetValue((zx, zz), out var nz) || !nz.percolValid)
                {
                    var (zyLo, zyHi) = ComputeYBounds(zx, zz, w, s, wg);
                    ComputeZoneFaceCache(zx, zz, w, zyLo, zyHi);
                    cnt++;
                }
                // Re-read from cache (ComputeZoneFaceCache stores result)
                if (!_zoneFaceCache.TryGetValue((zx, zz), out nz)) continue;
                for (int f = 0; f < 4; f++)
                {
                    // Skips the entry face and any face the entry face's flood did not reach, so
                    // the walk only follows paths that run through this zone.
                    if (f == nf || !nz.percol[nf, f]) continue;
                    var (ddx, ddz, ff) = FaceHops[f];
                    int nx2 = zx + ddx * w, nz2 = zz + ddz * w;
                    if (enqueued.Add((nx2, nz2))) queue.Enqueue((nx2, nz2, ff));
                }
            }
            _lastFixpointHops = cnt;
            if (cnt > 0)
                Log.LogInfo($"[ProceduralTerrain] EnsureFixpoint ({ox},{oz}): {cnt} neighbor zone(s) computed");
        }

        /// <summary>
        /// Builds and stores the ZoneFaceCache for one zone. It sizes a vertical extent from
        /// yLo..yHi plus margins, fills the shared SDF buffer and floods it twice. Each flood's
        /// marks on the zone's four boundary planes become face maps, and the percolation table is
        /// computed last. Neighbor caches already present seed the first flood, so results depend
        /// on which neighbors were computed earlier.
        /// </summary>
        static void ComputeZoneFaceCache(int ox, int oz, int w, int yLo, int yHi)
        {
            // Compute ext bounds, right-sized buffer, air-flood, face extraction, percolation.
            int ov = _overlap;
            float s = _scale ?? 1f;
            WorldGenerator wg = WorldGenerator.instance;
            // The buffer covers the zone plus overlap on each side; e.g. w 64 with overlap 4 gives
            // bw 72.
            int bw = w + 2 * ov;
            // E.g. bw 72 with CellVox 4 gives 18 + 1 = 19 centers per axis.
            int cw4 = (bw + CellVox - 1) / CellVox + 1; // overshoot: covers all integer multiples of CellVox in [0, bw-1]

            // ─ Canonical biome resolution: compute ONCE, feed both ext sizing and
            //   array allocation AND BakeSdfSetup from the same field, so the ext
            //   buffer is exactly right-sized for the max blur of any center.
            if (wg != null)
                BakeBlendedProfiles(cw4, ox, oz, ov, s, wg);

            // ext bounds: BlurProfiles needs blur passes above, BridgeSubTablesForward needs floorDepth below.
            float maxBlur = 0f, maxFloor = 0f;
            int blCount = cw4 * cw4;
            // The scan stops at the shorter of cw4² and the array length, and is skipped when
            // _blendedProfs is null, leaving both maxima at zero.
            for (int i = 0; i < blCount && _blendedProfs != null && i < _blendedProfs.Length; i++)
            {
                if (_blendedProfs[i].floorDepth > maxFloor)
                    maxFloor = _blendedProfs[i].floorDepth;
                if (_blendedProfs[i].extendUp > maxBlur)
                    maxBlur = _blendedProfs[i].extendUp;
            }
            // Each margin is at least 24 voxels, otherwise the world distance in voxels plus
            // slack; e.g. extendUp 40 at s 1 gives max(24, 48) = 48, and floorDepth 30 gives
            // max(24, 34) = 34.
            int extUp = maxBlur > 0f ? Mathf.Max(24, (int)Mathf.Ceil(maxBlur / s) + 8) : 24;
            int extDn = maxFloor > 0f ? Mathf.Max(24, (int)Mathf.Ceil(maxFloor / s) + 4) : 24;

            // _fieldDepthLo is the effective floor regardless of biome settings
            if (_fieldDepthLo > 0f)
                extDn = Mathf.Max(extDn, (int)Mathf.Ceil(_fieldDepthLo / s));

            // extLo is the buffer's y = 0 level, and bh counts both ends; yLo 8, yHi 28 with
            // margins 34 down and 48 up give extLo -26, extHi 76, bh 103.
            int extLo = yLo - extDn;
            int extHi = yHi + extUp;
            int bh = extHi - extLo + 1;

            int size = bw * bh * bw;
            // The shared buffers only grow, so after a larger zone they are longer than size and
            // keep leftover values past it; only the first size entries matter here.
            if ((_cb.precomputeBuf == null || _cb.precomputeBuf.Length < size))
                _cb.precomputeBuf = new float[size];
            float[] workBuf = _cb.precomputeBuf;

            InitNoise();

            // Collect locations near zone for ridge protection
            float zoneCenterXW = (ox + w * 0.5f) * s;
            float zoneCenterZW = (oz + w * 0.5f) * s;
            // Squared distances are compared, so no square root is needed; a location qualifies
            // when its position lies within locReach plus its padded span of the zone center.
            float locReach = w * s * 0.5f + 200f + 10f; // half-diagonal + max loc spn + vfm margin
            var protectLocs = new List<(Vector2 pos, float minR)>();
            foreach (var (pos, spn) in _locationPositions)
            {
                float ldx = pos.x - zoneCenterXW, ldz = pos.y - zoneCenterZW;
                float protectR = Mathf.Max(spn, 10f) + 10f;
                if (ldx * ldx + ldz * ldz < (locReach + protectR) * (locReach + protectR))
                    protectLocs.Add((pos, LocProtectRadius(pos, spn)));
            }

            // BakeSdfSetup runs before FillPhase1 with the same extent and location list;
            // FillPhase1 writes the SDF values into workBuf that both floods read.
            BakeSdfSetup(ox, oz, ov, s, extLo, bh, bw, cw4, wg, protectLocs, biomeOut: null);
            FillPhase1(workBuf, bw, bh, extLo, s, ox, oz, ov, wg, cw4, protectLocs, biomeOut: null);

            // BFS from sky border → exclude above-carve air, keep clifftop
            int stX = bh * bw;
            int total = bw * bh * bw;
            if ((_cb.visitedBuf == null || _cb.visitedBuf.Length < total))
                _cb.visitedBuf = new bool[total];
            if ((_cb.islandQueue == null || _cb.islandQueue.Length < total))
                _cb.islandQueue = new int[total];
            Array.Clear(_cb.visitedBuf, 0, total);
            int qHead = 0, qTail = 0;
            // Seed all negative sky-border cells
            for (int x = 0; x < bw; x++)
                for (int z = 0; z < bw; z++)
                {
                    // Index x*stX + z is layer y = 0, so the first flood is seeded from every
                    // negative cell of the lowest-index layer.
                    int i = x * stX + z;
                    if (workBuf[i] >= 0) continue;
                    if (_cb.visitedBuf[i]) continue;
                    _cb.visitedBuf[i] = true; _cb.islandQueue[qTail++] = i;
                }

            // Seed interior faces as exterior if neighbor zone is sealed open(terrain passes through).
            int terNegXZ = ov, terPosXZ = ov + w - 1, terNegZZ = ov, terPosZZ = ov + w - 1;
            // For each neighbor already cached, its face on the shared boundary (posX of the zone
            // at ox - w, and so on) is passed with that neighbor's extLo, bh and bw, together with
            // this zone's matching boundary plane, and may add seeds to the same queue.
            if (_zoneFaceCache.TryGetValue((ox - w, oz), out var nbNX))
                SeedInteriorFace(nbNX.posX, nbNX.extLo, nbNX.bh, nbNX.bw, terNegXZ, isXAxis: true, workBuf, bw, bh, stX, ref qTail);
            if (_zoneFaceCache.TryGetValue((ox + w, oz), out var nbPX))
                SeedInteriorFace(nbPX.negX, nbPX.extLo, nbPX.bh, nbPX.bw, terPosXZ, isXAxis: true, workBuf, bw, bh, stX, ref qTail);
            if (_zoneFaceCache.TryGetValue((ox, oz - w), out var nbNZ))
                SeedInteriorFace(nbNZ.posZ, nbNZ.extLo, nbNZ.bh, nbNZ.bw, terNegZZ, isXAxis: false, workBuf, bw, bh, stX, ref qTail);
            if (_zoneFaceCache.TryGetValue((ox, oz + w), out var nbPZ))
                SeedInteriorFace(nbPZ.negZ, nbPZ.extLo, nbPZ.bh, nbPZ.bw, terPosZZ, isXAxis: false, workBuf, bw, bh, stX, ref qTail);

            // The first flood spreads through 6-connected negative cells; marking a cell visited
            // before enqueueing it keeps it in the queue only once within the flood.
            while (qHead < qTail)
            {
                int cur = _cb.islandQueue[qHead++];
                int cx = cur / stX, ry = cur % stX, cy = ry / bw, cz = ry % bw;
                // 6 neighbors
                if (cx > 0) { int n = cur - stX; if (!_cb.visitedBuf[n] && workBuf[n] < 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cx < bw - 1) { int n = cur + stX; if (!_cb.visitedBuf[n] && workBuf[n] < 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cy > 0) { int n = cur - bw; if (!_cb.visitedBuf[n] && workBuf[n] < 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cy < bh - 1) { int n = cur + bw; if (!_cb.visitedBuf[n] && workBuf[n] < 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cz > 0) { int n = cur - 1; if (!_cb.visitedBuf[n] && workBuf[n] < 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cz < bw - 1) { int n = cur + 1; if (!_cb.visitedBuf[n] && workBuf[n] < 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
            }
            // Extract 6 face maps from visited buffer
            int faceCount = bh * bw;
            // Face maps are indexed y*bw + z for X faces and y*bw + x for Z faces, with bh*bw
            // entries each.
            var cache = new ZoneFaceCache
            {
                extLo = extLo,
                bh = bh,
                bw = bw,
                negX = new bool[faceCount],
                posX = new bool[faceCount],
                negZ = new bool[faceCount],
                posZ = new bool[faceCount],
                negXAir = new bool[faceCount],
                posXAir = new bool[faceCount],
                negZAir = new bool[faceCount],
                posZAir = new bool[faceCount],
            };
            for (int y = 0; y < bh; y++)
                for (int z = 0; z < bw; z++)
                {
                    int fi = y * bw + z;
                    // The X faces are the planes x = ov and x = ov + w - 1, the zone's own first
                    // and last columns rather than the buffer edge; the Z faces use z the same
                    // way.
                    cache.negX[fi] = _cb.visitedBuf[ov * stX + y * bw + z];
                    cache.posX[fi] = _cb.visitedBuf[(ov + w - 1) * stX + y * bw + z];
                }
            for (int y = 0; y < bh; y++)
                for (int x = 0; x < bw; x++)
                {
                    int fi = y * bw + x;
                    cache.negZ[fi] = _cb.visitedBuf[x * stX + y * bw + ov];
                    cache.posZ[fi] = _cb.visitedBuf[x * stX + y * bw + (ov + w - 1)];
                }

            // ─ Pass 2: re-BFS with islands fully sealed ────────────
            // Standard mode excludes above-carve air (clifftop). Percolation needs deep
            // underground air — re-BFS seals islands rigidly but keeps surface clifftop intact.
            Array.Clear(_cb.visitedBuf, 0, total);
            // The second flood reuses visitedBuf and the queue after clearing them; the first
            // flood's marks are already copied into the face maps.
            qHead = 0; qTail = 0;
            // Seed the top layer and all four side faces
            for (int x = 0; x < bw; x++)
                for (int z = 0; z < bw; z++)
                    SeedAirCell(x * stX + (bh - 1) * bw + z, workBuf, bw, ref qTail);
            for (int y = 0; y < bh; y++)
                for (int z = 0; z < bw; z++) { SeedAirCell(y * bw + z, workBuf, bw, ref qTail); SeedAirCell((bw - 1) * stX + y * bw + z, workBuf, bw, ref qTail); }
            for (int x = 0; x < bw; x++)
                for (int y = 0; y < bh; y++) { SeedAirCell(x * stX + y * bw, workBuf, bw, ref qTail); SeedAirCell(x * stX + y * bw + (bw - 1), workBuf, bw, ref qTail); }
            while (qHead < qTail)
            {
                int cur = _cb.islandQueue[qHead++];
                int cx = cur / stX, ry = cur % stX, cy = ry / bw, cz = ry % bw;
                // Spread through non-negative cells — seals islands rigidly
                if (cx > 0) { int n = cur - stX; if (!_cb.visitedBuf[n] && workBuf[n] >= 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cx < bw - 1) { int n = cur + stX; if (!_cb.visitedBuf[n] && workBuf[n] >= 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cy > 0) { int n = cur - bw; if (!_cb.visitedBuf[n] && workBuf[n] >= 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cy < bh - 1) { int n = cur + bw; if (!_cb.visitedBuf[n] && workBuf[n] >= 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cz > 0) { int n = cur - 1; if (!_cb.visitedBuf[n] && workBuf[n] >= 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
                if (cz < bw - 1) { int n = cur + 1; if (!_cb.visitedBuf[n] && workBuf[n] >= 0) { _cb.visitedBuf[n] = true; _cb.islandQueue[qTail++] = n; } }
            }
            // Update air-only face maps from pass 2
            for (int y = 0; y < bh; y++)
                for (int z = 0; z < bw; z++)
                {
                    int fi = y * bw + z;
                    // The air maps take the second flood's marks at the same interior planes.
                    cache.negXAir[fi] = _cb.visitedBuf[ov * stX + y * bw + z];
                    cache.posXAir[fi] = _cb.visitedBuf[(ov + w - 1) * stX + y * bw + z];
                }
            for (int y = 0; y < bh; y++)
                for (int x = 0; x < bw; x++)
                {
                    int fi = y * bw + x;
                    cache.negZAir[fi] = _cb.visitedBuf[x * stX + y * bw + ov];
                    cache.posZAir[fi] = _cb.visitedBuf[x * stX + y * bw + (ov + w - 1)];
                }

            // Inter-face percolation: flood from each terrain face, excluding cells reached in pass 2
            if (_cb.percolVisited == null || _cb.percolVisited.Length < total) _cb.percolVisited = new bool[total];
            // The second flood's visited cells act as the exclusion mask, so the percolation flood
            // ignores every cell that flood reached.
            cache.percol = ComputePercolFaces(workBuf, _cb.visitedBuf, _cb.percolVisited, _cb.islandQueue, bw, bh, stX, ov, ov + w - 1, ov, ov + w - 1);
            // percolValid tells EnsureFixpoint whether an entry is complete or must be recomputed.
            cache.percolValid = true;

            PutZoneFace((ox, oz), cache);
        }

        /// <summary>
        /// Returns a 4×4 table in which [a, b] is true when negative, non-excluded cells connect
        /// face a to face b. Faces are 0 negX, 1 posX, 2 negZ and 3 posZ. Each start face gets a
        /// fresh flood, limited in x and z to the terrain planes but free over the full height. The
        /// diagonal is always false.
        /// </summary>
        static bool[,] ComputePercolFaces(float[] buf, bool[] exclude, bool[] percolVisited, int[] queue,
            int bwD, int bhD, int stX, int terNegX, int terPosX, int terNegZ, int terPosZ)
        {
            var result = new bool[4, 4];
            int total = bwD * bhD * bwD;
            for (int startF = 0; startF < 4; startF++)
            {
                // Cleared for each start face so floods don't share marks; the queue is reused
                // from index 0.
                Array.Clear(percolVisited, 0, total);
                int qHead = 0, qTail = 0;
                bool negXP = false, posXP = false, negZP = false, posZP = false;
                // remain counts the three other faces not yet reached; the flood stops once all
                // are found, which leaves the result unchanged.
                int remain = 3;
                if (startF <= 1) // X faces
                {
                    // Seeds are the negative, non-excluded cells on the start plane, within the
                    // other axis's terrain range.
                    int localX = startF == 0 ? terNegX : terPosX;
                    for (int y = 0; y < bhD; y++)
                        for (int z = terNegZ; z <= terPosZ; z++)
                        {
                            int start = localX * stX + y * bwD + z;
                            if (buf[start] >= 0) continue;
                            if (exclude != null && exclude[start]) continue;
                            if (percolVisited[start]) continue;
                            percolVisited[start] = true;
                            queue[qTail++] = start;
                        }
                }
                else // Z faces
                {
                    int localZ = startF == 2 ? terNegZ : terPosZ;
                    for (int y = 0; y < bhD; y++)
                        for (int x = terNegX; x <= terPosX; x++)
                        {
                            int start = x * stX + y * bwD + localZ;
                            if (buf[start] >= 0) continue;
                            if (exclude != null && exclude[start]) continue;
                            if (percolVisited[start]) continue;
                            percolVisited[start] = true;
                            queue[qTail++] = start;
                        }
                }
                while (qHead < qTail && remain > 0)
                {
                    int cur = queue[qHead++];
                    int cx = cur / stX, ry = cur % stX, cy = ry / bwD, cz = ry % bwD;
                    // A cell on two planes counts for both, so a seed at the corner (terNegX, y,
                    // terNegZ) makes [0, 2] true without any spreading.
                    if (cx == terNegX && startF != 0 && !negXP) { negXP = true; remain--; }
                    if (cx == terPosX && startF != 1 && !posXP) { posXP = true; remain--; }
                    if (cz == terNegZ && startF != 2 && !negZP) { negZP = true; remain--; }
                    if (cz == terPosZ && startF != 3 && !posZP) { posZP = true; remain--; }
                    // Spread within the terrain bounds in X and Z
                    if (cx > terNegX) { int n = cur - stX; if (!percolVisited[n] && buf[n] < 0 && (exclude == null || !exclude[n])) { percolVisited[n] = true; queue[qTail++] = n; } }
                    if (cx < terPosX) { int n = cur + stX; if (!percolVisited[n] && buf[n] < 0 && (exclude == null || !exclude[n])) { percolVisited[n] = true; queue[qTail++] = n; } }
                    if (cy > 0) { int n = cur - bwD; if (!percolVisited[n] && buf[n] < 0 && (exclude == null || !exclude[n])) { percolVisited[n] = true; queue[qTail++] = n; } }
                    if (cy < bhD - 1) { int n = cur + bwD; if (!percolVisited[n] && buf[n] < 0 && (exclude == null || !exclude[n])) { percolVisited[n] = true; queue[qTail++] = n; } }
                    if (cz > terNegZ) { int n = cur - 1; if (!percolVisited[n] && buf[n] < 0 && (exclude == null || !exclude[n])) { percolVisited[n] = true; queue[qTail++] = n; } }
                    if (cz < terPosZ) { int n = cur + 1; if (!percolVisited[n] && buf[n] < 0 && (exclude == null || !exclude[n])) { percolVisited[n] = true; queue[qTail++] = n; } }
                }
                result[startF, 0] = negXP;
                result[startF, 1] = posXP;
                result[startF, 2] = negZP;
                result[startF, 3] = posZP;
            }
            return result;
        }

        /// <summary>
        /// Snaps a world position to a zone origin on a 64-voxel grid shifted by aiozFL, which is
        /// -(int)(32/s) mod 64; adding 64 and taking % 64 again turns a negative C# remainder into
        /// 0..63. E.g. at s 1, aiozFL is 32: worldX 100 gives floor(68/64)*64 + 32 = 96, and worldX
        /// 10 gives floor(-22/64)*64 + 32 = -32.
        /// </summary>
        internal static (int ox, int oz) ZoneOriginFromWorld(float worldX, float worldZ, float s)
        {
            int wrpF = (int)(32f / s);
            int aiozFL = (-wrpF % 64 + 64) % 64;
            int ox = (int)Math.Floor((worldX / s - aiozFL) / 64f) * 64 + aiozFL;
            int oz = (int)Math.Floor((worldZ / s - aiozFL) / 64f) * 64 + aiozFL;
            return (ox, oz);
        }

        /// <summary>
        /// Looks up the cached carved height for the voxel column nearest worldX, worldZ and never
        /// returns below originalY; with no cached zone or a NaN height it returns originalY
        /// unchanged.
        /// </summary>
        internal static float FindCarvedSurfaceY(float worldX, float originalY, float worldZ)
        {
            float s = ActiveScale();
            int ov = _overlap;
            int cx = Mathf.RoundToInt(worldX / s);
            int cz = Mathf.RoundToInt(worldZ / s);
            var (ox, oz) = ZoneOriginFromWorld(worldX, worldZ, s);
            (int w, int, float, float[] h) cache;
            // The lock covers only the dictionary lookup; the height array is read after the lock
            // is released.
            lock (_surfHCache)
            {
                if (!_surfHCache.TryGetValue((ox, oz), out cache))
                    return originalY;
            }
            // Column indices are measured from the buffer start ox - ov and clamped to the cached
            // width, so positions past the edge take the edge column.
            int bx = Mathf.Clamp(cx - (ox - ov), 0, cache.w - 1);
            int bz = Mathf.Clamp(cz - (oz - ov), 0, cache.w - 1);
            float sh = cache.h[bx * cache.w + bz];
            return !float.IsNaN(sh) ? Mathf.Max(originalY, sh) : originalY;
        }

        /// <summary>
        /// Builds a diagnostic string with the zone origin for the position and at most four cached
        /// keys, in the dictionary's enumeration order.
        /// </summary>
        internal static string SurfKeyFor(float worldX, float worldZ)
        {
            float s = ActiveScale();
            var (ox, oz) = ZoneOriginFromWorld(worldX, worldZ, s);
            lock (_surfHCache)
            {
                var keys = new List<string>(_surfHCache.Keys.Count);
                foreach (var k in _surfHCache.Keys) { keys.Add($"({k.Item1},{k.Item2})"); if (keys.Count >= 4) break; }
                return $"({ox},{oz}) present[{string.Join(",", keys)}]";
            }
        }

        /// <summary>
        /// Bilinear-interpolated carved surface height at a world position.
        /// Returns false if the zone has no cached surface data.
        /// </summary>
        internal static bool TrySampleSurfaceY(float worldX, float worldZ, out float sh)
        {
            sh = 0f;
            float s   = ActiveScale();
            var (ox, oz) = ZoneOriginFromWorld(worldX, worldZ, s);
            (int w, int, float, float[] h) cache;
            lock (_surfHCache)
            {
                if (!_surfHCache.TryGetValue((ox, oz), out cache))
                    return false;
            }
            // Fractional voxel coordinates within the cached height grid, whose index 0 lies at ox
            // - _overlap.
            float fx = worldX / s - (ox - _overlap);
            float fz = worldZ / s - (oz - _overlap);
            // Clamping makes edge and outside positions reuse border samples; e.g. fx 3.25 gives
            // x0 3, x1 4, tx 0.25, while past the last column x0 and x1 are equal, so the clamped
            // tx has no effect.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, cache.w - 1);
            int x1 = Mathf.Clamp(x0 + 1, 0, cache.w - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, cache.w - 1);
            int z1 = Mathf.Clamp(z0 + 1, 0, cache.w - 1);
            float tx = Mathf.Clamp01(fx - x0);
            float tz = Mathf.Clamp01(fz - z0);
            float h00 = cache.h[x0 * cache.w + z0], h10 = cache.h[x1 * cache.w + z0];
            float h01 = cache.h[x0 * cache.w + z1], h11 = cache.h[x1 * cache.w + z1];
            // If any corner is NaN there is no blending: the first non-NaN of h00, h10, h01 and
            // h11 is returned, and false only when all four are NaN.
            if (float.IsNaN(h00) || float.IsNaN(h10) || float.IsNaN(h01) || float.IsNaN(h11))
            {
                float any = !float.IsNaN(h00) ? h00 : (!float.IsNaN(h10) ? h10 : (!float.IsNaN(h01) ? h01 : h11));
                if (float.IsNaN(any)) return false;
                sh = any;
                return true;
            }
            // Blends along x on both z rows, then along z between the two results.
            sh = Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
            return true;
        }
    }
}
