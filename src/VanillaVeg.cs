/*
 * Two Awake postfixes read integer flags from the object's ZDO under stable-hashed keys and do
 * nothing when the ZDO is missing or the value is 0. A nonzero PT_creature value is a prefab hash.
 * When that hash resolves to a prefab with a Character component, it replaces the spawner's
 * creature. A nonzero PT_inert value destroys every component on the object and its children whose
 * type name is in a fixed list.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain
{
    // Consumes PT_creature ZDO overrides: CreatureSpawner.m_nview is private, so it
    // is read via reflection. The prefab is resolved via ZNetScene.GetPrefab and only
    // accepted when it is a Character prefab.
    [HarmonyPatch(typeof(CreatureSpawner), "Awake")]
    internal static class CreatureSpawnerOverridePatch
    {
        internal static readonly int Key = "PT_creature".GetStableHashCode();
        private static readonly FieldInfo _nview =
            typeof(CreatureSpawner).GetField("m_nview", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void Postfix(CreatureSpawner __instance)
        {
            // If the field lookup failed, _nview is null, the pattern fails and nothing changes.
            if (!(_nview?.GetValue(__instance) is ZNetView nv)) return;
            var zdo = nv.GetZDO();
            if (zdo == null) return;
            int hash = zdo.GetInt(Key, 0);
            if (hash == 0) return;
            // A missing ZNetScene yields a null prefab, which leaves the vanilla creature in
            // place.
            var prefab = ZNetScene.instance?.GetPrefab(hash);
            if (prefab != null && prefab.GetComponent<Character>() != null)
            {
                __instance.m_creaturePrefab = prefab;
            }
        }
    }

    // Objects tagged PT_inert have their interactive/destructible components
    // stripped.
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class InertDecorPatch
    {
        internal static readonly int Key = "PT_inert".GetStableHashCode();
        private static int _logged;

        /// <summary>
        /// This runs for every ZNetView, so untagged objects return after a single ZDO read.
        /// </summary>
        private static void Postfix(ZNetView __instance)
        {
            var zdo = __instance.GetZDO();
            if (zdo == null) return;
            if (zdo.GetInt(Key, 0) == 0) return;
            // The counter is passed by ref so the log cap of 30 persists across calls.
            StripInertComponents(__instance.gameObject, ref _logged);
        }

        internal static void StripInertComponents(GameObject go, ref int logged)
        {
            // Passing true includes inactive children.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;

                // Matching is on the simple type name, so a subclass with a different name is
                // kept.
                string typeName = mb.GetType().Name;
                if (typeName == "WearNTear"
                    || typeName == "Plant"
                    || typeName == "TreeBase"
                    || typeName == "Pickable"
                    || typeName == "Vine"
                    || typeName == "TimedDestruction")
                {
                    if (logged < 30)
                    {
                        logged++;
                        Plugin.Log.LogInfo($"[PT-cave] inert: stripped {typeName} from {go.name}");
                    }
                    // Destroy is deferred, so the component still exists until the end of the
                    // frame.
                    UnityEngine.Object.Destroy(mb);
                }
            }
        }
    }
}
