/*
 * Helpers nested in Plugin for terrain baking. ZoneGradCache estimates a terrain slope at each
 * 64-unit zone centre from GroundHeight samples, caches it under a lock, and blends four
 * neighbouring centres into a smooth direction and magnitude. VanillaHeight calls
 * HeightmapBuilder's non-public Build through reflection to get a 65×65 base-height grid per zone.
 * It interpolates that grid bilinearly and falls back to WorldGenerator.GetHeight when reflection
 * or a build fails. BrickWriter writes voxels directly into a VoxelField's private brick
 * dictionary, with per-voxel Set as the fallback. The remaining types carry per-zone bake arrays,
 * overlay heights and vegetation settings between other Plugin code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Voxheim.Core;

namespace ProceduralTerrain;

public partial class Plugin : BaseUnityPlugin
{
    // Per-zone terrain gradient (unit direction + magnitude), bilinearly blended between zone centres.
    internal static class ZoneGradCache
    {
        const float ZoneSize = 64f;

        static readonly Dictionary<(int, int), (float, float, float)> _cache = new Dictionary<(int, int), (float, float, float)>();
        static readonly object _lock = new object();

        public static void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
            }
        }

        /// <summary>
        /// Slope from eight heights around the zone centre: the axis difference plus half of the
        /// two diagonal differences, divided by 4r. On a plane h = 0.5·x, the axis term is r and
        /// the diagonal terms add 0.5 × 2r = r, so gx = 2r / 4r = 0.5, which is the true slope.
        /// </summary>
        static (float, float, float) Compute(WorldGenerator wg, int zx, int zz, float blurRadius)
        {
            float cx = (zx + 0.5f) * ZoneSize;
            float cz = (zz + 0.5f) * ZoneSize;
            // The sampling radius is never below 32, half a zone, so small blur values still
            // measure across most of the zone.
            float r  = Mathf.Max(blurRadius, 32f);

            float hE  = GroundHeight(cx + r, cz,     wg);
            float hW  = GroundHeight(cx - r, cz,     wg);
            float hN  = GroundHeight(cx,     cz + r, wg);
            float hS  = GroundHeight(cx,     cz - r, wg);
            float hNE = GroundHeight(cx + r, cz + r, wg);
            float hSW = GroundHeight(cx - r, cz - r, wg);
            float hSE = GroundHeight(cx + r, cz - r, wg);
            float hNW = GroundHeight(cx - r, cz + r, wg);

            float gx  = (hE - hW + 0.5f * (hNE - hNW + (hSE - hSW))) / (4f * r);
            float gz  = (hN - hS + 0.5f * (hNE - hSE + (hNW - hSW))) / (4f * r);
            float mag = Mathf.Sqrt(gx * gx + gz * gz);
            // The 0.001 term keeps flat ground from dividing by zero. The returned direction then
            // has length mag / (mag + 0.001), near 0 on flat ground and near 1 on slopes.
            float inv = 1f / (mag + 0.001f);
            return (gx * inv, gz * inv, mag);
        }

        /// <summary>
        /// The lookup and the store each take the lock, but Compute runs outside it so slow height
        /// sampling does not block other threads. Two threads missing the same zone may both
        /// compute it, and the later store overwrites the earlier one. The key holds no blur
        /// radius, so a zone keeps the value from its first radius until Clear.
        /// </summary>
        static (float, float, float) Get(WorldGenerator wg, int zx, int zz, float blurRadius)
        {
            lock (_lock)
            {
                if (_cache.TryGetValue((zx, zz), out var hit))
                    return hit;
            }
            var value = Compute(wg, zx, zz, blurRadius);
            lock (_lock)
            {
                _cache[(zx, zz)] = value;
                return value;
            }
        }

        public static (float, float, float) Sample(WorldGenerator wg, float wx, float wz, float blurRadius)
        {
            // Subtracting 0.5 puts integer values of fx on zone centres. For example, wx = 96
            // gives fx = 1, x0 = 1, tx = 0, which is exactly zone 1's centre. wx = 64 gives fx =
            // 0.5 and a weight of 0.5, halfway between zones 0 and 1.
            float fx = wx / ZoneSize - 0.5f;
            float fz = wz / ZoneSize - 0.5f;
            int   x0 = Mathf.FloorToInt(fx);
            int   z0 = Mathf.FloorToInt(fz);
            // SmoothStep eases the weights so the blend is flat at each centre instead of changing
            // at a constant rate.
            float tx = Mathf.SmoothStep(0f, 1f, fx - x0);
            float tz = Mathf.SmoothStep(0f, 1f, fz - z0);

            var (dx00, dz00, m00) = Get(wg, x0,     z0,     blurRadius);
            var (dx10, dz10, m10) = Get(wg, x0 + 1, z0,     blurRadius);
            var (dx01, dz01, m01) = Get(wg, x0,     z0 + 1, blurRadius);
            var (dx11, dz11, m11) = Get(wg, x0 + 1, z0 + 1, blurRadius);

            float w00 = (1f - tx) * (1f - tz);
            float w10 = tx * (1f - tz);
            float w01 = (1f - tx) * tz;
            float w11 = tx * tz;

            float dirX = dx00 * w00 + dx10 * w10 + dx01 * w01 + dx11 * w11;
            float dirZ = dz00 * w00 + dz10 * w10 + dz01 * w01 + dz11 * w11;
            float mag  = m00 * w00 + m10 * w10 + m01 * w01 + m11 * w11;

            // Blending unit vectors that point different ways shortens them, so the direction is
            // renormalised unless it is almost zero. The magnitude is blended separately and left
            // as is.
            float len = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
            if (len > 0.001f)
            {
                dirX /= len;
                dirZ /= len;
            }
            return (dirX, dirZ, mag);
        }
    }

    // Vanilla base heights, built per zone through the game's HeightmapBuilder and cached.
    internal static class VanillaHeight
    {
        const int   Wv       = 64;
        const int   Num      = 65;
        const float ZoneSize = 64f;
        const float ZoneHalf = 32f;

        static MethodInfo _build;
        static object     _builder;
        static bool       _init;
        static bool       _ok;

        static readonly ConcurrentDictionary<(int, int), float[]> _cache = new ConcurrentDictionary<(int, int), float[]>();

        public static void Clear()
        {
            _cache.Clear();
        }

        /// <summary>
        /// Runs its body once: _init is set before the attempt, so a failed reflection lookup is
        /// not retried and every call uses the GetHeight fallback.
        /// </summary>
        static void Init()
        {
            if (_init) return;
            _init = true;
            try
            {
                _builder = HeightmapBuilder.instance;
                _build   = typeof(HeightmapBuilder).GetMethod("Build", BindingFlags.Instance | BindingFlags.NonPublic);
                _ok      = _builder != null && _build != null;
                if (!_ok)
                    Log.LogWarning("[ProceduralTerrain] VanillaHeight: reflection unavailable, using GetHeight fallback");
            }
            catch (Exception ex)
            {
                _ok = false;
                Log.LogWarning("[ProceduralTerrain] VanillaHeight init failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The build is placed at the zone centre. Sample treats the result as a row-major 65×65
        /// grid, rows along z, whose first value lies 32 units below the centre on both axes. Short
        /// lists and exceptions return null.
        /// </summary>
        static float[] BuildZone((int x, int z) zone, WorldGenerator wg)
        {
            try
            {
                var data = new HeightmapBuilder.HMBuildData(
                    new Vector3(zone.x * ZoneSize, 0f, zone.z * ZoneSize), Wv, 1f, false, wg);
                _build.Invoke(_builder, new object[] { data });
                List<float> heights = data.m_baseHeights;
                return heights != null && heights.Count >= Num * Num ? heights.ToArray() : null;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[ProceduralTerrain] VanillaHeight build failed: " + ex.Message);
                return null;
            }
        }

        public static float Sample(float wx, float wz, WorldGenerator wg)
        {
            Init();
            if (!_ok) return wg.GetHeight(wx, wz);

            // Zones are centred on multiples of 64. For example, wx = −32 and wx = 31.9 both fall
            // in zone 0, and wx = 32 falls in zone 1.
            int zx = Mathf.FloorToInt((wx + ZoneHalf) / ZoneSize);
            int zz = Mathf.FloorToInt((wz + ZoneHalf) / ZoneSize);
            // A null build result is cached too, so that zone keeps using GetHeight until Clear.
            // Under contention GetOrAdd may run BuildZone more than once, but it keeps only one
            // result.
            float[] heights = _cache.GetOrAdd((zx, zz), key => BuildZone(key, wg));
            if (heights == null) return wg.GetHeight(wx, wz);

            float originX = zx * ZoneSize - ZoneHalf;
            float originZ = zz * ZoneSize - ZoneHalf;
            // Clamping local offsets to 0..64 and cell indices to 63 keeps ix + 1 and iz + 1
            // inside the 65-wide grid. An offset of 64 becomes cell 63 with fraction 1, which
            // returns the last sample.
            float lx = Mathf.Clamp(wx - originX, 0f, ZoneSize);
            float lz = Mathf.Clamp(wz - originZ, 0f, ZoneSize);
            int   ix = Mathf.Min((int)lx, Wv - 1);
            int   iz = Mathf.Min((int)lz, Wv - 1);
            float fx = lx - ix;
            float fz = lz - iz;

            float h00 = heights[iz * Num + ix];
            float h10 = heights[iz * Num + ix + 1];
            float h01 = heights[(iz + 1) * Num + ix];
            float h11 = heights[(iz + 1) * Num + ix + 1];
            float h0  = h00 + (h10 - h00) * fx;
            float h1  = h01 + (h11 - h01) * fx;
            return h0 + (h1 - h0) * fz;
        }
    }

    sealed class PlaceState
    {
        public int count;
        public List<Vector3> pts = new List<Vector3>();
    }

    /// <summary>
    /// The arrays start empty rather than null, so code reading them before they are filled sees
    /// zero length.
    /// </summary>
    internal sealed class BakeZone
    {
        public int extLo;
        public int bh;
        public int bw;
        public int step;
        public int nsx;
        public int nsy;
        public int nsz;
        public int cOrigin;
        public float[] colCross;
        public byte[] colNCross;
        public float crossSlope;
        public int[] colYLo    = Array.Empty<int>();
        public int[] colYLen   = Array.Empty<int>();
        public int[] colOff    = Array.Empty<int>();
        public sbyte[] colBelow = Array.Empty<sbyte>();
        public sbyte[] colAbove = Array.Empty<sbyte>();
        public sbyte[] samples  = Array.Empty<sbyte>();
    }

    internal sealed class ZoneField
    {
        public int extLo;
        public int bh;
        public int width;
        public int[] colStart = Array.Empty<int>();
        public int[] colLen   = Array.Empty<int>();
        public int[] colOff   = Array.Empty<int>();
        public sbyte[] band   = Array.Empty<sbyte>();
    }

    // Writes voxels straight into the field's brick dictionary, falling back to VoxelField.Set.
    internal sealed class BrickWriter
    {
        /// <summary>
        /// Resolved once for all writers; a missing field is logged a single time.
        /// </summary>
        static FieldInfo _bricksFI;
        static bool      _resolved;

        readonly VoxelField _field;
        readonly Dictionary<Int3, Brick> _bricks;
        Brick _cur;
        int   _kx;
        int   _ky;
        int   _kz;
        bool  _have;

        internal BrickWriter(VoxelField field)
        {
            _field = field;
            if (!_resolved)
            {
                _bricksFI = typeof(VoxelField).GetField("_bricks", BindingFlags.Instance | BindingFlags.NonPublic);
                _resolved = true;
                if (_bricksFI == null)
                    Log.LogWarning("[ProceduralTerrain] VoxelField._bricks not found — brick-blit disabled, using per-voxel Set.");
            }
            // This is null if the field lookup failed or holds another type, which routes every
            // Set through VoxelField.Set.
            _bricks = _bricksFI?.GetValue(field) as Dictionary<Int3, Brick>;
        }

        public void Set(int wx, int wy, int wz, sbyte v)
        {
            if (_bricks == null)
            {
                _field.Set(new Int3(wx, wy, wz), v);
                return;
            }

            // Arithmetic shifts give 16-voxel brick coordinates that floor for negatives. For
            // example, wx = −1 gives brick −1 and local index −1 & 15 = 15.
            int bx = wx >> 4;
            int by = wy >> 4;
            int bz = wz >> 4;
            // The last brick found is reused, so runs of writes inside one brick skip the
            // dictionary lookup. A miss clears _have, so the next call looks the key up again.
            if (!_have || bx != _kx || by != _ky || bz != _kz)
            {
                _have = _bricks.TryGetValue(new Int3(bx, by, bz), out _cur);
                _kx = bx;
                _ky = by;
                _kz = bz;
            }
            if (_have && _cur != null)
            {
                _cur.Set(wx & 15, wy & 15, wz & 15, v);
                return;
            }

            // With no brick at this key, the voxel goes through VoxelField.Set. The key is then
            // looked up again so that, if that call added a brick, later writes to it take the
            // direct path.
            _field.Set(new Int3(wx, wy, wz), v);
            _have = _bricks.TryGetValue(new Int3(bx, by, bz), out _cur);
            _kx = bx;
            _ky = by;
            _kz = bz;
        }
    }

    internal sealed class GroundworkOverlay
    {
        readonly int     _w;
        readonly float   _scale;
        readonly bool[]  _ovr;
        readonly float[] _h;

        internal GroundworkOverlay(int w, float scale, bool[] ovr, float[] h)
        {
            _w     = w;
            _scale = scale;
            _ovr   = ovr;
            _h     = h;
        }

        /// <summary>
        /// Both arrays are indexed as ci × _w + ri, so _w is the length of one ci row.
        /// </summary>
        public bool IsOverride(int ci, int ri)
        {
            return _ovr[ci * _w + ri];
        }

        public sbyte Sample(int ci, int ri, int wy)
        {
            // The vertical offset from the stored height, scaled by _scale, is positive above that
            // height and negative below it. It is then turned into the signed byte used for
            // voxels.
            return ToSDFByte((wy - _h[ci * _w + ri]) * _scale, _scale);
        }
    }

    delegate void RiverWeightDel(float wx, float wy, out float weight, out float width);

    internal struct VegOverride
    {
        public float density;
        public float widen;
        public float forestMax;
        public float groupRadius;
        public float tiltInherit;
        public float randTilt;
        public float maxTilt;
        public float conformMaxTilt;
        public float supportRadius;
        public bool  inForest;
        public int   groupSize;
    }

    internal struct ZoneFaceCache
    {
        public int extLo;
        public int bh;
        public int bw;
        public bool[] negX;
        public bool[] posX;
        public bool[] negZ;
        public bool[] posZ;
        public bool[] negXAir;
        public bool[] posXAir;
        public bool[] negZAir;
        public bool[] posZAir;
        public bool percolValid;
        public bool[,] percol;
    }
}
