/*
 * Builds the terrain generator's runtime settings from an INI-style biome config, taking the
 * server-pushed lines when present and otherwise the local file. The lines are split into
 * sections, and the sections are read in passes: Mode sections become mode definitions, Profile
 * sections are parsed once their merge parents resolve, and biome sections pick a profile. Debug
 * and Bake sections set static tuning fields, and Pipeline chooses which modes run and in what
 * order. The results are flattened into per-biome parameter arrays and vegetation overrides, then
 * published to static fields. The blend helpers share the static scratch buffers _biomeFrac,
 * _biomeDist and _biomeBfsQ, so SetupPointBlend must size and fill them before RunBiomeBFS reads
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Voxheim;
using MoonSharp.Interpreter;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ---- Biome config: read from the server-pushed lines when present, otherwise from the local
        //      file, which is written from the embedded default when missing. Params the file doesn't
        //      set keep their built-in values. ----
        internal static void LoadBiomeConfig()
        {
            string[] lines;
            if (_serverCfgLines != null)
            {
                lines = _serverCfgLines;
            }
            else
            {
                string file = ConfigPath;
                if (!File.Exists(file))
                {
                    // On this path the method returns right after writing the default file, so the
                    // pipeline, parameter arrays and Debug/Bake fields are left as they were. The
                    // written defaults are only parsed on a later load.
                    WriteDefaultBiomeConfig(file);
                    _biomeProfiles = BuildDefaultProfiles();
                    return;
                }
                // Read errors are not caught here, so an unreadable file throws to the caller
                // before any static state changes.
                lines = File.ReadAllLines(file);
            }

            // [Section] headers open a section; key=value lines belong to the last one ('#' starts a comment).
            var sections = new List<(string section, List<(string key, string value)> entries)>();
            // Stays null until the first header, so key=value lines above any [Section] are
            // dropped.
            List<(string key, string value)> current = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[')
                {
                    current = new List<(string key, string value)>();
                    // Trims every leading and trailing bracket and then the spaces, so "[
                    // Mode:Ridges ]" and "[Mode:Ridges" both yield "Mode:Ridges". Repeated headers
                    // add separate entries, and the later passes visit each one.
                    sections.Add((line.Trim('[', ']').Trim(), current));
                }
                else if (current != null)
                {
                    int eq = line.IndexOf('=');
                    // Lines without '=' inside a section are ignored.
                    if (eq < 0) continue;
                    // Only the value loses its inline comment, so a value can never contain '#'.
                    // The key is lower-cased but the value keeps its case, e.g. "Freq = 0.02 # x"
                    // becomes ("freq", "0.02").
                    string value = line.Substring(eq + 1);
                    int hash = value.IndexOf('#');
                    if (hash >= 0) value = value.Substring(0, hash);
                    current.Add((line.Substring(0, eq).Trim().ToLowerInvariant(), value.Trim()));
                }
            }

            // ---- Two-pass: modes first, then profiles ----

            // Pass 1: Create mode definitions from [Mode:NAME] sections
            var luaModes = new Dictionary<string, ModeDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var (section, entries) in sections)
            {
                if (!section.StartsWith("Mode:", StringComparison.OrdinalIgnoreCase)) continue;
                // 5 is the length of "Mode:".
                string modeName = section.Substring(5).Trim();

                var modeDef = ParseModeDefinition(modeName, entries);
                // A null result is dropped. A later section with the same name, compared
                // case-insensitively, replaces the earlier definition.
                if (modeDef != null) luaModes[modeName] = modeDef;
            }

            // Pass 2: Parse profiles — iteratively merge profile paths until convergence
            // Build named profiles first
            var namedProfiles = new Dictionary<string, TerrainProfile>(StringComparer.OrdinalIgnoreCase);
            // Keyed profile name → mode name → param name → value. It is read at the precompute
            // step to replace mode defaults for biomes using that profile.
            var allProfileParamOverrides = new Dictionary<string, Dictionary<string, Dictionary<string, float>>>(StringComparer.OrdinalIgnoreCase);
            // Collect profile-only sections (Profile:NAME)
            var profileOnlySections = new List<(string name, List<(string key, string value)> entries)>();
            foreach (var (section, entries) in sections)
            {
                if (!section.StartsWith("Profile:", StringComparison.OrdinalIgnoreCase)) continue;
                // 8 is the length of "Profile:".
                profileOnlySections.Add((section.Substring(8).Trim(), entries));
            }

            // Iteratively resolve profile merges: repeat until convergence (handles nested dependencies).
            // Unresolved merges are logged as warnings and parsed without their parent.
            bool converged = true;
            // The flag starts true so at least one pass runs. Each pass parses every section that
            // TryResolveProfileMerge accepts against the profiles parsed so far. A pass that
            // accepts nothing ends the loop, so a chain A ← B ← C resolves in at most three passes
            // whatever the file order.
            while (profileOnlySections.Count > 0 && converged)
            {
                converged = false;
                // Walks backwards so RemoveAt does not shift the entries still to be visited in
                // this pass.
                for (int ri = profileOnlySections.Count - 1; ri >= 0; ri--)
                {
                    var (pName, pEntries) = profileOnlySections[ri];
                    if (TryResolveProfileMerge(pEntries, namedProfiles, allProfileParamOverrides))
                    {
                        ParseProfileBody(pName, pEntries, namedProfiles, allProfileParamOverrides);
                        profileOnlySections.RemoveAt(ri);
                        converged = true;
                    }
                }
            }
            // Whatever is left here had a parent that never resolved. These are parsed in their
            // original relative order.
            foreach (var (pName, pEntries) in profileOnlySections)
            {
                Log.LogWarning($"[ProceduralTerrain] Profile '{pName}': unresolved parent in profiles= (missing or cyclic); parsing without it.");
                ParseProfileBody(pName, pEntries, namedProfiles, allProfileParamOverrides);
            }

            // Starts from the built-in profiles so biomes without a section keep them.
            // pointProfiles holds only biomes that have their own section.
            var profiles = BuildDefaultProfiles();
            var pointProfiles = new Dictionary<Heightmap.Biome, TerrainProfile>();

            // Static fields change only when their key is present and parses. A key removed from
            // the file, or a malformed number, therefore keeps the value from the previous load
            // rather than returning to a default. When Debug or Bake sections repeat, the later
            // ones win.
            foreach (var (section, entries) in sections)
            {
                if (section.Equals("Debug", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var (key, value) in entries)
                    {
                        // A blank value clears the forced seed.
                        if (key == "seed") _forcedSeed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                        // Values are not lower-cased. Flags written like this one are on only for
                        // exactly "1" or "true", while the !(0/false) flags are on for anything
                        // else, so "True" turns this one off but turns protectlocations on.
                        if (key == "prefetch") ZonePrefetcher.Enabled = value == "1" || value == "true";
                        if (key == "prefetchradius" && int.TryParse(value, out var pr))
                            ZonePrefetcher.RadiusZones = Mathf.Clamp(pr, 1, MaxBiomeSlots);
                        if (key == "prefetchthreads" && int.TryParse(value, out var pt))
                            ZonePrefetcher.ThreadCount = Mathf.Clamp(pt, 0, 32);
                        if (key == "protectlocations") _protectLocations = !(value == "0" || value == "false");
                        if (key == "locdomeheight" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var ld)) _locDomeHeight = Mathf.Max(0f, ld);
                        if (key == "locbandfade" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lb)) _locBandFade = Mathf.Max(0.001f, lb);
                        if (key == "applygroundwork") _applyGroundwork = !(value == "0" || value == "false");
                        if (key == "flatplanelocations") _flatPlaneLocations = !(value == "0" || value == "false");
                        if (key == "islandremoval") _islandRemoval = !(value == "0" || value == "false");
                        if (key == "pocketremoval") _pocketRemoval = !(value == "0" || value == "false");
                        if (key == "hidelodmeshes") _hideLodMeshes = (value == "1" || value == "true");
                        if (key == "lodunderground") _lodUnderground = !(value == "0" || value == "false");
                        // Keys are applied in file order. vegviz=1 can only switch DebugViz on, so
                        // a debugviz=0 placed after it switches DebugViz off again.
                        if (key == "debugviz") { bool e = value == "1" || value == "true"; _debugViz = e; DebugViz.Enabled = e; }
                        if (key == "vizmode") _vizMode = value.Trim();
                        if (key == "vegviz")
                        {
                            _vegViz = value == "1" || value == "true";
                            if (_vegViz) DebugViz.Enabled = true;
                        }
                        if (key == "vegvizradius"
                            && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var vegVizRadius))
                            DebugViz.Radius = vegVizRadius;
                        if (key == "debugvizocclude")
                            DebugViz.Occlude = value == "1" || value == "true";
                        // Clamped to 2..MaxBiomeSlots, e.g. overlap=1 becomes 2.
                        if (key == "overlap" && int.TryParse(value, out var ov)) _overlap = Mathf.Clamp(ov, 2, MaxBiomeSlots);
                        if (key == "fielddepthlo" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fd)) _fieldDepthLo = Mathf.Max(0f, fd);
                        if (key == "biomeblendradius" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var bbr)) _biomeBlendRadius = Mathf.Max(1f, bbr);
                        if (key == "biomeblendsmooth") _biomeBlendSmooth = !(value == "0" || value == "false");
                        if (key == "transitionblurpasses" && int.TryParse(value, out var tbp)) _transitionBlurPasses = Mathf.Max(0, tbp);
                        if (key == "fixpointmaxzones" && int.TryParse(value, out var fpmz)) _fixpointMaxZones = Mathf.Max(1, fpmz);
                        if (key == "coastfade" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var cfd)) _coastFade = Mathf.Max(0f, cfd);
                        if (key == "coaststrength" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var cs)) _coastStrength = Mathf.Max(0f, cs);
                        if (key == "riverprotect" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rp)) _riverProtect = Mathf.Max(0f, rp);
                        // The core is kept in 0.01..1 and the edge in 0..0.99, so neither can
                        // reach the other's extreme.
                        if (key == "rivercore" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rc)) _riverCore = Mathf.Clamp(rc, 0.01f, 1f);
                        if (key == "riveredge" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var re)) _riverEdge = Mathf.Clamp(re, 0f, 0.99f);
                        if (key == "riverdomeheight" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rdh)) _riverDomeHeight = Mathf.Max(0f, rdh);
                        if (key == "riverbandfade" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rbf)) _riverBandFade = Mathf.Max(0.001f, rbf);
                        // Only "sdf" or "1" selects mode 1. Any other text, including a
                        // misspelling, silently selects mode 0, and composemode behaves the same
                        // with "sequential".
                        if (key == "blendmode") _blendMode = (value == "sdf" || value == "1") ? 1 : 0;
                        if (key == "composemode") _composeMode = (value == "sequential" || value == "1") ? 1 : 0;
                        if (key == "eikonal") _eikonal = value == "1" || value == "true";
                        // Coarse sizes in XZ and Y, for both runtime and bake, are each clamped to
                        // 1..64.
                        if (key == "coarsexz" && int.TryParse(value, out var cxz)) _coarseXZ = Mathf.Clamp(cxz, 1, 64);
                        if (key == "coarsey" && int.TryParse(value, out var cy)) _coarseY = Mathf.Clamp(cy, 1, 64);
                        if (key == "bakecoarsexz" && int.TryParse(value, out var bcxz)) _bakeCoarseXZ = Mathf.Clamp(bcxz, 1, 64);
                        if (key == "bakecoarsey" && int.TryParse(value, out var bcy)) _bakeCoarseY = Mathf.Clamp(bcy, 1, 64);
                        if (key == "surfacefullres") _surfaceFullRes = !(value == "0" || value == "false");
                        if (key == "vanillaheight") _vanillaHeight = !(value == "0" || value == "false");
                    }
                    continue;
                }
                if (section.Equals("Bake", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var (key, value) in entries)
                    {
                        if (key == "bakeradius" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var br)) _bakeRadius = Mathf.Max(0f, br);
                        if (key == "bakestep" && int.TryParse(value, out var bs)) _bakeStep = Mathf.Clamp(bs, 1, 64);
                        if (key == "compressbake") _compressBake = !(value == "0" || value == "false");
                        if (key == "bakevanilla") _bakeVanilla = !(value == "0" || value == "false");
                        // Any value other than "crossings" (case-insensitive) turns the crossings
                        // format off.
                        if (key == "bakeformat") _bakeCrossings = value.Trim().Equals("crossings", StringComparison.OrdinalIgnoreCase);
                        if (key == "noise_count" && int.TryParse(value, out var nc))
                        {
                            // Clamped to 10.._bakeCacheCap. The pool is rebuilt only when the
                            // count actually changes, so reloading an unchanged value leaves the
                            // existing noise generators in place.
                            nc = Mathf.Clamp(nc, 10, _bakeCacheCap);
                            if (nc != _noiseCount) RebuildNoisePool(nc);
                        }
                    }
                    continue;
                }
                // Any other section whose name parses as a Heightmap.Biome is a biome section.
                // This TryParse overload is case-sensitive and also accepts numeric names such as
                // "[4]".
                if (!section.StartsWith("Mode:", StringComparison.OrdinalIgnoreCase)
                    && !section.StartsWith("Profile:", StringComparison.OrdinalIgnoreCase)
                    && !section.Equals("Pipeline", StringComparison.OrdinalIgnoreCase)
                    && Enum.TryParse(section, out Heightmap.Biome id))
                {
                    // The first profile= key naming a known profile wins. Unknown names are
                    // skipped, and if none match, the biome gets TerrainProfile.Default.
                    TerrainProfile prof = TerrainProfile.Default;
                    foreach (var (key, value) in entries)
                    {
                        if (key == "profile" && namedProfiles.TryGetValue(value.Trim(), out var named))
                        { prof = named; break; }
                    }
                    // The cave profile is built against luaModes. The TerrainProfile is kept
                    // separately for the parameter and vegetation steps below.
                    profiles[id] = prof.ToCaveProfile(luaModes);
                    pointProfiles[id] = prof;
                }
            }

            // Mode list: from the Pipeline section, or else from the union of the named profiles' modes
            List<string> allModes = new List<string>();
            foreach (var (section, entries) in sections)
            {
                // Every Pipeline section and every modes= key append to the list in file order,
                // and empty items such as "a,,b" are skipped.
                if (section.Equals("Pipeline", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var (key, value) in entries)
                        if (key == "modes")
                            foreach (var m in value.Split(','))
                            {
                                string trimmed = m.Trim();
                                if (trimmed.Length > 0) allModes.Add(trimmed);
                            }
                }
            }
            // The fallback order is the named profiles' dictionary order, then each profile's
            // ModeNames order, with case-insensitive duplicates removed.
            if (allModes.Count == 0)
            {
                // Auto-derive from the named profiles
                var modeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var prof in namedProfiles.Values)
                    foreach (var m in prof.ModeNames)
                        if (modeSet.Add(m)) allModes.Add(m);
            }

            // Keep only the modes we know about
            var activeModeDefs = new List<ModeDefinition>();
            // Names with no Mode section are dropped, and indices are compacted. For example,
            // modes=a,x,b with x undefined gives a=0, b=1 and a pipeline of length 2.
            foreach (var m in allModes)
            {
                if (luaModes.TryGetValue(m, out var def))
                {
                    def.PipelineIndex = activeModeDefs.Count;
                    activeModeDefs.Add(def);
                }
            }
            _pipeline = activeModeDefs.ToArray();

            // Precompute per-mode param arrays: defaultParams + profile overrides
            // Caches built from the previous config are dropped.
            ZoneGradCache.Clear();
            VanillaHeight.Clear();
            ClearComposedSurfCache();
            // Each array has one slot per pipeline mode. Slots for modes the biome's profile does
            // not list stay null, so readers must null-check.
            var precomputed = new Dictionary<Heightmap.Biome, float[][]>();
            foreach (var kvp in pointProfiles)
            {
                var (biome, prof) = kvp;
                var paramsArr = new float[_pipeline.Length][];
                // A profile with no overrides leaves profOverrides null, and the mode defaults are
                // used as-is.
                allProfileParamOverrides.TryGetValue(prof.Name, out var profOverrides);
                foreach (var modeName in prof.ModeNames)
                {
                    if (!luaModes.TryGetValue(modeName, out var def)) continue;
                    if (def.PipelineIndex < 0) continue; // not in the active pipeline
                    int idx = def.PipelineIndex;
                    int pc = def.ParamCount;
                    var pArr = new float[pc];
                    // Defaults are filled first, then matching override names replace them.
                    // Override names that are not among the mode's ParamNames have no effect. For
                    // example, with defaults [1,0.02] and an override freq=0.05 on param 1, the
                    // result is [1,0.05].
                    for (int i = 0; i < pc; i++) pArr[i] = def.GetDefaultParam(i);
                    if (profOverrides != null && profOverrides.TryGetValue(modeName, out var profMode))
                    {
                        var pNames = def.ParamNames;
                        for (int i = 0; i < pc; i++)
                            if (profMode.TryGetValue(pNames[i], out float val)) pArr[i] = val;
                    }
                    paramsArr[idx] = pArr;
                }
                precomputed[biome] = paramsArr;
            }
            _biomeParams = precomputed;

            // Biomes where some mode's first param is positive are the ones the pipeline modifies.
            var mod = new HashSet<Heightmap.Biome>();
            foreach (var kvp in precomputed)
            {
                var (biome, arr) = kvp;
                for (int i = 0; i < arr.Length; i++)
                    if (arr[i] != null && arr[i].Length > 0 && arr[i][0] > 0f) { mod.Add(biome); break; }
            }
            _modifiedBiomes = mod;
            // Runs after _biomeParams and _pipeline are assigned because it reads both.
            WarnNyquistFrequencies();

            // ---- Per-biome vegetation overrides: only biomes whose profile changes a vegetation setting. ----
            var vegByBiome = new Dictionary<Heightmap.Biome, Plugin.VegOverride>();
            foreach (var kvp in pointProfiles)
            {
                var (biome, prof) = kvp;
                // The profile fields are compared against their neutral values: density 1, widen
                // 0, inForest false, group size 0, and negative for the rest. A single field off
                // neutral records an override carrying every field.
                if (prof.VegDensity != 1f || prof.VegForestWiden != 0f || prof.VegInForest || prof.VegForestMax >= 0f
                    || prof.VegGroupSize > 0 || prof.VegGroupRadius >= 0f || prof.VegTiltInherit >= 0f || prof.VegRandTilt >= 0f
                    || prof.VegMaxTilt >= 0f || prof.VegConformMaxTilt >= 0f || prof.VegSupportRadius >= 0f)
                    vegByBiome[biome] = new Plugin.VegOverride {
                        density = prof.VegDensity, widen = prof.VegForestWiden, inForest = prof.VegInForest,
                        forestMax = prof.VegForestMax, groupSize = prof.VegGroupSize,
                        groupRadius = prof.VegGroupRadius, tiltInherit = prof.VegTiltInherit, randTilt = prof.VegRandTilt,
                        maxTilt = prof.VegMaxTilt, conformMaxTilt = prof.VegConformMaxTilt, supportRadius = prof.VegSupportRadius };
            }
            _vegByBiome = vegByBiome;

            // The remaining results are published together at the end, after the pipeline and
            // parameter fields above.
            _modeDefinitions = luaModes;
            _namedProfiles = namedProfiles;
            _biomeProfiles = profiles;
            Log.LogInfo($"[ProceduralTerrain] Config reloaded: {luaModes.Count} modes, {namedProfiles.Count} profiles, {profiles.Count} biomes, pipeline={_pipeline.Length}.");
        }

        // Nyquist sanity check: for every "freq" param of a pipeline mode, takes the highest value across
        // the mode default and all biomes, and warns when its feature wavelength is shorter than three
        // coarse cells — such features facet under the coarse bake.
        private static void WarnNyquistFrequencies()
        {
            if (_pipeline == null) return;
            // A null _scale counts as 1.
            float s = _scale ?? 1f;
            float coarseMin = CellVox * s;        // coarse cell size
            // Example: if the coarse cell were 2 wu, the threshold is 6 wu, so a freq of 0.25
            // (wavelength 4 wu) warns while 0.1 (10 wu) does not.
            float threshold = 3f * coarseMin;     // want ≥3 coarse cells per feature wavelength
            var warned = new HashSet<string>();
            foreach (var mode in _pipeline)
            {
                int modeIdx = mode.PipelineIndex;
                var names = mode.ParamNames;
                for (int p = 0; p < mode.ParamCount; p++)
                {
                    // A param without a name becomes "", which never contains "freq" and is
                    // skipped.
                    string pn = p < names.Length ? names[p].ToLowerInvariant() : "";
                    if (!pn.Contains("freq")) continue;
                    float max = mode.GetDefaultParam(p);
                    foreach (var kvp in _biomeParams)
                    {
                        // Biomes whose profile does not use this mode have a null slot and do not
                        // affect the maximum.
                        var arr = modeIdx >= 0 && modeIdx < kvp.Value.Length ? kvp.Value[modeIdx] : null;
                        if (arr != null && p < arr.Length && arr[p] > max) max = arr[p];
                    }
                    // A non-positive maximum is skipped, which also avoids dividing by zero for
                    // the wavelength.
                    if (max <= 0f) continue;
                    float wavelength = 1f / max;
                    // The warned set limits output to one warning per mode and param name.
                    if (wavelength < threshold && warned.Add(mode.Name + "." + pn))
                        Log.LogWarning($"[ProceduralTerrain] Nyquist: {mode.Name}.{names[p]}={max:G3} → ~{wavelength:F1}wu feature vs {coarseMin:F1}wu coarse cell (want ≥{threshold:F1}wu). If XZ-spatial it will facet under coarse bake — lower the frequency, lower coarseXZ/coarseY, or make the mode full-res.");
                }
            }
        }

        // Writes the embedded default biome config to path (used when no config file exists yet).
        static void WriteDefaultBiomeConfig(string path)
        {
            // CreateDirectory does nothing when the folder exists. WriteAllText replaces any file
            // already at path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, ReadEmbeddedConfig("ProceduralTerrain.biomes.cfg"));
            Log.LogInfo($"[ProceduralTerrain] Wrote default biome config to {path}");
        }

        /// <summary>
        /// Stores the current config and Lua write times in _configLastWrite and _luaLastWrite. For
        /// a missing config, GetLastWriteTimeUtc returns a fixed sentinel time instead of throwing.
        /// </summary>
        static void WatchBiomeConfig()
        {
            _configLastWrite = File.GetLastWriteTimeUtc(ConfigPath);
            _luaLastWrite = LatestLuaWrite();
        }

        // Newest LastWriteTime across the Lua mode scripts in the "modes" folder beside the config.
        static DateTime LatestLuaWrite()
        {
            string dir = Path.Combine(Path.GetDirectoryName(ConfigPath), "modes");
            // A missing folder and a folder with no scripts both give DateTime.MinValue.
            if (!Directory.Exists(dir)) return DateTime.MinValue;
            DateTime newest = DateTime.MinValue;
            // Only scripts directly in the folder count; subfolders are not searched.
            foreach (string f in Directory.GetFiles(dir, "*.lua"))
            {
                DateTime t = File.GetLastWriteTimeUtc(f);
                if (t > newest) newest = t;
            }
            return newest;
        }

        static void InitNoise()
        {
            // Runs once: after the pool exists, later calls return, so the seed is read only on
            // the first call.
            if (_noisePool != null) return;
            int seed = WorldSeed();
            // Each generator gets seed plus a distinct offset, so the warp fields differ from one
            // another while staying reproducible for a given world seed. A frequency of 1 means
            // callers scale coordinates themselves.
            FastNoiseLite MakeNoise(int offset) { var n = new FastNoiseLite(seed + offset); n.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2); n.SetFrequency(1f); return n; }
            Log.LogInfo($"[ProceduralTerrain] noise seed={seed} (world seed string, portable)");
            _warpX = MakeNoise(2);
            _warpZ = MakeNoise(3);
            _warpX2 = MakeNoise(13); _warpZ2 = MakeNoise(14); _warpY = MakeNoise(15); _warpY2 = MakeNoise(MaxBiomeSlots);
            // Heightmap domain warp
            _hmWarpX = MakeNoise(4);
            _hmWarpZ = MakeNoise(5);
            RebuildNoisePool(_noiseCount);
        }



        // Scale by `s`, clamp to ±1 and quantize to a signed byte.
        internal static sbyte ToSDFByte(float sdf, float s) => (sbyte)Math.Round(Mathf.Clamp(sdf / s, -1f, 1f) * 127f);

        // Polynomial smooth-max: returns ~max(a,b) but rounded where |a-b|<k, with an outward bulge
        // of up to +k/4 at the crease.
        //   h = max(k-|a-b|, 0)/k ;  out = max(a,b) + h*h*(k/4)
        internal static float SmoothMax(float a, float b, float k)
        {
            // k must be positive, since k=0 divides zero by zero. With a=b=1 and k=2, h=1 and the
            // result is 1.5; with a=0, b=3 and k=2, h=0 and the result is exactly 3.
            float h = Mathf.Max(k - Mathf.Abs(a - b), 0f) / k;
            return Mathf.Max(a, b) + h * h * k * 0.25f;
        }

        // Coarse-cell BFS from the seed cells (frac>0 for this slot) → per-cell 4-neighbour hop distance,
        // up to maxHops; cells not reached keep int.MaxValue.
        private static void RunBiomeBFS(int slot, int pcw, int pgSize, int maxHops)
        {
            // The queue is filled with every seed cell at distance 0 before expansion. Unit edge
            // weights then make a cell's first assignment final, so each cell is enqueued at most
            // once and tail never exceeds pgSize.
            int head = 0, tail = 0;
            for (int i = 0; i < pgSize; i++)
                if (_biomeFrac[i * MaxBiomeSlots + slot] > 0f) { _biomeDist[i] = 0; _biomeBfsQ[tail++] = i; }
                else _biomeDist[i] = int.MaxValue;
            while (head < tail)
            {
                int idx = _biomeBfsQ[head++];
                int nd = _biomeDist[idx] + 1;
                // Cells at exactly maxHops are labelled but not expanded. With maxHops=2 and one
                // seed, cells 3 hops away stay int.MaxValue.
                if (nd > maxHops) continue;
                // The grid is pcw wide and row-major, and the bounds tests stop neighbours from
                // wrapping across rows.
                int r = idx / pcw, c = idx % pcw;
                if (r > 0)      { int ni = idx - pcw; if (_biomeDist[ni] > nd) { _biomeDist[ni] = nd; _biomeBfsQ[tail++] = ni; } }
                if (r < pcw-1)  { int ni = idx + pcw; if (_biomeDist[ni] > nd) { _biomeDist[ni] = nd; _biomeBfsQ[tail++] = ni; } }
                if (c > 0)      { int ni = idx - 1;   if (_biomeDist[ni] > nd) { _biomeDist[ni] = nd; _biomeBfsQ[tail++] = ni; } }
                if (c < pcw-1)  { int ni = idx + 1;  if (_biomeDist[ni] > nd) { _biomeDist[ni] = nd; _biomeBfsQ[tail++] = ni; } }
            }
        }

        // ---- Profile accumulator ----

        // Weighted running sum of CaveProfile fields (no scaling applied at the accumulation layer).
        private static void AccumulateProfile(ref CaveProfile acc, ref float totW, in CaveProfile prof, float w)
        {
            // acc and totW keep accumulating across calls. Only these seven fields are summed, and
            // NormalizeProfile turns the sums into averages.
            totW += w;
            acc.blur_passes    += w * prof.blur_passes;
            acc.perona_k       += w * prof.perona_k;
            acc.perona_lambda  += w * prof.perona_lambda;
            acc.floorDepth     += w * prof.floorDepth;
            acc.floorFade      += w * prof.floorFade;
            acc.floorLevel     += w * prof.floorLevel;
            acc.extendUp       += w * prof.extendUp;
        }

        // Divide accumulated fields by totW → weighted average; floorFade is capped at floorDepth.
        private static void NormalizeProfile(ref CaveProfile p, float totW)
        {
            // With no weight the sums are left unscaled.
            if (totW <= 0f) return;
            float inv = 1f / totW;
            p.blur_passes    *= inv;
            p.perona_k       *= inv;
            p.perona_lambda  *= inv;
            p.floorDepth     *= inv;
            // floorDepth is normalized on the line above first, so the cap compares averages. For
            // example, sums 10 and 14 with totW 2 give depth 5 and fade 7, and fade is capped to
            // 5.
            p.floorFade      = Mathf.Min(p.floorFade * inv, p.floorDepth);
            p.floorLevel     *= inv;
            p.extendUp       *= inv;
        }

        // ---- Point-blend context setup ----
        // Fills _biomeFrac from the pcw×pcw coarse biome grid around (worldX, worldZ) and sizes _biomeDist
        // and _biomeBfsQ for it. Returns the biome → slot map. Outputs loop constants so callers don't recompute.
        private static Dictionary<int, int> SetupPointBlend(
            float worldX, float worldZ, WorldGenerator wg, float s,
            out float coarseStep, out int pcw, out int pgSize, out int maxHops, out int center)
        {
            coarseStep = CellVox * s;
            // Example: radius 20 and step 4 give halfR 7, pcw 15, pgSize 225, maxHops 6 and center
            // 112. The +2 margin leaves the grid wider than the hop limit.
            int halfR    = (int)(_biomeBlendRadius / coarseStep) + 2;
            pcw          = 2 * halfR + 1;
            pgSize       = pcw * pcw;
            maxHops      = (int)(_biomeBlendRadius / coarseStep) + 1;
            center       = halfR * pcw + halfR;

            int maskLen = pgSize * MaxBiomeSlots;
            // Buffers only grow and are never shrunk, so they can be longer than pgSize. Only the
            // first maskLen entries are cleared.
            if (_biomeFrac == null || _biomeFrac.Length < maskLen) _biomeFrac = new float[maskLen];
            Array.Clear(_biomeFrac, 0, maskLen);
            if (_biomeDist == null || _biomeDist.Length < pgSize) _biomeDist = new int[pgSize];
            if (_biomeBfsQ == null || _biomeBfsQ.Length < pgSize) _biomeBfsQ = new int[pgSize];

            var biomeAtSlot = new Dictionary<int, int>(MaxBiomeSlots);

            // 2x2 samples per coarse cell, each weighted 0.25; biomes beyond MaxBiomeSlots get no slot.
            const float sampleW = 0.25f;
            for (int r = 0; r < pcw; r++)
                for (int c = 0; c < pcw; c++)
                {
                    // Row r offsets X and column c offsets Z, and each cell spans one coarseStep
                    // forward from these coordinates.
                    float cwx2 = worldX + (r - halfR) * coarseStep;
                    float cwz2 = worldZ + (c - halfR) * coarseStep;
                    int baseIdx = (r * pcw + c) * MaxBiomeSlots;
                    for (int sx = 0; sx < 2; sx++)
                        for (int sz = 0; sz < 2; sz++)
                        {
                            // The samples sit at 0.25 and 0.75 of the cell on each axis.
                            int hm = (int)wg.GetBiome(cwx2 + (sx + 0.5f) * coarseStep / 2f, cwz2 + (sz + 0.5f) * coarseStep / 2f);
                            if (!biomeAtSlot.TryGetValue(hm, out int bSlot))
                            {
                                // Slots go to biomes in first-seen scan order. Samples of a biome
                                // that finds no free slot are dropped, so that cell's fractions
                                // sum to less than 1.
                                if (biomeAtSlot.Count >= MaxBiomeSlots) continue;
                                bSlot = biomeAtSlot.Count; biomeAtSlot[hm] = bSlot;
                            }
                            _biomeFrac[baseIdx + bSlot] += sampleW;
                        }
                }
            return biomeAtSlot;
        }

        // ---- Logging helper ----

        private static void ProbeLog(string msg)
        {
            Log.LogInfo(msg);
            // The message also goes to Console.instance when one exists; otherwise only the log
            // receives it.
            Console.instance?.Print(msg);
        }
    }
}
