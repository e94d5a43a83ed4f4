/*
 * Declares plain mutable value types with public fields and no methods: per-voxel, per-column and
 * per-mode context structs, an argument struct for baking one cell, a two-value placement enum and
 * a struct of reusable work arrays.
 */
using System;

namespace ProceduralTerrain
{
    internal struct VoxelCtx
    {
        public float worldX, worldY, worldZ, effectiveH;
        public int cy;
        public float locFac;
        public float floorY, floorFade;
    }

    internal struct ColumnCtx
    {
        public float worldX, worldZ, effectiveH, locFac;
        public float blurH;
        public float gradMag;
        public float gradDirX, gradDirZ;
        public float bfx, bfz;
        public int b200, b210, b201, b211;
        public int b3_00, b3_10, b3_01, b3_11;
        public int md200, md210, md201, md211;
        public int cw4, bh, cx, cz, bw;
    }

    internal struct ModeColCtx
    {
        public float colAmp;
        public float bfx, bfz;
        public int b00, b10, b01, b11;
        public int bh;
        public float[] arr0;
        public float baselineCorr;
    }

    /// <summary>
    /// The explicit values 0 and 1 keep casts to and from int stable if the members are reordered.
    /// </summary>
    internal enum PlacementKind { Object = 0, Spawner = 1 }
    internal struct BakeCellArgs
    {
        public float worldX, worldZ;
        public int cx4, cz4, cellIdx, cw4, bh;
        public float s, extLoS;
        public WorldGenerator wg;
    }
    /// <summary>
    /// Copying this struct copies only the array references, so every copy shares the same buffers,
    /// and a default instance holds nulls until arrays are assigned.
    /// </summary>
    internal struct CarveBuffers
    {
        public float[] bufA, bufB, bufC, precomputeBuf;
        public float[] bk2dTgX, bk2dTgZ, bk2dBlurH, bk2dGradMag, bk2dFlD, bk2dFlFade, bk2dFlLevel;
        public float[] bkWarpedH;
        public bool[] visitedBuf, percolVisited;
        public int[] islandQueue;
        public float[][][] bkModeParams;
        public float[][][] bkModeAux;
        public float[][] bkModeBaseline;
    }
}
