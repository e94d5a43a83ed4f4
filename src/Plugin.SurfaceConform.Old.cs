using System.Runtime.CompilerServices;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using System.Linq;
using static ProceduralTerrain.Plugin;
using MoonSharp.Interpreter;

namespace ProceduralTerrain {
    public partial class Plugin : BaseUnityPlugin {
        // ---- Natural-ground placement conforming ---------------------

        // Purpose: conform a terrain-sampled placement anchor — measure the tilt from four cardinal neighbours,
        //          reject it when the tilt exceeds the maximum, reject a floater left overhanging a drop over the
        //          support ring, and report the terrain height.
        // Mutates: none.
        // Sequence: validate TrySampleSurfaceY -> probe the four cardinal neighbours at a fixed 2 m offset to measure
        //          tilt -> normal stays vertical when any probe misses -> sample the support ring at
        //          _vegSupportRadiusEff, tallying hits and the worst height drop -> reject on excess tilt or a
        //          steep drop
        internal static bool TrySurfaceConform(float x, float z, float maxTiltDeg, out float sh, out Vector3 normal,
                                               out bool reject) {
            normal = Vector3.up;
            reject = false;
            // Outputs are set before this return, so callers still get an upright normal and no
            // rejection.
            if (!TrySampleSurfaceY(x, z, out sh)) return false;   // not loaded yet -> leave unconformed

            // Gentle tilt around the anchor; a missing probe leaves the normal vertical rather than rejecting
            bool ax1 = TrySampleSurfaceY(x + 2.0f, z, out float hxp);
            bool ax2 = TrySampleSurfaceY(x - 2.0f, z, out float hxn);
            bool az1 = TrySampleSurfaceY(x, z + 2.0f, out float hzp);
            bool az2 = TrySampleSurfaceY(x, z - 2.0f, out float hzn);
            bool allSeen = ax1 && ax2 && az1 && az2;
            if (allSeen) {
                // Central difference over a 4 m span (two probes 2 m either side). A 1 m rise from
                // x-2 to x+2 gives a -0.25 x component before normalizing.
                normal = new Vector3(-(hxp - hxn) / 4.0f, 1.0f,
                                     -(hzp - hzn) / 4.0f).normalized;
            }
            // Tilt is compared via the normal's vertical component: a normal tilted by maxTiltDeg
            // has y equal to this cosine, so a smaller y means steeper. 60 degrees gives 0.5.
            float maxTilt = Mathf.Cos(maxTiltDeg * Mathf.Deg2Rad);
            float maxTan = Mathf.Tan(maxTiltDeg * Mathf.Deg2Rad);

            // A floater is decided by the deepest individually-measured surface drop around the anchor,
            // asking whether a big step down lies within the support radius of the point.
            int supportSamples = 0;
            float worstDrop = 0.0f;
            foreach ((float dx, float dz) in _ringDirs) {
                if (TrySampleSurfaceY(x + dx * _vegSupportRadiusEff, z + dz * _vegSupportRadiusEff, out float hs)) {
                    supportSamples++;
                    // Starts at zero, so ring points higher than the anchor never add to the drop.
                    worstDrop = Mathf.Max(worstDrop, sh - hs);
                }
            }
            bool leanOpposing = allSeen && normal.y < maxTilt;
            // The drop allowed grows with the support radius at the tilt limit's gradient. A 3 m
            // radius at 45 degrees permits a 3 m drop. Fewer than five ring hits never counts as a
            // floater.
            bool edgeHug = supportSamples >= 5 && worstDrop > _vegSupportRadiusEff * maxTan;
            reject = leanOpposing || edgeHug;
            return true;
        }
    }
}
