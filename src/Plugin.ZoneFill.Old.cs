/*
 * Builds the signed density values for terrain voxel chunks, where negative means below the
 * surface and positive means above it. VanillaFill writes plain height minus ground, and
 * FillPhase1 adds the formation pipeline or the composer's run SDF before fading it back toward
 * the heightfield near floors, rivers and locations. Ground height comes from GroundHeight.
 * ComposedSurfaceHeight layers isotropic formations on top, and its results are cached on an 8 m
 * node grid for ComposedSurfaceSample. ComputeGradField and RedistanceEikonal prepare a blurred
 * slope field and repair distances in a finished buffer. Static caches for surface nodes, canal
 * routes and Eikonal scratch persist between calls until their Clear methods run.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Voxheim.Core;
using UnityEngine;
namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Finds the interpolated height of the topmost solid-to-air crossing in one column of f,
        /// with ch samples from baseIdx up, spaced yStep, bottom at extLoS. Example: b = -1 below,
        /// a = 3 above gives ff = 1/(3+1) = 0.25, so the surface sits a quarter step above sample
        /// sy-1. With no crossing, the result is the column bottom if the lowest sample is
        /// positive, otherwise the column top.
        /// </summary>
        private static float SurfaceElevation(float[] f, int baseIdx, int ch, float extLoS, float yStep)
        {
            // Scanning downward makes the highest crossing win when an overhang gives a column
            // several surfaces.
            for (int sy = ch - 1; sy > 0; sy--)
            {
                float a = f[baseIdx + sy];
                float b = f[baseIdx + sy - 1];
                if (a > 0f && b <= 0f)
                {
                    float ff = a == b ? 0f : -b / (a - b);
                    return extLoS + (sy - 1 + ff) * yStep;
                }
            }
            if (f[baseIdx] > 0f) return extLoS;
            return extLoS + (ch - 1) * yStep;
        }
        /// <summary>
        /// Smooth union: minimum, except where the two surfaces meet
        /// (|a - b| < k) they blend over a band k wide. k = 0 is the
        /// plain minimum.
        /// </summary>
        private static float Smin(float a, float b, float k)
        {
            if (k <= 0f) return Mathf.Min(a, b);
            // h is 1 when a is lower by at least k (result a), 0 when b is lower by at least k
            // (result b), and 0.5 when they are equal.
            float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            // The subtracted term dips below both inputs inside the band. Example: a = b = 1, k =
            // 2 gives h = 0.5 and 1 - 2*0.25 = 0.5.
            return Mathf.Lerp(b, a, h) - k * h * (1f - h);
        }

        /// <summary>
        /// fx moves weight from v00/v01 to v10/v11, and fz moves it from the first row to the
        /// second. fx = fz = 0 returns v00, and 0.5/0.5 returns the mean of the four.
        /// </summary>
        private static float Bilerp(float v00, float v10, float v01, float v11, float fx, float fz)
        {
            return (v00 * (1f - fx) + v10 * fx) * (1f - fz)
                 + (v01 * (1f - fx) + v11 * fx) * fz;
        }

        // Sequential sweep redistance: cells next to a sign change are seeded
        // with their interpolated crossing distance, then `rounds` in-place
        // Gauss-Seidel sweeps over all eight directions propagate it. The
        // sign of f is kept.
        private static void RedistanceEikonal(
            float[] f, int nx, int nz, int bh, float hx, float hy, float hz,
            int rounds)
        {
            // f is laid out with y fastest, then z, then x, so the x, z and y neighbours are nZB,
            // sXi (= bh) and sZi (= 1) apart.
            int N = nx * nz * bh;
            // The scratch array is kept in a static field and only grown, so repeated calls of the
            // same size allocate nothing.
            float[] aOut = _eikScratch;
            if (aOut == null || aOut.Length < N) { aOut = new float[N]; _eikScratch = aOut; }
            int nZB = nz * bh;
            int sXi = bh;
            int sZi = 1;
            int INF = 1000000000;
            // Every cell starts unreached; only cells beside a sign change get a finite value in
            // the seeding pass.
            for (int i = 0; i < N; i++) aOut[i] = INF;
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz; iz++)
                    for (int iy = 0; iy < bh; iy++)
                    {
                        int flat = (ix * nz + iz) * bh + iy;
                        float center = f[flat];
                        float best = INF;
                        // Seeds from one neighbour with the opposite sign: the linear crossing
                        // lies |c|/(|c|+|o|) of the spacing away. Example: center 0.3, neighbour
                        // -0.9, spacing 2 gives 0.25*2 = 0.5. A center exactly zero seeds 0.
                        void Chk(float o, float w)
                        {
                            if (center == 0f || center * o < 0f)
                            {
                                float u = (center == 0f ? 0f : Mathf.Abs(center) / (Mathf.Abs(center) + Mathf.Abs(o))) * w;
                                if (u < best) best = u;
                            }
                        }
                        if (ix > 0)      Chk(f[flat - nZB], hx);
                        if (ix < nx - 1) Chk(f[flat + nZB], hx);
                        if (iz > 0)      Chk(f[flat - sXi], hz);
                        if (iz < nz - 1) Chk(f[flat + sXi], hz);
                        if (iy > 0)      Chk(f[flat - sZi], hy);
                        if (iy < bh - 1) Chk(f[flat + sZi], hy);
                        // The smallest crossing over the six neighbours is kept; cells with none
                        // stay at INF for the sweeps to fill.
                        if (best < INF) aOut[flat] = best;
                    }
            // Each round runs all eight sweep orders (increasing or decreasing on each axis), so
            // distance can travel in every direction within one round.
            for (int r = 0; r < rounds; r++)
            {
                for (int sx = 0; sx < 2; sx++)
                for (int sz = 0; sz < 2; sz++)
                for (int sy = 0; sy < 2; sy++)
                {
                    int x0 = sx == 0 ? 0 : nx - 1,  x1 = sx == 0 ? nx : -1, dx = sx == 0 ? 1 : -1;
                    int z0 = sz == 0 ? 0 : nz - 1,  z1 = sz == 0 ? nz : -1, dz = sz == 0 ? 1 : -1;
                    int y0 = sy == 0 ? 0 : bh - 1,  y1 = sy == 0 ? bh : -1, dy = sy == 0 ? 1 : -1;
                    for (int ix = x0; ix != x1; ix += dx)
                        for (int iz = z0; iz != z1; iz += dz)
                            for (int iy = y0; iy != y1; iy += dy)
                            {
                                int fi = (ix * nz + iz) * bh + iy;
                                // gx holds the x-neighbour minimum, gy the z-neighbour minimum and
                                // gz the y-neighbour minimum; out-of-range neighbours count as
                                // INF.
                                float gx = Mathf.Min(ix > 0 ? aOut[fi - nZB] : INF, ix < nx - 1 ? aOut[fi + nZB] : INF);
                                float gy = Mathf.Min(iz > 0 ? aOut[fi - sXi] : INF, iz < nz - 1 ? aOut[fi + sXi] : INF);
                                float gz = Mathf.Min(iy > 0 ? aOut[fi - sZi] : INF, iy < bh - 1 ? aOut[fi + sZi] : INF);
                                // The arguments are passed as gx, gz, gy so that each axis minimum
                                // lines up with its own spacing hx, hy, hz.
                                float cand = SolveEikonal(gx, gz, gy, hx, hy, hz);
                                // Values only ever decrease, so seeded crossings are never raised
                                // and more rounds cannot make a result worse.
                                if (cand < aOut[fi]) aOut[fi] = cand;
                            }
                }
            }
            // Magnitude comes from the sweeps, sign from the original f. A zero stays
            // non-negative, and a cell the sweeps never reached keeps ±1e9.
            for (int i = 0; i < N; i++)
                f[i] = f[i] < 0f ? -aOut[i] : aOut[i];
        }

        // Per-point Eikonal solve from the three axis minima: tries the
        // smallest axis alone, then the two smallest, then all three.
        private static float SolveEikonal(float ax, float ay, float az, float hx, float hy, float hz)
        {
            // The three minima are sorted ascending, carrying their spacings with them, so the
            // cheapest upwind neighbour is tried first.
            Span<float> d = stackalloc float[3]; d[0] = ax; d[1] = ay; d[2] = az;
            Span<float> h = stackalloc float[3]; h[0] = hx; h[1] = hy; h[2] = hz;
            for (int i = 0; i < 3; i++)
                for (int j = i + 1; j < 3; j++)
                    if (d[j] < d[i])
                    {
                        float td = d[i]; d[i] = d[j]; d[j] = td;
                        float th = h[i]; h[i] = h[j]; h[j] = th;
                    }
            // One-sided update; it stands if the second-smallest neighbour is no closer than the
            // result, since that neighbour then cannot lower it.
            float single = d[0] + h[0];
            if (single <= d[1]) return single;
            float w0 = 1f / (h[0] * h[0]);
            float w1 = 1f / (h[1] * h[1]);
            float a2 = w0 + w1;
            // Coefficients of (u-d0)²/h0² + (u-d1)²/h1² = 1; the larger root is the downwind
            // solution. Example: d0 = d1 = 0, h = 1 gives u = √8/4 ≈ 0.707.
            float b2 = -2f * (d[0] * w0 + d[1] * w1);
            float c2 = d[0] * d[0] * w0 + d[1] * d[1] * w1 - 1f;
            float disc2 = b2 * b2 - 4f * a2 * c2;
            if (disc2 >= 0f)
            {
                float u = (-b2 + Mathf.Sqrt(disc2)) / (2f * a2);
                if (u <= d[2]) return u;                      // consistent with the third axis
                single = u;
            }
            float w2 = 1f / (h[2] * h[2]);
            float a3 = w0 + w1 + w2;
            float b3 = -2f * (d[0] * w0 + d[1] * w1 + d[2] * w2);
            float c3 = d[0] * d[0] * w0 + d[1] * d[1] * w1 + d[2] * d[2] * w2 - 1f;
            float disc3 = b3 * b3 - 4f * a3 * c3;
            // Solves the three-axis equation. If its discriminant is negative, the best earlier
            // candidate is returned instead: the two-axis root if it existed, otherwise d0 + h0.
            return disc3 >= 0f ? (-b3 + Mathf.Sqrt(disc3)) / (2f * a3) : single;
        }

        // Per-column gradient field: ground heights on a padded grid, a
        // separable box blur of radius blurRadius, then central differences
        // of the blurred heights give the normalized tangent and magnitude.
        internal static void ComputeGradField(WorldGenerator wg, float originX, float originZ, int cw,
            float blurRadius, float hStep, float[] tgX, float[] tgZ, float[] blurH, float[] gradMag)
        {
            // The blur radius in grid cells. Example: blurRadius 64 with hStep 4 gives 16 cells,
            // padding 17 and n = cw + 34. Below-minimum radii are raised to 16 m first, but a
            // large hStep can still round to 0 cells, which leaves heights unblurred.
            int radius = (int)(Mathf.Clamp(blurRadius, 16f, 2048f) / hStep);
            // One cell beyond the radius lets the central differences at the chunk edge read px ±
            // 1 within the grid.
            int pad = radius + 1;
            int n = cw + 2 * pad;
            float startX = originX - pad * hStep;
            float startZ = originZ - pad * hStep;
            float[] raw = new float[n * n];
            float[] pass1 = new float[n * n];
            float[] blurred = new float[n * n];
            // Raw heights are stored x-major (index ix*n + iz) on the padded grid starting pad
            // cells before the origin.
            for (int ix = 0; ix < n; ix++)
                for (int iz = 0; iz < n; iz++)
                    raw[ix * n + iz] = GroundHeight(startX + ix * hStep, startZ + iz * hStep, wg);

            // Blur along x.
            for (int iz = 0; iz < n; iz++)
            {
                float sum = 0f;
                int count = 0;
                // Preloads samples 0..radius-1; each step then adds ix+radius and drops
                // ix-radius-1. The window is therefore [ix-radius, ix+radius] clipped to the grid.
                for (int ix = 0; ix < radius && ix < n; ix++) { sum += raw[ix * n + iz]; count++; }
                for (int ix = 0; ix < n; ix++)
                {
                    if (ix + radius < n) { sum += raw[(ix + radius) * n + iz]; count++; }
                    if (ix - radius - 1 >= 0) { sum -= raw[(ix - radius - 1) * n + iz]; count--; }
                    // count tracks the clipped window size, so edge cells average over fewer
                    // samples instead of treating missing ones as zero.
                    pass1[ix * n + iz] = sum / count;
                }
            }
            // Blur along z.
            for (int ix = 0; ix < n; ix++)
            {
                float sum = 0f;
                int count = 0;
                for (int iz = 0; iz < radius && iz < n; iz++) { sum += pass1[ix * n + iz]; count++; }
                for (int iz = 0; iz < n; iz++)
                {
                    // Same running box sum along z over the x-pass output, making the blur
                    // separable: (2r+1)² cells per output for the cost of two 1D passes.
                    if (iz + radius < n) { sum += pass1[ix * n + iz + radius]; count++; }
                    if (iz - radius - 1 >= 0) { sum -= pass1[ix * n + iz - radius - 1]; count--; }
                    blurred[ix * n + iz] = sum / count;
                }
            }
            for (int ix = 0; ix < cw; ix++)
            {
                for (int iz = 0; iz < cw; iz++)
                {
                    int px = ix + pad;
                    int pz = iz + pad;
                    // Central differences of blurred height per grid step; they are not divided by
                    // hStep, so gradMag is height change per cell.
                    float dx = (blurred[(px + 1) * n + pz] - blurred[(px - 1) * n + pz]) * 0.5f;
                    float dz = (blurred[px * n + pz + 1] - blurred[px * n + pz - 1]) * 0.5f;
                    float mag = Mathf.Sqrt(dx * dx + dz * dz);
                    int o = ix * cw + iz;
                    gradMag[o] = mag;
                    // Near-flat cells get the fixed direction (1, 0) instead of dividing by a tiny
                    // magnitude; gradMag still records the small value.
                    if (mag > 0.001f)
                    {
                        dx /= mag;
                        dz /= mag;
                    }
                    else
                    {
                        dx = 1f;
                        dz = 0f;
                    }
                    tgX[o] = dx;
                    tgZ[o] = dz;
                    // Outputs are cw×cw, x-major, cropped from the padded grid.
                    blurH[o] = blurred[px * n + pz];
                }
            }
        }

        internal static float GroundHeight(float wx, float wz, WorldGenerator wg)
        {
            // A null generator yields 0 rather than sampling.
            if (wg == null) return 0f;
            return _vanillaHeight ? VanillaHeight.Sample(wx, wz, wg) : wg.GetHeight(wx, wz);
        }

        internal static void ClearComposedSurfCache()
        {
            // Both the map and the insertion-order queue are emptied so the eviction order matches
            // the cache contents.
            _composedSurfCache.Clear();
            while (_composedSurfOrder.TryDequeue(out _)) { }
        }

        // Composed surface height at one 8 m node, cached; the oldest nodes
        // are evicted once the cache passes 262144 entries.
        private static float SurfNode(int gx, int gz, WorldGenerator wg)
        {
            // Nodes sit at world position (gx*8, gz*8).
            var key = (gx, gz);
            if (_composedSurfCache.TryGetValue(key, out float h)) return h;
            h = ComposedSurfaceHeight(gx * 8f, gz * 8f, wg);
            // Only the thread whose TryAdd succeeds enqueues the key, so each inserted key enters
            // the eviction queue once even if several threads computed it.
            if (_composedSurfCache.TryAdd(key, h))
            {
                _composedSurfOrder.Enqueue(key);
                while (_composedSurfCache.Count > 262144 && _composedSurfOrder.TryDequeue(out var oldest))
                {
                    // The key just added is never evicted by its own insertion.
                    if (!oldest.Equals(key))
                        _composedSurfCache.TryRemove(oldest, out _);
                }
            }
            return h;
        }

        internal static float ComposedSurfaceSample(float wx, float wz, WorldGenerator wg)
        {
            if (wg == null) return 0f;
            // Example: wx = 20 gives nx = 2.5, gx = 2, fx = 0.5, blending the nodes at 16 m and 24
            // m; wx = -4 floors to gx = -1 with fx = 0.5.
            float nx = wx / 8f;
            float nz = wz / 8f;
            int gx = Mathf.FloorToInt(nx);
            int gz = Mathf.FloorToInt(nz);
            float fx = nx - gx;
            float fz = nz - gz;
            float h00 = SurfNode(gx, gz, wg);
            float h10 = SurfNode(gx + 1, gz, wg);
            float h01 = SurfNode(gx, gz + 1, wg);
            float h11 = SurfNode(gx + 1, gz + 1, wg);
            float lo = h00 + (h10 - h00) * fx;
            float hi = h01 + (h11 - h01) * fx;
            return lo + (hi - lo) * fz;
        }

        // Ground height with the isotropic formations of the column's biome
        // applied: the formation's zero crossing near the (warped, optionally
        // smoothed) base height is found by a coarse scan plus bisection.
        internal static float ComposedSurfaceHeight(float wx, float wz, WorldGenerator wg)
        {
            if (wg == null) return 0f;
            float result = GroundHeight(wx, wz, wg);
            FastNoiseLite[] pool = _noisePool;
            // Noise generators 3 to 7 are read below, so a pool shorter than 8 falls back to plain
            // ground height.
            if (pool == null || pool.Length < 8) return result;
            if (!_biomeParams.TryGetValue(wg.GetBiome(wx, wz, 0.02f, false), out float[][] biomeArgs))
                return result;
            ModeDefinition[] pipeline = _pipeline;
            // result is reassigned, not accumulated, so when several isotropic formations qualify,
            // the last one in pipeline order sets the height.
            for (int mi = 0; mi < pipeline.Length; mi++)
            {
                if (!(pipeline[mi] is IsotropicFormation)) continue;
                int idx = pipeline[mi].PipelineIndex;
                if (idx < 0 || idx >= biomeArgs.Length) continue;
                float[] args = biomeArgs[idx];
                // Slots 0 to 13 and 15 are read below, so shorter argument rows are skipped.
                if (args == null || args.Length < MaxBiomeSlots) continue;
                float amp = args[0];
                if (amp <= 0f) continue;
                float freq = args[1];
                float warpAmp = args[2];
                float warpFreq = args[3];
                float vscale = args[4];
                float threshold = args[5];
                float twist = args[6];
                float twistVar = args[7];
                float twistVarFreq = args[8];
                float ampVar = args[9];
                float ampVarFreq = args[10];
                float flare = args[11];
                float baseOffset = args[12];
                float smoothRadius = args[13];
                float fixedHeight = args[15];
                // The lateral warp offset moves where the base height is sampled, not where the
                // formation noise is read.
                float warpX = pool[3].GetNoise(wx * warpFreq, wz * warpFreq, 0f) * warpAmp;
                float warpZ = pool[4].GetNoise(wx * warpFreq, wz * warpFreq, 0f) * warpAmp;
                float addh;
                // Base height selection: a nonzero fixed height wins; otherwise a positive
                // smoothRadius averages a 3×3 warped stencil spaced smoothRadius apart; otherwise
                // one warped sample is used.
                if (fixedHeight != 0f)
                {
                    addh = fixedHeight;
                }
                else if (smoothRadius > 0f)
                {
                    float sum = 0f;
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dz = -1; dz <= 1; dz++)
                            sum += GroundHeight(wx + dx * smoothRadius + warpX, wz + dz * smoothRadius + warpZ, wg);
                    addh = sum / 9f;
                }
                else
                {
                    addh = GroundHeight(wx + warpX, wz + warpZ, wg);
                }
                addh -= baseOffset;
                // The amplitude is modulated by noise and floored at 0.001, which keeps the
                // division in F and the scan bracket nonzero.
                float localAmp = Mathf.Max(amp * (1f + ampVar * pool[5].GetNoise(wx * ampVarFreq, wz * ampVarFreq, 0f)), 0.001f);
                float twistScale = 1f + twistVar * pool[6].GetNoise(wx * twistVarFreq, wz * twistVarFreq, 0f);
                // Signed field along a vertical offset dy from the base height; its zero is the
                // surface. The noise is read in a frame rotated about the vertical axis by an
                // angle growing with absolute height (twist), with a vertical coordinate
                // dy*vscale*freq.
                float F(float dy)
                {
                    float y = addh + dy;
                    float angle = y * twist * twistScale;
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    float noise = pool[7].GetNoise((wx * cos - wz * sin) * freq, dy * vscale * freq, (wx * sin + wz * cos) * freq);
                    float t = Mathf.Clamp01(dy / localAmp);
                    // Flare lowers the threshold by up to flare, peaking at dy = localAmp/2. For
                    // dy ≤ 0, t clamps to 0 and there is no flare.
                    float thr = threshold - flare * (4f * t * (1f - t));
                    return dy - (noise - thr) * localAmp;
                }
                // The root is bracketed in ±1.5 amplitudes and scanned in 12 steps. Example:
                // localAmp 10 gives [-15, 15] in steps of 2.5.
                float lo = -1.5f * localAmp;
                float hi = 1.5f * localAmp;
                float prevValue = F(lo);
                float prevY = lo;
                float root = 0f;
                bool found = false;
                for (int step = 1; step <= 12; step++)
                {
                    float y = lo + (hi - lo) * step / 12f;
                    float value = F(y);
                    // The first sign change from the bottom is taken, so the lowest crossing in
                    // the bracket wins.
                    if ((prevValue <= 0f) != (value <= 0f))
                    {
                        float a = prevY;
                        float b = y;
                        // 14 halvings shrink the bracket by 2^14; with a 2.5 step that is about
                        // 0.00015 m.
                        for (int it = 0; it < 14; it++)
                        {
                            float mid = (a + b) * 0.5f;
                            if ((F(a) <= 0f) == (F(mid) <= 0f)) a = mid;
                            else b = mid;
                        }
                        root = (a + b) * 0.5f;
                        found = true;
                        break;
                    }
                    prevValue = value;
                    prevY = y;
                }
                // Without a crossing the formation leaves the base height unchanged.
                result = addh + (found ? root : 0f);
            }
            return result;
        }

        // Plain heightfield distance: voxel height minus ground height, from
        // the height grid inside the chunk and the world generator outside.
        private static void VanillaFill(float[] buf, int bw, int bh, int extLo, float s, int ox, int oz, int overlap,
            WorldGenerator wg, HeightGrid heightGrid)
        {
            // The height grid covers only the inner bw - 2*overlap columns; the overlap ring is
            // sampled from the generator at its world position.
            int inner = bw - 2 * overlap;
            for (int cx = 0; cx < bw; cx++)
            {
                for (int cz = 0; cz < bw; cz++)
                {
                    int hx = cx - overlap;
                    int hz = cz - overlap;
                    float ground;
                    if (heightGrid != null && hx >= 0 && hx < inner && hz >= 0 && hz < inner)
                        ground = heightGrid[hx, hz] * s;
                    else
                        ground = wg != null ? GroundHeight((ox - overlap + cx) * s, (oz - overlap + cz) * s, wg) : 0f;
                    // The buffer is laid out x outer, y middle, z inner. Values are voxel height
                    // minus ground, scaled by s, so they are negative below ground. Example: s =
                    // 0.5, extLo = -10, cy = 4 gives y = -3, and ground 2 gives -5.
                    for (int cy = 0; cy < bh; cy++)
                        buf[(cx * bh + cy) * bw + cz] = (extLo + cy) * s - ground;
                }
            }
        }

        // River protection for one column: suppression factor and dome top
        // from the river weight between _riverEdge and _riverCore.
        private static void RiverColumn(float worldX, float worldZ, WorldGenerator wg, out float suppress, out float domeTop)
        {
            // Defaults mean no suppression, with the dome top at the water level; every early
            // return keeps them.
            suppress = 0f;
            domeTop = RiverWaterLevel;
            if (_riverProtect <= 0f || wg == null) return;
            RiverWeightDel riverWeight = RiverWeightFn(wg);
            if (riverWeight == null) return;
            riverWeight(worldX, worldZ, out float weight, out float _);
            float edge = _riverEdge;
            // core is kept at least 0.001 above edge so the ramp below never divides by zero.
            float core = Mathf.Max(_riverCore, edge + 0.001f);
            if (weight <= edge) return;
            // t runs from 0 at the river edge weight to 1 at the core weight.
            float t = Mathf.Clamp01((weight - edge) / (core - edge));
            suppress = Mathf.Clamp01(t * _riverProtect);
            // sqrt(t(2-t)) is a quarter-circle profile: t = 0.5 gives about 0.866 of the full dome
            // height, and t = 1 gives all of it.
            float dome = Mathf.Sqrt(Mathf.Clamp01(t * (2f - t)));
            domeTop = RiverWaterLevel + _riverDomeHeight * dome;
        }

        private static float DomeBandFactor(float worldY, float domeTop, float fade)
        {
            // Returns 1 at or below domeTop and falls linearly to 0 at domeTop + fade. Example:
            // top 30, fade 10, y 35 gives 0.5. A fade of 0 or less becomes a 0.001 step.
            return 1f - Mathf.Clamp01((worldY - domeTop) / Mathf.Max(fade, 0.001f));
        }

        // Searches rings of growing radius (8 m steps) for ocean; returns the
        // direction away from the closest ocean sample and its distance.
        private static bool NearestOcean(WorldGenerator wg, float wx, float wz, float maxR, out Vector3 awayDir, out float oceanDist)
        {
            awayDir = Vector3.zero;
            oceanDist = maxR;
            // Rings are tested from the inside out, and the first ring containing any ocean sample
            // ends the search.
            for (float r = 8f; r <= maxR; r += 8f)
            {
                // Sample count grows with circumference: at least 8, about one per 4 m of radius
                // (r = 100 gives 25).
                int samples = Mathf.Max(8, Mathf.RoundToInt(r / 4f));
                float bestSq = float.MaxValue;
                Vector3 bestDir = Vector3.zero;
                bool found = false;
                for (int i = 0; i < samples; i++)
                {
                    float angle = i * 6.2831855f / samples;
                    float px = wx + r * Mathf.Cos(angle);
                    float pz = wz + r * Mathf.Sin(angle);
                    if (wg.GetBiome(px, pz, 0.02f, false) == Heightmap.Biome.Ocean)
                    {
                        // Every sample on a ring lies at distance r, so the reported distance is r
                        // up to float rounding.
                        float distSq = (px - wx) * (px - wx) + (pz - wz) * (pz - wz);
                        if (distSq < bestSq)
                        {
                            bestSq = distSq;
                            bestDir = new Vector3(px - wx, 0f, pz - wz);
                            found = true;
                        }
                    }
                }
                if (found)
                {
                    awayDir = (-bestDir).normalized;
                    oceanDist = Mathf.Sqrt(bestSq);
                    return true;
                }
            }
            // On failure, awayDir stays zero and oceanDist stays maxR.
            return false;
        }

        internal static void ClearCanalRouteCache()
        {
            lock (_canalRouteLock)
            {
                _canalRouteCache.Clear();
            }
        }

        // Canal centerline from ctr toward inland, routed around nearby
        // locations; cached by the rounded center (null results included).
        private static List<Vector3> GetCanalRoute(Vector3 ctr, Vector3 inland, float inlandGoal)
        {
            // Key from the center rounded to 4 m cells; centers rounding to the same cells share
            // one cached route.
            long key = Mathf.RoundToInt(ctr.x / 4f) * 73856093L ^ Mathf.RoundToInt(ctr.z / 4f) * 19349663L;
            lock (_canalRouteLock)
            {
                // The lookup and the store are in separate lock sections, so two threads missing
                // the same key may both route it; the later store wins.
                if (_canalRouteCache.TryGetValue(key, out List<Vector3> cached))
                    return cached;
            }
            List<Vector3> route = null;
            var locs = _locationPositions;
            // With fewer than three known locations no routing happens, and a null route is cached
            // for this key.
            if (locs.Count >= 3)
            {
                // Only locations within inlandGoal + 300 m of the center become obstacles, each
                // with a radius of at least 10 m.
                float reachSq = (inlandGoal + 300f) * (inlandGoal + 300f);
                var sites = new List<CanalRouter.Site>();
                for (int i = 0; i < locs.Count; i++)
                {
                    // Item1 is a 2D position whose y component is world z.
                    float dx = locs[i].Item1.x - ctr.x;
                    float dz = locs[i].Item1.y - ctr.z;
                    if (dx * dx + dz * dz > reachSq) continue;
                    float radius = Mathf.Max(locs[i].Item2, 10f);
                    sites.Add(new CanalRouter.Site(locs[i].Item1.x, locs[i].Item1.y, radius));
                }
                var ends = new List<(Vector2, Vector2)>
                {
                    (new Vector2(ctr.x, ctr.z), new Vector2(inland.x, inland.z))
                };
                var routeParams = new CanalRouter.Params { InlandGoal = inlandGoal };
                List<List<Vector2>> paths = CanalRouter.Route(sites, ends, routeParams, out int _, out int _);
                // Only a first path of two or more points counts; its points are lifted to the
                // river water level.
                if (paths.Count > 0 && paths[0] != null && paths[0].Count >= 2)
                {
                    route = new List<Vector3>(paths[0].Count);
                    foreach (Vector2 p in paths[0])
                        route.Add(new Vector3(p.x, RiverWaterLevel, p.y));
                }
            }
            lock (_canalRouteLock)
            {
                // Null results are cached too, so a failed route is not retried until
                // ClearCanalRouteCache runs.
                _canalRouteCache[key] = route;
            }
            return route;
        }

        // First fill pass: per column the ground height, location and river
        // protection and the bilerped floor/gradient fields, then per voxel
        // the pipeline's signed distance (or the composer's run SDF), faded
        // toward the plain heightfield by the floor, river and location bands.
        private static void FillPhase1(float[] buf, int bw, int bh, int extLo, float s, int ox, int oz, int overlap,
            WorldGenerator wg, int cw4, List<(Vector2 pos, float radius)> nearbyLocs, HeightGrid heightGrid = null)
        {
            ModeDefinition[] pipeline = _pipeline;
            int modeCount = pipeline.Length;
            int cell = CellVox;
            float invCell = 1f / cell;
            if (_modeColCtx == null || _modeColCtx.Length < modeCount)
                _modeColCtx = new ModeColCtx[modeCount];
            for (int cx = 0; cx < bw; cx++)
            {
                for (int cz = 0; cz < bw; cz++)
                {
                    int gx = ox - overlap + cx;
                    int gz = oz - overlap + cz;
                    float worldX = gx * s;
                    float worldZ = gz * s;
                    // Coarse-cell coordinates for the per-cell 2D arrays. Example: cell 4, cx = 9
                    // gives cell 2 with fx = 0.25. The far corner is clamped to the last of cw4
                    // cells.
                    int bx0 = cx / cell;
                    int bz0 = cz / cell;
                    int bx1 = Math.Min(bx0 + 1, cw4 - 1);
                    int bz1 = Math.Min(bz0 + 1, cw4 - 1);
                    float fx = cx % cell * invCell;
                    float fz = cz % cell * invCell;
                    int i00 = bx0 * cw4 + bz0;
                    int i10 = bx1 * cw4 + bz0;
                    int i01 = bx0 * cw4 + bz1;
                    int i11 = bx1 * cw4 + bz1;
                    float flDepth = BL(_cb.bk2dFlD, i00, i10, i01, i11, fx, fz);
                    float flFade = BL(_cb.bk2dFlFade, i00, i10, i01, i11, fx, fz);
                    float flLevel = BL(_cb.bk2dFlLevel, i00, i10, i01, i11, fx, fz);

                    float groundH;
                    if (heightGrid != null)
                    {
                        groundH = heightGrid[cx - overlap, cz - overlap] * s;
                    }
                    else if (wg == null)
                    {
                        groundH = 0f;
                    }
                    else
                    {
                        // gx in the high 32 bits and gz as unsigned low bits form a unique key per
                        // column.
                        long key = (long)gx << 32 | (uint)gz;
                        if (!_heightCache.TryGetValue(key, out groundH))
                        {
                            groundH = GroundHeight(worldX, worldZ, wg);
                            // During a parallel bake the height cache is only read, not written.
                            if (!_parallelBakeActive)
                                _heightCache[key] = groundH;
                        }
                    }

                    float locFac = 1f;
                    float locDome = 0f;
                    float locDomeTop = 1e9f;
                    RiverColumn(worldX, worldZ, wg, out float riverSuppress, out float riverDomeTop);
                    float effectiveH = groundH;
                    if ((_protectLocations || _flatPlaneLocations) && nearbyLocs.Count > 0)
                    {
                        float minFac = 1f;
                        float locH = groundH;
                        for (int li = 0; li < nearbyLocs.Count; li++)
                        {
                            // The lowest factor over nearby locations wins, and the height at that
                            // location's center becomes the reference height.
                            float fac = LocFactor(nearbyLocs[li], worldX, worldZ);
                            if (fac < minFac)
                            {
                                minFac = fac;
                                locH = wg != null ? wg.GetHeight(nearbyLocs[li].pos.x, nearbyLocs[li].pos.y) : groundH;
                            }
                        }
                        if (_protectLocations)
                        {
                            locFac = minFac;
                            locDome = 1f - minFac;
                            if (_locDomeHeight > 0f)
                            {
                                // Same quarter-circle dome profile as rivers, driven by 1 -
                                // minFac.
                                float dome = Mathf.Sqrt(Mathf.Clamp01(locDome * (2f - locDome)));
                                locDomeTop = locH + _locDomeHeight * dome;
                            }
                        }
                        // Flattening pulls the effective ground toward the location height, fully
                        // where minFac is 0.
                        if (_flatPlaneLocations)
                            effectiveH = Mathf.Lerp(locH, groundH, minFac);
                    }

                    // Gradient and blur fields use a (cw4+1)² node grid, so mx+1 and mz+1 need no
                    // clamp.
                    int stride = cw4 + 1;
                    int mx = cx / cell;
                    int mz = cz / cell;
                    int m00 = mx * stride + mz;
                    int m10 = (mx + 1) * stride + mz;
                    int m01 = mx * stride + (mz + 1);
                    int m11 = (mx + 1) * stride + (mz + 1);
                    float gradX = BL(_cb.bk2dTgX, m00, m10, m01, m11, fx, fz);
                    float gradZ = BL(_cb.bk2dTgZ, m00, m10, m01, m11, fx, fz);
                    float gradLen = Mathf.Sqrt(gradX * gradX + gradZ * gradZ);
                    // Bilinear blending can shorten or cancel the unit tangents, so the result is
                    // renormalized, with (1, 0) for near-zero lengths.
                    if (gradLen > 0.001f)
                    {
                        gradX /= gradLen;
                        gradZ /= gradLen;
                    }
                    else
                    {
                        gradX = 1f;
                        gradZ = 0f;
                    }
                    float blurH = BL(_cb.bk2dBlurH, m00, m10, m01, m11, fx, fz);
                    float gradMag = BL(_cb.bk2dGradMag, m00, m10, m01, m11, fx, fz);
                    var col = new ColumnCtx
                    {
                        worldX = worldX, worldZ = worldZ, effectiveH = effectiveH, locFac = locFac,
                        blurH = blurH, gradMag = gradMag, gradDirX = gradX, gradDirZ = gradZ,
                        bfx = fx, bfz = fz,
                        b200 = i00, b210 = i10, b201 = i01, b211 = i11,
                        b3_00 = i00 * bh, b3_10 = i10 * bh, b3_01 = i01 * bh, b3_11 = i11 * bh,
                        md200 = m00, md210 = m10, md201 = m01, md211 = m11,
                        cw4 = cw4, bh = bh, cx = cx, cz = cz, bw = bw
                    };
                    // In composer mode the per-mode column and voxel hooks are skipped entirely;
                    // distances come from the precomputed _runSDF.
                    bool composer = _composeMode == 1;
                    if (!composer)
                    {
                        foreach (ModeDefinition mode in pipeline)
                            mode.PrepareColumn(ref _cb, in col);
                    }
                    // The floor is the deeper limit below effective ground, but never lower than
                    // the bilinear floor level.
                    float floorY = Mathf.Max(effectiveH - flDepth, flLevel);
                    for (int cy = 0; cy < bh; cy++)
                    {
                        float worldY = (extLo + cy) * s;
                        float baseSd = worldY - effectiveH;
                        float sd;
                        if (composer)
                        {
                            int runY = CellVoxY;
                            // Run samples per coarse column: ceil(bh/runY) + 1. Example: bh 34,
                            // runY 8 gives 6, and cy = 33 gives ry = 4, fy = 0.125.
                            int runLen = (bh + runY - 1) / runY + 1;
                            int ry = cy / runY;
                            // Keeps ry + 1 inside the run so the upper sample exists.
                            if (ry > runLen - 2) ry = runLen - 2;
                            float fy = (cy - ry * runY) / (float)runY;
                            int r00 = col.b200 * runLen;
                            int r10 = col.b210 * runLen;
                            int r01 = col.b201 * runLen;
                            int r11 = col.b211 * runLen;
                            // _runSDF holds runLen vertical samples per coarse column; corners are
                            // blended bilinearly, then lo and hi linearly in y.
                            float lo = Bilerp(_runSDF[r00 + ry], _runSDF[r10 + ry], _runSDF[r01 + ry], _runSDF[r11 + ry], col.bfx, col.bfz);
                            float hi = Bilerp(_runSDF[r00 + ry + 1], _runSDF[r10 + ry + 1], _runSDF[r01 + ry + 1], _runSDF[r11 + ry + 1], col.bfx, col.bfz);
                            sd = lo + (hi - lo) * fy;
                        }
                        else
                        {
                            sd = baseSd;
                            var vox = new VoxelCtx
                            {
                                worldX = worldX, worldY = worldY, worldZ = worldZ, effectiveH = effectiveH,
                                cy = cy, locFac = locFac, floorY = floorY, floorFade = flFade
                            };
                            // Each mode edits sd in place in pipeline order, starting from the
                            // plain heightfield distance.
                            foreach (ModeDefinition mode in pipeline)
                                mode.ComputeVoxel(ref sd, in vox);
                        }
                        // 0 at or below floorY, rising to 1 at floorY + flFade; with no fade the
                        // floor has no effect.
                        float floorFactor = flFade > 0f ? Mathf.Clamp01((worldY - floorY) / flFade) : 1f;
                        float riverFactor = 1f - riverSuppress * DomeBandFactor(worldY, riverDomeTop, _riverBandFade);
                        // With a location dome, protection applies below the dome top and fades
                        // above it; without one, the column factor locFac is used at every height.
                        float locFactor = _locDomeHeight > 0f ? 1f - locDome * DomeBandFactor(worldY, locDomeTop, _locBandFade) : locFac;
                        // The product of factors scales the pipeline's change: 1 keeps it fully, 0
                        // restores baseSd. Example: river suppress 0.6 below its dome gives a
                        // factor 0.4.
                        buf[(cx * bh + cy) * bw + cz] = baseSd + (sd - baseSd) * locFactor * riverFactor * floorFactor;
                    }
                }
            }
        }

        // Logs, once per session, every loaded prefab name containing a
        // rock/ore/loot keyword. Retried while the scene is not up yet.
        private static void CaveContentDump()
        {
            if (_ccDumped) return;
            // The flag is set before the work and reset only if the scene is not up yet, so the
            // next call retries.
            _ccDumped = true;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                _ccDumped = false;
                return;
            }
            string[] keywords = { "mine", "ore", "vein", "copper", "tin", "silver", "obsidian", "flint", "mud", "scrap", "rock", "giant", "sword", "helm", "skull", "rib", "bone", "corpse", "remains" };
            var matches = new List<string>();
            try
            {
                // The prefab table is read by reflection from a non-public field; any failure is
                // logged as a warning and the names collected so far are still printed.
                var named = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(scene) as System.Collections.IDictionary;
                if (named != null)
                {
                    foreach (object value in named.Values)
                    {
                        if (!(value is GameObject go)) continue;
                        string lower = go.name.ToLowerInvariant();
                        foreach (string keyword in keywords)
                        {
                            if (lower.Contains(keyword))
                            {
                                matches.Add(go.name);
                                // Stops at the first matching keyword so each prefab is listed
                                // once.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[PT-cave] prefab dump failed: " + ex.Message);
            }
            // Sorting gives a stable, comparable log line.
            matches.Sort();
            Log.LogInfo(string.Format("[PT-cave] prefab names matching ore/rock keywords ({0}): {1}", matches.Count, string.Join(", ", matches)));
        }

        // Deterministic hash of (ix, iy, iz, salt) and the world seed to [0, 1).
        private static float CCRand(int ix, int iy, int iz, int salt)
        {
            // FNV-1a style mixing with the standard 32-bit offset basis and prime, one 32-bit word
            // per step. The MurmurHash3 32-bit finalizer follows to spread the bits.
            uint h = 2166136261u;
            h = (h ^ (uint)salt) * 16777619u;
            h = (h ^ (uint)WorldSeed()) * 16777619u;
            h = (h ^ (uint)ix) * 16777619u;
            h = (h ^ (uint)iy) * 16777619u;
            h = (h ^ (uint)iz) * 16777619u;
            h = (h ^ (h >> 16)) * 2246822507u;
            h = (h ^ (h >> 13)) * 3266489909u;
            // The low 24 bits divided by 2^24 give values in [0, 1) with 2^-24 resolution, exactly
            // representable as float. The same inputs and seed always give the same value.
            return ((h ^ (h >> 16)) & 16777215u) / 16777216f;
        }
    }
}
