/*
 * Converts terrain signed-distance data between a compact per-zone bake form and the sparse
 * per-column field used when a zone is served. StageBakeEntry samples a zone's float SDF buffer.
 * It samples at full resolution when the bake step is 1, or on a coarse grid padded by two cells
 * otherwise. Each column is stored either as a near-surface band of bytes with below/above fill
 * values, or as a list of sign-crossing heights. PopulateSparseFromBake looks an entry up by zone
 * origin and rebuilds each column: directly at step 1, or by separable X, Z then Y interpolation
 * otherwise. It then stores a trimmed ZoneField in _sdfCache and a surface-height grid in
 * _surfHCache. Both sides rely on the same zone width, overlap and 32*s byte range.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Rebuild the sparse serving field and the surface-height grid of one zone from its bake entry.
        static bool PopulateSparseFromBake(int ox, int oz, int bw, int bh, int extLo, float s, int voxelFloorY, int overlap)
        {
            // Timestamps taken along the way feed only the debug timing line at the end of the
            // step>1 path.
            long tStart = Stopwatch.GetTimestamp();
            BakeZone bz;
            // A missing bake entry returns false and leaves both caches untouched.
            if (!TryGetBakeZone(ox, oz, out bz)) return false;
            long tDecoded = Stopwatch.GetTimestamp();
            // Entries baked with a different zone width cannot be indexed with this zone's layout
            // and are rejected. inner is the width without the overlap skirt on each side.
            if (bz.bw != bw) return false;
            int inner = bw - 2 * overlap;

            if (bz.step == 1)
            {
                // The step-1 grid must cover exactly the inner columns, matching how
                // StageBakeEntry lays out exact entries.
                if (bz.nsx != inner || bz.nsz != inner) return false;
                var surfH = new float[bw * bw];
                // NaN marks columns with no solid voxel. The overlap border is never written on
                // this path and stays NaN.
                for (int i = 0; i < surfH.Length; i++) surfH[i] = float.NaN;
                // These scratch arrays are static and reused across calls, grown only when too
                // small, so results are copied out of them before caching.
                if (_colVScratch == null || _colVScratch.Length < bh) _colVScratch = new sbyte[bh];
                if (_sparseScratch == null || _sparseScratch.Length < inner * bh * inner) _sparseScratch = new sbyte[inner * bh * inner];
                var col = _colVScratch;
                var packed = _sparseScratch;
                var colStart = new int[inner * inner];
                var colLen = new int[inner * inner];
                var colOff = new int[inner * inner];
                bool crossings = bz.colCross != null;
                int[] crossOff = null;
                if (crossings)
                {
                    // Prefix sum of per-column crossing counts, so crossOff[c] is where column c's
                    // crossings start in colCross. The low seven bits of colNCross hold the count;
                    // bit 128 is the solid-at-bottom flag.
                    crossOff = new int[bz.nsx * bz.nsz + 1];
                    for (int c = 0; c < bz.nsx * bz.nsz; c++) crossOff[c + 1] = crossOff[c] + (bz.colNCross[c] & 127);
                }
                int total = 0;
                for (int x = 0; x < inner; x++)
                {
                    for (int z = 0; z < inner; z++)
                    {
                        // Bake columns are indexed x-major with nsz per row, which equals inner
                        // here.
                        int ci = x * bz.nsz + z;
                        float top = float.NaN;
                        if (crossings)
                        {
                            int nCross = bz.colNCross[ci] & 127;
                            int first = crossOff[ci];
                            float slope = bz.crossSlope;
                            bool solidBelow = (bz.colNCross[ci] & 128) != 0;
                            // k counts crossings at or below the current row. Since by rises with
                            // y, k only moves forward and each column's crossings are scanned
                            // once.
                            int k = 0;
                            for (int y = 0; y < bh; y++)
                            {
                                // Rows below the bake's vertical range read as fully solid (-127)
                                // and rows above it as fully empty (127).
                                int by = extLo + y - bz.extLo;
                                sbyte v;
                                if (by < 0) v = -127;
                                else if (by >= bz.bh) v = 127;
                                else if (nCross == 0) v = solidBelow ? (sbyte)(-127) : (sbyte)127;
                                else
                                {
                                    while (k < nCross && bz.colCross[first + k] <= by) k++;
                                    // 1e9 is larger than any real row gap, so only a crossing that
                                    // exists on a side can set the distance.
                                    float dist = 1e9f;
                                    if (k < nCross)
                                    {
                                        float d = bz.colCross[first + k] - by;
                                        if (d < dist) dist = d;
                                    }
                                    if (k > 0)
                                    {
                                        float d = by - bz.colCross[first + k - 1];
                                        if (d < dist) dist = d;
                                    }
                                    // Each crossing passed flips solid/empty, starting from the
                                    // column's bottom state. Example with solidBelow set,
                                    // crossings at 3.4 and 7.2, slope 127: by=4 gives k=1,
                                    // dist=min(3.2,0.6)=0.6, inside false, mag=(int)76.7=76,
                                    // v=+76. by=2 gives k=0, dist 1.4, mag 178, which is clamped
                                    // to 127, so v=-127.
                                    bool inside = solidBelow ^ ((k & 1) != 0);
                                    int mag = (int)(dist * slope + 0.5f);
                                    if (mag > 127) mag = 127;
                                    v = (sbyte)(inside ? -mag : mag);
                                }
                                col[y] = v;
                                // Rows ascend, so top ends as the world height of the highest
                                // solid row (row index times voxel size s).
                                if (v < 0) top = (extLo + y) * s;
                            }
                        }
                        else
                        {
                            // Band encoding: rows before yLo use the below fill, rows in [yLo,
                            // yLo+yLen) come from samples at off, and rows after use the above
                            // fill.
                            int yLo = bz.colYLo[ci];
                            int yLen = bz.colYLen[ci];
                            int off = bz.colOff[ci];
                            sbyte below = bz.colBelow[ci];
                            sbyte above = bz.colAbove[ci];
                            for (int y = 0; y < bh; y++)
                            {
                                int by = extLo + y - bz.extLo;
                                sbyte v;
                                if (by < 0) v = -127;
                                else if (by >= bz.bh) v = 127;
                                else v = by < yLo ? below : by < yLo + yLen ? bz.samples[off + (by - yLo)] : above;
                                col[y] = v;
                                if (v < 0) top = (extLo + y) * s;
                            }
                        }
                        // surfH is bw by bw, so inner column (x,z) lands offset by overlap in both
                        // directions.
                        surfH[(x + overlap) * bw + (z + overlap)] = top;
                        int cell = x * inner + z;
                        int lo = -1, hi = -1;
                        // Trim the column to the span of rows that differ from their default:
                        // fully solid below voxelFloorY and fully empty at or above it. Rows
                        // outside [lo,hi] are not stored and are implied by that rule.
                        for (int y = 0; y < bh; y++)
                        {
                            int wy = extLo + y;
                            sbyte v = col[y];
                            if (!(wy < voxelFloorY ? v == -127 : v == 127))
                            {
                                if (lo < 0) lo = y;
                                hi = y;
                            }
                        }
                        // colOff is recorded even for empty columns, so offsets never decrease
                        // from cell to cell.
                        colOff[cell] = total;
                        if (lo < 0)
                        {
                            // colStart -1 with length 0 marks a column that is entirely at its
                            // default values.
                            colStart[cell] = -1;
                            colLen[cell] = 0;
                        }
                        else
                        {
                            colStart[cell] = lo;
                            int len = hi - lo + 1;
                            colLen[cell] = len;
                            Array.Copy(col, lo, packed, total, len);
                            total += len;
                        }
                    }
                }
                // Copy out only the used prefix, because packed is shared scratch that the next
                // call overwrites.
                var band = new sbyte[total];
                Array.Copy(packed, 0, band, 0, total);
                // The SDF cache is keyed by an "ox,oz" string and the surface cache by the (ox,
                // oz) tuple. Both writes replace any earlier entry for this zone.
                _sdfCache[string.Format("{0},{1}", ox, oz)] = new ZoneField { extLo = extLo, bh = bh, width = inner, colStart = colStart, colLen = colLen, colOff = colOff, band = band };
                lock (_surfHCache)
                {
                    _surfHCache[(ox, oz)] = (bw, extLo, s, surfH);
                }
                return true;
            }

            // Crossing positions are stored in coarse-sample units, which equal voxel rows only at
            // step 1, so such entries are refused at larger steps.
            if (bz.colCross != null)
            {
                Log.LogWarning(string.Format("[ProceduralTerrain] v6 crossings bake at step>1 not supported yet ({0},{1}) — rebake at bakeStep=1.", ox, oz));
                return false;
            }
            int step = bz.step;
            int nx = bz.nsx;
            int ny = bz.nsy;
            int nz = bz.nsz;
            // Converts a stored byte back to world distance: 127 maps to 32*s, the range
            // StageBakeEntry passes to ToSDFByte. For example, byte 64 with s=0.5 gives 64*16/127
            // ≈ 8.06.
            float scale = 32f * s / 127f;
            // The raw coarse grid is laid out as (x*ny + y)*nz + z and decoded from the same band
            // encoding as the step-1 path, in bake-local rows.
            int rawSize = nx * ny * nz;
            if (_rehydrateScratch == null || _rehydrateScratch.Length < rawSize) _rehydrateScratch = new sbyte[rawSize];
            var raw = _rehydrateScratch;
            for (int x = 0; x < nx; x++)
            {
                for (int z = 0; z < nz; z++)
                {
                    int ci = x * nz + z;
                    int yLo = bz.colYLo[ci];
                    int yLen = bz.colYLen[ci];
                    int off = bz.colOff[ci];
                    sbyte below = bz.colBelow[ci];
                    sbyte above = bz.colAbove[ci];
                    for (int y = 0; y < ny; y++)
                        raw[(x * ny + y) * nz + z] = y < yLo ? below : y < yLo + yLen ? bz.samples[off + (y - yLo)] : above;
                }
            }
            long tRaw = Stopwatch.GetTimestamp();

            // passX holds full-resolution X by coarse Y and Z. passZ holds full-resolution X and Z
            // by coarse Y. Y is resolved per column later.
            int sizeX = bw * ny * nz;
            int sizeZ = bw * ny * bw;
            if (_crTemp1.Length < sizeX) _crTemp1 = new float[sizeX];
            if (_crTemp2.Length < sizeZ) _crTemp2 = new float[sizeZ];
            var passX = _crTemp1;
            var passZ = _crTemp2;
            // Only voxel columns within margin of the inner area are interpolated. Example with
            // bw=48, overlap=8, step=4: margin 8 gives the range [0,48), while with _bakeTrilinear
            // margin 4 gives [4,44). Columns outside the range are not computed.
            int margin = (_bakeTrilinear ? 1 : 2) * step;
            int rangeLo = Math.Max(0, overlap - margin);
            int rangeHi = Math.Min(bw, bw - overlap + margin);

            // upsample along X
            for (int y = 0; y < ny; y++)
            {
                for (int z = 0; z < nz; z++)
                {
                    for (int x = rangeLo; x < rangeHi; x++)
                    {
                        // u = x/step picks the coarse cell and fraction t. c1 is that cell
                        // relative to the entry's cOrigin, clamped so c1+1 exists, and the
                        // neighbours c0, c2 and c3 clamp at the grid edges. Example with step=4,
                        // cOrigin=0, x=10: u=2.5, c1=2, taps 1..4, t=0.5.
                        float u = (float)x / (float)step;
                        int c = (int)u;
                        float t = u - c;
                        int c1 = c - bz.cOrigin;
                        if (c1 < 0) c1 = 0;
                        else if (c1 > nx - 2) c1 = nx - 2;
                        int c0 = Math.Max(c1 - 1, 0);
                        int c2 = Math.Min(c1 + 1, nx - 1);
                        int c3 = Math.Min(c1 + 2, nx - 1);
                        passX[(x * ny + y) * nz + z] = InterpTap(raw[(c0 * ny + y) * nz + z], raw[(c1 * ny + y) * nz + z], raw[(c2 * ny + y) * nz + z], raw[(c3 * ny + y) * nz + z], t);
                    }
                }
            }
            long tPassX = Stopwatch.GetTimestamp();

            // upsample along Z
            for (int x = rangeLo; x < rangeHi; x++)
            {
                for (int y = 0; y < ny; y++)
                {
                    for (int z = rangeLo; z < rangeHi; z++)
                    {
                        // The same tap selection is applied along Z, reading the X-pass row for
                        // this x and coarse y.
                        float u = (float)z / (float)step;
                        int c = (int)u;
                        float t = u - c;
                        int c1 = c - bz.cOrigin;
                        if (c1 < 0) c1 = 0;
                        else if (c1 > nz - 2) c1 = nz - 2;
                        int c0 = Math.Max(c1 - 1, 0);
                        int c2 = Math.Min(c1 + 1, nz - 1);
                        int c3 = Math.Min(c1 + 2, nz - 1);
                        int row = (x * ny + y) * nz;
                        passZ[(x * ny + y) * bw + z] = InterpTap(passX[row + c0], passX[row + c1], passX[row + c2], passX[row + c3], t);
                    }
                }
            }
            long tPassZ = Stopwatch.GetTimestamp();

            int width = bw - 2 * overlap;
            var surfGrid = new float[bw * bw];
            if (_colFloatScratch == null || _colFloatScratch.Length < bh) _colFloatScratch = new float[bh];
            if (_sparseScratch == null || _sparseScratch.Length < width * bh * width) _sparseScratch = new sbyte[width * bh * width];
            if (_colVScratch == null || _colVScratch.Length < bh) _colVScratch = new sbyte[bh];
            var colF = _colFloatScratch;
            var packedBand = _sparseScratch;
            var colBytes = _colVScratch;
            var edge = new sbyte[bh];
            var pinned = new bool[bh];
            var starts = new int[width * width];
            var lens = new int[width * width];
            var offs = new int[width * width];
            int packedLen = 0;
            long yreconTicks = 0L;
            long encodeTicks = 0L;
            for (int x = rangeLo; x < rangeHi; x++)
            {
                for (int z = rangeLo; z < rangeHi; z++)
                {
                    long tCol = Stopwatch.GetTimestamp();
                    // rowBase indexes passZ rows for this x, so passZ[(rowBase+y)*bw+z] is coarse
                    // row y of column (x,z).
                    int rowBase = x * ny;
                    int bandLo = int.MaxValue;
                    int bandHi = int.MinValue;
                    // Find coarse rows near the surface: magnitude below BakeSAT, or a sign change
                    // from the row below. The band is then widened by two rows on each side so the
                    // four-tap window around the surface stays interpolated.
                    float prev = passZ[rowBase * bw + z];
                    for (int y = 0; y < ny; y++)
                    {
                        float cur = passZ[(rowBase + y) * bw + z];
                        if (Math.Abs(cur) < BakeSAT || (y > 0 && (cur < 0f) != (prev < 0f)))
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
                    float top = float.NaN;
                    for (int y = 0; y < bh; y++)
                    {
                        // by is the voxel row within the bake's vertical range. Outside it the
                        // column is solid below and empty above, as on the step-1 path.
                        int by = extLo + y - bz.extLo;
                        float val;
                        if (by < 0) val = -127f;
                        else if (by >= bz.bh) val = 127f;
                        else
                        {
                            float u = (float)by / (float)step;
                            int c1 = Math.Min((int)u, ny - 2);
                            if (c1 < 0) c1 = 0;
                            // Inside the surface band, rows get four-tap interpolation. Elsewhere
                            // the value is away from the surface and the nearest coarse row, found
                            // by rounding u, is used.
                            if (c1 >= bandLo && c1 <= bandHi)
                            {
                                float t = u - c1;
                                int c0 = Math.Max(c1 - 1, 0);
                                int c2 = Math.Min(c1 + 1, ny - 1);
                                int c3 = Math.Min(c1 + 2, ny - 1);
                                val = InterpTap(passZ[(rowBase + c0) * bw + z], passZ[(rowBase + c1) * bw + z], passZ[(rowBase + c2) * bw + z], passZ[(rowBase + c3) * bw + z], t);
                            }
                            else
                            {
                                val = passZ[(rowBase + Math.Min((int)(u + 0.5f), ny - 1)) * bw + z];
                            }
                        }
                        float dist = val * scale;
                        colF[y] = dist;
                        if (dist < 0f) top = (extLo + y) * s;
                    }
                    // Surface heights here cover the whole interpolated range, including overlap
                    // columns, unlike the step-1 path.
                    surfGrid[x * bw + z] = top;
                    yreconTicks += Stopwatch.GetTimestamp() - tCol;

                    // Only inner columns are encoded into the sparse field; overlap columns
                    // contribute surface heights only.
                    if (x >= overlap && x < overlap + width && z >= overlap && z < overlap + width)
                    {
                        long tEnc = Stopwatch.GetTimestamp();
                        int cell = (x - overlap) * width + (z - overlap);
                        // pinned is cleared per column, so edge bytes left over from earlier
                        // columns are ignored.
                        Array.Clear(pinned, 0, bh);
                        float above = colF[bh - 1];
                        // Walking down, each sign change between rows y and y+1 pins both bytes so
                        // that a linear blend of them crosses zero at the same fraction as the
                        // float values. Example: cur=-0.5 and above=1.5 give frac=0.25, lower=-32,
                        // upper=95, and -32 + 0.252*127 ≈ 0. When two crossings share a row, the
                        // lower crossing's value overwrites it.
                        for (int y = bh - 2; y >= 0; y--)
                        {
                            float cur = colF[y];
                            bool down = above > 0f && cur <= 0f;
                            bool up = above <= 0f && cur > 0f;
                            if (down | up)
                            {
                                float diff = above - cur;
                                // frac is the zero point's distance from row y toward y+1, clamped
                                // to [0,1]. Equal values fall back to halfway.
                                float frac = Mathf.Clamp01(diff != 0f ? -cur / diff : 0.5f);
                                sbyte lower, upper;
                                if (down)
                                {
                                    lower = (sbyte)Math.Round(-frac * 127f);
                                    upper = (sbyte)Math.Round((1f - frac) * 127f);
                                }
                                else
                                {
                                    lower = (sbyte)Math.Round(frac * 127f);
                                    upper = (sbyte)Math.Round(-(1f - frac) * 127f);
                                }
                                edge[y] = lower;
                                pinned[y] = true;
                                edge[y + 1] = upper;
                                pinned[y + 1] = true;
                            }
                            above = cur;
                        }
                        int lo = -1, hi = -1;
                        for (int y = 0; y < bh; y++)
                        {
                            // Unpinned rows are encoded from the world distance by ToSDFByte with
                            // s.
                            sbyte v = pinned[y] ? edge[y] : ToSDFByte(colF[y], s);
                            colBytes[y] = v;
                            // Same default-trim rule as the step-1 path.
                            if (!(extLo + y < voxelFloorY ? v == -127 : v == 127))
                            {
                                if (lo < 0) lo = y;
                                hi = y;
                            }
                        }
                        offs[cell] = packedLen;
                        if (lo < 0)
                        {
                            starts[cell] = -1;
                            lens[cell] = 0;
                        }
                        else
                        {
                            starts[cell] = lo;
                            int len = hi - lo + 1;
                            lens[cell] = len;
                            Array.Copy(colBytes, lo, packedBand, packedLen, len);
                            packedLen += len;
                        }
                        encodeTicks += Stopwatch.GetTimestamp() - tEnc;
                    }
                }
            }
            long tCols = Stopwatch.GetTimestamp();
            // Copy the used prefix out of shared scratch before caching.
            var finalBand = new sbyte[packedLen];
            Array.Copy(packedBand, 0, finalBand, 0, packedLen);
            string key = string.Format("{0},{1}", ox, oz);
            _sdfCache[key] = new ZoneField { extLo = extLo, bh = bh, width = width, colStart = starts, colLen = lens, colOff = offs, band = finalBand };
            lock (_surfHCache)
            {
                _surfHCache[(ox, oz)] = (bw, extLo, s, surfGrid);
            }
            long tEnd = Stopwatch.GetTimestamp();
            // Y reconstruction and encode times are per-column tick sums, converted to
            // milliseconds for the debug line.
            double yinterpMs = yreconTicks * 1000d / Stopwatch.Frequency;
            double encodeMs = encodeTicks * 1000d / Stopwatch.Frequency;
            Log.LogDebug(string.Format("[PT-serve] ({0},{1}) decode={2:F1} raw={3:F1} passX={4:F1} passZ={5:F1} yrecon={6:F1}[yinterp={7:F1} encode={8:F1}] finalize={9:F1} total={10:F1}ms",
                ox, oz, MsBetween(tStart, tDecoded), MsBetween(tDecoded, tRaw), MsBetween(tRaw, tPassX), MsBetween(tPassX, tPassZ), MsBetween(tPassZ, tCols), yinterpMs, encodeMs, MsBetween(tCols, tEnd), MsBetween(tStart, tEnd)));
            return true;
        }

        // Encode one zone's float SDF buffer as a bake entry; pool workers stream it while a pregen
        // writer is open, otherwise it is queued in _bakePending.
        static void StageBakeEntry(int ox, int oz, int bw, int bh, int extLo, float s, float[] buf)
        {
            // Step and overlap are read once, so the whole entry is built with a single consistent
            // step.
            int step = _bakeStep;
            int overlap = _overlap;
            bool exact = step == 1;
            int inner = bw - 2 * overlap;
            int first, origin, nsx, nsz;
            // Exact entries store one column per inner voxel column, starting at buffer offset
            // overlap.
            if (exact)
            {
                first = overlap;
                origin = 0;
                nsx = nsz = inner;
            }
            else
            {
                // Coarse entries cover the inner voxel range in cells, padded by two cells on each
                // side and clamped to the grid, so the reader's four-tap windows have real
                // neighbours. Example with bw=48, overlap=8, step=4: cells=12, innerLo=2,
                // innerHi=9, lo=0, hi=12, giving origin 0 and 12 cells per axis.
                int cells = (bw + step - 1) / step;
                int innerLo = overlap / step;
                int innerHi = (overlap + inner - 1) / step;
                int lo = Math.Max(0, innerLo - 2);
                int hi = Math.Min(cells, innerHi + 1 + 2);
                first = 0;
                origin = lo;
                nsx = nsz = hi - lo;
            }
            // nsy rounds up so the top of the column is sampled; sample rows clamp to bh-1.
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
            var cross = crossings ? new List<float>(cols * 2) : null;
            var nCross = crossings ? new byte[cols] : null;
            for (int x = 0; x < nsx; x++)
            {
                for (int z = 0; z < nsz; z++)
                {
                    // Buffer columns are indexed as (bx*bh + y)*bw + bz. Coarse sample positions
                    // clamp to the last voxel column.
                    int bx = exact ? first + x : Math.Min((origin + x) * step, bw - 1);
                    int bzc = exact ? first + z : Math.Min((origin + z) * step, bw - 1);
                    for (int y = 0; y < nsy; y++)
                    {
                        int sy = Math.Min(y * step, bh - 1);
                        // Bytes are encoded over a range of 32*s, matching the scale
                        // PopulateSparseFromBake uses to decode them.
                        col[y] = ToSDFByte(buf[(bx * bh + sy) * bw + bzc], 32f * s);
                    }
                    int ci = x * nsz + z;
                    if (crossings)
                    {
                        // Crossing mode records the position of each sign change between
                        // neighbouring samples, in sample units, by linear interpolation. Example:
                        // a=0.3 and b=-0.9 at y=5 give frac=0.25, stored as 4.25. At most 127
                        // crossings fit the seven count bits.
                        int count = 0;
                        for (int y = 1; y < nsy && count < 127; y++)
                        {
                            float a = buf[(bx * bh + Math.Min((y - 1) * step, bh - 1)) * bw + bzc];
                            float b = buf[(bx * bh + Math.Min(y * step, bh - 1)) * bw + bzc];
                            if ((a < 0f) != (b < 0f))
                            {
                                float frac = a != b ? a / (a - b) : 0.5f;
                                cross.Add(y - 1 + frac);
                                count++;
                            }
                        }
                        // Bit 128 flags that the column's bottom voxel is solid; the reader starts
                        // its inside/outside parity from it.
                        nCross[ci] = (byte)(count | (buf[bx * bh * bw + bzc] < 0f ? 128 : 0));
                    }
                    else
                    {
                        // Band mode keeps samples near the surface: magnitude under BakeSAT, or a
                        // sign change from the sample below. Everything outside the band is
                        // represented by the first and last samples as fill values.
                        int lo = int.MaxValue;
                        int hi = int.MinValue;
                        for (int y = 0; y < nsy; y++)
                        {
                            sbyte v = col[y];
                            if (Math.Abs((int)v) < BakeSAT || (y > 0 && (v < 0) != (col[y - 1] < 0)))
                            {
                                if (y < lo) lo = y;
                                if (y > hi) hi = y;
                            }
                        }
                        colOff[ci] = samples.Count;
                        colBelow[ci] = col[0];
                        colAbove[ci] = col[nsy - 1];
                        // A column with no band stores yLen 0, so the reader returns colAbove for
                        // every row in the bake range.
                        if (lo == int.MaxValue)
                        {
                            colYLo[ci] = 0;
                            colYLen[ci] = 0;
                        }
                        else
                        {
                            colYLo[ci] = lo;
                            colYLen[ci] = hi - lo + 1;
                            for (int y = lo; y <= hi; y++) samples.Add(col[y]);
                        }
                    }
                }
            }
            // crossSlope 127 means one row of distance from a crossing reaches full byte magnitude
            // when the reader rebuilds values. In crossing mode the band arrays stay zero and
            // samples stays empty.
            var zone = new BakeZone
            {
                extLo = extLo, bh = bh, bw = bw, step = step, nsx = nsx, nsy = nsy, nsz = nsz, cOrigin = origin,
                colYLo = colYLo, colYLen = colYLen, colOff = colOff, colBelow = colBelow, colAbove = colAbove,
                samples = samples.ToArray(), colCross = crossings ? cross.ToArray() : null, colNCross = nCross, crossSlope = 127f
            };
            // The lock keeps the position read, the write and the index entry together, so each
            // index record points at its own contiguous block even with several workers writing.
            if (_bakeWriteStream != null && Thread.CurrentThread.ManagedThreadId != _mainThreadId)
            {
                byte[] block = SerializeZoneBlock(ox, oz, zone);
                lock (_bakeStreamLock)
                {
                    long pos = _bakeWriteStream.Position;
                    _bakeWriteStream.Write(block, 0, block.Length);
                    _bakeWriteIndex.Add((ox, oz, pos, block.Length));
                }
            }
            else
            {
                // The entry then waits in _bakePending and replaces any earlier entry for the same
                // zone.
                _bakePending[(ox, oz)] = zone;
            }
        }
    }

}
