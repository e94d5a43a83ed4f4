/*
 * Harmony patches that hook the plugin's networking and world lifecycle into the game. When the
 * zone system starts, the server registers its handlers for bake, list and clear requests, while a
 * client registers the handlers for cfg sync, location lists and bake replies. Each peer that
 * joins the server is sent the cfg and location list. World state is reset after a server role is
 * set and before shutdown, and tearing down ZNet abandons a partial bake download and falls back
 * to the local biome config.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using Voxheim;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ProceduralTerrain;

// RPC registration: the server answers bake/list/clear requests; clients receive
// cfg sync, location lists and bake data.
[HarmonyPatch(typeof(ZoneSystem), "Start")]
internal static class ZoneSystemStartPatch
{
    private static void Postfix()
    {
        if (ZNet.instance == null) return;
        // The server and client sets of handlers do not overlap, and the return below keeps a
        // server from also registering the client handlers.
        if (ZNet.instance.IsServer())
        {
            ZRoutedRpc.instance.Register<ZPackage>("PTBakeExecute", Plugin.RPC_BakeExecute);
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

// New peer on the server: push our cfg and location list to it.
[HarmonyPatch]
internal static class ZoneSystemOnNewPeerPatch
{
    private static MethodBase TargetMethod() =>
        typeof(ZoneSystem).GetMethod("OnNewPeer", BindingFlags.Instance | BindingFlags.NonPublic);

    private static void Postfix(long peerID)
    {
        // The game can call OnNewPeer on clients too, so only the server pushes its data.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        Plugin.SendCfgSyncToPeer(peerID);
        Plugin.SendLocationListToPeer(peerID);
    }
}

[HarmonyPatch(typeof(ZNet), "SetServer")]
internal static class WorldLoadPatch
{
    private static void Postfix() => Plugin.ResetWorldState();
}

[HarmonyPatch(typeof(ZNet), "Shutdown")]
internal static class WorldUnloadPatch
{
    /// <summary>
    /// Runs as a prefix, so plugin state is cleared before ZNet's own shutdown runs.
    /// </summary>
    private static void Prefix() => Plugin.ResetWorldState();
}

// Disconnect: cancel any bake download, drop the bake UI and revert to the local cfg.
[HarmonyPatch(typeof(ZNet), "OnDestroy")]
internal static class ZNetOnDestroyPatch
{
    private static void Postfix()
    {
        // The partial buffer is disposed and dropped, so a later download does not start from
        // leftover data.
        if (Plugin._bakeDownloadActive)
        {
            Plugin._bakeDownloadActive = false;
            Plugin._bakeDownloadBuffer?.Dispose();
            Plugin._bakeDownloadBuffer = null;
            Plugin.Log.LogInfo("[ProceduralTerrain] Bake download cancelled — disconnected.");
        }
        if (Plugin._bakeInProgress) Plugin._bakeInProgress = false;
        BakeProgressUI.HideBake();
        // The reload runs only when a server cfg had replaced the local one; otherwise the local
        // config is already in use.
        if (Plugin._serverCfgLines != null)
        {
            Plugin._serverCfgLines = null;
            Plugin._serverCfgHash = null;
            Plugin.LoadBiomeConfig();
            Plugin.Log.LogInfo("[ProceduralTerrain] Server cfg cleared — reverted to local config.");
        }
    }
}
