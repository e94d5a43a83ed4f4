/*
 * Before the game spawns a location, the spawn height is moved onto the carved surface found from
 * the world generator's height at that x,z. Without a world generator the position is left
 * unchanged.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Voxheim;

namespace ProceduralTerrain;

[HarmonyPatch]
internal static class SpawnLocationPatch
{
    private static MethodBase TargetMethod() =>
        typeof(ZoneSystem).GetMethod("SpawnLocation", BindingFlags.Instance | BindingFlags.NonPublic);

    private static void Prefix(ref Vector3 pos)
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return;
        float h = wg.GetHeight(pos.x, pos.z);
        pos.y = Plugin.FindCarvedSurfaceY(pos.x, h, pos.z);
    }
}
