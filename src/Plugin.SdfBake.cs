/*
 * Bakes one zone's signed-distance data. It first grows the shared `_cb` scratch to the pipeline's
 * mode, field and cell counts, copies the floor profiles and calls every mode's BakeBegin. When an
 * active mode reads the gradient field, it also fills the per-column gradients and the blurred
 * peak. Outside compose mode, every mode then bakes each cell column itself, in pipeline order. In
 * compose mode, `_runSDF` (cells × Y samples) starts as height above ground and each active mode
 * is folded into it in turn. SurfaceBlobs is evaluated inline from seeds, worms, canals, a
 * corridor network, atriums, shafts and bridges, while the other modes bake their columns and
 * their aux slot 0 is blended in; all these static buffers are reused across zones and reallocated
 * only when too small.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Voxheim.Core;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Per-zone SDF bake: sizes the per-mode scratch, runs every mode's BakeBegin and per-column bake, and in
        // compose mode builds `_runSDF` from the ground surface and then folds each active mode into it.
        private static void BakeSdfSetup(int ox, int oz, int overlap, float s, int extLo,
            int bh, int bw, int cw4, WorldGenerator wg, List<(Vector2 p, float radius)> nearbyLocs,
            HeightGrid heightGrid = null)
        {
            // Modes are visited in this array's order both when sizing scratch (by position) and
            // when composing (by each mode's PipelineIndex); the compose loop skips any mode whose
            // PipelineIndex is negative.
            var pipe = _pipeline;
            int pipeLen = pipe.Length;
            // One entry per XZ cell, indexed cx4 * cw4 + cz4 throughout; for example cw4 = 8 gives
            // 64 cells, with cell (2, 5) at index 21.
            int cellCount = cw4 * cw4;

            // Per SDF-mode × per field scratch, so each entry is `float[][]` = [modeIdx][fieldIdx][cell].
            // Grown only when the mode count, field count or cell count grows.
            if (_cb.bkModeParams == null || _cb.bkModeParams.Length < pipeLen)
                _cb.bkModeParams = new float[pipeLen][][];
            // Each level is checked separately, so a zone with fewer cells or fields reuses the
            // larger arrays of an earlier zone; this method does not clear them, and only the
            // first cellCount entries belong to this zone.
            for (int mi = 0; mi < pipeLen; mi++)
            {
                int fieldCount = pipe[mi].ParamCount;
                if (_cb.bkModeParams[mi] == null || _cb.bkModeParams[mi].Length < fieldCount)
                    _cb.bkModeParams[mi] = new float[fieldCount][];
                for (int f = 0; f < fieldCount; f++)
                    if (_cb.bkModeParams[mi][f] == null || _cb.bkModeParams[mi][f].Length < cellCount)
                        _cb.bkModeParams[mi][f] = new float[cellCount];
            }

            // Aux buffers per mode. Most modes leave this empty.
            if (_cb.bkModeAux == null || _cb.bkModeAux.Length < pipeLen) _cb.bkModeAux = new float[pipeLen][][];
            // Only null slots are replaced, so an aux array already set for a mode stays across
            // zones; the compose fold further down reads slot 0 of this array for every non-blob
            // mode it folds.
            for (int mi = 0; mi < pipeLen; mi++) if (_cb.bkModeAux[mi] == null) _cb.bkModeAux[mi] = Array.Empty<float[]>();

            // Pipeline-only baseline terrain. Only surface-anchored modes get a slot; the others stay null.
            if (_cb.bkModeBaseline == null || _cb.bkModeBaseline.Length < pipeLen) _cb.bkModeBaseline = new float[pipeLen][];
            // Modes that are not surface-anchored get no baseline array here, so their entry can
            // stay null.
            for (int mi = 0; mi < pipeLen; mi++)
                if (pipe[mi].SurfaceAnchored && (_cb.bkModeBaseline[mi] == null || _cb.bkModeBaseline[mi].Length < cellCount))
                    _cb.bkModeBaseline[mi] = new float[cellCount];

            // Analytical gradient fields, sized per (cw4+1)² COLUMN; floor fields sized per cell.
            int colCount = (cw4 + 1) * (cw4 + 1);
            // One more column than cells on each axis, so the gradient grid also covers the far
            // edge, indexed cx * (cw4 + 1) + cz; with cw4 = 8 these arrays need 81 entries while
            // the floor arrays below need 64.
            if (_cb.bk2dTgX == null || _cb.bk2dTgX.Length < colCount) _cb.bk2dTgX = new float[colCount];
            if (_cb.bk2dTgZ == null || _cb.bk2dTgZ.Length < colCount) _cb.bk2dTgZ = new float[colCount];
            if (_cb.bk2dBlurH == null || _cb.bk2dBlurH.Length < colCount) _cb.bk2dBlurH = new float[colCount];
            if (_cb.bk2dGradMag == null || _cb.bk2dGradMag.Length < colCount) _cb.bk2dGradMag = new float[colCount];
            if (_cb.bk2dFlD == null || _cb.bk2dFlD.Length < cellCount) _cb.bk2dFlD = new float[cellCount];
            if (_cb.bk2dFlFade == null || _cb.bk2dFlFade.Length < cellCount) _cb.bk2dFlFade = new float[cellCount];
            if (_cb.bk2dFlLevel == null || _cb.bk2dFlLevel.Length < cellCount) _cb.bk2dFlLevel = new float[cellCount];

            // Slice the per-cell floor depth/fade/level out of the per-cell `_blendedProfs` before anything else reads
            // bk2dFlD/Fade/Level.
            for (int fi = 0; fi < cellCount && _blendedProfs != null && fi < _blendedProfs.Length; fi++)
            {
                // The loop stops at the shorter of cellCount and `_blendedProfs`; if
                // `_blendedProfs` is null nothing is copied and the floor arrays keep whatever an
                // earlier zone left in them.
                _cb.bk2dFlD[fi] = _blendedProfs[fi].floorDepth;
                _cb.bk2dFlFade[fi] = _blendedProfs[fi].floorFade;
                _cb.bk2dFlLevel[fi] = _blendedProfs[fi].floorLevel;
            }

            // Per-mode per-zone setups.
            foreach (var mode in pipe) mode.BakeBegin(ref _cb, cellCount, bh, cw4);

            // Only compute the (cw4+1)² gradient data if at least one active mode actually reads the field.
            bool anyStrataActive = pipe.Any(m => m.NeedsGradField
                && _cb.bkModeParams != null && m.PipelineIndex >= 0
                && _cb.bkModeParams[m.PipelineIndex][0].Any(v => v > 0f));
            // Largest blur radius among the gradient-reading modes, clamped to 16..2048.
            float gradBlurRadius = pipe.Where(m => m.NeedsGradField).Select(m => m.GradBlurRadius).DefaultIfEmpty(128f).Max();
            // With no gradient-reading mode the sequence is empty and falls back to 128; a mode
            // asking for 4000 is cut to 2048 and one asking for 8 is raised to 16.
            gradBlurRadius = Mathf.Clamp(gradBlurRadius, 16f, 2048f);
            // Active here means the mode's parameter field 0 is positive in at least one cell.
            // When this block is skipped, the gradient arrays and `_mdPeakX/Z` are not touched and
            // keep their previous contents.
            if (anyStrataActive && wg != null)
            {
                // Compute the per-column gx/gz/gradMag over the padded zone (one column past the cell span).
                ComputeGradField(wg, (ox - overlap) * s, (oz - overlap) * s, cw4 + 1, gradBlurRadius, CellVox * s,
                    _cb.bk2dTgX, _cb.bk2dTgZ, _cb.bk2dBlurH, _cb.bk2dGradMag);
                // Record the world position of the highest blurred height.
                float peak = float.MinValue;
                // The peak is reset before the scan so it reflects only this zone; with a strict
                // comparison the first cell reaching the maximum wins a tie.
                _mdPeakX = 0f; _mdPeakZ = 0f;
                // Only the cw4 × cw4 cells are scanned, not the extra gradient column, and the
                // peak position is the cell's voxel corner (padded origin plus cx * CellVox)
                // converted to world units by s.
                for (int cx = 0; cx < cw4; cx++) for (int cz = 0; cz < cw4; cz++)
                {
                    float h = _cb.bk2dBlurH[cx * (cw4 + 1) + cz];
                    if (h > peak) { peak = h; _mdPeakX = (ox - overlap + cx * CellVox) * s; _mdPeakZ = (oz - overlap + cz * CellVox) * s; }
                }
            }

            // Cells run X-major, then Z; each builds one BakeCellArgs and hands it to every mode
            // before moving on.
            for (int cx4 = 0; cx4 < cw4; cx4++) for (int cz4 = 0; cz4 < cw4; cz4++)
            {
                // A cell whose voxel offset cx4 * CellVox passes the last voxel column is pulled
                // back to bw - 1, so the last cells sample the zone's edge column instead of
                // beyond it.
                int gXl = Math.Min(cx4 * CellVox, bw - 1);
                int gZl = Math.Min(cz4 * CellVox, bw - 1);
                // Local voxel offsets become global by adding the padded origin (ox - overlap);
                // world coordinates are voxel coordinates times the scale s.
                int gXg = ox - overlap + gXl, gZg = oz - overlap + gZl;
                float worldX = gXg * s, worldZ = gZg * s;
                int cellIdx = cx4 * cw4 + cz4;

                // extLoS is the world Y of the column's lowest sample (extLo voxels times s); the
                // same struct goes to all modes for this cell.
                var args = new BakeCellArgs
                {
                    worldX = worldX, worldZ = worldZ, cx4 = cx4, cz4 = cz4, cellIdx = cellIdx,
                    cw4 = cw4, bh = bh, s = s, extLoS = extLo * s, wg = wg
                };

                // Compose mode skips the per-mode column pass here — each mode is folded in below.
                if (_composeMode != 1)
                {
                    // With `_blendMode` 1 every mode goes through BakeColumnSdfBlend, otherwise
                    // through its own BakeColumn; in both cases modes run in pipeline order within
                    // each cell.
                    if (_blendMode == 1)
                    {
                        foreach (var mode in pipe) BakeColumnSdfBlend(mode, ref _cb, args, cw4);
                    }
                    else
                    {
                        foreach (var mode in pipe) mode.BakeColumn(ref _cb, args);
                    }
                }
            }

            // Compose mode: initialise `_runSDF` with the signed height above the ground terrain, then fold every
            // active mode into it in pipeline order.
            if (_composeMode == 1)
            {
                int cvXZ = CellVox;                      // XZ grid spacing
                int cvY  = CellVoxY;                     // Y cell spacing
                // Number of Y samples: ceil(bh / cvY) + 1, so the top sample reaches the top of the
                // column. Example: bh 128 and cvY 4 give 33, bh 130 gives 34.
                int ch   = (bh + cvY - 1) / cvY + 1;     // Y resolution, cells
                // Same value as cellCount; `_runSDF` holds ch samples per cell, cell c's column
                // starting at c * ch with Y increasing upward.
                int cellCount4 = cw4 * cw4;
                // Example: 64 cells and ch 33 need 2112 floats; a larger array from an earlier
                // zone is reused as it is.
                if (_runSDF == null || _runSDF.Length < cellCount4 * ch) _runSDF = new float[cellCount4 * ch];
                // The four incoming-surface arrays are allocated together here, and only
                // `_composeInH`'s length is checked for all of them.
                if (_composeInH == null || _composeInH.Length < cellCount4)
                { _composeInH = new float[cellCount4]; _composeInGX = new float[cellCount4];
                  _composeInGZ = new float[cellCount4]; _composeInGMag = new float[cellCount4]; }
                if (_composeHCell == null || _composeHCell.Length < cellCount4) _composeHCell = new float[cellCount4];
                if (_composeModeFloorY == null || _composeModeFloorY.Length < cellCount4) _composeModeFloorY = new float[cellCount4];
                // Reset for every cell of this zone before any mode runs.
                for (int i = 0; i < cellCount4; i++) _composeModeFloorY[i] = NoModeFloor;

                // `_scale` is nullable; without a value the fold uses 1, so mode field values and
                // BlendK pass through unchanged.
                float scale = _scale ?? 1f;
                float extLoS = extLo * s;
                // cellXZ and yStep are the world spacings between compose samples in XZ and Y,
                // used for gradients and for redistancing.
                float cellXZ = cvXZ * s;
                float yStep  = cvY  * s;
                for (int cx4 = 0; cx4 < cw4; cx4++) for (int cz4 = 0; cz4 < cw4; cz4++)
                {
                    int c = cx4 * cw4 + cz4;
                    int off = c * ch;
                    int gXl = Math.Min(cx4 * cvXZ, bw - 1);
                    int gZl = Math.Min(cz4 * cvXZ, bw - 1);
                    float worldX = (ox - overlap + gXl) * s;
                    float worldZ = (oz - overlap + gZl) * s;
                    // Base ground: the supplied height grid when there is one, else the generator's ground height.
                    float gndY = TryGridHeight(heightGrid, gXl, gZl, overlap, bw, s, out float gridH) ? gridH
                        : wg != null ? GroundHeight(worldX, worldZ, wg) : 0f;
                    // The base ground height per cell is kept for the add/subtract blends and for
                    // the logged difference between incoming surface and base ground.
                    _composeHCell[c] = gndY;
                    for (int ch2 = 0; ch2 < ch; ch2++)
                    {
                        // Example: extLoS -20, yStep 4 and ground 10 give -30 at sample 0 and +2
                        // at sample 8 (Y 12); the zero crossing lies between samples 7 and 8.
                        float cellY = extLoS + ch2 * yStep;
                        _runSDF[off + ch2] = cellY - gndY;     // positive above surface, negative below
                    }
                }

                // Redistance only when some eikonal-needing mode is active in this zone.
                bool eikonalCompose = _eikonal;
                // `_eikonal` alone is not enough: redistancing runs only if some mode asking for
                // it has a positive parameter field 0 somewhere in this zone. The one result is
                // then used for every mode folded below.
                if (eikonalCompose)
                {
                    eikonalCompose = false;
                    foreach (var m in pipe)
                        if (m.NeedsEikonal && m.PipelineIndex >= 0 && _cb.bkModeParams[m.PipelineIndex][0].Any(v => v > 0f)) { eikonalCompose = true; break; }
                }

                // Reads one compose sample by cell (vx, vz) and Y index; it does no range check,
                // so callers clamp first.
                float V(int vx, int vz, int vy) => _runSDF[(vx * cw4 + vz) * ch + vy];

                // The first visualised mode opens the zone in DebugViz; later ones only switch to
                // it.
                bool firstViz = true;
                foreach (var mode in pipe)
                {
                    // Peak below is declared before the negative-index check and captures mi, so
                    // it always reads this mode's slot in each biome's parameters.
                    int mi = mode.PipelineIndex;
                    // Largest per-biome value of parameter `idx` for this mode, never below `floor`.
                    float Peak(int idx, float floor)
                    {
                        // Starts from the caller's floor and only raises it; biome entries that
                        // are null or too short for mi or idx are skipped.
                        float best = floor;
                        foreach (var kv in _biomeParams)
                        {
                            float[][] bpv = kv.Value;
                            if (bpv != null && mi < bpv.Length && bpv[mi] != null && idx < bpv[mi].Length && bpv[mi][idx] > best)
                                best = bpv[mi][idx];
                        }
                        return best;
                    }
                    // A mode without a pipeline slot is not folded at all.
                    if (mi < 0) continue;

                    // Any missing level makes activeField null and the mode counts as inactive;
                    // active means at least one cell with field 0 above zero.
                    float[] activeField = _cb.bkModeParams?[mi]?[0];
                    bool modeActive = false;
                    if (activeField != null)
                        for (int i = 0; i < activeField.Length; i++)
                            if (activeField[i] > 0f) { modeActive = true; break; }
                    if (!modeActive) continue;

                    // In compose mode the blob mode never calls BakeColumn: every stamp below
                    // writes straight into `_runSDF`.
                    if (mode is SurfaceBlobs)
                    {
                        // Zone-wide blob settings are read from the centre cell.
                        int centre = cw4 / 2 * cw4 + cw4 / 2;
                        // cw4 / 2 * cw4 is (cw4 / 2) * cw4; for cw4 = 8 the centre is cell (4, 4),
                        // index 36, and for cw4 = 7 it is (3, 3), index 24.
                        float[][] prm = _cb.bkModeParams[mi];
                        // If the centre cell has no radius the whole mode is skipped for the zone,
                        // even if other cells have one.
                        float radMax = prm[0][centre];
                        if (radMax <= 0f) continue;
                        float radMin = prm[2][centre];
                        if (radMin < 0f) radMin = 0f;
                        // radMin is forced into [0, radMax]; radMin 9 with radMax 6 becomes 6,
                        // giving fixed-size blobs.
                        if (radMin > radMax) radMin = radMax;
                        // Zero or negative stretches and taper exponent fall back to 1, meaning no
                        // stretch or a linear taper.
                        float stretchN = prm[3][centre]; if (stretchN <= 0f) stretchN = 1f;
                        float taper = Mathf.Clamp01(prm[4][centre]);
                        // Exponents below 1 become 2, the plain ellipsoid; values of 1 or more are
                        // used as given in the p-norm of the stamp.
                        float shapeExp = prm[5][centre]; if (shapeExp < 1f) shapeExp = 2f;
                        float stretchU = prm[11][centre]; if (stretchU <= 0f) stretchU = 1f;
                        float stretchV = prm[12][centre]; if (stretchV <= 0f) stretchV = 1f;
                        float taperExp = prm[13][centre]; if (taperExp <= 0f) taperExp = 1f;
                        float density = prm[6][centre];
                        // 0 disables banding, 1 bands by height and 2 by surface azimuth; any
                        // other value also disables it.
                        int bandMode = Mathf.RoundToInt(prm[7][centre]);
                        // The floor keeps the band division finite for zero or negative periods.
                        float bandPeriod = Mathf.Max(prm[8][centre], 0.001f);
                        // The band test compares a distance to the nearest band centre, which is
                        // at most 0.5, so 0.5 keeps every seed.
                        float bandWidth = Mathf.Clamp(prm[9][centre], 0f, 0.5f);
                        float bandPhase = prm[10][centre];
                        float slopeMin = prm[14][centre], slopeMax = prm[15][centre];
                        float heightMin = prm[16][centre], heightMax = prm[17][centre];
                        float maskFreq = prm[18][centre], maskThreshold = prm[19][centre];
                        float aspectMin = prm[20][centre], aspectMax = prm[21][centre];
                        float ridgeCurvMin = prm[22][centre], ridgeCurvMax = prm[23][centre];
                        // Switches the stamp from a union that adds solid to a subtraction that
                        // cuts air.
                        bool carve = prm[24][centre] > 0.5f;
                        float smoothK = Mathf.Max(0f, prm[25][centre]);
                        int steps = Mathf.Max(0, Mathf.RoundToInt(prm[26][centre]));
                        float stepLen = prm[27][centre];
                        float wander = prm[28][centre];
                        float downhillBias = Mathf.Clamp01(prm[29][centre]);
                        float normalBias = Mathf.Clamp01(prm[74][centre]);
                        float descent = prm[75][centre];
                        float initialRise = prm[76][centre];
                        // A worm's radius at its end is at least 5% of its starting radius.
                        float endTaper = Mathf.Clamp(prm[77][centre], 0.05f, 1f);
                        float canalWobble = prm[78][centre];
                        float ridgeRatio = prm[30][centre];
                        float branchProb = prm[31][centre];
                        float branchAngle = prm[32][centre];
                        int maxBranchDepth = Mathf.Max(0, Mathf.RoundToInt(prm[33][centre]));
                        float flow = prm[34][centre], flowFreq = prm[35][centre];
                        float hub = prm[36][centre], hubSpacing = prm[37][centre];
                        float avoidSurface = prm[38][centre];
                        float sink = Mathf.Clamp01(prm[39][centre]);
                        // Surface seeding needs the generator because seeds are placed with
                        // ComposedSurfaceSample.
                        bool surfaceSeeds = prm[40][centre] > 0.5f && wg != null;
                        bool horizontal = prm[45][centre] > 0.5f;
                        float forestMin = prm[46][centre], forestMax = prm[47][centre];
                        float normalOffset = prm[48][centre];
                        float altFadeMin = prm[49][centre], altFadeRange = prm[50][centre], altFadeBase = prm[51][centre];
                        bool flipTaper = prm[52][centre] > 0.5f;
                        bool boxShape = prm[53][centre] > 0.5f;
                        float oceanReach = prm[54][centre];
                        float canals = prm[55][centre];
                        float atriumRadius = prm[56][centre];
                        float atriumLift = prm[57][centre];
                        float networkSpan = prm[58][centre];
                        float atriumJitter = prm[59][centre];
                        float shaftRadius = prm[60][centre];
                        float shaftStep = prm[61][centre];
                        float atriumDepth = prm[62][centre];
                        float atriumMinHeight = prm[63][centre];
                        float subChambers = prm[64][centre];
                        float squareChance = prm[65][centre];
                        float squareExp = prm[66][centre];
                        bool plateau = prm[67][centre] > 0.5f;
                        // Plateau radius, exponent and rise are floored so the radial power and
                        // division in the stamp stay finite.
                        float plateauRadius = Mathf.Max(0.5f, prm[68][centre]);
                        float plateauExp = Mathf.Max(0.25f, prm[69][centre]);
                        float plateauBase = prm[70][centre];
                        float plateauRise = Mathf.Max(1f, prm[71][centre]);
                        float plateauNoise = prm[72][centre];
                        float plateauNoiseFreq = prm[73][centre];
                        float sinkSpread = prm[41][centre];
                        float biomeMask = prm[42][centre];
                        float exposure = prm[43][centre];
                        float valleyRatio = prm[44][centre];

                        // Largest radii over every biome that sets this mode.
                        float peakRadMax = radMax;
                        float peakRadMin = radMin;
                        // Biome entries with fewer than three values are skipped; these peaks
                        // replace per-cell radii for biome-masked seeds and size the
                        // corridor-network canals.
                        foreach (var kv in _biomeParams)
                        {
                            float[][] bpv = kv.Value;
                            if (bpv != null && mi < bpv.Length && bpv[mi] != null && bpv[mi].Length > 2)
                            {
                                if (bpv[mi][0] > peakRadMax) peakRadMax = bpv[mi][0];
                                if (bpv[mi][2] > peakRadMin) peakRadMin = bpv[mi][2];
                            }
                        }

                        float seedDensity = prm[1][centre];
                        // Spacing is the seed lattice pitch in world units: density 0.05 gives 20,
                        // and a density at or below 0.0001 also falls back to 20.
                        float spacing = seedDensity > 0.0001f ? 1f / seedDensity : 20f;
                        // Example: radMax 6 with stretches 2.5, 1 and 1 gives reach 15; stretches
                        // below 1 never shrink it under radMax.
                        float reach = radMax * Mathf.Max(1f, Mathf.Max(stretchN, Mathf.Max(stretchU, stretchV)));
                        if (plateau) reach = Mathf.Max(reach, plateauRadius);
                        // For a hard union that neither carves nor smooths, seed cells are pushed
                        // at least two reaches apart: reach 15 raises spacing 20 to 30.
                        if (!carve && smoothK <= 0f) spacing = Mathf.Max(spacing, 2f * reach);
                        // Adds the farthest a worm can walk: steps 10 with stepLen -3 adds 30,
                        // giving 45 for reach 15.
                        float maxReach = reach + steps * Mathf.Abs(stepLen);
                        // Padded zone origin in voxels; the sampling helpers below map world
                        // positions back through it.
                        float ox0 = ox - overlap;
                        float oz0 = oz - overlap;

                        // Trilinear sample of the composed field at a world position (clamped into the field).
                        float SampleD(float sx, float sy, float sz)
                        {
                            // Clamping to cw4 - 1.001 (and ch - 1.001) keeps ix + 1 and iy + 1
                            // inside the field, so queries outside the zone return edge values
                            // instead of failing.
                            float fxs = Mathf.Clamp((sx / s - ox0) / cvXZ, 0f, cw4 - 1.001f);
                            float fzs = Mathf.Clamp((sz / s - oz0) / cvXZ, 0f, cw4 - 1.001f);
                            float fys = Mathf.Clamp((sy - extLoS) / yStep, 0f, ch - 1.001f);
                            int ix = (int)fxs, iz = (int)fzs, iy = (int)fys;
                            float tx = fxs - ix, tz = fzs - iz, ty = fys - iy;
                            // Interpolates first along Y at the four XZ corners, then along Z,
                            // then along X.
                            float c00 = V(ix, iz, iy) + (V(ix, iz, iy + 1) - V(ix, iz, iy)) * ty;
                            float c01 = V(ix, iz + 1, iy) + (V(ix, iz + 1, iy + 1) - V(ix, iz + 1, iy)) * ty;
                            float c10 = V(ix + 1, iz, iy) + (V(ix + 1, iz, iy + 1) - V(ix + 1, iz, iy)) * ty;
                            float c11 = V(ix + 1, iz + 1, iy) + (V(ix + 1, iz + 1, iy + 1) - V(ix + 1, iz + 1, iy)) * ty;
                            float c0 = c00 + (c01 - c00) * tz;
                            float c1 = c10 + (c11 - c10) * tz;
                            return c0 + (c1 - c0) * tx;
                        }
                        // Same mapping as SampleD but unclamped; it tells whether a point lies
                        // inside the interpolable box, so a gradient stencil does not read clamped
                        // values.
                        bool InField(float qx, float qy, float qz)
                        {
                            float fxs = (qx / s - ox0) / cvXZ;
                            float fzs = (qz / s - oz0) / cvXZ;
                            float fys = (qy - extLoS) / yStep;
                            return fxs >= 0f && fxs <= cw4 - 1.001f && fzs >= 0f && fzs <= cw4 - 1.001f && fys >= 0f && fys <= ch - 1.001f;
                        }

                        // The XZ box spans bw voxels from the padded origin; the Y box runs from
                        // the lowest to the highest compose sample.
                        float fieldMinX = ox0 * s, fieldMaxX = (ox0 + bw) * s;
                        float fieldMinZ = oz0 * s, fieldMaxZ = (oz0 + bw) * s;
                        float fieldMinY = extLoS, fieldMaxY = extLoS + (ch - 1) * yStep;
                        // Seed cells are taken this many lattice steps beyond the field so seeds
                        // outside can still reach in: maxReach 45 with spacing 30 gives ceil(1.5)
                        // + 1 = 3.
                        int pad = Mathf.CeilToInt(maxReach / spacing) + 1;
                        // The lattice is anchored at world zero and seeds are hashed from lattice
                        // indices only, so zones with the same spacing produce the same seed for
                        // the same lattice cell.
                        int gx0 = Mathf.FloorToInt(fieldMinX / spacing) - pad, gx1 = Mathf.FloorToInt(fieldMaxX / spacing) + pad;
                        int gz0 = Mathf.FloorToInt(fieldMinZ / spacing) - pad, gz1 = Mathf.FloorToInt(fieldMaxZ / spacing) + pad;
                        int gy0 = Mathf.FloorToInt(fieldMinY / spacing) - pad, gy1 = Mathf.FloorToInt(fieldMaxY / spacing) + pad;

                        // These five lists are parallel: entry i of each describes one blob, so
                        // every add below pushes to all five in the same order.
                        var centers = new List<Vector3>(256);
                        var radii = new List<float>(256);
                        var axisN = new List<Vector3>(256);
                        var axisU = new List<Vector3>(256);
                        var axisV = new List<Vector3>(256);
                        var shafts = new List<(Vector3 c, float r)>();
                        var bridges = new List<(Vector3 c, float r)>();
                        // Atrium tuple: centre, base radius, Y/X/Z scale factors, yaw cosine and
                        // sine, and the super-ellipsoid exponent.
                        var atriums = new List<(Vector3 c, float r, float sy, float sx, float sz, float cos, float sin, float exp)>();
                        // Half-width, in world units, of the central differences used for normals
                        // and steering.
                        float gradStep = 1.5f;
                        // Range of the ridge curvature ratio, kept only for the log.
                        float curvMin = 9999f, curvMax = -9999f;
                        // Used as a LIFO stack, so a worm's branches are walked depth-first.
                        var branchStack = new List<(Vector3 pos, Vector3 dir, int steps, int depth, int id)>(64);
                        int branchCount = 0;
                        float maxExtent = 0f;

                        // Drawing is off while a parallel bake runs; with a mode filter set, only
                        // the named mode draws.
                        bool viz = _debugViz && !_parallelBakeActive && (string.IsNullOrEmpty(_vizMode) || mode.Name == _vizMode);
                        if (viz)
                        {
                            if (firstViz) DebugViz.BeginZone(ox, oz);
                            else DebugViz.SetZone(ox, oz);
                            firstViz = false;
                        }
                        // Drawing is limited to the zone without its overlap on either side.
                        int inner = bw - 2 * overlap;
                        float vizMinX = ox * s, vizMaxX = (ox + inner) * s, vizMinZ = oz * s, vizMaxZ = (oz + inner) * s;
                        Color colSeed = new Color(0.7f, 0.2f, 1f), colPath = new Color(1f, 0.15f, 0.1f), colPoint = new Color(0.45f, 0.45f, 0.45f);
                        bool InViz(float qx, float qz) => viz && qx >= vizMinX && qx < vizMaxX && qz >= vizMinZ && qz < vizMaxZ;

                        // ── Seeds: one jittered point per grid cell, projected onto the surface ──
                        for (int gx = gx0; gx <= gx1; gx++)
                        for (int gz = gz0; gz <= gz1; gz++)
                        for (int gy = gy0; gy <= gy1; gy++)
                        {
                            // Surface seeds use layer 0, so their XZ jitter is the same for every
                            // gy; only the gy0 pass keeps them.
                            int layer = surfaceSeeds ? 0 : gy;
                            // Each seed lies inside its lattice cell: Hash is in [0,1), so seedX
                            // is in [gx, gx + 1) * spacing.
                            float seedX = (gx + Hash(gx, gz, layer)) * spacing;
                            float seedZ = (gz + Hash(gz + 7, gx - 3, layer)) * spacing;
                            float seedY = (gy + Hash(gy + 13, gx + 5, gz - 2)) * spacing;
                            float nx, ny, nz;
                            Vector3 p;
                            if (surfaceSeeds)
                            {
                                if (gy != gy0) continue;
                                // Central differences of the composed surface give the slope;
                                // ground rising 1 per unit in X gives the normal (-0.707, 0.707,
                                // 0), flat ground gives (0, 1, 0).
                                float h0 = ComposedSurfaceSample(seedX, seedZ, wg);
                                float dhdx = (ComposedSurfaceSample(seedX + gradStep, seedZ, wg) - ComposedSurfaceSample(seedX - gradStep, seedZ, wg)) / (2f * gradStep);
                                float dhdz = (ComposedSurfaceSample(seedX, seedZ + gradStep, wg) - ComposedSurfaceSample(seedX, seedZ - gradStep, wg)) / (2f * gradStep);
                                nx = -dhdx; ny = 1f; nz = -dhdz;
                                float len = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                                if (len < 0.0001f) continue;
                                nx /= len; ny /= len; nz /= len;
                                p = new Vector3(seedX, h0, seedZ);
                            }
                            else
                            {
                                // Both corners of the gradient stencil must lie inside the field,
                                // otherwise clamped samples would give a false normal.
                                if (!InField(seedX - gradStep, seedY - gradStep, seedZ - gradStep) || !InField(seedX + gradStep, seedY + gradStep, seedZ + gradStep)) continue;
                                float d = SampleD(seedX, seedY, seedZ);
                                // Seeds farther than one lattice step from the zero level are
                                // dropped.
                                if (Mathf.Abs(d) > spacing) continue;
                                // Differences of the signed distance point toward higher values,
                                // from solid toward air, so after normalising this is the outward
                                // normal.
                                nx = SampleD(seedX + gradStep, seedY, seedZ) - SampleD(seedX - gradStep, seedY, seedZ);
                                ny = SampleD(seedX, seedY + gradStep, seedZ) - SampleD(seedX, seedY - gradStep, seedZ);
                                nz = SampleD(seedX, seedY, seedZ + gradStep) - SampleD(seedX, seedY, seedZ - gradStep);
                                float len = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                                if (len < 0.0001f) continue;
                                nx /= len; ny /= len; nz /= len;
                                // Projects the seed onto the zero level: d = 3 with the normal
                                // straight up moves it 3 units down.
                                p = new Vector3(seedX - d * nx, seedY - d * ny, seedZ - d * nz);
                            }
                            if (InViz(p.x, p.z))
                                DebugViz.Line(new[] { p - new Vector3(0f, 1.5f, 0f), p + new Vector3(0f, 1.5f, 0f) }, colPoint, 0.3f);

                            // Exposure: >0.5 keeps only seeds with open sky above, <-0.5 only covered ones.
                            if (!surfaceSeeds && (exposure > 0.5f || exposure < -0.5f))
                            {
                                bool open = true;
                                // Probes upward from 2 above the seed in steps of 4, up to 40
                                // above or the field top; any negative (solid) sample marks the
                                // seed as covered.
                                for (float top = Mathf.Min(fieldMaxY, p.y + 40f), yy = p.y + 2f; yy <= top; yy += 4f)
                                    if (SampleD(p.x, yy, p.z) < 0f) { open = false; break; }
                                if (exposure > 0.5f && !open || exposure < -0.5f && open) continue;
                            }

                            // Nearest compose cell to the seed, found by adding 0.5 before
                            // truncating and clamping into the grid; its own radii replace the
                            // zone-wide ones.
                            int pcx = Mathf.Clamp((int)((p.x / s - ox0) / cvXZ + 0.5f), 0, cw4 - 1);
                            int pcz = Mathf.Clamp((int)((p.z / s - oz0) / cvXZ + 0.5f), 0, cw4 - 1);
                            int pcell = pcx * cw4 + pcz;
                            float rMax = prm[0][pcell];
                            if (rMax <= 0f) continue;
                            float rMin = prm[2][pcell];
                            if (rMin < 0f) rMin = 0f;
                            if (rMin > rMax) rMin = rMax;
                            if (altFadeRange > 0f)
                            {
                                // Example: altFadeMin 0.2, altFadeBase 50, altFadeRange 100 and y
                                // 100 give 0.2 + 0.8 × 0.5 = 0.6, scaling both radii; at y 150 or
                                // above the factor is 1 and the radii are unchanged.
                                float fade = altFadeMin + (1f - altFadeMin) * Mathf.Clamp01((p.y - altFadeBase) / altFadeRange);
                                if (fade < 1f)
                                {
                                    rMax *= fade;
                                    rMin *= fade;
                                    if (rMax <= 0f) continue;
                                }
                            }
                            // Only seeds over a biome that enables this mode survive, and they
                            // then use the biome-wide peak radii, which overrides any altitude
                            // fade.
                            if (biomeMask > 0f && wg != null)
                            {
                                var biome = wg.GetBiome(p.x, p.z, 0.02f, false);
                                if (!(_biomeParams.TryGetValue(biome, out var bp) && mi < bp.Length && bp[mi] != null && bp[mi].Length != 0 && bp[mi][0] > 0f)) continue;
                                rMax = peakRadMax;
                                rMin = peakRadMin;
                            }

                            // Local frame: normal, tangent (downhill in the surface plane) and bitangent.
                            Vector3 normal = new Vector3(nx, ny, nz);
                            // Starts from the normal's horizontal part; when that is near zero, as
                            // on flat ground, the X axis is used instead.
                            Vector3 tangent = new Vector3(nx, 0f, nz);
                            if (tangent.sqrMagnitude < 1e-06f) tangent = new Vector3(1f, 0f, 0f);
                            // Removes the normal component. Normal (0.6, 0.8, 0) gives (0.6, 0, 0)
                            // minus 0.36 × normal = (0.384, -0.288, 0), pointing toward +X and
                            // down.
                            float proj = tangent.x * nx + tangent.y * ny + tangent.z * nz;
                            tangent = new Vector3(tangent.x - proj * nx, tangent.y - proj * ny, tangent.z - proj * nz);
                            float tlen = tangent.magnitude;
                            // A horizontal normal makes the start vector equal the normal and the
                            // projection leaves nothing, so the X axis is projected instead.
                            if (tlen < 1e-05f)
                            {
                                Vector3 alt = new Vector3(1f, 0f, 0f);
                                float altProj = alt.x * nx + alt.y * ny + alt.z * nz;
                                tangent = new Vector3(alt.x - altProj * nx, alt.y - altProj * ny, alt.z - altProj * nz);
                                tlen = tangent.magnitude;
                            }
                            tangent /= tlen;
                            // Completes a right-handed frame of normal, tangent and bitangent.
                            Vector3 bitangent = Vector3.Cross(normal, tangent);

                            // Ridge filter: keep convex seeds and align the frame with the principal curvature.
                            if (ridgeRatio > 0f)
                            {
                                // Second differences over 8 units in the tangent plane form a 2×2
                                // Hessian of the distance field; they are not divided by 64, so
                                // the 0.3 threshold is in raw distance units.
                                float d0 = SampleD(p.x, p.y, p.z);
                                Vector3 a = tangent * 8f, b = bitangent * 8f;
                                float haa = SampleD(p.x + a.x, p.y + a.y, p.z + a.z) + SampleD(p.x - a.x, p.y - a.y, p.z - a.z) - 2f * d0;
                                float hbb = SampleD(p.x + b.x, p.y + b.y, p.z + b.z) + SampleD(p.x - b.x, p.y - b.y, p.z - b.z) - 2f * d0;
                                float hab = (SampleD(p.x + a.x + b.x, p.y + a.y + b.y, p.z + a.z + b.z) + SampleD(p.x - a.x - b.x, p.y - a.y - b.y, p.z - a.z - b.z)
                                           - SampleD(p.x + a.x - b.x, p.y + a.y - b.y, p.z + a.z - b.z) - SampleD(p.x - a.x + b.x, p.y - a.y + b.y, p.z - a.z + b.z)) * 0.25f;
                                // k1 ≥ k2 are the Hessian's eigenvalues from trace/2 ± disc.
                                // Example haa 1, hbb 0.2, hab 0: disc 0.4, k1 1, k2 0.2, ratio 5,
                                // so any ridgeRatio up to 5 keeps the seed.
                                float trace = haa + hbb;
                                float disc = Mathf.Sqrt(Mathf.Max(0f, (haa - hbb) * (haa - hbb) * 0.25f + hab * hab));
                                float k1 = trace * 0.5f + disc, k2 = trace * 0.5f - disc;
                                // |k2| is floored at 0.05 so a flat second direction does not
                                // divide by near zero.
                                float ratio = k1 / Mathf.Max(Mathf.Abs(k2), 0.05f);
                                if (ratio < curvMin) curvMin = ratio;
                                if (ratio > curvMax) curvMax = ratio;
                                if (!(k1 > 0.3f) || !(k1 >= ridgeRatio * Mathf.Abs(k2))) continue;
                                // ang is the direction of k1 in the tangent plane; the frame is
                                // turned so tangent runs along e2 (weaker curvature) and bitangent
                                // across it along e1.
                                float ang = 0.5f * Mathf.Atan2(2f * hab, haa - hbb);
                                float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
                                Vector3 e1 = ca * tangent + sa * bitangent;
                                Vector3 e2 = -sa * tangent + ca * bitangent;
                                tangent = e2.normalized;
                                bitangent = e1.normalized;
                            }
                            // Valley filter: keep concave seeds.
                            if (valleyRatio > 0f)
                            {
                                float d0 = SampleD(p.x, p.y, p.z);
                                Vector3 a = tangent * 8f, b = bitangent * 8f;
                                float haa = SampleD(p.x + a.x, p.y + a.y, p.z + a.z) + SampleD(p.x - a.x, p.y - a.y, p.z - a.z) - 2f * d0;
                                float hbb = SampleD(p.x + b.x, p.y + b.y, p.z + b.z) + SampleD(p.x - b.x, p.y - b.y, p.z - b.z) - 2f * d0;
                                float hab = (SampleD(p.x + a.x + b.x, p.y + a.y + b.y, p.z + a.z + b.z) + SampleD(p.x - a.x - b.x, p.y - a.y - b.y, p.z - a.z - b.z)
                                           - SampleD(p.x + a.x - b.x, p.y + a.y - b.y, p.z + a.z - b.z) - SampleD(p.x - a.x + b.x, p.y - a.y + b.y, p.z - a.z + b.z)) * 0.25f;
                                float trace = haa + hbb;
                                float disc = Mathf.Sqrt(Mathf.Max(0f, (haa - hbb) * (haa - hbb) * 0.25f + hab * hab));
                                float k1 = trace * 0.5f + disc, k2 = trace * 0.5f - disc;
                                // A valley needs the most negative curvature k2 below -0.3 and
                                // dominant by valleyRatio; unlike the ridge filter, tangent then
                                // follows e1 and bitangent e2. With both filters on, this one
                                // works in the frame the ridge filter already turned.
                                if (!(k2 < -0.3f) || !(-k2 >= valleyRatio * Mathf.Abs(k1))) continue;
                                float ang = 0.5f * Mathf.Atan2(2f * hab, haa - hbb);
                                float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
                                Vector3 e1 = ca * tangent + sa * bitangent;
                                Vector3 e2 = -sa * tangent + ca * bitangent;
                                tangent = e1.normalized;
                                bitangent = e2.normalized;
                            }

                            // Thinning uses its own hash salt, so it is independent of the jitter;
                            // density 1 or more keeps every seed.
                            if (density < 1f && Hash(gx + 401, gz + 211, layer + 307) > density) continue;
                            if (slopeMin > 0f || slopeMax < 180f)
                            {
                                // Slope in degrees from the normal's Y: flat is 0, a vertical wall
                                // 90, an overhang above 90; the defaults 0..180 skip the test.
                                float slope = Mathf.Acos(Mathf.Clamp(ny, -1f, 1f)) * 57.29578f;
                                if (slope < slopeMin || slope > slopeMax) continue;
                            }
                            // Unlike the other filters this one has no gate: every seed must lie
                            // in [heightMin, heightMax].
                            if (p.y < heightMin || p.y > heightMax) continue;

                            Vector3 inland = Vector3.zero;
                            float oceanDist = 0f;
                            if (oceanReach > 0f)
                            {
                                // NearestOcean supplies the inland direction and the distance to
                                // the ocean; seeds with no ocean within oceanReach, or without a
                                // generator, are dropped.
                                if (wg == null || !NearestOcean(wg, p.x, p.z, oceanReach, out inland, out oceanDist)) continue;
                                // `_canalDiag` is not reset here, so at most 40 such lines are
                                // logged in total.
                                if (_canalDiag < 40)
                                {
                                    _canalDiag++;
                                    Log.LogInfo(string.Format("[PT-canal] seed ({0:F0},{1:F0}) y={2:F0} oceanD={3:F0} inland=({4:F2},{5:F2})", p.x, p.z, p.y, oceanDist, inland.x, inland.z));
                                }
                            }
                            // ±9000 serves as "no limit" for the forest range and the
                            // ridge-curvature range.
                            if (forestMin > -9000f || forestMax < 9000f)
                            {
                                float forest = WorldGenerator.GetForestFactor(new Vector3(p.x, 0f, p.z));
                                if (forest < forestMin || forest > forestMax) continue;
                            }
                            if (maskFreq > 0f && _noisePool[15].GetNoise(p.x * maskFreq, p.z * maskFreq, 0f) < maskThreshold) continue;
                            if (aspectMin > 0f || aspectMax < 360f)
                            {
                                // Aspect is the normal's horizontal direction measured from +X
                                // toward +Z, mapped into [0, 360).
                                float aspect = Mathf.Atan2(nz, nx) * 57.29578f;
                                if (aspect < 0f) aspect += 360f;
                                if (aspect < aspectMin || aspect > aspectMax) continue;
                            }
                            // Raw second difference across the bitangent over 8 units, with no
                            // scaling, compared directly against the range.
                            if (ridgeCurvMin > -9000f || ridgeCurvMax < 9000f)
                            {
                                float dc = SampleD(p.x, p.y, p.z);
                                float curv = SampleD(p.x + 8f * bitangent.x, p.y + 8f * bitangent.y, p.z + 8f * bitangent.z)
                                           + SampleD(p.x - 8f * bitangent.x, p.y - 8f * bitangent.y, p.z - 8f * bitangent.z) - 2f * dc;
                                if (curv < ridgeCurvMin || curv > ridgeCurvMax) continue;
                            }
                            if (bandMode == 1)
                            {
                                // Example: bandPeriod 20, phase 0: y 41 gives 2.05, fraction 0.05,
                                // kept with bandWidth 0.1; y 50 gives fraction 0.5 and is dropped.
                                float band = p.y / bandPeriod + bandPhase;
                                band -= Mathf.Floor(band);
                                if (Mathf.Min(band, 1f - band) > bandWidth) continue;
                            }
                            else if (bandMode == 2)
                            {
                                // The same band test on the normal's azimuth; bandPeriod 90 makes
                                // four bands around the compass.
                                float azimuth = Mathf.Atan2(nz, nx) * 57.29578f;
                                if (azimuth < 0f) azimuth += 360f;
                                float band = azimuth / bandPeriod + bandPhase;
                                band -= Mathf.Floor(band);
                                if (Mathf.Min(band, 1f - band) > bandWidth) continue;
                            }
                            // With the corridor graph on, canals are laid along the network below instead of from seeds.
                            if (_corridorGraph && canals > 0.5f) continue;

                            // Example: rMin 2, rMax 6 and hash 0.25 give 3; with rMin 0 every seed
                            // uses rMax.
                            float rad = rMin > 0f ? rMin + (rMax - rMin) * Hash(gx * 2 + 1, gz * 2 + 1, layer * 2 + 1) : rMax;
                            // Moves the blob along the normal by a fraction of its radius: 0.5
                            // with radius 4 shifts it 2 units outward, negative values push it
                            // inward.
                            if (normalOffset != 0f) p += normal * (normalOffset * rad);
                            // The seed blob itself is added before any canal or worm grows from
                            // it.
                            centers.Add(p);
                            axisN.Add(normal);
                            axisU.Add(tangent);
                            axisV.Add(bitangent);
                            radii.Add(rad);
                            bool seedViz = InViz(p.x, p.z);
                            if (seedViz) DebugViz.Line(new[] { p - normal * 2f, p + normal * 6f }, colSeed, 0.7f);

                            // Canal: follow the route inland from the ocean, stamping a blob every step.
                            if (canals > 0.5f && oceanReach > 0f && inland.sqrMagnitude > 1e-06f && wg != null && _locationsCached)
                            {
                                // Route length is capped at steps × |stepLen|; routes with fewer
                                // than two points stamp nothing.
                                var route = GetCanalRoute(p, inland, steps * Mathf.Abs(stepLen));
                                if (route != null && route.Count >= 2)
                                {
                                    // Per-seed radius factor in [0.5, 1); the worm below uses the
                                    // same hash inputs, so both agree for a given seed.
                                    float routeScale = 0.5f + 0.5f * Hash(gx * 7 + 3, gz * 7 + 9, layer * 7 + 1);
                                    float segLen = Mathf.Max(1f, Mathf.Abs(stepLen));
                                    List<Vector3> routeViz = seedViz ? new List<Vector3> { route[0] } : null;
                                    for (int ri = 1; ri < route.Count; ri++)
                                    {
                                        Vector3 a0 = route[ri - 1], a1 = route[ri];
                                        // Example: a leg of length 10 with segLen 3 gives
                                        // round(3.33) = 3 stamps at 1/3, 2/3 and the end; k starts
                                        // at 1, so a leg's start point is not stamped again and
                                        // the route's first point is not stamped here.
                                        int n = Mathf.Max(1, Mathf.RoundToInt(Vector3.Distance(a0, a1) / segLen));
                                        Vector3 fwd = a1 - a0;
                                        fwd.y = 0f;
                                        if (fwd.sqrMagnitude < 1e-06f) fwd = new Vector3(1f, 0f, 0f);
                                        fwd = fwd.normalized;
                                        // Because fwd is horizontal, upv reduces to world up; the
                                        // cross-product fallback covers a degenerate forward.
                                        Vector3 upv = Vector3.up - Vector3.Dot(Vector3.up, fwd) * fwd;
                                        if (upv.sqrMagnitude < 1e-05f) upv = Vector3.Cross(fwd, Vector3.right);
                                        upv = upv.normalized;
                                        Vector3 side = Vector3.Cross(upv, fwd).normalized;
                                        for (int k = 1; k <= n; k++)
                                        {
                                            Vector3 q = Vector3.Lerp(a0, a1, (float)k / n);
                                            routeViz?.Add(q);
                                            float ext = (q - p).magnitude;
                                            if (ext > maxExtent) maxExtent = ext;
                                            // Noise slot 11 mapped to [0,1] picks a radius between
                                            // rMin and rMax at each stamp.
                                            float noiseV = 0.5f + 0.5f * _noisePool[11].GetNoise(q.x * 0.07f, q.y * 0.07f, q.z * 0.07f);
                                            float qr = (rMin + (rMax - rMin) * Mathf.Clamp01(noiseV)) * routeScale;
                                            centers.Add(q + upv * (normalOffset * qr));
                                            axisN.Add(upv);
                                            axisU.Add(fwd);
                                            axisV.Add(side);
                                            radii.Add(qr);
                                        }
                                    }
                                    if (routeViz != null && routeViz.Count >= 2) DebugViz.Line(routeViz, colPath, 0.8f);
                                }
                            }

                            // Worm: walk `steps` steps from the seed, possibly branching.
                            if (canals <= 0.5f && steps > 0 && stepLen != 0f)
                            {
                                Vector3 dir;
                                if (surfaceSeeds)
                                {
                                    // Surface seeds head straight out of the ground when
                                    // normalBias is positive, otherwise straight into it.
                                    dir = (normalBias > 0f ? normal : -normal).normalized;
                                }
                                else
                                {
                                    // Random direction with its Y part scaled by 0.35, so worms
                                    // start mostly level.
                                    dir = new Vector3(Hash(gx + 71, gz + 131, gy + 191) * 2f - 1f, (Hash(gx + 211, gz + 17, gy + 99) * 2f - 1f) * 0.35f, Hash(gx + 37, gz + 223, gy + 53) * 2f - 1f);
                                    if (dir.sqrMagnitude < 1e-06f) dir = new Vector3(1f, 0f, 0f);
                                    dir = dir.normalized;
                                    if (downhillBias > 0f)
                                    {
                                        // Horizontal part of the inward normal; when it vanishes
                                        // the target becomes a hashed level heading (horizontal)
                                        // or straight into the ground.
                                        Vector3 down = new Vector3(-normal.x, 0f, -normal.z);
                                        Vector3 target;
                                        if (down.sqrMagnitude > 0.0001f) target = down.normalized;
                                        else if (horizontal)
                                        {
                                            float ang = Hash(gx + 53, gz + 91, layer + 17) * 6.2831855f;
                                            target = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                                        }
                                        else target = -normal;
                                        // downhillBias is clamped to [0,1]; 1 replaces the random
                                        // direction with the target.
                                        dir = Vector3.Lerp(dir, target, downhillBias);
                                        if (dir.sqrMagnitude < 1e-06f) dir = target;
                                        dir = dir.normalized;
                                    }
                                    if (normalBias > 0f)
                                    {
                                        // Runs after the previous pull and moves toward the
                                        // outward normal, so it can undo part of that pull.
                                        dir = Vector3.Lerp(dir, normal, normalBias);
                                        if (dir.sqrMagnitude < 1e-06f) dir = normal;
                                        dir = dir.normalized;
                                    }
                                }
                                if (horizontal)
                                {
                                    // Level worms lose their Y part, with a hashed yaw when
                                    // nothing is left.
                                    dir.y = 0f;
                                    if (dir.sqrMagnitude < 1e-06f)
                                    {
                                        float ang = Hash(gx + 59, gz + 83, layer + 23) * 6.2831855f;
                                        dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                                    }
                                    dir = dir.normalized;
                                }
                                // An ocean-linked seed overrides every choice above and walks
                                // straight inland.
                                if (oceanReach > 0f && inland.sqrMagnitude > 1e-06f) dir = inland;

                                float radScale = 0.5f + 0.5f * Hash(gx * 7 + 3, gz * 7 + 9, layer * 7 + 1);
                                // Per-seed sink target in [0.1, 1.9) × sinkSpread; sink later
                                // blends the heading's Y toward minus this value.
                                float sinkTarget = sinkSpread * (0.1f + 1.8f * Hash(gx * 13 + 2, gz * 13 + 8, layer * 13 + 4));
                                branchStack.Clear();
                                Vector3 start = p;
                                if (oceanReach > 0f && inland.sqrMagnitude > 1e-06f)
                                    start = new Vector3(p.x - inland.x * (oceanDist + 24f), RiverWaterLevel, p.z - inland.z * (oceanDist + 24f));
                                branchStack.Add((start, dir, steps, 0, 0));
                                // The cap is shared by all branches of a seed: steps 10 allow at
                                // most 40 stamps however many branches split off.
                                int branchId = 0, segments = 0, maxSegments = steps * 4;
                                while (branchStack.Count > 0 && segments < maxSegments)
                                {
                                    var br = branchStack[branchStack.Count - 1];
                                    branchStack.RemoveAt(branchStack.Count - 1);
                                    Vector3 pos = br.pos, heading = br.dir;
                                    int brSteps = br.steps, depth = br.depth, id = br.id;
                                    // Only the root branch gets the initial rise; branches start
                                    // with none.
                                    float rise = depth == 0 ? initialRise : 0f;
                                    List<Vector3> pathViz = seedViz ? new List<Vector3> { pos } : null;
                                    for (int st = 1; st <= brSteps && segments < maxSegments; st++)
                                    {
                                        // Jitter is keyed by seed, branch id and step, so each
                                        // branch wanders differently but reproducibly; the heading
                                        // is normalised later.
                                        if (wander > 0f)
                                            heading += wander * new Vector3(
                                                Hash(gx + id * 701 + st * 13 + 1, gz + id * 307 + st * 7 + 3, layer + id * 509 + st * 5 + 9) * 2f - 1f,
                                                (Hash(gx + id * 701 + st * 17 + 5, gz + id * 307 + st * 11 + 2, layer + id * 509 + st * 3 + 8) * 2f - 1f) * 0.35f,
                                                Hash(gx + id * 701 + st * 19 + 7, gz + id * 307 + st * 23 + 4, layer + id * 509 + st * 29 + 6) * 2f - 1f);
                                        if (!surfaceSeeds)
                                        {
                                            if (flow > 0f)
                                            {
                                                // Three noise slots with offset inputs give
                                                // independent components of a 3D flow direction.
                                                float fx = pos.x * flowFreq, fy = pos.y * flowFreq, fz = pos.z * flowFreq;
                                                Vector3 fl = new Vector3(_noisePool[8].GetNoise(fx, fy, fz), _noisePool[9].GetNoise(fx + 13.1f, fy + 7.7f, fz + 3.3f), _noisePool[10].GetNoise(fx - 5.5f, fy - 9.9f, fz + 11.1f));
                                                if (fl.sqrMagnitude > 1e-06f) heading += flow * fl.normalized;
                                            }
                                            if (hub > 0f && hubSpacing > 1f)
                                            {
                                                // Hubs sit one per hubSpacing-sized XZ cell at its
                                                // centre, jittered by up to ±20% of the spacing:
                                                // spacing 100 and pos.x 250 give cell 2 and a hub X
                                                // of 250 ± 20.
                                                int hubCx = Mathf.FloorToInt(pos.x / hubSpacing);
                                                int hubCz = Mathf.FloorToInt(pos.z / hubSpacing);
                                                float jx = (Hash(hubCx * 131 + 5, hubCz * 197 + 9, 7) - 0.5f) * hubSpacing * 0.4f;
                                                float jz = (Hash(hubCx * 233 + 3, hubCz * 97 + 11, 13) - 0.5f) * hubSpacing * 0.4f;
                                                float hubX = (hubCx + 0.5f) * hubSpacing + jx;
                                                float hubZ = (hubCz + 0.5f) * hubSpacing + jz;
                                                Vector3 toHub = new Vector3(hubX - pos.x, 0f, hubZ - pos.z);
                                                // Within one unit of the hub the pull is skipped,
                                                // avoiding a zero direction.
                                                if (toHub.sqrMagnitude > 1f) heading = Vector3.Lerp(heading, toHub.normalized, hub);
                                            }
                                            if (avoidSurface > 0f)
                                            {
                                                // Looks one step ahead; if that point is less than
                                                // avoidSurface deep in solid, the heading swings 80%
                                                // toward the inward gradient. With avoidSurface 5, a
                                                // look-ahead value of -3 triggers it.
                                                Vector3 ahead = pos + heading * stepLen;
                                                if (SampleD(ahead.x, ahead.y, ahead.z) > -avoidSurface)
                                                {
                                                    Vector3 g = new Vector3(
                                                        SampleD(pos.x + gradStep, pos.y, pos.z) - SampleD(pos.x - gradStep, pos.y, pos.z),
                                                        SampleD(pos.x, pos.y + gradStep, pos.z) - SampleD(pos.x, pos.y - gradStep, pos.z),
                                                        SampleD(pos.x, pos.y, pos.z + gradStep) - SampleD(pos.x, pos.y, pos.z - gradStep));
                                                    if (g.sqrMagnitude > 1e-06f)
                                                    {
                                                        heading = Vector3.Lerp(heading, -g.normalized, 0.8f);
                                                        heading = heading.normalized;
                                                    }
                                                }
                                            }
                                        }
                                        Vector3 stepVec;
                                        if (descent > 0f)
                                        {
                                            // rise drops by descent each step: initialRise 0.5 and
                                            // descent 0.1 give 0.4, 0.3 and so on, so each step
                                            // moves stepLen horizontally and rise × stepLen
                                            // vertically, turning from climbing to descending.
                                            rise -= descent;
                                            Vector3 flat = new Vector3(heading.x, 0f, heading.z);
                                            if (flat.sqrMagnitude < 1e-06f) flat = new Vector3(1f, 0f, 0f);
                                            flat = flat.normalized;
                                            stepVec = (flat + Vector3.up * rise) * stepLen;
                                            heading = stepVec.sqrMagnitude > 1e-06f ? stepVec.normalized : new Vector3(0f, -1f, 0f);
                                        }
                                        else
                                        {
                                            // Without descent, sink blends the heading's Y toward
                                            // -sinkTarget; sink 1 sets it outright.
                                            if (sink > 0f) heading.y = Mathf.Lerp(heading.y, -sinkTarget, sink);
                                            if (heading.sqrMagnitude < 1e-06f) heading = new Vector3(1f, 0f, 0f);
                                            heading = heading.normalized;
                                            stepVec = heading * stepLen;
                                        }
                                        pos += stepVec;
                                        pathViz?.Add(pos);
                                        float ext = (pos - p).magnitude;
                                        if (ext > maxExtent) maxExtent = ext;
                                        float noiseV = 0.5f + 0.5f * _noisePool[11].GetNoise(pos.x * 0.07f, pos.y * 0.07f, pos.z * 0.07f);
                                        float segRad = (rMin + (rMax - rMin) * Mathf.Clamp01(noiseV)) * radScale;
                                        if (endTaper < 1f)
                                        {
                                            // Counts steps from the root's start, since a branch
                                            // inherits the remaining steps. Example: steps 10, a
                                            // branch with brSteps 6 at st 2 gives (10 - 6 + 2) /
                                            // 10 = 0.6, and endTaper 0.5 then gives a factor of
                                            // 0.7.
                                            float tt = steps > 0 ? Mathf.Clamp01((float)(steps - brSteps + st) / steps) : 0f;
                                            segRad *= Mathf.Lerp(1f, endTaper, tt);
                                        }
                                        Vector3 fwd = heading;
                                        // Up vector orthogonal to the heading; a vertical heading
                                        // falls back to a cross product with world X.
                                        Vector3 upv = Vector3.up - Vector3.Dot(Vector3.up, fwd) * fwd;
                                        if (upv.sqrMagnitude < 1e-05f) upv = Vector3.Cross(fwd, Vector3.right);
                                        upv = upv.normalized;
                                        Vector3 side = Vector3.Cross(upv, fwd).normalized;
                                        centers.Add(pos);
                                        axisN.Add(upv);
                                        axisU.Add(fwd);
                                        axisV.Add(side);
                                        radii.Add(segRad);
                                        segments++;
                                        // A branch needs depth below the limit and at least two
                                        // steps left after this one; it then splits with
                                        // probability branchProb.
                                        if (branchProb > 0f && depth < maxBranchDepth && brSteps - st > 1
                                            && Hash(gx + id * 131 + st * 53 + 11, gz + id * 197 + st * 29 + 7, layer + id * 233 + st * 61 + 3) < branchProb)
                                        {
                                            Vector3 rnd = new Vector3(
                                                Hash(gx + id * 51 + st, gz + id * 91 + st, layer + id * 71 + st) * 2f - 1f,
                                                Hash(gx + id * 53 + st, gz + id * 97 + st, layer + id * 73 + st) * 2f - 1f,
                                                Hash(gx + id * 59 + st, gz + id * 101 + st, layer + id * 79 + st) * 2f - 1f);
                                            // Axis perpendicular to the heading from a hashed
                                            // vector, or from world up when the two are parallel.
                                            Vector3 axis = Vector3.Cross(heading, rnd);
                                            if (axis.sqrMagnitude < 1e-06f) axis = Vector3.Cross(heading, Vector3.up);
                                            axis = axis.normalized;
                                            float sign = Hash(gx + id * 7 + st, gz + id * 11 + st, layer + id * 13 + st) < 0.5f ? -1f : 1f;
                                            // Quaternion.AngleAxis takes degrees, so branchAngle
                                            // is in degrees, with a hashed left or right sign.
                                            Vector3 bdir = (Quaternion.AngleAxis(sign * branchAngle, axis) * heading).normalized;
                                            // Branches never climb: an upward component is
                                            // removed, keeping the heading's level part if nothing
                                            // else is left.
                                            if (bdir.y > 0f)
                                            {
                                                bdir.y = 0f;
                                                if (bdir.sqrMagnitude < 1e-06f) bdir = new Vector3(heading.x, 0f, heading.z);
                                                bdir = bdir.normalized;
                                            }
                                            branchId++;
                                            branchCount++;
                                            // The child takes the remaining steps and is popped
                                            // only after the current branch finishes.
                                            branchStack.Add((pos, bdir, brSteps - st, depth + 1, branchId));
                                        }
                                    }
                                    if (pathViz != null && pathViz.Count >= 2) DebugViz.Line(pathViz, colPath, 0.8f);
                                }
                            }
                        }

                        // ── Corridor network: canals along the location graph, atriums at its nodes ──
                        if (canals > 0.5f && wg != null && _locationsCached && _corridorGraph)
                        {
                            // Canals and atriums are queried around the field's XZ centre within
                            // the half diagonal plus margins.
                            float midX = 0.5f * (fieldMinX + fieldMaxX);
                            float midZ = 0.5f * (fieldMinZ + fieldMaxZ);
                            float halfDiag = 0.5f * Mathf.Sqrt((fieldMaxX - fieldMinX) * (fieldMaxX - fieldMinX) + (fieldMaxZ - fieldMinZ) * (fieldMaxZ - fieldMinZ));
                            // Network parameters take the larger of this zone's value and every
                            // biome's value for this mode.
                            float peakDensity = Peak(6, density);
                            float peakSpan = Peak(58, networkSpan);
                            float peakAtrium = Peak(56, atriumRadius);
                            float peakMinHeight = Peak(63, atriumMinHeight);
                            float peakReach = Peak(26, steps) * Mathf.Abs(Peak(27, stepLen));
                            // Example: an atrium peak of 12 and `_corridorClearance` 8 give 12 +
                            // 20 = 32.
                            float clearance = (peakAtrium > 0f ? peakAtrium : 0f) + Mathf.Max(_corridorClearance, 20f);
                            int biomeBits = 0;
                            // Biome keys are treated as bit flags; each biome enabling this mode
                            // sets its bit, and canal samples over other biomes are dropped.
                            if (biomeMask > 0f)
                                foreach (var kv in _biomeParams)
                                {
                                    float[][] bpv = kv.Value;
                                    if (bpv != null && mi < bpv.Length && bpv[mi] != null && bpv[mi].Length != 0 && bpv[mi][0] > 0f)
                                        biomeBits |= (int)kv.Key;
                                }
                            var network = LocationVoronoi.GetNetwork(_corridorSteiner, _corridorClearance, peakDensity, peakSpan, clearance, peakMinHeight, RiverWaterLevel, peakReach, biomeBits);
                            if (network != null)
                            {
                                float segLen = Mathf.Max(1f, Mathf.Abs(stepLen));
                                var canalPaths = new List<Vector3[]>();
                                // Margin: half diagonal plus blob reach plus 128 units.
                                network.CanalsNear(new Vector2(midX, midZ), halfDiag + reach + 128f, canalPaths);
                                foreach (Vector3[] path in canalPaths)
                                {
                                    List<Vector3> pathViz = viz ? new List<Vector3> { path[0] } : null;
                                    for (int pi = 1; pi < path.Length; pi++)
                                    {
                                        Vector3 a0 = path[pi - 1], a1 = path[pi];
                                        int n = Mathf.Max(1, Mathf.RoundToInt(Vector3.Distance(a0, a1) / segLen));
                                        Vector3 fwd = a1 - a0;
                                        fwd.y = 0f;
                                        if (fwd.sqrMagnitude < 1e-06f) fwd = new Vector3(1f, 0f, 0f);
                                        fwd = fwd.normalized;
                                        Vector3 upv = Vector3.up - Vector3.Dot(Vector3.up, fwd) * fwd;
                                        if (upv.sqrMagnitude < 1e-05f) upv = Vector3.Cross(fwd, Vector3.right);
                                        upv = upv.normalized;
                                        Vector3 side = Vector3.Cross(upv, fwd).normalized;
                                        for (int k = 1; k <= n; k++)
                                        {
                                            Vector3 q = Vector3.Lerp(a0, a1, (float)k / n);
                                            // With no biome bits every sample is kept.
                                            if (biomeBits == 0 || (biomeBits & (int)wg.GetBiome(q.x, q.z, 0.02f, false)) != 0)
                                            {
                                                pathViz?.Add(q);
                                                float noiseV = 0.5f + 0.5f * _noisePool[11].GetNoise(q.x * 0.07f, q.y * 0.07f, q.z * 0.07f);
                                                // Canal radii use the biome-wide peaks, not per-cell
                                                // values.
                                                float qr = peakRadMin + (peakRadMax - peakRadMin) * Mathf.Clamp01(noiseV);
                                                // Sideways wobble of up to canalWobble × radius from
                                                // 2D noise slot 11.
                                                float wobble = canalWobble > 0f ? _noisePool[11].GetNoise(q.x * 0.035f + 1234.5f, q.z * 0.035f - 987.6f) : 0f;
                                                centers.Add(q + upv * (normalOffset * qr) + side * (wobble * canalWobble * qr));
                                                axisN.Add(upv);
                                                axisU.Add(fwd);
                                                axisV.Add(side);
                                                radii.Add(qr);
                                                // For canals maxExtent records the radius, not the
                                                // distance from a seed.
                                                if (qr > maxExtent) maxExtent = qr;
                                            }
                                        }
                                    }
                                    // A path is drawn only if its first point lies inside the
                                    // zone's own area.
                                    if (pathViz != null && pathViz.Count >= 2 && path[0].x >= vizMinX && path[0].x < vizMaxX && path[0].z >= vizMinZ && path[0].z < vizMaxZ)
                                        DebugViz.Line(pathViz, colPath, 0.8f);
                                }

                                // Uses this zone's atriumRadius, not the peak, to decide whether
                                // atriums are built.
                                if (atriumRadius > 0f)
                                {
                                    float searchR = atriumRadius * 1.8f;
                                    var nearAtriums = new List<LocationVoronoi.Atrium>(16);
                                    network.AtriumsNear(new Vector2(midX, midZ), halfDiag + searchR, nearAtriums);
                                    foreach (var atrium in nearAtriums)
                                    {
                                        Vector2 ap = atrium.Pos;
                                        // The hash depends only on the atrium's integer position,
                                        // so every zone derives the same shape for it. H reads hh
                                        // when called, so the mixing steps after its declaration
                                        // apply to every call.
                                        uint hh = (uint)((int)ap.x * 73856093 ^ (int)ap.y * 19349663);
                                        // Per-atrium hash in [0,1) for the given salt.
                                        float H(int salt)
                                        {
                                            uint hv = hh + (uint)salt * 2654435761u;
                                            hv = (hv ^ (hv >> 15)) * 2246822519u;
                                            // Dividing by 2^32 maps the 32-bit value into [0,1).
                                            return (hv ^ (hv >> 13)) / 4.2949673e+09f;
                                        }
                                        hh ^= hh >> 13;
                                        hh *= 2246822519u;
                                        hh ^= hh >> 16;
                                        float water = RiverWaterLevel;
                                        float ground = ComposedSurfaceSample(ap.x, ap.y, wg);
                                        float headroom = ground - water;
                                        // An atrium needs at least max(atriumMinHeight, 1) units
                                        // of ground above the water.
                                        if (headroom < Mathf.Max(atriumMinHeight, 1f)) continue;
                                        // Example: headroom 40 with atriumDepth 0 (default 0.85)
                                        // gives 34; atriumJitter 0.2 with H(1) 0.75 scales it by
                                        // 1.1 to 37.4.
                                        float depthA = headroom * Mathf.Clamp01(atriumDepth <= 0f ? 0.85f : atriumDepth);
                                        depthA *= 1f + (H(1) - 0.5f) * 2f * Mathf.Max(0f, atriumJitter);
                                        // The vertical half-size is capped by atriumRadius and
                                        // also serves as the radius.
                                        float halfH = Mathf.Min(0.5f * depthA, atriumRadius);
                                        float ar = halfH;
                                        // With atriumLift 0 the chamber's bottom sits at water
                                        // level.
                                        float ay = water + halfH + atriumLift * ar;
                                        // The X and Z scales multiply to 1: elong 1.44 gives 1.2
                                        // and 0.833, stretching the plan without changing its
                                        // area.
                                        float elong = 1f + H(11) * 0.6f;
                                        float scY = 1f;
                                        float scX = Mathf.Sqrt(elong);
                                        float scZ = 1f / Mathf.Sqrt(elong);
                                        float yaw = H(10) * 6.2831855f;
                                        float cosY = Mathf.Cos(yaw), sinY = Mathf.Sin(yaw);
                                        // A square chamber gets an exponent of at least 2.05,
                                        // flattening it toward a box.
                                        float aExp = H(13) < squareChance ? Mathf.Max(2.05f, squareExp) : 2f;
                                        atriums.Add((new Vector3(ap.x, ay, ap.y), ar, scY, scX, scZ, cosY, sinY, aExp));
                                        if (ar > maxExtent) maxExtent = ar;
                                        RecordCarvedAtrium(new Vector3(ap.x, ay, ap.y));
                                        bool atriumViz = InViz(ap.x, ap.y);
                                        if (atriumViz)
                                        {
                                            Vector3 ac = new Vector3(ap.x, ay, ap.y);
                                            Vector3 axX = new Vector3(cosY, 0f, sinY);
                                            Vector3 axZ = new Vector3(-sinY, 0f, cosY);
                                            Color green = new Color(0.1f, 0.9f, 0.2f);
                                            DebugViz.Line(new[] { ac - Vector3.up * ar * scY, ac + Vector3.up * ar * scY }, green, 0.6f);
                                            DebugViz.Line(new[] { ac - axX * ar * scX, ac + axX * ar * scX }, green, 0.6f);
                                            DebugViz.Line(new[] { ac - axZ * ar * scZ, ac + axZ * ar * scZ }, green, 0.6f);
                                        }
                                        // Up to 24 sub-chambers, each at a hashed angle,
                                        // 0.25..0.85 ar from the centre, offset -0.35..0.65 ×
                                        // depthA in Y and with radius 0.35..0.65 ar, sharing the
                                        // atrium's yaw and scales.
                                        int subCount = Mathf.Clamp(Mathf.RoundToInt(subChambers), 0, 24);
                                        for (int si = 0; si < subCount; si++)
                                        {
                                            float subAng = H(si * 4 + 2) * 6.2831855f;
                                            float subDist = (0.25f + 0.6f * H(si * 4 + 3)) * ar;
                                            float subDy = (H(si * 4 + 4) - 0.35f) * depthA;
                                            float subR = (0.35f + 0.3f * H(si * 4 + 5)) * ar;
                                            Vector3 subC = new Vector3(ap.x + subDist * Mathf.Cos(subAng), ay + subDy, ap.y + subDist * Mathf.Sin(subAng));
                                            float subExp = H(si * 4 + 6) < squareChance ? Mathf.Max(2.05f, squareExp) : 2f;
                                            atriums.Add((subC, subR, scY, scX, scZ, cosY, sinY, subExp));
                                            if (atriumViz)
                                                DebugViz.Line(new[] { subC - Vector3.up * subR * scY, subC + Vector3.up * subR * scY }, new Color(0f, 0.8f, 0.9f), 0.5f);
                                        }
                                        // Bridges are at least 4 units in radius.
                                        float linkR = Mathf.Max(peakRadMin, 4f);
                                        if (atrium.Links != null)
                                        {
                                            foreach (Vector2 link in atrium.Links)
                                            {
                                                float dx = link.x - ap.x, dz = link.y - ap.y;
                                                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                                                if (dist < 1f) continue;
                                                // Each link gets spheres roughly every 5 units along
                                                // at most 50 units toward it: a link 80 away gives
                                                // len 50, n 10 and 11 spheres at 0, 5, …, 50.
                                                float len = Mathf.Min(dist, 50f);
                                                float inv = 1f / dist;
                                                int n = Mathf.Max(1, Mathf.RoundToInt(len / 5f));
                                                // Bridges run at water level, raised by normalOffset
                                                // × radius.
                                                float linkY = RiverWaterLevel + normalOffset * linkR;
                                                for (int k = 0; k <= n; k++)
                                                {
                                                    float t = (float)k / n * len;
                                                    bridges.Add((new Vector3(ap.x + dx * inv * t, linkY, ap.y + dz * inv * t), linkR));
                                                }
                                            }
                                        }
                                        // The shaft runs from the atrium centre to 10 above the
                                        // higher of ground and water, widening from shaftRadius to
                                        // 1.4× at the surface.
                                        if (shaftRadius > 0f)
                                        {
                                            float surfaceTop = Mathf.Max(ground, water);
                                            float bottom = ay;
                                            float top = surfaceTop + 10f;
                                            if (atriumViz)
                                                DebugViz.Line(new[] { new Vector3(ap.x, ay, ap.y), new Vector3(ap.x, top, ap.y) }, new Color(0.2f, 0.45f, 1f), 0.8f);
                                            // Example: bottom 20, top 70 and shaftStep 5 give n 10
                                            // and 11 spheres; steps under 2 are raised to 2.
                                            int n = Mathf.Max(1, Mathf.RoundToInt((top - bottom) / Mathf.Max(shaftStep, 2f)));
                                            for (int k = 0; k <= n; k++)
                                            {
                                                float y = Mathf.Lerp(bottom, top, (float)k / n);
                                                float t = Mathf.Clamp01(Mathf.InverseLerp(ay, surfaceTop, y));
                                                shafts.Add((new Vector3(ap.x, y, ap.y), shaftRadius * (1f + 0.4f * t)));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Diagnostics only: the Y range of centres and the counts outside the
                        // field, logged at debug level.
                        float stampMinY = 1e+09f, stampMaxY = NoModeFloor;
                        int belowField = 0, aboveField = 0, outsideXZ = 0;
                        for (int i = 0; i < centers.Count; i++)
                        {
                            Vector3 ctr = centers[i];
                            if (ctr.y < stampMinY) stampMinY = ctr.y;
                            if (ctr.y > stampMaxY) stampMaxY = ctr.y;
                            if (ctr.y < fieldMinY) belowField++;
                            else if (ctr.y > fieldMaxY) aboveField++;
                            if (ctr.x < fieldMinX || ctr.x > fieldMaxX || ctr.z < fieldMinZ || ctr.z > fieldMaxZ) outsideXZ++;
                        }
                        Log.LogDebug(string.Format("[PT-blobs-diag] ({0},{1}) fieldY=[{2:F0},{3:F0}] stampY=[{4:F0},{5:F0}] centers={6} belowField={7} aboveField={8} outsideXZ={9}",
                            ox, oz, fieldMinY, fieldMaxY, stampMinY, stampMaxY, centers.Count, belowField, aboveField, outsideXZ));

                        // Spatial hash of the blob centres, bucket size ≥ the largest blob reach.
                        float maxRad = 0f;
                        for (int i = 0; i < radii.Count; i++) if (radii[i] > maxRad) maxRad = radii[i];
                        float stretchMax = Mathf.Max(1f, Mathf.Max(stretchN, Mathf.Max(stretchU, stretchV)));
                        // The bucket is at least the reach, the largest stretched radius and the
                        // plateau radius; lookups scan only the 27 neighbouring buckets (9 in
                        // plateau mode), so blobs farther away are not considered.
                        float bucket = Mathf.Max(Mathf.Max(reach, maxRad * stretchMax), 1f);
                        if (plateau) bucket = Mathf.Max(bucket, plateauRadius);
                        var grid = new Dictionary<long, List<int>>(centers.Count + 1);
                        for (int i = 0; i < centers.Count; i++)
                        {
                            Vector3 ctr = centers[i];
                            // In plateau mode every centre goes into Y bucket 0 and only XZ
                            // matters.
                            long key = BKey(Mathf.FloorToInt(ctr.x / bucket), plateau ? 0 : Mathf.FloorToInt(ctr.y / bucket), Mathf.FloorToInt(ctr.z / bucket));
                            if (!grid.TryGetValue(key, out var list))
                            {
                                list = new List<int>();
                                grid[key] = list;
                            }
                            list.Add(i);
                        }

                        // Stamp the blobs into the composed field.
                        int changedVoxels = 0;
                        for (int cx = 0; cx < cw4; cx++) for (int cz = 0; cz < cw4; cz++)
                        {
                            int cell = cx * cw4 + cz;
                            int off = cell * ch;
                            // Cells without a radius are left unchanged.
                            if (prm[0][cell] <= 0f) continue;
                            int gXl = Math.Min(cx * cvXZ, bw - 1);
                            int gZl = Math.Min(cz * cvXZ, bw - 1);
                            float wx = (ox0 + gXl) * s;
                            float wz = (oz0 + gZl) * s;
                            // Plateau stamping skips cells over biomes without this mode and cells
                            // whose LocationFactor is below 1.
                            if (plateau && wg != null)
                            {
                                var biome = wg.GetBiome(wx, wz, 0.02f, false);
                                if (!(_biomeParams.TryGetValue(biome, out var bp) && mi < bp.Length && bp[mi] != null && bp[mi].Length != 0 && bp[mi][0] > 0f)
                                    || LocationFactor(wx, wz, nearbyLocs) < 1f) continue;
                            }
                            for (int cy = 0; cy < ch; cy++)
                            {
                                float wy = extLoS + cy * yStep;
                                // Starts above any blob value, so a voxel with no blob nearby
                                // leaves best at 1e9.
                                float best = 1e+09f;
                                int bx = Mathf.FloorToInt(wx / bucket);
                                int by = plateau ? 0 : Mathf.FloorToInt(wy / bucket);
                                int bz = Mathf.FloorToInt(wz / bucket);
                                // In plateau mode only Y layer 0 is scanned.
                                int dyLo = plateau ? 0 : -1;
                                int dyHi = !plateau ? 1 : 0;
                                for (int dx = -1; dx <= 1; dx++)
                                for (int dy = dyLo; dy <= dyHi; dy++)
                                for (int dz = -1; dz <= 1; dz++)
                                {
                                    if (!grid.TryGetValue(BKey(bx + dx, by + dy, bz + dz), out var ids)) continue;
                                    for (int ii = 0; ii < ids.Count; ii++)
                                    {
                                        int idx = ids[ii];
                                        Vector3 ctr = centers[idx];
                                        Vector3 an = axisN[idx], au = axisU[idx], av = axisV[idx];
                                        float r = radii[idx];
                                        float px = wx - ctr.x, py = wy - ctr.y, pz = wz - ctr.z;
                                        // The offset is projected onto the blob's normal, tangent
                                        // and bitangent axes.
                                        float locN = px * an.x + py * an.y + pz * an.z;
                                        float locU = px * au.x + py * au.y + pz * au.z;
                                        float locV = px * av.x + py * av.y + pz * av.z;
                                        float radN = r * stretchN, radU = r * stretchU, radV = r * stretchV;
                                        if (plateau)
                                        {
                                            float radial = Mathf.Sqrt(locU * locU + locV * locV);
                                            // Example: plateauBase 10, plateauRise 20, plateauExp
                                            // 2, plateauRadius 50 and radial 25 give a height of
                                            // 10 + 20 × 0.25 = 15 (plus noise), so d = 15 - wy.
                                            float d = plateauBase
                                                + (plateauNoise != 0f ? plateauNoise * _noisePool[11].GetNoise(wx * plateauNoiseFreq, 0f, wz * plateauNoiseFreq) : 0f)
                                                + plateauRise * Mathf.Pow(radial / plateauRadius, plateauExp) - wy;
                                            if (d < best) best = d;
                                        }
                                        else
                                        {
                                            // The taper acts on the positive-normal side, or the
                                            // negative side with flipTaper: taper 0.5 at half the
                                            // normal radius with exponent 1 gives squeeze 0.75,
                                            // shrinking the cross-section to 75%.
                                            float along = flipTaper ? -locN : locN;
                                            float tpos = along > 0f ? along / radN : 0f;
                                            if (tpos > 1f) tpos = 1f;
                                            float squeeze = 1f - taper * (taperExp == 1f ? tpos : Mathf.Pow(tpos, taperExp));
                                            // Squeeze stays at least 0.02, keeping the divisions
                                            // finite.
                                            if (squeeze < 0.02f) squeeze = 0.02f;
                                            float qn = locN / radN;
                                            float qu = locU / (radU * squeeze);
                                            float qv = locV / (radV * squeeze);
                                            // Cross-section p-norm; exponent 2 is the circular
                                            // case and larger values square it off.
                                            float cross = shapeExp == 2f ? Mathf.Sqrt(qu * qu + qv * qv)
                                                : Mathf.Pow(Mathf.Pow(Mathf.Abs(qu), shapeExp) + Mathf.Pow(Mathf.Abs(qv), shapeExp), 1f / shapeExp);
                                            float q;
                                            // boxShape extrudes the cross-section along the normal
                                            // with flat caps at ±radN.
                                            if (boxShape) q = Mathf.Max(cross, Mathf.Abs(qn));
                                            else if (shapeExp == 2f) q = Mathf.Sqrt(qn * qn + qu * qu + qv * qv);
                                            else q = Mathf.Pow(Mathf.Pow(Mathf.Abs(qn), shapeExp) + Mathf.Pow(Mathf.Abs(qu), shapeExp) + Mathf.Pow(Mathf.Abs(qv), shapeExp), 1f / shapeExp);
                                            // Scaled by r rather than a true distance, and
                                            // negative inside: q 0.5 with r 4 gives -2.
                                            float d = (q - 1f) * r;
                                            if (d < best) best = d;
                                        }
                                    }
                                }
                                ref float cur = ref _runSDF[off + cy];
                                // Carving takes max(cur, -best): cur -5 (solid) and best -2 give
                                // +2 (air). Union takes min: cur 3 and best -2 give -2 (solid).
                                // With smoothK above zero Smin replaces the hard min and max.
                                float next = carve
                                    ? (smoothK > 0f ? -Smin(-cur, best, smoothK) : Mathf.Max(cur, -best))
                                    : (smoothK > 0f ? Smin(cur, best, smoothK) : Mathf.Min(cur, best));
                                // Counts every voxel whose value changed, carved or filled, for
                                // the log.
                                if (next != cur)
                                {
                                    cur = next;
                                    changedVoxels++;
                                }
                            }
                        }

                        // Atriums: carve oriented super-ellipsoids.
                        foreach (var atr in atriums)
                        {
                            // XZ-only reach test at 1.5× the largest scaled radius; Y is not
                            // culled.
                            float reachA = atr.r * Mathf.Max(atr.sy, Mathf.Max(atr.sx, atr.sz)) * 1.5f;
                            float reachA2 = reachA * reachA;
                            for (int cx = 0; cx < cw4; cx++) for (int cz = 0; cz < cw4; cz++)
                            {
                                int cell = cx * cw4 + cz;
                                int gXl = Math.Min(cx * cvXZ, bw - 1);
                                int gZl = Math.Min(cz * cvXZ, bw - 1);
                                float wx = (ox0 + gXl) * s;
                                float wz = (oz0 + gZl) * s;
                                float dx = wx - atr.c.x, dz = wz - atr.c.z;
                                if (dx * dx + dz * dz > reachA2) continue;
                                // Rotates the offset into the atrium's yawed frame.
                                float lx = dx * atr.cos + dz * atr.sin;
                                float lz = -dx * atr.sin + dz * atr.cos;
                                int off = cell * ch;
                                for (int cy = 0; cy < ch; cy++)
                                {
                                    float qy = (extLoS + cy * yStep - atr.c.y) / (atr.r * atr.sy);
                                    float qx = lx / (atr.r * atr.sx);
                                    float qz = lz / (atr.r * atr.sz);
                                    float d = ((atr.exp == 2f ? Mathf.Sqrt(qy * qy + qx * qx + qz * qz)
                                        : Mathf.Pow(Mathf.Pow(Mathf.Abs(qy), atr.exp) + Mathf.Pow(Mathf.Abs(qx), atr.exp) + Mathf.Pow(Mathf.Abs(qz), atr.exp), 1f / atr.exp)) - 1f) * atr.r;
                                    ref float cur = ref _runSDF[off + cy];
                                    // Always carves; Smin is used only for round chambers
                                    // (exponent 2 or less) and only when smoothK is positive.
                                    cur = atr.exp > 2f || smoothK <= 0f ? Mathf.Max(cur, -d) : -Smin(-cur, d, smoothK);
                                }
                            }
                        }

                        // Shafts: carve spheres up from each atrium.
                        foreach (var shaft in shafts)
                        {
                            Vector3 sc = shaft.c;
                            float sr = shaft.r;
                            float sr2 = sr * sr;
                            for (int cx = 0; cx < cw4; cx++) for (int cz = 0; cz < cw4; cz++)
                            {
                                int cell = cx * cw4 + cz;
                                int gXl = Math.Min(cx * cvXZ, bw - 1);
                                int gZl = Math.Min(cz * cvXZ, bw - 1);
                                float wx = (ox0 + gXl) * s;
                                float wz = (oz0 + gZl) * s;
                                float dxz = (wx - sc.x) * (wx - sc.x) + (wz - sc.z) * (wz - sc.z);
                                if (dxz > sr2) continue;
                                int off = cell * ch;
                                for (int cy = 0; cy < ch; cy++)
                                {
                                    float dy = extLoS + cy * yStep - sc.y;
                                    // Radius minus distance is positive inside the sphere, and
                                    // raising cur to it turns those samples into air: radius 3 at
                                    // distance 1 makes cur at least 2.
                                    float fill = sr - Mathf.Sqrt(dxz + dy * dy);
                                    if (fill > 0f)
                                    {
                                        ref float cur = ref _runSDF[off + cy];
                                        if (fill > cur) cur = fill;
                                    }
                                }
                            }
                        }

                        // Bridges: carve spheres along the links between atriums.
                        foreach (var bridge in bridges)
                        {
                            Vector3 bc = bridge.c;
                            float brR = bridge.r;
                            float brR2 = brR * brR;
                            for (int cx = 0; cx < cw4; cx++) for (int cz = 0; cz < cw4; cz++)
                            {
                                int cell = cx * cw4 + cz;
                                int gXl = Math.Min(cx * cvXZ, bw - 1);
                                int gZl = Math.Min(cz * cvXZ, bw - 1);
                                float wx = (ox0 + gXl) * s;
                                float wz = (oz0 + gZl) * s;
                                float dxz = (wx - bc.x) * (wx - bc.x) + (wz - bc.z) * (wz - bc.z);
                                if (dxz > brR2) continue;
                                int off = cell * ch;
                                for (int cy = 0; cy < ch; cy++)
                                {
                                    float dy = extLoS + cy * yStep - bc.y;
                                    // The same sphere carve as for shafts, along the links between
                                    // atriums.
                                    float fill = brR - Mathf.Sqrt(dxz + dy * dy);
                                    if (fill > 0f)
                                    {
                                        ref float cur = ref _runSDF[off + cy];
                                        if (fill > cur) cur = fill;
                                    }
                                }
                            }
                        }

                        Log.LogDebug(string.Format("[PT-blobs] centers={0} L={1:F0} rad=[{2:F1},{3:F1}] stretchN={4:F1} carve={5} branches={6} branchprob={7:F2} flow={8:F2} hub={9:F2} maxreach={10:F0}m ridgeratio={11:F1} solidVoxels={12} curv=[{13:F3},{14:F3}] shafts={15}",
                            centers.Count, spacing, radMin, radMax, stretchN, carve, branchCount, branchProb, flow, hub, maxExtent, ridgeRatio, changedVoxels, curvMin, curvMax, shafts.Count));
                        // Redistances the whole composed field after the blob mode.
                        if (eikonalCompose) RedistanceEikonal(_runSDF, cw4, cw4, ch, cellXZ, cellXZ, yStep, 2);
                    }
                    else
                    {
                        // Surface-anchored modes see the already-composed surface (height + unit gradient) as input.
                        if (mode.SurfaceAnchored)
                        {
                            // Each cell's height is derived by SurfaceElevation from that cell's
                            // column of the field as composed so far, so this mode sees the result
                            // of earlier modes.
                            for (int i = 0; i < cellCount4; i++)
                                _composeInH[i] = SurfaceElevation(_runSDF, i * ch, ch, extLoS, yStep);
                            float maxDelta = 0f;
                            for (int i = 0; i < cellCount4; i++)
                                maxDelta = Mathf.Max(maxDelta, Mathf.Abs(_composeInH[i] - _composeHCell[i]));
                            Log.LogDebug(string.Format("[PT-compose] {0}: incoming surface vs base ground maxΔ={1:F1}m (>0 ⇒ conforming to prior modes)", mode.Name, maxDelta));
                            for (int cx = 0; cx < cw4; cx++) for (int cz = 0; cz < cw4; cz++)
                            {
                                int c = cx * cw4 + cz;
                                // Neighbour indices are clamped at the grid border.
                                int xm = (cx > 0 ? cx - 1 : cx) * cw4 + cz;
                                int xp = (cx < cw4 - 1 ? cx + 1 : cx) * cw4 + cz;
                                int zm = cx * cw4 + (cz > 0 ? cz - 1 : cz);
                                int zp = cx * cw4 + (cz < cw4 - 1 ? cz + 1 : cz);
                                float gx = (_composeInH[xp] - _composeInH[xm]) / (2f * cellXZ);
                                float gz = (_composeInH[zp] - _composeInH[zm]) / (2f * cellXZ);
                                float mag = Mathf.Sqrt(gx * gx + gz * gz);
                                // The small term keeps flat cells finite and gives them a zero
                                // direction. Example: gx 0.3 and gz 0.4 give magnitude 0.5 and a
                                // direction of about (0.6, 0.8).
                                float inv = 1f / (mag + 0.0001f);
                                _composeInGX[c] = gx * inv;
                                _composeInGZ[c] = gz * inv;
                                _composeInGMag[c] = mag;
                            }
                            // The flag is true only while this mode's columns are baked.
                            _composeIncoming = true;
                        }
                        // Same per-cell arguments as the non-compose loop, with the precomputed
                        // extLoS.
                        for (int cx4 = 0; cx4 < cw4; cx4++) for (int cz4 = 0; cz4 < cw4; cz4++)
                        {
                            int gXl = Math.Min(cx4 * cvXZ, bw - 1);
                            int gZl = Math.Min(cz4 * cvXZ, bw - 1);
                            var args = new BakeCellArgs
                            {
                                worldX = (ox - overlap + gXl) * s, worldZ = (oz - overlap + gZl) * s,
                                cx4 = cx4, cz4 = cz4, cellIdx = cx4 * cw4 + cz4,
                                cw4 = cw4, bh = bh, s = s, extLoS = extLoS, wg = wg
                            };
                            if (_blendMode == 1) BakeColumnSdfBlend(mode, ref _cb, args, cw4);
                            else mode.BakeColumn(ref _cb, args);
                        }
                        _composeIncoming = false;

                        // Fold the mode's own field (aux slot 0, per voxel) into the composed SDF.
                        float[] modeField = _cb.bkModeAux[mi][0];
                        // Blend names: "smoothmax", "max", "add" and "subtract"; any other value,
                        // including null, takes the minimum.
                        string blend = mode.Blend;
                        // The smoothing width is scaled together with the field values.
                        float blendK = mode.BlendK * scale;
                        for (int c = 0; c < cellCount4; c++)
                        {
                            // Cells where this mode's field 0 is not positive keep the composed
                            // value.
                            if (_cb.bkModeParams[mi][0][c] <= 0f) continue;
                            // Vertical box-filter half-width in voxels, from the blended profile;
                            // 0 when profiles are missing.
                            int smoothY = _blendedProfs != null && c < _blendedProfs.Length ? Mathf.RoundToInt(_blendedProfs[c].composeSmoothY) : 0;
                            // The mode's own field has bh voxels per cell, finer than the ch
                            // compose samples.
                            int fieldOff = c * bh;
                            int off = c * ch;
                            float groundY = _composeHCell[c];
                            for (int cy = 0; cy < ch; cy++)
                            {
                                // Compose samples are cvY voxels apart. The last one is clamped to
                                // the top voxel. Example: cvY 4, bh 128, ch 33: cy 32 maps to 128,
                                // which is clamped to 127.
                                int vy = Math.Min(cy * cvY, bh - 1);
                                float cellY = extLoS + cy * yStep;
                                float val = modeField[fieldOff + vy] * scale;
                                // Example: smoothY 2 at vy 20 averages voxels 18..22 (5 values);
                                // at vy 1 it averages only 0..3 (4 values).
                                if (smoothY > 0)
                                {
                                    int lo = Math.Max(0, vy - smoothY);
                                    int hi = Math.Min(bh - 1, vy + smoothY);
                                    float sum = 0f;
                                    int cnt = 0;
                                    for (int k = lo; k <= hi; k++)
                                    {
                                        sum += modeField[fieldOff + k];
                                        cnt++;
                                    }
                                    val = sum / cnt * scale;
                                }
                                ref float cur = ref _runSDF[off + cy];
                                switch (blend)
                                {
                                    case "smoothmax":
                                        cur = SmoothMax(cur, val, blendK);
                                        break;
                                    case "max":
                                        if (val > cur) cur = val;
                                        break;
                                    // Add keeps only the mode's difference from plain ground: at Y
                                    // 15 over ground 10, a value of 3 adds 3 - 5 = -2.
                                    case "add":
                                        cur = cur + (val - (cellY - groundY));
                                        break;
                                    // Subtract removes that same difference instead.
                                    case "subtract":
                                        cur = cur - (val - (cellY - groundY));
                                        break;
                                    default:
                                        if (val < cur) cur = val;
                                        break;
                                }
                            }
                        }
                        // Runs after each folded mode, so later modes sample a redistanced field.
                        if (eikonalCompose) RedistanceEikonal(_runSDF, cw4, cw4, ch, cellXZ, cellXZ, yStep, 2);
                    }
                }
            }

            // Deterministic hash of three ints into [0,1).
            float Hash(int hx, int hy, int hz)
            {
                // Sine-fraction hash: the same three ints always give the same value.
                float hv = Mathf.Sin(hx * 127.1f + hy * 311.7f + hz * 74.7f) * 43758.547f;
                return hv - Mathf.Floor(hv);
            }

            // Packs a 3D bucket coordinate into one key.
            long BKey(int kx, int ky, int kz)
            {
                // Each coordinate is shifted by 100000 and packed in base 200003, so keys are
                // unique while every coordinate stays within ±100000.
                return ((kx + 100000) * 200003L + (ky + 100000)) * 200003L + (kz + 100000);
            }
        }
    }
}
