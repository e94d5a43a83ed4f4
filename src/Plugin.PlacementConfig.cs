/*
 * Builds, loads and hot-reloads the placement rules for cave content, plus the vegetation and
 * location settings that share their file, and binds each rule's prefab names to the live scene.
 * LoadPlacementConfig splits the file, or lines supplied by the server, into sections. It turns
 * Placement sections into rules through ParsePlacement and falls back to the built-in set. It then
 * clears the resolved flag so that ResolvePlacements rebinds prefabs once a scene exists, and
 * WatchPlacementConfigReload triggers reloads when the file's timestamp changes. The rest are
 * shared helpers for scale, seed, noise, FIFO-bounded caches and column decoding, plus the Awake
 * entry point that orders setup before patching.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using UnityEngine;
using Voxheim.Core;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The BUILT-IN rules (ant-caves): what PT floored by default before
        /// config-driven placement.
        /// </summary>
        internal static List<Placement> BuildBuiltinPlacements()
        {
            // Every built-in rule is limited to the Mountain biome; the rules built with object
            // initializers below take their own copy of this set.
            HashSet<Heightmap.Biome> mtn = new HashSet<Heightmap.Biome> { Heightmap.Biome.Mountain };
            List<Placement> l = new List<Placement>();
            // The fourth argument is passed by position; it is 0 for the loose surface pickups and
            // 1 or 4 for the floor-only deposits below.
            l.Add(MakeObjectPlacement(
                name: "tin", cands: new[] { "MineRock_Tin" }, weight: 10f, 0f,
                floorOnly: false,
                depthMin: 0f, depthFull: 60f, spacing: 4f, biomes: mtn));
            l.Add(MakeObjectPlacement(
                name: "flint", cands: new[] { "Pickable_Flint" }, weight: 7f, 0f,
                floorOnly: false,
                depthMin: 0f, depthFull: 60f, spacing: 4f, biomes: mtn));
            l.Add(MakeObjectPlacement(
                name: "obsidian", cands: new[] { "MineRock_Obsidian" }, weight: 4f, 0f,
                floorOnly: false,
                depthMin: 0f, depthFull: 60f, spacing: 4f, biomes: mtn));
            l.Add(MakeObjectPlacement(
                name: "copper", cands: new[] { "rock4_copper" }, weight: 10f, 1f,
                floorOnly: true,
                depthMin: 0f, depthFull: 60f, spacing: 6f, biomes: mtn));
            l.Add(MakeObjectPlacement(
                name: "muddyscrap", cands: new[] { "mudpile2", "mudpile" }, weight: 10f, 4f,
                floorOnly: true,
                depthMin: 0f, depthFull: 60f, spacing: 4f, biomes: mtn));
            l.Add(MakeObjectPlacement(
                name: "silver", cands: new[] { "silvervein" }, weight: 2f, 4f,
                floorOnly: true,
                depthMin: 0f, depthFull: 60f, spacing: 4f, biomes: mtn));
            // The giant relics need Prob, Cap, Upright and ZoneChance, which the helper does not
            // take, so they are built directly. DepthMin 40 keeps them out of shallow caves, and
            // Spacing 40 with Cap 1 allows at most one per cap scope.
            l.Add(new Placement
            {
                Name = "giant_sword", Kind = PlacementKind.Object,
                Biomes = new HashSet<Heightmap.Biome>(mtn),
                PrefabCands = new[] { "giant_sword1", "giant_sword2" },
                Weight = 1f, Prob = 0.02f, Cap = 1, Spacing = 40f, FloorOnly = true, Upright = true,
                DepthMin = 40f, ZoneChance = 0.20f,
            });
            l.Add(new Placement
            {
                Name = "giant_helmet", Kind = PlacementKind.Object,
                Biomes = new HashSet<Heightmap.Biome>(mtn),
                PrefabCands = new[] { "giant_helmet1", "giant_helmet2" },
                Weight = 1f, Prob = 0.02f, Cap = 1, Spacing = 40f, FloorOnly = true, Upright = true,
                DepthMin = 40f, ZoneChance = 0.20f,
            });
            // The wolf spawner is the only built-in spawner with a creature override; a null
            // creature leaves CreatureHash at 0 after resolution.
            l.Add(MakeSpawnerPlacement("wolf", new[] { "Spawner_Ulv" }, creature: "Wolf", weight: 8f, cap: 7));
            l.Add(MakeSpawnerPlacement("fenring", new[] { "Spawner_Fenring" }, creature: null, weight: 1f, cap: 2));
            l.Add(MakeSpawnerPlacement("golem", new[] { "Spawner_StoneGolem" }, creature: null, weight: 1f, cap: 1));
            // Bats use an initializer because they need Prob 0.02 and a large cap of 20.
            l.Add(new Placement
            {
                Name = "bat", Kind = PlacementKind.Spawner,
                Biomes = new HashSet<Heightmap.Biome>(mtn),
                PrefabCands = new[] { "Spawner_Bat" },
                Weight = 1f, Prob = 0.02f, Cap = 20, Spacing = 4f, DepthFull = 60f,
            });
            return l;
        }

        /// <summary>For live tuning: re-resolve _placements against the scene on next query</summary>
        internal static void InvalidatePlacementResolution()
        {
            // Only the flag is cleared; the next ResolvePlacements call rebuilds Resolved and
            // CreatureHash for every rule in _placements.
            _placementsResolved = false;
        }

        /// <summary>One placements.cfg section</summary>
        /// <param name="name">The section name</param>
        /// <param name="kvs">The section's key=value pairs</param>
        internal static Placement ParsePlacement(string name, List<(string, string)> kvs)
        {
            // Parsing with the invariant culture makes "0.5" read the same on every locale, and a
            // comma is never taken as a decimal separator.
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            float F(string s, float dv)
            {
                float r;
                // A value that fails to parse keeps the field's current value: "weight=abc" leaves
                // Weight unchanged instead of zeroing it.
                return float.TryParse(s, System.Globalization.NumberStyles.Float, inv, out r) ? r : dv;
            }
            Placement p = new Placement { Name = name };
            bool hasKind = false, enabled = true;
            // Keys are applied in file order, so a repeated key overrides the earlier one. Biome
            // lines add to the set rather than replacing it, and keys not listed in the switch are
            // ignored.
            foreach (var kv in kvs)
            {
                string k = kv.Item1, v = kv.Item2;
                switch (k)
                {
                    // Switches that default to true (enabled, floor, surface) count anything
                    // except "0" or "false" as true, so "yes" or "2" enables.
                    case "enabled": enabled = v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase); break;
                    case "kind":
                        // An unknown kind rejects the whole section at once, and any keys after it
                        // are never read.
                        if (v.Equals("spawner", StringComparison.OrdinalIgnoreCase)) p.Kind = PlacementKind.Spawner;
                        else if (v.Equals("object", StringComparison.OrdinalIgnoreCase)) p.Kind = PlacementKind.Object;
                        else { Log.LogWarning("[PT-cave] placement '" + name + "': unknown kind '" + v + "' (object|spawner)."); return null; }
                        hasKind = true; break;
                    case "biome":
                        foreach (string b in v.Split(','))
                        {
                            string bt = b.Trim();
                            if (bt.Length == 0) continue;
                            // "*" or "all" adds every Biome enum value, including any combined or
                            // None members the enum defines.
                            if (bt == "*" || bt.Equals("all", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (Heightmap.Biome x in (Heightmap.Biome[])Enum.GetValues(typeof(Heightmap.Biome))) p.Biomes.Add(x);
                                continue;
                            }
                            Heightmap.Biome bx;
                            if (Enum.TryParse(bt, true, out bx)) p.Biomes.Add(bx);
                            else Log.LogWarning("[PT-cave] placement '" + name + "': unknown biome '" + bt + "'.");
                        }
                        break;
                    case "chassis": case "prefab":
                        // Splits "a, b,,c" into ["a","b","c"]: entries are trimmed and empty ones
                        // dropped. Each chassis= or prefab= line replaces the earlier list.
                        p.PrefabCands = System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Select(v.Split(','), x => x.Trim()),
                                x => x.Length > 0));
                        break;
                    case "creature": p.CreatureOverride = string.IsNullOrWhiteSpace(v) ? null : v.Trim(); break;
                    case "weight": p.Weight = F(v, p.Weight); break;
                    case "prob": p.Prob = F(v, p.Prob); break;
                    // Cap and WallMinClump go through float parsing and are truncated, so "2.9"
                    // gives 2 and "-1.5" gives -1.
                    case "cap": p.Cap = (int)F(v, p.Cap); break;
                    case "spacing": p.Spacing = F(v, p.Spacing); break;
                    case "depthmin": p.DepthMin = F(v, p.DepthMin); break;
                    case "depthfull": p.DepthFull = F(v, p.DepthFull); break;
                    case "zonechance": p.ZoneChance = F(v, p.ZoneChance); break;
                    case "floor": p.FloorOnly = v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase); break;
                    case "embed": p.Embed = F(v, p.Embed); break;
                    case "cover": p.Cover = F(v, p.Cover); break;
                    case "lift": p.Lift = F(v, p.Lift); break;
                    // Switches that default to false (upright, hang, noalign, facenormal, inert,
                    // wall, wallonly) need exactly "1" or a case-insensitive "true"; "yes" leaves
                    // them false.
                    case "upright": p.Upright = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "surface": p.Surface = v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase); break;
                    case "miny": p.MinY = F(v, p.MinY); break;
                    case "maxy": p.MaxY = F(v, p.MaxY); break;
                    case "minnormaly": p.MinNormalY = F(v, p.MinNormalY); break;
                    case "randtilt": p.RandTilt = F(v, p.RandTilt); break;
                    case "biomepure": p.BiomePure = F(v, p.BiomePure); break;
                    case "atriumonly": p.AtriumOnly = F(v, p.AtriumOnly); break;
                    case "minabovevanilla": p.MinAboveVanilla = F(v, p.MinAboveVanilla); break;
                    case "hang": p.Hang = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "noalign": p.NoAlign = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "facenormal": p.FaceNormal = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "inert": p.Inert = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "lightrange": p.LightRange = F(v, p.LightRange); break;
                    case "jitteryaw": p.JitterYaw = F(v, p.JitterYaw); break;
                    case "jitterpos": p.JitterPos = F(v, p.JitterPos); break;
                    case "jitterscale": p.JitterScale = F(v, p.JitterScale); break;
                    case "wall": p.Wall = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "wallonly": p.WallOnly = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "wallslopemin": p.WallSlopeMin = F(v, p.WallSlopeMin); break;
                    case "wallminclump": p.WallMinClump = (int)F(v, p.WallMinClump); break;
                    case "birdlandchance": p.BirdLandChance = F(v, p.BirdLandChance); break;
                    case "birdlandduration": p.BirdLandDuration = F(v, p.BirdLandDuration); break;
                    case "birdnoisemin": p.BirdNoiseMin = F(v, p.BirdNoiseMin); break;
                    case "birdnoisemax": p.BirdNoiseMax = F(v, p.BirdNoiseMax); break;
                    case "birdflyrange": p.BirdFlyRange = F(v, p.BirdFlyRange); break;
                    case "birdminalt": p.BirdMinAlt = F(v, p.BirdMinAlt); break;
                    case "birdmaxalt": p.BirdMaxAlt = F(v, p.BirdMaxAlt); break;
                    case "birdmodel": p.BirdModel = string.IsNullOrWhiteSpace(v) ? null : v.Trim(); break;
                    case "rotx": p.RotX = F(v, p.RotX); break;
                    case "roty": p.RotY = F(v, p.RotY); break;
                    case "rotz": p.RotZ = F(v, p.RotZ); break;
                    case "clusterfreq": p.ClusterFreq = F(v, p.ClusterFreq); break;
                    case "clusterthresh": p.ClusterThresh = F(v, p.ClusterThresh); break;
                }
            }
            // The order of these checks decides which warning is logged. A disabled section is
            // reported at info level even when it is also incomplete, and every rejection returns
            // null, which the caller drops.
            if (!enabled) { Log.LogInfo("[PT-cave] placement '" + name + "': enabled=false — skipped."); return null; }
            if (!hasKind) { Log.LogWarning("[PT-cave] placement '" + name + "': missing kind= (object|spawner)."); return null; }
            if (p.Biomes.Count == 0) { Log.LogWarning("[PT-cave] placement '" + name + "': no biome= — rule is inert."); return null; }
            if (p.PrefabCands.Length == 0) { Log.LogWarning("[PT-cave] placement '" + name + "': no prefab=/chassis=."); return null; }
            return p;
        }

        /// <summary>
        /// Resolving placements is gated on ZNetScene.instance. Idempotent.
        /// </summary>
        private static void ResolvePlacements()
        {
            // Once it has succeeded, this is a no-op until InvalidatePlacementResolution clears
            // the flag.
            if (_placementsResolved) return;
            ZNetScene scene = ZNetScene.instance;
            // Without a scene the flag stays false, so a later call retries instead of caching
            // empty pools.
            if (scene == null) return;
            foreach (Placement p in _placements)
            {
                List<GameObject> found = new List<GameObject>();
                List<string> missing = new List<string>();
                foreach (string c in p.PrefabCands)
                {
                    GameObject g = scene.GetPrefab(c);
                    if (g != null) found.Add(g); else missing.Add(c);
                }
                // A rule whose candidates are all missing ends up with an empty Resolved array
                // rather than null.
                p.Resolved = found.ToArray();
                // A hash of 0 is the "no override" marker that the log line below also tests.
                p.CreatureHash = string.IsNullOrEmpty(p.CreatureOverride) ? 0 : p.CreatureOverride.GetStableHashCode();
                // ALWAYS log the resolve result: a wrong prefab name fails SILENTLY (the rule spawns
                // nothing).
                string cr = p.CreatureHash != 0 ? " → " + p.CreatureOverride : "";
                string miss = missing.Count > 0 ? "  MISSING (won't resolve): [" + string.Join(",", missing) + "]" : "";
                Log.LogInfo(string.Format("[PT-cave] resolve {0} ({1}): pool={2}/{3} [{4}]{5}{6}",
                    p.Name, p.Kind, found.Count, p.PrefabCands.Length,
                    string.Join(",", found.ConvertAll(g => g.name).ToArray()), cr, miss));
            }
            // Set only after every rule has been resolved, so an exception partway through leaves
            // resolution to be retried.
            _placementsResolved = true;
        }

        /// <summary>The placement config's full path.</summary>
        internal static string PlacementConfigPath
        {
            get { return System.IO.Path.Combine(PTConfigDir, "placements.cfg"); }
        }

        /// <summary>
        /// Parse placements.cfg: [CaveContent] → content fractions; [Placement:NAME] → authored rules;
        /// [Vegetation] and [Location] → their settings. No Placement sections → the built-in rules
        /// when cave content is enabled.
        /// </summary>
        internal static void LoadPlacementConfig()
        {
            string path = PlacementConfigPath;
            // The default file is written before reading, so a missing file loads the embedded
            // defaults on first run. When server lines are present they replace the file's
            // content, although the file is still created and its timestamp recorded.
            if (!System.IO.File.Exists(path)) WriteDefaultPlacementConfig(path);
            string[] lines = _serverPlacementLines ?? System.IO.File.ReadAllLines(path);
            // Section parse (comments/whitespace stripped, '#' honoured).
            List<(string Section, List<(string, string)> Kvs)> sections =
                new List<(string, List<(string, string)>)>();
            List<(string, string)> cur = null;
            foreach (string rawLine in lines)
            {
                string t = rawLine.Trim();
                // Only lines whose first non-blank character is '#' are whole-line comments; text
                // before the first section header is ignored by the cur == null check below.
                if (t.Length == 0 || t[0] == '#') continue;
                // "[Placement:ore]" becomes the section "Placement:ore". Repeated headers produce
                // separate entries, so two sections with the same name both yield rules.
                if (t[0] == '[') { cur = new List<(string, string)>(); sections.Add((t.Trim('[', ']').Trim(), cur)); continue; }
                if (cur == null) continue;
                int eq = t.IndexOf('='); if (eq < 0) continue;
                string val = t.Substring(eq + 1);
                // Inline comments are cut at the first '#' in the value, so values cannot contain
                // '#'. Keys are lower-cased; values keep their case.
                int hash = val.IndexOf('#'); if (hash >= 0) val = val.Substring(0, hash);
                cur.Add((t.Substring(0, eq).Trim().ToLowerInvariant(), val.Trim()));
            }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var parsedPlacements = new List<Placement>();
            foreach (var section in sections)
            {
                string name = section.Section;
                List<(string Key, string Val)> kvs = section.Kvs;
                if (name.StartsWith("Placement:", StringComparison.OrdinalIgnoreCase))
                {
                    // The rule name is the text after the prefix, trimmed: "[Placement: tin ]"
                    // gives "tin".
                    Placement p = ParsePlacement(name.Substring("Placement:".Length).Trim(), kvs);
                    if (p != null) parsedPlacements.Add(p);
                    continue;
                }
                if (name.Equals("CaveContent", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var kv in kvs)
                    {
                        string key = kv.Key, val = kv.Val;
                        // Unlike the placement switches, this needs exactly "1" or lower-case
                        // "true"; "True" turns cave content off. Keys missing from a section leave
                        // the current static value untouched across reloads.
                        if (key == "enabled") { _caveContent = (val == "1" || val == "true"); continue; }
                        float v; int iv;
                        // Negative numbers are floored at 0, so objectprob=-0.1 stores 0; a value
                        // that fails to parse is skipped.
                        if (key == "objectprob" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { _ccObjectProb = Mathf.Max(0f, v); continue; }
                        if (key == "objectcap" && int.TryParse(val, out iv)) { _ccObjectCap = Mathf.Max(0, iv); continue; }
                        if (key == "objectspacing" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { _ccObjectSpacing = Mathf.Max(0f, v); continue; }
                        if (key == "spawnerprob" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { _ccSpawnerProb = Mathf.Max(0f, v); continue; }
                        if (key == "spawnercap" && int.TryParse(val, out iv)) { _ccSpawnerCap = Mathf.Max(0, iv); continue; }
                        if (key == "spawnerspacing" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { _ccSpawnerSpacing = Mathf.Max(0f, v); continue; }
                    }
                    continue;
                }
                if (name.Equals("Vegetation", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var kv in kvs)
                    {
                        string key = kv.Key, val = kv.Val; float v;
                        if (key == "disable") { bool b = (val == "1" || val == "true"); _disableVegetation = b; continue; }
                        if (key == "conform") { _vegetationConform = !(val == "0" || val == "false"); continue; }
                        // Out-of-range input is clamped rather than rejected: maxtilt=120 stores
                        // 90 and supportradius=12 stores 8.
                        if (key == "maxtilt" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { _vegMaxTilt = Mathf.Clamp(v, 0f, 90f); continue; }
                        if (key == "supportradius" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { _vegSupportRadius = Mathf.Clamp(v, 0.5f, 8f); continue; }
                    }
                    continue;
                }
                if (name.Equals("Location", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var kv in kvs)
                    {
                        string key = kv.Key, val = kv.Val; float v;
                        if (key == "protectlocations") { _protectLocations = !(val == "0" || val == "false"); continue; }
                        if (key == "applygroundwork") { _applyGroundwork = !(val == "0" || val == "false"); continue; }
                        if (key == "flatplanelocations") { _flatPlaneLocations = !(val == "0" || val == "false"); continue; }
                        if (key == "locdomeheight" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { _locDomeHeight = Mathf.Max(0f, v); continue; }
                        // The fade widths are kept at 0.001 or more, so a configured 0 or a
                        // negative number still stores a small positive value.
                        if (key == "locbandfade" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { _locBandFade = Mathf.Max(0.001f, v); continue; }
                        if (key == "locfadedist" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { LocFadeR = Mathf.Max(0.001f, v); continue; }
                        if (key == "locminradius" && float.TryParse(val, System.Globalization.NumberStyles.Float, inv, out v)) { LocProtectR = Mathf.Max(0f, v); continue; }
                    }
                    continue;
                }
            }
            // Authored rules replace the built-ins entirely; with no valid Placement section the
            // built-ins are used only when cave content is enabled, otherwise the list is empty.
            _placements = parsedPlacements.Count > 0 ? parsedPlacements :
                _caveContent ? BuildBuiltinPlacements() : new List<Placement>();
            // The new list has no resolved prefabs yet, so the next ResolvePlacements call must
            // rebind it.
            InvalidatePlacementResolution();
            _placementCfgLastWrite = System.IO.File.GetLastWriteTimeUtc(path);
            Log.LogInfo(string.Format(
                "[ProceduralTerrain] Placement config loaded: {0} placements, cavecontent={1}, veg(conform={2},maxTilt={3:F0},disable={4}), loc(protect={5},fadeDist={6:F0},minRadius={7:F0},domeH={8:F0}).",
                _placements.Count, _caveContent, _vegetationConform, _vegMaxTilt, _disableVegetation,
                _protectLocations, LocFadeR, LocProtectR, _locDomeHeight));
        }

        /// <summary>Reloads the placement config when its file changed; true if it was reloaded.</summary>
        internal static bool WatchPlacementConfigReload()
        {
            DateTime w = System.IO.File.GetLastWriteTimeUtc(PlacementConfigPath);
            // Any difference counts, including an older timestamp. Deleting the file also changes
            // the reported time, and the reload then writes the default file again.
            if (w == _placementCfgLastWrite) return false;
            _placementCfgLastWrite = w; LoadPlacementConfig(); return true;
        }

        /// <summary>Write the embedded default placement config.</summary>
        /// <param name="path">The exact file path to write</param>
        private static void WriteDefaultPlacementConfig(string path)
        {
            // Creates the config directory when needed; it does nothing if the directory already
            // exists.
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path,
                ReadEmbeddedConfig("ProceduralTerrain.placements.cfg"));
            Log.LogInfo("[ProceduralTerrain] Wrote default placement config to " + path);
        }

        /// <summary>The config override wins, else the reflected scale field, else 1</summary>
        internal static float ActiveScale()
        {
            // Non-positive values fall through: with _scale unset and the reflected field at 2 the
            // result is 2, and with both at 0 it is 1.
            if (_scale is float s && s > 0f) return s;
            if (_scaleField != null && _scaleField.GetValue(null) is float f && f > 0f) return f;
            return 1f;
        }

        /// <summary>
        /// Bitmask of Heightmap.Biome slots whose metric row has atriumradius>0 — DERIVED from
        /// _biomeParams, NEVER hardcoded, because a live biomes.cfg may give ANY
        /// biome an atrium. Zero configured atriums → 0.
        /// </summary>
        internal static int AtriumBiomeMask()
        {
            int m = 0;
            // Biome values are combined as bit flags, so Mountain and Swamp rows with a positive
            // atrium radius give (int)Mountain | (int)Swamp.
            foreach (KeyValuePair<Heightmap.Biome, float[][]> kv in _biomeParams)
            {
                float[][] p = kv.Value;
                if (p == null) continue;
                // Rows that are null or too short to hold slot 56 are skipped without counting as
                // atrium biomes.
                for (int ch = 0; ch < p.Length; ch++)
                {
                    // Slot 56 is atriumradius. One positive channel is enough to mark the
                    // biome, hence the break.
                    if (p[ch] != null && p[ch].Length > 56 && p[ch][56] > 0f)
                    {
                        m |= (int)kv.Key; break;
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Coarse cell size (voxels per SDF-field cell per XZ axis): the per-thread override when set,
        /// else the configured _coarseXZ.
        /// </summary>
        internal static int CellVox
        {
            get
            {
                // A positive override wins; when neither value is at least 1 the result is clamped
                // to 1, so callers never get a zero or negative cell size.
                int v = _coarseOverrideXZ > 0 ? _coarseOverrideXZ : _coarseXZ;
                return v >= 1 ? v : 1;
            }
        }

        /// <summary>Vertical cell size: the per-thread Y override, else the configured _coarseY.</summary>
        internal static int CellVoxY
        {
            get
            {
                // Same rule as CellVox for the vertical axis: an unset override with _coarseY 0
                // gives 1.
                int v = _coarseOverrideY > 0 ? _coarseOverrideY : _coarseY;
                return v >= 1 ? v : 1;
            }
        }

        /// <summary>
        /// The key named in the rolling HUD hint.
        /// </summary>
        internal static string RollingHudKey
        {
            get { return "F8"; }
        }

        /// <summary>The world seed, or 12345 when no world is loaded</summary>
        internal static int WorldSeed()
        {
            // Null-conditional access covers both a missing generator and a missing world.
            World w = WorldGenerator.instance?.m_world;
            return w != null ? w.m_seed : 12345;
        }

        /// <summary>Rebuild the seed-derived noise pool.</summary>
        /// <param name="count">The number of noise channels to allocate</param>
        internal static void RebuildNoisePool(int count)
        {
            // The count is stored before the pool is built, so the two agree once _noisePool is
            // assigned.
            _noiseCount = count;
            int seed = WorldSeed();
            FastNoiseLite[] np = new FastNoiseLite[count];
            for (int ch = 0; ch < count; ch++)
            {
                // Each channel gets its own seed offset: with world seed 0, channel 2 uses 0 +
                // 1337 + 2*7919 = 17175.
                FastNoiseLite n = new FastNoiseLite(seed + 1337 + ch * 7919);
                n.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                // Frequency 1 means callers scale the coordinates themselves before sampling.
                n.SetFrequency(1f);
                np[ch] = n;
            }
            // The array is filled before it is published, so readers see either the old pool or
            // the complete new one, never a partly built array.
            _noisePool = np;
        }

        /// <summary>Publish the highest renderable terrain floor seen in cell `cell`.</summary>
        /// <param name="cell">The flat cell index within the mode's coarse grid</param>
        /// <param name="floorY">Terrain height sample to merge as the running max</param>
        internal static void RecordModeFloor(int cell, float floorY)
        {
            float[] arr = _composeModeFloorY;
            // The unsigned cast turns a negative index into a huge value, so one comparison
            // rejects both -1 and indices past the end. A null array means no mode grid is active,
            // and the call does nothing.
            if (arr != null && (uint)cell < (uint)arr.Length && floorY > arr[cell])
                arr[cell] = floorY;
        }

        /// <summary>
        /// The decoded band sign-change crossing height(s) at a world column.
        /// Empty when no field is cached for that column (or no crossing is within it) — never
        /// triggers a build.
        /// </summary>
        internal static List<float> DecodeColumnCrossings(float worldX, float worldZ)
        {
            List<float> res = new List<float>();
            float sc = ActiveScale();
            (int oX, int oZ) = ZoneOriginFromWorld(worldX, worldZ, sc);
            // The cache key is the zone origin formatted as "x,z", the same form that entries are
            // stored under.
            string key = oX.ToString() + "," + oZ.ToString();
            Plugin.ZoneField f;
            if (!_sdfCache.TryGetValue(key, out f)) return res;
            // World coordinates are divided by scale and rounded to the nearest voxel before the
            // origin is subtracted: world x 10.4 at scale 2 rounds 5.2 to 5.
            int lx = UnityEngine.Mathf.RoundToInt(worldX / sc) - oX;
            int lz = UnityEngine.Mathf.RoundToInt(worldZ / sc) - oZ;
            if (lx < 0 || lx >= f.width || lz < 0 || lz >= f.width) return res;
            // Columns are stored x-major in a square grid of width by width.
            int col = lx * f.width + lz;
            int start = f.colStart[col];
            // A negative start marks a column with no stored band samples.
            if (start < 0) return res;
            int len = f.colLen[col], off = f.colOff[col];
            sbyte prev = f.band[off];
            for (int i = 1; i < len; i++)
            {
                sbyte cur = f.band[off + i];
                // A crossing is a change between negative and non-negative, so 0 counts as
                // outside.
                if ((prev < 0) != (cur < 0) && prev != cur)
                {
                    // Linear interpolation of the zero point: prev -3 and cur 5 give frac 3/8 =
                    // 0.375. Prev -2 and cur 0 give frac 1, which puts the crossing on the current
                    // sample.
                    float frac = -prev / (float)(cur - prev);
                    // The sample index is offset by the column's start and the field's lower
                    // extent, then scaled back to world units.
                    res.Add((f.extLo + (start + i - 1) + frac) * sc);
                }
                prev = cur;
            }
            return res;
        }

        /// <summary>Bounded cache insert (FIFO): evicts the oldest analytic fields.</summary>
        /// <param name="key">Insert key</param>
        /// <param name="f">The zone field to store</param>
        internal static void PutSdf(string key, Plugin.ZoneField f)
        {
            // The entry is stored before eviction, so the cache can briefly hold one entry above
            // the cap.
            _sdfCache[key] = f;
            _sdfOrder.Enqueue(key);
            // The oldest keys are evicted first until the count is within SdfCacheCap or the order
            // queue runs out.
            while (_sdfCache.Count > SdfCacheCap && _sdfOrder.TryDequeue(out string old))
            {
                // The key just inserted is never removed, even if an older copy of it in the queue
                // reaches the front.
                if (!old.Equals(key)) _sdfCache.TryRemove(old, out _);
            }
        }

        /// <summary>
        /// Bounded cache insert (FIFO): evicts the oldest surface height columns.
        /// </summary>
        /// <param name="key">Insert key</param>
        /// <param name="v">The surface height column value to store</param>
        internal static void PutSurfH(
            (int wx,
            int wz) key,
            (int, int, float, float[]) v)
        {
            // Unlike the other two caches, this dictionary and queue are changed under one lock so
            // the insert and its evictions happen together.
            lock (_surfHCache)
            {
                _surfHCache[key] = v;
                _surfHOrder.Enqueue(key);
                while (_surfHCache.Count > SurfHCacheCap && _surfHOrder.Count > 0)
                {
                    (int, int) old = _surfHOrder.Dequeue();
                    // As in PutSdf, the new key survives its own eviction pass.
                    if (!old.Equals(key)) _surfHCache.Remove(old);
                }
            }
        }

        /// <summary>Bounded cache insert (FIFO): evicts the oldest zone-face cache entries.</summary>
        /// <param name="key">Insert key</param>
        /// <param name="c">The zone-face cache value to store</param>
        internal static void PutZoneFace(
            (int, int) key,
            ZoneFaceCache c)
        {
            // Same FIFO scheme as PutSdf, bounded by ZoneFaceCap.
            _zoneFaceCache[key] = c;
            _zoneFaceOrder.Enqueue(key);
            while (_zoneFaceCache.Count > ZoneFaceCap && _zoneFaceOrder.TryDequeue(out (int, int) old))
            {
                if (!old.Equals(key)) _zoneFaceCache.TryRemove(old, out _);
            }
        }

        /// <summary>
        /// Searches rings of growing radius for the nearest ocean sample; inland is the unit
        /// direction pointing away from it.
        /// </summary>
        private static bool CanalNearestOcean(WorldGenerator wg, float wx, float wz, float maxR, out Vector2 inland)
        {
            inland = Vector2.zero;
            // Rings are probed every 8 units out to maxR; a maxR below 8 probes nothing and
            // returns false.
            for (float r = 8f; r <= maxR; r += 8f)
            {
                // The sample count grows with the radius but never drops below 8: r=8 gives 8
                // samples, r=40 gives 10 and r=100 gives 25.
                int n = Mathf.Max(8, Mathf.RoundToInt(r / 4f));
                float best = float.MaxValue; Vector2 at = Vector2.zero; bool any = false;
                for (int i = 0; i < n; i++)
                {
                    float ang = i * (Mathf.PI * 2f) / n;
                    float px = wx + r * Mathf.Cos(ang), pz = wz + r * Mathf.Sin(ang);
                    if (wg.GetBiome(px, pz, 0.02f, false) == Heightmap.Biome.Ocean)
                    {
                        float d = (px - wx) * (px - wx) + (pz - wz) * (pz - wz);
                        // All samples lie on the same ring, so their distances are equal apart
                        // from rounding, and in practice the first ocean sample in angle order
                        // wins.
                        if (d < best) { best = d; at = new Vector2(px - wx, pz - wz); any = true; }
                    }
                }
                // The search stops at the first ring that contains any ocean, so the direction
                // points away from the closest ring with water.
                if (any) { inland = (-at).normalized; return true; }
            }
            return false;
        }

        void Awake()
        {
            // The logger is assigned first because every path below, including the early exits,
            // writes to Log.
            Log = Logger;
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            // Without the required host plugin nothing is registered or patched, and the plugin
            // stays inert.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.bogey.voxheim")) { Log.LogInfo("[ProceduralTerrain] Voxheim absent — disabled."); return; }
            // The reflected delegates must exist before configs load or patches apply.
            if (!BuildDelegates()) { Log.LogError("[ProceduralTerrain] Reflection failed — disabled."); return; }
            // The pool is seeded from WorldSeed, which gives 12345 while no world is loaded.
            RebuildNoisePool(_noiseCount);
            LoadBiomeConfig(); WatchBiomeConfig();
            LoadPlacementConfig();  // authored placement rules (now that the delegates are built)
            // Patching comes after every config is loaded, so patched code sees the rules and
            // settings from its first call.
            new Harmony("com.jaldevo.procedural_terrain").PatchAll();
            RegisterVoxheimGenerator();
            // Transient dev-tool renderer — see DebugVizRenderer.
            GameObject viz = new GameObject("PTDebugVizRenderer");
            // Both helper objects are kept with DontDestroyOnLoad so they survive scene changes.
            DontDestroyOnLoad(viz);
            viz.AddComponent<DebugVizRenderer>();
            // PT-owned per-player world-terrain guard — see WorldGuardDriver.
            GameObject guard = new GameObject("PTWorldGuardDriver");
            DontDestroyOnLoad(guard);
            guard.AddComponent<WorldGuardDriver>();
            Log.LogInfo("[ProceduralTerrain] Ready.");
        }
    }
}
