// Stand-in for the Voxheim mod's per-zone component (Voxheim.Unity.VoxelZone): put on a zone's heightmap
// object, it builds the zone's VoxelBaselineContext from the world generator's heights, runs the baseline
// pipeline, and keeps the resulting VoxelField. The members the plug-in reflects on keep their names and
// access (s_scale, Skin, Unskin, _hmap, _originX, _originZ, OnDestroy).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Voxheim.Core;
using Voxheim.Generation.Biomes;

namespace Voxheim.Unity
{
    public class VoxelZone : MonoBehaviour
    {
        /// <summary>Zone side in metres (one game zone).</summary>
        public const float ZoneSize = 64f;
        /// <summary>Extra height columns kept on every side of the zone in the context's HeightGrid.</summary>
        public const int HeightMargin = 8;

        /// <summary>Voxel size in metres. One voxel per metre, so a zone is 64 voxels wide.</summary>
        private static float s_scale = 1f;

        private static readonly Dictionary<(int, int), VoxelZone> s_zones = new Dictionary<(int, int), VoxelZone>();

        private Heightmap _hmap;
        private int _originX;
        private int _originZ;
        private VoxelField _field;
        private VoxelBaselineContext _context;

        /// <summary>Raised after a zone's field has been (re)built.</summary>
        public static event Action<VoxelZone> Skinned;

        public static float Scale => s_scale;
        public int OriginX => _originX;
        public int OriginZ => _originZ;
        public Heightmap Heightmap => _hmap;
        /// <summary>The zone's voxels; null before Skin and after Unskin.</summary>
        public VoxelField Field => _field;
        public VoxelBaselineContext Context => _context;

        /// <summary>Live zones with a field, by voxel origin.</summary>
        public static VoxelZone[] All
        {
            get { lock (s_zones) return new List<VoxelZone>(s_zones.Values).ToArray(); }
        }

        /// <summary>The zone holding world position (x, z) in metres, or null.</summary>
        public static VoxelZone FindAt(float worldX, float worldZ)
        {
            int vx = Mathf.FloorToInt(worldX / s_scale), vz = Mathf.FloorToInt(worldZ / s_scale);
            lock (s_zones)
            {
                foreach (var z in s_zones.Values)
                {
                    int w = z._context != null ? z._context.Width : Mathf.RoundToInt(ZoneSize / s_scale);
                    if (vx >= z._originX && vx < z._originX + w && vz >= z._originZ && vz < z._originZ + w) return z;
                }
            }
            return null;
        }

        /// <summary>The voxel at world voxel coordinates; air (127) when the zone has no field.</summary>
        public sbyte Sample(int wx, int wy, int wz) => _field != null ? _field.Sample(wx, wy, wz) : (sbyte)127;

        /// <summary>
        /// Height in metres of the highest air-to-solid crossing in the column holding world voxel (wx, wz),
        /// searched from the top of the field's range down to its floor; NaN when the column has none.
        /// </summary>
        public float SurfaceHeight(int wx, int wz)
        {
            if (_field == null) return float.NaN;
            int hi = _context != null ? _context.InitialScanHi : 0;
            int lo = _context != null ? _context.Floor.Y : 0;
            if (_field.YLo <= _field.YHi) { hi = Math.Max(hi, _field.YHi + 1); lo = Math.Min(lo, _field.YLo); }
            lo -= 1;
            sbyte above = _field.Sample(wx, hi, wz);
            for (int y = hi - 1; y >= lo; y--)
            {
                sbyte v = _field.Sample(wx, y, wz);
                if (v < 0 && above >= 0)
                {
                    // Linear zero crossing between y (solid) and y + 1 (air).
                    float t = (float)v / (v - above);
                    return (y + t) * s_scale;
                }
                above = v;
            }
            return float.NaN;
        }

        /// <summary>Builds (or rebuilds) the voxel zone for a zone's heightmap.</summary>
        private static void Skin(Heightmap hmap)
        {
            if (hmap == null) return;
            VoxelZone zone = hmap.GetComponent<VoxelZone>();
            if (zone == null) zone = hmap.gameObject.AddComponent<VoxelZone>();
            zone.Build(hmap);
        }

        internal static void SkinZone(Heightmap hmap) => Skin(hmap);

        /// <summary>Drops the zone's field.</summary>
        private void Unskin()
        {
            _field = null;
            _context = null;
            lock (s_zones)
            {
                if (s_zones.TryGetValue((_originX, _originZ), out var z) && ReferenceEquals(z, this))
                    s_zones.Remove((_originX, _originZ));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            Unskin();
        }

        private void Build(Heightmap hmap)
        {
            float s = s_scale;
            Vector3 c = hmap.transform.position;
            int width = Mathf.RoundToInt(ZoneSize / s);
            _hmap = hmap;
            _originX = Mathf.RoundToInt((c.x - ZoneSize * 0.5f) / s);
            _originZ = Mathf.RoundToInt((c.z - ZoneSize * 0.5f) / s);
            _context = MakeContext(_originX, _originZ, width, s, c.y);
            VoxelField field = VoxelBaselinePipeline.Build(_context);
            _field = field;
            lock (s_zones) s_zones[(_originX, _originZ)] = this;
            Skinned?.Invoke(this);
        }

        /// <summary>
        /// A zone's context: heights (metres) from WorldGenerator.GetHeight at every column corner
        /// (OriginX + x) * scale with HeightMargin columns of margin, the Y range of that ground padded by 2
        /// voxels, and a floor 8 m under that range (unwritten voxels read solid below it, air from it up, so it
        /// stays above the bottom of the band a generator writes under the ground).
        /// </summary>
        public static VoxelBaselineContext MakeContext(int originX, int originZ, int width, float scale, float centerY)
        {
            int m = HeightMargin;
            int n = width + 1 + 2 * m;
            float[] heights = ZoneHeightSampler.SampleGrid((originX - m) * scale, (originZ - m) * scale, n, scale,
                out float lo, out float hi);
            int scanLo = Mathf.FloorToInt(lo / scale) - 2;
            int scanHi = Mathf.CeilToInt(hi / scale) + 2;
            var floor = new VoxelFloor(scanLo - Mathf.RoundToInt(8f / scale));
            return new VoxelBaselineContext(originX, originZ, width, scale,
                (originX + width * 0.5f) * scale, centerY, (originZ + width * 0.5f) * scale,
                new HeightGrid(width, scale, heights, m), scanLo, scanHi, floor);
        }
    }

    /// <summary>Builds a zone's groundwork (location terrain modifiers applied to its heights) headlessly.</summary>
    internal static class AuthorityHeadlessExtractor
    {
        /// <summary>
        /// For zone <paramref name="zone"/> (game zone coordinates, 64 m): samples the world generator's
        /// heights on a (width + 1)^2 grid, gathers the non-player TerrainModifiers that reach the zone,
        /// applies them, and returns the effective and base heights (metres, rows of z).
        /// </summary>
        private static bool TryBuild(ZoneKey zone, out ModifierSnapshot snapshot, int width, float scale,
            out HeadlessBaselineResult result, out string reason)
        {
            snapshot = null; result = null; reason = null;
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) { reason = "no world generator"; return false; }
            if (width <= 0 || scale <= 0f) { reason = "bad grid size"; return false; }

            float cx = zone.X * VoxelZone.ZoneSize, cz = zone.Y * VoxelZone.ZoneSize;
            float half = width * scale * 0.5f;
            float[] baseHeights = ZoneHeightSampler.SampleGrid(cx - half, cz - half, width + 1, scale, out _, out _);

            var mods = new List<ModifierDescriptor>();
            foreach (TerrainModifier tm in TerrainModifier.GetAllInstances())
            {
                if (tm == null || tm.m_playerModifiction) continue;
                Vector3 p = tm.transform.position;
                float r = tm.GetRadius();
                if (Math.Abs(p.x - cx) > half + r || Math.Abs(p.z - cz) > half + r) continue;
                mods.Add(new ModifierDescriptor(p.x, p.y, p.z, tm.m_playerModifiction, tm.m_sortOrder, mods.Count,
                    tm.m_levelOffset, tm.m_level, tm.m_levelRadius, tm.m_smooth, tm.m_smoothRadius, tm.m_smoothPower,
                    tm.m_square, tm.m_paintCleared, tm.m_paintRadius));
            }
            mods.Sort(ModifierDescriptor.CompareVanilla);
            snapshot = new ModifierSnapshot(zone, mods);

            var effective = (float[])baseHeights.Clone();
            var input = new HeadlessZoneInput(cx, 0f, cz, width, scale, Heightmap.Biome.None, Heightmap.Biome.None,
                Heightmap.Biome.None, Heightmap.Biome.None, baseHeights, mods, null, null, 8f,
                wg.m_world != null ? wg.m_world.m_seed : 0);
            HeadlessBaselineBuilder.ApplyGroundworkInPlace(effective, mods, input);
            result = new HeadlessBaselineResult(zone, effective, baseHeights);
            return true;
        }
    }
}
