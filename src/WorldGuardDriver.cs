using UnityEngine;

namespace ProceduralTerrain
{
    /// <summary>
    /// PT-owned per-player world-terrain guard. A world carries the global key "pt_ver &lt;version&gt;".
    /// A world without it is stamped with this version. A world stamped by another version holds
    /// the player on the loading screen with a mismatch prompt: Yes re-stamps it to this version
    /// and lets the player in, No leaves the world.
    /// </summary>
    public class WorldGuardDriver : MonoBehaviour
    {
        // The world last checked, so each loaded world is checked once.
        private ZoneSystem _checked;

        private void Update()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs == _checked || WorldGenerator.instance == null) return;
            _checked = zs;
            if (!zs.GetGlobalKey("pt_ver", out string ver))
            {
                zs.SetGlobalKey("pt_ver " + Plugin.Version);
                Plugin.Log.LogInfo($"[PT-guard] world stamped pt_ver {Plugin.Version}.");
                return;
            }
            if (ver == Plugin.Version) return;
            Game.LoadingHeld = true;
            Plugin.Log.LogWarning($"[PT-guard] world terrain is from v{ver}, this is v{Plugin.Version}: holding on the loading screen.");
            UnifiedPopup.Push(new YesNoPopup("ProceduralTerrain version mismatch",
                $"This world's terrain was made by ProceduralTerrain v{ver}; you run v{Plugin.Version}. Enter and re-stamp it to v{Plugin.Version}?",
                delegate
                {
                    zs.SetGlobalKey("pt_ver " + Plugin.Version);
                    Game.LoadingHeld = false;
                    Plugin.Log.LogInfo($"[PT-guard] world re-stamped pt_ver {Plugin.Version}.");
                },
                delegate
                {
                    Plugin.Log.LogInfo("[PT-guard] leaving the world.");
                    Game.Logout();
                }));
        }
    }
}
