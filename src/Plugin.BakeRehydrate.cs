/*
 * Converts terrain zones to and from a compact baked form and keeps a growing bake file on disk.
 * StageBakeEntry samples a generated float buffer into a BakeZone. It stores either per-column
 * bands of signed bytes or, in crossing mode, the fractional heights where the field changes sign.
 * PopulateSparseFromBake turns a BakeZone back into a full-resolution column band and a
 * surface-height grid. At step 1 it copies or rebuilds columns directly; at larger steps it
 * interpolates along X, then Z, then Y. The Rolling* methods share _bakeStream, _rollIndex and
 * _rollZoneDataEnd under _bakeStreamLock: RollingBakeOpen must run first, RollingCarveBlock
 * produces blocks, RollingBakeFlush appends them and rewrites the index footer, and
 * RollingBakeClose writes a final footer.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rehydrates a baked zone into the sparse per-column SDF band and the surface-height grid.
        /// Returns false when the zone isn't baked or its shape doesn't match the request.
        /// </summary>
        private static bool PopulateSparseFromBake(int ox, int oz, int bw, int bh, int extLo, float s, int voxelFloorY, int overlap)
        {
            // The timestamps taken through this method feed the per-stage timing line logged at
            // the end of the step>1 path.
            long tStart = Stopwatch.GetTimestamp();
            if (!TryGetBakeZone(ox, oz, out BakeZone zone)) return false;
            long tDecoded = Stopwatch.GetTimestamp();
            // The request must match the baked zone width; the baked vertical extent may differ,
            // because rows are mapped through extLo further down.
            if (zone.bw != bw) return false;
            // Only the inner width x width columns are stored; overlap columns on each side are
            // excluded from the band.
            int width = bw - 2 * overlap;

            // At step 1 the bake holds one entry per inner column, so no horizontal interpolation
            // is needed, only a per-column decode.
            if (zone.step == 1)
            {
                if (zone.nsx != width || zone.nsz != width) return false;
                var surfH = new float[bw * bw];
                for (int i = 0; i < surfH.Length; i++) surfH[i] = float.NaN;
                // Static scratch buffers are reused between calls and only grown. The band is
                // copied into an exactly sized array at the end, so the scratch can be overwritten
                // afterwards.
                if (_colVScratch == null || _colVScratch.Length < bh) _colVScratch = new sbyte[bh];
                if (_sparseScratch == null || _sparseScratch.Length < width * bh * width) _sparseScratch = new sbyte[width * bh * width];
                sbyte[] colV = _colVScratch;
                sbyte[] sparse = _sparseScratch;
                var colStart = new int[width * width];
                var colLen = new int[width * width];
                var colOff = new int[width * width];
                // In crossing mode each column lists its sign-change heights in colCross;
                // colNCross holds the count in its low 7 bits and a solid-at-base flag in bit 7.
                bool hasCross = zone.colCross != null;
                int[] crossStart = null;
                if (hasCross)
                {
                    // Prefix sums give each column's first crossing. For example, counts 2, 0, 3
                    // give starts 0, 2, 2, 5.
                    crossStart = new int[zone.nsx * zone.nsz + 1];
                    for (int i = 0; i < zone.nsx * zone.nsz; i++)
                        crossStart[i + 1] = crossStart[i] + (zone.colNCross[i] & 127);
                }
                int bandLen = 0;
                for (int x = 0; x < width; x++)
                {
                    for (int z = 0; z < width; z++)
                    {
                        // Column index into the bake's own grid; at step 1 nsz equals width, so it
                        // also matches the x,z loop.
                        int col = x * zone.nsz + z;
                        float top = float.NaN;
                        if (hasCross)
                        {
                            int nCross = zone.colNCross[col] & 127;
                            int first = crossStart[col];
                            float slope = zone.crossSlope;
                            bool solidAtBase = (zone.colNCross[col] & 128) != 0;
                            int next = 0;
                            for (int y = 0; y < bh; y++)
                            {
                                // Maps the requested row to a row of the baked extent. For
                                // example, extLo 10 and zone.extLo 4 put y 0 at baked row 6. Rows
                                // below the bake become solid (-127) and rows above it become air
                                // (127).
                                int by = extLo + y - zone.extLo;
                                sbyte v;
                                if (by < 0) v = -127;
                                else if (by >= zone.bh) v = 127;
                                else if (nCross == 0) v = solidAtBase ? (sbyte)(-127) : (sbyte)127;
                                else
                                {
                                    while (next < nCross && zone.colCross[first + next] <= by) next++;
                                    float dist = 1e9f;
                                    if (next < nCross)
                                    {
                                        float up = zone.colCross[first + next] - by;
                                        if (up < dist) dist = up;
                                    }
                                    if (next > 0)
                                    {
                                        float down = by - zone.colCross[first + next - 1];
                                        if (down < dist) dist = down;
                                    }
                                    // Each crossing flips the sign, so the voxel is solid when the
                                    // base flag and the parity of the crossings passed differ.
                                    bool solid = solidAtBase ^ ((next & 1) != 0);
                                    // The distance to the nearest crossing is scaled by crossSlope
                                    // and clamped to 127. For example, with one crossing at 10.4
                                    // and a solid base, row 10 gives up 0.4, so (int)(50.8 + 0.5)
                                    // = 51 and the value is -51. Row 11 gives down 0.6 and parity
                                    // 1, so the value is +76.
                                    int mag = (int)(dist * slope + 0.5f);
                                    if (mag > 127) mag = 127;
                                    v = (sbyte)(solid ? -mag : mag);
                                }
                                colV[y] = v;
                                // Rows run upward, so top ends as the world height of the highest
                                // negative (solid) row, or NaN when the column has none.
                                if (v < 0) top = (extLo + y) * s;
                            }
                        }
                        else
                        {
                            int yLo = zone.colYLo[col];
                            int yLen = zone.colYLen[col];
                            int off = zone.colOff[col];
                            sbyte below = zone.colBelow[col];
                            sbyte above = zone.colAbove[col];
                            for (int y = 0; y < bh; y++)
                            {
                                int by = extLo + y - zone.extLo;
                                sbyte v;
                                if (by < 0) v = -127;
                                else if (by >= zone.bh) v = 127;
                                else v = ToSDFByte((by < yLo ? below : by < yLo + yLen ? zone.samples[off + (by - yLo)] : above) * (32f * s / 127f), s);
                                colV[y] = v;
                                if (v < 0) top = (extLo + y) * s;
                            }
                        }
                        // Only inner columns get a height; the overlap ring keeps the NaN it was
                        // initialised with.
                        surfH[(x + overlap) * bw + (z + overlap)] = top;

                        int cell = x * width + z;
                        int lo = -1, hi = -1;
                        for (int y = 0; y < bh; y++)
                        {
                            sbyte v = colV[y];
                            // A row counts as uniform when it equals its default, fully solid
                            // below voxelFloorY and fully air at or above it. Only the span from
                            // the first to the last non-uniform row is kept.
                            bool uniform = extLo + y < voxelFloorY ? v == -127 : v == 127;
                            if (!uniform)
                            {
                                if (lo < 0) lo = y;
                                hi = y;
                            }
                        }
                        // colOff is set for every cell, including empty ones, so offsets stay
                        // monotonic. An empty column is marked with start -1 and length 0.
                        colOff[cell] = bandLen;
                        if (lo < 0)
                        {
                            colStart[cell] = -1;
                            colLen[cell] = 0;
                        }
                        else
                        {
                            colStart[cell] = lo;
                            int n = hi - lo + 1;
                            colLen[cell] = n;
                            Array.Copy(colV, lo, sparse, bandLen, n);
                            bandLen += n;
                        }
                    }
                }
                var band = new sbyte[bandLen];
                Array.Copy(sparse, 0, band, 0, bandLen);
                // The band and the surface heights are published under the zone key, as a "ox,oz"
                // string for the field and a tuple for heights.
                PutSdf($"{ox},{oz}", new ZoneField { extLo = extLo, bh = bh, width = width, colStart = colStart, colLen = colLen, colOff = colOff, band = band });
                PutSurfH((ox, oz), (bw, extLo, s, surfH));
                return true;
            }

            // Crossing bakes are decoded only at step 1; any other step returns false so the
            // caller can fall back.
            if (zone.colCross != null)
            {
                Log.LogWarning($"[ProceduralTerrain] v6 crossings bake at step>1 not supported yet ({ox},{oz}) — rebake at bakeStep=1.");
                return false;
            }

            int step = zone.step;
            int nsx = zone.nsx;
            int nsy = zone.nsy;
            int nsz = zone.nsz;
            // A baked byte of 127 stands for 32 * s world units, the same range that
            // StageBakeEntry passes to ToSDFByte when staging.
            float byteToWorld = 32f * s / 127f;
            int coarseLen = nsx * nsy * nsz;
            if (_rehydrateScratch == null || _rehydrateScratch.Length < coarseLen) _rehydrateScratch = new sbyte[coarseLen];
            sbyte[] coarse = _rehydrateScratch;
            // First expands the stored bands into a dense coarse grid laid out (cx * nsy + cy) *
            // nsz + cz. Rows below a column's band take colBelow, rows above it take colAbove, and
            // band rows come from samples.
            for (int cx = 0; cx < nsx; cx++)
            {
                for (int cz = 0; cz < nsz; cz++)
                {
                    int col = cx * nsz + cz;
                    int yLo = zone.colYLo[col];
                    int yLen = zone.colYLen[col];
                    int off = zone.colOff[col];
                    sbyte below = zone.colBelow[col];
                    sbyte above = zone.colAbove[col];
                    for (int cy = 0; cy < nsy; cy++)
                        coarse[(cx * nsy + cy) * nsz + cz] = cy < yLo ? below : cy < yLo + yLen ? zone.samples[off + (cy - yLo)] : above;
                }
            }

            // Pass X: interpolate the coarse grid along X.
            long tRaw = Stopwatch.GetTimestamp();
            int tmpXLen = bw * nsy * nsz;
            int tmpXZLen = bw * nsy * bw;
            if (_crTemp1.Length < tmpXLen) _crTemp1 = new float[tmpXLen];
            if (_crTemp2.Length < tmpXZLen) _crTemp2 = new float[tmpXZLen];
            float[] tmpX = _crTemp1;
            float[] tmpXZ = _crTemp2;
            // Only full-resolution columns that can influence the inner area are computed: one
            // coarse step beyond it for trilinear taps and two for four-tap interpolation. For
            // example, bw 96, overlap 16 and step 4 give reach 8 and the range 8 to 88.
            int reach = (_bakeTrilinear ? 1 : 2) * step;
            int rangeLo = Math.Max(0, overlap - reach);
            int rangeHi = Math.Min(bw, bw - overlap + reach);
            for (int y = 0; y < nsy; y++)
            {
                for (int z = 0; z < nsz; z++)
                {
                    for (int x = rangeLo; x < rangeHi; x++)
                    {
                        // Converts a full-resolution x to a coarse cell and a fraction, shifted by
                        // the bake's cOrigin and clamped so four taps exist. For example, x 13 at
                        // step 4 gives cell 3 and frac 0.25; with cOrigin 2 the taps are 0, 1, 2
                        // and 3.
                        float u = (float)x / step;
                        int cell = (int)u;
                        float frac = u - cell;
                        int c = cell - zone.cOrigin;
                        if (c < 0) c = 0;
                        else if (c > nsx - 2) c = nsx - 2;
                        int c0 = Math.Max(c - 1, 0);
                        int c1 = c;
                        int c2 = Math.Min(c + 1, nsx - 1);
                        int c3 = Math.Min(c + 2, nsx - 1);
                        tmpX[(x * nsy + y) * nsz + z] = InterpTap(
                            coarse[(c0 * nsy + y) * nsz + z], coarse[(c1 * nsy + y) * nsz + z],
                            coarse[(c2 * nsy + y) * nsz + z], coarse[(c3 * nsy + y) * nsz + z], frac);
                    }
                }
            }

            // Pass Z: interpolate the X-pass result along Z.
            long tPassX = Stopwatch.GetTimestamp();
            // Same mapping along Z. The result tmpXZ is full resolution in X and Z but still
            // coarse in Y, laid out (x * nsy + y) * bw + z.
            for (int x = rangeLo; x < rangeHi; x++)
            {
                for (int y = 0; y < nsy; y++)
                {
                    for (int z = rangeLo; z < rangeHi; z++)
                    {
                        float u = (float)z / step;
                        int cell = (int)u;
                        float frac = u - cell;
                        int c = cell - zone.cOrigin;
                        if (c < 0) c = 0;
                        else if (c > nsz - 2) c = nsz - 2;
                        int c0 = Math.Max(c - 1, 0);
                        int c1 = c;
                        int c2 = Math.Min(c + 1, nsz - 1);
                        int c3 = Math.Min(c + 2, nsz - 1);
                        int rowBase = (x * nsy + y) * nsz;
                        tmpXZ[(x * nsy + y) * bw + z] = InterpTap(tmpX[rowBase + c0], tmpX[rowBase + c1], tmpX[rowBase + c2], tmpX[rowBase + c3], frac);
                    }
                }
            }

            // Y reconstruction and band encoding per column.
            long tPassZ = Stopwatch.GetTimestamp();
            var surfTop = new float[bw * bw];
            if (_colFloatScratch == null || _colFloatScratch.Length < bh) _colFloatScratch = new float[bh];
            if (_sparseScratch == null || _sparseScratch.Length < width * bh * width) _sparseScratch = new sbyte[width * bh * width];
            if (_colVScratch == null || _colVScratch.Length < bh) _colVScratch = new sbyte[bh];
            float[] colF = _colFloatScratch;
            sbyte[] bandBuf = _sparseScratch;
            sbyte[] colBytes = _colVScratch;
            var crossVal = new sbyte[bh];
            var crossSet = new bool[bh];
            var starts = new int[width * width];
            var lens = new int[width * width];
            var offs = new int[width * width];
            int used = 0;
            long yinterpTicks = 0L;
            long encodeTicks = 0L;
            for (int x = rangeLo; x < rangeHi; x++)
            {
                for (int z = rangeLo; z < rangeHi; z++)
                {
                    long tCol = Stopwatch.GetTimestamp();
                    // Finds the coarse rows near the surface: values under BakeSAT in magnitude,
                    // or a sign change from the row below. The range is widened by two rows on
                    // each side so that four-tap interpolation there reads only near-surface rows.
                    int row = x * nsy;
                    int bandLo = int.MaxValue;
                    int bandHi = int.MinValue;
                    float prev = tmpXZ[row * bw + z];
                    for (int y = 0; y < nsy; y++)
                    {
                        float cur = tmpXZ[(row + y) * bw + z];
                        if (Math.Abs(cur) < BakeSAT || y > 0 && (cur < 0f) != (prev < 0f))
                        {
                            if (y < bandLo) bandLo = y;
                            if (y > bandHi) bandHi = y;
                        }
                        prev = cur;
                    }
                    if (bandLo != int.MaxValue)
                    {
                        bandLo -= 2;
                        bandHi += 2;
                    }
                    float colTop = float.NaN;
                    for (int y = 0; y < bh; y++)
                    {
                        int by = extLo + y - zone.extLo;
                        float val;
                        if (by < 0) val = -127f;
                        else if (by >= zone.bh) val = 127f;
                        else
                        {
                            // Inside the widened band the row is interpolated from four coarse
                            // rows. Outside it the nearest coarse row is used as is, which avoids
                            // the four-tap cost where the field is far from the surface.
                            float fy = (float)by / step;
                            int cy = Math.Min((int)fy, nsy - 2);
                            if (cy < 0) cy = 0;
                            if (cy >= bandLo && cy <= bandHi)
                            {
                                float frac = fy - cy;
                                int y0 = Math.Max(cy - 1, 0);
                                int y1 = cy;
                                int y2 = Math.Min(cy + 1, nsy - 1);
                                int y3 = Math.Min(cy + 2, nsy - 1);
                                val = InterpTap(tmpXZ[(row + y0) * bw + z], tmpXZ[(row + y1) * bw + z], tmpXZ[(row + y2) * bw + z], tmpXZ[(row + y3) * bw + z], frac);
                            }
                            else
                            {
                                val = tmpXZ[(row + Math.Min((int)(fy + 0.5f), nsy - 1)) * bw + z];
                            }
                        }
                        // The value is converted from byte units to world units before the surface
                        // search and the encoding.
                        float world = val * byteToWorld;
                        colF[y] = world;
                        if (world < 0f) colTop = (extLo + y) * s;
                    }
                    // surfTop is indexed by absolute x and z, not shifted by overlap, and covers
                    // only the computed range.
                    surfTop[x * bw + z] = colTop;
                    yinterpTicks += Stopwatch.GetTimestamp() - tCol;

                    // The band itself is encoded only for inner columns, even though overlap
                    // columns were reconstructed to find their surface height.
                    if (x >= overlap && x < overlap + width && z >= overlap && z < overlap + width)
                    {
                        long tEnc = Stopwatch.GetTimestamp();
                        int cell = (x - overlap) * width + (z - overlap);
                        Array.Clear(crossSet, 0, bh);
                        // Scans downward comparing each row with the one above it. Where the sign
                        // changes, the two bracketing rows are given exact byte distances to the
                        // interpolated zero, at 127 per voxel.
                        float above = colF[bh - 1];
                        for (int y = bh - 2; y >= 0; y--)
                        {
                            float here = colF[y];
                            bool entering = above > 0f && here <= 0f;
                            bool leaving = above <= 0f && here > 0f;
                            if (entering | leaving)
                            {
                                float diff = above - here;
                                // t is the fraction of a row from here up to the zero. For
                                // example, here -0.25 and above 0.75 give t 0.25, so the values
                                // are lower -32 and upper 95 when entering solid.
                                float t = Mathf.Clamp01(diff != 0f ? -here / diff : 0.5f);
                                sbyte lower, upper;
                                if (entering)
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
                                crossVal[y + 1] = upper;
                                crossSet[y + 1] = true;
                            }
                            above = here;
                        }
                        int lo = -1, hi = -1;
                        for (int y = 0; y < bh; y++)
                        {
                            // Rows set by a crossing keep their exact values; other rows are
                            // quantised by ToSDFByte. The band trimming then works as in the step
                            // 1 path.
                            sbyte v = crossSet[y] ? crossVal[y] : ToSDFByte(colF[y], s);
                            colBytes[y] = v;
                            bool uniform = extLo + y < voxelFloorY ? v == -127 : v == 127;
                            if (!uniform)
                            {
                                if (lo < 0) lo = y;
                                hi = y;
                            }
                        }
                        offs[cell] = used;
                        if (lo < 0)
                        {
                            starts[cell] = -1;
                            lens[cell] = 0;
                        }
                        else
                        {
                            starts[cell] = lo;
                            int n = hi - lo + 1;
                            lens[cell] = n;
                            Array.Copy(colBytes, lo, bandBuf, used, n);
                            used += n;
                        }
                        encodeTicks += Stopwatch.GetTimestamp() - tEnc;
                    }
                }
            }

            long tFinal = Stopwatch.GetTimestamp();
            // The shared band buffer is copied into an exactly sized array before publishing, as
            // in the step 1 path.
            var bandOut = new sbyte[used];
            Array.Copy(bandBuf, 0, bandOut, 0, used);
            PutSdf($"{ox},{oz}", new ZoneField { extLo = extLo, bh = bh, width = width, colStart = starts, colLen = lens, colOff = offs, band = bandOut });
            PutSurfH((ox, oz), (bw, extLo, s, surfTop));
            long tEnd = Stopwatch.GetTimestamp();
            double yinterpMs = yinterpTicks * 1000d / Stopwatch.Frequency;
            double encodeMs = encodeTicks * 1000d / Stopwatch.Frequency;
            Log.LogDebug($"[PT-serve] ({ox},{oz}) decode={MsBetween(tStart, tDecoded):F1} raw={MsBetween(tDecoded, tRaw):F1} passX={MsBetween(tRaw, tPassX):F1} passZ={MsBetween(tPassX, tPassZ):F1} yrecon={MsBetween(tPassZ, tFinal):F1}[yinterp={yinterpMs:F1} encode={encodeMs:F1}] finalize={MsBetween(tFinal, tEnd):F1} total={MsBetween(tStart, tEnd):F1}ms");
            return true;
        }

        /// <summary>
        /// Compresses a generated zone buffer into a BakeZone (column bands, or surface crossings
        /// when enabled) and captures it, appends it to the write stream, or queues it as pending.
        /// </summary>
        private static void StageBakeEntry(int ox, int oz, int bw, int bh, int extLo, float s, float[] buf)
        {
            // At step 1 only the inner columns are baked, starting at overlap. Otherwise coarse
            // cells covering the inner area plus two cells on each side are kept. For example, bw
            // 96, overlap 16 and step 4 give 24 coarse cells, inner cells 4 to 19, and kept cells
            // 2 to 21, so nsx is 20 and cOrigin is 2.
            int step = _bakeStep;
            int overlap = _overlap;
            bool full = step == 1;
            int inner = bw - 2 * overlap;
            int origin, cOrigin, nsx, nsz;
            if (full)
            {
                origin = overlap;
                cOrigin = 0;
                nsx = nsz = inner;
            }
            else
            {
                int coarseCount = (bw + step - 1) / step;
                int firstCell = overlap / step;
                int lastCell = (overlap + inner - 1) / step;
                int lo = Math.Max(0, firstCell - 2);
                int hi = Math.Min(coarseCount, lastCell + 1 + 2);
                origin = 0;
                cOrigin = lo;
                nsx = nsz = hi - lo;
            }
            // Vertical samples are taken every step rows, rounded up, so the top is covered;
            // sample positions past the edge are clamped to bh - 1.
            int nsy = (bh + step - 1) / step;
            int cols = nsx * nsz;
            var colYLo = new int[cols];
            var colYLen = new int[cols];
            var colOff = new int[cols];
            var colBelow = new sbyte[cols];
            var colAbove = new sbyte[cols];
            var col = new sbyte[nsy];
            var samples = new List<sbyte>(cols * 4);
            bool crossings = _bakeCrossings;
            List<float> cross = crossings ? new List<float>(cols * 2) : null;
            byte[] nCross = crossings ? new byte[cols] : null;
            for (int cx = 0; cx < nsx; cx++)
            {
                for (int cz = 0; cz < nsz; cz++)
                {
                    // Source buffer layout is (px * bh + py) * bw + pz. Coarse positions past the
                    // last column read the last column.
                    int px = full ? origin + cx : Math.Min((cOrigin + cx) * step, bw - 1);
                    int pz = full ? origin + cz : Math.Min((cOrigin + cz) * step, bw - 1);
                    for (int cy = 0; cy < nsy; cy++)
                    {
                        int py = Math.Min(cy * step, bh - 1);
                        col[cy] = ToSDFByte(buf[(px * bh + py) * bw + pz], 32f * s);
                    }
                    int idx = cx * nsz + cz;
                    if (crossings)
                    {
                        int count = 0;
                        // Records each sign change between consecutive coarse rows as a fractional
                        // coarse height. For example, below -1 and here 3 at cy 5 give frac 0.25
                        // and the position 4.25. At most 127 crossings are kept so the count fits
                        // in 7 bits.
                        for (int cy = 1; cy < nsy && count < 127; cy++)
                        {
                            float below = buf[(px * bh + Math.Min((cy - 1) * step, bh - 1)) * bw + pz];
                            float here = buf[(px * bh + Math.Min(cy * step, bh - 1)) * bw + pz];
                            if ((below < 0f) != (here < 0f))
                            {
                                float frac = below != here ? below / (below - here) : 0.5f;
                                cross.Add(cy - 1 + frac);
                                count++;
                            }
                        }
                        // Bit 7 marks a negative sample at the bottom row, which the decoder uses
                        // as the starting sign for parity.
                        nCross[idx] = (byte)(count | (buf[px * bh * bw + pz] < 0f ? 128 : 0));
                    }
                    else
                    {
                        int bandLo = int.MaxValue;
                        int bandHi = int.MinValue;
                        for (int cy = 0; cy < nsy; cy++)
                        {
                            sbyte v = col[cy];
                            // In band mode only the rows from the first to the last near-surface
                            // or sign-changing sample are stored. colBelow and colAbove hold the
                            // first and last samples to stand in for the rows outside the band.
                            if (Math.Abs((int)v) < BakeSAT || cy > 0 && (v < 0) != (col[cy - 1] < 0))
                            {
                                if (cy < bandLo) bandLo = cy;
                                if (cy > bandHi) bandHi = cy;
                            }
                        }
                        colOff[idx] = samples.Count;
                        colBelow[idx] = col[0];
                        colAbove[idx] = col[nsy - 1];
                        // A column with no band gets length 0. On decode every row then takes
                        // colAbove, the top sample, which shares the column's single sign.
                        if (bandLo == int.MaxValue)
                        {
                            colYLo[idx] = 0;
                            colYLen[idx] = 0;
                        }
                        else
                        {
                            colYLo[idx] = bandLo;
                            colYLen[idx] = bandHi - bandLo + 1;
                            for (int cy = bandLo; cy <= bandHi; cy++) samples.Add(col[cy]);
                        }
                    }
                }
            }
            var zone = new BakeZone
            {
                extLo = extLo,
                bh = bh,
                bw = bw,
                step = step,
                nsx = nsx,
                nsy = nsy,
                nsz = nsz,
                cOrigin = cOrigin,
                colYLo = colYLo,
                colYLen = colYLen,
                colOff = colOff,
                colBelow = colBelow,
                colAbove = colAbove,
                samples = samples.ToArray(),
                colCross = crossings ? cross.ToArray() : null,
                colNCross = nCross,
                crossSlope = 127f
            };
            // While RollingCarveBlock is capturing, the zone is handed back through _rollCaptured
            // and nothing is written or queued.
            if (_rollCapturing)
            {
                _rollCaptured = zone;
                return;
            }
            // Worker threads serialise and append straight to the open write stream, recording
            // offset and length under the stream lock. The main thread, or any thread when no
            // stream is open, queues the zone in _bakePending instead.
            if (_bakeWriteStream != null && Thread.CurrentThread.ManagedThreadId != _mainThreadId)
            {
                byte[] block = SerializeZoneBlock(ox, oz, zone);
                lock (_bakeStreamLock)
                {
                    long off = _bakeWriteStream.Position;
                    _bakeWriteStream.Write(block, 0, block.Length);
                    _bakeWriteIndex.Add((ox, oz, off, block.Length));
                }
            }
            else
            {
                _bakePending[(ox, oz)] = zone;
            }
        }

        /// <summary>
        /// Opens the bake file for this seed/config for appending, or creates a new one with an
        /// empty index footer. Returns false when no world generator is available yet.
        /// </summary>
        internal static bool RollingBakeOpen()
        {
            // The seed and config hash both come from the world generator, and together they
            // select the bake file path.
            if (WorldGenerator.instance == null) return false;
            if (!_scale.HasValue || _scale.Value <= 0f) _scale = ActiveScale();
            int seed = WorldSeed();
            uint cfgHash = ComputeCfgHash();
            string path = BakeFilePath(seed, cfgHash);
            lock (_bakeStreamLock)
            {
                if (File.Exists(path))
                {
                    EnsureBakeLoaded();
                    try { _bakeStream?.Dispose(); } catch { }
                    // Opens for read and write while letting others read. The last 8 bytes of the
                    // file hold the offset where zone data ends and the index footer begins; new
                    // blocks are written there.
                    _bakeStream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1048576);
                    _bakeStream.Seek(-8L, SeekOrigin.End);
                    _rollZoneDataEnd = new BinaryReader(_bakeStream, Encoding.UTF8, true).ReadInt64();
                    _rollIndex = new List<(int, int, long, int)>(_bakeIndex?.Count ?? 0);
                    if (_bakeIndex != null)
                    {
                        foreach (var kv in _bakeIndex)
                            _rollIndex.Add((kv.Key.Item1, kv.Key.Item2, kv.Value.Item1, kv.Value.Item2));
                    }
                    // Crossing mode follows the existing file's version, so appended zones use the
                    // same encoding as the zones already stored.
                    _bakeCrossings = _bakeFileV6;
                    Log.LogInfo($"[PT-rolling] opened existing bake ({_rollIndex.Count} zones, v{(_bakeFileV6 ? 6 : 5)}) for append → {path}");
                }
                else
                {
                    // A new file gets a header of magic (4 bytes), version (2), seed (8), config
                    // hash (4) and zone count (4), so the count sits at byte 18. A footer with an
                    // empty index follows at once.
                    Directory.CreateDirectory(PTConfigDir);
                    _bakeStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1048576);
                    var w = new BinaryWriter(_bakeStream, Encoding.UTF8, true);
                    w.Write(1448040518u);
                    w.Write((ushort)(_bakeCrossings ? 6 : 5));
                    w.Write((ulong)(uint)seed);
                    w.Write(cfgHash);
                    w.Write(0u);
                    w.Flush();
                    _rollZoneDataEnd = _bakeStream.Position;
                    _rollIndex = new List<(int, int, long, int)>();
                    _bakeData = null;
                    _bakeIndex = new Dictionary<(int, int), (long, int)>();
                    _bakeFileStep = _bakeStep;
                    _bakeFileV6 = _bakeCrossings;
                    _bakeLoadAttempted = true;
                    RollingWriteIndexFooterLocked();
                    Log.LogInfo($"[PT-rolling] created new bake (v{(_bakeCrossings ? 6 : 5)}) → {path}");
                }
            }
            return true;
        }

        /// <summary>Zone keys currently persisted in the rolling bake file.</summary>
        internal static List<(int, int)> RollingPersistedKeys()
        {
            var keys = new List<(int, int)>();
            // Copies the keys under the lock so callers get a stable list while flushes may add to
            // the index.
            lock (_bakeStreamLock)
            {
                if (_rollIndex != null)
                {
                    foreach (var (ox, oz, _, _) in _rollIndex)
                        keys.Add((ox, oz));
                }
            }
            return keys;
        }

        /// <summary>
        /// Generates one zone at the bake's coarse settings and serializes it into a pooled block.
        /// </summary>
        internal static bool RollingCarveBlock(int ox, int oz, out byte[] blk, out int len)
        {
            blk = null;
            len = 0;
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null) return false;
            float scale = ActiveScale();
            // The coarse overrides and the capture flag make Carve stage this zone into
            // _rollCaptured instead of the stream. The finally block resets them even when Carve
            // throws.
            _coarseOverrideXZ = _bakeCoarseXZ;
            _coarseOverrideY = _bakeCoarseY;
            _rollCapturing = true;
            _rollCaptured = null;
            try
            {
                var (yLo, yHi) = ComputeYBoundsPublic(ox, oz, 64, scale, gen);
                Carve(null, ox, oz, 64, yLo, yHi, 0f, null, int.MinValue);
            }
            finally
            {
                _rollCapturing = false;
                _coarseOverrideXZ = 0;
                _coarseOverrideY = 0;
            }
            BakeZone zone = _rollCaptured;
            _rollCaptured = null;
            // Returns false when Carve staged nothing. Otherwise the block is rented from
            // ArrayPool and must reach RollingBakeFlush, which returns it to the pool.
            if (zone == null) return false;
            blk = SerializeZoneBlockPooled(ox, oz, zone, out len);
            return true;
        }

        /// <summary>
        /// Appends the given zone blocks after the existing zone data, rewrites the index footer
        /// and returns the pooled buffers. Returns the number of blocks handed in.
        /// </summary>
        internal static int RollingBakeFlush(List<(int ox, int oz, byte[] blk, int len)> blocks)
        {
            if (blocks == null || blocks.Count == 0) return 0;
            try
            {
                lock (_bakeStreamLock)
                {
                    if (_bakeStream == null || _rollIndex == null) return 0;
                    // Writing starts at the end of the zone data, over the old footer, which is
                    // rewritten after the new blocks.
                    _bakeStream.Seek(_rollZoneDataEnd, SeekOrigin.Begin);
                    var w = new BinaryWriter(_bakeStream, Encoding.UTF8, true);
                    var added = new List<(int ox, int oz, long off, int len)>(blocks.Count);
                    foreach (var (ox, oz, blk, len) in blocks)
                    {
                        long off = _bakeStream.Position;
                        w.Write(blk, 0, len);
                        added.Add((ox, oz, off, len));
                        _rollIndex.Add((ox, oz, off, len));
                    }
                    _rollZoneDataEnd = _bakeStream.Position;
                    RollingWriteIndexFooterLocked();
                    // _bakeIndex is updated as well, so zones flushed here are found by lookups
                    // that use the loaded index.
                    if (_bakeIndex != null)
                    {
                        foreach (var (ox, oz, off, len) in added)
                            _bakeIndex[(ox, oz)] = (off, len);
                    }
                }
            }
            finally
            {
                // Every handed-in buffer goes back to the pool, even after an early return of 0 or
                // an exception, so callers must not touch the blocks afterwards.
                foreach (var entry in blocks)
                    ArrayPool<byte>.Shared.Return(entry.blk, false);
            }
            return blocks.Count;
        }

        /// <summary>
        /// Writes the index footer after the zone data, truncates the file there and updates the
        /// zone count in the header. Callers hold _bakeStreamLock.
        /// </summary>
        private static void RollingWriteIndexFooterLocked()
        {
            // The footer holds 20-byte entries (ox, oz, offset, length) followed by the 8-byte
            // zone data end. For example, 3 zones give a 68-byte footer.
            _bakeStream.Seek(_rollZoneDataEnd, SeekOrigin.Begin);
            var w = new BinaryWriter(_bakeStream, Encoding.UTF8, true);
            foreach (var (ox, oz, off, len) in _rollIndex)
            {
                w.Write(ox);
                w.Write(oz);
                w.Write(off);
                w.Write(len);
            }
            w.Write(_rollZoneDataEnd);
            w.Flush();
            // Truncating removes leftover bytes when the new footer ends before the old end of the
            // file.
            _bakeStream.SetLength(_bakeStream.Position);
            _bakeStream.Seek(18L, SeekOrigin.Begin);
            w.Write((uint)_rollIndex.Count);
            w.Flush();
        }

        internal static void RollingBakeClose()
        {
            // Exceptions while writing the final footer are swallowed. Clearing _rollIndex makes
            // later flushes return 0 and RollingPersistedKeys return an empty list. The stream
            // itself is left open.
            lock (_bakeStreamLock)
            {
                try
                {
                    if (_bakeStream != null && _rollIndex != null) RollingWriteIndexFooterLocked();
                }
                catch { }
                _rollIndex = null;
            }
        }

        /// <summary>Reads the header and the index footer of a bake stream.</summary>
        private static Dictionary<(int, int), (long, int)> ReadStreamedIndex(Stream fs, out long indexOff, out ushort ver)
        {
            var reader = new BinaryReader(fs, Encoding.UTF8, true);
            fs.Seek(0L, SeekOrigin.Begin);
            // Throws InvalidDataException when the magic does not match. The zone count comes from
            // the header at byte 18, and the index offset from the file's last 8 bytes.
            if (reader.ReadUInt32() != 1448040518u) throw new InvalidDataException("bad magic");
            ver = reader.ReadUInt16();
            reader.ReadUInt64(); // seed
            reader.ReadUInt32(); // config hash
            int count = (int)reader.ReadUInt32();
            fs.Seek(-8L, SeekOrigin.End);
            indexOff = reader.ReadInt64();
            var index = new Dictionary<(int, int), (long, int)>(Math.Max(0, count));
            fs.Seek(indexOff, SeekOrigin.Begin);
            // A key listed twice keeps its last entry, since each entry overwrites the one before.
            for (int i = 0; i < count; i++)
            {
                int ox = reader.ReadInt32();
                int oz = reader.ReadInt32();
                long off = reader.ReadInt64();
                int len = reader.ReadInt32();
                index[(ox, oz)] = (off, len);
            }
            return index;
        }
    }
}
