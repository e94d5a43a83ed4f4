/*
 * Builds blended cave settings for a world point by sampling biomes on a coarse square grid
 * centred on it and weighting each biome by how many grid steps away its nearest cell lies.
 * SetupPointBlend fills the static scratch arrays and the biome-to-slot map. RunBiomeBFS then
 * writes hop distances for one slot into the same shared buffers. PointBlendProfile and ProbeBlend
 * read those distances right after each BFS, so the call order matters. ProbeBlend repeats the
 * weighting, logs every contribution, mode parameter and terrain feature, and RiverWeightFn caches
 * a delegate bound to a non-public WorldGenerator method.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using VoxelLib;
using VoxelLib.Sources;
using Voxel = VoxelLib.Voxel;

namespace ProceduralTerrain;

public partial class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// Divides by s, clamps to [-1, 1] and scales to ±127. For example, sdf=0.5 and s=1 gives 63.5,
  /// which Math.Round's default half-to-even rounding turns into 64.
  /// </summary>
  internal static sbyte ToSDFByte(float sdf, float s)
  {
    return (sbyte)Math.Round(Mathf.Clamp(sdf / s, -1f, 1f) * 127f);
  }

  /// <summary>
  /// Polynomial smooth max: h is 1 when a equals b and reaches 0 once |a-b| ≥ k, adding up to k/4
  /// above the plain max. For example, a=b=1 and k=2 gives 1.5. k must be nonzero because it is a
  /// divisor.
  /// </summary>
  internal static float SmoothMax(float a, float b, float k)
  {
    float h = Mathf.Max(k - Mathf.Abs(a - b), 0f) / k;
    return Mathf.Max(a, b) + h * h * k * 0.25f;
  }

  // ---------------------------------------------------------------------
  // Per-point biome blending (BiomeBlendRadius > 0)
  // ---------------------------------------------------------------------

  internal static float BL(float[] a, int i00, int i10, int i01, int i11, float fx, float fz)
  {
    // Bilinear interpolation: lerps along x on both rows, then along z between the results.
    return Mathf.Lerp(Mathf.Lerp(a[i00], a[i10], fx), Mathf.Lerp(a[i01], a[i11], fx), fz);
  }

  // BFS distances from the cells holding the slot, capped at maxHops.
  // Operates on the shared scratch buffer _biomeFrac[gi*MaxBiomeSlots+slot].
  private static void RunBiomeBFS(int slot, int pcw, int pgSize, int maxHops)
  {
    // srcs is the queue read position and tail the write position.
    var srcs = 0;
    var tail = 0;
    for (var gi = 0; gi < pgSize; gi++)
    {
      // Every cell with any fraction of this slot is a distance-0 source; all others start
      // unreached at int.MaxValue.
      if (_biomeFrac[gi * MaxBiomeSlots + slot] > 0f)
      {
        _biomeDist[gi] = 0;
        _biomeBfsQ[tail++] = gi;
      }
      else
      {
        _biomeDist[gi] = int.MaxValue;
      }
    }
    while (srcs < tail)
    {
      var gi = _biomeBfsQ[srcs++];
      var nd = _biomeDist[gi] + 1;
      // Cells already at maxHops do not expand, so cells farther out keep int.MaxValue.
      if (nd > maxHops)
      {
        continue;
      }

      // gi is row-major with pcw cells per row, and the four bounds checks stop neighbours from
      // wrapping across rows.
      var qr = gi / pcw;
      var qc = gi % pcw;
      if (qr > 0)
      {
        var ngi = gi - pcw;
        // The strict comparison plus BFS order, where distances never decrease, means each cell is
        // queued at most once, so a queue of pgSize entries is enough.
        if (_biomeDist[ngi] > nd)
        {
          _biomeDist[ngi] = nd;
          _biomeBfsQ[tail++] = ngi;
        }
      }

      if (qr < pcw - 1)
      {
        var ngi = gi + pcw;
        if (_biomeDist[ngi] > nd)
        {
          _biomeDist[ngi] = nd;
          _biomeBfsQ[tail++] = ngi;
        }
      }

      if (qc > 0)
      {
        var ngi = gi - 1;
        if (_biomeDist[ngi] > nd)
        {
          _biomeDist[ngi] = nd;
          _biomeBfsQ[tail++] = ngi;
        }
      }

      if (qc < pcw - 1)
      {
        var ngi = gi + 1;
        if (_biomeDist[ngi] > nd)
        {
          _biomeDist[ngi] = nd;
          _biomeBfsQ[tail++] = ngi;
        }
      }
    }
  }

  /// <summary>
  /// Adds w to totW and w times each of the eight blended fields to acc; any other CaveProfile
  /// fields are left untouched.
  /// </summary>
  private static void AccumulateProfile(ref CaveProfile acc, ref float totW, in CaveProfile prof, float w)
  {
    totW += w;
    acc.blur_passes += w * prof.blur_passes;
    acc.perona_k += w * prof.perona_k;
    acc.perona_lambda += w * prof.perona_lambda;
    acc.floorDepth += w * prof.floorDepth;
    acc.floorFade += w * prof.floorFade;
    acc.floorLevel += w * prof.floorLevel;
    acc.extendUp += w * prof.extendUp;
    acc.composeSmoothY += w * prof.composeSmoothY;
  }

  private static void NormalizeProfile(ref CaveProfile p, float totW)
  {
    // With no weight the profile is returned as it is, which from PointBlendProfile means the
    // all-default value.
    if (totW <= 0f)
    {
      return;
    }

    float inv = 1f / totW;
    p.blur_passes *= inv;
    p.perona_k *= inv;
    p.perona_lambda *= inv;
    p.floorDepth *= inv;
    // Keeps the fade from exceeding the blended floor depth.
    p.floorFade = Mathf.Min(p.floorFade * inv, p.floorDepth);
    p.floorLevel *= inv;
    p.extendUp *= inv;
    p.composeSmoothY *= inv;
  }

  private static Dictionary<int, int> SetupPointBlend(float worldX, float worldZ, WorldGenerator wg, float s,
    out float coarseStep, out int pcw, out int pgSize, out int maxHops, out int center)
  {
    // For example, radius 100 and coarseStep 32 gives N_margin=5, pcw=11, pgSize=121, maxHops=4
    // and center=60.
    coarseStep = CellVox * s;
    int N_margin = (int)(_biomeBlendRadius / coarseStep) + 2;
    pcw = 1 + 2 * N_margin;
    pgSize = pcw * pcw;
    maxHops = (int)(_biomeBlendRadius / coarseStep) + 1;
    center = N_margin * pcw + N_margin;

    int needed = pgSize * MaxBiomeSlots;
    if (_biomeFrac == null || _biomeFrac.Length < needed)
    {
      _biomeFrac = new float[needed];
    }

    // Only the needed prefix is cleared, because the buffer may be larger from an earlier call.
    Array.Clear(_biomeFrac, 0, needed);

    if (_biomeDist == null || _biomeDist.Length < pgSize)
    {
      _biomeDist = new int[pgSize];
    }

    if (_biomeBfsQ == null || _biomeBfsQ.Length < pgSize)
    {
      _biomeBfsQ = new int[pgSize];
    }

    // Maps a biome id to a slot index, assigned in first-seen order.
    var slotMap = new Dictionary<int, int>(MaxBiomeSlots);
    // Each cell gets four sub-samples worth 0.25 each, so a cell's fractions sum to at most 1.
    float weight = 0.25f;

    for (int j = 0; j < pcw; j++)
    {
      for (int i = 0; i < pcw; i++)
      {
        float cx = worldX + (j - N_margin) * coarseStep;
        float cz = worldZ + (i - N_margin) * coarseStep;
        int gi = (j * pcw + i) * MaxBiomeSlots;
        for (int dx = 0; dx < 2; ++dx)
        {
          for (int dz = 0; dz < 2; ++dz)
          {
            // The sub-samples sit at 0.25 and 0.75 of the cell size from (cx, cz). The j index
            // runs along X and i along Z, so j is the BFS row.
            var b = (int)wg.GetBiome(cx + ((dx + 0.5f) * coarseStep) / 2, cz + ((dz + 0.5f) * coarseStep) / 2, 0.02f);
            if (!slotMap.TryGetValue(b, out var slot))
            {
              // Biomes first seen after all slots are taken are dropped, so that cell's fractions
              // sum below 1.
              if (slotMap.Count >= MaxBiomeSlots)
              {
                continue;
              }

              slot = slotMap.Count;
              slotMap[b] = slot;
            }

            _biomeFrac[gi + slot] += weight;
          }
        }
      }
    }

    return slotMap;
  }

  private static void ProbeLog(string msg)
  {
    // Writes to the BepInEx log and, when one exists, to the in-game console.
    Log.LogInfo(msg);
    Console.instance?.Print(msg);
  }

  // ---------------------------------------------------------------------
  // Probe dump: show what the pipeline sees at a world point (for diagnosing terrain/creature issues)
  // ---------------------------------------------------------------------
  private static void ProbeBlend(float worldX, float worldZ, float worldY, WorldGenerator wg, float s)
  {
    var profiles = _biomeProfiles;
    var slotMap = SetupPointBlend(worldX, worldZ, wg, s,
      out var coarseStep, out var pcw, out var pgSize, out var maxHops, out var center);

    var sb = new StringBuilder();
    sb.Append("  center cell fractions: ");
    foreach (var (biome, slot) in slotMap)
    {
      var frac = _biomeFrac[center * MaxBiomeSlots + slot];
      if (frac > 0f)
      {
        sb.Append($"{(Heightmap.Biome)biome}={frac:F2} ");
      }
    }
    ProbeLog(sb.ToString());

    var totW = 0f;
    var contribs = new List<(string Name, int Hops, float SeedFrac, float Weight, CaveProfile Profile)>();
    foreach (var (biome, slot) in slotMap)
    {
      RunBiomeBFS(slot, pcw, pgSize, maxHops);
      // Reads the distance at the centre cell only, right after the BFS for this slot overwrote
      // _biomeDist.
      var dist = _biomeDist[center];
      if (dist > maxHops)
      {
        continue;
      }

      // t is distance in world units over the radius, turned into a smoothstep or linear falloff.
      // For example, 2 hops at step 32 with radius 100 gives t=0.64, so w≈0.295 with smoothstep or
      // 0.36 linear.
      var t = dist * coarseStep / _biomeBlendRadius;
      var w = _biomeBlendSmooth ? 1f - t * t * (3f - 2f * t) : 1f - t;
      if (w <= 0f)
      {
        continue;
      }

      // Only a biome present in the centre cell is scaled by its fraction there; biomes reached
      // from neighbouring cells keep the full falloff weight.
      var seedFrac = dist == 0 ? _biomeFrac[center * MaxBiomeSlots + slot] : 1f;
      w *= seedFrac;
      if (w <= 0f)
      {
        continue;
      }

      totW += w;
      var prof = profiles.TryGetValue((Heightmap.Biome)biome, out var p) ? p : CaveProfile.Default;
      contribs.Add(($"{(Heightmap.Biome)biome}", dist, seedFrac, w, prof));
    }

    if (_coastFade > 0f)
    {
      var groundH = GroundHeight(worldX, worldZ, wg);
      // Ocean weight is 1 at or below RiverWaterLevel and falls linearly to 0 at _coastFade above
      // it.
      var coastW = 1f - Mathf.Clamp01((groundH - RiverWaterLevel) / _coastFade);
      if (coastW > 0f)
      {
        var oceanProf = profiles.TryGetValue(Heightmap.Biome.Ocean, out var op) ? op : CaveProfile.Default;
        totW += coastW;
        contribs.Add(("Ocean(coast)", 0, coastW, coastW, oceanProf));
      }
    }

    if (totW <= 0f)
    {
      ProbeLog("  no biome contribution (totW=0)");
      return;
    }

    ProbeLog($"  blendRadius={_biomeBlendRadius} coastFade={_coastFade:F0} coarseStep={coarseStep:F1} maxHops={maxHops}  totW={totW:F3}");
    foreach (var c in contribs)
    {
      var normW = c.Weight / totW;
      var distWu = c.Hops * coarseStep;
      ProbeLog($"  [{c.Name}]  dist={distWu:F0}wu ({c.Hops} hops)  seedFrac={c.SeedFrac:F2}  weight={c.Weight:F3}  normW={normW:P0}  blur={c.Profile.blur_passes:F0}  floorDepth={c.Profile.floorDepth:F1}");
    }

    var inv = 1f / totW;
    var blendedBlur = contribs.Sum(c => c.Weight * c.Profile.blur_passes) * inv;
    var blendedFloor = contribs.Sum(c => c.Weight * c.Profile.floorDepth) * inv;
    ProbeLog($"  → blended: blur={blendedBlur:F1}  floorDepth={blendedFloor:F1}  pipeline={_pipeline.Length} modes");

    var biomeParams = _biomeParams;
    var pipeline = _pipeline;
    for (int mi = 0; mi < pipeline.Length; mi++)
    {
      var mode = pipeline[mi];
      var paramCount = mode.ParamCount;
      if (paramCount == 0)
      {
        continue;
      }

      var sum = new float[paramCount];
      var presentW = 0f;
      foreach (var c in contribs)
      {
        // Contribution names are enum names; "Ocean(coast)" does not parse and falls back to
        // Ocean.
        if (!Enum.TryParse(c.Name, out Heightmap.Biome b))
        {
          b = Heightmap.Biome.Ocean;
        }

        var modeParams = biomeParams.TryGetValue(b, out var arr) ? arr : Array.Empty<float[]>();
        var vals = mi < modeParams.Length ? modeParams[mi] : null;
        var present = vals != null;
        if (present)
        {
          presentW += c.Weight;
        }

        // Parameter 0 sums over every contribution, with missing values counting as 0. Later
        // parameters come only from biomes that define this mode, and presentW collects their
        // weight for BlendParams.
        for (int k = 0; k < paramCount; k++)
        {
          if (k <= 0 || present)
          {
            sum[k] += c.Weight * (vals != null && k < vals.Length ? vals[k] : 0f);
          }
        }
      }

      var blended = new float[paramCount];
      ModeDefinition.BlendParams(blended, sum, totW, presentW, paramCount);
      // Modes whose blended first parameter is not positive are left out of the dump.
      if (blended[0] <= 0f)
      {
        continue;
      }

      var line = new StringBuilder();
      line.Append($"    [{mi}] {mode.Name}  ");
      var names = mode.ParamNames;
      for (int k = 0; k < paramCount; k++)
      {
        line.Append($"{(k < names.Length ? names[k] : k.ToString())}={blended[k]:G4}  ");
      }
      ProbeLog(line.ToString());
    }

    ProbeLog($"  input features at ({worldX:F1}, {worldY:F1}, {worldZ:F1}):");
    var terrainH = GroundHeight(worldX, worldZ, wg);
    ProbeLog($"    terrain_h={terrainH:F2}");

    // Snaps to a 64-voxel zone grid shifted by zoneOff. With s=1, zoneOff=32, so x=100 gives
    // origin floor(68/64)*64+32=96.
    var zoneOff = (-(int)(32f / s) % 64 + 64) % 64;
    var ox = (int)Math.Floor((worldX / s - zoneOff) / 64f) * 64 + zoneOff;
    var oz = (int)Math.Floor((worldZ / s - zoneOff) / 64f) * 64 + zoneOff;
    var (yLo, yHi) = ComputeYBoundsPublic(ox, oz, 64, s, wg);
    var pad = Mathf.Max(24, (int)Mathf.Ceil(48f / s) + 4);
    var extLo = (yLo - pad) * s;
    var extHi = (yHi + 24) * s;
    ProbeLog($"    zone ox={ox} oz={oz}  yLo={yLo} yHi={yHi}  extLo≈{extLo:F0}wu extHi≈{extHi:F0}wu");

    // Central differences over ±4 world units. norm equals the raw gradient length, so dir is a
    // unit vector; the 1e-6 floor avoids dividing by zero on flat ground.
    var h = 4f;
    var dhx = GroundHeight(worldX + h, worldZ, wg) - GroundHeight(worldX - h, worldZ, wg);
    var dhz = GroundHeight(worldX, worldZ + h, wg) - GroundHeight(worldX, worldZ - h, wg);
    var gradMag = Mathf.Sqrt(dhx * dhx + dhz * dhz) / (2f * h);
    var norm = Mathf.Max(gradMag * 2f * h, 1e-06f);
    var dirX = dhx / norm;
    var dirZ = dhz / norm;
    ProbeLog($"    grad_dirx={dirX:F3}  grad_dirz={dirZ:F3}  grad_mag={gradMag:F4}");
    ProbeLog($"    tangent_x={-dirZ:F3}  tangent_z={dirX:F3}");

    if (_noisePool != null)
    {
      var pool = _noisePool;
      var count = Mathf.Min(_noiseCount, pool.Length);
      var noiseLine = new StringBuilder();
      noiseLine.Append("    noise: ");
      for (int n = 0; n < count; n++)
      {
        // Labels are 1-based, while pool indices start at 0.
        noiseLine.Append($"n{n + 1}={pool[n].GetNoise(worldX, worldY, worldZ):F3}  ");
      }
      ProbeLog(noiseLine.ToString());
    }
  }

  private static CaveProfile PointBlendProfile(
    float worldX,
    float worldZ,
    WorldGenerator wg,
    float s)
  {
    var profiles = _biomeProfiles;
    var slotMap = SetupPointBlend(worldX, worldZ, wg, s,
      out var coarseStep, out var pcw, out var pgSize, out var maxHops, out var center);
    // Starts from default so the weighted sums accumulate from zero.
    var result = default(CaveProfile);
    var totW = 0f;
    foreach (var (biome, slot) in slotMap)
    {
      // Each slot's BFS overwrites _biomeDist, so the centre distance is read before moving to the
      // next slot.
      RunBiomeBFS(slot, pcw, pgSize, maxHops);
      var dist = _biomeDist[center];
      if (dist > maxHops)
      {
        continue;
      }

      var t = dist * coarseStep / _biomeBlendRadius;
      var w = _biomeBlendSmooth ? 1f - t * t * (3f - 2f * t) : 1f - t;
      if (w <= 0f)
      {
        continue;
      }

      if (dist == 0)
      {
        w *= _biomeFrac[center * MaxBiomeSlots + slot];
      }

      if (w <= 0f)
      {
        continue;
      }

      var prof = profiles.TryGetValue((Heightmap.Biome)biome, out var p) ? p : CaveProfile.Default;
      AccumulateProfile(ref result, ref totW, prof, w);
    }
    NormalizeProfile(ref result, totW);
    return result;
  }

  private static Plugin.RiverWeightDel RiverWeightFn(WorldGenerator wg)
  {
    // Callers get null when there is no generator or the method lookup fails.
    if (wg == null)
    {
      return null!;
    }

    // The cache is valid only for the same WorldGenerator instance; a different one triggers a
    // fresh lookup.
    if (_riverWeightFn != null && _riverWeightWg == wg)
    {
      return _riverWeightFn;
    }

    var mi = typeof(WorldGenerator).GetMethod("GetRiverWeight",
      BindingFlags.Instance | BindingFlags.NonPublic);
    // Nothing is cached on failure, so each later call repeats the lookup and the warning.
    if (mi == null)
    {
      Log.LogWarning("[ProceduralTerrain] riverProtect: WorldGenerator.GetRiverWeight not found — river protection disabled.");
      return null!;
    }

    // Binding the delegate to wg lets later calls skip reflection until the generator changes.
    _riverWeightFn = (RiverWeightDel)Delegate.CreateDelegate(typeof(Plugin.RiverWeightDel), wg, mi);
    _riverWeightWg = wg;
    return _riverWeightFn;
  }
}
