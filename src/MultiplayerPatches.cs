/*
 * Harmony patches that tie the mod's networking and world state to the game's lifecycle. When
 * ZoneSystem starts, a server registers handlers for bake commands and listings, while a client
 * registers handlers for synced config, location lists and bake transfer results. The server
 * pushes config and the location list to each new peer, and world state is reset after a server is
 * set and before shutdown. On ZNet destruction, a client drops any partial bake download and
 * reverts from server-provided config to local files.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ProceduralTerrain;

[HarmonyPatch(typeof(ParticleMist), "Update")]
static class ParticleMistUpdatePatch {
    /// <summary>
    /// Returning false skips the game's Update, and clearing with children removes existing
    /// particles while _hideMist is set.
    /// </summary>
    private static bool Prefix(ParticleSystem ___m_ps) {
        if (!Plugin._hideMist) return true;
        if (___m_ps != null) ___m_ps.Clear(true);
        return false;
    }
}

[HarmonyPatch(typeof(ZoneSystem), "Start")]
static class ZoneSystemStartPatch {
    private static void Postfix() {
        if (ZNet.instance == null) return;
        // The early return means a server registers only the six request handlers and a client
        // only the eight result handlers.
        if (ZNet.instance.IsServer()) {
            ZRoutedRpc.instance.Register<ZPackage>("PTBakeExecute", Plugin.RPC_BakeExecute);
            ZRoutedRpc.instance.Register<ZPackage>("PTBakeCancel", Plugin.RPC_BakeCancel);
            ZRoutedRpc.instance.Register<ZPackage>("PTBakeQuery", Plugin.RPC_BakeQuery);
            ZRoutedRpc.instance.Register<ZPackage>("PTBakeRequest", Plugin.RPC_BakeRequest);
            ZRoutedRpc.instance.Register<ZPackage>("PTClearBake", Plugin.RPC_ClearBake);
            ZRoutedRpc.instance.Register<ZPackage>("PTListBakes", Plugin.RPC_ListBakes);
            return;
        }
        ZRoutedRpc.instance.Register<ZPackage>("PTCfgSync", Plugin.RPC_ReceiveCfgSync);
        ZRoutedRpc.instance.Register<ZPackage>("PTLocationList", Plugin.RPC_ReceiveLocationList);
        ZRoutedRpc.instance.Register<ZPackage>("PTBakeInfo", Plugin.RPC_BakeInfo);
        ZRoutedRpc.instance.Register<ZPackage>("PTBakeChunk", Plugin.RPC_BakeChunk);
        ZRoutedRpc.instance.Register<ZPackage>("PTBakeEnd", Plugin.RPC_BakeEnd);
        ZRoutedRpc.instance.Register<ZPackage>("PTBakeProgress", Plugin.RPC_BakeProgress);
        ZRoutedRpc.instance.Register<ZPackage>("PTClearBakeResult", Plugin.RPC_ClearBakeResult);
        ZRoutedRpc.instance.Register<ZPackage>("PTListBakesResult", Plugin.RPC_ListBakesResult);
    }
}

[HarmonyPatch]
static class ZoneSystemOnNewPeerPatch {
    private static MethodBase TargetMethod() {
        // The target is non-public, so it is found by reflection instead of being named in the
        // attribute.
        return typeof(ZoneSystem).GetMethod("OnNewPeer", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    private static void Postfix(long peerID) {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // Runs only on the server, after the game has handled the new peer.
        Plugin.SendCfgSyncToPeer(peerID);
        Plugin.SendLocationListToPeer(peerID);
    }
}

[HarmonyPatch(typeof(ZNet), "SetServer")]
static class WorldLoadPatch {
    private static void Postfix() {
        Plugin.ResetWorldState();
    }
}

[HarmonyPatch(typeof(ZNet), "Shutdown")]
static class WorldUnloadPatch {
    private static void Prefix() {
        Plugin.ResetWorldState();
    }
}

[HarmonyPatch(typeof(ZNet), "OnDestroy")]
static class ZNetOnDestroyPatch {
    private static void Postfix() {
        if (Plugin._bakeDownloadActive) {
            Plugin._bakeDownloadActive = false;
            Plugin._bakeDownloadBuffer?.Dispose();
            Plugin._bakeDownloadBuffer = null;
            Plugin.Log.LogInfo("[ProceduralTerrain] Bake download cancelled — disconnected.");
        }
        if (Plugin._bakeInProgress) Plugin._bakeInProgress = false;
        BakeProgressUI.HideBake();
        if (Plugin._serverCfgLines != null) {
            // Cleared before reloading, so LoadBiomeConfig runs with no server lines set.
            Plugin._serverCfgLines = null;
            Plugin._serverCfgHash = null;
            Plugin.LoadBiomeConfig();
            Plugin.Log.LogInfo("[ProceduralTerrain] Server cfg cleared — reverted to local config.");
        }
        if (Plugin._serverPlacementLines != null) {
            Plugin._serverPlacementLines = null;
            Plugin.LoadPlacementConfig();
            Plugin.Log.LogInfo("[ProceduralTerrain] Server placements cleared — reverted to local config.");
        }
    }
}
