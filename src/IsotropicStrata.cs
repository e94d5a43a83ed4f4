/*
 * Computes one vertical column of a layered distance field: layers repeat every period along y,
 * each filling the gap fraction of it, with values positive inside a layer and negative outside.
 * Per-cell parameters are read by position in _spec's order, and results are written to the mode's
 * first aux channel starting at cellIdx * bh. An optional depth window below the sampled surface
 * clamps every voxel. Noise-driven holes near the top of that window can open a layer up to 2
 * above the surface, and pillar noise and altitude limits cap the value last.
 */
using UnityEngine;
using Voxheim.Core;

namespace ProceduralTerrain;

/// <summary>Isotropic strata mode.</summary>
internal sealed class IsotropicStrata : NativeModeDef
{
    /// <summary>
    /// Order matters: BakeColumn reads prm[0] through prm[18] by index, so inserting or moving an
    /// entry shifts every later parameter. The althi default of 10000 lies above the 9000 cutoff,
    /// which leaves the upper altitude clamp off.
    /// </summary>
    private static readonly (string, float)[] _spec =
    {
        ("amplitude", 1f), ("strataperiod", 0f), ("stratagap", 0.5f),
        ("stratawobble", 0f), ("strataholefreq", 0.02f), ("strataholethresh", 0.6f),
        ("stratataper", 0f), ("stratataperfreq", 0.03f),
        ("stratatilt", 0f), ("stratatiltfreq", 0.01f),
        ("stratadrift", 0f), ("stratadriftfreq", 0.02f),
        ("stratapillar", 0f), ("stratapillarfreq", 0.04f), ("stratapillarthresh", 0.5f),
        ("altlo", -10000f), ("althi", 10000f), ("depthlo", 0f), ("depthhi", 0f),
    };

    protected override (string, float)[] ParamSpec => _spec;

    /// <summary>Isotropic strata kernel: writes one column of the mode's distance field.
    /// Per-feature noises are fetched once per column; the near-surface hole decision is
    /// made per voxel.</summary>
    public override void BakeColumn(ref CarveBuffers cb, in BakeCellArgs args)
    {
        // All channel access via index — no string lookups per column.
        int pIdx       = PipelineIndex;
        var prm        = cb.bkModeParams[pIdx];
        int cellIdx    = args.cellIdx;
        int colBase    = cellIdx * args.bh;
        float[] dField = cb.bkModeAux[pIdx][0];

        float amp = prm[0][cellIdx];
        // A non-positive amplitude or period fills the whole column with -10000 and returns; the
        // period check also keeps the later division by period away from zero.
        if (amp <= 0f) { for (int j = 0; j < args.bh; j++) dField[colBase + j] = -10000f; return; }
        if (amp > 1f) amp = 1f;
        float period = prm[1][cellIdx];
        if (period <= 0f) { for (int j = 0; j < args.bh; j++) dField[colBase + j] = -10000f; return; }
        float gap      = prm[2][cellIdx] * amp;
        float wobble   = prm[3][cellIdx];
        float holeFreq = prm[4][cellIdx]; float holeThresh = prm[5][cellIdx];
        float taper    = prm[6][cellIdx]; float taperFreq  = prm[7][cellIdx];
        float tilt     = prm[8][cellIdx]; float tiltFreq   = prm[9][cellIdx];
        float drift    = prm[10][cellIdx]; float driftFreq = prm[11][cellIdx];
        float pillar = prm[12][cellIdx]; float pillarFreq = prm[13][cellIdx]; float pillarThresh = prm[14][cellIdx];
        float cvAltLo = prm[15][cellIdx]; float cvAltHi     = prm[16][cellIdx];
        float cvDepthLo = prm[17][cellIdx]; float cvDepthHi = prm[18][cellIdx];

        FastNoiseLite[] pool = Plugin._noisePool;
        WorldGenerator wg = args.wg ?? WorldGenerator.instance;
        float worldX = args.worldX, worldZ = args.worldZ, sc = args.s;

        // Depth window below the composed surface: strata stay between
        // surf - depthHi and surf - depthLo.
        float surfSample = 0f;
        bool surfSampled = false;
        // With depthHi at 0 these keep their float extremes and surfSampled stays false, so
        // neither the depth clamp nor the hole logic runs.
        float cullHiThreshold = float.MaxValue; // top of the depth window
        float cullLoThreshold = float.MinValue; // bottom of the depth window
        if (cvDepthHi > 0f && wg != null)
        {
            surfSample = Plugin.ComposedSurfaceSample(worldX, worldZ, wg); surfSampled = true;
            cullHiThreshold = surfSample - cvDepthLo;
            cullLoThreshold = surfSample - cvDepthHi;
        }

        float holeNoise = pool[9].GetNoise(worldX * holeFreq, 0, worldZ * holeFreq);
        float nTaper  = taper   > 0f ? pool[8].GetNoise(worldX * taperFreq,  0, worldZ * taperFreq)  : 0f;
        float nTilt   = tilt    > 0f ? tilt     * pool[11].GetNoise(worldX * tiltFreq,  0, worldZ * tiltFreq)  : 0f;
        // When pillar is off, -1 keeps the later nPillar > 0 test false; otherwise only noise
        // above pillarThresh gives a positive value.
        float nPillar = pillar > 0f
            ? (pool[14].GetNoise(worldX * pillarFreq, 0, worldZ * pillarFreq) - pillarThresh) * pillar
            : -1f;

        for (int j = 0; j < args.bh; j++)
        {
            float y = args.extLoS + j * sc;
            float nWobble    = wobble != 0f ? wobble * pool[10].GetNoise(worldX * holeFreq, 0, worldZ * holeFreq) : 0f;
            float phase      = (y + nWobble - nTilt) / period;
            phase -= Mathf.Floor(phase);
            float r  = Mathf.Clamp01(gap) * 0.5f;
            // Triangle wave over each period, positive while phase is below 2r. Example: period
            // 10, gap 0.5 and amp 1 give r 0.25; y 2.5 gives phase 0.25 and sd 2.5, the layer
            // centre, while y 7.5 gives phase 0.75 and sd -2.5.
            float sd = (r - Mathf.Abs(phase - r)) * period;
            // Depth window example: surface 50, depthLo 2 and depthHi 30 give a window of 20..48,
            // so y 10 yields min(sd, -10, 38) and lies outside.
            float dist = surfSampled ? Mathf.Min(sd, Mathf.Min(y - cullLoThreshold, cullHiThreshold - y)) : sd;

            // Positive pillar noise forces the voxel negative, cutting a column through every
            // layer.
            if (nPillar > 0f) dist = Mathf.Min(dist, -nPillar);

            // Near-surface holes: where the hole noise beats the (taper-lowered) threshold,
            // the band opens up to just above the surface.
            if (surfSampled && y > cullHiThreshold - period)
            {
                float hole = holeNoise;
                if (drift > 0f)
                {
                    // Drift shifts the hole sample sideways by a 3D noise that also varies with y,
                    // so holes wander with depth instead of reusing the column-wide holeNoise.
                    float driftXO = drift * pool[12].GetNoise(worldX * driftFreq,  y * driftFreq,  worldZ * driftFreq);
                    float driftZO = drift * pool[13].GetNoise(worldX * driftFreq,  y * driftFreq,  worldZ * driftFreq);
                    hole = pool[9].GetNoise((worldX + driftXO) * holeFreq, 0, (worldZ + driftZO) * holeFreq);
                }
                float thresh = holeThresh;
                if (taper > 0f)
                {
                    float fadeLo = cullHiThreshold - period;
                    // The threshold reduction ramps from 0 at one period below the window top to
                    // full strength at surf + 2; the 0.001 floor keeps the divisor positive.
                    thresh -= nTaper * taper * Mathf.Clamp01((y - fadeLo) / Mathf.Max(surfSample + 2f - fadeLo, 0.001f));
                }
                // Lower amplitude raises the bar: amp 0.5 adds 1.0 to the threshold.
                thresh += (1f - amp) * 2f;
                if (hole > thresh)
                    dist = Mathf.Max(dist, Mathf.Min(y - cullLoThreshold, surfSample + 2f - y));
            }

            dist = Mathf.Min(dist, y - cvAltLo);
            if (cvAltHi < 9000f) dist = Mathf.Min(dist, cvAltHi - y);

            dField[colBase + j] = dist * 4f * sc;
        }
    }
}
