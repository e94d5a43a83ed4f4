/*
 * Builds the mod's runtime configuration from two text files: biomes.cfg, which holds
 * terrain-shaping settings that a server can supply, and client.cfg, which holds local-only
 * settings. EnsureClientConfig creates client.cfg when it is missing by moving any client keys
 * found in biomes.cfg, and StripClientKeysFromBiomes then removes those keys from biomes.cfg.
 * LoadBiomeConfig parses both files into one ordered section list and builds mode definitions,
 * named profiles, per-biome profiles, the pipeline order, per-biome parameter arrays and
 * vegetation overrides, then publishes them to static fields. InitNoise seeds every noise field
 * from the world seed once.
 */
using BepInEx;
using Voxheim.API;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ProceduralTerrain;

// ProceduralTerrain — per-biome, per-mode procedural terrain config loaded from biomes.cfg,
// with client-only runtime knobs kept in a separate client.cfg.
//
// This part owns the cfg parser/loader, client-config migration and noise initialisation.
public partial class Plugin : BaseUnityPlugin
{
    static void EnsureClientConfig()
    {
        string ccPath = ClientConfigPath;
        // When client.cfg already exists it is never rewritten here; only biomes.cfg is tidied, so
        // local values are never replaced by values found in biomes.cfg.
        if (File.Exists(ccPath)) { StripClientKeysFromBiomes(); return; }  // existing client.cfg wins; just tidy biomes.cfg

        var keysBySection = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var sectionOrder = new List<string>();
        try
        {
            string bcPath = ConfigPath;
            // Key lines that come before any section header are filed under Debug.
            string section = "Debug";
            if (File.Exists(bcPath))
                foreach (string raw in File.ReadAllLines(bcPath))
                {
                    // Everything from the first '#' onward is treated as a comment, so
                    // "rollingbake = 1 # on" is read as "rollingbake = 1".
                    string t = raw; int hash = t.IndexOf('#'); if (hash >= 0) t = t.Substring(0, hash); t = t.Trim();
                    if (t.Length == 0) continue;
                    // A header such as "[ Bake ]" becomes the section name "Bake" once brackets
                    // and spaces are trimmed.
                    if (t[0] == '[') { section = t.Trim('[', ']').Trim(); continue; }
                    // eq <= 0 skips lines that have no '=' or that begin with '=' and so have no
                    // key.
                    int eq = t.IndexOf('='); if (eq <= 0) continue;
                    // Keys are lowercased to match _clientKeys; the value text is kept as written,
                    // apart from trimming.
                    string key = t.Substring(0, eq).Trim().ToLowerInvariant();
                    if (!_clientKeys.Contains(key)) continue;
                    // sectionOrder records each section the first time it yields a client key, so
                    // the new file lists sections in the order they first appear in biomes.cfg.
                    if (!keysBySection.TryGetValue(section, out var list)) { list = new List<string>(); keysBySection[section] = list; sectionOrder.Add(section); }
                    list.Add(key + " = " + t.Substring(eq + 1).Trim());
                }
        }
        catch { }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# ProceduralTerrain CLIENT config — local runtime knobs that do NOT affect generated terrain");
        sb.AppendLine("# (rolling bake, prefetch, live render quality, debug viz, local bake-file encoding).");
        sb.AppendLine("# NEVER synced from a server and NEVER part of the cfg hash — your settings always win.");
        sb.AppendLine("# Terrain-shaping params live in biomes.cfg, which the server imposes when you connect.");
        sb.AppendLine();
        foreach (string sec in sectionOrder)
        {
            sb.AppendLine("[" + sec + "]");
            foreach (string line in keysBySection[sec]) sb.AppendLine(line);
        }
        // Sums the moved key lines across all sections; zero means biomes.cfg had no client keys.
        int migrated = 0; foreach (var l in keysBySection.Values) migrated += l.Count;
        // Fresh install: seed from the shipped client.cfg (documented defaults) rather than the
        // possibly-imposed server biomes.cfg content. Keys present in biomes.cfg are migrated.
        string content = migrated > 0 ? sb.ToString() : ReadEmbeddedConfig("ProceduralTerrain.client.cfg");
        // If the embedded resource yields nothing, the file still gets the header and an empty
        // [Debug] section.
        if (string.IsNullOrEmpty(content)) content = sb.ToString() + "[Debug]\n";
        try
        {
            Directory.CreateDirectory(PTConfigDir);
            File.WriteAllText(ccPath, content);
            Log.LogInfo($"[ProceduralTerrain] Created client.cfg ({(migrated > 0 ? $"{migrated} keys migrated from biomes.cfg" : "shipped defaults")}).");
        }
        catch (Exception e) { Log.LogWarning($"[ProceduralTerrain] client.cfg create failed: {e.Message}"); }
        // Runs even when the write above failed.
        StripClientKeysFromBiomes();
    }

    // Remove client-only key lines from biomes.cfg so the server (and the handshake hash) only
    // ever sees real terrain parameters. Only called once client.cfg exists to hold the values.
    static void StripClientKeysFromBiomes()
    {
        // Any I/O error is logged as a warning and biomes.cfg is left as it was.
        try
        {
            string bcPath = ConfigPath;
            if (!File.Exists(bcPath)) return;
            var all = File.ReadAllLines(bcPath);
            var kept = new List<string>(all.Length);
            bool changed = false;
            foreach (string raw in all)
            {
                // The '#' comment is cut only for key detection; kept lines are added as raw, so
                // comments, blank lines and headers survive unchanged.
                string t = raw; int hash = t.IndexOf('#'); if (hash >= 0) t = t.Substring(0, hash);
                string tt = t.Trim();
                if (tt.Length > 0 && tt[0] != '[')
                {
                    // A line is dropped only if its key, lowercased, is one of the client keys;
                    // terrain keys and section headers stay.
                    int eq = tt.IndexOf('='); if (eq > 0 && _clientKeys.Contains(tt.Substring(0, eq).Trim().ToLowerInvariant())) { changed = true; continue; }
                }
                kept.Add(raw);
            }
            // The file is rewritten only when at least one line was dropped, so an already clean
            // biomes.cfg is not touched.
            if (changed) { File.WriteAllLines(bcPath, kept); Log.LogInfo("[ProceduralTerrain] Stripped client keys from biomes.cfg (now terrain-only; set them in client.cfg)."); }
        }
        catch (Exception e) { Log.LogWarning($"[ProceduralTerrain] biomes.cfg strip failed: {e.Message}"); }
    }
    // ====================== Per-biome config ======================
    // Parsed from biomes.cfg (or server-supplied lines) plus the local client.cfg:
    // [Mode:X] definitions, [Profile:X] terrain profiles, [Debug]/[Bake] knobs,
    // per-biome sections (profile=Name) and the [Pipeline] mode order.

    internal static void LoadBiomeConfig()
    {
        // Server sync: ingest server-supplied config text instead of reading the local file.
        string[] lines;
        // While server lines are set, they replace the local biomes.cfg entirely; client.cfg is
        // still read below.
        if (_serverCfgLines != null) lines = _serverCfgLines;
        else
        {
            string path = ConfigPath;
            // A missing file is first written from the embedded default, then read like any other.
            if (!File.Exists(path)) WriteDefaultBiomeConfig(path);
            // Reads the file again after writing it, so a fresh install is parsed exactly like an
            // existing file.
            lines = File.ReadAllLines(path);
        }

        // Pass 1: read ALL sections into ordered (section, keyValues) lists.
        var sections = new List<(string Section, List<(string Key, string Value)> Entries)>();
        ParseSectionsInto(lines, sections);
        // Client keys come from client.cfg: parse its sections too. It stays OUT of
        // _serverCfgLines, so a biomes.cfg download never clobbers local settings.
        EnsureClientConfig();
        // client.cfg sections are appended after the biomes.cfg sections. In the passes below, a
        // key that appears in both is applied twice, and the client.cfg value wins because it is
        // applied last.
        if (File.Exists(ClientConfigPath)) ParseSectionsInto(File.ReadAllLines(ClientConfigPath), sections);
        var modeDefs = new Dictionary<string, ModeDefinition>(StringComparer.OrdinalIgnoreCase);

        foreach (var (section, kvs) in sections)
        {
            // Mode sections are parsed first because profiles and biomes resolve their mode names
            // against modeDefs.
            if (section.StartsWith("Mode:", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(5) removes the five-character "Mode:" prefix.
                string name = section.Substring(5).Trim();
                var modeDef = ParseModeDefinition(name, kvs);
                // A null result drops the mode; a later section with the same name, in any letter
                // case, replaces an earlier one.
                if (modeDef != null) modeDefs[name] = modeDef;
            }
        }

        // Pass 2: Profile: sections -> named terrain-shape profiles, parsed on a fixpoint: each round
        // parses every profile whose composition resolves; whatever stays unresolved (missing or
        // cyclic parent) is parsed without it.
        var namedProfiles = new Dictionary<string, TerrainProfile>(StringComparer.OrdinalIgnoreCase);
        // Keyed by profile name, then mode name, then parameter name, giving the float override
        // values taken from Profile lines.
        var allProfileParamOverrides = new Dictionary<string, Dictionary<string, Dictionary<string, float>>>(StringComparer.OrdinalIgnoreCase);
        var acc = new ConfigParseAccumulator { namedProfiles = namedProfiles, allProfileParamOverrides = allProfileParamOverrides };
        var pendingProfiles = new List<(string RawName, List<(string Key, string Value)> Entries)>();
        foreach (var (section, kvs) in sections)
            if (section.StartsWith("Profile:", StringComparison.OrdinalIgnoreCase))
                pendingProfiles.Add((section.Substring(8).Trim(), kvs));
        // Starts true so the first round runs; the loop ends when every profile is parsed or a
        // whole round parses none.
        bool parsedOne = true;
        while (pendingProfiles.Count > 0 && parsedOne)
        {
            parsedOne = false;
            // The list is walked backwards so RemoveAt does not shift entries that have not yet
            // been visited in this round.
            for (int pi = pendingProfiles.Count - 1; pi >= 0; pi--)
            {
                // Profiles that ProfileRefsReady does not report as ready are kept for a later
                // round.
                if (!ProfileRefsReady(pendingProfiles[pi].Entries, ref acc)) continue;
                ParseProfileSection(pendingProfiles[pi].RawName, pendingProfiles[pi].Entries, ref acc);
                pendingProfiles.RemoveAt(pi);
                parsedOne = true;
            }
        }
        // Whatever is left had a reference that never became ready, such as two profiles naming
        // each other. These are still parsed so that every Profile section yields a profile.
        foreach (var (rawName, entries) in pendingProfiles)
        {
            Log.LogWarning($"[ProceduralTerrain] Profile '{rawName}': unresolved parent in profiles= (missing or cyclic); parsing without it.");
            ParseProfileSection(rawName, entries, ref acc);
        }

        // Pass 3: Biomes -> BiomeProfile per enum value
        var allBiomes = BuildDefaultProfiles();
        var biomeTerrainProfiles = new Dictionary<Heightmap.Biome, TerrainProfile>();
        foreach (var (section, kvs) in sections)
        {
            if (section.Equals("Debug", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var (k, v) in kvs)
                {
                    // A blank seed value clears the forced seed to null.
                    if (k == "seed") _forcedSeed = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
                    // Boolean keys in this style are on only for exactly "1" or "true"; the
                    // comparison is case-sensitive, so "True" counts as off.
                    if (k == "prefetch") ZonePrefetcher.Enabled = (v == "1" || v == "true");
                    if (k == "prefetchradius" && int.TryParse(v, out int pr)) ZonePrefetcher.RadiusZones = Mathf.Clamp(pr, 1, 16);
                    // Out-of-range numbers are clamped instead of rejected, for example 40 threads
                    // becomes 32. Text that does not parse leaves the previous value in place.
                    if (k == "prefetchthreads" && int.TryParse(v, out int pt)) ZonePrefetcher.ThreadCount = Mathf.Clamp(pt, 0, 32);
                    if (k == "rollingbake") RollingBake.Enabled = (v == "1" || v == "true");
                    if (k == "rollinghud") RollingBake.ShowHud = (v == "1" || v == "true");
                    // The new thread count is applied at once and the scan radius below forces a
                    // rescan, so both take effect on a live reload.
                    if (k == "rollingthreads" && int.TryParse(v, out int rt)) { RollingBake.ThreadCount = Mathf.Clamp(rt, 1, 8); RollingBake.ApplyThreadCount(); }
                    // Float values are parsed with the invariant culture, so "1.5" reads the same
                    // under any system locale.
                    if (k == "rollingradius" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float rr)) { RollingBake.RadiusMeters = Mathf.Clamp(rr, 64f, 5000f); RollingBake.ForceRescan(); }
                    if (k == "rollingmovestep" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float rm)) RollingBake.MoveStep = Mathf.Clamp(rm, 8f, 1000f);
                    if (k == "rollingflushzones" && int.TryParse(v, out int rfz)) RollingBake.FlushZones = Mathf.Clamp(rfz, 1, 1000);
                    if (k == "rollingflushseconds" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float rfs)) RollingBake.FlushSeconds = Mathf.Clamp(rfs, 1f, 120f);
                    if (k == "rollingfill") RollingBake.Fill = (v == "1" || v == "true");
                    if (k == "rollingfillradius" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float rfrr)) RollingBake.FillRadius = Mathf.Max(64f, rfrr);
                    if (k == "bakeautodownload") _bakeAutoDownload = (v == "1" || v == "true");
                    // The corridor keys change LocationVoronoi's input, so its cached result is
                    // invalidated each time one of them is read.
                    if (k == "corridorgraph") { _corridorGraph = (v == "1" || v == "true"); LocationVoronoi.Invalidate(); }
                    if (k == "corridorsteiner" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float cs)) { _corridorSteiner = Mathf.Max(0f, cs); LocationVoronoi.Invalidate(); }
                    if (k == "corridorclearance" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float cc)) { _corridorClearance = Mathf.Max(0f, cc); LocationVoronoi.Invalidate(); }
                    // Keys in this inverted style default to on: any value other than exactly "0"
                    // or "false" enables them.
                    if (k == "islandremoval") _islandRemoval = !(v == "0" || v == "false");
                    if (k == "pocketremoval") _pocketRemoval = !(v == "0" || v == "false");
                    if (k == "hidelodmeshes") _hideLodMeshes = (v == "1" || v == "true");
                    if (k == "hidemist") _hideMist = (v == "1" || v == "true");
                    if (k == "lodunderground") _lodUnderground = !(v == "0" || v == "false");
                    if (k == "debugviz") { bool dv = (v == "1" || v == "true"); _debugViz = dv; DebugViz.Enabled = dv; }
                    if (k == "vizmode") _vizMode = v.Trim();
                    // Turning vegviz on also enables DebugViz, but turning it off leaves DebugViz
                    // as it was.
                    if (k == "vegviz") { _vegViz = (v == "1" || v == "true"); if (_vegViz) DebugViz.Enabled = true; }
                    if (k == "vegvizradius" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float vr)) DebugViz.Radius = vr;
                    if (k == "debugvizocclude") DebugViz.Occlude = (v == "1" || v == "true");
                    if (k == "overlap" && int.TryParse(v, out int ov)) _overlap = Mathf.Clamp(ov, 2, 16);
                    if (k == "fielddepthlo" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fdl)) _fieldDepthLo = Mathf.Max(0f, fdl);
                    if (k == "biomeblendradius" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float br)) _biomeBlendRadius = Mathf.Max(1f, br);
                    if (k == "biomeblendsmooth") _biomeBlendSmooth = !(v == "0" || v == "false");
                    if (k == "transitionblurpasses" && int.TryParse(v, out int tbp)) _transitionBlurPasses = Mathf.Max(0, tbp);
                    if (k == "fixpointmaxzones" && int.TryParse(v, out int fpmz)) _fixpointMaxZones = Mathf.Max(1, fpmz);
                    if (k == "coastfade" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float cf)) _coastFade = Mathf.Max(0f, cf);
                    if (k == "coaststrength" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float css)) _coastStrength = Mathf.Max(0f, css);
                    if (k == "riverprotect" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float orp)) _riverProtect = Mathf.Max(0f, orp);
                    if (k == "rivercore" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float rc)) _riverCore = Mathf.Clamp(rc, 0.01f, 1f);
                    if (k == "riveredge" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float re)) _riverEdge = Mathf.Clamp(re, 0f, 0.99f);
                    if (k == "riverdomeheight" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float rdh)) _riverDomeHeight = Mathf.Max(0f, rdh);
                    if (k == "riverbandfade" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float brf)) _riverBandFade = Mathf.Max(0.001f, brf);
                    // "sdf" or "1" selects blend mode 1; any other value selects 0.
                    if (k == "blendmode") _blendMode = (v == "sdf" || v == "1") ? 1 : 0;
                    // In the same way, "sequential" or "1" selects compose mode 1 and anything
                    // else selects 0.
                    if (k == "composemode") _composeMode = (v == "sequential" || v == "1") ? 1 : 0;
                    if (k == "eikonal") _eikonal = (v == "1" || v == "true");
                    if (k == "coarsexz" && int.TryParse(v, out int oc)) _coarseXZ = Mathf.Clamp(oc, 1, 64);
                    if (k == "coarsey" && int.TryParse(v, out int oy)) _coarseY = Mathf.Clamp(oy, 1, 64);
                    if (k == "bakecoarsexz" && int.TryParse(v, out int bcxz)) _bakeCoarseXZ = Mathf.Clamp(bcxz, 1, 64);
                    if (k == "bakecoarsey" && int.TryParse(v, out int bcy)) _bakeCoarseY = Mathf.Clamp(bcy, 1, 64);
                    if (k == "surfacefullres") _surfaceFullRes = !(v == "0" || v == "false");
                    if (k == "vanillaheight") _vanillaHeight = !(v == "0" || v == "false");
                }
            }
            else if (section.Equals("Bake", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var (k, v) in kvs)
                {
                    if (k == "bakeradius" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float bkr)) _bakeRadius = Mathf.Max(0f, bkr);
                    if (k == "bakestep" && int.TryParse(v, out int bks)) _bakeStep = Mathf.Clamp(bks, 1, 64);
                    if (k == "compressbake") _compressBake = !(v == "0" || v == "false");
                    if (k == "bakevanilla") _bakeVanilla = !(v == "0" || v == "false");
                    // On-disk bake format: 'grid' (default) or 'crossings' (run-list format).
                    if (k == "bakeformat") _bakeCrossings = v.Trim().Equals("crossings", StringComparison.OrdinalIgnoreCase);
                    // Noise pool size: clamped to 10..256; a change rebuilds the pool live.
                    if (k == "noise_count" && int.TryParse(v, out int nc))
                    {
                        // For example, 300 becomes 256 and 5 becomes 10.
                        nc = Mathf.Clamp(nc, 10, 256);
                        // The pool is rebuilt only when the clamped count differs from the current
                        // one.
                        if (nc != _noiseCount) RebuildNoisePool(nc);
                    }
                }
            }
            else if (!section.StartsWith("Mode:", StringComparison.OrdinalIgnoreCase)
                  && !section.StartsWith("Profile:", StringComparison.OrdinalIgnoreCase)
                  && !section.Equals("Pipeline", StringComparison.OrdinalIgnoreCase)
                  && Enum.TryParse<Heightmap.Biome>(section, out var biomeEnum))
            {
                // A biome section with no valid profile= line falls back to
                // TerrainProfile.Default.
                TerrainProfile tp = TerrainProfile.Default;
                foreach (var (k, v) in kvs)
                {
                    // 'profile' names the profile this biome uses; the first one that exists wins.
                    if (k == "profile" && namedProfiles.TryGetValue(v.Trim(), out var profile)) { tp = profile; break; }
                }
                // Each parsed biome gets its cave profile, built against the mode definitions, and
                // keeps its terrain profile for the parameter and vegetation passes.
                allBiomes[biomeEnum] = tp.ToCaveProfile(modeDefs);
                biomeTerrainProfiles[biomeEnum] = tp;
            }
        }

        // Pass 4: Pipeline section — ordered mode list (modes=A,B,...).
        var pipelineModeNames = new List<string>();
        foreach (var (section, kvs) in sections)
        {
            if (section.Equals("Pipeline", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var (k, v) in kvs)
                    if (k == "modes")
                    {
                        // Every modes= line adds its comma-separated names in order; empty entries
                        // such as those in "A,,B" are skipped.
                        foreach (string name in v.Split(','))
                        {
                            string t = name.Trim();
                            if (t.Length > 0) pipelineModeNames.Add(t);
                        }
                    }
            }
        }

        // Without a [Pipeline] section, derive the ordered distinct mode union from the named profiles.
        if (pipelineModeNames.Count == 0)
        {
            // The union is case-insensitive, so "Caves" and "caves" count as one mode, and the
            // first spelling seen is the one kept.
            var union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TerrainProfile tp in namedProfiles.Values)
                foreach (string m in tp.ModeNames)
                    if (union.Add(m)) pipelineModeNames.Add(m);
        }

        var pipeline = new List<ModeDefinition>();
        foreach (string modeName in pipelineModeNames)
        {
            // Names with no matching mode definition are skipped, and PipelineIndex records each
            // mode's slot in the final array.
            if (modeDefs.TryGetValue(modeName, out var def))
                { def.PipelineIndex = pipeline.Count; pipeline.Add(def); }
        }
        _pipeline = pipeline.ToArray();
        // Invalidate gradient/vanilla/composed-surface caches after every reload.
        ZoneGradCache.Clear(); VanillaHeight.Clear();
        ClearComposedSurfCache();

        // Build per-biome param arrays: _biomeParams[biome][pipelineIndex] = float[]
        var biomeParams = new Dictionary<Heightmap.Biome, float[][]>();
        foreach (var (biome, profile) in biomeTerrainProfiles)
        {
            // One slot per pipeline mode. Slots for modes the profile does not use stay null; for
            // example, with pipeline [A, B] and a profile that uses only B, the result is [null,
            // values].
            var pipelineParams = new float[_pipeline.Length][];
            allProfileParamOverrides.TryGetValue(profile.Name, out var modeOv);
            foreach (string modeName in profile.ModeNames)
            {
                // A profile mode that is undefined or has a negative pipeline index gets no
                // parameters.
                if (!modeDefs.TryGetValue(modeName, out var def) || def.PipelineIndex < 0) continue;
                int pi = def.PipelineIndex;
                int pct = def.ParamCount;
                var values = new float[pct];
                // Each value starts at the mode's default; for any parameter the profile overrides
                // by name, the override replaces it.
                for (int i = 0; i < pct; i++) values[i] = def.GetDefaultParam(i);
                // Per-(profile,mode) overrides from Profile lines.
                if (modeOv != null && modeOv.TryGetValue(modeName, out var ovp))
                {
                    string[] names = def.ParamNames;
                    for (int i = 0; i < pct; i++)
                        if (ovp.TryGetValue(names[i], out float ov)) values[i] = ov;
                }
                pipelineParams[pi] = values;
            }
            biomeParams[biome] = pipelineParams;
        }
        _biomeParams = biomeParams;

        // Biomes whose profile enables any mode count as modified for UI/stats.
        var modifiedSet = new HashSet<Heightmap.Biome>();
        foreach (var (biome, arr) in biomeParams)
        {
            foreach (var pp in arr)
                if (pp != null && pp.Length > 0 && pp[0] > 0f) { modifiedSet.Add(biome); break; }
        }
        _modifiedBiomes = modifiedSet;

        // Log resolved mode configs
        foreach (var (biome, arr) in biomeParams)
        {
            var parts = new List<string>();
            for (int i = 0; i < arr.Length && i < _pipeline.Length; i++)
            {
                if (arr[i] == null || arr[i].Length == 0) continue;
                // Logs each mode with its strength, for example "Ridges=0.5", or "(none)" when the
                // biome uses no pipeline mode.
                parts.Add($"{_pipeline[i].Name}={arr[i][0]:0.##}");  // strength
            }
            Log.LogInfo($"[PT-modes] {biome}: {(parts.Count > 0 ? string.Join(", ", parts) : "(none)")}");
        }

        // Runs after _pipeline and _biomeParams are assigned, because it reads both.
        WarnNyquistFrequencies();

        // Per-biome vegetation overrides. Only biomes that set a non-default value participate.
        var vegOv = new Dictionary<Heightmap.Biome, VegOverride>();
        foreach (var (biome, profile) in biomeTerrainProfiles)
            if (profile.VegDensity != 1f || profile.VegForestWiden != 0f || profile.VegInForest || profile.VegForestMax >= 0f || profile.VegGroupSize > 0 || profile.VegGroupRadius >= 0f || profile.VegTiltInherit >= 0f || profile.VegRandTilt >= 0f || profile.VegMaxTilt >= 0f || profile.VegConformMaxTilt >= 0f || profile.VegSupportRadius >= 0f || profile.VegVanillaHeight)
                vegOv[biome] = new VegOverride { density = profile.VegDensity, widen = profile.VegForestWiden, inForest = profile.VegInForest, forestMax = profile.VegForestMax, groupSize = profile.VegGroupSize, groupRadius = profile.VegGroupRadius, tiltInherit = profile.VegTiltInherit, randTilt = profile.VegRandTilt, maxTilt = profile.VegMaxTilt, conformMaxTilt = profile.VegConformMaxTilt, supportRadius = profile.VegSupportRadius, vanillaHeight = profile.VegVanillaHeight };
        _vegByBiome = vegOv;

        // Publish the rebuilt state.
        _modeDefinitions = modeDefs;
        _namedProfiles = namedProfiles;
        _biomeProfiles = allBiomes;
        Log.LogInfo($"[ProceduralTerrain] Config reloaded: {modeDefs.Count} modes, {namedProfiles.Count} profiles, {allBiomes.Count} biomes, pipeline={_pipeline.Length}.");
    }

    // Warns once per mode.freq per load when a frequency parameter is above 1/(3·cell·_scale),
    // where coarse evaluation would alias it into facets.
    static void WarnNyquistFrequencies()
    {
        if (_pipeline == null) return;
        // A missing scale counts as 1.
        float scale = _scale ?? 1f;
        float coarse = CellVox * scale;
        // Features shorter than three coarse cells are flagged. For example, with a coarse cell of
        // 4 wu the threshold is 12 wu, so a frequency of 0.1 (a wavelength of 10 wu) triggers a
        // warning.
        float thresh = 3f * coarse;
        var warned = new HashSet<string>();
        foreach (ModeDefinition def in _pipeline)
        {
            int pi = def.PipelineIndex;
            string[] names = def.ParamNames;
            for (int p = 0; p < def.ParamCount; p++)
            {
                string pname = p < names.Length ? names[p].ToLowerInvariant() : "";
                // Only parameters whose name contains "freq" are checked.
                if (!pname.Contains("freq")) continue;
                // The check starts from the mode default and raises it to the largest value any
                // biome sets, so one warning covers the worst case.
                float freq = def.GetDefaultParam(p);
                foreach (var kv in _biomeParams)
                {   // warn on the highest frequency any biome uses
                    float[] vals = pi >= 0 && pi < kv.Value.Length ? kv.Value[pi] : null;
                    if (vals != null && p < vals.Length && vals[p] > freq) freq = vals[p];
                }
                // A non-positive frequency would give an infinite or negative wavelength, so it is
                // skipped.
                if (freq <= 0f) continue;
                float wavelength = 1f / freq;
                // warned.Add returns false for a mode.param pair already reported, which limits
                // each pair to one warning per call.
                if (wavelength < thresh && warned.Add(def.Name + "." + pname))
                    Log.LogWarning($"[ProceduralTerrain] Nyquist: {def.Name}.{names[p]}={freq:G3} → ~{wavelength:F1}wu feature vs {coarse:F1}wu coarse cell (want ≥{thresh:F1}wu). If XZ-spatial it will facet under coarse bake — lower the frequency, lower coarseXZ/coarseY, or make the mode full-res.");
            }
        }
    }

    // ====================== Config ======================

    static void WriteDefaultBiomeConfig(string path)
    {
        // Creates the config folder first so that the write does not fail on a fresh install.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Bootstrap a fresh install from the embedded default config.
        File.WriteAllText(path, ReadEmbeddedConfig("ProceduralTerrain.biomes.cfg"));
        Log.LogInfo($"[ProceduralTerrain] Wrote default biome config to {path}");
    }

    static void WatchBiomeConfig()
    {
        // Stores the current last-write times as the reference for later change checks.
        _configLastWrite = File.GetLastWriteTimeUtc(ConfigPath);
        // DateTime.MinValue stands for a client.cfg that did not exist when the write times were
        // stored.
        _clientConfigLastWrite = File.Exists(ClientConfigPath) ? File.GetLastWriteTimeUtc(ClientConfigPath) : DateTime.MinValue;
    }

    // ====================== Noise init ======================

    static void InitNoise()
    {
        // Runs only once; later calls keep the existing fields even if the seed would now be
        // different.
        if (_noisePool != null) return;
        // noise seed derived from the world seed, so the same world seed gives the same terrain everywhere.
        int seed = WorldSeed();
        // The same seed plus offset always gives the same field. Each field uses its own offset so
        // that no two fields repeat each other.
        FastNoiseLite MakeNoise(int offset)
        {
            var n = new FastNoiseLite(seed + offset);
            n.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
            // With frequency fixed at 1, the coordinates callers pass in alone set the noise
            // scale.
            n.SetFrequency(1f);
            return n;
        }
        Log.LogInfo($"[ProceduralTerrain] noise seed={seed} (world seed string, portable)");
        // Domain-warp fields.
        _warpX = MakeNoise(2); _warpZ = MakeNoise(3);
        _warpX2 = MakeNoise(13); _warpZ2 = MakeNoise(14); _warpY = MakeNoise(15);
        _warpY2 = MakeNoise(16);
        // heightmap-input field warp
        _hmWarpX = MakeNoise(4); _hmWarpZ = MakeNoise(5);
        // The pool is built last and uses _noiseCount, which a Bake section may already have set.
        RebuildNoisePool(_noiseCount);
    }
}
