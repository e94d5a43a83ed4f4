/*
 * Bakes one zone's terrain parameter rasters and, in composite mode, a coarse signed-distance grid
 * in _runSDF where negative values lie below the surface. Reusable buffers in the shared _cb
 * struct are grown, floor fields are copied from _blendedProfs, every pipeline mode gets
 * BakeBegin, and an optional gradient field is computed before any column is baked. Outside
 * composite mode each mode bakes its columns directly. In composite mode a base ground field is
 * written first. Each mode with a pipeline index and a positive gate value then reshapes it in
 * pipeline order, either by stamping seeded blobs and chains or by blending the mode's own baked
 * SDF. The local helpers Hash and BKey supply deterministic jitter and bucket keys.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A column at voxel offset b inside the block sits at world position (ox - overlap + b) *
        /// s, so ox/oz minus overlap is the block corner and s converts voxels to world units. bw
        /// clamps horizontal voxel offsets, bh is each column's voxel height, and the zone is cw4
        /// by cw4 coarse cells. Buffers live in static fields and are reused across calls,
        /// reallocated only when too small, so they may be longer than the current zone needs.
        /// </summary>
        private static void BakeSdfSetup(int ox, int oz, int overlap, float s, int extLo, int bh, int bw, int cw4, WorldGenerator wg, List<(Vector2 pos, float radius)> nearbyLocs, Voxheim.Core.HeightGrid heightGrid = null)
        { 
            // 1. Parameter rasters
            int    _ms  = _pipeline.Length;
            // _zcell is the number of coarse columns in the zone; cw4 = 17 gives 289. Every
            // per-cell raster below is at least this long and indexed cx * cw4 + cz.
            int    _zcell = cw4 * cw4;
            // Layout is bkModeParams[mode][param][cell], one raster per parameter a mode declares.
            // Replacing a too-short outer array also drops the earlier inner rasters. Inner
            // rasters are reallocated only when missing or shorter than _zcell, otherwise their
            // old contents stay until the modes bake over them.
            if (_cb.bkModeParams == null || _cb.bkModeParams.Length < _ms) _cb.bkModeParams = new float[_ms][][];
            for (int q = 0; q < _ms; q++) 
            {
                int p = _pipeline[q].ParamCount;
                if (_cb.bkModeParams[q] == null || _cb.bkModeParams[q].Length < p) _cb.bkModeParams[q] = new float[p][];
                for (int j = 0; j < p; j++) if (_cb.bkModeParams[q][j] == null || _cb.bkModeParams[q][j].Length < _zcell) _cb.bkModeParams[q][j] = new float[_zcell];
            }            
            // per-mode aux rasters start empty
            if (_cb.bkModeAux == null || _cb.bkModeAux.Length < _ms) _cb.bkModeAux = new float[_ms][][];
            // Missing aux slots become empty arrays, never null; slots that already hold rasters
            // from an earlier zone keep them.
            for (int q = 0; q < _ms; q++) if (_cb.bkModeAux[q] == null) _cb.bkModeAux[q] = Array.Empty<float[]>();
            // per-mode surface baseline: allocated only for surface-anchored modes
            if (_cb.bkModeBaseline == null || _cb.bkModeBaseline.Length < _ms) _cb.bkModeBaseline = new float[_ms][];
            // Baseline rasters are allocated only for modes whose SurfaceAnchored is true. Other
            // modes' slots keep whatever they held, possibly null.
            for (int bq = 0; bq < _ms; bq++)
                if (_pipeline[bq].SurfaceAnchored)
                {
                    if (_cb.bkModeBaseline[bq] == null || _cb.bkModeBaseline[bq].Length < _zcell)
                        _cb.bkModeBaseline[bq] = new float[_zcell];
                }

            // 2. Free field rasters (one row/column past the zone's cells)
            var feSe = cw4 + 1;
            // The gradient-field rasters are (cw4 + 1) squared, one sample past the last cell in
            // each direction, matching the cw4 + 1 resolution passed to ComputeGradField; cw4 = 17
            // gives 18 × 18 = 324 floats.
            if (_cb.bk2dTgX == null || _cb.bk2dTgX.Length < feSe*feSe) _cb.bk2dTgX = new float[feSe*feSe];
            if (_cb.bk2dTgZ == null || _cb.bk2dTgZ.Length < feSe*feSe) _cb.bk2dTgZ = new float[feSe*feSe];
            if (_cb.bk2dBlurH == null || _cb.bk2dBlurH.Length < feSe*feSe) _cb.bk2dBlurH = new float[feSe*feSe];
            if (_cb.bk2dGradMag == null || _cb.bk2dGradMag.Length < feSe*feSe) _cb.bk2dGradMag = new float[feSe*feSe];
            // Floor distance/fade fields: derived from the per-cell blended profile.
            if (_cb.bk2dFlD == null || _cb.bk2dFlD.Length < _zcell) _cb.bk2dFlD = new float[_zcell];
            if (_cb.bk2dFlFade == null || _cb.bk2dFlFade.Length < _zcell) _cb.bk2dFlFade = new float[_zcell];
            if (_cb.bk2dFlLevel == null || _cb.bk2dFlLevel.Length < _zcell) _cb.bk2dFlLevel = new float[_zcell];
            // Copies floor depth, fade and level per cell. Copying stops early when _blendedProfs
            // is null or shorter than the zone, and the remaining cells keep their previous
            // values.
            for (int q = 0; q < cw4*cw4; q++)
            {
                if (_blendedProfs == null || q >= _blendedProfs.Length) break;
                _cb.bk2dFlD[q] = _blendedProfs[q].floorDepth;
                _cb.bk2dFlFade[q] = _blendedProfs[q].floorFade;
                _cb.bk2dFlLevel[q] = _blendedProfs[q].floorLevel;
            }

            // Every mode's BakeBegin runs before any column bake and receives the cell count,
            // column height and side length. It takes _cb by ref, so it may resize or replace the
            // buffers set up above.
            foreach (var mode in _pipeline) mode.BakeBegin(ref _cb, _zcell, bh, cw4);

            // The gradient field is needed only when some grad-field mode has at least one cell
            // with a positive value in its first parameter raster. That raster works as each
            // mode's on/off gate throughout the composite pass as well.
            bool   feNeeded = ((_pipeline.Any(m => m.NeedsGradField && _cb.bkModeParams != null && m.PipelineIndex >= 0 && _cb.bkModeParams[m.PipelineIndex][0].Any(v => v > 0f))));
            // Blur radius = the max over the field modes' GradBlurRadius, clamped.
            float feExtent = _pipeline.Where(m => m.NeedsGradField) .Select(m => m.GradBlurRadius).DefaultIfEmpty(128f).Max();
            // When no mode needs the field, the radius defaults to 128. Radii 8 and 300 give 300;
            // a single radius of 8 is raised to 16.
            feExtent = Mathf.Clamp(feExtent, 16f, 2048f);
            // The field is sampled from the block corner ((ox - overlap) * s, (oz - overlap) * s)
            // on a (cw4 + 1)-square grid with a spacing of CellVox * s world units, filling all
            // four gradient rasters. Without a world generator nothing is computed and the rasters
            // keep older contents.
            if (feNeeded && wg != null) {
                ComputeGradField(wg, (ox - overlap) * s, (oz - overlap) * s, cw4 + 1, feExtent, CellVox * s,
                    _cb.bk2dTgX, _cb.bk2dTgZ, _cb.bk2dBlurH, _cb.bk2dGradMag);
                // Scans cw4 × cw4 entries of bk2dBlurH for the largest value and stores that
                // cell's world position in _mdPeakX/_mdPeakZ. Both are reset to zero first, so
                // they stay at the origin if no value beats float.MinValue.
                float _bestMag = float.MinValue;
                _mdPeakX = 0f; _mdPeakZ = 0f;
                for (int gx = 0; gx < cw4; gx++) {
                    for (int gz = 0; gz < cw4; gz++) {
                        float mag = _cb.bk2dBlurH[gx * cw4 + gz];
                        if (mag > _bestMag) {
                            _bestMag = mag;
                            _mdPeakX = (ox - overlap + gx * CellVox) * s;
                            _mdPeakZ = (oz - overlap + gz * CellVox) * s;
                        }
                    }
                }
            }

            // 3. Per-column parameter bake (the composite path bakes each mode in step 4)
            for (int _cx4 = 0; _cx4 < cw4; _cx4++)
                for (int _cz4 = 0; _cz4 < cw4; _cz4++)
                {
                    // The column's sample voxel is the cell index times CellVox, clamped to the
                    // last voxel so the final cell still samples inside the block. With CellVox 4
                    // and bw 64, cell 16 maps to voxel 64, which is clamped to 63.
                    int _bx = Math.Min(_cx4 * CellVox, bw - 1);
                    int _bz = Math.Min(_cz4 * CellVox, bw - 1);
                    // BakeCellArgs carries what a mode needs for one column: world XZ, cell
                    // coordinates and flat index, zone size, column height, scale, and the scaled
                    // extLo. The composite grid uses that scaled extLo as the world Y of its
                    // lowest row.
                    var _args = new BakeCellArgs
                    {
                        worldX = (ox - overlap + _bx) * s,
                        worldZ = (oz - overlap + _bz) * s,
                        cx4 = _cx4,
                        cz4 = _cz4,
                        cellIdx = _cx4 * cw4 + _cz4,
                        cw4 = cw4,
                        bh = bh,
                        s = s,
                        extLoS = extLo * s,
                        wg = wg
                    };
                    // Outside composite mode each mode bakes every column here. The dispatch goes
                    // through BakeColumnSdfBlend when _blendMode is 1 and through the mode's own
                    // BakeColumn otherwise. In composite mode this loop bakes nothing; the same
                    // dispatch runs per mode in step 4.
                    if (_composeMode != 1)
                    {
                        if (_blendMode == 1)
                            foreach (var mode in _pipeline) BakeColumnSdfBlend(mode, ref _cb, in _args, cw4);
                        else
                            foreach (var mode in _pipeline) mode.BakeColumn(ref _cb, in _args);
                    }
                }

            // 4. Composite: the base ground is committed to _runSDF, then every active mode
            // shapes it in pipeline order.
            if (_composeMode == 1)
            {
                int cvXZ = CellVox;
                int cellVoxY = CellVoxY;
                // The composite grid keeps ch samples per column, one every CellVoxY voxels plus a
                // top row; bh = 64 and CellVoxY = 4 give 16 + 1 = 17. Row iy sits at world Y
                // extLoS + iy * cyw and is stored at (cx * cw4 + cz) * ch + iy.
                int ch = (bh + cellVoxY - 1) / cellVoxY + 1;
                int cells = cw4 * cw4;
                // _runSDF is only grown, never cleared, but the base-ground pass below overwrites
                // all cells * ch samples, so values from an earlier zone don't carry over.
                if (_runSDF == null || _runSDF.Length < cells * ch) _runSDF = new float[cells * ch];
                // Incoming surface (consumers only): z-indexed heights + slope-normals gathered
                // from whatever _runSDF already holds before the mode's shaping.
                if (_composeInH == null || _composeInH.Length < cells) { _composeInH = new float[cells]; _composeInGX = new float[cells]; _composeInGZ = new float[cells]; _composeInGMag = new float[cells]; }
                // _composeHCell holds each cell's base ground height, and _composeFloorY holds
                // that height minus the blended floor depth. The mode-SDF blend further down uses
                // both to clamp and offset mode values.
                if (_composeHCell == null || _composeHCell.Length < cells) { _composeHCell = new float[cells]; _composeFloorY = new float[cells]; }
                // _scale is nullable; with no value, mode SDF values and blend widths are used
                // unscaled.
                float worldScale = _scale ?? 1f;
                float extLoS = extLo * s;
                // cvxw and cyw are the composite grid's world-space spacings, horizontally and
                // vertically. They are also what RedistanceEikonal receives.
                float cvxw = cvXZ * s;
                float cyw = cellVoxY * s;

                // base ground: SDF = worldY - groundY
                for (int _cx4 = 0; _cx4 < cw4; _cx4++)
                    for (int _cz4 = 0; _cz4 < cw4; _cz4++)
                    {
                        int ci = _cx4 * cw4 + _cz4;
                        int cbase = ci * ch;
                        int _bx = Math.Min(_cx4 * cvXZ, bw - 1);
                        int _bz = Math.Min(_cz4 * cvXZ, bw - 1);
                        float _wx = (ox - overlap + _bx) * s;
                        float _wz = (oz - overlap + _bz) * s;
                        // Ground comes from heightGrid when one is given, indexed relative to the
                        // block interior (voxel offset minus overlap) and scaled by s. Otherwise
                        // it comes from GroundHeight through the world generator, or is 0 without
                        // either.
                        float ground = heightGrid != null ? heightGrid[_bx - overlap, _bz - overlap] * s
                            : wg != null ? GroundHeight(_wx, _wz, wg) : 0f;
                        // The floor depth is 0 when _blendedProfs is missing or has no entry for
                        // this cell, which puts the floor at ground level.
                        float floorDepth = _blendedProfs != null && ci < _blendedProfs.Length ? _blendedProfs[ci].floorDepth : 0f;
                        _composeHCell[ci] = ground;
                        _composeFloorY[ci] = ground - floorDepth;
                        // Each sample is its height above ground. With extLoS = -32, cyw = 4 and
                        // ground = 10, row 0 holds -42, row 10 holds -2 and row 11 holds 2, so the
                        // zero crossing lies between those rows.
                        for (int iy = 0; iy < ch; iy++)
                            _runSDF[cbase + iy] = extLoS + iy * cyw - ground;
                    }

                // eikonal redistance after a mode's shaping, if any redistancing mode is active
                bool redistNeeded = false;
                // redistNeeded is decided once for the whole pipeline. When _eikonal is on and any
                // NeedsEikonal mode has a positive gate value, the grid is redistanced after every
                // active mode's shaping, not only after that mode's.
                if (_eikonal)
                    foreach (var mode in _pipeline)
                        if (mode.NeedsEikonal && mode.PipelineIndex >= 0
                            && _cb.bkModeParams[mode.PipelineIndex][0].Any(v => v > 0f)) { redistNeeded = true; break; }

                // V reads one composite sample by cell x, cell z and row without clamping, so
                // callers keep all three in range.
                float V(int vx, int vz, int vy) => _runSDF[(vx * cw4 + vz) * ch + vy];

                // The first visualized mode in this call opens a debug zone with BeginZone; later
                // modes only switch to it with SetZone.
                bool firstVizZone = true;
                foreach (var mode in _pipeline)
                {
                    int pi = mode.PipelineIndex;
                    if (pi < 0) continue;
                    // A mode counts as active only if some cell of its first parameter raster is
                    // positive. Modes with a negative PipelineIndex, a missing raster or no
                    // positive cell leave _runSDF untouched.
                    float[] gate = _cb.bkModeParams?[pi]?[0];
                    bool active = false;
                    if (gate != null)
                        for (int q = 0; q < gate.Length; q++)
                            if (gate[q] > 0f) { active = true; break; }
                    if (!active) continue;

                    // The SurfaceBlobs path runs in four passes. It collects seed points with
                    // frames and radii, optionally extends them into canal routes or chains of
                    // further points, and buckets all points spatially. Then each grid sample
                    // takes the nearest superellipsoid distance, which is merged into _runSDF.
                    if (mode is SurfaceBlobs)
                    {
                        // Surface blobs: seeds on a jittered lattice are projected onto the composed
                        // surface, filtered, optionally grown into chains or canal routes, then
                        // stamped into _runSDF as oriented superellipsoids.
                        float[][] prm = _cb.bkModeParams[pi];
                        // Zone-wide settings are read from the middle cell, cw4 / 2 in both
                        // directions (cell 144 for cw4 = 17), so they are constant over the zone;
                        // only radii are later re-read per seed cell. A non-positive middle radius
                        // skips the whole mode even when other cells are positive.
                        int mid = cw4 / 2 * cw4 + cw4 / 2;
                        float radiusMax = prm[0][mid];
                        if (radiusMax <= 0f) continue;
                        float radiusMin = prm[2][mid];
                        // Out-of-range settings are repaired rather than rejected. radiusMin is
                        // clamped into [0, radiusMax], stretches and taper power fall back to 1,
                        // taper is clamped to [0, 1], and a shape exponent below 1 becomes 2, the
                        // ordinary ellipsoid.
                        if (radiusMin < 0f) radiusMin = 0f;
                        if (radiusMin > radiusMax) radiusMin = radiusMax;
                        float stretchN = prm[3][mid];
                        if (stretchN <= 0f) stretchN = 1f;
                        float taper = prm[4][mid];
                        if (taper < 0f) taper = 0f;
                        if (taper > 1f) taper = 1f;
                        float shapeExp = prm[5][mid];
                        if (shapeExp < 1f) shapeExp = 2f;
                        float stretchT = prm[11][mid];
                        if (stretchT <= 0f) stretchT = 1f;
                        float stretchB = prm[12][mid];
                        if (stretchB <= 0f) stretchB = 1f;
                        float taperPow = prm[13][mid];
                        if (taperPow <= 0f) taperPow = 1f;
                        float density = prm[6][mid];
                        // bandMode 1 bands seeds by altitude, 2 by slope azimuth, and any other
                        // value disables banding. The period is kept at least 0.001 for the
                        // division below. The width is clamped to 0.5, where every seed passes.
                        int bandMode = Mathf.RoundToInt(prm[7][mid]);
                        float bandPeriod = Mathf.Max(prm[8][mid], 0.001f);
                        float bandWidth = Mathf.Clamp(prm[9][mid], 0f, 0.5f);
                        float bandPhase = prm[10][mid];
                        float slopeMin = prm[14][mid];
                        float slopeMax = prm[15][mid];
                        float altMin = prm[MaxBiomeSlots][mid];
                        float altMax = prm[17][mid];
                        float noiseScale = prm[18][mid];
                        float noiseMin = prm[19][mid];
                        float aspectMin = prm[20][mid];
                        float aspectMax = prm[21][mid];
                        float curvMin = prm[22][mid];
                        float curvMax = prm[23][mid];
                        // Flags are stored as floats and count as on above 0.5. onSurface also
                        // requires a world generator, because its seeds sample the composed
                        // surface through it.
                        bool carve = prm[24][mid] > 0.5f;
                        float smoothK = Mathf.Max(0f, prm[25][mid]);
                        int chainSteps = Mathf.Max(0, Mathf.RoundToInt(prm[26][mid]));
                        float stepLen = prm[27][mid];
                        float wander = prm[28][mid];
                        float downhill = Mathf.Clamp01(prm[29][mid]);
                        float ridgeRatio = prm[30][mid];
                        float branchProb = prm[31][mid];
                        float branchAngle = prm[32][mid];
                        int branchDepth = Mathf.Max(0, Mathf.RoundToInt(prm[33][mid]));
                        float flow = prm[34][mid];
                        float flowScale = prm[35][mid];
                        float hub = prm[36][mid];
                        float hubSpacing = prm[37][mid];
                        float avoidSolid = prm[38][mid];
                        float sink = Mathf.Clamp01(prm[39][mid]);
                        bool onSurface = prm[40][mid] > 0.5f && wg != null;
                        bool flatChains = prm[45][mid] > 0.5f;
                        float forestMin = prm[46][mid];
                        float forestMax = prm[47][mid];
                        float lift = prm[48][mid];
                        float altFadeFloor = prm[49][mid];
                        float altFadeSpan = prm[50][mid];
                        float altFadeStart = prm[51][mid];
                        bool flipAxis = prm[52][mid] > 0.5f;
                        bool cylinder = prm[53][mid] > 0.5f;
                        float oceanReach = prm[54][mid];
                        float canalRoute = prm[55][mid];
                        float descent = prm[41][mid];
                        float biomeGate = prm[42][mid];
                        float openSky = prm[43][mid];
                        float valleyRatio = prm[44][mid];

                        // widest radii any biome asks for (biome-gated seeds take these)
                        float radiusMaxAll = radiusMax, radiusMinAll = radiusMin;
                        // Biome-gated seeds ignore per-cell radii. They use the largest entry 0
                        // and entry 2 found in any biome's table for this mode, starting from the
                        // zone's own values. Tables that are missing, too short or lacking this
                        // mode are ignored.
                        foreach (var kv in _biomeParams)
                        {
                            float[][] bp = kv.Value;
                            if (bp != null && pi < bp.Length && bp[pi] != null && bp[pi].Length > 2)
                            {
                                if (bp[pi][0] > radiusMaxAll) radiusMaxAll = bp[pi][0];
                                if (bp[pi][2] > radiusMinAll) radiusMinAll = bp[pi][2];
                            }
                        }
                        float freq = prm[1][mid];
                        // Lattice spacing is 1 / frequency, or 20 when frequency is at most
                        // 0.0001; 0.05 gives 20 and 0.1 gives 10.
                        float spacing = freq > 0.0001f ? 1f / freq : 20f;
                        float extent = radiusMax * Mathf.Max(1f, Mathf.Max(stretchN, Mathf.Max(stretchT, stretchB)));
                        // extent is radiusMax times the largest stretch, at least radiusMax. For
                        // plain unions without smoothing, spacing is raised to at least twice
                        // that; radiusMax 4 with stretchN 3 gives extent 12 and spacing at least
                        // 24.
                        if (!carve && smoothK <= 0f) spacing = Mathf.Max(spacing, 2f * extent);
                        // reach bounds how far a seed's output can lie from the seed: the blob
                        // extent plus the full chain length, e.g. 12 + 10 steps × 3 = 42.
                        float reach = extent + chainSteps * Mathf.Abs(stepLen);
                        float ox0 = ox - overlap;
                        float oz0 = oz - overlap;

                        // trilinear read of the composed field at a world position
                        float SampleD(float qx, float qy, float qz)
                        {
                            // Coordinates are clamped to cw4 - 1.001 and ch - 1.001, so the upper
                            // neighbour index + 1 never passes the last cell, and points outside
                            // the grid read edge values instead of failing. Interpolation runs
                            // along Y at the four corner columns, then Z, then X.
                            float cellX = Mathf.Clamp((qx / s - ox0) / cvXZ, 0f, cw4 - 1.001f);
                            float cellZ = Mathf.Clamp((qz / s - oz0) / cvXZ, 0f, cw4 - 1.001f);
                            float cellY = Mathf.Clamp((qy - extLoS) / cyw, 0f, ch - 1.001f);
                            int ix0 = (int)cellX;
                            int iz0 = (int)cellZ;
                            int iy0 = (int)cellY;
                            float fracX = cellX - ix0;
                            float fracZ = cellZ - iz0;
                            float fracY = cellY - iy0;
                            float d00 = V(ix0, iz0, iy0) + (V(ix0, iz0, iy0 + 1) - V(ix0, iz0, iy0)) * fracY;
                            float d01 = V(ix0, iz0 + 1, iy0) + (V(ix0, iz0 + 1, iy0 + 1) - V(ix0, iz0 + 1, iy0)) * fracY;
                            float d10 = V(ix0 + 1, iz0, iy0) + (V(ix0 + 1, iz0, iy0 + 1) - V(ix0 + 1, iz0, iy0)) * fracY;
                            float d11 = V(ix0 + 1, iz0 + 1, iy0) + (V(ix0 + 1, iz0 + 1, iy0 + 1) - V(ix0 + 1, iz0 + 1, iy0)) * fracY;
                            float d0 = d00 + (d01 - d00) * fracZ;
                            float d1 = d10 + (d11 - d10) * fracZ;
                            return d0 + (d1 - d0) * fracX;
                        }
                        float SampleAt(Vector3 pt) => SampleD(pt.x, pt.y, pt.z);
                        // InField is the unclamped range test. Seeds use it on both corners of an
                        // eps box, so their finite differences are never taken where SampleD's
                        // clamping would flatten the gradient.
                        bool InField(float qx, float qy, float qz)
                        {
                            float cellX = (qx / s - ox0) / cvXZ;
                            float cellZ = (qz / s - oz0) / cvXZ;
                            float cellY = (qy - extLoS) / cyw;
                            return cellX >= 0f && cellX <= cw4 - 1.001f && cellZ >= 0f && cellZ <= cw4 - 1.001f && cellY >= 0f && cellY <= ch - 1.001f;
                        }

                        float minX = ox0 * s;
                        float maxX = (ox0 + bw) * s;
                        float minZ = oz0 * s;
                        float maxZ = (oz0 + bw) * s;
                        float minY = extLoS;
                        float maxY = extLoS + (ch - 1) * cyw;
                        // The seed lattice spans the block's world XZ rectangle and the grid's Y
                        // range, widened by pad lattice steps on each side. This still generates
                        // seeds outside the block whose blobs or chains reach inside. With reach
                        // 42 and spacing 24, pad is ceil(1.75) + 1 = 3.
                        int pad = Mathf.CeilToInt(reach / spacing) + 1;
                        int gx0 = Mathf.FloorToInt(minX / spacing) - pad;
                        int gx1 = Mathf.FloorToInt(maxX / spacing) + pad;
                        int gz0 = Mathf.FloorToInt(minZ / spacing) - pad;
                        int gz1 = Mathf.FloorToInt(maxZ / spacing) + pad;
                        int gy0 = Mathf.FloorToInt(minY / spacing) - pad;
                        int gy1 = Mathf.FloorToInt(maxY / spacing) + pad;
                        // The five lists are parallel: index i in centers, radii, normals,
                        // tangents and bitangents describes one blob point.
                        var centers = new List<Vector3>(_bakeCacheCap);
                        var radii = new List<float>(_bakeCacheCap);
                        var normals = new List<Vector3>(_bakeCacheCap);
                        var tangents = new List<Vector3>(_bakeCacheCap);
                        var bitangents = new List<Vector3>(_bakeCacheCap);
                        // eps is the half-step, in world units, of every central difference taken
                        // on the field or on the composed surface.
                        float eps = 1.5f;
                        // curvLo and curvHi only track the range of ridge curvature ratios for the
                        // final log line.
                        float curvLo = 9999f;
                        float curvHi = -9999f;
                        // Each pending chain walk holds its start position, heading, steps left,
                        // branch depth and branch id; the id enters the hashes so each branch
                        // wanders differently.
                        var stack = new List<(Vector3 pos, Vector3 dir, int steps, int depth, int id)>(64);
                        int branches = 0;
                        float maxReach = 0f;
                        // Debug lines are drawn only when debug visualisation is on, no parallel
                        // bake is running, and _vizMode is empty or names this mode.
                        bool viz = _debugViz && !_parallelBakeActive && (string.IsNullOrEmpty(_vizMode) || mode.Name == _vizMode);
                        if (viz)
                        {
                            if (firstVizZone) DebugViz.BeginZone(ox, oz);
                            else DebugViz.SetZone(ox, oz);
                            firstVizZone = false;
                        }
                        // Drawing is limited to the zone interior, from ox to ox + inner voxels
                        // with the overlap trimmed from both sides, so seeds in the border are not
                        // drawn by this zone.
                        int inner = bw - 2 * overlap;
                        float vizX0 = ox * s;
                        float vizX1 = (ox + inner) * s;
                        float vizZ0 = oz * s;
                        float vizZ1 = (oz + inner) * s;
                        var seedColor = new Color(0.7f, 0.2f, 1f);
                        var routeColor = new Color(1f, 0.15f, 0.1f);
                        var probeColor = new Color(0.45f, 0.45f, 0.45f);

                        for (int gx = gx0; gx <= gx1; gx++)
                        for (int gz = gz0; gz <= gz1; gz++)
                        for (int gy = gy0; gy <= gy1; gy++)
                        {
                            // Each lattice point is jittered per axis by a hash in [0, 1), so
                            // seeds depend only on lattice coordinates and come out the same from
                            // any zone that covers them. In surface mode the XZ jitter ignores gy
                            // and only the lowest layer is processed, giving one seed per XZ
                            // lattice point.
                            float jx = (gx + Hash(gx, gz, onSurface ? 0 : gy)) * spacing;
                            float jz = (gz + Hash(gz + 7, gx - 3, onSurface ? 0 : gy)) * spacing;
                            float jy = (gy + Hash(gy + 13, gx + 5, gz - 2)) * spacing;
                            float nx, ny, nz;
                            Vector3 seed;
                            if (onSurface)
                            {
                                if (gy != gy0) continue;
                                // The surface-mode normal comes from the composed height via
                                // central differences, as (-dh/dx, 1, -dh/dz) normalised. A slope
                                // rising 0.5 per unit in x gives (-0.447, 0.894, 0).
                                float h = ComposedSurfaceSample(jx, jz, wg);
                                float dhx = (ComposedSurfaceSample(jx + eps, jz, wg) - ComposedSurfaceSample(jx - eps, jz, wg)) / (2f * eps);
                                float dhz = (ComposedSurfaceSample(jx, jz + eps, wg) - ComposedSurfaceSample(jx, jz - eps, wg)) / (2f * eps);
                                nx = -dhx;
                                ny = 1f;
                                nz = -dhz;
                                float len = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                                if (len < 0.0001f) continue;
                                nx /= len;
                                ny /= len;
                                nz /= len;
                                seed = new Vector3(jx, h, jz);
                            }
                            else
                            {
                                // In volume mode the seed must lie inside the grid with room for
                                // eps on every side and within one spacing of the zero level. The
                                // normal is the normalised field gradient. The seed is then moved
                                // onto the surface by p - d·n; d = 3 with an upward normal lowers
                                // it by 3.
                                if (!InField(jx - eps, jy - eps, jz - eps) || !InField(jx + eps, jy + eps, jz + eps)) continue;
                                float d = SampleD(jx, jy, jz);
                                if (Mathf.Abs(d) > spacing) continue;
                                nx = SampleD(jx + eps, jy, jz) - SampleD(jx - eps, jy, jz);
                                ny = SampleD(jx, jy + eps, jz) - SampleD(jx, jy - eps, jz);
                                nz = SampleD(jx, jy, jz + eps) - SampleD(jx, jy, jz - eps);
                                float len = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                                if (len < 0.0001f) continue;
                                nx /= len;
                                ny /= len;
                                nz /= len;
                                seed = new Vector3(jx - d * nx, jy - d * ny, jz - d * nz);
                            }
                            // The gray probe marks every candidate that survived projection,
                            // before any filtering.
                            if (viz && seed.x >= vizX0 && seed.x < vizX1 && seed.z >= vizZ0 && seed.z < vizZ1)
                                DebugViz.Line(new[] { seed - new Vector3(0f, 1.5f, 0f), seed + new Vector3(0f, 1.5f, 0f) }, probeColor, 0.3f);

                            // open sky: nothing solid in the 40 m above the seed
                            if (!onSurface && openSky > 0.5f)
                            {
                                bool clear = true;
                                // Samples every 4 units from 2 above the seed up to 40 above or
                                // the grid top, whichever is lower, and rejects the seed at the
                                // first negative value. Surface-mode seeds skip this test.
                                for (float top = Mathf.Min(maxY, seed.y + 40f), yy = seed.y + 2f; yy <= top; yy += 4f)
                                {
                                    if (SampleD(seed.x, yy, seed.z) < 0f) { clear = false; break; }
                                }
                                if (!clear) continue;
                            }
                            // layer is the lattice Y index, or 0 in surface mode, matching the
                            // jitter hashes.
                            int layer = onSurface ? 0 : gy;
                            // The seed's cell is the nearest coarse column, rounded and then
                            // clamped to the zone, and its radii come from that cell; a zero
                            // radius there drops the seed.
                            int cellX4 = Mathf.Clamp((int)((seed.x / s - ox0) / cvXZ + 0.5f), 0, cw4 - 1);
                            int cellZ4 = Mathf.Clamp((int)((seed.z / s - oz0) / cvXZ + 0.5f), 0, cw4 - 1);
                            int cell = cellX4 * cw4 + cellZ4;
                            float rMax = prm[0][cell];
                            if (rMax <= 0f) continue;
                            float rMin = prm[2][cell];
                            if (rMin < 0f) rMin = 0f;
                            if (rMin > rMax) rMin = rMax;
                            if (altFadeSpan > 0f)
                            {
                                // The fade is floor + (1 - floor) × clamp01((y - start) / span).
                                // With floor 0.2, start 100, span 50 and y 125 it is 0.6. Seeds at
                                // or above start + span keep full radii.
                                float fade = altFadeFloor + (1f - altFadeFloor) * Mathf.Clamp01((seed.y - altFadeStart) / altFadeSpan);
                                if (fade < 1f)
                                {
                                    rMax *= fade;
                                    rMin *= fade;
                                    if (rMax <= 0f) continue;
                                }
                            }
                            // The seed's biome needs a table with a positive entry 0 for this
                            // mode, otherwise the seed is dropped. Passing seeds take the widest
                            // radii found across all biomes, not their own biome's.
                            if (biomeGate > 0f && wg != null)
                            {
                                Heightmap.Biome biome = wg.GetBiome(seed.x, seed.z, 0.02f, false);
                                if (!_biomeParams.TryGetValue(biome, out float[][] biomeP) || pi >= biomeP.Length || biomeP[pi] == null || biomeP[pi].Length == 0 || !(biomeP[pi][0] > 0f)) continue;
                                rMax = radiusMaxAll;
                                rMin = radiusMinAll;
                            }

                            // local frame: normal, tangent (downslope where defined), bitangent
                            Vector3 normal = new Vector3(nx, ny, nz);
                            // The tangent is the normal's horizontal part projected into the
                            // surface plane, which points downhill. On flat ground the x axis
                            // stands in for that horizontal part. The bitangent is normal ×
                            // tangent.
                            Vector3 horiz = new Vector3(nx, 0f, nz);
                            if (horiz.sqrMagnitude < 1e-06f) horiz = new Vector3(1f, 0f, 0f);
                            float dn = horiz.x * nx + horiz.y * ny + horiz.z * nz;
                            Vector3 tangent = new Vector3(horiz.x - dn * nx, horiz.y - dn * ny, horiz.z - dn * nz);
                            float tlen = tangent.magnitude;
                            // When the normal itself is horizontal, the projection vanishes, so
                            // the x axis is projected into the plane instead.
                            if (tlen < 1e-05f)
                            {
                                Vector3 axisX = new Vector3(1f, 0f, 0f);
                                float dx0 = axisX.x * nx + axisX.y * ny + axisX.z * nz;
                                tangent = new Vector3(axisX.x - dx0 * nx, axisX.y - dx0 * ny, axisX.z - dx0 * nz);
                                tlen = tangent.magnitude;
                            }
                            tangent /= tlen;
                            Vector3 bitangent = Vector3.Cross(normal, tangent);

                            // ridges: keep seeds whose major in-plane curvature dominates, aligned to it
                            if (ridgeRatio > 0f)
                            {
                                // Second differences of the field with an 8-unit step in the
                                // tangent plane give htt, hbb and the mixed htb (not divided by
                                // the step squared). The principal values are k1, k2 = (htt + hbb)
                                // / 2 ± sqrt(((htt - hbb) / 2)² + htb²). Example: htt = 2, hbb =
                                // 0, htb = 0 gives k1 = 2, k2 = 0 and a logged ratio of 2 / 0.05 =
                                // 40.
                                float dc = SampleAt(seed);
                                Vector3 ut = tangent * 8f;
                                Vector3 ub = bitangent * 8f;
                                float htt = SampleAt(seed + ut) + SampleAt(seed - ut) - 2f * dc;
                                float hbb = SampleAt(seed + ub) + SampleAt(seed - ub) - 2f * dc;
                                float htb = (SampleAt(seed + ut + ub) + SampleAt(seed - ut - ub) - SampleAt(seed + ut - ub) - SampleAt(seed - ut + ub)) * 0.25f;
                                float sum = htt + hbb;
                                float rad = Mathf.Sqrt(Mathf.Max(0f, (htt - hbb) * (htt - hbb) * 0.25f + htb * htb));
                                float k1 = sum * 0.5f + rad;
                                float k2 = sum * 0.5f - rad;
                                float ratio = k1 / Mathf.Max(Mathf.Abs(k2), 0.05f);
                                if (ratio < curvLo) curvLo = ratio;
                                if (ratio > curvHi) curvHi = ratio;
                                // The seed is kept only when k1 exceeds 0.3 and is at least
                                // ridgeRatio times |k2|. ang is k1's direction in the plane, and
                                // the frame is turned so the bitangent lies along it and the
                                // tangent across it.
                                if (!(k1 > 0.3f) || !(k1 >= ridgeRatio * Mathf.Abs(k2))) continue;
                                float ang = 0.5f * Mathf.Atan2(2f * htb, htt - hbb);
                                float ca = Mathf.Cos(ang);
                                float sa = Mathf.Sin(ang);
                                Vector3 along = ca * tangent + sa * bitangent;
                                tangent = (-sa * tangent + ca * bitangent).normalized;
                                bitangent = along.normalized;
                            }
                            // valleys: keep seeds whose minor curvature dominates, aligned to it
                            if (valleyRatio > 0f)
                            {
                                // The same estimate keeps seeds with k2 below -0.3 and -k2 at
                                // least valleyRatio times |k1|, and turns the tangent along the k1
                                // direction. With both filters on, a seed must pass both, and this
                                // estimate uses the frame the ridge step already turned.
                                float dc = SampleAt(seed);
                                Vector3 ut = tangent * 8f;
                                Vector3 ub = bitangent * 8f;
                                float htt = SampleAt(seed + ut) + SampleAt(seed - ut) - 2f * dc;
                                float hbb = SampleAt(seed + ub) + SampleAt(seed - ub) - 2f * dc;
                                float htb = (SampleAt(seed + ut + ub) + SampleAt(seed - ut - ub) - SampleAt(seed + ut - ub) - SampleAt(seed - ut + ub)) * 0.25f;
                                float sum = htt + hbb;
                                float rad = Mathf.Sqrt(Mathf.Max(0f, (htt - hbb) * (htt - hbb) * 0.25f + htb * htb));
                                float k1 = sum * 0.5f + rad;
                                float k2 = sum * 0.5f - rad;
                                if (!(k2 < -0.3f) || !(-k2 >= valleyRatio * Mathf.Abs(k1))) continue;
                                float ang = 0.5f * Mathf.Atan2(2f * htb, htt - hbb);
                                float ca = Mathf.Cos(ang);
                                float sa = Mathf.Sin(ang);
                                Vector3 along = ca * tangent + sa * bitangent;
                                Vector3 across = -sa * tangent + ca * bitangent;
                                tangent = along.normalized;
                                bitangent = across.normalized;
                            }

                            // Each remaining filter drops the seed on failure. Density keeps a
                            // seed when a separate hash is at most density, so 0.25 keeps roughly
                            // a quarter and 1 or more keeps all.
                            if (density < 1f && Hash(gx + 401, gz + 211, layer + 307) > density) continue;
                            if (slopeMin > 0f || slopeMax < 180f)
                            {
                                // Slope is the normal's angle from vertical in degrees; ny = 0.866
                                // gives 30. The test only runs when the range is narrower than 0
                                // to 180.
                                float slope = Mathf.Acos(Mathf.Clamp(ny, -1f, 1f)) * Mathf.Rad2Deg;
                                if (slope < slopeMin || slope > slopeMax) continue;
                            }
                            // The altitude range is checked against the seed's projected Y.
                            if (seed.y < altMin || seed.y > altMax) continue;
                            Vector3 inland = Vector3.zero;
                            float oceanDist = 0f;
                            if (oceanReach > 0f)
                            {
                                // With oceanReach set, a seed is dropped unless NearestOcean finds
                                // a result within that reach. The inland direction and distance it
                                // returns steer canals and chains below. Logging uses the shared
                                // _canalDiag counter, so only 40 such seeds are logged across all
                                // calls.
                                if (wg == null || !NearestOcean(wg, seed.x, seed.z, oceanReach, out inland, out oceanDist)) continue;
                                if (_canalDiag < 40)
                                {
                                    _canalDiag++;
                                    Log.LogInfo(string.Format("[PT-canal] seed ({0:F0},{1:F0}) y={2:F0} oceanD={3:F0} inland=({4:F2},{5:F2})", seed.x, seed.z, seed.y, oceanDist, inland.x, inland.z));
                                }
                            }
                            // Bounds of ±9000 or beyond mean "no limit" for the forest and
                            // curvature filters, and their sampling is skipped.
                            if (forestMin > -9000f || forestMax < 9000f)
                            {
                                float forest = WorldGenerator.GetForestFactor(new Vector3(seed.x, 0f, seed.z));
                                if (forest < forestMin || forest > forestMax) continue;
                            }
                            // Drops seeds where noise channel 15, sampled at XZ times noiseScale,
                            // falls below noiseMin.
                            if (noiseScale > 0f && _noisePool[15].GetNoise(seed.x * noiseScale, seed.z * noiseScale, 0f) < noiseMin) continue;
                            if (aspectMin > 0f || aspectMax < 360f)
                            {
                                // Aspect is the compass angle of the normal's horizontal part,
                                // atan2(nz, nx) wrapped to 0..360 degrees.
                                float aspect = Mathf.Atan2(nz, nx) * Mathf.Rad2Deg;
                                if (aspect < 0f) aspect += 360f;
                                if (aspect < aspectMin || aspect > aspectMax) continue;
                            }
                            if (curvMin > -9000f || curvMax < 9000f)
                            {
                                // Second difference of the field across the bitangent with an
                                // 8-unit step, compared directly against curvMin and curvMax.
                                float dc = SampleAt(seed);
                                float hbb = SampleAt(seed + 8f * bitangent) + SampleAt(seed - 8f * bitangent) - 2f * dc;
                                if (hbb < curvMin || hbb > curvMax) continue;
                            }
                            if (bandMode == 1)
                            {
                                // Keeps seeds whose scaled value lies within bandWidth of a whole
                                // number. y = 105 with period 50 and phase 0 gives 2.1, distance
                                // 0.1 from 2, kept if bandWidth ≥ 0.1. Mode 2 applies the same
                                // test to the aspect angle.
                                float band = seed.y / bandPeriod + bandPhase;
                                band -= Mathf.Floor(band);
                                if (Mathf.Min(band, 1f - band) > bandWidth) continue;
                            }
                            else if (bandMode == 2)
                            {
                                float azimuth = Mathf.Atan2(nz, nx) * Mathf.Rad2Deg;
                                if (azimuth < 0f) azimuth += 360f;
                                float band = azimuth / bandPeriod + bandPhase;
                                band -= Mathf.Floor(band);
                                if (Mathf.Min(band, 1f - band) > bandWidth) continue;
                            }

                            // The radius is hashed between rMin and rMax, or is rMax when rMin is
                            // 0. lift then moves the centre along the normal by lift radii; lift
                            // 0.5 with radius 4 moves it 2 units.
                            float radius = rMin > 0f ? rMin + (rMax - rMin) * Hash(gx * 2 + 1, gz * 2 + 1, layer * 2 + 1) : rMax;
                            if (lift != 0f) seed += normal * (lift * radius);
                            centers.Add(seed);
                            normals.Add(normal);
                            tangents.Add(tangent);
                            bitangents.Add(bitangent);
                            radii.Add(radius);
                            bool seedViz = viz && seed.x >= vizX0 && seed.x < vizX1 && seed.z >= vizZ0 && seed.z < vizZ1;
                            if (seedViz)
                                DebugViz.Line(new[] { seed - normal * 2f, seed + normal * 6f }, seedColor, 0.7f);

                            // canal: follow a routed path from the seed toward the coast
                            if (canalRoute > 0.5f && oceanReach > 0f && inland.sqrMagnitude > 1e-06f && wg != null && _locationsCached)
                            {
                                // GetCanalRoute gets the seed, its inland direction and the chain
                                // length chainSteps × |stepLen|. A route with fewer than two
                                // points adds nothing beyond the seed.
                                List<Vector3> route = GetCanalRoute(seed, inland, chainSteps * Mathf.Abs(stepLen));
                                if (route != null && route.Count >= 2)
                                {
                                    // widthScale sets each route's width per seed, from 0.5 to
                                    // just under 1. Each segment is split into pieces of about
                                    // |stepLen| (at least 1): a 10-unit segment with stride 3
                                    // gives 3 points. The segment end is included and its start
                                    // left out, so joints aren't doubled, and route[0] itself gets
                                    // no extra point.
                                    float widthScale = 0.5f + 0.5f * Hash(gx * 7 + 3, gz * 7 + 9, layer * 7 + 1);
                                    float stride = Mathf.Max(1f, Mathf.Abs(stepLen));
                                    List<Vector3> routeViz = seedViz ? new List<Vector3> { route[0] } : null;
                                    for (int ri = 1; ri < route.Count; ri++)
                                    {
                                        Vector3 segA = route[ri - 1];
                                        Vector3 segB = route[ri];
                                        float segLen = Vector3.Distance(segA, segB);
                                        int steps = Mathf.Max(1, Mathf.RoundToInt(segLen / stride));
                                        Vector3 fwd = segB - segA;
                                        fwd.y = 0f;
                                        if (fwd.sqrMagnitude < 1e-06f) fwd = new Vector3(1f, 0f, 0f);
                                        fwd = fwd.normalized;
                                        // The segment direction is flattened, so up is world up
                                        // and side is up × forward; a purely vertical segment
                                        // falls back to the x axis.
                                        Vector3 up = Vector3.up - Vector3.Dot(Vector3.up, fwd) * fwd;
                                        if (up.sqrMagnitude < 1e-05f) up = Vector3.Cross(fwd, Vector3.right);
                                        up = up.normalized;
                                        Vector3 side = Vector3.Cross(up, fwd).normalized;
                                        for (int k = 1; k <= steps; k++)
                                        {
                                            Vector3 pt = Vector3.Lerp(segA, segB, (float)k / (float)steps);
                                            routeViz?.Add(pt);
                                            float dist = (pt - seed).magnitude;
                                            if (dist > maxReach) maxReach = dist;
                                            // Point radii vary smoothly along the path. Noise
                                            // channel 11 is mapped to 0..1 and clamped,
                                            // interpolated between rMin and rMax, and scaled by
                                            // widthScale; lift raises each point along up.
                                            float nse = 0.5f + 0.5f * _noisePool[11].GetNoise(pt.x * 0.07f, pt.y * 0.07f, pt.z * 0.07f);
                                            float r = (rMin + (rMax - rMin) * Mathf.Clamp01(nse)) * widthScale;
                                            centers.Add(pt + up * (lift * r));
                                            normals.Add(up);
                                            tangents.Add(fwd);
                                            bitangents.Add(side);
                                            radii.Add(r);
                                        }
                                    }
                                    if (routeViz != null && routeViz.Count >= 2)
                                        DebugViz.Line(routeViz, routeColor, 0.8f);
                                }
                            }

                            // chains: a random walk (with optional branching) grown from the seed
                            if (canalRoute <= 0.5f && chainSteps > 0 && stepLen != 0f)
                            {
                                // Chains only run when canal routing is off. Surface seeds head
                                // straight into the surface. Volume seeds start from a hashed
                                // random direction with its vertical part damped to 0.35. That
                                // direction is pulled by the downhill fraction toward the
                                // flattened negative normal, or on flat ground toward a hashed
                                // horizontal direction (flatChains) or the negative normal.
                                Vector3 dir;
                                if (onSurface)
                                {
                                    dir = (-normal).normalized;
                                }
                                else
                                {
                                    dir = new Vector3(Hash(gx + 71, gz + 131, gy + 191) * 2f - 1f, (Hash(gx + 211, gz + 17, gy + 99) * 2f - 1f) * 0.35f, Hash(gx + 37, gz + 223, gy + 53) * 2f - 1f);
                                    if (dir.sqrMagnitude < 1e-06f) dir = new Vector3(1f, 0f, 0f);
                                    dir = dir.normalized;
                                    if (downhill > 0f)
                                    {
                                        Vector3 flat = new Vector3(-normal.x, 0f, -normal.z);
                                        Vector3 target;
                                        if (flat.sqrMagnitude > 0.0001f)
                                        {
                                            target = flat.normalized;
                                        }
                                        else if (flatChains)
                                        {
                                            float ang = Hash(gx + 53, gz + 91, layer + 17) * (2f * Mathf.PI);
                                            target = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                                        }
                                        else
                                        {
                                            target = -normal;
                                        }
                                        dir = Vector3.Lerp(dir, target, downhill);
                                        if (dir.sqrMagnitude < 1e-06f) dir = target;
                                        dir = dir.normalized;
                                    }
                                }
                                // flatChains removes the vertical part, falling back to a hashed
                                // horizontal direction when nothing is left. A seed with an inland
                                // direction then overrides all of this with that direction.
                                if (flatChains)
                                {
                                    dir.y = 0f;
                                    if (dir.sqrMagnitude < 1e-06f)
                                    {
                                        float ang = Hash(gx + 59, gz + 83, layer + 23) * (2f * Mathf.PI);
                                        dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                                    }
                                    dir = dir.normalized;
                                }
                                if (oceanReach > 0f && inland.sqrMagnitude > 1e-06f) dir = inland;
                                float widthScale = 0.5f + 0.5f * Hash(gx * 7 + 3, gz * 7 + 9, layer * 7 + 1);
                                // drop is the downward tilt that sink pulls toward: descent times
                                // a hashed factor from 0.1 to just under 1.9.
                                float drop = descent * (0.1f + 1.8f * Hash(gx * 13 + 2, gz * 13 + 8, layer * 13 + 4));
                                stack.Clear();
                                Vector3 start = seed;
                                // Ocean-linked chains start seaward of the seed, oceanDist + 24
                                // units against the inland direction, at RiverWaterLevel height.
                                if (oceanReach > 0f && inland.sqrMagnitude > 1e-06f)
                                    start = new Vector3(seed.x - inland.x * (oceanDist + 24f), RiverWaterLevel, seed.z - inland.z * (oceanDist + 24f));
                                stack.Add((start, dir, chainSteps, 0, 0));
                                int branchId = 0;
                                int placed = 0;
                                // budget caps the points per seed at four times chainSteps, shared
                                // by the trunk and all its branches. Pending branches are popped
                                // last-in-first-out after the walk that spawned them ends.
                                int budget = chainSteps * 4;
                                while (stack.Count > 0 && placed < budget)
                                {
                                    var node = stack[stack.Count - 1];
                                    stack.RemoveAt(stack.Count - 1);
                                    Vector3 pos = node.pos;
                                    Vector3 heading = node.dir;
                                    int steps = node.steps;
                                    int depth = node.depth;
                                    int id = node.id;
                                    List<Vector3> chainViz = seedViz ? new List<Vector3> { pos } : null;
                                    for (int st = 1; st <= steps && placed < budget; st++)
                                    {
                                        // Each step nudges the heading in order. First comes
                                        // hashed wander with its vertical part damped to 0.35.
                                        // Volume walks then add the flow noise field, a pull
                                        // toward the hub and the solid test. Sink, normalisation
                                        // and the step follow.
                                        if (wander > 0f)
                                        {
                                            heading += wander * new Vector3(
                                                Hash(gx + id * 701 + st * 13 + 1, gz + id * 307 + st * 7 + 3, layer + id * 509 + st * 5 + 9) * 2f - 1f,
                                                (Hash(gx + id * 701 + st * 17 + 5, gz + id * 307 + st * 11 + 2, layer + id * 509 + st * 3 + 8) * 2f - 1f) * 0.35f,
                                                Hash(gx + id * 701 + st * 19 + 7, gz + id * 307 + st * 23 + 4, layer + id * 509 + st * 29 + 6) * 2f - 1f);
                                        }
                                        if (!onSurface)
                                        {
                                            if (flow > 0f)
                                            {
                                                float fnx = pos.x * flowScale;
                                                float fny = pos.y * flowScale;
                                                float fnz = pos.z * flowScale;
                                                Vector3 flowDir = new Vector3(
                                                    _noisePool[8].GetNoise(fnx, fny, fnz),
                                                    _noisePool[9].GetNoise(fnx + 13.1f, fny + 7.7f, fnz + 3.3f),
                                                    _noisePool[10].GetNoise(fnx - 5.5f, fny - 9.9f, fnz + 11.1f));
                                                if (flowDir.sqrMagnitude > 1e-06f) heading += flow * flowDir.normalized;
                                            }
                                            if (hub > 0f && hubSpacing > 1f)
                                            {
                                                // Hubs sit at the centres of a hubSpacing grid,
                                                // jittered by up to ±0.2 spacing; with spacing 100
                                                // and x = 250 the hub cell is 2, centred near 250.
                                                // The heading is lerped toward the hub by the hub
                                                // weight, except within 1 unit of it.
                                                int hx = Mathf.FloorToInt(pos.x / hubSpacing);
                                                int hz = Mathf.FloorToInt(pos.z / hubSpacing);
                                                float jitX = (Hash(hx * 131 + 5, hz * 197 + 9, 7) - 0.5f) * hubSpacing * 0.4f;
                                                float jitZ = (Hash(hx * 233 + 3, hz * 97 + 11, 13) - 0.5f) * hubSpacing * 0.4f;
                                                float hubX = (hx + 0.5f) * hubSpacing + jitX;
                                                float hubZ = (hz + 0.5f) * hubSpacing + jitZ;
                                                Vector3 toHub = new Vector3(hubX - pos.x, 0f, hubZ - pos.z);
                                                if (toHub.sqrMagnitude > 1f) heading = Vector3.Lerp(heading, toHub.normalized, hub);
                                            }
                                            if (avoidSolid > 0f)
                                            {
                                                // When the point one step ahead lies above
                                                // -avoidSolid (less than avoidSolid below the
                                                // surface, or in the open), the heading turns 80%
                                                // toward the negative field gradient. That is the
                                                // direction of lower values, further below the
                                                // surface.
                                                Vector3 ahead = pos + heading * stepLen;
                                                if (SampleAt(ahead) > -avoidSolid)
                                                {
                                                    Vector3 grad = new Vector3(
                                                        SampleD(pos.x + eps, pos.y, pos.z) - SampleD(pos.x - eps, pos.y, pos.z),
                                                        SampleD(pos.x, pos.y + eps, pos.z) - SampleD(pos.x, pos.y - eps, pos.z),
                                                        SampleD(pos.x, pos.y, pos.z + eps) - SampleD(pos.x, pos.y, pos.z - eps));
                                                    if (grad.sqrMagnitude > 1e-06f)
                                                    {
                                                        heading = Vector3.Lerp(heading, -grad.normalized, 0.8f);
                                                        heading = heading.normalized;
                                                    }
                                                }
                                            }
                                        }
                                        // sink blends the heading's Y toward -drop before
                                        // normalising. With sink 1 and drop 0.5, a level heading
                                        // ends up about 27 degrees downward.
                                        if (sink > 0f) heading.y = Mathf.Lerp(heading.y, -drop, sink);
                                        if (heading.sqrMagnitude < 1e-06f) heading = new Vector3(1f, 0f, 0f);
                                        heading = heading.normalized;
                                        pos += heading * stepLen;
                                        chainViz?.Add(pos);
                                        // maxReach only feeds the log line.
                                        float dist = (pos - seed).magnitude;
                                        if (dist > maxReach) maxReach = dist;
                                        float nse = 0.5f + 0.5f * _noisePool[11].GetNoise(pos.x * 0.07f, pos.y * 0.07f, pos.z * 0.07f);
                                        float r = (rMin + (rMax - rMin) * Mathf.Clamp01(nse)) * widthScale;
                                        // Each chain point's frame follows its heading. up is
                                        // world up with the heading component removed and side is
                                        // up × heading; a vertical heading uses heading × right
                                        // for up instead.
                                        Vector3 fwd = heading;
                                        Vector3 up = Vector3.up - Vector3.Dot(Vector3.up, fwd) * fwd;
                                        if (up.sqrMagnitude < 1e-05f) up = Vector3.Cross(fwd, Vector3.right);
                                        up = up.normalized;
                                        Vector3 side = Vector3.Cross(up, fwd).normalized;
                                        centers.Add(pos);
                                        normals.Add(up);
                                        tangents.Add(fwd);
                                        bitangents.Add(side);
                                        radii.Add(r);
                                        placed++;
                                        // Branching needs branchProb, depth left and more than one
                                        // step remaining. The branch inherits the remaining steps
                                        // and turns by ±branchAngle degrees about an axis
                                        // perpendicular to the heading and a hashed vector,
                                        // falling back to heading × world up.
                                        if (branchProb > 0f && depth < branchDepth && steps - st > 1
                                            && Hash(gx + id * 131 + st * 53 + 11, gz + id * 197 + st * 29 + 7, gy + id * 233 + st * 61 + 3) < branchProb)
                                        {
                                            Vector3 rnd = new Vector3(
                                                Hash(gx + id * 51 + st, gz + id * 91 + st, gy + id * 71 + st) * 2f - 1f,
                                                Hash(gx + id * 53 + st, gz + id * 97 + st, gy + id * 73 + st) * 2f - 1f,
                                                Hash(gx + id * 59 + st, gz + id * 101 + st, gy + id * 79 + st) * 2f - 1f);
                                            Vector3 axis = Vector3.Cross(heading, rnd);
                                            if (axis.sqrMagnitude < 1e-06f) axis = Vector3.Cross(heading, Vector3.up);
                                            axis = axis.normalized;
                                            float turn = (Hash(gx + id * 7 + st, gz + id * 11 + st, gy + id * 13 + st) < 0.5f ? -1f : 1f) * branchAngle;
                                            Vector3 branchDir = (Quaternion.AngleAxis(turn, axis) * heading).normalized;
                                            branchId++;
                                            branches++;
                                            stack.Add((pos, branchDir, steps - st, depth + 1, branchId));
                                        }
                                    }
                                    if (chainViz != null && chainViz.Count >= 2)
                                        DebugViz.Line(chainViz, routeColor, 0.8f);
                                }
                            }
                        }

                        // Gathers the range of centre heights and counts centres below, above or
                        // outside the composite grid, logged once per mode.
                        float stampY0 = 1e+09f;
                        float stampY1 = -1e+09f;
                        int below = 0, above = 0, outside = 0;
                        for (int ci = 0; ci < centers.Count; ci++)
                        {
                            Vector3 ctr = centers[ci];
                            if (ctr.y < stampY0) stampY0 = ctr.y;
                            if (ctr.y > stampY1) stampY1 = ctr.y;
                            if (ctr.y < minY) below++;
                            else if (ctr.y > maxY) above++;
                            if (ctr.x < minX || ctr.x > maxX || ctr.z < minZ || ctr.z > maxZ) outside++;
                        }
                        Log.LogDebug(string.Format("[PT-blobs-diag] ({0},{1}) fieldY=[{2:F0},{3:F0}] stampY=[{4:F0},{5:F0}] centers={6} belowField={7} aboveField={8} outsideXZ={9}", ox, oz, minY, maxY, stampY0, stampY1, centers.Count, below, above, outside));

                        // spatial buckets of blob centers, one bucket per blob extent
                        float bucket = Mathf.Max(extent, 1f);
                        // Buckets are cubes with a side of extent, at least 1. A sample searches
                        // its own bucket and the 26 around it, so every centre within one bucket
                        // side along each axis is found.
                        var grid = new Dictionary<long, List<int>>(centers.Count + 1);
                        for (int ci = 0; ci < centers.Count; ci++)
                        {
                            Vector3 ctr = centers[ci];
                            long key = BKey(Mathf.FloorToInt(ctr.x / bucket), Mathf.FloorToInt(ctr.y / bucket), Mathf.FloorToInt(ctr.z / bucket));
                            if (!grid.TryGetValue(key, out List<int> list))
                            {
                                list = new List<int>();
                                grid[key] = list;
                            }
                            list.Add(ci);
                        }

                        int changed = 0;
                        for (int cx4 = 0; cx4 < cw4; cx4++)
                            for (int cz4 = 0; cz4 < cw4; cz4++)
                            {
                                int ci = cx4 * cw4 + cz4;
                                int cbase = ci * ch;
                                // Only cells with a positive first-raster value are stamped. Each
                                // sample uses the column's clamped voxel position, as in the base
                                // pass.
                                if (prm[0][ci] <= 0f) continue;
                                int bx = Math.Min(cx4 * cvXZ, bw - 1);
                                int bz = Math.Min(cz4 * cvXZ, bw - 1);
                                float wx = (ox0 + bx) * s;
                                float wz = (oz0 + bz) * s;
                                for (int iy = 0; iy < ch; iy++)
                                {
                                    float wy = extLoS + iy * cyw;
                                    // best starts at 1e9, so under plain union or carve a sample
                                    // with no nearby centre keeps its value.
                                    float best = 1e+09f;
                                    int kx = Mathf.FloorToInt(wx / bucket);
                                    int ky = Mathf.FloorToInt(wy / bucket);
                                    int kz = Mathf.FloorToInt(wz / bucket);
                                    for (int dx = -1; dx <= 1; dx++)
                                    for (int dy = -1; dy <= 1; dy++)
                                    for (int dz = -1; dz <= 1; dz++)
                                    {
                                        if (!grid.TryGetValue(BKey(kx + dx, ky + dy, kz + dz), out List<int> near)) continue;
                                        for (int k = 0; k < near.Count; k++)
                                        {
                                            int idx = near[k];
                                            Vector3 ctr = centers[idx];
                                            Vector3 n = normals[idx];
                                            Vector3 t = tangents[idx];
                                            Vector3 b = bitangents[idx];
                                            float rad = radii[idx];
                                            float rx = wx - ctr.x;
                                            float ry = wy - ctr.y;
                                            float rz = wz - ctr.z;
                                            // The offset is taken in the blob's own frame (dN
                                            // along the normal, dT along the tangent, dB along the
                                            // bitangent), then divided by the stretched
                                            // half-lengths.
                                            float dN = rx * n.x + ry * n.y + rz * n.z;
                                            float dT = rx * t.x + ry * t.y + rz * t.z;
                                            float dB = rx * b.x + ry * b.y + rz * b.z;
                                            float lenN = rad * stretchN;
                                            float lenT = rad * stretchT;
                                            float lenB = rad * stretchB;
                                            float axial = flipAxis ? -dN : dN;
                                            // Taper narrows the cross-section on the positive
                                            // normal side, or the negative side with flipAxis.
                                            // alongN runs from 0 at the centre to 1 at the tip,
                                            // and the width factor is 1 - taper × alongN^taperPow,
                                            // at least 0.02. With taper 0.5 and taperPow 1,
                                            // halfway to the tip the width is 0.75.
                                            float alongN = axial > 0f ? axial / lenN : 0f;
                                            if (alongN > 1f) alongN = 1f;
                                            float pinch = taper * (taperPow == 1f ? alongN : Mathf.Pow(alongN, taperPow));
                                            float widthK = 1f - pinch;
                                            if (widthK < 0.02f) widthK = 0.02f;
                                            float un = dN / lenN;
                                            float utw = dT / (lenT * widthK);
                                            float ubw = dB / (lenB * widthK);
                                            // radial is the shapeExp-norm of the cross-section
                                            // coordinates. norm combines it with the axial
                                            // coordinate: as a max in cylinder mode, a flat-capped
                                            // tube, or with the same p-norm otherwise. An exponent
                                            // of exactly 2 takes the square-root path.
                                            float radial = shapeExp == 2f
                                                ? Mathf.Sqrt(utw * utw + ubw * ubw)
                                                : Mathf.Pow(Mathf.Pow(Mathf.Abs(utw), shapeExp) + Mathf.Pow(Mathf.Abs(ubw), shapeExp), 1f / shapeExp);
                                            float norm;
                                            if (cylinder)
                                                norm = Mathf.Max(radial, Mathf.Abs(un));
                                            else if (shapeExp == 2f)
                                                norm = Mathf.Sqrt(un * un + utw * utw + ubw * ubw);
                                            else
                                                norm = Mathf.Pow(Mathf.Pow(Mathf.Abs(un), shapeExp) + Mathf.Pow(Mathf.Abs(utw), shapeExp) + Mathf.Pow(Mathf.Abs(ubw), shapeExp), 1f / shapeExp);
                                            // (norm - 1) × radius is negative inside and positive
                                            // outside. With stretch 1 and radius 4, a point
                                            // halfway out along the normal gives (0.5 - 1) × 4 =
                                            // -2. The minimum over nearby blobs is their union.
                                            float dist = (norm - 1f) * rad;
                                            if (dist < best) best = dist;
                                        }
                                    }
                                    ref float cur = ref _runSDF[cbase + iy];
                                    // Carve removes the blob union from the terrain by taking the
                                    // max with its negation, which turns blob interiors positive;
                                    // otherwise the blobs are unioned with min. A positive smoothK
                                    // uses Smin instead for a blended seam. changed counts samples
                                    // whose value moved and is logged as solidVoxels.
                                    float next = carve
                                        ? (smoothK > 0f ? -Smin(-cur, best, smoothK) : Mathf.Max(cur, -best))
                                        : (smoothK > 0f ? Smin(cur, best, smoothK) : Mathf.Min(cur, best));
                                    if (next != cur)
                                    {
                                        cur = next;
                                        changed++;
                                    }
                                }
                            }
                        Log.LogDebug(string.Format("[PT-blobs] centers={0} L={1:F0} rad=[{2:F1},{3:F1}] stretchN={4:F1} carve={5} branches={6} branchprob={7:F2} flow={8:F2} hub={9:F2} maxreach={10:F0}m ridgeratio={11:F1} solidVoxels={12} curv=[{13:F3},{14:F3}]", centers.Count, spacing, radiusMin, radiusMax, stretchN, carve, branches, branchProb, flow, hub, maxReach, ridgeRatio, changed, curvLo, curvHi));
                        if (redistNeeded)
                            RedistanceEikonal(_runSDF, cw4, cw4, ch, cvxw, cvxw, cyw, 2);
                    }
                    else
                    {
                        // For surface-anchored Lua modes, the current composite is reduced to one
                        // height per column through SurfaceElevation and compared with the base
                        // ground. A nonzero difference shows that earlier modes already moved the
                        // surface.
                        if (mode is LuaModeDef lua && lua.SurfaceAnchoredFlag)
                        {
                            for (int ci = 0; ci < cells; ci++)
                                _composeInH[ci] = SurfaceElevation(_runSDF, ci * ch, ch, extLoS, cyw);
                            float maxDelta = 0f;
                            for (int ci = 0; ci < cells; ci++)
                                maxDelta = Mathf.Max(maxDelta, Mathf.Abs(_composeInH[ci] - _composeHCell[ci]));
                            Log.LogDebug(string.Format("[PT-compose] {0}: incoming surface vs base ground maxΔ={1:F1}m (>0 ⇒ conforming to prior modes)", mode.Name, maxDelta));
                            // Heights become a unit gradient direction plus magnitude by central
                            // differences over two cells, and at the zone edge the cell itself
                            // stands in for the missing neighbour. The 0.0001 in the divisor
                            // avoids dividing by zero on flat columns, giving a near-zero
                            // direction there.
                            for (int cx4 = 0; cx4 < cw4; cx4++)
                                for (int cz4 = 0; cz4 < cw4; cz4++)
                                {
                                    int ci = cx4 * cw4 + cz4;
                                    int xm = (cx4 > 0 ? cx4 - 1 : cx4) * cw4 + cz4;
                                    int xp = (cx4 < cw4 - 1 ? cx4 + 1 : cx4) * cw4 + cz4;
                                    int zm = cx4 * cw4 + (cz4 > 0 ? cz4 - 1 : cz4);
                                    int zp = cx4 * cw4 + (cz4 < cw4 - 1 ? cz4 + 1 : cz4);
                                    float gradX = (_composeInH[xp] - _composeInH[xm]) / (2f * cvxw);
                                    float gradZ = (_composeInH[zp] - _composeInH[zm]) / (2f * cvxw);
                                    float gradMag = Mathf.Sqrt(gradX * gradX + gradZ * gradZ);
                                    float inv = 1f / (gradMag + 0.0001f);
                                    _composeInGX[ci] = gradX * inv;
                                    _composeInGZ[ci] = gradZ * inv;
                                    _composeInGMag[ci] = gradMag;
                                }
                            // _composeIncoming is true only while this mode's columns are baked
                            // and is reset right after.
                            _composeIncoming = true;
                        }
                        // Columns are baked for this mode alone, with the same dispatch as step 3,
                        // after earlier modes have already reshaped _runSDF.
                        for (int cx4 = 0; cx4 < cw4; cx4++)
                            for (int cz4 = 0; cz4 < cw4; cz4++)
                            {
                                int bx = Math.Min(cx4 * cvXZ, bw - 1);
                                int bz = Math.Min(cz4 * cvXZ, bw - 1);
                                var args = new BakeCellArgs
                                {
                                    worldX = (ox - overlap + bx) * s,
                                    worldZ = (oz - overlap + bz) * s,
                                    cx4 = cx4,
                                    cz4 = cz4,
                                    cellIdx = cx4 * cw4 + cz4,
                                    cw4 = cw4,
                                    bh = bh,
                                    s = s,
                                    extLoS = extLoS,
                                    wg = wg
                                };
                                if (_blendMode == 1)
                                    BakeColumnSdfBlend(mode, ref _cb, in args, cw4);
                                else
                                    mode.BakeColumn(ref _cb, in args);
                            }
                        _composeIncoming = false;

                        // blend the mode's own SDF (clamped to its floor) into the composite
                        float[] modeSdf = _cb.bkModeAux[pi][0];
                        string blend = mode.Blend;
                        float blendK = mode.BlendK * worldScale;
                        for (int ci = 0; ci < cells; ci++)
                        {
                            // Cells whose gate value is 0 or less keep the composite unchanged.
                            if (_cb.bkModeParams[pi][0][ci] <= 0f) continue;
                            int src = ci * bh;
                            int dst = ci * ch;
                            float ground = _composeHCell[ci];
                            float floorY = _composeFloorY[ci];
                            for (int iy = 0; iy < ch; iy++)
                            {
                                int by = Math.Min(iy * cellVoxY, bh - 1);
                                float wy = extLoS + iy * cyw;
                                // Capping with wy - floorY keeps everything below the cell's floor
                                // at least that solid. With ground 10 and floor depth 6 the floor
                                // is at 4, so a sample at y = 0 gets at most -4.
                                float modeV = Mathf.Min(modeSdf[src + by] * worldScale, wy - floorY);
                                ref float cur = ref _runSDF[dst + iy];
                                // The default case, including any unlisted name, is union by min;
                                // "max" intersects and "smoothmax" goes through SmoothMax with
                                // width BlendK × worldScale. "add" and "subtract" shift the
                                // composite by the mode's offset from the flat base ground. With
                                // the mode's surface 4 above ground, modeV - (wy - ground) is -4,
                                // so "add" raises the composite surface by 4 and "subtract" lowers
                                // it by 4.
                                switch (blend)
                                {
                                    case "smoothmax":
                                        cur = SmoothMax(cur, modeV, blendK);
                                        break;
                                    case "max":
                                        if (modeV > cur) cur = modeV;
                                        break;
                                    case "add":
                                        cur = cur + (modeV - (wy - ground));
                                        break;
                                    case "subtract":
                                        cur = cur - (modeV - (wy - ground));
                                        break;
                                    default:
                                        if (modeV < cur) cur = modeV;
                                        break;
                                }
                            }
                        }
                        if (redistNeeded)
                            RedistanceEikonal(_runSDF, cw4, cw4, ch, cvxw, cvxw, cyw, 2);
                    }
                }
            }

            // Hash returns the fractional part of a scaled sine of a linear mix of three integers:
            // a value in [0, 1) that is the same for the same inputs. Every jitter, filter and
            // walk choice above draws from it, using distinct offsets per purpose.
            float Hash(int a, int b, int c)
            {
                float h = Mathf.Sin(a * 127.1f + b * 311.7f + c * 74.7f) * 43758.547f;
                return h - Mathf.Floor(h);
            }

            // BKey offsets each bucket coordinate by 100000 and packs the three in base 200003, so
            // coordinates from -100000 to 100002 give distinct keys; (0, 0, 0) and (0, 0, 1)
            // differ by 1.
            long BKey(int x, int y, int z)
            {
                return ((x + 100000) * 200003L + (y + 100000)) * 200003L + (z + 100000);
            }
        }
    }
}
