using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain;

// Creature override: the spawner's persisted ZDO may carry a replacement creature
// prefab hash under StableHash("PT_creature"); after Awake we swap m_creaturePrefab
// to it when it resolves to a Character prefab.
[HarmonyPatch(typeof(CreatureSpawner), "Awake")]
internal static class CreatureSpawnerOverridePatch
{
    /// <summary>
    /// Stable hash keeps the ZDO key identical across sessions and peers.
    /// </summary>
    internal static readonly int Key = "PT_creature".GetStableHashCode();
    private static readonly FieldInfo _nview =
        typeof(CreatureSpawner).GetField("m_nview", BindingFlags.NonPublic | BindingFlags.Instance);

    private static void Postfix(CreatureSpawner __instance)
    {
        var znv = _nview?.GetValue(__instance) as ZNetView;
        var zdo = znv?.GetZDO();
        if (zdo == null) return;
        // Zero means no override stored, so the spawner keeps its own creature.
        int h = zdo.GetInt(Key, 0); if (h == 0) return;
        var prefab = ZNetScene.instance?.GetPrefab(h);
        // Hashes that do not resolve or lack a Character component are ignored rather than
        // assigned.
        if (prefab != null && prefab.GetComponent<Character>() != null)
            __instance.m_creaturePrefab = prefab;
    }
}
