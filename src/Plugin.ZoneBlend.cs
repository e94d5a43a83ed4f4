using BepInEx;
using System;
using System.Collections.Generic;
using UnityEngine;
using Biome = Heightmap.Biome;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Per-cell biome contributions left by BakeBlendedProfiles for BakeColumnSdfBlend: entry
        // cell * SdfBiomeStride + k holds a biome (_sdfBiomeInt) and its raw weight (_sdfBiomeW), and
        // _sdfBiomeN[cell] counts the entries. The slot past MaxBiomeSlots leaves room for the coast Ocean.
        private const int SdfBiomeStride = MaxBiomeSlots + 1;
        [ThreadStatic] private static int _sdfBlendCw4;
        [ThreadStatic] private static float[] _sdfBlendPrm;
        [ThreadStatic] private static float[] _sdfBlendCol;

        /// <summary>
        /// Biome blend for every profile cell of a zone, cell (cx4, cz4) at voxel
        /// (ox - overlap + cx4 * CellVox, oz - overlap + cz4 * CellVox). One biome scan covers the
        /// zone grid padded by cbn cells per side (the layout DumpZoneData reads from _biomeFrac),
        /// so a cell gets the same weights as PointBlendProfile at its corner, plus the coast-fade
        /// Ocean weight that ProbeBlend reports. Writes _blendedProfs, _biomeTotW (the cell's weight
        /// before normalising), the per-cell biome lists and the blended mode parameter rasters
        /// (cb.bkModeParams, slot 0 over the total weight, the rest over the present weight).
        /// </summary>
        private static void BakeBlendedProfiles(int cw4, int ox, int oz, int overlap, float scale, WorldGenerator wg)
        {
            var profiles = _biomeProfiles;
            var biomeParams = _biomeParams;
            var pipe = _pipeline;
            int cellCount = cw4 * cw4;
            float step = CellVox * scale;
            int cbn = (int)(_biomeBlendRadius / step) + 2;
            int pcw = cw4 + 2 * cbn;
            int pgSize = pcw * pcw;
            int maxHops = (int)(_biomeBlendRadius / step) + 1;

            EnsureArr(ref _biomeFrac, pgSize * MaxBiomeSlots);
            Array.Clear(_biomeFrac, 0, pgSize * MaxBiomeSlots);
            if (_biomeDist == null || _biomeDist.Length < pgSize) _biomeDist = new int[pgSize];
            if (_biomeBfsQ == null || _biomeBfsQ.Length < pgSize) _biomeBfsQ = new int[pgSize];
            EnsureArr(ref _biomeTotW, cellCount);
            if (_blendedProfs == null || _blendedProfs.Length < cellCount) _blendedProfs = new CaveProfile[cellCount];
            if (_sdfBiomeInt == null || _sdfBiomeInt.Length < cellCount * SdfBiomeStride) _sdfBiomeInt = new int[cellCount * SdfBiomeStride];
            EnsureArr(ref _sdfBiomeW, cellCount * SdfBiomeStride);
            if (_sdfBiomeN == null || _sdfBiomeN.Length < cellCount) _sdfBiomeN = new int[cellCount];
            Array.Clear(_sdfBiomeN, 0, cellCount);
            _sdfBlendCw4 = cw4;

            // Quarter samples per grid cell, as in SetupPointBlend.
            float x0 = (ox - overlap) * scale, z0 = (oz - overlap) * scale;
            var slotMap = new Dictionary<int, int>(MaxBiomeSlots);
            for (int j = 0; j < pcw; j++) for (int i = 0; i < pcw; i++)
            {
                float cx = x0 + (j - cbn) * step;
                float cz = z0 + (i - cbn) * step;
                int gi = (j * pcw + i) * MaxBiomeSlots;
                for (int dx = 0; dx < 2; dx++) for (int dz = 0; dz < 2; dz++)
                {
                    int b = (int)wg.GetBiome(cx + ((dx + 0.5f) * step) / 2, cz + ((dz + 0.5f) * step) / 2, 0.02f);
                    if (!slotMap.TryGetValue(b, out int slot))
                    {
                        if (slotMap.Count >= MaxBiomeSlots) continue;
                        slot = slotMap.Count;
                        slotMap[b] = slot;
                    }
                    _biomeFrac[gi + slot] += 0.25f;
                }
            }

            // Distance weight per biome and cell, the hop-0 weight scaled by the cell's share.
            foreach (var (biome, slot) in slotMap)
            {
                RunBiomeBFS(slot, pcw, pgSize, maxHops);
                for (int cx4 = 0; cx4 < cw4; cx4++) for (int cz4 = 0; cz4 < cw4; cz4++)
                {
                    int gc = (cx4 + cbn) * pcw + cz4 + cbn;
                    int dist = _biomeDist[gc];
                    if (dist > maxHops) continue;
                    float t = dist * step / _biomeBlendRadius;
                    float w = _biomeBlendSmooth ? 1f - t * t * (3f - 2f * t) : 1f - t;
                    if (w <= 0f) continue;
                    if (dist == 0) w *= _biomeFrac[gc * MaxBiomeSlots + slot];
                    if (w <= 0f) continue;
                    int cell = cx4 * cw4 + cz4;
                    int e = cell * SdfBiomeStride + _sdfBiomeN[cell]++;
                    _sdfBiomeInt[e] = biome;
                    _sdfBiomeW[e] = w;
                }
            }

            for (int cx4 = 0; cx4 < cw4; cx4++) for (int cz4 = 0; cz4 < cw4; cz4++)
            {
                int cell = cx4 * cw4 + cz4;
                int e0 = cell * SdfBiomeStride;
                // Coast fade: 1 at water level down to 0 at _coastFade above it, added to Ocean.
                if (_coastFade > 0f)
                {
                    float h = GroundHeight((ox - overlap + cx4 * CellVox) * scale, (oz - overlap + cz4 * CellVox) * scale, wg);
                    float coastW = (1f - Mathf.Clamp01((h - RiverWaterLevel) / _coastFade)) * _coastStrength;
                    if (coastW > 0f)
                    {
                        int k = 0;
                        while (k < _sdfBiomeN[cell] && _sdfBiomeInt[e0 + k] != (int)Biome.Ocean) k++;
                        if (k == _sdfBiomeN[cell]) { _sdfBiomeInt[e0 + k] = (int)Biome.Ocean; _sdfBiomeW[e0 + k] = 0f; _sdfBiomeN[cell]++; }
                        _sdfBiomeW[e0 + k] += coastW;
                    }
                }

                var prof = default(CaveProfile);
                float totW = 0f;
                for (int k = 0; k < _sdfBiomeN[cell]; k++)
                {
                    var p = profiles.TryGetValue((Biome)_sdfBiomeInt[e0 + k], out var bp) ? bp : CaveProfile.Default;
                    AccumulateProfile(ref prof, ref totW, in p, _sdfBiomeW[e0 + k]);
                }
                NormalizeProfile(ref prof, totW);
                _blendedProfs[cell] = totW > 0f ? prof : CaveProfile.Default;
                _biomeTotW[cell] = totW;
            }

            // Mode parameter rasters, sized as BakeSdfSetup sizes them.
            if (_cb.bkModeParams == null || _cb.bkModeParams.Length < pipe.Length)
                _cb.bkModeParams = new float[pipe.Length][][];
            foreach (var mode in pipe)
            {
                int mi = mode.PipelineIndex;
                int pc = mode.ParamCount;
                if (mi < 0) continue;
                if (_cb.bkModeParams[mi] == null || _cb.bkModeParams[mi].Length < pc)
                    _cb.bkModeParams[mi] = new float[pc][];
                for (int f = 0; f < pc; f++)
                    EnsureArr(ref _cb.bkModeParams[mi][f], cellCount);
                EnsureArr(ref _sdfBlendPrm, pc);
                float[] sum = _sdfBlendPrm;
                for (int cell = 0; cell < cellCount; cell++)
                {
                    int e0 = cell * SdfBiomeStride;
                    float presentW = 0f;
                    Array.Clear(sum, 0, pc);
                    for (int k = 0; k < _sdfBiomeN[cell]; k++)
                    {
                        float[] vals = BiomeModeParams(biomeParams, _sdfBiomeInt[e0 + k], mi);
                        if (vals == null) continue;
                        float w = _sdfBiomeW[e0 + k];
                        presentW += w;
                        for (int f = 0; f < pc; f++)
                            sum[f] += w * (f < vals.Length ? vals[f] : 0f);
                    }
                    ModeDefinition.BlendParams(sum, sum, _biomeTotW[cell], presentW, pc);
                    for (int f = 0; f < pc; f++)
                        _cb.bkModeParams[mi][f][cell] = sum[f];
                }
            }
        }

        private static float[] BiomeModeParams(Dictionary<Biome, float[][]> biomeParams, int biome, int mi)
            => biomeParams != null && biomeParams.TryGetValue((Biome)biome, out float[][] arr) && arr != null && mi < arr.Length ? arr[mi] : null;

        /// <summary>
        /// "sdf" blend mode: where two or more biomes of the cell carry this mode, the column is baked
        /// once per biome with that biome's own parameters and the fields are averaged by blend weight
        /// over those biomes. Slot 0 is still faded by present/total weight, as in BlendParams, so the
        /// field weakens toward biomes without the mode. The mode's Blend/BlendK are applied later, when
        /// the averaged field is combined (ComputeVoxel, compose fold). Otherwise this is BakeColumn
        /// on the blended parameters. The cell's blended parameters are left in place afterwards.
        /// </summary>
        private static void BakeColumnSdfBlend(ModeDefinition mode, ref CarveBuffers cb, in BakeCellArgs args, int cw4)
        {
            int mi = mode.PipelineIndex;
            int cell = args.cellIdx;
            int pc = mode.ParamCount;
            var biomeParams = _biomeParams;
            int n = mi >= 0 && pc > 0 && _sdfBlendCw4 == cw4 && _sdfBiomeN != null && cell < _sdfBiomeN.Length ? _sdfBiomeN[cell] : 0;
            int e0 = cell * SdfBiomeStride;
            float presentW = 0f;
            int present = 0;
            // A biome whose mode is off (slot 0 <= 0) bakes a zero column, not a distance: it only fades slot 0.
            bool On(float[] v) => v != null && v.Length > 0 && v[0] > 0f;
            for (int k = 0; k < n; k++)
            {
                if (!On(BiomeModeParams(biomeParams, _sdfBiomeInt[e0 + k], mi))) continue;
                present++;
                presentW += _sdfBiomeW[e0 + k];
            }
            float totW = n > 0 ? _biomeTotW[cell] : 0f;
            // With one biome carrying the mode, its field on the blended parameters is the blend.
            if (present < 2 || totW <= 0f)
            {
                mode.BakeColumn(ref cb, in args);
                return;
            }

            float[][] prm = cb.bkModeParams[mi];
            int bh = args.bh;
            int off = cell * bh;
            EnsureArr(ref _sdfBlendPrm, pc);
            EnsureArr(ref _sdfBlendCol, bh);
            float[] saved = _sdfBlendPrm;
            float[] col = _sdfBlendCol;
            for (int f = 0; f < pc; f++) saved[f] = prm[f][cell];
            Array.Clear(col, 0, bh);
            float[] baseline = mode.SurfaceAnchored && cb.bkModeBaseline != null && mi < cb.bkModeBaseline.Length
                ? cb.bkModeBaseline[mi] : null;
            float baseSum = 0f;
            for (int k = 0; k < n; k++)
            {
                float[] vals = BiomeModeParams(biomeParams, _sdfBiomeInt[e0 + k], mi);
                if (!On(vals)) continue;
                float wn = _sdfBiomeW[e0 + k] / presentW;
                for (int f = 0; f < pc; f++) prm[f][cell] = f < vals.Length ? vals[f] : 0f;
                prm[0][cell] *= presentW / totW;
                mode.BakeColumn(ref cb, in args);
                float[] aux = cb.bkModeAux[mi][0];
                for (int y = 0; y < bh; y++) col[y] += wn * aux[off + y];
                if (baseline != null) baseSum += wn * baseline[cell];
            }
            for (int f = 0; f < pc; f++) prm[f][cell] = saved[f];
            Array.Copy(col, 0, cb.bkModeAux[mi][0], off, bh);
            if (baseline != null) baseline[cell] = baseSum;
        }
    }
}
