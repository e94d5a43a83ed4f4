using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain;

/// <summary>Holds full and ghost spawns of zones whose prefetched data is not ready yet: the prefetch is
/// requested and the spawn is retried on a later tick. Already generated zones and far zones pass straight
/// through to vanilla, as does a zone that stays unready for too many attempts.</summary>
[HarmonyPatch]
internal static class SpawnZonePrefetchGate
{
    // Give-up: a zone that is still not ready after this many held spawn attempts is spawned anyway
    // rather than stalling generation forever.
    private const int MaxMisses = 150;

    private static readonly MethodInfo _isGen = typeof(ZoneSystem).GetMethod(
        "IsZoneGenerated", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Miss counts are keyed by zone ID; an entry is cleared when the zone becomes ready or when
    /// the gate gives up, so it never grows past the set of zones still being held.
    /// </summary>
    private static readonly Dictionary<(int, int), int> _misses = new Dictionary<(int, int), int>();

    static MethodBase TargetMethod() =>
        typeof(ZoneSystem).GetMethod("SpawnZone", BindingFlags.Instance | BindingFlags.NonPublic);

    static bool Prefix(ZoneSystem __instance, Vector2s zoneID, ZoneSystem.SpawnMode mode, out GameObject root, ref bool __result)
    {
        // The out parameter must be assigned even when vanilla runs, whose own assignment replaces
        // this.
        root = null;
        if (!ZonePrefetcher.Active)
            return true;
        switch (mode)
        {
            case ZoneSystem.SpawnMode.Full:
            case ZoneSystem.SpawnMode.Ghost:
                break; // gated spawns
            default:
                return true;
        }
        // When the reflection lookup fails, the generated check is skipped and every zone goes
        // through the readiness gate.
        if (_isGen != null && (bool)_isGen.Invoke(__instance, new object[] { zoneID }))
            return true; // already generated — nothing to prefetch
        var (wx, wz) = ZonePrefetcher.ZoneOrigin(zoneID.x, zoneID.y);
        if (ZonePrefetcher.IsFarZone(wx, wz))
        {
            // Logs on the 1st, 501st, 1001st… skip to keep the log quiet.
            if (++ZonePrefetcher.FarZonesSkipped % 500 == 1)
                Plugin.Log.LogInfo($"[PT-prefetch] skipping far/dungeon zone ({wx},{wz}) — not gated/prefetched (total skipped={ZonePrefetcher.FarZonesSkipped}).");
            return true;
        }

        var key = ((int)zoneID.x, (int)zoneID.y);
        if (ZonePrefetcher.IsReady(wx, wz))
        {
            _misses.Remove(key);
            return true; // ready: vanilla spawn
        }
        if (!_misses.TryGetValue(key, out var miss)) miss = 0;
        // After MaxMisses held attempts (150) the zone is spawned without its prefetched data
        // rather than waiting any longer.
        if (miss >= MaxMisses)
        {
            Plugin.Log.LogWarning($"[PT-prefetch] gate giving up on zone ({wx},{wz}) after {miss} retries — vanilla placement.");
            _misses.Remove(key);
            return true;
        }
        _misses[key] = miss + 1;
        ZonePrefetcher.Request(wx, wz);
        // Returning false skips vanilla and reports the zone as not spawned, so the caller tries
        // again on a later tick.
        __result = false; // not spawned — retried next main-thread tick
        return false;
    }
}
