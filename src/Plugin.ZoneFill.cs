using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ── Shared vertical grid helpers ────────────────────────────
        // Find the surface height in one SDF column: scan for the highest
        // sample pair with empty (positive) above solid (non-positive) and
        // linearly refine to the zero crossing.
        //
        // <param name="f">flat SDF array holding the column</param>
        //
        // <param name="ch">column height in samples</param>
        //
        // <param name="extLoS">world-offset: section-local 0 maps to extLoS + 0*yStep</param>
        //
        // <param name="yStep">vertical voxel size in game metres</param>
        private static float SurfaceElevation(
            float[] f, int baseIdx, int ch, float extLoS, float yStep)
        {
            // Scan from top (ch-1) downward; the first empty-over-solid pair is the surface.
            // Linear zero-crossing interp: if f[ch-1]>0 and f[ch-2]<=0, surface~f[ch-2]->f[ch-1].
            for (int ch2 = ch - 1; ch2 > 0; ch2--)
            {
                float v1 = f[baseIdx + ch2];
                float v0 = f[baseIdx + ch2 - 1];
                if (v1 > 0f && v0 <= 0f)
                {
                    // Linear interpolation between v0 and v1.
                    float t = v1 == v0 ? 0f : (0f - v0) / (v1 - v0);
                    // The crossing lies t of a step above sample ch2-1. With v0 = -0.5 and v1 =
                    // 1.5, t = 0.25.
                    return extLoS + ((ch2 - 1) + t) * yStep;
                }
            }
            // No crossing: a non-positive bottom sample returns the top, otherwise the bottom.
            if (!(f[baseIdx] > 0f)) return extLoS + (ch - 1) * yStep;
            return extLoS;
        }

        private static float Bilerp(float v00, float v10, float v01, float v11, float fx, float fz)
        {
            return (v00 * (1 - fx) + v10 * fx) * (1 - fz) + (v01 * (1 - fx) + v11 * fx) * fz;
        }

        /// <summary>
        /// Polynomial smooth-min. k is the blend width in SDF units around
        /// the point where both inputs are equal; k &lt;= 0 gives the plain minimum.
        /// </summary>
        private static float Smin(float a, float b, float k)
        {
            if (k <= 0f) return Mathf.Min(a, b);
            // The blend lies at or below min(a, b). With a = b = 0 and k = 1, h = 0.5 and the
            // result is -0.25, a dip of k/4 where the inputs meet.
            float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            return Mathf.Lerp(b, a, h) - k * h * (1f - h);
        }

        /// <summary>
        /// Re-distances an SDF grid by fast sweeping: cells next to a sign change
        /// are seeded with their interpolated distance, the eight sweep directions
        /// run <paramref name="rounds"/> times, then the original sign is restored.
        /// </summary>
        private static void RedistanceEikonal(
            float[] f, int nx, int nz, int bh,
            float hx, float hy, float hz, int rounds)
        {
            const float BIG = 1e9f;
            // Layout is idx = (i*nz + k)*bh + j. The vertical index j has stride 1, k has stride
            // bh (held in sy) and i has stride slice.
            int slice = nz * bh;
            int need = nx * slice;
            // Bake-local scratch — re-allocates when the
            // fill dims (bh × nx × nz) grew since the last call.
            float[] g = _eikScratch;
            if (g == null || g.Length < need) { g = new float[need]; _eikScratch = g; }
            int sy = bh, sx = 1;

            // Seed.
            for (int i = 0; i < need; i++) g[i] = BIG;
            for (int i = 0; i < nx; i++)
            {
                int baseKX = i * nz;
                for (int k = 0; k < nz; k++)
                {
                    int baseKZ = (baseKX + k) * bh;
                    for (int j = 0; j < bh; ++j)
                    {
                        int idx = baseKZ + j;
                        float fi = f[idx];
                        float best = BIG;
                        // The seed is the linear zero-crossing distance along this axis. For fi =
                        // 0.2 and fj = -0.6 it is 0.2 / 0.8 * hx = 0.25 * hx. A cell whose value
                        // is exactly 0 is seeded with 0 whatever its neighbour holds.
                        if (i > 0) { float fj = f[idx - slice]; if (fi == 0f || (fi * fj) < 0f) { float c = ((fi == 0f) ? 0f : Mathf.Abs(fi) / (Mathf.Abs(fi) + Mathf.Abs(fj))) * hx; if (c < best) best = c; } }
                        if (i < nx - 1) { float fj = f[idx + slice]; if (fi == 0f || (fi * fj) < 0f) { float c = ((fi == 0f) ? 0f : Mathf.Abs(fi) / (Mathf.Abs(fi) + Mathf.Abs(fj))) * hx; if (c < best) best = c; } }
                        if (k > 0) { float fj = f[idx - sy]; if (fi == 0f || (fi * fj) < 0f) { float c = ((fi == 0f) ? 0f : Mathf.Abs(fi) / (Mathf.Abs(fi) + Mathf.Abs(fj))) * hz; if (c < best) best = c; } }
                        if (k < nz - 1) { float fj = f[idx + sy]; if (fi == 0f || (fi * fj) < 0f) { float c = ((fi == 0f) ? 0f : Mathf.Abs(fi) / (Mathf.Abs(fi) + Mathf.Abs(fj))) * hz; if (c < best) best = c; } }
                        if (j > 0) { float fj = f[idx - sx]; if (fi == 0f || (fi * fj) < 0f) { float c = ((fi == 0f) ? 0f : Mathf.Abs(fi) / (Mathf.Abs(fi) + Mathf.Abs(fj))) * hy; if (c < best) best = c; } }
                        if (j < bh - 1) { float fj = f[idx + sx]; if (fi == 0f || (fi * fj) < 0f) { float c = ((fi == 0f) ? 0f : Mathf.Abs(fi) / (Mathf.Abs(fi) + Mathf.Abs(fj))) * hy; if (c < best) best = c; } }
                        // Cells with no sign change beside them keep BIG until a sweep reaches
                        // them. With rounds = 0 they end as ±1e9. In the sign restore, a cell that
                        // was exactly 0 comes back as +0.
                        if (best < BIG) g[idx] = best;
                    }
                }
            }

            // Sweeps.
            for (int iter = 0; iter < rounds; iter++)
            {
                // The eight sign combinations of (dk, dj, di) set the traversal direction along x,
                // z and vertically. Each round runs all eight orderings so fronts travel in every
                // direction.
                for (int dk = 0; dk < 2; ++dk)
                for (int dj = 0; dj < 2; ++dj)
                for (int di = 0; di < 2; ++di)
                {
                    int i0 = (dk == 0) ? 0 : nx - 1; int i1 = (dk == 0) ? nx : -1; int i2 = (dk == 0) ? 1 : -1;
                    int j0 = (dj == 0) ? 0 : nz - 1; int j1 = (dj == 0) ? nz : -1; int j2 = (dj == 0) ? 1 : -1;
                    int l0 = (di == 0) ? 0 : bh - 1; int l1 = (di == 0) ? bh : -1; int l2 = (di == 0) ? 1 : -1;
                    for (int a = i0; a != i1; a += i2)
                    for (int b = j0; b != j1; b += j2)
                    for (int c = l0; c != l1; c += l2)
                    {
                        int idx = (a * nz + b) * bh + c;
                        // Each axis takes the smaller of its two neighbours, and missing
                        // neighbours at the grid edge count as BIG. Values only ever decrease, so
                        // seeded cells keep their seed or a smaller value.
                        float ax = Mathf.Min(a>0?g[idx - slice]:BIG, a<nx-1?g[idx + slice]:BIG);
                        float ay = Mathf.Min(c>0?g[idx - 1]:BIG, c<bh-1?g[idx + 1]:BIG);
                        float az = Mathf.Min(b>0?g[idx - sy]:BIG, b<nz-1?g[idx + sy]:BIG);
                        float u = SolveEikonal(ax, ay, az, hx, hy, hz);
                        if (u < g[idx]) g[idx] = u;
                    }
                }
            }
            // Sign restore.
            for (int i = 0; i < need; i++) f[i] = (f[i] < 0f) ? -g[i] : g[i];
        }

        /// <summary>Eikonal update from the per-axis upwind neighbour distances:
        /// sorts the terms ascending and uses the 1-, 2- or 3-axis solution.</summary>
        private static float SolveEikonal(float ax, float ay, float az, float hx, float hy, float hz)
        {
            // The spacings are swapped together with the distances so each h stays paired with its
            // own axis after sorting.
            Span<float> c = stackalloc float[3]; c[0] = ax; c[1] = ay; c[2] = az;
            Span<float> h = stackalloc float[3]; h[0] = hx; h[1] = hy; h[2] = hz;
            for (int i = 0; i < 3; ++i)
            for (int j = i + 1; j < 3; ++j)
                if (c[j] < c[i]) { float t = c[i]; c[i] = c[j]; c[j] = t; float s = h[i]; h[i] = h[j]; h[j] = s; }

            // We'd better satisfy all three tangents:
            //   Σ_axis ( (U - c)/H )^2 = 1
            // If the slowest-arriving neighbor (c[2]) is already satisfied as
            // a tighter tangent, drop it and solve the 2x2.
            float u = c[0] + h[0]; // 1D seed
            // The 1-axis answer is kept only when the next-nearest neighbour is not closer than
            // it, because otherwise that neighbour must also constrain the front.
            if (u <= c[1]) return u;

            // 2x2:
            float aa = 1f / (h[0] * h[0]);
            // This solves (u - c0)²/h0² + (u - c1)²/h1² = 1 and takes the larger root. With h = 1
            // and c0 = c1 = 0: A = 2, B = 0, C = -1, u = √8 / 4 ≈ 0.707.
            float bb = 1f / (h[1] * h[1]);
            float A = aa + bb;
            float B = -2f * (c[0] * aa + c[1] * bb);
            float C = c[0] * c[0] * aa + c[1] * c[1] * bb - 1f;
            float disc = B * B - 4f * A * C;
            if (disc >= 0f)
            {
                float u2 = (-B + Mathf.Sqrt(disc)) / (2f * A);
                if (u2 <= c[2]) return u2;
                u = u2;
            }
            // 3x3:
            float cc = 1f / (h[2] * h[2]);
            float A3 = aa + bb + cc;
            float B3 = -2f * (c[0] * aa + c[1] * bb + c[2] * cc);
            float C3 = c[0] * c[0] * aa + c[1] * c[1] * bb + c[2] * c[2] * cc - 1f;
            float disc3 = B3 * B3 - 4f * A3 * C3;
            if (disc3 >= 0f)
                return (-B3 + Mathf.Sqrt(disc3)) / (2f * A3);
            // When the 3-axis discriminant is negative, the 2-axis root is returned if there was
            // one, otherwise the 1-axis seed. All spacings must be non-zero because they are
            // divided by.
            return u; // fall back to the last result
        }

        /// <summary>
        /// Box-blurs the ground height over a padded grid around the tile and
        /// writes, per column, the blurred height, the gradient magnitude and
        /// the unit gradient direction (1, 0 where the slope is flat).
        /// </summary>
        internal static void ComputeGradField(WorldGenerator wg,
            float originX, float originZ, int cw, float blurRadius, float hStep,
            float[] tgX, float[] tgZ, float[] blurH, float[] gradMag)
        {
            // Window half-width in cells, truncated. blurRadius is clamped to [16, 2048] m first.
            // Example: blurRadius 64, hStep 4 gives 16 cells.
            int totalHTiles = (int)(Mathf.Clamp(blurRadius, 16f, 2048f) / hStep);
            // +1 cell on each axis so cw pads to cw+2*(totalHTiles+1) cells (local, separable).

            int pad = totalHTiles + 1; // halo for the blur and the central gradient
            // pad = R + 1 is the halo. The central difference reads one cell outside the tile, and
            // at that cell the full 2R+1 window still starts at index 0, so every blur value used
            // is unclipped. For R = 16 and cw = 32, H = 66.
            int H = cw + 2 * pad;
            float gOX = originX - pad * hStep;
            float gOZ = originZ - pad * hStep;

            float[] H0 = new float[H * H]; // ground heights
            float[] T  = new float[H * H]; // separable box-blur temp
            float[] B  = new float[H * H]; // final blurred field

            for (int i = 0; i < H; i++)
            for (int k = 0; k < H; k++)
                H0[i * H + k] = GroundHeight(gOX + i * hStep, gOZ + k * hStep, wg);

            // Separable box blur: horizontal then vertical
            for (int k = 0; k < H; k++)
            {
                float sum = 0;
                int cnt = 0;
                // Pre-loads cells 0..R-1. The loop then adds i+R and drops i-R-1, so cell i
                // averages [i-R, i+R], 33 cells for R = 16. Near the array edge cnt shrinks and
                // the average covers only the cells present.
                for (int i = 0; i < totalHTiles && i < H; i++) { sum += H0[i * H + k]; cnt++; }
                for (int i = 0; i < H; i++)
                {
                    if (i + totalHTiles < H) { sum += H0[(i + totalHTiles) * H + k]; cnt++; }
                    if (i - totalHTiles - 1 >= 0) { sum -= H0[(i - totalHTiles - 1) * H + k]; cnt--; }
                    T[i * H + k] = sum / cnt;
                }
            }
            for (int i = 0; i < H; i++)
            {
                float sum = 0;
                int cnt = 0;
                for (int k = 0; k < totalHTiles && k < H; k++) { sum += T[i * H + k]; cnt++; }
                for (int k = 0; k < H; k++)
                {
                    if (k + totalHTiles < H) { sum += T[i * H + k + totalHTiles]; cnt++; }
                    if (k - totalHTiles - 1 >= 0) { sum -= T[i * H + k - totalHTiles - 1]; cnt--; }
                    B[i * H + k] = sum / cnt;
                }
            }

            // Central difference gradient at non-halo cells (4 neighbours)
            for (int i = 0; i < cw; i++)
            for (int k = 0; k < cw; k++)
            {
                int ii = i + pad, kk = k + pad;
                // The difference is halved over two cells but not divided by hStep, so gradMag is
                // height change per grid cell, not per metre.
                float dX = (B[(ii + 1) * H + kk] - B[(ii - 1) * H + kk]) * 0.5f;
                float dZ = (B[ii * H + kk + 1] - B[ii * H + kk - 1]) * 0.5f;
                float gv = Mathf.Sqrt(dX * dX + dZ * dZ);
                float nx, nz;
                // Below 0.001 the slope counts as flat and the direction is fixed to +x so it
                // never divides by a near-zero length.
                if (gv > 0.001f) { nx = dX / gv; nz = dZ / gv; }
                else { nx = 1f; nz = 0f; }
                int dIdx = i * cw + k;
                gradMag[dIdx] = gv;
                tgX[dIdx] = nx;
                tgZ[dIdx] = nz;
                blurH[dIdx] = B[ii * H + kk];
            }
        }

        // ── Ground-height source ──
        // GroundHeight is the ground sampler every formation mode consults as
        // its terrain anchor. By default it returns WorldGenerator.GetHeight;
        // when _vanillaHeight is set it returns VanillaHeight.Sample instead.

        internal static float GroundHeight(float wx, float wz, WorldGenerator wg)
        {
            if (wg == null) return 0f;
            if (_vanillaHeight) return VanillaHeight.Sample(wx, wz, wg);
            return wg.GetHeight(wx, wz);
        }

        // ── Composed-surface height ──────────
        // Composed-surface nodes are cached on an 8 m lattice (capped, oldest
        // evicted first) and blended bilinearly by ComposedSurfaceSample.

        /// <summary>Empties the composed-surface node cache and its eviction queue.</summary>
        internal static void ClearComposedSurfCache()
        {
            _composedSurfCache.Clear();
            while (_composedSurfOrder.TryDequeue(out _)) { }
        }

        /// <summary>One cached node: the composed surface at an 8 m lattice site.</summary>
        private static float SurfNode(int gx, int gz, WorldGenerator wg)
        {
            var key = (gx, gz);
            if (_composedSurfCache.TryGetValue(key, out float v)) return v;
            v = ComposedSurfaceHeight(gx * SurfGridStep, gz * SurfGridStep, wg);
            // Only the thread that inserts the node queues it; past the cap the
            // oldest nodes are evicted.
            if (_composedSurfCache.TryAdd(key, v))
            {
                _composedSurfOrder.Enqueue(key);
                // Eviction starts once the cache holds more than SurfCacheCap nodes. Two threads can
                // compute the same node, but only the one whose TryAdd succeeds queues it, so a
                // key is queued once per insertion. The node just added is never removed by its
                // own insertion.
                while (_composedSurfCache.Count > SurfCacheCap && _composedSurfOrder.TryDequeue(out var old))
                    if (!old.Equals(key)) _composedSurfCache.TryRemove(old, out _);
            }
            return v;
        }

        /// <summary>Bilinear blend of the four 8 m lattice nodes around (wx, wz).</summary>
        internal static float ComposedSurfaceSample(float wx, float wz, WorldGenerator wg)
        {
            if (wg == null) return 0f;
            float fx = wx / SurfGridStep, fz = wz / SurfGridStep;
            // FloorToInt keeps negative coordinates in the right cell. For wx = -3: fx = -0.375,
            // gx = -1, tx = 0.625.
            int gx = Mathf.FloorToInt(fx), gz = Mathf.FloorToInt(fz);
            float tx = fx - gx, tz = fz - gz;
            float v00 = SurfNode(gx,     gz,     wg), v10 = SurfNode(gx + 1, gz,     wg);
            float v01 = SurfNode(gx,     gz + 1, wg), v11 = SurfNode(gx + 1, gz + 1, wg);
            float a = v00 + (v10 - v00) * tx, b = v01 + (v11 - v01) * tx;
            return a + (b - a) * tz;
        }

        /// <summary>The composed surface at one point: for each isotropic
        /// formation in the pipeline with parameters for the local biome, the
        /// first zero crossing of its twisted-noise kernel around the base
        /// height is bisected and becomes the surface. Without such a formation
        /// the ground height is returned.</summary>
        internal static float ComposedSurfaceHeight(float wx, float wz, WorldGenerator wg)
        {
            if (wg == null) return 0f;
            float h = GroundHeight(wx, wz, wg);
            var pool = _noisePool;
            // Noise slots 3 to 7 are read below, so at least eight are required.
            if (pool == null || pool.Length < 8) return h;
            var biome = wg.GetBiome(wx, wz, 0.02f, false);
            if (!_biomeParams.TryGetValue(biome, out var modeTable)) return h;
            var pipeline = _pipeline;
            for (int i = 0; i < pipeline.Length; ++i)
            {
                if (!(pipeline[i] is IsotropicFormation)) continue;
                int idx = pipeline[i].PipelineIndex;
                if (idx < 0 || idx >= modeTable.Length) continue;
                var tbl = modeTable[idx];
                // Index 15 is read, so a row needs at least 16 entries.
                if (tbl == null || tbl.Length < 16) continue;
                float amplitude = tbl[0];
                if (amplitude <= 0f) continue;
                float freq = tbl[1], warpAmp = tbl[2], warpFreq = tbl[3];
                float vscale = tbl[4], threshold = tbl[5], twist = tbl[6];
                float twistVar = tbl[7], twistFreq = tbl[8], ampVary = tbl[9];
                float ampFreq = tbl[10], flare = tbl[11];
                float heightOffset = tbl[12], smoothRadius = tbl[13], yAnchor = tbl[15];
                // Pattern warp (2D).
                float wx2 = pool[3].GetNoise(wx * warpFreq, wz * warpFreq, 0f) * warpAmp;
                float wz2 = pool[4].GetNoise(wx * warpFreq, wz * warpFreq, 0f) * warpAmp;
                // Base height: fixed value, 3x3 ground average, or warped ground sample.
                float baseline;
                if (yAnchor != 0f)
                {
                    baseline = yAnchor - heightOffset;
                }
                else if (smoothRadius > 0f)
                {
                    float sum = 0f;
                    for (int lx = -1; lx <= 1; lx++)
                    for (int lz = -1; lz <= 1; lz++)
                        sum += GroundHeight(wx + lx * smoothRadius + wx2, wz + lz * smoothRadius + wz2, wg);
                    baseline = sum / 9f - heightOffset;
                }
                else
                {
                    baseline = GroundHeight(wx + wx2, wz + wz2, wg) - heightOffset;
                }
                // Floored at 0.001 because localAmp divides dy in the kernel.
                float localAmp = Mathf.Max(amplitude * (1f + ampVary * pool[5].GetNoise(wx * ampFreq, wz * ampFreq, 0f)), 0.001f);
                float localTwist = 1f + twistVar * pool[6].GetNoise(wx * twistFreq, wz * twistFreq, 0f);
                float kernel(float dy)
                {
                    float sampleHeight = baseline + dy;
                    float zs = dy * vscale;
                    float twA = sampleHeight * twist * localTwist;
                    float co = Mathf.Cos(twA), si = Mathf.Sin(twA);
                    float torsionedSDF = pool[7].GetNoise(
                        (wx * co - wz * si) * freq,
                        zs * freq,
                        (wx * si + wz * co) * freq);
                    // u is clamped, so offsets at or below the base get no flare. The flare term
                    // 4u(1-u) is 1 at u = 0.5 and 0 at u = 0 and u = 1.
                    float u = Mathf.Clamp01(dy / localAmp);
                    float thresh = threshold - flare * (4f * u * (1f - u));
                    return dy - (torsionedSDF - thresh) * localAmp;
                }
                // Twelve steps of 0.25 * localAmp scan ±1.5 * localAmp around the base height for the
                // first sign change.
                float tlo = -1.5f * localAmp, thi = 1.5f * localAmp;
                float flo = kernel(tlo), prevT = tlo, prevF = flo;
                bool have = false;
                float res = 0f;
                for (int si = 1; si <= 12; si++)
                {
                    float ct = tlo + (thi - tlo) * si / 12f;
                    float cf = kernel(ct);
                    if ((prevF <= 0f) != (cf <= 0f))
                    {
                        float a = prevT, b = ct;
                        // Fourteen halvings shrink the bracket by 2^14, to 0.25 * localAmp / 16384.
                        for (int it = 0; it < 14; it++)
                        {
                            float m = (a + b) * 0.5f;
                            if ((kernel(a) <= 0f) == (kernel(m) <= 0f)) a = m; else b = m;
                        }
                        res = (a + b) * 0.5f;
                        have = true;
                        break;
                    }
                    prevF = cf;
                    prevT = ct;
                }
                // Without a crossing the surface is the base height baseline, not the ground. A later
                // isotropic formation replaces the h set by an earlier one.
                h = baseline + (have ? res : 0f);
            }
            return h;
        }

        /// <summary>The height grid's ground at tile column (lx, lz). The grid covers only the
        /// tile's interior, so overlap columns, and every column when there is no grid, give
        /// false.</summary>
        private static bool TryGridHeight(Voxheim.Core.HeightGrid grid, int lx, int lz, int overlap, int bw, float s, out float h)
        {
            int gx = lx - overlap, gz = lz - overlap, n = bw - 2 * overlap;
            bool inside = grid != null && gx >= 0 && gx < n && gz >= 0 && gz < n;
            h = inside ? grid[gx, gz] * s : 0f;
            return inside;
        }

        /// <summary>Fills a tile's SDF from the ground height alone: the height
        /// grid where it covers the column, GroundHeight elsewhere. No carving,
        /// modes or locations.</summary>
        private static void VanillaFill(float[] buf, int bw, int bh, int extLo, float s,
            int ox, int oz, int overlap, WorldGenerator wg, Voxheim.Core.HeightGrid heightGrid)
        {
            for (int lx = 0; lx < bw; lx++)
            for (int lz = 0; lz < bw; lz++)
            {
                // Columns the height grid does not cover fall back to GroundHeight.
                if (!TryGridHeight(heightGrid, lx, lz, overlap, bw, s, out float gh))
                    gh = wg != null ? GroundHeight((ox - overlap + lx) * s, (oz - overlap + lz) * s, wg) : 0f;
                // Positive above the ground (empty), non-positive at or below it (solid). Layout
                // is [(lx*bh + ly)*bw + lz].
                for (int ly = 0; ly < bh; ly++)
                    buf[(lx * bh + ly) * bw + lz] = (extLo + ly) * s - gh;
            }
        }

        // ── River column math ───────────────────────────────────────

        /// <summary>Per-column river suppression and dome top, from the river
        /// band weight at (worldX, worldZ).</summary>
        private static void RiverColumn(float worldX, float worldZ
                                      , WorldGenerator wg, out float suppress, out float domeTop)
        {
            suppress = 0f;
            // Default = river water level so masked columns still render
            // water when ground is below the level and the caller commits
            // to water accumulation.
            domeTop = RiverWaterLevel;
            if (_riverProtect <= 0f) return;
            if (wg == null) return;
            var wfn = RiverWeightFn(wg);
            if (wfn == null) return;
            wfn(worldX, worldZ, out float bandW, out _);
            float edge = _riverEdge;
            // core is kept at least 0.001 above edge so the division below never hits zero.
            float core = Mathf.Max(_riverCore, edge + 0.001f);
            if (bandW <= edge) return;  // outside the band — nothing applies
            float u = Mathf.Clamp01((bandW - edge) / (core - edge));
            suppress = Mathf.Clamp01(u * _riverProtect);
            // The dome follows a quarter-circle profile in u: u = 0.5 gives q = √0.75 ≈ 0.866, and
            // u = 1 gives the full dome height.
            float q = Mathf.Sqrt(Mathf.Clamp01(u * (2f - u)));
            domeTop = RiverWaterLevel + _riverDomeHeight * q;
        }

        /// <summary>Per-column band factor: 1 at or below the dome top, falling to 0 across the fade band above it.</summary>
        private static float DomeBandFactor(float worldY, float domeTop, float fade)
        {
            // Example: domeTop 30, fade 10, worldY 35 gives 0.5. Fade is floored at 0.001, so a
            // zero fade acts as a step.
            return 1f - Mathf.Clamp01((worldY - domeTop) / Mathf.Max(fade, 0.001f));
        }

        /// <summary>
        /// Walks outward from (wx, wz) in 8 m rings up to maxR; returns true at
        /// the first ring that contains any ocean-biome sample, with awayDir
        /// pointing from the nearest ocean sample toward the centre and
        /// oceanDist its distance.
        /// </summary>
        private static bool NearestOcean(WorldGenerator wg, float wx, float wz, float maxR,
                                            out Vector3 awayDir, out float oceanDist)
        {
            awayDir = Vector3.zero;
            oceanDist = maxR;
            for (float r = 8f; r <= maxR; r += 8f)
            {
                // About r/4 samples per ring, at least 8. That keeps an arc spacing near 8π ≈ 25 m
                // once r passes 32 m.
                int n = Mathf.Max(8, Mathf.RoundToInt(r / 4f));
                float best = float.MaxValue;
                Vector3 bestDir = Vector3.zero;
                bool found = false;
                for (int k = 0; k < n; ++k)
                {
                    float a = k * 2f * Mathf.PI / n;
                    float sx = wx + r * Mathf.Cos(a), sz = wz + r * Mathf.Sin(a);
                    if (wg.GetBiome(sx, sz, 0.02f, false) != Heightmap.Biome.Ocean) continue;
                    float d2 = (sx - wx) * (sx - wx) + (sz - wz) * (sz - wz);
                    // Every sample on one ring is r away, so oceanDist is r up to rounding. On a
                    // tie the earlier angle, counted from +x, is kept. With maxR below 8 no ring
                    // is tested and false is returned.
                    if (d2 < best) { best = d2; bestDir = new Vector3(sx - wx, 0f, sz - wz); found = true; }
                }
                if (found)
                {
                    awayDir = (-bestDir).normalized;
                    oceanDist = Mathf.Sqrt(best);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Snapshot of every registered canal route (each a polyline
        /// from rim anchor to beyond-goal), for the pathfinder's
        /// route-proximity cost. Bake-local, lock-guarded.</summary>
        internal static List<List<Vector3>> SnapshotCanalRoutes()
        {
            var res = new List<List<Vector3>>();
            lock (_canalRouteLock)
            {
                // The lists added are the cached instances themselves, so callers must not modify
                // them. Null entries and entries with fewer than two points are left out.
                foreach (var r in _canalRouteCache.Values)
                    if (r != null && r.Count >= 2) res.Add(r);
            }
            return res;
        }

        /// <summary>Record a carved canal atrium's world centre on the 8 m grid
        /// so a later Location-route's pathfinder avoids it. Lock-guarded.</summary>
        private static void RecordCarvedAtrium(Vector3 c)
        {
            // The key hashes the 8 m cell. A second atrium in the same cell replaces the first.
            long gk = (Mathf.RoundToInt(c.x / 8f) * 73856093L)
                    ^ (Mathf.RoundToInt(c.z / 8f) * 19349663L);
            // Lock-guarded.
            lock (_carvedAtriumLock) _carvedAtriums[gk] = c;
        }

        /// <summary>Snapshot of every registered canal-atrium footprint centre,
        /// for the pathfinder's obstacle set so a downstream canal routes
        /// around an earlier one rather than cutting through it.
        /// Bake-local, lock-guarded.</summary>
        internal static List<Vector3> SnapshotCarvedAtriums()
        {
            // Lock-guarded.
            lock (_carvedAtriumLock)
                return new List<Vector3>(_carvedAtriums.Values);
        }

        /// <summary>Clear the canal-route registry.</summary>
        internal static void ClearCanalRouteCache()
        {
            // Lock-guarded clear.
            lock (_canalRouteLock) _canalRouteCache.Clear();
        }

        private static List<Vector3> GetCanalRoute(Vector3 ctr, Vector3 inland, float inlandGoal)
        {
            // The key uses only ctr on a 4 m grid. A later call with the same ctr gets the cached
            // route whatever inland and inlandGoal it passes.
            long gk = (Mathf.RoundToInt(ctr.x / 4f) * 73856093L) ^ (Mathf.RoundToInt(ctr.z / 4f) * 19349663L);
            // Per-bake cache lookup in the worker's bake-local route cache.
            lock (_canalRouteLock)
            {
                // The lock is released before routing, so two threads can route the same key, and
                // the last write wins.
                if (_canalRouteCache.TryGetValue(gk, out var cached)) return cached;
            }
            // Corridor graph: when enabled, route through the Location corridor
            // graph; the result (possibly null) is cached either way.
            if (_corridorGraph)
            {
                var gW = Plugin.LocationVoronoi.Get(_corridorSteiner, _corridorClearance);
                List<Vector3> result = null;
                // A null graph or a failed route is cached as null, so it is not retried within
                // this bake.
                if (gW != null)
                {
                    var endXZ = new Vector2(ctr.x, ctr.z);
                    var startDir = new Vector2(inland.x - ctr.x, inland.z - ctr.z);
                    if (startDir.sqrMagnitude > 1e-6f) startDir.Normalize();
                    var opts = new CanalRouter.Params { InlandGoal = inlandGoal };
                    result = Plugin.LocationVoronoi.RoutePath(gW, endXZ, startDir, opts, RiverWaterLevel);
                }
                // Lock-guarded register.
                lock (_canalRouteLock) _canalRouteCache[gk] = result;
                return result;
            }
            // Legacy path below. With fewer than three Locations no route is
            // made and null is cached.
            List<Vector3> res = null;
            List<(Vector2 xz, float flat)> st = _locationPositions;
            if (st.Count >= 3)
            {
                var sites = new List<CanalRouter.Site>();
                // Only Locations within inlandGoal + 300 m of ctr become obstacles. For inlandGoal
                // 200 that is 500 m.
                float cutoffSqr = (inlandGoal + 300f) * (inlandGoal + 300f);
                for (int i = 0; i < st.Count; ++i)
                {
                    var q = st[i].xz;
                    float ddx = q.x - ctr.x, ddz = q.y - ctr.z;
                    if (ddx * ddx + ddz * ddz > cutoffSqr) continue;
                    // Obstacle radius: the Location's flat radius, at least LocProtectR.
                    float feltR = Mathf.Max(st[i].flat, LocProtectR);
                    sites.Add(new CanalRouter.Site(q.x, q.y, feltR));
                }
                var startXzG = new Vector2(ctr.x, ctr.z);
                var goalXzG  = new Vector2(inland.x, inland.z);
                var pGoal = new CanalRouter.Params { InlandGoal = inlandGoal };
                var routesG = CanalRouter.Route(sites,
                    new List<(Vector2, Vector2)> { (startXzG, goalXzG) },
                    pGoal, out _, out _);
                if (routesG.Count > 0 && routesG[0] != null && routesG[0].Count >= 2)
                {
                    res = new List<Vector3>(routesG[0].Count);
                    // The router works in XZ, and every route point is placed at river water
                    // level.
                    foreach (var sg in routesG[0]) res.Add(new Vector3(sg.x, RiverWaterLevel, sg.y));
                }
            }
            // Per-bake cache register.
            lock (_canalRouteLock) _canalRouteCache[gk] = res;
            return res;
        }

        /// <summary>Per-column tile fill: ground height (height grid, cache or
        /// GroundHeight), Location flattening and domes, river domes, the
        /// formation pipeline (or the composed run SDF in compose mode) and the
        /// floor fade, blended into buf at [(lx*bh + ly)*bw + lz].</summary>
        private static void FillTile(float[] buf, int bw, int bh, int extLo, float s,
            int ox, int oz, int overlap, WorldGenerator wg, int cw4,
            List<(Vector2 xz, float flat)> nearbyLocs, Voxheim.Core.HeightGrid heightGrid = null)
        {
            ModeDefinition[] pipeline = _pipeline;
            int modeCount = pipeline.Length;
            int cell = CellVox;
            float invCell = 1f / cell;
            // The context array only grows, so it may be longer than the pipeline.
            if (_modeColCtx == null || _modeColCtx.Length < modeCount)
                _modeColCtx = new ModeColCtx[modeCount];

            for (int lx = 0; lx < bw; lx++)
            for (int lz = 0; lz < bw; lz++)
            {
                int vx = ox - overlap + lx;
                int vz = oz - overlap + lz;
                float worldX = vx * s;
                float worldZ = vz * s;

                // Coarse cell corners for the per-column field bilinears.
                int cx0 = lx / cell, cz0 = lz / cell;
                // Corners of the 2D fields are clamped to the last coarse cell. The gradient
                // fields below are one wider, which is why they use cx0 + 1 unclamped.
                int cx1 = Math.Min(cx0 + 1, cw4 - 1);
                int cz1 = Math.Min(cz0 + 1, cw4 - 1);
                float fx = lx % cell * invCell;
                float fz = lz % cell * invCell;
                int i00 = cx0 * cw4 + cz0;
                int i10 = cx1 * cw4 + cz0;
                int i01 = cx0 * cw4 + cz1;
                int i11 = cx1 * cw4 + cz1;
                float floorD = BL(_cb.bk2dFlD, i00, i10, i01, i11, fx, fz);
                float floorFade = BL(_cb.bk2dFlFade, i00, i10, i01, i11, fx, fz);
                float floorLevel = BL(_cb.bk2dFlLevel, i00, i10, i01, i11, fx, fz);

                float groundH;
                if (TryGridHeight(heightGrid, lx, lz, overlap, bw, s, out float gridH))
                {
                    groundH = gridH;
                }
                else if (wg == null)
                {
                    groundH = 0f;
                }
                else
                {
                    // vx goes in the high 32 bits and vz in the low 32. The (uint) cast stops a
                    // negative vz from sign-extending over vx: vz = -1 becomes 0x00000000FFFFFFFF,
                    // not all ones.
                    long key = (long)vx << 32 | (uint)vz;
                    if (!_heightCache.TryGetValue(key, out groundH))
                    {
                        groundH = GroundHeight(worldX, worldZ, wg);
                        // Parallel bakes skip the shared cache writes.
                        if (!_parallelBakeActive) _heightCache[key] = groundH;
                    }
                }

                float locFac = 1f;
                float locDome = 0f;
                float locDomeTop = 1e9f;
                RiverColumn(worldX, worldZ, wg, out float riverSuppress, out float riverDomeTop);
                float effectiveH = groundH;
                if (_protectLocations || _flatPlaneLocations)
                {
                    if (nearbyLocs.Count > 0)
                    {
                        float minFac = 1f;
                        float locH = groundH;
                        for (int li = 0; li < nearbyLocs.Count; li++)
                        {
                            float fac = LocFactor(nearbyLocs[li], worldX, worldZ);
                            if (fac < minFac)
                            {
                                minFac = fac;
                                // locH is the height at the centre of the Location with the
                                // strongest influence (smallest factor), read with wg.GetHeight.
                                locH = wg != null ? wg.GetHeight(nearbyLocs[li].xz.x, nearbyLocs[li].xz.y) : groundH;
                            }
                        }
                        if (_protectLocations)
                        {
                            locFac = minFac;
                            locDome = 1f - minFac;
                            if (_locDomeHeight > 0f)
                            {
                                float q = Mathf.Sqrt(Mathf.Clamp01(locDome * (2f - locDome)));
                                locDomeTop = locH + _locDomeHeight * q;
                            }
                        }
                        // Flattening pulls the column toward that Location's height: fully at
                        // minFac = 0, not at all at minFac = 1.
                        if (_flatPlaneLocations)
                            effectiveH = Mathf.Lerp(locH, groundH, minFac);
                    }
                }

                // Gradient fields use a (cw4 + 1)-wide grid.
                int gStride = cw4 + 1;
                // Stride cw4 + 1 matches the wider gradient grid, so cx0 + 1 and cz0 + 1 stay
                // inside it without clamping.
                int g00 = cx0 * gStride + cz0;
                int g10 = (cx0 + 1) * gStride + cz0;
                int g01 = cx0 * gStride + (cz0 + 1);
                int g11 = (cx0 + 1) * gStride + (cz0 + 1);
                float dirX = BL(_cb.bk2dTgX, g00, g10, g01, g11, fx, fz);
                float dirZ = BL(_cb.bk2dTgZ, g00, g10, g01, g11, fx, fz);
                float dirLen = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
                if (dirLen > 0.001f) { dirX /= dirLen; dirZ /= dirLen; }
                else { dirX = 1f; dirZ = 0f; }
                float blurH = BL(_cb.bk2dBlurH, g00, g10, g01, g11, fx, fz);
                float gradMag = BL(_cb.bk2dGradMag, g00, g10, g01, g11, fx, fz);

                var col = new ColumnCtx
                {
                    worldX = worldX, worldZ = worldZ, effectiveH = effectiveH, locFac = locFac,
                    blurH = blurH, gradMag = gradMag, gradDirX = dirX, gradDirZ = dirZ,
                    bfx = fx, bfz = fz,
                    b200 = i00, b210 = i10, b201 = i01, b211 = i11,
                    b3_00 = i00 * bh, b3_10 = i10 * bh, b3_01 = i01 * bh, b3_11 = i11 * bh,
                    md200 = g00, md210 = g10, md201 = g01, md211 = g11,
                    cw4 = cw4, bh = bh, cx = lx, cz = lz, bw = bw
                };
                bool composed = _composeMode == 1;
                if (!composed)
                {
                    // PrepareColumn runs for every mode before any ComputeVoxel call in this
                    // column, so per-column state is ready for the vertical loop.
                    foreach (ModeDefinition mode in pipeline)
                        mode.PrepareColumn(ref _cb, in col);
                }
                // The floor is floorD below the effective height but never below floorLevel.
                float floorY = Mathf.Max(effectiveH - floorD, floorLevel);

                for (int ly = 0; ly < bh; ly++)
                {
                    float worldY = (extLo + ly) * s;
                    float baseSdf = worldY - effectiveH;
                    float sdf;
                    if (composed)
                    {
                        // Composed run SDF: bilinear across columns, smoothstep between rows.
                        int yStep = CellVoxY;
                        // One more row than the ceiling of bh / yStep, so row + 1 exists. With bh
                        // = 64 and yStep = 8: rows = 9, ly = 63 gives row 7 and t = 0.875.
                        int rows = (bh + yStep - 1) / yStep + 1;
                        int row = ly / yStep;
                        if (row > rows - 2) row = rows - 2;
                        float t = (float)(ly - row * yStep) / yStep;
                        int r00 = col.b200 * rows, r10 = col.b210 * rows;
                        int r01 = col.b201 * rows, r11 = col.b211 * rows;
                        float lo = Bilerp(_runSDF[r00 + row], _runSDF[r10 + row], _runSDF[r01 + row], _runSDF[r11 + row], col.bfx, col.bfz);
                        float hi = Bilerp(_runSDF[r00 + row + 1], _runSDF[r10 + row + 1], _runSDF[r01 + row + 1], _runSDF[r11 + row + 1], col.bfx, col.bfz);
                        sdf = lo + (hi - lo) * Mathf.SmoothStep(0f, 1f, t);
                        float seaFloor = BL(_composeModeFloorY, col.b200, col.b210, col.b201, col.b211, col.bfx, col.bfz);
                        // Values at or below -1e8 mean no sea floor. Otherwise taking the minimum
                        // with worldY - seaFloor makes everything below seaFloor solid.
                        if (seaFloor > -1e8f)
                            sdf = Math.Min(sdf, worldY - seaFloor);
                    }
                    else
                    {
                        sdf = baseSdf;
                        var vox = new VoxelCtx
                        {
                            worldX = worldX, worldY = worldY, worldZ = worldZ, effectiveH = effectiveH,
                            cy = ly, locFac = locFac, floorY = floorY, floorFade = floorFade
                        };
                        foreach (ModeDefinition mode in pipeline)
                            mode.ComputeVoxel(ref sdf, in vox);
                    }
                    // 0 at floorY, rising to 1 at floorY + floorFade, and 0 below floorY. A
                    // floorFade of 0 or less means no fade.
                    float floorW = floorFade > 0f ? Mathf.Clamp01((worldY - floorY) / floorFade) : 1f;
                    float riverW = 1f - riverSuppress * DomeBandFactor(worldY, riverDomeTop, _riverBandFade);
                    float locW = _locDomeHeight > 0f ? 1f - locDome * DomeBandFactor(worldY, locDomeTop, _locBandFade) : locFac;
                    // Each weight is in [0, 1]. If any of them is 0 the column falls back to the
                    // plain ground SDF, so floor, river and Location protection can each cancel
                    // the modes.
                    buf[(lx * bh + ly) * bw + lz] = baseSdf + (sdf - baseSdf) * locW * riverW * floorW;
                }
            }
        }
    }
}
