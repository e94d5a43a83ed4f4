/*
 * Three Harmony patches on game methods. A postfix on SpawnSystem.IsSpawnPointGood re-checks each
 * rejected point and tallies the first failing gate. A prefix on TerrainLod.Update hides or
 * restores the vanilla heightmap objects according to plugin flags. A postfix on a voxel zone's
 * OnDestroy, found by reflection, drops that zone from the field and surface-height caches.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace ProceduralTerrain;

/// <summary>
/// Harmony probe: counts why Valheim's vanilla spawner rejects spawn points.
///
/// IsSpawnPointGood is the gate — it rejects on tilt / altitude / biome / biome area /
/// blocked. For each rejection the probe re-reads the ground data and records which gate
/// failed, logging a summary every few hundred rejections.
/// </summary>
[HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
internal static class SpawnRejectProbe
{
    private static int _passed = 0, _rejected = 0;
    private static readonly System.Collections.Generic.Dictionary<string, int> _reasons = new();
    private const int LogEvery = 300;

    /// <summary>
    /// __result is the original method's return value, so a passing point only bumps _passed.
    /// </summary>
    private static void Postfix(SpawnSystem.SpawnData spawn, Vector3 spawnPoint, bool __result)
    {
        if (__result) { _passed++; return; }
        _rejected++;

        string reason = "other";
        float altitude = spawnPoint.y - 30f;
        float normalY = 1f;
        Heightmap.Biome actualBiome = Heightmap.Biome.None;
        try
        {
            var zs = ZoneSystem.instance;
            // Without a zone system the tally is bumped and the method returns before the periodic
            // log.
            if (zs == null) { Bump("noZoneSystem"); return; }
            Vector3 center = spawnPoint;
            zs.GetGroundData(ref center, out Vector3 normal, out actualBiome, out Heightmap.BiomeArea biomeArea, out Heightmap _);
            normalY = normal.y;
            altitude = center.y - 30f;
            // Gates are tested in a fixed order and only the first failure is recorded. Biome
            // values are bit flags, so an empty intersection means no match, and a point that
            // passes every re-check stays "other".
            if ((spawn.m_biome & actualBiome) == 0) reason = "biome";
            else if ((spawn.m_biomeArea & biomeArea) == 0) reason = "biomeArea";
            else if (zs.IsBlocked(center)) reason = "blocked";
            else if (altitude < spawn.m_minAltitude) reason = "altLow";
            else if (altitude > spawn.m_maxAltitude) reason = "altHigh";
            else
            {
                float cosMax = Mathf.Cos(Mathf.Deg2Rad * spawn.m_maxTilt);
                float cosMin = Mathf.Cos(Mathf.Deg2Rad * spawn.m_minTilt);
                // normal.y is the cosine of the slope angle: maxTilt 30 gives cosMax ≈ 0.866, so a
                // 40° slope with normal.y ≈ 0.766 is too steep, while a surface flatter than
                // minTilt exceeds cosMin.
                if (normalY < cosMax || normalY > cosMin) reason = "tilt";
            }
        }
        catch { reason = "probeErr"; }
        Bump(reason);

        // Every 300th rejection logs the sorted totals plus details of the current point.
        if (_rejected % LogEvery == 0)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in _reasons) parts.Add($"{kv.Key}={kv.Value}");
            parts.Sort();
            Plugin.Log.LogInfo($"[PT-spawnprobe] passed={_passed} rejected={_rejected} | {string.Join(" ", parts)} " +
                $"| last: {(spawn.m_prefab != null ? spawn.m_prefab.name : "?")} reason={reason} " +
                $"alt={altitude:F0} band=[{spawn.m_minAltitude:F0},{spawn.m_maxAltitude:F0}] normal.y={normalY:F2} maxTilt={spawn.m_maxTilt:F0} biome={actualBiome}");
        }
    }

    private static void Bump(string r)
    {
        _reasons.TryGetValue(r, out int n);
        _reasons[r] = n + 1;
    }
}

/// <summary>Hides vanilla distant LOD meshes while our procedural terrain is active.</summary>
[HarmonyPatch(typeof(TerrainLod), "Update")]
internal static class TerrainLodHidePatch
{
    /// <summary>
    /// Tracks whether the meshes are hidden, so SetAll runs only when the state changes rather than
    /// every frame.
    /// </summary>
    private static bool _hidden = false;

    private static void SetAll(TerrainLod inst, bool active)
    {
        // Reads the private heightmap list by reflection; if it is missing or not a list, nothing
        // changes.
        var hmObj = HarmonyLib.Traverse.Create(inst).Field("m_heightmaps").GetValue();
        if (hmObj is not System.Collections.IList list) return;
        foreach (var item in list)
        {
            var hm = HarmonyLib.Traverse.Create(item).Field("m_heightmap").GetValue<Heightmap>();
            if (hm != null && hm.gameObject.activeSelf != active)
                hm.gameObject.SetActive(active);
        }
    }

    private static bool Prefix(TerrainLod __instance)
    {
        // HideLod always hides the vanilla far-mesh; UnderLod hides it only while the
        // player is underground.
        bool hide = Plugin._hideLodMeshes
                 || (Plugin._lodUnderground && Plugin._playerUnderground);

        if (hide)
        {
            if (!_hidden) { SetAll(__instance, false); _hidden = true; }
            // Returning false skips the original Update while hidden.
            return false;
        }
        if (_hidden) { SetAll(__instance, true); _hidden = false; }
        return true;
    }
}

// Drops the cached field and surface heights of a destroyed voxel zone.
[HarmonyPatch]
internal static class VoxelZoneDestroyPatch
{
    private static MethodBase TargetMethod()
        => Plugin.FindType("Voxheim.Unity.VoxelZone", "Voxheim")
                 ?.GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic);

    private static void Postfix(object __instance)
    {
        // These are reflection handles for the zone origin; without them the zone cannot be
        // identified, so nothing is evicted.
        if (Plugin._zoneOriginX == null || Plugin._zoneOriginZ == null) return;
        int ox = (int)Plugin._zoneOriginX.GetValue(__instance);
        int oz = (int)Plugin._zoneOriginZ.GetValue(__instance);
        // The field cache is keyed by an "ox,oz" string and the surface-height cache by a tuple.
        string key = $"{ox},{oz}";
        Plugin._sdfCache.TryRemove(key, out Plugin.ZoneField _);
        lock (Plugin._surfHCache)
        {
            Plugin._surfHCache.Remove((ox, oz));
        }
    }
}
