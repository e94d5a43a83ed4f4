// Stand-in for the Voxheim mod's headless groundwork (Voxheim.Core): location terrain modifiers
// (level / smooth, round or square) applied to a zone's height array without a live heightmap.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Voxheim.Core
{
    public readonly struct ZoneKey : IEquatable<ZoneKey>
    {
        public readonly int X, Y;

        public ZoneKey(int x, int y) { X = x; Y = y; }

        public bool Equals(ZoneKey o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is ZoneKey o && Equals(o);
        public override int GetHashCode() => unchecked(X * 397 ^ Y);
        public override string ToString() => $"({X},{Y})";
    }

    /// <summary>One terrain modifier, as the game's TerrainModifier describes it.</summary>
    public sealed class ModifierDescriptor
    {
        public readonly float X, Y, Z;
        public readonly bool PlayerModification;
        public readonly int SortOrder;
        public readonly long CreationOrder;
        public readonly float LevelOffset;
        public readonly bool Level;
        public readonly float LevelRadius;
        public readonly bool Smooth;
        public readonly float SmoothRadius;
        public readonly float SmoothPower;
        public readonly bool Square;
        public readonly bool PaintCleared;
        public readonly float PaintRadius;

        public ModifierDescriptor(float x, float y, float z, bool playerModification, int sortOrder, long creationOrder,
            float levelOffset, bool level, float levelRadius, bool smooth, float smoothRadius, float smoothPower,
            bool square, bool paintCleared, float paintRadius)
        {
            X = x; Y = y; Z = z;
            PlayerModification = playerModification; SortOrder = sortOrder; CreationOrder = creationOrder;
            LevelOffset = levelOffset; Level = level; LevelRadius = levelRadius;
            Smooth = smooth; SmoothRadius = smoothRadius; SmoothPower = smoothPower;
            Square = square; PaintCleared = paintCleared; PaintRadius = paintRadius;
        }

        /// <summary>The height the modifier levels or smooths toward, in metres.</summary>
        public float TargetY => Y + LevelOffset;

        /// <summary>Application order: location modifiers before player ones, then sort order, then age.</summary>
        public static int CompareVanilla(ModifierDescriptor a, ModifierDescriptor b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            int c = a.PlayerModification.CompareTo(b.PlayerModification);
            if (c != 0) return c;
            c = a.SortOrder.CompareTo(b.SortOrder);
            return c != 0 ? c : a.CreationOrder.CompareTo(b.CreationOrder);
        }
    }

    /// <summary>What the groundwork needs to know about one zone. Heights are (n x n) metres, rows of z.</summary>
    public sealed class HeadlessZoneInput
    {
        public readonly float X, Y, Z;
        public readonly int Width;
        public readonly float Scale;
        public readonly Heightmap.Biome Biome0, Biome1, Biome2, Biome3;
        public readonly float[] BaseHeights;
        public readonly List<ModifierDescriptor> Modifiers;
        public readonly float[] PaintMask;
        public readonly Color[] BasePaint;
        public readonly float EdgeBlend;
        public readonly int Seed;

        public HeadlessZoneInput(float x, float y, float z, int width, float scale,
            Heightmap.Biome biome0, Heightmap.Biome biome1, Heightmap.Biome biome2, Heightmap.Biome biome3,
            float[] baseHeights, List<ModifierDescriptor> modifiers, float[] paintMask, Color[] basePaint,
            float edgeBlend, int seed)
        {
            X = x; Y = y; Z = z; Width = width; Scale = scale;
            Biome0 = biome0; Biome1 = biome1; Biome2 = biome2; Biome3 = biome3;
            BaseHeights = baseHeights; Modifiers = modifiers; PaintMask = paintMask; BasePaint = basePaint;
            EdgeBlend = edgeBlend; Seed = seed;
        }
    }

    public sealed class HeadlessBaselineResult
    {
        public ZoneKey Zone { get; }
        public IReadOnlyList<float> EffectiveHeights { get; }
        public IReadOnlyList<float> BaseHeights { get; }

        public HeadlessBaselineResult(ZoneKey zone, float[] effectiveHeights, float[] baseHeights)
        {
            Zone = zone; EffectiveHeights = effectiveHeights; BaseHeights = baseHeights;
        }
    }

    /// <summary>The modifiers found for one zone.</summary>
    public sealed class ModifierSnapshot
    {
        public ZoneKey Zone { get; }
        public List<ModifierDescriptor> Modifiers { get; }

        public ModifierSnapshot(ZoneKey zone, List<ModifierDescriptor> modifiers)
        {
            Zone = zone; Modifiers = modifiers;
        }
    }

    public static class HeadlessBaselineBuilder
    {
        /// <summary>
        /// Applies the modifiers, in list order, to <paramref name="heights"/>: an n x n grid (rows of z) of
        /// vertices <c>input.Scale</c> metres apart whose first vertex is the zone corner
        /// (centre - Width * Scale / 2). A level modifier sets the vertices within LevelRadius (a square for
        /// square modifiers) to its Y + LevelOffset; a smooth modifier blends toward that height out to
        /// SmoothRadius with a (1 - t)^SmoothPower falloff.
        /// </summary>
        public static void ApplyGroundworkInPlace(float[] heights, List<ModifierDescriptor> modifiers, HeadlessZoneInput input)
        {
            if (heights == null || modifiers == null || input == null || heights.Length == 0) return;
            int n = (int)Math.Round(Math.Sqrt(heights.Length));
            if (n * n != heights.Length) throw new ArgumentException("heights must be a square grid", nameof(heights));
            float s = input.Scale > 0f ? input.Scale : 1f;
            float x0 = input.X - input.Width * s * 0.5f;
            float z0 = input.Z - input.Width * s * 0.5f;

            foreach (var m in modifiers)
            {
                if (m == null || !(m.Level || m.Smooth)) continue;
                float inner = m.Level ? m.LevelRadius : 0f;
                float outer = m.Smooth ? Math.Max(m.SmoothRadius, inner) : inner;
                if (outer <= 0f) continue;
                float target = m.TargetY;
                int i0 = Math.Max(0, (int)Math.Floor((m.X - outer - x0) / s));
                int i1 = Math.Min(n - 1, (int)Math.Ceiling((m.X + outer - x0) / s));
                int j0 = Math.Max(0, (int)Math.Floor((m.Z - outer - z0) / s));
                int j1 = Math.Min(n - 1, (int)Math.Ceiling((m.Z + outer - z0) / s));
                for (int j = j0; j <= j1; j++)
                {
                    float dz = z0 + j * s - m.Z;
                    for (int i = i0; i <= i1; i++)
                    {
                        float dx = x0 + i * s - m.X;
                        float d = m.Square ? Math.Max(Math.Abs(dx), Math.Abs(dz)) : (float)Math.Sqrt(dx * dx + dz * dz);
                        if (d > outer) continue;
                        int k = j * n + i;
                        if (m.Level && d <= inner)
                        {
                            heights[k] = target;
                            continue;
                        }
                        // Smooth ring: full weight at the level edge, none at SmoothRadius.
                        float t = outer > inner ? (d - inner) / (outer - inner) : 1f;
                        float w = (float)Math.Pow(Math.Clamp(1f - t, 0f, 1f), Math.Max(0.01f, m.SmoothPower));
                        heights[k] += (target - heights[k]) * w;
                    }
                }
            }
        }
    }
}
