// Stand-in for the Voxheim mod's voxel core (Voxheim.Core): 16^3 bricks of signed-distance bytes in a
// VoxelField, the per-zone height grid, and the baseline pipeline that runs the registered generators
// (or a plain ground fill) for every zone the game builds. Negative values are solid, positive are air,
// +-127 is "far"; a voxel never written reads as solid below the field's floor and air at or above it.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using VoxelLib.Sources;

namespace Voxheim.Core
{
    public readonly struct Int3 : IEquatable<Int3>
    {
        public readonly int X, Y, Z;

        public Int3(int x, int y, int z)
        {
            X = x; Y = y; Z = z;
        }

        public bool Equals(Int3 o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Int3 o && Equals(o);
        public override int GetHashCode() => unchecked((X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791));
        public static bool operator ==(Int3 a, Int3 b) => a.Equals(b);
        public static bool operator !=(Int3 a, Int3 b) => !a.Equals(b);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    /// <summary>16^3 voxels; local coordinates 0..15.</summary>
    public sealed class Brick
    {
        public const int Size = 16;
        private readonly sbyte[] _v = new sbyte[Size * Size * Size];

        /// <summary>Starts as the field's default: solid (-127) below <paramref name="floorY"/>, air (127) from it up.</summary>
        public Brick(int baseY, int floorY)
        {
            for (int ly = 0; ly < Size; ly++)
            {
                sbyte d = baseY + ly < floorY ? (sbyte)-127 : (sbyte)127;
                for (int lx = 0; lx < Size; lx++)
                    for (int lz = 0; lz < Size; lz++)
                        _v[Index(lx, ly, lz)] = d;
            }
        }

        private static int Index(int lx, int ly, int lz) => (lx << 8) | (ly << 4) | lz;

        public void Set(int lx, int ly, int lz, sbyte v) { _v[Index(lx, ly, lz)] = v; }

        public sbyte Get(int lx, int ly, int lz) => _v[Index(lx, ly, lz)];
    }

    /// <summary>A zone's voxels, in world voxel coordinates, stored as 16^3 bricks created on first write.</summary>
    public sealed class VoxelField : IVoxelSource
    {
        private readonly Dictionary<Int3, Brick> _bricks = new Dictionary<Int3, Brick>();

        /// <summary>Voxels below this Y read solid unless written; set by VoxelBaselineBuilder.SetFloor.</summary>
        public int FloorY { get; internal set; } = int.MinValue;

        /// <summary>The Y range (inclusive) generators declared through IncludeY; empty when YLo > YHi.</summary>
        public int YLo { get; internal set; } = int.MaxValue;
        public int YHi { get; internal set; } = int.MinValue;

        public int BrickCount => _bricks.Count;

        public void Set(Int3 p, sbyte v)
        {
            var key = new Int3(p.X >> 4, p.Y >> 4, p.Z >> 4);
            if (!_bricks.TryGetValue(key, out Brick b))
            {
                b = new Brick(key.Y << 4, FloorY);
                _bricks.Add(key, b);
            }
            b.Set(p.X & 15, p.Y & 15, p.Z & 15, v);
        }

        public sbyte Get(Int3 p) => Sample(p.X, p.Y, p.Z);

        public sbyte Sample(int x, int y, int z)
        {
            if (_bricks.TryGetValue(new Int3(x >> 4, y >> 4, z >> 4), out Brick b))
                return b.Get(x & 15, y & 15, z & 15);
            return y < FloorY ? (sbyte)-127 : (sbyte)127;
        }

        public bool IsSolid(int x, int y, int z) => Sample(x, y, z) < 0;
    }

    /// <summary>The zone floor: the Y below which unwritten voxels are solid.</summary>
    public readonly struct VoxelFloor
    {
        public readonly int Y;

        public VoxelFloor(int y) { Y = y; }

        public override string ToString() => "floor " + Y;
    }

    /// <summary>
    /// Ground heights of a square of columns. The array holds metres, in rows of z (index z * stride + x),
    /// with <c>margin</c> extra columns on every side; the indexer takes zone-local column (x, z) and
    /// returns voxel units (metres / scale). Indexes outside the stored square clamp to its edge.
    /// </summary>
    public sealed class HeightGrid
    {
        private readonly float[] _h;
        private readonly int _stride, _rows, _margin;

        public int Width { get; }
        public float Scale { get; }
        public int Margin => _margin;

        public HeightGrid(int width, float scale, float[] heights) : this(width, scale, heights, 0) { }

        public HeightGrid(int width, float scale, float[] heights, int margin)
        {
            Width = width;
            Scale = scale > 0f ? scale : 1f;
            _h = heights ?? throw new ArgumentNullException(nameof(heights));
            _margin = margin;
            int n = (int)Math.Round(Math.Sqrt(heights.Length));
            if (n * n == heights.Length) { _stride = n; _rows = n; }
            else { _stride = Math.Max(1, width + 2 * margin); _rows = Math.Max(1, heights.Length / _stride); }
        }

        public float this[int x, int z]
        {
            get
            {
                int xi = Math.Clamp(x + _margin, 0, _stride - 1);
                int zi = Math.Clamp(z + _margin, 0, _rows - 1);
                return _h[zi * _stride + xi] / Scale;
            }
        }
    }

    public sealed class VoxelBaselineContext
    {
        /// <summary>Zone corner in world voxels.</summary>
        public int OriginX { get; }
        public int OriginZ { get; }
        /// <summary>Columns per side, in voxels.</summary>
        public int Width { get; }
        /// <summary>Voxel size in metres.</summary>
        public float Scale { get; }
        /// <summary>Zone centre in metres.</summary>
        public float CenterX { get; }
        public float CenterY { get; }
        public float CenterZ { get; }
        public HeightGrid Heights { get; }
        /// <summary>Voxel Y range around the ground, padded.</summary>
        public int InitialScanLo { get; }
        public int InitialScanHi { get; }
        public VoxelFloor Floor { get; }

        public VoxelBaselineContext(int originX, int originZ, int width, float scale,
            float centerX, float centerY, float centerZ, HeightGrid heights,
            int initialScanLo, int initialScanHi, VoxelFloor floor)
        {
            OriginX = originX; OriginZ = originZ; Width = width; Scale = scale;
            CenterX = centerX; CenterY = centerY; CenterZ = centerZ; Heights = heights;
            InitialScanLo = initialScanLo; InitialScanHi = initialScanHi; Floor = floor;
        }
    }

    public sealed class VoxelBaselineBuilder
    {
        public VoxelField Field { get; } = new VoxelField();

        public void SetFloor(VoxelFloor floor) { Field.FloorY = floor.Y; }

        /// <summary>Widens the declared Y range to include lo..hiInclusive.</summary>
        public void IncludeY(int lo, int hiInclusive)
        {
            if (lo > hiInclusive) return;
            Field.YLo = Math.Min(Field.YLo, lo);
            Field.YHi = Math.Max(Field.YHi, hiInclusive);
        }
    }

    public interface IVoxelBaselineGenerator
    {
        string Id { get; }
        string Revision { get; }
        void Generate(VoxelBaselineContext context, VoxelBaselineBuilder builder);
    }

    /// <summary>The generators that fill each zone, run in registration order.</summary>
    public static class VoxelBaselinePipeline
    {
        private static readonly List<IVoxelBaselineGenerator> s_generators = new List<IVoxelBaselineGenerator>();
        private static readonly ManualLogSource s_log = new ManualLogSource("Voxheim");

        /// <summary>Adds a generator; one with the same Id replaces the earlier one.</summary>
        public static void RegisterGenerator(IVoxelBaselineGenerator generator)
        {
            if (generator == null) throw new ArgumentNullException(nameof(generator));
            lock (s_generators)
            {
                s_generators.RemoveAll(g => g.Id == generator.Id);
                s_generators.Add(generator);
            }
            s_log.LogInfo($"Baseline generator registered: {generator.Id} rev {generator.Revision}");
        }

        public static bool UnregisterGenerator(string id)
        {
            lock (s_generators) return s_generators.RemoveAll(g => g.Id == id) > 0;
        }

        public static IReadOnlyList<IVoxelBaselineGenerator> Generators
        {
            get { lock (s_generators) return s_generators.ToArray(); }
        }

        /// <summary>Runs every registered generator (or the plain ground fill when none is) into a new field.</summary>
        public static VoxelField Build(VoxelBaselineContext context)
        {
            var builder = new VoxelBaselineBuilder();
            var gens = Generators;
            if (gens.Count == 0)
            {
                Voxheim.Generation.DefaultBaselineGenerator.Instance.Generate(context, builder);
                return builder.Field;
            }
            foreach (var g in gens)
            {
                try { g.Generate(context, builder); }
                catch (Exception e)
                {
                    s_log.LogError($"Generator {g.Id} failed for zone ({context.OriginX},{context.OriginZ}): {e}");
                }
            }
            return builder.Field;
        }
    }
}
