/*
 * Before GetAllInstances runs, null or destroyed entries are removed from TerrainModifier's
 * private static instance list, so callers never receive them.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain;

[HarmonyPatch(typeof(TerrainModifier), nameof(TerrainModifier.GetAllInstances))]
internal static class TerrainModifierNullGuardPatch
{
    private static readonly FieldInfo _inst =
        typeof(TerrainModifier).GetField("s_instances", BindingFlags.NonPublic | BindingFlags.Static);

    private static void Prefix()
    {
        // If the field lookup failed, nothing is removed. The loop walks backward so RemoveAt does
        // not shift entries that have not been checked yet.
        var list = _inst?.GetValue(null) as List<TerrainModifier>;
        if (list != null)
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i] == null) list.RemoveAt(i);
    }
}
