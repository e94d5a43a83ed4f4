/*
 * Reports and computes how the cave profiles and per-mode parameters of nearby biomes blend at one
 * world point. ProbeBlend and PointBlendProfile both call SetupPointBlend for the cell grid, then
 * call RunBiomeBFS once per shipped biome and read the hop count for the centre cell from the
 * shared _biomeDist before the next biome's run. Each hop count becomes a linear or smoothstep
 * falloff weight over _biomeBlendRadius. ProbeBlend also adds a coast-proximity Ocean term,
 * pipeline-parameter blends and terrain, gradient and noise inputs to its log. RiverWeightFn
 * caches a reflected delegate per WorldGenerator, and BL does bilinear interpolation.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MoonSharp.Interpreter;
using Voxheim.API;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;
using Unity.Collections;
using Unity.Jobs;
using Random = System.Random;
using UnityEngine.SceneManagement;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Logs the biome blend, pipeline parameters and input features at a point.
        private static void ProbeBlend(float worldX, float worldZ, float worldY, WorldGenerator wg, float s) {
            // Snapshot the static dictionary once so every lookup below sees the same map.
            var profiles = _biomeProfiles;

            // Reuse the bake's union/scan/BFS/normalize so they cannot drift.
            var shipped = SetupPointBlend(worldX, worldZ, wg, s, out var coarseStep,
                out var cellCount, out var occ, out var maxHops, out var center);
            // Only `frac > 0` slots get a row.
            var sample = new StringBuilder();
            sample.Append("  center cell fractions: ");
            foreach (var (biome, slot) in shipped) {
                // _biomeFrac holds MaxBiomeSlots fractions per cell, so a cell's row starts at
                // cell * MaxBiomeSlots.
                if (_biomeFrac[center * MaxBiomeSlots + slot] <= 0f) continue;
                sample.Append($"{(Heightmap.Biome)biome}={_biomeFrac[center * MaxBiomeSlots + slot]:F2} ");
            }
            ProbeLog(sample.ToString());

            // Run BFS per biome and render the same contributions the loop writes.
            var totW = 0f;
            var contribs = new System.Collections.Generic.List<(string label, int hops, float frac, float weight, CaveProfile prof)>();

            foreach (var (biome, slot) in shipped) {
                // Each BFS overwrites _biomeDist, so the centre value must be read before the next
                // biome's run.
                RunBiomeBFS(slot, cellCount, occ, maxHops);
                var hops = _biomeDist[center];
                if (hops > maxHops) continue;

                // Example: hops=1, coarseStep=16, radius=64 gives rawDist=0.25, so the weight is
                // 0.84375 with smoothstep or 0.75 linear.
                var rawDist = hops * coarseStep / _biomeBlendRadius;
                var w = _biomeBlendSmooth
                    ? 1f - rawDist * rawDist * (3f - 2f * rawDist)
                    : 1f - rawDist;
                // Once rawDist reaches 1 both curves give 0 or less, so biomes beyond the blend
                // radius drop out.
                if (w <= 0f) continue;
                // At hops==0 the cell isn't fully inside this biome — multiply by
                // the per-cell fraction so partial-inside cells contribute proportionally.
                var frac = hops == 0 ? _biomeFrac[center * MaxBiomeSlots + slot] : 1f;
                w *= frac;
                if (w <= 0f) continue;

                totW += w;
                // A biome with no configured profile falls back to CaveProfile.Default.
                var prof = profiles.TryGetValue((Heightmap.Biome)biome, out var p) ? p : CaveProfile.Default;
                contribs.Add(($"{(Heightmap.Biome)biome}", hops, frac, w, prof));
            }

            // Apply the bake's coast-proximity weight to Ocean.
            var oceanW = 0f;
            if (_coastFade > 0f) {
                var h = GroundHeight(worldX, worldZ, wg);
                // Ground at water level gives weight 1, ground coastFade above it gives 0, and
                // anything below the water level clamps to 1.
                oceanW = 1f - Mathf.Clamp01((h - RiverWaterLevel) / _coastFade);
                if (oceanW > 0f) {
                    var oceanProf = profiles.TryGetValue(Heightmap.Biome.Ocean, out var oceanCp) ? oceanCp : CaveProfile.Default;
                    totW += oceanW;
                    contribs.Add(("Ocean(coast)", 0, oceanW, oceanW, oceanProf));
                }
            }

            // Return before invTotW is computed, which would divide by zero.
            if (totW <= 0f) {
                ProbeLog("  no biome contribution (totW=0)");
                return;
            }

            ProbeLog($"  blendRadius={_biomeBlendRadius} coastFade={_coastFade:F0} coarseStep={coarseStep:F1} maxHops={maxHops}  totW={totW:F3}");
            foreach (var (label, hops, frac, weight, prof) in contribs) {
                var normW = weight / totW;
                var distWu = (float)hops * coarseStep;
                ProbeLog($"  [{label}]  dist={distWu:F0}wu ({hops} hops)  seedFrac={frac:F2}  weight={weight:F3}  normW={normW:P0}  blur={prof.blur_passes:F0}  floorDepth={prof.floorDepth:F1}");
            }

            // Blend the profile fields using the same weights the cave bake uses.
            var invTotW = 1f / totW;
            // Weighted means of the profile fields over every contribution, coast Ocean included.
            var fblur = contribs.Sum(c => c.weight * c.prof.blur_passes) * invTotW;
            var ffloor = contribs.Sum(c => c.weight * c.prof.floorDepth) * invTotW;
            ProbeLog($"  → blended: blur={fblur:F1}  floorDepth={ffloor:F1}  pipeline={_pipeline.Length} modes");
            var paramsByBiome = _biomeParams;
            var pipelineSnap = _pipeline;

            // Pipeline-mode parameter blend, sharing the same weights the cave-profile
            // blend just iterated.
            for (var mi = 0; mi < pipelineSnap.Length; mi++) {
                var mode = pipelineSnap[mi];
                var alloc = mode.ParamCount;
                if (alloc == 0) continue;
                var accum = new float[alloc];
                var totMul = 0f;
                foreach (var (biomeLabel, _, _, w, _) in contribs) {
                    Heightmap.Biome b;
                    // Labels are parsed back to the enum; "Ocean(coast)" fails to parse and so
                    // uses Ocean's parameters.
                    if (!Enum.TryParse<Heightmap.Biome>(biomeLabel, out b)) b = Heightmap.Biome.Ocean;
                    var blk = paramsByBiome.TryGetValue(b, out var b2) ? b2 : Array.Empty<float[]>();
                    var p = mi < blk.Length ? blk[mi] : null;
                    var has = p != null;
                    // totMul sums only the weights of biomes that define parameters for this mode,
                    // while totW still counts every biome.
                    if (has) totMul += w;
                    for (var pi = 0; pi < alloc; pi++) {
                        // A biome without parameters for this mode adds nothing to any index,
                        // though its weight remains in totW.
                        if (pi > 0 && !has) continue;
                        accum[pi] += w * (p != null && pi < p.Length ? p[pi] : 0f);
                    }
                }
                var blended = new float[alloc];
                ModeDefinition.BlendParams(blended, accum, totW, totMul, alloc);
                // Modes whose blended first parameter is zero or less are left out of the log.
                if (blended[0] <= 0f) continue;
                var sb = new StringBuilder();
                sb.Append($"    [{mi}] {mode.Name}  ");
                var pn = mode.ParamNames;
                for (var pi = 0; pi < alloc; pi++)
                    sb.Append($"{(pi < pn.Length ? pn[pi] : pi.ToString())}={blended[pi]:G4}  ");
                ProbeLog(sb.ToString());
            }

            // Recompute the per-cell inputs at this point (world-space).
            ProbeLog($"  input features at ({worldX:F1}, {worldY:F1}, {worldZ:F1}):");
            var terrainH = GroundHeight(worldX, worldZ, wg);
            ProbeLog($"    terrain_h={terrainH:F2}");

            // Zone origin on the 64-block grid.
            var gridOffset = (-(int)(32f / s) % 64 + 64) % 64;
            // Example with s=1 and worldX=100: (100-32)/64 floors to 1, giving zoneX=96.
            var zoneX = (int)Math.Floor((worldX / s - gridOffset) / 64f) * 64 + gridOffset;
            var zoneZ = (int)Math.Floor((worldZ / s - gridOffset) / 64f) * 64 + gridOffset;
            var (yLo, yHi) = ComputeYBoundsPublic(zoneX, zoneZ, 64, s, wg);
            // Example: s=1 gives max(24, 52)=52, and s=4 gives max(24, 16)=24.
            var yMarginLo = Mathf.Max(24, (int)Mathf.Ceil(48f / s) + 4);
            var hExtLo = (yLo - yMarginLo) * s;
            var hExtHi = (yHi + 24) * s;
            ProbeLog($"    zone ox={zoneX} oz={zoneZ}  yLo={yLo} yHi={yHi}  extLo≈{hExtLo:F0}wu extHi≈{hExtHi:F0}wu");

            // Print the gradient features.
            var gradDist = 4f;
            // Central differences across 2*gradDist world units on each axis.
            var dh_dx = GroundHeight(worldX + gradDist, worldZ, wg)
                      - GroundHeight(worldX - gradDist, worldZ, wg);
            var dh_dz = GroundHeight(worldX, worldZ + gradDist, wg)
                      - GroundHeight(worldX, worldZ - gradDist, wg);
            // niFlat is the slope per unit. niSafe is the raw difference length, floored at 1e-6
            // so flat ground yields a zero direction rather than NaN.
            var niFlat = Mathf.Sqrt(dh_dx * dh_dx + dh_dz * dh_dz) / (2f * gradDist);
            var niSafe = Mathf.Max(niFlat * 2f * gradDist, 1e-6f);
            var grad_dirx = dh_dx / niSafe;
            var grad_dirz = dh_dz / niSafe;
            // The tangent is the gradient direction rotated 90 degrees, so it runs along the
            // height contour.
            var tan_x = -grad_dirz;
            var tan_z =  grad_dirx;
            ProbeLog($"    grad_dirx={grad_dirx:F3}  grad_dirz={grad_dirz:F3}  grad_mag={niFlat:F4}");
            ProbeLog($"    tangent_x={tan_x:F3}  tangent_z={tan_z:F3}");

            // Sample the shared noise pool at the probe point.
            if (_noisePool != null) {
                var pool = _noisePool;
                // Clamp so a _noiseCount larger than the pool cannot index past its end.
                var cnt = Mathf.Min(_noiseCount, pool.Length);
                var noiseLine = new StringBuilder();
                noiseLine.Append("    noise: ");
                for (var ni = 0; ni < cnt; ni++)
                    noiseLine.Append($"n{ni + 1}={pool[ni].GetNoise(worldX, worldY, worldZ):F3}  ");
                ProbeLog(noiseLine.ToString());
            }
        }

        // Weighted blend of the cave profiles of the biomes around a point.
        private static CaveProfile PointBlendProfile(float worldX, float worldZ,
                                                      WorldGenerator wg, float s) {
            // Uses the same falloff and hop-0 fraction as ProbeBlend but has no coast Ocean term,
            // and accumulates whole profiles instead of logging them.
            var profiles = _biomeProfiles;
            // Reuse the bake's find/scan setup.
            var shipped = SetupPointBlend(worldX, worldZ, wg, s, out var coarseStep,
                out var cellCount, out var occ, out var maxHops, out var center);

            var blended = default(CaveProfile);
            var blendW = 0f;
            foreach (var (biome, slot) in shipped) {
                RunBiomeBFS(slot, cellCount, occ, maxHops);
                var hops = _biomeDist[center];
                if (hops > maxHops) continue;

                var rawDist = hops * coarseStep / _biomeBlendRadius;
                var w = _biomeBlendSmooth
                    ? 1f - rawDist * rawDist * (3f - 2f * rawDist)
                    : 1f - rawDist;
                if (w <= 0f) continue;
                // Per-cell fraction at hop 0 — proportional weighting for partial-inside cells.
                if (hops == 0) w *= _biomeFrac[center * MaxBiomeSlots + slot];
                if (w <= 0f) continue;

                var prof = profiles.TryGetValue((Heightmap.Biome)biome, out var cp) ? cp : CaveProfile.Default;
                AccumulateProfile(ref blended, ref blendW, in prof, w);
            }

            NormalizeProfile(ref blended, blendW);
            return blended;
        }

        // Get the world's real GetRiverWeight (population density), or null.
        private static RiverWeightDel RiverWeightFn(WorldGenerator wg) {
            // The cached delegate is bound to one WorldGenerator instance, so it is reused only
            // for that same instance and rebuilt for any other.
            if (wg == null) return null;
            if (_riverWeightFn != null && ReferenceEquals(_riverWeightWg, wg)) return _riverWeightFn;
            var mi = typeof(WorldGenerator).GetMethod("GetRiverWeight",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (mi == null) {
                Log.LogWarning("[ProceduralTerrain] riverProtect: WorldGenerator.GetRiverWeight not found — river protection disabled.");
                return null;
            }
            // Binds the non-public instance method to wg, so the method's signature must match
            // RiverWeightDel or delegate creation throws.
            _riverWeightFn = (RiverWeightDel)Delegate.CreateDelegate(typeof(RiverWeightDel), wg, mi);
            _riverWeightWg = wg;
            return _riverWeightFn;
        }

        /// <summary>
        /// Interpolates along x between the i00/i10 and i01/i11 pairs, then along z. For example,
        /// fx=0.5 and fz=0 returns the mean of a[i00] and a[i10].
        /// </summary>
        internal static float BL(float[] a, int i00, int i10, int i01, int i11, float fx, float fz)
            => Mathf.Lerp(Mathf.Lerp(a[i00], a[i10], fx), Mathf.Lerp(a[i01], a[i11], fx), fz);
    }
}
