/*
 * Nested helper types for zone baking and voxel writing. BrickWriter writes voxels into a
 * VoxelField by reaching its private brick dictionary through reflection and caching the last
 * brick used, with VoxelField.Set as the fallback. GroundworkOverlay turns a height grid into
 * scaled signed-distance bytes. The remaining types are plain data holders.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Voxheim.Core;

namespace ProceduralTerrain {

    public partial class Plugin : BaseUnityPlugin {

        internal sealed partial class BakeZone {
            public int[] colYLo = Array.Empty<int>();
            public int[] colYLen = Array.Empty<int>();
            public int[] colOff = Array.Empty<int>();
            public sbyte[] colBelow = Array.Empty<sbyte>();
            public sbyte[] colAbove = Array.Empty<sbyte>();
            public sbyte[] samples = Array.Empty<sbyte>();
        }

        internal sealed class ZoneField {
            public int extLo, bh, width;
            public int[] colStart = Array.Empty<int>();
            public int[] colLen = Array.Empty<int>();
            public int[] colOff = Array.Empty<int>();
            public sbyte[] band = Array.Empty<sbyte>();
        }

        // batches voxel writes into the field's _bricks directly, caching the last brick looked up.
        // falls back to VoxelField.Set if _bricks is ever missing in a future voxheim update.
        internal sealed class BrickWriter {
            /// <summary>
            /// Resolved once per process. _resolved is set even when the lookup fails, so the
            /// warning is logged once and every later writer goes straight to the fallback.
            /// </summary>
            static System.Reflection.FieldInfo _bricksFI;
            static bool _resolved;
            readonly VoxelField _field;
            readonly Dictionary<Int3, Brick> _bricks;
            Brick _cur;
            int _kx, _ky, _kz;
            bool _have;

            internal BrickWriter(VoxelField field) {
                _field = field;
                if (!_resolved) {
                    _bricksFI = typeof(VoxelField).GetField("_bricks", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    _resolved = true;
                    if (_bricksFI == null) Log.LogWarning("[ProceduralTerrain] VoxelField._bricks not found — brick-blit disabled, using per-voxel Set.");
                }
                _bricks = _bricksFI?.GetValue(field) as Dictionary<Int3, Brick>;
            }

            public void Set(int wx, int wy, int wz, sbyte v) {
                if (_bricks == null) { _field.Set(new Int3(wx, wy, wz), v); return; }
                // The arithmetic shift rounds toward negative infinity, so wx = −1 maps to brick
                // −1 with local x = −1 & 15 = 15.
                int kx = wx >> 4, ky = wy >> 4, kz = wz >> 4;
                // The dictionary is queried only when a write crosses into another 16³ brick.
                if (!_have || kx != _kx || ky != _ky || kz != _kz) {
                    _have = _bricks.TryGetValue(new Int3(kx, ky, kz), out _cur); _kx = kx; _ky = ky; _kz = kz;
                }
                if (_have && (object)_cur != null) _cur.Set(wx & 15, wy & 15, wz & 15, v);
                else { _field.Set(new Int3(wx, wy, wz), v); _have = _bricks.TryGetValue(new Int3(kx, ky, kz), out _cur); _kx = kx; _ky = ky; _kz = kz; }
            }
        }

        internal sealed class GroundworkOverlay {
            readonly int _w; readonly float _scale; readonly bool[] _ovr; readonly float[] _h;
            internal GroundworkOverlay(int w, float scale, bool[] ovr, float[] h) { _w = w; _scale = scale; _ovr = ovr; _h = h; }
            /// <summary>
            /// Row-major: ci * _w + ri indexes both _ovr and _h.
            /// </summary>
            public bool IsOverride(int ci, int ri) => _ovr[ci * _w + ri];
            public sbyte Sample(int ci, int ri, int wy) {
                // Example: height 10.5, wy 12 and scale 2 give d = 3, which is positive above the
                // surface and negative below it.
                float d = (wy - _h[ci * _w + ri]) * _scale;    // (y - h(x,z)) * scale
                return ToSDFByte(d, _scale);
            }
        }

        delegate void RiverWeightDel(float wx, float wy, out float weight, out float width);

        internal struct VegOverride { public float density, widen, forestMax, groupRadius, tiltInherit, randTilt, maxTilt, conformMaxTilt, supportRadius;
            public bool inForest; public int groupSize; public bool vanillaHeight; }

        internal struct ZoneFaceCache {
            public int extLo, bh, bw;
            public bool[] negX, posX, negZ, posZ, negXAir, posXAir, negZAir, posZAir;
            public bool percolValid;
            public bool[,] percol;
        }
    }
}
