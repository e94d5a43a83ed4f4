using BepInEx;
using BepInEx.Configuration;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using MoonSharp.Interpreter;
using System;

namespace ProceduralTerrain
{
    // ── Present-mode definition ───────────────────────────────────────────────
    // Abstraction over "one present mode". Each mode bakes a per-column
    // auxiliary array that the per-voxel evaluation reads back and combines
    // into the field according to its blend.
    internal abstract class ModeDefinition
    {
        public string Name = "";
        public float  Amplitude;
        public int    PipelineIndex = -1;  // experiment slot this mode
                                           // evaluates in (-1 = unassigned)
        // Combine semantics: "min" (default), "smoothmax", "max", "add" or
        // "subtract".
        public string Blend  = "min";
        public float  BlendK = 2f;   // smoothmax softness (world units)

        // ── Runtime params (decoupled from native/Lua) ──
        // Every mode defines its parameters as named float properties with
        // defaults; JSON/menu set them by name. Both native and Lua modes
        // must declare ParamCount + ParamNames + GetDefaultParam + BakeColumn.
        public abstract int      ParamCount { get; }
        public abstract string[] ParamNames { get; }
        public abstract float    GetDefaultParam(int i);

        // ── Per-column bake ──
        // Writes the values for one column into the mode-aux array that
        // BakeBegin sized for this mode's PipelineIndex.
        public abstract void BakeColumn(
            ref CarveBuffers cb,
            in BakeCellArgs args);

        // The default blur radius for the shared gradient layer.
        internal const float GradBlurRadiusDefault = 128f;

        // Per-mode opt-in: does this mode need the shared Gradients layer?
        public virtual bool   NeedsGradField => false;

        public virtual float  GradBlurRadius => GradBlurRadiusDefault;

        // ── Surface anchoring ──────────────────────────
        // Mode anchors its voxel field to a 2D height-profile H(x,z); the bake
        // pass caches that baseline per column into bkModeBaseline[PipelineIndex].
        public virtual bool SurfaceAnchored => false;

        // ── Eikonal surfacing ─────────────────────────
        // Both native and Lua modes can opt in.
        public virtual bool NeedsEikonal => false;

        // 2D baseline sample at a full-res column. Used for SurfaceAnchored modes.
        public virtual float SampleBaselineFull(
            ref CarveBuffers cb, in ColumnCtx col, WorldGenerator wg)
            => 0f;

        // Normalise accumulated params: param 0 by the total weight, every
        // other param by the weight of the present nodes only.
        public static void BlendParams(Span<float> result, Span<float> acc,
                                        float totalW, float presentW, int pc)
        {
            // A zero weight gives a zero factor rather than a division by zero, so every result is
            // 0.
            float inv    = totalW > 0f ? (1f / totalW) : 0f;
            float invPresent = presentW > 0f ? (1f / presentW) : 0f;
            // Param 0 (amplitude) is divided by the total weight, so it fades out where few
            // present nodes contribute. The others keep their present-only average. For example,
            // totalW 4, presentW 1, acc0 3 and acc1 0.05 give amplitude 0.75 and param 1 0.05.
            for (int c = 0; c < pc; c++)
                result[c] = acc[c] * (c == 0 ? inv : invPresent);
        }

        // ── Per-column bake setup ─────────────────────────────────
        public virtual void BakeBegin(ref CarveBuffers cb,
            int cellCount, int bh, int cw4)
        {
            // Make sure the mode-aux slot exists and holds cellCount*bh
            // values for this pass; columns reuse the arrays without
            // per-column allocations.
            Plugin.EnsureAuxSlots(ref cb, PipelineIndex, 1);
            // The aux row for each column is bh values long, starting at cellIdx * bh. BakeColumn
            // implementations index it that way.
            Plugin.EnsureArr(
                ref cb.bkModeAux[PipelineIndex][0],
                cellCount * bh);
        }

        // ── Per-voxel field evaluation helpers ──────────────────────────────
        // Cache nullable mode data into _modeColCtx[modeIdx] so the per-voxel
        // field evaluators read from pipeline-static storage with zero indirection.
        public void PrepareColumn(ref CarveBuffers cb, in ColumnCtx col)
        {
            // The slot is indexed by PipelineIndex, so a mode must be assigned a slot (not -1)
            // before any column is prepared.
            ref ModeColCtx ctx = ref Plugin._modeColCtx[PipelineIndex];
            ctx.colAmp = Plugin.BL(cb.bkModeParams[PipelineIndex][0],
                                    col.b200, col.b210, col.b201, col.b211,
                                    col.bfx, col.bfz);
            // On an off column the remaining context fields keep the previous column's values.
            // ComputeVoxel relies on the same colAmp test to ignore them.
            if (ctx.colAmp <= 0f) return; // off column

            ctx.bfx = col.bfx;
            ctx.bfz = col.bfz;
            ctx.b00 = col.b3_00;
            ctx.b10 = col.b3_10;
            ctx.b01 = col.b3_01;
            ctx.b11 = col.b3_11;
            ctx.bh  = col.bh;
            ctx.arr0 = cb.bkModeAux[PipelineIndex][0];

            // Surface-anchoring correction: for SurfaceAnchored modes, the
            // difference between the baseline cached at BakeColumn time and
            // the full-res baseline of this column.
            ctx.baselineCorr = 0f;
            // The correction stays 0 unless full-res surfacing is on and this pass actually baked
            // a baseline row for this slot.
            if (SurfaceAnchored &&
                Plugin._surfaceFullRes &&
                cb.bkModeBaseline != null &&
                PipelineIndex < cb.bkModeBaseline.Length &&
                cb.bkModeBaseline[PipelineIndex] != null)
            {
                float cachedBase = Plugin.BL(
                    cb.bkModeBaseline[PipelineIndex],
                    col.b200, col.b210, col.b201, col.b211,
                    col.bfx, col.bfz);
                float nativeBase = SampleBaselineFull(
                    ref cb, in col, WorldGenerator.instance);
                // This shifts the baked field by how far the bilinear baseline misses the exact
                // baseline here. For example, cached 52.0 and native 50.5 give +1.5. It is only
                // zero where both baselines come from the same formula.
                ctx.baselineCorr = cachedBase - nativeBase;
            }
        }

        // Per-voxel field evaluator (called by AcquireChunkBuffers).
        // Reads from pipeline-static _modeColCtx[modeIdx].
        public void ComputeVoxel(ref float combined, in VoxelCtx ctx)
        {
            ref ModeColCtx mc = ref Plugin._modeColCtx[PipelineIndex];
            if (mc.colAmp <= 0f || mc.arr0 == null) return;

            // A null scale counts as 1, so every field value and BlendK are used in world units
            // unchanged.
            float uk = Plugin._scale ?? 1f;
            float zdK = Plugin.BL3Y(mc.arr0,
                mc.b00, mc.b10, mc.b01, mc.b11,
                ctx.cy, mc.bfx, mc.bfz);
            // The mode value is capped at the height above floorY, so no mode can push solid
            // material below the floor.
            float v = Mathf.Min(
                (zdK + mc.baselineCorr) * uk,
                ctx.worldY - ctx.floorY);
            switch (Blend)
            {
                // BlendK is scaled by the same factor as v, so the softness stays proportional
                // when the scale changes.
                case "smoothmax": combined = Plugin.SmoothMax(combined, v, BlendK * uk); break;
                case "max": if (v > combined) combined = v; break;
                // "add" and "subtract" apply only the mode's offset relative to the plain surface
                // field worldY - effectiveH. A v equal to that surface field leaves combined
                // unchanged.
                case "add": combined = combined + (v - (ctx.worldY - ctx.effectiveH)); break;
                case "subtract": combined = combined - (v - (ctx.worldY - ctx.effectiveH)); break;
                // Any unrecognised Blend string falls through to "min".
                default: if (v < combined) combined = v; break;
            }
        }
    }

    // Lua mode: formation defined in .lua file, executed per-column at bake time.
    // One Lua call per column (not per voxel) — the script computes the values
    // into a column array that the engine reads during voxel evaluation.
    internal sealed class LuaModeDef : ModeDefinition
    {
        public string FilePath = "";
        private ConcurrentBag<LuaEntry> _scriptPool;
        private string         _luaSrc;
        private string[]       _dynParamNames = Array.Empty<string>();
        private float[]        _dynDefaults   = Array.Empty<float>();

        // Per-entry state for multi-threaded bake: each worker rents its own
        // LuaEntry from the pool (ConcurrentBag) and returns it. Table is cheap
        // to create; this also makes the Script safe to call concurrently since
        // MoonSharp is NOT thread-safe for the same instance.
        internal sealed class LuaEntry
        {
            public Script        s;
            public Table         p;
            public float[]       outBuf = Array.Empty<float>();
            public DynValue      outUD  = DynValue.Nil;
        }
        static LuaModeDef()
        {
            // The registration is guarded so several static initialisations never register float[]
            // twice. It lets a float[] be handed to Lua as userdata.
            if (!UserData.IsTypeRegistered(typeof(float[])))
                UserData.RegisterType<float[]>(InteropAccessMode.NoReflectionAllowed);
        }

        public override int ParamCount => _dynParamNames.Length;
        public override string[] ParamNames => _dynParamNames;
        public override float GetDefaultParam(int i)
            => i < _dynDefaults.Length ? _dynDefaults[i] : 0f;

        // Lua modes declare surface anchoring via SurfaceAnchoredFlag.
        // SampleBaselineFull gives the native ground height, or the cached
        // composed baseline when chaining.
        public bool SurfaceAnchoredFlag;
        public override bool SurfaceAnchored => SurfaceAnchoredFlag;

        public override float SampleBaselineFull(
            ref CarveBuffers cb, in ColumnCtx col, WorldGenerator wg)
            => Plugin._composeIncoming && Plugin._composeInH != null &&
               cb.bkModeBaseline != null && PipelineIndex < cb.bkModeBaseline.Length &&
               cb.bkModeBaseline[PipelineIndex] != null
                ? Plugin.BL(cb.bkModeBaseline[PipelineIndex],
                            col.b200, col.b210, col.b201, col.b211,
                            col.bfx, col.bfz)
                : Plugin.GroundHeight(col.worldX, col.worldZ, wg ?? WorldGenerator.instance);

        // Lua modes do NOT use the shared Gradients layer.
        public override bool NeedsGradField => false;

        // Lua mode reads its own blurradius slider when needed; not the 128 default.
        public override float GradBlurRadius
        {
            get
            {
                // This returns the script's declared default, not the per-cell value of a
                // blurradius param.
                for (int i = 0; i < _dynParamNames.Length; i++)
                    if (_dynParamNames[i] == "blurradius") return _dynDefaults[i];
                return GradBlurRadiusDefault;
            }
        }


        // (Lua param count/names/defaults are defined above via _dynParamNames/_dynDefaults.)

        public void SetDynParams(System.Collections.Generic.List<(string name, float def)> plist)
        {
            // Names and defaults are rebuilt together, so their indices always line up with the
            // bkModeParams rows.
            _dynParamNames = new string[plist.Count];
            _dynDefaults   = new float[plist.Count];
            for (int i = 0; i < plist.Count; i++)
            {
                _dynParamNames[i] = plist[i].name;
                _dynDefaults[i]   = plist[i].def;
            }
        }

        private LuaEntry CreateEntry()
        {
            var script = new Script(MoonSharp.Interpreter.CoreModules.GlobalConsts
                                  | MoonSharp.Interpreter.CoreModules.TableIterators
                                  | MoonSharp.Interpreter.CoreModules.Math
                                  | MoonSharp.Interpreter.CoreModules.Table
                                  | MoonSharp.Interpreter.CoreModules.Basic
                                  | MoonSharp.Interpreter.CoreModules.String
                                  | MoonSharp.Interpreter.CoreModules.Bit32);

            int nc = Plugin._noiseCount;
            for (int k = 0; k < nc; k++)
            {
                // fi is a per-iteration copy, so each n{k+1} global samples its own noise slot.
                int fi = k;
                // The noise globals n1..nN are bound to the noise count at the moment the entry is
                // created. Entries created before that count changes keep the old set.
                script.Globals[$"n{k + 1}"] = (Func<float, float, float, float>)((x, y, z) =>
                    Plugin._noisePool != null ? Plugin._noisePool[fi].GetNoise(x, y, z) : 0f);
            }
            script.Globals["log"] = (Action<string>)(msg =>
                Plugin.Log.LogInfo($"[lua] {msg}"));
            script.Globals["lerp"] = (Func<float, float, float, float>)((a, b, t) => Mathf.Lerp(a, b, t));
            script.Globals["smoothstep"] = (Func<float, float, float, float>)((edge0, edge1, x) => Mathf.SmoothStep(edge0, edge1, x));
            script.Globals["terrain_h"] = (Func<float, float, float>)((x, z) =>
                WorldGenerator.instance is not { } g ? 0f : Plugin.GroundHeight(x, z, g));
            // Running the source defines the script's globals, such as bake, in this Script only.
            // An error here propagates to the caller.
            script.DoString(_luaSrc);
            return new LuaEntry { s = script, p = new Table(script) };
        }

        private LuaEntry RentEntry()
        {
            // A miss on the pool compiles a new Script on the calling thread. Returned entries
            // grow the pool, so it ends up about as large as the peak concurrency.
            if (_scriptPool != null && _scriptPool.TryTake(out var e)) return e;
            return CreateEntry();
        }

        private void ReturnEntry(LuaEntry e)
        {
            // After a failed load the pool is null, so a returned entry is simply dropped.
            _scriptPool?.Add(e);
        }

        // Pre-create pool entries so worker threads never compile Lua.
        public void WarmPool(int count)
        {
            if (_scriptPool == null || _luaSrc == null) return;
            // The loop starts from the current pool count, so repeated calls only top the pool up
            // to count. The first failing compile stops the warm-up.
            for (int n = _scriptPool.Count; n < count; n++)
            {
                try { _scriptPool.Add(CreateEntry()); }
                catch { break; }
            }
        }

        public void LoadScript()
        {
            try
            {
                if (!File.Exists(FilePath)) {
                    Plugin.Log.LogWarning($"[ProceduralTerrain] LuaMode '{Name}': file not found: {FilePath}");
                    return;
                }
                // The source is kept so later entries can be compiled from the same text.
                _luaSrc = File.ReadAllText(FilePath);

                // Pre-create one entry during load. Others are lazy (created
                // on first concurrent TryTake miss). Keeps startup O(1).
                var entry = CreateEntry();

                _scriptPool = new ConcurrentBag<LuaEntry>();
                _scriptPool.Add(entry);
                Plugin.Log.LogInfo($"[ProceduralTerrain] LuaMode '{Name}': loaded {FilePath}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[ProceduralTerrain] LuaMode '{Name}': LoadScript failed: {ex.Message}");
                // Clearing both fields makes BakeColumn and WarmPool do nothing for this mode.
                _scriptPool = null;
                _luaSrc = null;
            }
        }

        // ── Mode field from the script's bake function ──
        // Calls `bake` once per column and copies its output into the
        // column's mode-aux row. Errors zero the column.
        public override void BakeColumn(
            ref CarveBuffers cb,
            in BakeCellArgs args)
        {
            if (_scriptPool == null) return;
            int mi = PipelineIndex;
            int cellIdx = args.cellIdx;
            float ay = cb.bkModeParams[mi][0][cellIdx];
            int col = cellIdx * args.bh;
            float[] m = cb.bkModeAux[mi][0];
            WorldGenerator wg = args.wg ?? WorldGenerator.instance;
            // When chaining, the incoming composed height and gradient arrays replace the native
            // ground. This applies only to surface-anchored scripts and to cells inside that
            // array.
            bool chained = Plugin._composeIncoming && SurfaceAnchoredFlag
                           && Plugin._composeInH != null
                           && cellIdx < Plugin._composeInH.Length;
            float h0val = chained ? Plugin._composeInH[cellIdx]
                                  : wg is not null
                                      ? Plugin.GroundHeight(args.worldX,
                                                            args.worldZ, wg)
                                      : 0f;
            // The baseline is written before the amplitude test, so off columns still cache a
            // reference height for PrepareColumn.
            if (SurfaceAnchoredFlag &&
                cb.bkModeBaseline != null && mi < cb.bkModeBaseline.Length &&
                cb.bkModeBaseline[mi] != null)
                cb.bkModeBaseline[mi][cellIdx] = h0val;

            if (ay <= 0f)
            {
                for (int oiN = 0; oiN < args.bh; oiN++)
                    m[col + oiN] = 0f;
                return;
            }

            float gdirx, gdiz, gmag;
            if (!chained)
            {
                if (wg is null) { gdirx = gdiz = gmag = 0f; }
                else
                {
                    var g = Plugin.ZoneGradCache.Sample(wg, args.worldX,
                        args.worldZ, GradBlurRadius);
                    gdirx = g.dirx; gdiz = g.dirz; gmag = g.mag;
                }
            }
            else
            {
                // The chained gradient arrays are indexed with the same cellIdx that was
                // bounds-checked against _composeInH.
                float ex = Plugin._composeInGX[cellIdx];
                float ez = Plugin._composeInGZ[cellIdx];
                float em = Plugin._composeInGMag[cellIdx];
                gdirx = ex; gdiz = ez; gmag = em;
            }

            LuaEntry lk = RentEntry();
            Script lua = lk.s;
            Table p = lk.p;
            try
            {
                // Every declared param is pushed by name on each call. The reused table therefore
                // never carries a stale value for a declared name.
                for (int i = 0; i < _dynParamNames.Length; i++)
                    p[_dynParamNames[i]] =
                        (double)cb.bkModeParams[mi][i][cellIdx];
                p["grad_dirx"] = (double)gdirx;
                p["grad_dirz"] = (double)gdiz;
                p["grad_mag"]  = (double)gmag;
                p["terrain_h0"] = (double)h0val;

                // Allocate output buffer if needed, then pass UserData wrapper
                // so Lua writes directly into ours — zero-copy, zero GC.
                if (lk.outBuf.Length < args.bh)
                {
                    lk.outBuf = new float[args.bh];
                    lk.outUD = UserData.Create(lk.outBuf);
                }

                // bake is passed in order: worldX, worldZ, params, the column's bottom Y, the
                // voxel step, the voxel count and the output buffer.
                DynValue result = lua.Call(lua.Globals["bake"],
                    args.worldX, args.worldZ, p,
                    args.extLoS, (double)args.s, args.bh, lk.outUD);

                // Fallback: if Lua ignored our output buffer and returned a
                // new table instead, copy its values back.
                Table ret = result.Table;
                // A returned table takes precedence over the buffer. Lua indices are 1-based, and
                // missing or non-numeric entries become 0.
                if (ret != null)
                {
                    for (int oiN = 0; oiN < args.bh; oiN++)
                        m[col + oiN] = (float)(ret.Get(oiN + 1).CastToNumber() ?? 0);
                }
                else
                {
                    // Lua wrote directly into lk.outBuf — copy to output
                    for (int oiN = 0; oiN < args.bh; oiN++)
                        m[col + oiN] = lk.outBuf[oiN];
                }
            }
            catch
            {
                // Any script error leaves this column flat at 0 instead of aborting the bake. The
                // entry still goes back to the pool.
                for (int oiN = 0; oiN < args.bh; oiN++) m[col + oiN] = 0f;
            }
            finally { ReturnEntry(lk); }
        }
    }

    // ── NativeModeDef family (resizable per-mode param bags) ─────────────────
    internal abstract class NativeModeDef : ModeDefinition
    {
        // Subclass provides its parameter spec (name + default) in one place.
        protected abstract (string name, float def)[] ParamSpec { get; }
        private string[]  _names;
        private float[]   _defs;

        private void Ensure()
        {
            // The spec is copied once, lazily. After that, SetParam edits these copies, not the
            // static spec.
            if (_names != null) return;
            var spec = ParamSpec;
            _names = new string[spec.Length];
            _defs  = new float[spec.Length];
            for (int i = 0; i < spec.Length; i++)
            {
                _names[i] = spec[i].name;
                _defs[i]  = spec[i].def;
            }
            // Amplitude mirrors param 0 so that code reading Amplitude agrees with the param bag.
            Amplitude = _defs.Length > 0 ? _defs[0] : 0f;
        }

        public override int ParamCount { get { Ensure(); return _names.Length; } }
        public override string[] ParamNames { get { Ensure(); return _names; } }
        public override float GetDefaultParam(int i)
        { Ensure(); return i < _defs.Length ? _defs[i] : 0f; }

        // Set one named param (used by menu/JSON loading).
        public void SetParam(string key, float v)
        {
            Ensure();
            // Unknown keys are ignored silently. Names are matched exactly, including case.
            int idx = Array.IndexOf(_names, key);
            if (idx < 0) return;
            _defs[idx] = v;
            if (idx == 0) Amplitude = v;
        }
    }

    // ── Surface Blobs (native default) ──
    internal sealed class SurfaceBlobs : NativeModeDef
    {
        protected override (string name, float def)[] ParamSpec => _spec;
        public override bool NeedsEikonal => true;

        private static readonly (string name, float def)[] _spec =
        {
            ("amplitude",      3f),
            ("frequency",      0.05f),
            ("minradius",      0f),
            ("stretchn",       1f),
            ("taper",  0f),
            ("pnorm",  2f),
            ("coverage",       1f),
            ("bias",           0f),
            ("biasspacing",    20f),
            ("biaswidth",      0.2f),
            ("biasphase",      0f),
            ("stretchg",       1f),
            ("stretcht",       1f),
            ("taperpow",  1f),
            ("slopelo",        0f),
            ("slopehi",        180f),
            ("altlo",          -10000f),
            ("althi",          10000f),
            ("clusterfreq",    0f),
            ("clusterthresh",  0f),
            ("aspectlo",       0f),
            ("aspecthi",       360f),
            ("curvlo",     -9999f),
            ("curvhi",     9999f),
            ("carve",     0f),
            ("fuse",      0f),
            ("chain",     0f),
            ("chainstep",        4f),
            ("chainwander",   0.3f),
            ("chaininward",       0f),
            ("ridgeratio",        0f),
            ("branchprob",   0f),
            ("branchangle",  40f),
            ("branchdepth",  2f),
            ("flowsteer",   0f),
            ("flowfreq",    0.02f),
            ("hubseek",    0f),
            ("hubspacing",   300f),
            ("keepdepth",        0f),
            ("chainlevel",    0f),
            ("chaintile",     0f),
            ("chainslope", 0f),
            ("biomemajority",        0f),
            ("skyopen",         1f),
            ("concaveratio",    0f),
            ("chainhorizontal", 0f),
            ("forestlo",        -10000f),
            ("foresthi",         10000f),
            ("liftfrac",         0f),
            ("seaatten", 1f),
            ("seafade",   0f), ("sealevel", 30f), ("taperflip",    0f),
            ("flatcap",    0f),
            ("coastseed", 0f),
            ("chainroute", 0f)};

        public override void BakeColumn(
            ref CarveBuffers cb,
            in BakeCellArgs args)
        {
            // Surface blobs: ZD = 0 for all voxels of the column.
            int mi = PipelineIndex;
            int col = args.cellIdx * args.bh;
            float[] dst = cb.bkModeAux[mi][0];
            // Writing zeros keeps reused rows from holding a previous pass's values.
            for (int oi = 0; oi < args.bh; oi++) dst[col + oi] = 0f;
        }
    }

    // ── IsotropicFormation: twisted noise formation anchored to the ground ──
    internal sealed class IsotropicFormation : NativeModeDef
    {
        // Formation surface measured as height above a (warped) ground
        // reference, shaped by a twisted 3D noise field.
        protected override (string name, float def)[] ParamSpec => _spec;
        public override bool SurfaceAnchored => true;

        // The formation's ground reference (warped ground minus y offset),
        // the same one BakeColumn caches as baseline.
        public override float SampleBaselineFull(
            ref CarveBuffers cb, in ColumnCtx col, WorldGenerator wg)
        {
            // This must reproduce BakeColumn's reference height (params 2, 3, 12, 13, 15 match
            // hl[2], hl[3], hl[12], hl[13], hl[15]). Any difference shows up directly as
            // baselineCorr.
            var P = cb.bkModeParams[PipelineIndex];
            int c200 = col.b200, c210 = col.b210, c201 = col.b201, c211 = col.b211;
            float fx = col.bfx, fz = col.bfz;
            float BLp(int idx) => Plugin.BL(P[idx], c200, c210, c201, c211, fx, fz);
            float hwarp = BLp(2);
            float fwarp = BLp(3);
            float juse  = BLp(12);
            float jsiz  = BLp(13);
            float surfz = BLp(15);
            wg = wg ?? WorldGenerator.instance;
            var pool = Plugin._noisePool;
            float x = col.worldX, z = col.worldZ;
            float wx = pool[3].GetNoise(x * fwarp, z * fwarp, 0f) * hwarp;
            float wz = pool[4].GetNoise(x * fwarp, z * fwarp, 0f) * hwarp;
            float gref;
            // A non-zero yanchor fixes the reference height and ignores the ground. An anchor of
            // exactly 0 cannot be requested.
            if (surfz != 0f) gref = surfz;
            else if (jsiz > 0f)
            {
                float acc = 0f;
                for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    acc += Plugin.GroundHeight(x + i * jsiz + wx, z + j * jsiz + wz, wg);
                // The reference is the average of a 3x3 grid spaced smoothradius apart around the
                // warped point.
                gref = acc / 9f;
            }
            else gref = Plugin.GroundHeight(x + wx, z + wz, wg);
            return gref - juse;
        }

        public override void BakeColumn(
            ref CarveBuffers cb,
            in BakeCellArgs args)
        {
            //   f = noise(twist(xz), rel·vscale)
            //   value = rel − (f − threshold') · effective amplitude
            int mi = PipelineIndex;
            int bco = args.cellIdx;
            var hl = cb.bkModeParams[mi];
            int cel = bco * args.bh;
            float[] dst = cb.bkModeAux[mi][0];

            float amp     = hl[0][bco];   // formation amplitude
            float fr      = hl[1][bco];   // noise frequency (world)
            float hwarp   = hl[2][bco];   // horizontal warp (world u)
            float fwarp   = hl[3][bco];   // warp frequency
            float vscl    = hl[4][bco];   // y compression (mult, world space)
            float thr     = hl[5][bco];   // f threshold -> surface (relative)
            float tw      = hl[6][bco];   // base twist (rad/u)
            float tvary   = hl[7][bco];   // twist variation depth 0..1
            float ffr     = hl[8][bco];   // twist field frequency
            float vvary   = hl[9][bco];   // amplitude variation depth 0..1
            float vfr     = hl[10][bco];  // amp field frequency
            float flare   = hl[11][bco];  // mid-height threshold bulge
            float oy      = hl[12][bco];  // height offset (world)
            float jsiz    = hl[13][bco];  // neighbourhood reference radius (0 = center)
            float gfade   = hl[14][bco];  // gradient fade (0 = off)
            float surfaceZ = hl[15][bco]; // surface height override (world)
            float SA        = hl[16][bco]; // sea attenuation (0..1)
            float SF        = hl[17][bco]; // sea fade (world units)
            float sealevel  = hl[18][bco]; // sea level (world height)

            var pool = Plugin._noisePool;
            WorldGenerator wg = args.wg ?? WorldGenerator.instance;

            float x = args.worldX, z = args.worldZ;
            float wx = pool[3].GetNoise(x * fwarp, z * fwarp, 0f) * hwarp;
            float wz = pool[4].GetNoise(x * fwarp, z * fwarp, 0f) * hwarp;
            float gref;
            if (surfaceZ != 0f) gref = surfaceZ;
            else if (jsiz > 0f)
            {
                float acc = 0f;
                for (int i = -1; i <= 1; i++)
                    for (int j = -1; j <= 1; j++)
                        acc += Plugin.GroundHeight(x + i * jsiz + wx,
                                                   z + j * jsiz + wz, wg);
                gref = acc / 9f;
            }
            else gref = Plugin.GroundHeight(x + wx, z + wz, wg);
            // The cached baseline includes the y offset. ComputeVoxel's correction compares
            // against the same offset value.
            gref -= oy;
            if (cb.bkModeBaseline != null && mi < cb.bkModeBaseline.Length &&
                cb.bkModeBaseline[mi] != null)
                cb.bkModeBaseline[mi][bco] = gref;

            // Off-column: amp == 0 → no formation.
            if (amp <= 0f)
            {
                for (int oi = 0; oi < args.bh; oi++) dst[cel + oi] = 0f;
                return;
            }

            // The amplitude variation can drive effAmp negative, so it is clamped at 0.
            float effAmp = Mathf.Max(amp * (1f + vvary * pool[5].GetNoise(x * vfr, z * vfr, 0f)), 0f);

            if (gfade > 0f && wg is not null)
            {
                float gmg = Plugin.ZoneGradCache.Sample(wg, x, z,
                    GradBlurRadius).mag;
                // gradfade fully removes the formation where the blurred gradient magnitude
                // reaches gradfade. Half that magnitude halves the amplitude.
                effAmp *= 1f - Mathf.Min(1f, gmg / gfade);
            }

            if (SF > 0f)
            {
                // Adding oy back gives the unoffset ground for the sea test. For example, SA 0.2,
                // SF 10, ground 35 and sealevel 30 give a factor of 0.2 + 0.8 * 0.5 = 0.6.
                float ground = gref + oy;
                effAmp *= SA + (1f - SA) * Mathf.Clamp01((ground - sealevel) / SF);
            }

            // The twist rate varies per column but is constant up the column, so the rotation
            // angle grows linearly with height.
            float a = 1f + tvary * pool[6].GetNoise(x * ffr, z * ffr, 0f);

            for (int oi = 0; oi < args.bh; oi++)
            {
                float py = args.extLoS + oi * args.s;
                float rel = py - gref;
                float ys = rel * vscl;
                // The rotation angle depends on absolute height py, not on rel, so the twist phase
                // does not follow the ground.
                float ifunc = py * tw * a;
                float c = Mathf.Cos(ifunc), s2 = Mathf.Sin(ifunc);
                float ny = pool[7].GetNoise(
                    (x * c - z * s2) * fr,
                    ys * fr,
                    (x * s2 + z * c) * fr);
                // tn runs from 0 at the reference to 1 at one effective amplitude above it. The
                // 0.001 floor avoids a division by zero when effAmp is 0.
                float tn = Mathf.Clamp01(rel / Mathf.Max(effAmp, 0.001f));
                // 4tn(1 - tn) peaks at 1 when tn is 0.5. With flare 0.6, the threshold drops by
                // 0.6 at mid-height, which widens the formation there.
                float thrE = thr - flare * (4f * tn * (1f - tn));
                dst[cel + oi] = rel - (ny - thrE) * effAmp;
            }
        }

        private static readonly (string name, float def)[] _spec =
        {
            ("amplitude", 14f),  ("frequency", 0.035f),
            ("warpamp", 26f), ("warpfrequency", 0.01f),
            ("vscale", 0.4f), ("threshold", 0f),
            ("twist",        0.001f),  ("twistvary",   0.3f),  ("twistfrequency",   0.008f),
            ("ampvary",      0.2f),  ("ampfrequency",   0.005f),
            ("flare",     0.6f),
            ("yoffset",    0f),  ("smoothradius",0f),
            ("gradfade",     0f),
            ("yanchor",    0f),
            ("seaatten", 1f),
            ("seafade",   0f), ("sealevel", 30f)
        };
    }

    internal sealed class IsotropicTunnel : NativeModeDef
    {
        // Tunnel: noise-warped swirly cross-sections. No baseline; the value
        // is positive inside the tunnel radius and negative outside.
        protected override (string name, float def)[] ParamSpec => _spec;

        public override void BakeColumn(
            ref CarveBuffers cb,
            in BakeCellArgs args)
        {
            int mi = PipelineIndex;
            int bco = args.cellIdx;
            var hl = cb.bkModeParams[mi];
            int cel = bco * args.bh;
            float[] dst = cb.bkModeAux[mi][0];

            float amp = hl[0][bco];
            // The zero-amplitude test runs before sea attenuation. A column can pass it and still
            // end near zero after attenuation.
            if (amp <= 0f)
            {
                for (int oi = 0; oi < args.bh; oi++) dst[cel + oi] = 0f;
                return;
            }
            float fr    = hl[1][bco];
            float warp  = hl[2][bco];
            float wfr   = hl[3][bco];

            float vsc   = hl[4][bco];
            float wvary = hl[5][bco];
            float vfr   = hl[6][bco];
            float SA    = hl[7][bco];   // sea attenuation (0..1)
            float SF    = hl[8][bco];   // sea fade (world units)
            float sealevel  = hl[9][bco];   // sea level (world height)

            var  pool = Plugin._noisePool;
            WorldGenerator wg = args.wg ?? WorldGenerator.instance;

            // Sea-level attenuation: amp fades toward seaatten as the ground
            // drops below sealevel, over seafade world units.
            if (SF > 0f)
            {
                float gh = (wg is not null) ? Plugin.GroundHeight(args.worldX, args.worldZ, wg) : 0f;
                float envM = SA + (1f - SA) * Mathf.Clamp01((gh - sealevel) / SF);
                amp *= envM;
            }

            for (int oi = 0; oi < args.bh; oi++)
            {
                // vscale stretches only the vertical noise coordinate. Above 1 this shortens
                // features vertically.
                float py = (args.extLoS + oi * args.s) * vsc;
                float wx1 = pool[11].GetNoise(args.worldX * wfr, py * wfr, args.worldZ * wfr) * warp;
                float wz1 = pool[12].GetNoise(args.worldX * wfr, py * wfr, args.worldZ * wfr) * warp;
                float wx2 = pool[13].GetNoise(args.worldX * wfr, py * wfr, args.worldZ * wfr) * warp;
                float wz2 = pool[14].GetNoise(args.worldX * wfr, py * wfr, args.worldZ * wfr) * warp;
                float cx1 = pool[8].GetNoise((args.worldX + wx1) * fr, py * fr, (args.worldZ + wz1) * fr);
                float cz1 = pool[9].GetNoise((args.worldX + wx2) * fr, py * fr, (args.worldZ + wz2) * fr);
                float ampMod = pool[10].GetNoise(args.worldX * vfr, py * vfr, args.worldZ * vfr);
                // The 0.001 floor keeps the division below finite when widthvary drives the
                // amplitude to zero or below.
                float effA = Mathf.Max(amp * (1f + wvary * ampMod), 0.001f);
                // The 0.7071 factor scales the 2D noise radius by 1/sqrt(2).
                float dist = Mathf.Sqrt(cx1 * cx1 + cz1 * cz1) * 0.7071f;
                // The value is normalised to the radius and expressed in voxel steps. For example,
                // effA 0.6, dist 0.3 and s 1 give (0.3 / 0.6) * 4 = 2. Points outside the radius
                // give negative values.
                dst[cel + oi] = (effA - dist) / effA * 4f * args.s;
            }
        }

        // Tunnel: swirly noise cross-sections.
        private static readonly (string name, float def)[] _spec =
        {
            ("amplitude",      0.6f),
            ("frequency",    0.018f),
            ("warpamp",       6f),
            ("warpfrequency",     0.012f),
            ("vscale",   1.5f),
            ("widthvary",       0.5f),
            ("widthfrequency",     0.008f),
            ("seaatten", 1f),
            ("seafade",   0f), ("sealevel", 30f)
        };
    }

    // ── Terrain Profile (per-terrain settings + mode assignment) ────────────
    internal class TerrainProfile
    {
        public string Name = "";
        public List<string> ModeNames = new();
        public float FloorDepth = 8f; public float FloorLevel = -10000f;
        public float PeronaLambda = 0.1f;
        public float VegDensity = 1.0f;         // mask coverage/probability (0..1)
        // Forest max sentinel override. -1 = not in the profile → the handle
        // keeps its default; >=0 = user-tuned.
        public float VegForestMax = -1f;
        // Vegetation sentinel overrides (-1 = keep the handle's default).
        public float VegGroupRadius   = -1f;
        public float VegTiltInherit   = -1f;
        public float VegRandTilt      = -1f;
        public float VegMaxTilt       = -1f;
        public float VegConformMaxTilt = -1f;
        public float VegSupportRadius  = -1f;
        public float VegForestWiden;
        public bool  VegInForest;
        public int   VegGroupSize;
        public float FloorFade = 0f; public float BlurPasses = 0f;
        public float PeronaK = 0f; public float ExtendUp = 0f;
        public CaveProfile ToCaveProfile(Dictionary<string, ModeDefinition> modes)
        {
            // Only the smoothing and floor fields carry over. The vegetation settings are not part
            // of CaveProfile.
            return new CaveProfile
            {
                floorDepth = FloorDepth, floorFade = FloorFade, floorLevel = FloorLevel,
                blur_passes = BlurPasses,
                perona_k = PeronaK, perona_lambda = PeronaLambda, extendUp = ExtendUp,
            };
        }
        public static TerrainProfile Default => new();
    }

    // One cave profile: smoothing and hard-floor settings.
    internal struct CaveProfile
    {
        // Smoothing params.
        public float blur_passes, perona_k, perona_lambda;
        // Hard-floor knobs.
        public float floorDepth, floorFade, floorLevel, extendUp;
        /// <summary>
        /// extendUp is left at 0 in the default.
        /// </summary>
        public static readonly CaveProfile Default = new() {
            blur_passes = 0f,
            perona_k = 0f,
            perona_lambda = 0.1f,
            floorDepth = 8.0f, floorFade = 0f, floorLevel = -10000f
        };
    }

    // Hides the native distant terrain meshes while requested (or while the
    // player is underground) and restores them afterwards.
    [HarmonyPatch(typeof(TerrainLod), "Update")]
    internal static class TerrainLodHidePatch
    {
        /// <summary>
        /// The flag is static and shared by every TerrainLod instance. It makes SetAll run only
        /// when the hide state changes, not every frame.
        /// </summary>
        private static bool _hidden;

        private static void SetAll(TerrainLod inst, bool active)
        {
            // The fields are read through reflection. A missing or renamed list makes this do
            // nothing instead of throwing.
            var list = Traverse.Create(inst).Field("m_heightmaps").GetValue() as System.Collections.IList;
            if (list == null) return;
            foreach (object entry in list)
            {
                Heightmap hm = Traverse.Create(entry).Field("m_heightmap").GetValue<Heightmap>();
                if (hm != null && hm.gameObject.activeSelf != active)
                    hm.gameObject.SetActive(active);
            }
        }

        private static bool Prefix(TerrainLod __instance)
        {
            if (Plugin._hideLodMeshes || (Plugin._lodUnderground && Plugin._playerUnderground))
            {
                if (!_hidden)
                {
                    SetAll(__instance, false);
                    _hidden = true;
                }
                // Returning false skips the game's Update while hidden, so it cannot reactivate
                // the meshes.
                return false;
            }
            if (_hidden)
            {
                // The meshes are restored once on the first frame after hiding ends, and then the
                // original Update runs again.
                SetAll(__instance, true);
                _hidden = false;
            }
            return true;
        }
    }

    // Drops the cached field and surface heights of a destroyed voxel zone.
    [HarmonyPatch]
    internal static class VoxelZoneDestroyPatch
    {
        /// <summary>
        /// The type is looked up by name at patch time. A null result means there is no method to
        /// patch.
        /// </summary>
        private static MethodBase TargetMethod()
            => Plugin.FindType("Voxheim.Unity.VoxelZone", "Voxheim")
                     ?.GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void Postfix(object __instance)
        {
            // Without the reflected origin fields the zone cannot be keyed, so nothing is evicted.
            if (Plugin._zoneOriginX == null || Plugin._zoneOriginZ == null) return;
            int ox = (int)Plugin._zoneOriginX.GetValue(__instance);
            int oz = (int)Plugin._zoneOriginZ.GetValue(__instance);
            // The key has to match the "x,z" format used when _sdfCache entries are stored, or the
            // entry stays cached.
            string key = $"{ox},{oz}";
            Plugin._sdfCache.TryRemove(key, out Plugin.ZoneField _);
            // _surfHCache is a plain collection, so removals take its lock, unlike the concurrent
            // _sdfCache.
            lock (Plugin._surfHCache)
            {
                Plugin._surfHCache.Remove((ox, oz));
            }
        }
    }
}
