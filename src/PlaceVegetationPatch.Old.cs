using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Voxheim;

namespace ProceduralTerrain;

// Vegetation spawn override (config VegByBiome). Vanilla ZoneSystem.PlaceVegetation
// gates trees by forest noise; here we relax inForest + widen the forest window so
// trees grow where we let them. GetGroundData conforms the spawn anchor to OUR carved
// surface so that placement stops depending on the vanilla height.
[HarmonyPatch]
internal static class PlaceVegetationPatch
{
    /// <summary>
    /// Log caps: _vegLog bounds the per-zone info line to 20 entries and _vegDiag the per-tree
    /// diagnostics to 40, so long sessions do not flood the log.
    /// </summary>
    private static int _vegLog, _vegDiag;

    /// <summary>
    /// Snapshot of every ZoneVegetation field the Prefix may overwrite; each field here must have a
    /// matching restore line in RestoreVegDensity.
    /// </summary>
    private struct VegStash
    {
        public ZoneSystem.ZoneVegetation v;
        public float min, max, fMax, gRad;
        public bool inForest;
        public int gMin, gMax;
        public float tilt, rtilt, mtilt;
    }

    /// <summary>
    /// Entries are added only in Prefix and emptied by RestoreVegDensity, so at most one zone's
    /// overrides are live at a time.
    /// </summary>
    private static readonly List<VegStash> _vegDensityStash = new();

    private static MethodBase TargetMethod() =>
        typeof(ZoneSystem).GetMethod("PlaceVegetation",
            BindingFlags.Instance | BindingFlags.NonPublic);

    // Restore any density multipliers stashed by the last Prefix. Called from both
    // Prefix (before overriding with new zone's values) and Postfix (after vanilla call
    // returns) so the shared ZoneVegetation SO is never left with a modified density
    // if the prefab instantiation throws before Postfix would have fired.
    private static void RestoreVegDensity()
    {
        // An empty stash means nothing was overridden since the last restore, so the call is a
        // no-op.
        if (_vegDensityStash.Count == 0) return;
        foreach (var s in _vegDensityStash)
        {
            s.v.m_min                      = s.min;
            s.v.m_max                      = s.max;
            s.v.m_forestTresholdMax        = s.fMax;
            s.v.m_inForest                 = s.inForest;
            s.v.m_groupSizeMin             = s.gMin;
            s.v.m_groupSizeMax             = s.gMax;
            s.v.m_groupRadius              = s.gRad;
            s.v.m_chanceToUseGroundTilt    = s.tilt;
            s.v.m_randTilt                 = s.rtilt;
            s.v.m_maxTilt                  = s.mtilt;
        }
        _vegDensityStash.Clear();
    }

    /// <summary>
    /// Returning false skips vanilla PlaceVegetation entirely, so no vegetation spawns when
    /// _disableVegetation is set.
    /// </summary>
    private static bool Prefix(Vector3 zoneCenterPos)
    {
        if (_vegLog < 20)
        {
            _vegLog++;
            Plugin.Log.LogInfo($"[PT-veg] PlaceVegetation zone({zoneCenterPos.x:F0},{zoneCenterPos.z:F0}) " +
                $"disableVeg={Plugin._disableVegetation} conform={Plugin._vegetationConform} " +
                $"maxTilt={Plugin._vegMaxTilt:F0} surfHcache={Plugin._surfHCache.Count}zones");
        }
        if (Plugin._disableVegetation) return false;

        // ON-DEMAND CARVE: vegetation may be placed for zones we haven't carved yet, so
        // the conform+snap would miss and trees lie at raw noise height. Instead of letting
        // vanilla call GetGroundData (which sees the stale un-carved surface) we pre-carve
        // the zone's 64-vox bake here if it wasn't already cached. After this, GetGroundData
        // finds surfH in the cache and snaps.
        Plugin._inVegPlacement = true;
        // Restore before writing the new zone's values so a previous zone's multiplier is never
        // multiplied again.
        RestoreVegDensity();
        // carve-trees3: default the per-PlaceVegetation effective support radius to the
        // global _vegSupportRadius; per-biome override below resets it for this zone.
        Plugin._vegMaxTiltEff       = Plugin._vegMaxTilt;
        // Reset both effective values every call so one biome's override does not leak into the
        // next zone.
        Plugin._vegSupportRadiusEff = Plugin._vegSupportRadius;
        var wg = WorldGenerator.instance;
        var zs = ZoneSystem.instance;
        if (wg != null && Plugin._vegetationConform)
        {
            float uScale = Plugin.ActiveScale();
            var (oxZ, ozZ) = Plugin.ZoneOriginFromWorld(zoneCenterPos.x, zoneCenterPos.z, uScale);
            bool haveSurfH;
            lock (Plugin._surfHCache) { haveSurfH = Plugin._surfHCache.ContainsKey((oxZ, ozZ)); }
            if (!haveSurfH)
            {
                Plugin.EnsureBakeLoaded();
                var (yMNz, yMXz) = Plugin.ComputeYBoundsPublic(oxZ, ozZ, 64, uScale, wg);
                // int.MinValue and the null arguments are passed through as given; a failing carve
                // is only logged, and GetGroundData then falls back to vanilla height.
                try { Plugin.Carve(null, oxZ, ozZ, 64, yMNz, yMXz, uScale, null, int.MinValue); }
                catch (Exception preEx) { Plugin.Log.LogWarning($"[PT-veg] on-demand carve ({oxZ},{ozZ}) failed: {preEx.Message}"); }
                // Uses <= so the twentieth zone, already counted by the log above, still reports
                // its carve result.
                if (_vegLog <= 20)
                {
                    bool gotNow; lock (Plugin._surfHCache) { gotNow = Plugin._surfHCache.ContainsKey((oxZ, ozZ)); }
                    Plugin.Log.LogInfo($"[PT-veg] on-demand carve ({oxZ},{ozZ}) scale={uScale:F2} → surfHCached={gotNow} cacheN={Plugin._surfHCache.Count}");
                }
            }
        }
        if (wg != null && zs != null && zs.m_vegetation != null && Plugin._vegByBiome.Count > 0)
        {
            var biome = wg.GetBiome(zoneCenterPos.x, zoneCenterPos.z);
            if (Plugin._vegByBiome.TryGetValue(biome, out var o))
            {
                if (o.conformMaxTilt  >= 0f) Plugin._vegMaxTiltEff       = o.conformMaxTilt;
                if (o.supportRadius   >= 0f) Plugin._vegSupportRadiusEff = o.supportRadius;
                // A density of zero or below means "unset" and leaves m_min/m_max unscaled; e.g.
                // density 2 turns min/max 3/6 into 6/12.
                float mult = o.density <= 0f ? 1f : o.density;
            foreach (var v in zs.m_vegetation)
            {
                if (v == null || !v.m_enable || (v.m_biome & biome) == 0 || v.m_prefab == null) continue;
                // Only tree prefabs are overridden; other vegetation keeps vanilla settings.
                if (v.m_prefab.GetComponentInChildren<TreeBase>() == null) continue;

                if (_vegDiag < 40)
                {
                    _vegDiag++;
                    Plugin.Log.LogInfo(
                        $"[PT-veg] biome={biome} tree='{v.m_name}' inForest={v.m_inForest} forestThr=[{v.m_forestTresholdMin:F2},{v.m_forestTresholdMax:F2}] " +
                        $"min/max={v.m_min:F0}/{v.m_max:F0} grp={v.m_groupSizeMin}-{v.m_groupSizeMax}");
                }

                // Stash before mutating so RestoreVegDensity can put the shared ZoneVegetation
                // back exactly.
                _vegDensityStash.Add(new VegStash
                {
                    v = v,
                    min = v.m_min, max = v.m_max,
                    fMax = v.m_forestTresholdMax,
                    inForest = v.m_inForest,
                    gMin = v.m_groupSizeMin, gMax = v.m_groupSizeMax,
                    gRad = v.m_groupRadius,
                    tilt = v.m_chanceToUseGroundTilt,
                    rtilt = v.m_randTilt, mtilt = v.m_maxTilt,
                });

                v.m_min *= mult;
                v.m_max *= mult;
                if (o.inForest) v.m_inForest = true;
                // An explicit forestMax takes precedence; widen only applies when forestMax is
                // negative and the entry is in-forest, e.g. max 1.1 with widen 0.3 becomes 1.4.
                if (o.forestMax >= 0f)            v.m_forestTresholdMax = o.forestMax;
                else if (o.widen != 0 && v.m_inForest) v.m_forestTresholdMax += o.widen;
                // A positive groupSize pins both bounds, giving fixed-size groups.
                if (o.groupSize > 0)   { v.m_groupSizeMin = o.groupSize; v.m_groupSizeMax = o.groupSize; }
                if (o.groupRadius >= 0) v.m_groupRadius = o.groupRadius;
                if (o.tiltInherit >= 0) v.m_chanceToUseGroundTilt = o.tiltInherit;
                if (o.randTilt    >= 0) v.m_randTilt = o.randTilt;
                if (o.maxTilt     >= 0) v.m_maxTilt  = o.maxTilt;
            }
            }
        }
        return true;
    }

    // PlaceVegetation returns void — but we still need to clear the flag after it
    // finishes so subsequent non-veg ground lookups fall through to vanilla.
    // Vegetation actually spawns from inside PlaceVegetation (not from
    // ApplyLocationsInZone), so the cave-content pass has to be invoked here.
    private static void Postfix(Vector3 zoneCenterPos, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
    {
        // Clear the flag first so ground lookups made by PlaceCaveContent are not conformed.
        Plugin._inVegPlacement = false;
        RestoreVegDensity();
        try { Plugin.PlaceCaveContent(zoneCenterPos, mode, spawnedObjects); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[PT-cave] PlaceCaveContent threw: {ex.Message}"); }

        // VEG VIZ: color each REAL tree spawned by its offset from our carved surface —
        // proves whether the actual tree prefabs follow the conformed height.
        // GREEN ≈ surface (within 0.5m), CYAN = above, YELLOW = below,
        // RED = rejected by the conform, GREY = no surfH (conform missed).
        if (Plugin._vegViz && spawnedObjects != null) { try { VegVizRealTrees(spawnedObjects); } catch { } }
    }

    /// <summary>
    /// Each zone that receives a tree is begun once per call, so its earlier lines are dropped and
    /// replaced by this pass.
    /// </summary>
    private static void VegVizRealTrees(List<GameObject> objs)
    {
        // zone-scoped accumulation: re-placing vegetation for a zone REPLACES that
        // zone's lines.
        float uScale = Plugin.ActiveScale();
        var begun = new HashSet<(int, int)>();
        foreach (var obj in objs)
        {
            if (obj == null || obj.GetComponentInChildren<TreeBase>() == null) continue;
            Vector3 ip = obj.transform.position;
            var (oxI, ozI) = Plugin.ZoneOriginFromWorld(ip.x, ip.z, uScale);
            if (begun.Add((oxI, ozI))) DebugViz.BeginZone(oxI, ozI);
            Color col; Vector3 up = Vector3.up;
            if (!Plugin.TrySurfaceConform(ip.x, ip.z, Plugin._vegMaxTiltEff, out float surfYI, out Vector3 surfNI, out bool rejI))
                col = Color.grey;
            else
            {
                up = surfNI;
                float dy = ip.y - surfYI;
                // The 0.5 m band counts as on the surface; red wins over the height colour when
                // the conform rejected the spot.
                col = rejI ? Color.red : Mathf.Abs(dy) <= 0.5f ? Color.green : (dy > 0f ? Color.cyan : Color.yellow);
            }
            // Each marker is a 1.3 m stick along the surface normal, or straight up when no
            // surface was found.
            DebugViz.AddToZone(oxI, ozI, new Vector3[] { ip, ip + up * 1.3f }, col, 0.15f);
        }
    }
}

[HarmonyPatch]
internal static class GetGroundDataConformPatch
{
    private static int _diag;

    private static MethodBase TargetMethod() =>
        typeof(ZoneSystem).GetMethod("GetGroundData",
            BindingFlags.Instance | BindingFlags.Public);

    // carve-trees3: support-aware conform. For each vegetation candidate ZoneSystem
    // proposed while PlaceVegetation runs, look up our carved surface at the candidate.
    // On a miss vanilla wins; otherwise y snaps to the surface and the normal becomes
    // the surface normal, or a horizontal one when the conform rejects the spot.
    private static void Postfix(ref Vector3 p, ref Vector3 normal)
    {
        // Only candidates proposed during PlaceVegetation are touched; all other GetGroundData
        // callers get vanilla results.
        if (!Plugin._inVegPlacement) return;

        bool log = _diag < 60;
        if (!Plugin._vegetationConform)
        {
            if (log) { _diag++; Plugin.Log.LogInfo($"[PT-veg] CONFORM-DISABLED (vegetationConform=false) at ({p.x:F0},{p.z:F0}) — vanilla placement"); }
            return;
        }

        if (!Plugin.TrySurfaceConform(p.x, p.z, Plugin._vegMaxTiltEff, out float surfY, out Vector3 surfN, out bool rejectC))
        {
            if (log) { _diag++; Plugin.Log.LogInfo($"[PT-veg] surfH MISS ({p.x:F0},{p.z:F0}) → vanilla (no conform)  [cache={Plugin._surfHCache.Count} zones, want key={Plugin.SurfKeyFor(p.x, p.z)}]"); }
            return;
        }

        float pre = p.y;
        p.y = surfY;
        // On reject the normal is forced horizontal, which vanilla's slope checks treat as too
        // steep.
        normal = rejectC ? new Vector3(1f, 0f, 0f) : surfN;
        if (log) { _diag++; Plugin.Log.LogInfo($"[PT-veg] CONFORM ({p.x:F0},{p.z:F0}) snapY {pre:F1}→{surfY:F1} n.y={surfN.y:F2} {(rejectC ? "REJECT" : "keep")}"); }
    }
}
