// Stand-in for the Voxheim mod's plug-in class and its smaller namespaces (Voxheim, Voxheim.API,
// Voxheim.Generation, Voxheim.Generation.Biomes, VoxelLib, VoxelLib.Sources): the plug-in turns every
// zone heightmap the game builds into a VoxelZone; the rest is the default ground fill, the height
// sampling and small read helpers, and one console command (vx_column) to read a column's voxels.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;
using Voxheim.Core;
using Voxheim.Unity;

namespace Voxheim
{
    [BepInPlugin(Guid, "Voxheim", "0.1.0")]
    public class VoxheimPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.bogey.voxheim";

        private void Awake()
        {
            Heightmap.Built += OnHeightmapBuilt;
            new Terminal.ConsoleCommand("vx_column", "vx_column x z — the solid/air runs of that world column's voxels",
                args => args.Context.AddString(args.Length >= 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) ? DescribeColumn(x, z) : "usage: vx_column x z"));
            Logger.LogInfo($"Voxheim ready: voxel size {VoxelZone.Scale} m.");
        }

        private void OnDestroy()
        {
            Heightmap.Built -= OnHeightmapBuilt;
        }

        /// <summary>Voxelises one zone: adds (or refreshes) the VoxelZone on the heightmap's object.</summary>
        public static void OnHeightmapBuilt(Heightmap hmap)
        {
            VoxelZone.SkinZone(hmap);
        }

        /// <summary>"vx_column x z zone (ox,oz): air 90..61 solid 60..20 ..." from the top of the zone's range down to its floor.</summary>
        public static string DescribeColumn(float x, float z)
        {
            VoxelZone zone = VoxelZone.FindAt(x, z);
            VoxelField f = zone?.Field;
            if (f == null) return $"vx_column {x} {z}: no voxel zone loaded there";
            float s = VoxelZone.Scale;
            int wx = Mathf.FloorToInt(x / s), wz = Mathf.FloorToInt(z / s);
            int hi = Math.Max(zone.Context.InitialScanHi, f.YHi + 1), lo = Math.Min(zone.Context.Floor.Y, f.YLo);
            var runs = new List<string>();
            int start = hi;
            bool solid = f.IsSolid(wx, hi, wz);
            for (int y = hi - 1; y >= lo - 1; y--)
            {
                bool sy = y >= lo && f.IsSolid(wx, y, wz);
                if (y >= lo && sy == solid) continue;
                runs.Add($"{(solid ? "solid" : "air")} {start}..{y + 1}");
                start = y; solid = sy;
            }
            return $"vx_column {x} {z} zone ({zone.OriginX},{zone.OriginZ}): {string.Join(" ", runs)}";
        }
    }
}

namespace Voxheim.API
{
    /// <summary>World-wide voxel reads over the live zones.</summary>
    public static class VoxheimApi
    {
        /// <summary>The voxel at world voxel coordinates; air (127) where no zone is loaded.</summary>
        public static sbyte Sample(int wx, int wy, int wz)
        {
            float s = VoxelZone.Scale;
            VoxelZone z = VoxelZone.FindAt((wx + 0.5f) * s, (wz + 0.5f) * s);
            return z != null ? z.Sample(wx, wy, wz) : (sbyte)127;
        }

        /// <summary>Voxel surface height in metres at a world position, or NaN where no zone is loaded.</summary>
        public static float SurfaceHeight(float worldX, float worldZ)
        {
            VoxelZone z = VoxelZone.FindAt(worldX, worldZ);
            float s = VoxelZone.Scale;
            return z != null ? z.SurfaceHeight(Mathf.FloorToInt(worldX / s), Mathf.FloorToInt(worldZ / s)) : float.NaN;
        }
    }
}

namespace Voxheim.Generation
{
    /// <summary>The fill used when no generator is registered: solid below the ground height, air above.</summary>
    public sealed class DefaultBaselineGenerator : IVoxelBaselineGenerator
    {
        public static readonly DefaultBaselineGenerator Instance = new DefaultBaselineGenerator();

        public string Id => "com.bogey.voxheim.ground";
        public string Revision => "1";

        public void Generate(VoxelBaselineContext context, VoxelBaselineBuilder builder)
        {
            int floorY = context.Floor.Y;
            builder.SetFloor(context.Floor);
            builder.IncludeY(floorY, context.InitialScanHi);
            VoxelField field = builder.Field;
            for (int x = 0; x < context.Width; x++)
            {
                for (int z = 0; z < context.Width; z++)
                {
                    float h = context.Heights[x, z];
                    for (int y = floorY; y <= context.InitialScanHi; y++)
                    {
                        // One voxel of distance is 127; only values other than the plain air default are stored.
                        sbyte v = (sbyte)Math.Round(Math.Clamp(y - h, -1f, 1f) * 127f);
                        if (v != 127) field.Set(new Int3(context.OriginX + x, y, context.OriginZ + z), v);
                    }
                }
            }
        }
    }
}

namespace Voxheim.Generation.Biomes
{
    /// <summary>Samples the world generator's ground height on a square grid.</summary>
    public static class ZoneHeightSampler
    {
        /// <summary>n x n heights (metres, rows of z) from (x0, z0), step metres apart; 0 without a world.</summary>
        public static float[] SampleGrid(float x0, float z0, int n, float step, out float min, out float max)
        {
            var heights = new float[n * n];
            WorldGenerator wg = WorldGenerator.instance;
            min = float.MaxValue; max = float.MinValue;
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    float h = wg != null ? wg.GetHeight(x0 + i * step, z0 + j * step) : 0f;
                    heights[j * n + i] = h;
                    if (h < min) min = h;
                    if (h > max) max = h;
                }
            }
            return heights;
        }
    }
}

namespace VoxelLib
{
    /// <summary>One voxel's signed distance byte: negative is solid.</summary>
    public readonly struct Voxel
    {
        public readonly sbyte Value;

        public Voxel(sbyte value) { Value = value; }

        public bool IsSolid => Value < 0;
    }
}

namespace VoxelLib.Sources
{
    /// <summary>Anything voxels can be read from.</summary>
    public interface IVoxelSource
    {
        sbyte Sample(int x, int y, int z);
    }
}
