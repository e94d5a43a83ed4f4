using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ProceduralTerrain
{
    /// <summary>
    /// Delta contributor for FarLands (ru.ivest.farlands).
    ///
    /// delta(x, z) = bakeSurfaceY(x, z) − WorldGenerator.GetHeight(x, z).
    ///
    /// Gate = PT's m_heights-written map: zones already written by PT take delta 0 so the
    /// far land does not apply the terrain twice.
    ///
    /// One-way: no coupling back into PT. Cross-plugin reflection only — no direct member
    /// references, no hard dependency on FarLands.
    /// </summary>
    internal static class FarLandsBridge
    {
        private const string FarLandsGuid = "ru.ivest.farlands";
        private static bool _registered;
        private static object _handle;
        private static MethodInfo _removeMethod;

        internal static bool IsPresent { get { return Chainloader.PluginInfos.ContainsKey(FarLandsGuid); } }

        internal static void TryRegister()
        {
            // _registered is set only after Add returns, so a failed attempt is retried on the
            // next call.
            if (_registered) return;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(FarLandsGuid, out var info) || info?.Instance == null) return;

                // Cross-plugin reflection only (no hard reference): FarLands.FarLandsLand.Add
                // and FarLandsLand.ApiVersion.
                var asm = info.Instance.GetType().Assembly;
                var land = asm.GetType("FarLands.FarLandsLand");
                if (land == null)
                {
                    Plugin.Log.LogWarning("[PT-FarLands] FarLandsLand type not found; skipping.");
                    return;
                }
                // A missing field reads as 0 and fails the check. A non-int value throws and is
                // caught below.
                int api = (int)(land.GetField("ApiVersion")?.GetValue(null) ?? 0);
                if (api != 1)
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[PT-FarLands] API version {0} != 1; skipping (won't risk a contract mismatch).", api));
                    return;
                }
                var addMethod = land.GetMethod("Add", BindingFlags.Public | BindingFlags.Static);
                _removeMethod = land.GetMethod("Remove", BindingFlags.Public | BindingFlags.Static);
                if (addMethod == null) { Plugin.Log.LogWarning("[PT-FarLands] Add method not found; skipping."); return; }

                // The delegate types must match the parameters of Add exactly, or Invoke throws
                // and the registration is logged as failed.
                Func<float, float, float, float> dFunc = Delta;
                Func<float, float, float, float, float, uint> hashFunc = Fingerprint;
                // The returned handle is what Remove takes to drop this contributor.
                _handle = addMethod.Invoke(null, new object[] { "ProceduralTerrain", dFunc, null, hashFunc, null });
                _registered = true;
                Plugin.Log.LogInfo("[PT-FarLands] delta registered — far land follows PT terrain (gate: PT's m_heights-written zones).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[PT-FarLands] registration failed: " + e.Message); }
        }

        internal static void Unregister()
        {
            try
            {
                if (_registered && _handle != null && _removeMethod != null) _removeMethod.Invoke(null, new object[] { _handle });
            }
            catch { /* FarLands already gone at quit — fine */ }
            // This state is cleared even if Remove threw, so a later TryRegister registers afresh.
            _registered = false; _handle = null;
        }

        private static float Delta(float x, float z, float spacing)
        {
            // Any failure yields a delta of 0, which leaves the far land at vanilla height.
            try
            {
                // The zone grid is 64 units wide and centred on multiples of 64. For example,
                // x=31.9 maps to 0, x=32 to 1, and x=-33 to -1.
                int gx = Mathf.FloorToInt((x + 32f) / 64f);
                int gz = Mathf.FloorToInt((z + 32f) / 64f);
                // Zones whose m_heights PT already wrote contribute nothing.
                if (Plugin._ptHeightmapWritten.ContainsKey((gx, gz))) return 0f;
                // No baked surface here → 0.
                if (!Plugin.TryGetBakeSurfaceY(x, z, out float bakeY)) return 0f;
                WorldGenerator wg = WorldGenerator.instance;
                if (wg == null) return 0f;
                float vanilla = wg.GetHeight(x, z);
                return bakeY - vanilla;
            }
            catch { return 0f; }
        }

        private static uint Fingerprint(float minX, float minZ, float maxX, float maxZ, float spacing)
        {
            try
            {
                // With neither bake data nor an index, the hash is 0. The hash ignores the bounds
                // and spacing, so every region gets the same value.
                if (Plugin._bakeData == null && Plugin._bakeIndex == null) return 0u;
                return Plugin.ComputeCfgHash();
            }
            catch { return 0u; }
        }
    }
}
