using HarmonyLib;

namespace ProceduralTerrain
{
    /// <summary>
    /// Forced-seed override for new worlds. For dev comparison a brand-new world can be made to come out
    /// with a specific seed so generation is reproducible across rebuilds. This postfix lets the dev set a
    /// seed via the mod config (pt cfg [Debug] seed="...") that overrides whatever the player typed.
    /// If the seed cfg is empty, no-op.
    /// </summary>
    [HarmonyPatch(typeof(World), MethodType.Constructor, new System.Type[] { typeof(string), typeof(string) })]
    internal static class ForceSeedPatch
    {
        static void Postfix(World __instance)
        {
            // An empty or missing config value leaves the typed seed untouched.
            string forced = Plugin._forcedSeed;
            if (string.IsNullOrEmpty(forced)) return;
            if (__instance == null) return;
            string original = __instance.m_seedName;
            // A world with no seed name is left alone.
            if (string.IsNullOrEmpty(original)) return;
            if (original == forced) return; // already matches, nothing to do
            // The same stable hash is applied to the forced name so that m_seed stays consistent
            // with m_seedName.
            int newHash = forced.GetStableHashCode();
            Plugin.Log.LogWarning(
                $"════════ PT SEED OVERRIDE ════════ new world forced to seed \"{forced}\" (hash {newHash:X8}) " +
                $"from pt cfg [Debug] seed= — typed seed \"{original}\" ({__instance.m_seed:X8}) ignored. " +
                "Only affects NEW worlds; existing saves keep their seed. Remove the cfg line to restore normal. ═════════");
            // Both the name and the hash are set, because code that reads either field must see
            // the forced seed.
            __instance.m_seedName = forced;
            __instance.m_seed = newHash;
        }
    }
}
