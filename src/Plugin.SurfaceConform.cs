/*
 * Finds the ground height at a world XZ point from cached per-zone height grids, then judges
 * whether that spot is too steep or sits beside a drop. TrySurfaceConform calls TrySampleSurfaceY
 * for the centre, four neighbours and each ring direction, and any call fails when the point's
 * zone is not in the cache.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;

namespace ProceduralTerrain {
  public partial class Plugin : BaseUnityPlugin {

    internal static bool TrySampleSurfaceY(float worldX, float worldZ, out float sh) {
      sh = 0f;
      float scale = ActiveScale();
      int ov = _overlap;

      // Resolve zone by world position
      var (zox, zoz) = ZoneOriginFromWorld(worldX, worldZ, scale);

      // Cache lookup
      (int bw, int extLo, float s, float[] surfH) hit;
      lock (_surfHCache) {
        // With no cached entry for the zone the height is unknown, so the caller gets false rather
        // than a zero height.
        if (!_surfHCache.TryGetValue((zox, zoz), out hit)) { return false; }
      }

      // Convert world pos to zone-local grid coords
      float localX = worldX / scale - (zox - ov);
      float localZ = worldZ / scale - (zoz - ov);

      // Points beyond the grid are clamped to its edge cells, so they get edge heights instead of
      // an index error.
      int ix0 = Mathf.Clamp(Mathf.FloorToInt(localX), 0, hit.bw - 1);
      int ix1 = Mathf.Clamp(ix0 + 1, 0, hit.bw - 1);
      int iz0 = Mathf.Clamp(Mathf.FloorToInt(localZ), 0, hit.bw - 1);
      int iz1 = Mathf.Clamp(iz0 + 1, 0, hit.bw - 1);
      float fx = Mathf.Clamp01(localX - ix0);
      float fz = Mathf.Clamp01(localZ - iz0);

      // Bilinear sample from 4 cached corner heights
      float h00 = hit.surfH[ix0 * hit.bw + iz0];
      float h10 = hit.surfH[ix1 * hit.bw + iz0];
      float h01 = hit.surfH[ix0 * hit.bw + iz1];
      float h11 = hit.surfH[ix1 * hit.bw + iz1];

      if (float.IsNaN(h00) || float.IsNaN(h10) || float.IsNaN(h01) || float.IsNaN(h11)) {
        // Partial NaN: use any valid corner as fallback
        float fallback = !float.IsNaN(h00) ? h00 : !float.IsNaN(h10) ? h10 : !float.IsNaN(h01) ? h01 : h11;
        if (float.IsNaN(fallback)) { return false; }
        sh = fallback;
        return true;
      }

      sh = Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz);
      return true;
    }

    // Shared slope gate + ring safety probe
    internal static bool TrySurfaceConform(float x, float z, float maxTiltDeg, out float sh, out Vector3 normal, out bool reject) {
      normal = Vector3.up;
      reject = false;

      // True comes back whenever the centre height exists, even when the spot is rejected, so
      // callers must check reject.
      if (!TrySampleSurfaceY(x, z, out sh)) { return false; }

      // Finite-difference normal from 4-neighbor probe at 2m half-step
      float hXp, hXn, hZp, hZn;
      bool xp = TrySampleSurfaceY(x + 2f, z, out hXp);
      bool xn = TrySampleSurfaceY(x - 2f, z, out hXn);
      bool zp = TrySampleSurfaceY(x, z + 2f, out hZp);
      bool zn = TrySampleSurfaceY(x, z - 2f, out hZn);
      bool normOk = xp && xn && zp && zn;
      if (normOk) {
        normal = new Vector3(-(hXp - hXn) / 4f, 1f, -(hZp - hZn) / 4f).normalized;
      }

      float cosCap = Mathf.Cos(maxTiltDeg * Mathf.Deg2Rad);
      float tanCap = Mathf.Tan(maxTiltDeg * Mathf.Deg2Rad);
      float probeR = _vegSupportRadiusEff;

      // Ring safety probe
      int valid = 0;
      float worstDrop = 0f;
      foreach (var (px, pz) in _ringDirs) {
        float nh;
        if (!TrySampleSurfaceY(x + px * probeR, z + pz * probeR, out nh)) { continue; }
        valid++;
        worstDrop = Mathf.Max(worstDrop, sh - nh);
      }

      bool slopeReject = normOk && normal.y < cosCap;
      // At least five ring samples must be readable. With maxTiltDeg 30 and probeR 2 the limit is
      // about 1.15, so a centre of 10 over a ring point of 8.5 (a drop of 1.5) is rejected.
      bool ringReject = valid >= 5 && worstDrop > probeR * tanCap;
      reject = slopeReject || ringReject;
      return true;
    }
  }
}
