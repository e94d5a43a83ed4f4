using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain
{
    // Wraps ZoneSystem.PlaceVegetation: per-biome tree overrides are applied in the
    // Prefix and restored in the Postfix, and the zone's surface tile is carved on
    // demand so vegetation can conform to it.
    [HarmonyPatch]
    internal static class PlaceVegetationPatch
    {
        private static int _vegLog;
        private static int _vegDiag;

        // PlaceVegetation is a non-public method, so it is resolved via reflection.
        static MethodBase TargetMethod()
            => typeof(ZoneSystem).GetMethod("PlaceVegetation",
                                            BindingFlags.Instance | BindingFlags.NonPublic);

        // Temporarily retune the biome-matched ZoneVegetation tree entries for the
        // current vegetation pass, and restore them after. The restore covers every
        // mutable field we touched, including m_inForest, since the override may
        // force-set it.
        private static void RestoreVegDensity()
        {
            if (_vegDensityStash.Count == 0) return;
            foreach (var s in _vegDensityStash)
            {
                s.v.m_min = s.min; s.v.m_max = s.max; s.v.m_forestTresholdMax = s.fMax;
                s.v.m_inForest = s.inForest;
                s.v.m_groupSizeMin = s.gMin; s.v.m_groupSizeMax = s.gMax; s.v.m_groupRadius = s.gRad;
                s.v.m_chanceToUseGroundTilt = s.tilt; s.v.m_randTilt = s.rtilt; s.v.m_maxTilt = s.mtilt;
            }
            _vegDensityStash.Clear();
        }

        // Original values of every ZoneVegetation entry changed for the current pass.
        private struct VegStash
        {
            public ZoneSystem.ZoneVegetation v;
            public float min, max, fMax, gRad, tilt, rtilt, mtilt;
            public bool inForest;
            public int gMin, gMax;
        }
        private static readonly List<VegStash> _vegDensityStash = new List<VegStash>();

        static bool Prefix(Vector3 zoneCenterPos)
        {
            // Harmony still runs the Postfix when this Prefix returns false, so the timing, the
            // restore and the cave content all happen even with vegetation disabled.
            PtPerf.VegT0 = System.Diagnostics.Stopwatch.GetTimestamp();

            if (_vegLog < 20)
            {
                _vegLog++;
                Plugin.Log.LogInfo($"[PT-veg] PlaceVegetation zone({zoneCenterPos.x:F0},{zoneCenterPos.z:F0}) disableVeg={Plugin._disableVegetation} conform={Plugin._vegetationConform} maxTilt={Plugin._vegMaxTilt:F0} surfHcache={Plugin._surfHCache.Count}zones");
            }

            // Disable every vegetation pass when configured.
            if (Plugin._disableVegetation) return false;

            // Mark the vegetation pass as active and restore any prior mutation
            // before applying this pass's overrides.
            Plugin._inVegPlacement = true;
            // Restoring here as well as in the Postfix matters: if a previous pass left entries
            // mutated, stashing them again would record the overridden values as originals and
            // make the override permanent.
            RestoreVegDensity();
            // On-demand surface bake: if this zone's surface tile isn't cached yet,
            // carve it synchronously NOW so its vegetation conforms instead of falling
            // back to the raw-noise height. Cheap when cached.

            // Reset the per-pass tilt to the global setting, THEN apply the biome override
            // below — no carried-over value; a biome without conformMaxTilt keeps the global.
            Plugin._vegMaxTiltEff = Plugin._vegMaxTilt;
            // Reset every pass so a biome without supportRadius uses the global value, not the
            // previous biome's.
            Plugin._vegSupportRadiusEff = Plugin._vegSupportRadius;

            var world = WorldGenerator.instance;
            var zs = ZoneSystem.instance;
            if (world != null && Plugin._vegetationConform)
            {
                float s = Plugin.ActiveScale();
                var (ox, oz) = Plugin.ZoneOriginFromWorld(zoneCenterPos.x, zoneCenterPos.z, s);
                bool hasSurf; lock (Plugin._surfHCache) hasSurf = Plugin._surfHCache.ContainsKey((ox, oz));
                if (!hasSurf)
                {
                    Plugin.EnsureBakeLoaded();
                    // The same 64 goes to the bounds and the carve so both cover the same tile.
                    var (cyFirst, cyLast) = Plugin.ComputeYBoundsPublic(ox, oz, 64, s, world);
                    // A failed carve is logged and placement continues; the zone then has no
                    // cached surface and conform falls back to vanilla height per point.
                    try { Plugin.Carve(null, ox, oz, 64, cyFirst, cyLast, s, null, int.MinValue); }
                    catch (Exception ex2) { Plugin.Log.LogWarning($"[PT-veg] on-demand carve ({ox},{oz}) failed: {ex2.Message}"); }
                    if (_vegLog <= 20) { lock (Plugin._surfHCache) hasSurf = Plugin._surfHCache.ContainsKey((ox, oz));
                        Plugin.Log.LogInfo($"[PT-veg] on-demand carve ({ox},{oz}) scale={s:F2} → surfHCached={hasSurf} cacheN={Plugin._surfHCache.Count}"); }
                }
            }

            if (world != null && zs != null && zs.m_vegetation != null && Plugin._vegByBiome.Count > 0)
            {
                // The biome is sampled once at the zone center, so one override applies to the
                // whole pass, and only entries whose biome mask includes it are touched. The
                // GetGroundData patch samples per point instead.
                var bm = world.GetBiome(zoneCenterPos.x, zoneCenterPos.z, 0.02f, false);
                if (Plugin._vegByBiome.TryGetValue(bm, out var ov))
                {
                    // Negative override values mean keep the current value; zero is a real
                    // override.
                    if (ov.conformMaxTilt >= 0f) Plugin._vegMaxTiltEff = ov.conformMaxTilt;
                    if (ov.supportRadius >= 0f) Plugin._vegSupportRadiusEff = ov.supportRadius;
                    // A density of zero or below means unchanged; e.g. density 1.5 turns m_min 2
                    // and m_max 4 into 3 and 6.
                    float d = ov.density <= 0f ? 1f : ov.density;
                    foreach (var v in zs.m_vegetation)
                    {
                        if (v == null || !v.m_enable) continue;
                        if ((v.m_biome & bm) == 0) continue;
                        var prefab = v.m_prefab;
                        if (prefab == null) continue;              // defensive: skip entries with no prefab
                        // A tree is any prefab with a TreeBase anywhere in its hierarchy.
                        bool isTree = prefab.GetComponentInChildren<TreeBase>() != null;
                        if (!isTree) continue;                     // TREE-ONLY: bush/grass/pickable/mushroom keep their vanilla chance+tilt
                        if (_vegDiag < 40) { _vegDiag++;
                            Plugin.Log.LogInfo($"[PT-veg] biome={bm} tree='{v.m_name}' inForest={v.m_inForest} forestThr=[{v.m_forestTresholdMin:F2},{v.m_forestTresholdMax:F2}] min/max={v.m_min:F0}/{v.m_max:F0} grp={v.m_groupSizeMin}-{v.m_groupSizeMax}"); }
                        // Stash before mutating. The ZoneVegetation entries live on ZoneSystem and
                        // persist across passes, so every field changed below must be recorded
                        // here to be put back.
                        _vegDensityStash.Add(new VegStash {
                            v = v, min = v.m_min, max = v.m_max, fMax = v.m_forestTresholdMax,
                            inForest = v.m_inForest,
                            gMin = v.m_groupSizeMin, gMax = v.m_groupSizeMax, gRad = v.m_groupRadius,
                            tilt = v.m_chanceToUseGroundTilt, rtilt = v.m_randTilt, mtilt = v.m_maxTilt,
                        });
                        v.m_min *= d; v.m_max *= d;
                        // Force inForest when the override asks for it; the original value
                        // is stashed and restored.
                        if (ov.inForest) v.m_inForest = true;
                        // Explicit forest threshold, or widen the existing one.
                        if (ov.forestMax >= 0f) v.m_forestTresholdMax = ov.forestMax;
                        else if (ov.widen != 0f && v.m_inForest) v.m_forestTresholdMax += ov.widen;
                        // A positive group size pins min and max together; e.g. 3 makes every
                        // group exactly 3.
                        if (ov.groupSize > 0) { v.m_groupSizeMin = ov.groupSize; v.m_groupSizeMax = ov.groupSize; }
                        if (ov.groupRadius >= 0f) v.m_groupRadius = ov.groupRadius;
                        if (ov.tiltInherit >= 0f) v.m_chanceToUseGroundTilt = ov.tiltInherit;
                        if (ov.randTilt >= 0f) v.m_randTilt = ov.randTilt;
                        if (ov.maxTilt >= 0f) v.m_maxTilt = ov.maxTilt;
                    }
                }
            }

            // Returning true lets vanilla placement proceed with the overrides applied.
            return true;
        }

        static void Postfix(Vector3 zoneCenterPos,
                            ZoneSystem.SpawnMode mode,
                            List<GameObject> spawnedObjects)
        {
            PtPerf.VegMs += PtPerf.MsSince(PtPerf.VegT0);
            // Restore on every exit path so no transient density or
            // placement-scope state leaks.
            Plugin._inVegPlacement = false;
            // Restore before cave content: with _inVegPlacement cleared, GetGroundData calls made
            // while placing cave content are not conformed, and cave content sees the vanilla
            // entry values.
            RestoreVegDensity();

            // Cave content is seeded per vegetation pass, isolated in its own
            // try/catch so a failure never aborts the rest of the Postfix.
            long caveT = System.Diagnostics.Stopwatch.GetTimestamp();
            try { Plugin.PlaceCaveContent(zoneCenterPos, mode, spawnedObjects); }
            catch (Exception ce) { Plugin.Log.LogWarning($"[PT-cave] PlaceCaveContent threw: {ce.Message}"); }
            PtPerf.CaveMs += PtPerf.MsSince(caveT);

            // _vegMaxTiltEff is not reset in the Postfix, so the overlay judges trees with the
            // same tilt limit this pass used.
            if (!Plugin._vegViz || spawnedObjects == null) return;
            try { VegVizRealTrees(spawnedObjects); } catch { }
        }

        // Visualize REAL placed TreeBase objects (grey / red / green / cyan / yellow
        // + up-normal) into their surface-tile zone dumps.
        private static void VegVizRealTrees(List<GameObject> objs)
        {
            float s = Plugin.ActiveScale();
            var zonesSeen = new HashSet<(int, int)>();
            foreach (var go in objs)
            {
                if (go == null) continue;
                if (go.GetComponentInChildren<TreeBase>() == null) continue;
                Vector3 wp = go.transform.position;
                var (ox, oz) = Plugin.ZoneOriginFromWorld(wp.x, wp.z, s);
                // The first tree seen in a zone replaces whatever that zone's dump held, so only
                // this pass's trees remain in it.
                if (zonesSeen.Add((ox, oz))) DebugViz.BeginZone(ox, oz);

                Vector3 up = Vector3.up;
                Color col;
                if (!Plugin.TrySurfaceConform(wp.x, wp.z, Plugin._vegMaxTiltEff, out float sy, out var n, out bool rejected))
                    col = Color.grey;
                else
                {
                    up = n;
                    float dy = wp.y - sy;
                    // Grey means no surface sample, red a rejected slope, green within 0.5 m of
                    // the surface, cyan above it and yellow below it.
                    col = rejected ? Color.red : (Mathf.Abs(dy) <= 0.5f ? Color.green
                           : (dy > 0f ? Color.cyan : Color.yellow));
                }
                // Each tree is drawn as a 1.3 m stroke along the surface normal, or straight up
                // when there is no sample.
                DebugViz.AddToZone(ox, oz, new[] { wp, wp + up * 1.3f }, col, 0.15f);
            }
        }
    }

    // The direct vanilla vegetation height hook: GetGroundData returns the
    // point/normal vanilla placement uses. Moving p.y here makes prefabs spawn on
    // the carved surface instead of the raw noise height.
    [HarmonyPatch]
    internal static class GetGroundDataConformPatch
    {
        private static int _diag;
        static MethodBase TargetMethod()
            => typeof(ZoneSystem).GetMethod("GetGroundData",
                BindingFlags.Instance | BindingFlags.Public);

        static void Postfix(ref Vector3 p, ref Vector3 normal)
        {
            // Only conform while PlaceVegetation is on the stack. GetGroundData is public
            // and called from other paths; without this guard it would hijack those
            // normals/heights with surface-tile data.
            if (!Plugin._inVegPlacement) return;
            // Diagnostic counter (logs first 60 calls).
            bool logIt = _diag < 60;
            // The per-biome vanillaHeight check runs before the global conform toggle, so such
            // biomes skip the diagnostic log too.
            if (Plugin._vegByBiome.Count > 0)
            {
                var world = WorldGenerator.instance;
                if (world != null && Plugin._vegByBiome.TryGetValue(world.GetBiome(p.x, p.z, 0.02f, false), out var ov)
                    && ov.vanillaHeight) return; // biome keeps the vanilla height
            }
            if (!Plugin._vegetationConform)
            {
                if (logIt) { _diag++; Plugin.Log.LogInfo($"[PT-veg] CONFORM-DISABLED (vegetationConform=false) at ({p.x:F0},{p.z:F0}) — vanilla placement"); }
                return;
            }
            if (!Plugin.TrySurfaceConform(p.x, p.z, Plugin._vegMaxTiltEff, out float sy, out var gn, out bool rejected))
            {
                if (logIt) { _diag++; Plugin.Log.LogInfo($"[PT-veg] surfH MISS ({p.x:F0},{p.z:F0}) → vanilla (no conform)  [cache={Plugin._surfHCache.Count} zones, want key={Plugin.SurfKeyFor(p.x, p.z)}]"); }
                return;
            }
            float oldY = p.y;
            // Y is snapped even for rejected hits; only the normal differs.
            p.y = sy;
            // A rejected hit gets a horizontal normal; otherwise use the
            // surface-derived normal.
            normal = rejected ? new Vector3(1f, 0f, 0f) : gn;
            if (logIt) { _diag++; Plugin.Log.LogInfo($"[PT-veg] CONFORM ({p.x:F0},{p.z:F0}) snapY {oldY:F1}→{sy:F1} n.y={gn.y:F2} {(rejected ? "REJECT" : "keep")}"); }
        }
    }

    // For biomes that keep the vanilla height, a static solid more than 1.5m above
    // the ground height during vegetation placement is reported as no hit.
    [HarmonyPatch]
    internal static class StaticSolidVanillaHeightPatch
    {
        static MethodBase TargetMethod()
            => typeof(ZoneSystem).GetMethod(nameof(ZoneSystem.GetStaticSolidHeight),
                BindingFlags.Instance | BindingFlags.Public, null,
                new Type[] { typeof(Vector3), typeof(float).MakeByRefType(), typeof(Vector3).MakeByRefType() },
                null);

        // Only while PlaceVegetation is on the stack.
        static void Postfix(Vector3 p, ref bool __result, ref float height)
        {
            if (!__result || !Plugin._inVegPlacement || Plugin._vegByBiome.Count == 0) return;
            var world = WorldGenerator.instance;
            if (world == null) return;
            if (!Plugin._vegByBiome.TryGetValue(world.GetBiome(p.x, p.z, 0.02f, false), out var ov)
                || !ov.vanillaHeight) return;
            // Only a reported hit can be cleared; e.g. a solid at 12.0 over ground at 10.0 (2.0
            // above) becomes no hit, while exactly 1.5 above is kept.
            if (height - Plugin.GroundHeight(p.x, p.z, world) > 1.5f) __result = false;
        }
    }

    // Location spawn surface snap: snap the spawn position's Y to the carved
    // surface, starting from the raw noise height.
    [HarmonyPatch]
    internal static class SpawnLocationPatch
    {
        static MethodBase TargetMethod()
            => typeof(ZoneSystem).GetMethod("SpawnLocation",
                BindingFlags.Instance | BindingFlags.NonPublic);

        static void Prefix(ref Vector3 pos)
        {
            var world = WorldGenerator.instance;
            if (world == null) return;
            // The incoming pos.y is discarded; the search always starts from the raw noise height.
            float groundY = world.GetHeight(pos.x, pos.z); // raw noise height
            pos.y = Plugin.FindCarvedSurfaceY(pos.x, groundY, pos.z);
        }
    }

    // Prune destroyed entries from TerrainModifier's instance list before it is
    // enumerated.
    [HarmonyPatch(typeof(TerrainModifier), "GetAllInstances")]
    internal static class TerrainModifierNullGuardPatch
    {
        static readonly System.Reflection.FieldInfo _inst =
            typeof(TerrainModifier).GetField("s_instances",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        static void Prefix()
        {
            // If the field is not found, _inst is null and nothing is pruned.
            var list = _inst?.GetValue(null) as System.Collections.Generic.List<TerrainModifier>;
            if (list == null) return;
            // Destroyed Unity objects compare equal to null; walking backwards keeps RemoveAt from
            // skipping the next entry.
            for (int i = list.Count - 1; i >= 0; i--) if (list[i] == null) list.RemoveAt(i);
        }
    }
}
