/*
 * Defines terrain carving modes that bake a vertical column of values per cell and then merge them
 * into a combined field voxel by voxel. Per-cell parameters in cb.bkModeParams, chosen by
 * PipelineIndex, drive BakeColumn, which writes bh values per cell into the aux array that
 * BakeBegin sizes. For each column, PrepareColumn samples amplitude and caches corner indices,
 * fractions and the aux array in Plugin._modeColCtx. ComputeVoxel reads that shared context, so
 * PrepareColumn must run for a column before its voxels. NativeModeDef turns a static name/default
 * table into parameter names and defaults, and the sealed modes supply their own tables and column
 * bakes.
 */
using System;
using UnityEngine;

namespace ProceduralTerrain;

/// <summary>
/// PipelineIndex selects this mode's parameter arrays, aux arrays, baseline array and column
/// context, so it must be set from its initial -1 before any bake or sample.
/// </summary>
internal abstract class ModeDefinition {
    public string Name = "";
    public int PipelineIndex = -1;
    public string Blend = "min";
    /// <summary>
    /// Smoothing width for smoothmax blending; ComputeVoxel multiplies it by the global scale.
    /// </summary>
    public float BlendK = 2f;
    /// <summary>
    /// NativeModeDef keeps this equal to the first parameter's default.
    /// </summary>
    public float Amplitude;

    public abstract int ParamCount { get; }
    public abstract string[] ParamNames { get; }
    public abstract float GetDefaultParam(int i);
    /// <summary>
    /// Fills the cell's bh-long slice, starting at cellIdx * bh, in this pipeline's first aux
    /// array.
    /// </summary>
    public abstract void BakeColumn(ref CarveBuffers cb, in BakeCellArgs args);

    public virtual bool NeedsGradField => false;
    public virtual float GradBlurRadius => 128f;
    /// <summary>
    /// When true and full-resolution surface sampling is on, PrepareColumn shifts baked values
    /// toward SampleBaselineFull.
    /// </summary>
    public virtual bool SurfaceAnchored => false;
    public virtual bool NeedsEikonal => false;

    public virtual float SampleBaselineFull(ref CarveBuffers cb, in ColumnCtx col, WorldGenerator wg) {
        return 0f;
    }

    // Slot 0 is normalised by the total weight, the rest by the weight of cells that carry the mode.
    public static void BlendParams(Span<float> result, Span<float> acc, float totalW, float presentW, int pc) {
        // Zero weights give a factor of zero instead of dividing by zero. Example: acc[0] 6 with
        // totalW 3 gives 2, and acc[1] 4 with presentW 2 gives 2. The native specs put amplitude
        // in slot 0, so amplitude is diluted by cells lacking the mode while the other parameters
        // are not.
        float invTotal = totalW > 0f ? 1f / totalW : 0f;
        float invPresent = presentW > 0f ? 1f / presentW : 0f;
        for (int i = 0; i < pc; i++) {
            result[i] = acc[i] * (i == 0 ? invTotal : invPresent);
        }
    }

    /// <summary>
    /// Reserves one aux array of bh values for each of cellCount cells, the layout BakeColumn
    /// indexes as cellIdx * bh + y.
    /// </summary>
    public virtual void BakeBegin(ref CarveBuffers cb, int cellCount, int bh, int cw4) {
        Plugin.EnsureAuxSlots(ref cb, PipelineIndex, 1);
        Plugin.EnsureArr(ref cb.bkModeAux[PipelineIndex][0], cellCount * bh);
    }

    public void PrepareColumn(ref CarveBuffers cb, in ColumnCtx col) {
        // The context is one per pipeline, so it holds whichever column was prepared last.
        ref ModeColCtx mc = ref Plugin._modeColCtx[PipelineIndex];
        mc.colAmp = Plugin.BL(cb.bkModeParams[PipelineIndex][0], col.b200, col.b210, col.b201, col.b211, col.bfx, col.bfz);
        // When amplitude is zero or less, the remaining fields keep the previous column's values;
        // ComputeVoxel checks colAmp first, so those are never read.
        if (mc.colAmp <= 0f) return;
        mc.bfx = col.bfx;
        mc.bfz = col.bfz;
        mc.b00 = col.b3_00;
        mc.b10 = col.b3_10;
        mc.b01 = col.b3_01;
        mc.b11 = col.b3_11;
        mc.bh = col.bh;
        mc.arr0 = cb.bkModeAux[PipelineIndex][0];
        // Reset for every column so an earlier column's correction never carries over.
        mc.baselineCorr = 0f;
        if (SurfaceAnchored && Plugin._surfaceFullRes && cb.bkModeBaseline != null
            && PipelineIndex < cb.bkModeBaseline.Length && cb.bkModeBaseline[PipelineIndex] != null) {
            // The baked baseline comes from per-cell values like the aux data, while
            // SampleBaselineFull works at the column's own position. Baked values depend on the
            // baseline as worldY minus baseline, so adding baked minus fullRes re-expresses them
            // against the full-resolution baseline; e.g. baked 40 and full 42 give -2.
            float baked = Plugin.BL(cb.bkModeBaseline[PipelineIndex], col.b200, col.b210, col.b201, col.b211, col.bfx, col.bfz);
            float fullRes = SampleBaselineFull(ref cb, in col, WorldGenerator.instance);
            mc.baselineCorr = baked - fullRes;
        }
    }

    public void ComputeVoxel(ref float combined, in VoxelCtx ctx) {
        ref ModeColCtx mc = ref Plugin._modeColCtx[PipelineIndex];
        if (mc.colAmp <= 0f || mc.arr0 == null) return;
        // A missing global scale counts as 1.
        float scale = Plugin._scale.GetValueOrDefault(1f);
        // The corrected sample is scaled, then capped at worldY - floorY, so the value never
        // exceeds the height above that floor.
        float value = Mathf.Min(
            (Plugin.BL3Y(mc.arr0, mc.b00, mc.b10, mc.b01, mc.b11, ctx.cy, mc.bfx, mc.bfz) + mc.baselineCorr) * scale,
            ctx.worldY - ctx.floorY);
        switch (Blend) {
            case "smoothmax":
                combined = Plugin.SmoothMax(combined, value, BlendK * scale);
                return;
            case "max":
                if (value > combined) combined = value;
                return;
            case "add":
                // add and subtract apply only the value's difference from worldY minus effectiveH,
                // so a value equal to that leaves combined unchanged.
                combined += value - (ctx.worldY - ctx.effectiveH);
                return;
            case "subtract":
                combined -= value - (ctx.worldY - ctx.effectiveH);
                return;
            default:
                // min, the field default, and every unrecognised name keep the smaller value.
                if (value < combined) combined = value;
                return;
        }
    }
}

/// <summary>
/// Builds names and defaults lazily from ParamSpec on first use; each instance copies the defaults
/// into its own array.
/// </summary>
internal abstract class NativeModeDef : ModeDefinition {
    private string[] _names;
    private float[] _defs;

    protected abstract (string, float)[] ParamSpec { get; }

    private void Ensure() {
        // _names doubles as the built flag; both arrays are filled together.
        if (_names != null) return;
        (string, float)[] spec = ParamSpec;
        _names = new string[spec.Length];
        _defs = new float[spec.Length];
        for (int i = 0; i < spec.Length; i++) {
            _names[i] = spec[i].Item1;
            _defs[i] = spec[i].Item2;
        }
        // An empty spec leaves Amplitude at zero.
        Amplitude = _defs.Length != 0 ? _defs[0] : 0f;
    }

    public override int ParamCount {
        get {
            Ensure();
            return _names.Length;
        }
    }

    public override string[] ParamNames {
        get {
            Ensure();
            return _names;
        }
    }

    public override float GetDefaultParam(int i) {
        Ensure();
        if (i >= _defs.Length) return 0f;
        return _defs[i];
    }

    /// <summary>
    /// Changes this instance's default for an exactly matching name; unknown keys are ignored, and
    /// slot 0 also updates Amplitude.
    /// </summary>
    public void SetParam(string key, float v) {
        Ensure();
        int index = Array.IndexOf(_names, key);
        if (index < 0) return;
        _defs[index] = v;
        if (index == 0) Amplitude = v;
    }
}

/// <summary>
/// Declares a large parameter table and asks for an eikonal pass, but its own column bake writes
/// only zeros.
/// </summary>
internal sealed class SurfaceBlobs : NativeModeDef {
    private static readonly (string, float)[] _spec = {
        ("amplitude", 3f), ("frequency", 0.05f), ("minradius", 0f), ("stretchn", 1f), ("taper", 0f),
        ("pnorm", 2f), ("coverage", 1f), ("bias", 0f), ("biasspacing", 20f), ("biaswidth", 0.2f),
        ("biasphase", 0f), ("stretchg", 1f), ("stretcht", 1f), ("taperpow", 1f), ("slopelo", 0f),
        ("slopehi", 180f), ("altlo", -10000f), ("althi", 10000f), ("clusterfreq", 0f), ("clusterthresh", 0f),
        ("aspectlo", 0f), ("aspecthi", 360f), ("curvlo", -9999f), ("curvhi", 9999f), ("carve", 0f),
        ("fuse", 0f), ("chain", 0f), ("chainstep", 4f), ("chainwander", 0.3f), ("chaininward", 0f),
        ("ridgeratio", 0f), ("branchprob", 0f), ("branchangle", 40f), ("branchdepth", 2f), ("flowsteer", 0f),
        ("flowfreq", 0.02f), ("hubseek", 0f), ("hubspacing", 300f), ("keepdepth", 0f), ("chainlevel", 0f),
        ("chaintile", 0f), ("chainslope", 0f), ("biomemajority", 0f), ("skyopen", 1f), ("concaveratio", 0f),
        ("chainhorizontal", 0f), ("forestlo", -10000f), ("foresthi", 10000f), ("liftfrac", 0f), ("seaatten", 1f),
        ("seafade", 0f), ("sealevel", 30f), ("taperflip", 0f), ("flatcap", 0f), ("coastseed", 0f),
        ("chainroute", 0f), ("atriumradius", 0f), ("atriumlift", 0.3f), ("atriummerge", 300f), ("atriumnoise", 0.25f),
        ("breachradius", 0f), ("breachstep", 4f), ("atriumfill", 0.85f), ("atriummindepth", 18f), ("atriumlumps", 8f),
        ("atriumangularfrac", 0.4f), ("atriumangularp", 4f), ("opentop", 0f), ("opentopk", 9f), ("opentopp", 2f),
        ("opentopbase", 30f), ("opentoprise", 40f), ("opentopnoise", 6f), ("opentopnoisefreq", 0.01f), ("chainoutward", 0f),
        ("chaingravity", 0f), ("chainlaunchup", 0f), ("chaintaper", 1f), ("canalmeander", 0f)
    };

    public override bool NeedsEikonal => true;

    protected override (string, float)[] ParamSpec => _spec;

    public override void BakeColumn(ref CarveBuffers cb, in BakeCellArgs args) {
        int offset = args.cellIdx * args.bh;
        float[] aux = cb.bkModeAux[PipelineIndex][0];
        for (int y = 0; y < args.bh; y++) {
            aux[offset + y] = 0f;
        }
    }
}

/// <summary>
/// Bakes a warped, twisted 3D noise surface measured from a baseline that follows ground height,
/// and stores that baseline for the full-resolution correction.
/// </summary>
internal sealed class IsotropicFormation : NativeModeDef {
    private static readonly (string, float)[] _spec = {
        ("amplitude", 14f), ("frequency", 0.035f), ("warpamp", 26f), ("warpfrequency", 0.01f), ("vscale", 0.4f),
        ("threshold", 0f), ("twist", 0.001f), ("twistvary", 0.3f), ("twistfrequency", 0.008f), ("ampvary", 0.2f),
        ("ampfrequency", 0.005f), ("flare", 0.6f), ("yoffset", 0f), ("smoothradius", 0f), ("gradfade", 0f),
        ("yanchor", 0f), ("seaatten", 1f), ("seafade", 0f), ("sealevel", 30f), ("basebuffer", 6f)
    };

    protected override (string, float)[] ParamSpec => _spec;

    public override bool SurfaceAnchored => true;

    /// <summary>
    /// Mirrors the baseline step of BakeColumn, but reads warp, offset, smoothing and anchor
    /// through BLp at the column instead of one cell's values; warp uses the same noise slots 3 and
    /// 4.
    /// </summary>
    public override float SampleBaselineFull(ref CarveBuffers cb, in ColumnCtx col, WorldGenerator wg) {
        float[][] prm = cb.bkModeParams[PipelineIndex];
        int c200 = col.b200;
        int c210 = col.b210;
        int c201 = col.b201;
        int c211 = col.b211;
        float fx = col.bfx;
        float fz = col.bfz;
        float BLp(int slot) => Plugin.BL(prm[slot], c200, c210, c201, c211, fx, fz);

        float warpAmp = BLp(2);
        float warpFreq = BLp(3);
        float yOffset = BLp(12);
        float smoothRadius = BLp(13);
        float yAnchor = BLp(15);
        if (wg == null) wg = WorldGenerator.instance;

        FastNoiseLite[] noise = Plugin._noisePool;
        float wx = col.worldX;
        float wz = col.worldZ;
        float warpX = noise[3].GetNoise(wx * warpFreq, wz * warpFreq, 0f) * warpAmp;
        float warpZ = noise[4].GetNoise(wx * warpFreq, wz * warpFreq, 0f) * warpAmp;

        float ground;
        // A non-zero anchor fixes the height; otherwise a positive smoothing radius averages a 3x3
        // grid of ground heights spaced by that radius around the warped point, else one warped
        // sample is used.
        if (yAnchor != 0f) {
            ground = yAnchor;
        } else if (smoothRadius > 0f) {
            float sum = 0f;
            for (int dx = -1; dx <= 1; dx++) {
                for (int dz = -1; dz <= 1; dz++) {
                    // Example: radius 8 samples offsets -8, 0 and 8 on each axis, nine heights
                    // divided by 9.
                    sum += Plugin.GroundHeight(wx + dx * smoothRadius + warpX, wz + dz * smoothRadius + warpZ, wg);
                }
            }
            ground = sum / 9f;
        } else {
            ground = Plugin.GroundHeight(wx + warpX, wz + warpZ, wg);
        }
        return ground - yOffset;
    }

    public override void BakeColumn(ref CarveBuffers cb, in BakeCellArgs args) {
        int pipe = PipelineIndex;
        float[][] prm = cb.bkModeParams[pipe];
        int cell = args.cellIdx;
        int offset = cell * args.bh;
        float[] aux = cb.bkModeAux[pipe][0];

        float amplitude = prm[0][cell];
        float frequency = prm[1][cell];
        float warpAmp = prm[2][cell];
        float warpFreq = prm[3][cell];
        float vscale = prm[4][cell];
        float threshold = prm[5][cell];
        float twist = prm[6][cell];
        float twistVary = prm[7][cell];
        float twistFreq = prm[8][cell];
        float ampVary = prm[9][cell];
        float ampFreq = prm[10][cell];
        float flare = prm[11][cell];
        float yOffset = prm[12][cell];
        float smoothRadius = prm[13][cell];
        float gradFade = prm[14][cell];
        float yAnchor = prm[15][cell];
        float seaAtten = prm[16][cell];
        float seaFade = prm[17][cell];
        float seaLevel = prm[18][cell];
        float baseBuffer = prm[19][cell];

        FastNoiseLite[] noise = Plugin._noisePool;
        WorldGenerator wg = args.wg ?? WorldGenerator.instance;
        float wx = args.worldX;
        float wz = args.worldZ;
        float warpX = noise[3].GetNoise(wx * warpFreq, wz * warpFreq, 0f) * warpAmp;
        float warpZ = noise[4].GetNoise(wx * warpFreq, wz * warpFreq, 0f) * warpAmp;

        float baseline;
        // Same selection as SampleBaselineFull, so both agree when the parameters do.
        if (yAnchor != 0f) {
            baseline = yAnchor;
        } else if (smoothRadius > 0f) {
            float sum = 0f;
            for (int dx = -1; dx <= 1; dx++) {
                for (int dz = -1; dz <= 1; dz++) {
                    sum += Plugin.GroundHeight(wx + dx * smoothRadius + warpX, wz + dz * smoothRadius + warpZ, wg);
                }
            }
            baseline = sum / 9f;
        } else {
            baseline = Plugin.GroundHeight(wx + warpX, wz + warpZ, wg);
        }
        baseline -= yOffset;

        // Stored before the amplitude check, so cells without a formation still give PrepareColumn
        // a baked baseline.
        if (cb.bkModeBaseline != null && pipe < cb.bkModeBaseline.Length && cb.bkModeBaseline[pipe] != null) {
            cb.bkModeBaseline[pipe][cell] = baseline;
        }

        if (amplitude <= 0f) {
            for (int y = 0; y < args.bh; y++) {
                aux[offset + y] = 0f;
            }
            return;
        }

        // Noise slot 5 varies amplitude by up to ampVary either way, clamped at zero; e.g. 14 with
        // ampVary 0.2 and noise 0.5 gives 15.4.
        float amp = Mathf.Max(amplitude * (1f + ampVary * noise[5].GetNoise(wx * ampFreq, wz * ampFreq, 0f)), 0f);
        if (gradFade > 0f && wg != null) {
            float grad = Plugin.ZoneGradCache.Sample(wg, wx, wz, GradBlurRadius).Item3;
            // Amplitude falls linearly to zero as the sampled gradient reaches gradFade.
            amp *= 1f - Mathf.Min(1f, grad / gradFade);
        }
        if (seaFade > 0f) {
            // Adding yOffset back undoes the offset, so the sea test uses ground or the anchor.
            // Example: seaAtten 0.2, seaLevel 30, seaFade 10 and ground 35 give 0.2 + 0.8 * 0.5 =
            // 0.6.
            float ground = baseline + yOffset;
            amp *= seaAtten + (1f - seaAtten) * Mathf.Clamp01((ground - seaLevel) / seaFade);
        }
        float twistMul = 1f + twistVary * noise[6].GetNoise(wx * twistFreq, wz * twistFreq, 0f);

        for (int y = 0; y < args.bh; y++) {
            float worldY = args.extLoS + y * args.s;
            float dy = worldY - baseline;
            float scaledY = dy * vscale;
            // The horizontal sample point is rotated by an angle that grows with height, twisting
            // the pattern upward; vscale stretches it vertically.
            float angle = worldY * twist * twistMul;
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            float n = noise[7].GetNoise((wx * cos - wz * sin) * frequency, scaledY * frequency, (wx * sin + wz * cos) * frequency);
            // t runs 0 to 1 over the first amp units above the baseline, and 4t(1-t) peaks at 1
            // when t is 0.5, so threshold 0 with flare 0.6 gives -0.6 halfway up and 0 at both
            // ends; amp is floored at 0.001 against division by zero.
            float t = Mathf.Clamp01(dy / Mathf.Max(amp, 0.001f));
            float localThreshold = threshold - flare * (4f * t * (1f - t));
            float dist = dy - (n - localThreshold) * amp;
            // Within baseBuffer below the baseline the value is capped at dy.
            if (baseBuffer > 0f && dy < 0f && dy > -baseBuffer) {
                dist = Mathf.Min(dist, dy);
            }
            aux[offset + y] = dist;
        }
    }
}

/// <summary>
/// Bakes tunnel values from two warped 3D noises, limited to altitude and optional depth bands,
/// with radius varied by a third noise.
/// </summary>
internal sealed class IsotropicTunnel : NativeModeDef {
    private static readonly (string, float)[] _spec = {
        ("amplitude", 0.6f), ("frequency", 0.018f), ("warpamp", 6f), ("warpfrequency", 0.012f), ("vscale", 1.5f),
        ("widthvary", 0.5f), ("widthfrequency", 0.008f), ("seaatten", 1f), ("seafade", 0f), ("sealevel", 30f),
        ("altlo", -10000f), ("althi", 10000f), ("depthlo", 0f), ("depthhi", 0f), ("bandfade", 0f),
        ("floordepth", 0f), ("floorfade", 0f)
    };

    protected override (string, float)[] ParamSpec => _spec;

    public override void BakeColumn(ref CarveBuffers cb, in BakeCellArgs args) {
        int pipe = PipelineIndex;
        float[][] prm = cb.bkModeParams[pipe];
        int cell = args.cellIdx;
        int offset = cell * args.bh;
        float[] aux = cb.bkModeAux[pipe][0];

        float amplitude = prm[0][cell];
        // Returns before any noise or ground sampling.
        if (amplitude <= 0f) {
            for (int y = 0; y < args.bh; y++) {
                aux[offset + y] = 0f;
            }
            return;
        }

        float frequency = prm[1][cell];
        float warpAmp = prm[2][cell];
        float warpFreq = prm[3][cell];
        float vscale = prm[4][cell];
        float widthVary = prm[5][cell];
        float widthFreq = prm[6][cell];
        float seaAtten = prm[7][cell];
        float seaFade = prm[8][cell];
        float seaLevel = prm[9][cell];
        float altLo = prm[10][cell];
        float altHi = prm[11][cell];
        float depthLo = prm[12][cell];
        float depthHi = prm[13][cell];
        float bandFade = prm[14][cell];
        float floorDepth = prm[15][cell];

        FastNoiseLite[] noise = Plugin._noisePool;
        WorldGenerator wg = args.wg ?? WorldGenerator.instance;
        float wx = args.worldX;
        float wz = args.worldZ;
        float step = args.s;

        // Without a positive depthHi or a generator the band is unbounded and excludes nothing.
        float bandTop = float.MaxValue;
        float bandBottom = float.MinValue;
        if (depthHi > 0f && wg != null) {
            float surface = Plugin.ComposedSurfaceSample(wx, wz, wg);
            // Example: surface 50, depthLo 5, depthHi 40 keep heights 10 to 45.
            bandTop = surface - depthLo;
            bandBottom = surface - depthHi;
        }

        bool hasFloor = floorDepth > 0f && wg != null;
        float floorY = hasFloor ? Plugin.GroundHeight(wx, wz, wg) - floorDepth : float.MinValue;
        if (hasFloor) Plugin.RecordModeFloor(args.cellIdx, floorY);

        if (seaFade > 0f) {
            // Without a generator ground counts as 0 for the sea fade.
            float ground = wg != null ? Plugin.GroundHeight(wx, wz, wg) : 0f;
            amplitude *= seaAtten + (1f - seaAtten) * Mathf.Clamp01((ground - seaLevel) / seaFade);
        }

        for (int y = 0; y < args.bh; y++) {
            float worldY = args.extLoS + y * step;
            // Voxels outside the altitude range or band get -10000 and skip all noise sampling.
            if (worldY < altLo || worldY > altHi || worldY < bandBottom || worldY > bandTop) {
                aux[offset + y] = -10000f;
                continue;
            }
            float fade = 1f;
            if (bandFade > 0f && depthHi > 0f) {
                // Fade rises linearly over bandFade from the nearer band edge; e.g. bandFade 5 and
                // a voxel 2 inside gives 0.4.
                fade = Mathf.Clamp01(Mathf.Min(bandTop - worldY, worldY - bandBottom) / bandFade);
            }
            if (fade <= 0f) {
                aux[offset + y] = -10000f;
                continue;
            }
            float baseRadius = amplitude * fade;
            float scaledY = worldY * vscale;
            // Noise slots 11 to 14 displace the sample points of the two tunnel noises
            // independently in x and z.
            float warpX1 = noise[11].GetNoise(wx * warpFreq, scaledY * warpFreq, wz * warpFreq) * warpAmp;
            float warpZ1 = noise[12].GetNoise(wx * warpFreq, scaledY * warpFreq, wz * warpFreq) * warpAmp;
            float warpX2 = noise[13].GetNoise(wx * warpFreq, scaledY * warpFreq, wz * warpFreq) * warpAmp;
            float warpZ2 = noise[14].GetNoise(wx * warpFreq, scaledY * warpFreq, wz * warpFreq) * warpAmp;
            float n1 = noise[8].GetNoise((wx + warpX1) * frequency, scaledY * frequency, (wz + warpZ1) * frequency);
            float n2 = noise[9].GetNoise((wx + warpX2) * frequency, scaledY * frequency, (wz + warpZ2) * frequency);
            float widthNoise = noise[10].GetNoise(wx * widthFreq, scaledY * widthFreq, wz * widthFreq);
            // Floored at 0.001 so the division below stays finite.
            float radius = Mathf.Max(baseRadius * (1f + widthVary * widthNoise), 0.001f);
            float dist = Mathf.Sqrt(n1 * n1 + n2 * n2) * 0.7071f;
            // Positive where dist is below radius, zero on it and negative beyond, scaled by four
            // voxel steps; e.g. radius 0.6, dist 0.3 and step 1 give 2.
            aux[offset + y] = (radius - dist) / radius * 4f * step;
        }
    }
}
