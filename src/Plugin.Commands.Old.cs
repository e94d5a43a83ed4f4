/*
 * Starts the plugin and registers its console commands. It exits early and leaves the game
 * unpatched if the required plugin GUID is not loaded or if BuildDelegates fails. Otherwise it
 * builds the noise pool, loads and watches the biome config, loads the placement config, applies
 * Harmony patches, registers the generator, and creates a persistent debug overlay object. Most
 * commands are diagnostics that sample the world around the player and write PNG, CSV or text
 * files. Others only set shared flags that the carving code reads later (_hotReloadPending,
 * _bakeTrilinear, _dumpZonesRemaining, _bakeLoadAttempted). The bake commands forward their work
 * to the server through routed RPCs when run on a non-server client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Threading;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;
using System.Linq;
using System.Collections.Concurrent;
using System.Globalization;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every setup step and every command below depends on passing the two early returns; on
        /// either exit nothing is patched and no command is registered.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Records the managed id of the thread that runs Awake, the Unity main thread. This
            // must be set before any background work such as the pt_bake Task starts.
            _mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

            // The plugin checks the dependency by GUID in BepInEx's loaded plugin table. If it is
            // absent the method returns before any Harmony patch is applied.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.bogey.voxheim"))
            {
                Log.LogInfo("[ProceduralTerrain] Voxheim absent — disabled.");
                return;
            }

            // BuildDelegates reports success as a bool. On false the method stops here, so no
            // noise pool, configs, patches or commands exist.
            if (!BuildDelegates()) { Log.LogError("[ProceduralTerrain] Reflection failed — disabled."); return; }
            // Fills _noisePool with _noiseCount generators. pt_noisemap later reads entries 3, 4
            // and 7 of this pool directly.
            RebuildNoisePool(_noiseCount);
            LoadBiomeConfig();
            // The watcher is started after the first load, so it only has to react to later edits
            // of the biome config.
            WatchBiomeConfig();
            LoadPlacementConfig();

            // PatchAll applies every Harmony patch class in this assembly. It runs after the
            // configs are loaded, so a patch that fires immediately finds them in place.
            new Harmony("com.jaldevo.procedural_terrain").PatchAll();

            RegisterVoxheimGenerator();

            // The overlay object is marked DontDestroyOnLoad so the DebugVizRenderer survives
            // scene changes. It is created once per Awake.
            var vizGo = new GameObject("PTDebugVizRenderer");
            UnityEngine.Object.DontDestroyOnLoad(vizGo);
            vizGo.AddComponent<DebugVizRenderer>();

            // Each command object is created and then dropped; creating it is what makes the
            // command available. onlyServer: false lets clients run every command here.
            new Terminal.ConsoleCommand("pt_viz_clear", "pt_viz_clear — clear the debug brush overlay (seed/path lines)", args =>
            {
                DebugViz.ClearAll();
                Log.LogInfo("[ProceduralTerrain] debug viz cleared");
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_interp", "pt_interp [tricubic|trilinear] — A/B the step>1 bake rehydration interp on the SAME bake (re-serves loaded zones)", args =>
            {
                // With an argument, only the word "trilinear" in any letter case selects
                // trilinear, and any other word selects tricubic. For example "pt_interp
                // Trilinear" gives true and "pt_interp foo" gives false. With no argument the
                // current setting flips.
                if (args.Length >= 2) _bakeTrilinear = args[1].Trim().Equals("trilinear", StringComparison.OrdinalIgnoreCase);
                else _bakeTrilinear = !_bakeTrilinear;
                // Setting this flag makes already-loaded zones be served again, so the new
                // interpolation shows up on the same bake without a reload.
                _hotReloadPending = true;
                string msg = "[ProceduralTerrain] bake interp = " + (_bakeTrilinear ? "trilinear (C0, cheap)" : "tricubic (Catmull-Rom, smooth)") + " — re-serving loaded zones.";
                Log.LogInfo(msg); Console.instance?.Print(msg);
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_dump", "pt_dump — dump SDF + biome blend data for the next 9 zones processed to BepInEx/config/voxcaves_dump_*.json", args =>
            {
                // This is a countdown that the zone pipeline reads. Running the command again
                // before it reaches zero resets it to 9 rather than adding to it.
                _dumpZonesRemaining = 9;
                Log.LogInfo("[ProceduralTerrain] Will dump next 9 zones to voxcaves_dump_*.json");
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_probe", "pt_probe [x z] — print biome blend breakdown + profile params at world pos (default: player pos)", args =>
            {
                try
                {
                    var wg = WorldGenerator.instance;
                    if (wg == null) { Log.LogWarning("[ProceduralTerrain] probe: WorldGenerator not ready."); return; }
                    // _scale is a nullable number. It is used only when it has a value above zero;
                    // null, 0 or a negative value all give 1. For example 2.5 stays 2.5.
                    float wheight = _scale is { } s && s > 0 ? s : 1f;
                    float px, py, pz;
                    // Both x and z must parse, otherwise the player position is used, even when
                    // one number was given. These parses use the current culture, unlike the
                    // invariant parse in pt_bake.
                    if (args.Length >= 3 && float.TryParse(args[1], out float argx) && float.TryParse(args[2], out float argz))
                    {
                        // With explicit coordinates there is no player height to use, so y comes
                        // from the generator's ground height at that point.
                        px = argx; pz = argz; py = GroundHeight(argx, argz, wg);
                    }
                    else
                    {
                        var player = Player.m_localPlayer;
                        if (player == null) { Log.LogWarning("[ProceduralTerrain] probe: no player; pass x z args."); return; }
                        var pos = player.transform.position;
                        px = pos.x; py = pos.y; pz = pos.z;
                    }
                    string hdr = $"[ProceduralTerrain] Probing at world ({px:F1}, {py:F1}, {pz:F1}):";
                    Log.LogInfo(hdr); Console.instance?.Print(hdr);
                    // ProbeBlend does the per-biome printing. The header above only fixes the
                    // sampled position and the height scale.
                    ProbeBlend(px, pz, py, wg, wheight);
                }
                catch (Exception ex)
                {
                    // Any exception is logged with its stack trace instead of escaping the console
                    // command.
                    Log.LogError($"[ProceduralTerrain] probe exception: {ex}");
                }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_noisemap", "pt_noisemap [radius] — write diagnostic PNG images to BepInEx/config folder", args =>
            {
                try
                {
                    var wg = WorldGenerator.instance;
                    // Both the world generator and the noise pool are required, because each pixel
                    // samples the pool and the ground height.
                    if (wg == null || _noisePool == null) { Log.LogWarning("[PT] noisemap: not ready."); return; }
                    var player = Player.m_localPlayer;
                    if (player == null) { Log.LogWarning("[PT] noisemap: no player."); return; }

                    Vector3 center = player.transform.position;
                    float cx = center.x, cz = center.z;
                    float radius = 200f;
                    if (args.Length >= 2 && float.TryParse(args[1], out float r)) radius = r;

                    int res = 512;
                    // The 512-pixel image covers a square of side 2·radius. For example, radius
                    // 200 gives 400/512 = 0.78125 m per pixel.
                    float step = (radius * 2f) / res;
                    float smallFreq = 0.02f;
                    float warpStrength = 26f;
                    float warpFreq = 0.01f;
                    float ellipseY = 0.4f;
                    float threshold = 7f;

                    var texRaw = new Texture2D(res, res, TextureFormat.RGBA32, false);
                    var texWarped = new Texture2D(res, res, TextureFormat.RGBA32, false);
                    var texGrad = new Texture2D(res, res, TextureFormat.RGBA32, false);
                    var texSlice = new Texture2D(res, res, TextureFormat.RGBA32, false);

                    for (int py = 0; py < res; py++)
                    {
                        for (int px = 0; px < res; px++)
                        {
                            // res / 2 is integer 256, so pixel 0 maps to cx − radius and pixel 511
                            // maps to cx + 255·step, one step short of cx + radius.
                            float worldX = cx + (px - res / 2) * step;
                            float worldZ = cz + (py - res / 2) * step;

                            // 1. Raw noise (pool index 7) normalized to [0, 1]
                            float smallVal = _noisePool[7].GetNoise(worldX * smallFreq, threshold * ellipseY * smallFreq, worldZ * smallFreq);
                            // x·0.5 + 0.5 maps −1 to 0, 0 to 0.5 and 1 to 1 for the grey level.
                            float normSmall = smallVal * 0.5f + 0.5f;
                            texRaw.SetPixel(px, py, new Color(normSmall, normSmall, normSmall));

                            // 2. Warped noise visualization
                            float warpX = _noisePool[3].GetNoise(worldX * warpFreq, worldZ * warpFreq) * warpStrength;
                            float warpZ = _noisePool[4].GetNoise(worldX * warpFreq, worldZ * warpFreq) * warpStrength;
                            // This is the same sample as the raw image but taken at the displaced
                            // position, so comparing the two PNGs shows the warp alone.
                            float warpedVal = _noisePool[7].GetNoise((worldX + warpX) * smallFreq, threshold * ellipseY * smallFreq, (worldZ + warpZ) * smallFreq);
                            float normWarped = warpedVal * 0.5f + 0.5f;
                            texWarped.SetPixel(px, py, new Color(normWarped, normWarped, normWarped));

                            // 3. Gradient Magnitude & Direction (x-slope and z-slope)
                            float gradOffset = 2.0f;
                            // These are central differences with a 2 m offset: gradX = (h(x+2) −
                            // h(x−2)) / 4. Together with the call further down, each pixel makes
                            // five GroundHeight calls, about 1.3 million in total, all
                            // synchronously inside the command.
                            float hXp = GroundHeight(worldX + gradOffset, worldZ, wg);
                            float hXm = GroundHeight(worldX - gradOffset, worldZ, wg);
                            float gradX = (hXp - hXm) / (2f * gradOffset);
                            
                            float hZp = GroundHeight(worldX, worldZ + gradOffset, wg);
                            float hZm = GroundHeight(worldX, worldZ - gradOffset, wg);
                            float gradZ = (hZp - hZm) / (2f * gradOffset);
                            
                            float gradMag = Mathf.Sqrt(gradX * gradX + gradZ * gradZ);
                            // Red is the slope magnitude clamped to 0..1, so a slope of 1 (45°) or
                            // steeper saturates. Green and blue hold gradX and gradZ shifted so
                            // that 0 becomes 0.5 and slopes of ±1 span 0..1.
                            texGrad.SetPixel(px, py, new Color(Mathf.Clamp01(gradMag), gradX * 0.5f + 0.5f, gradZ * 0.5f + 0.5f));

                            // 4. SDF slice from the warped noise
                            GroundHeight(worldX + warpX, worldZ + warpZ, wg);
                            float sdfVal = warpedVal - 0f;
                            // isoBlend = clamp((7 − 14v)·0.5 + 0.5). For v = 0 it is 4, clamped to
                            // 1. For v = 0.5 it is 0.5. It reaches 0 at v ≥ 4/7 ≈ 0.571 and stays
                            // 1 for v ≤ 3/7 ≈ 0.429, so only a thin band of grey shows.
                            float isoBlend = Mathf.Clamp01((threshold - sdfVal * 14f) * 0.5f + 0.5f);
                            texSlice.SetPixel(px, py, new Color(isoBlend, isoBlend, isoBlend));
                        }
                    }

                    // All four PNGs go into the folder that holds ConfigPath, and each run
                    // overwrites the previous files of the same name.
                    string path = Path.GetDirectoryName(ConfigPath);
                    File.WriteAllBytes(Path.Combine(path, "pt_noise_raw.png"), texRaw.EncodeToPNG());
                    File.WriteAllBytes(Path.Combine(path, "pt_noise_warped.png"), texWarped.EncodeToPNG());
                    File.WriteAllBytes(Path.Combine(path, "pt_grad.png"), texGrad.EncodeToPNG());
                    File.WriteAllBytes(Path.Combine(path, "pt_sdf_slice.png"), texSlice.EncodeToPNG());

                    string msg = "[PT] noisemap written to " + path;
                    Log.LogInfo(msg); Console.instance?.Print(msg);

                    // The textures are destroyed explicitly because a Unity Texture2D keeps native
                    // memory that garbage collection of the wrapper does not free.
                    UnityEngine.Object.Destroy(texRaw);
                    UnityEngine.Object.Destroy(texWarped);
                    UnityEngine.Object.Destroy(texGrad);
                    UnityEngine.Object.Destroy(texSlice);
                }
                catch (Exception ex)
                {
                    Log.LogError($"[PT] noisemap exception: {ex}");
                }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_forestmap", "pt_forestmap [radius] [gate] — write the REAL GetForestFactor field + pedestal-gate mask PNGs (+ value range) to BepInEx/config folder", args =>
            {
                try
                {
                    var player = Player.m_localPlayer;
                    if (player == null) { Log.LogWarning("[PT] forestmap: no player."); return; }
                    Vector3 center = player.transform.position;
                    float cx = center.x, cz = center.z;
                    // The defaults are a 1000 m radius and a 0.85 gate. Each value is replaced
                    // only when its own argument parses.
                    float radius = 1000f;
                    if (args.Length >= 2 && float.TryParse(args[1], out float ra)) radius = ra;
                    float gate = 0.85f;
                    if (args.Length >= 3 && float.TryParse(args[2], out float ga)) gate = ga;

                    int res = 512;
                    // With the default radius, step is 2000/512 ≈ 3.906 m per pixel.
                    float step = (radius * 2f) / res;
                    var vals = new float[res * res];
                    float minF = 9999f, maxF = -9999f; float sumF = 0f;
                    int gatedPx = 0, plainPx = 0;
                    // This single flat loop walks row by row: px = i % res is the column and py =
                    // i / res is the row, with rows running along world z.
                    for (int i = 0; i < res * res; i++)
                    {
                        int px = i % res, py = i / res;
                        float wx = cx + (px - res / 2) * step;
                        float wz = cz + (py - res / 2) * step;
                        // The vanilla forest factor is queried directly at height 0, so this map
                        // shows the game's own field rather than one computed by this plugin.
                        float f = WorldGenerator.GetForestFactor(new Vector3(wx, 0f, wz));
                        vals[i] = f; sumF += f;
                        if (f < minF) minF = f;
                        if (f > maxF) maxF = f;
                        if (f <= gate) gatedPx++;                 // pedestal is applied here
                        if (f < 1.15f) plainPx++; // vanilla forest band
                    }
                    // The mean is over all 262,144 samples, including ocean areas.
                    float meanF = sumF / (res * res);

                    var texRaw = new Texture2D(res, res, TextureFormat.RGBA32, false);
                    var texMask = new Texture2D(res, res, TextureFormat.RGBA32, false);
                    for (int i = 0; i < res * res; i++)
                    {
                        int px = i % res, py = i / res;
                        float f = vals[i];
                        // Grey is inverted: the largest factor turns black and the smallest white.
                        // For example, with min 0.5 and max 1.5, f = 1.0 gives 0.5. The 1e-4 floor
                        // keeps the division finite when the field is uniform.
                        float gray = Mathf.Clamp01((maxF - f) / Mathf.Max(maxF - minF, 1e-4f));
                        texRaw.SetPixel(px, py, new Color(gray, gray, gray));
                        // mask: pedestal-active px green, vanilla-forest-but-plain px dark, else black (visual only)
                        texMask.SetPixel(px, py, f <= gate ? new Color(0.1f, 1.0f, 0.1f)
                            : (f < 1.15f ? new Color(0.25f, 0.25f, 0.25f) : Color.black));
                    }

                    string path = Path.GetDirectoryName(ConfigPath);
                    File.WriteAllBytes(Path.Combine(path, "pt_forest_raw.png"), texRaw.EncodeToPNG());
                    File.WriteAllBytes(Path.Combine(path, "pt_forest_mask.png"), texMask.EncodeToPNG());
                    UnityEngine.Object.Destroy(texRaw);
                    UnityEngine.Object.Destroy(texMask);
                    // Coverage is the count divided by 262,144 samples. For example, 131,072 gated
                    // pixels print as 50%.
                    string msg = $"[PT] forestmap: range [{minF:F2}..{maxF:F2}] mean {meanF:F2} | gate(≤{gate:F2}) covers {100f * gatedPx / (res * res):F0}% | vanilla-forest(<1.15) {100f * plainPx / (res * res):F0}% | written to {path}";
                    Log.LogInfo(msg); Console.instance?.Print(msg);
                }
                catch (Exception ex) { Log.LogError($"[PT] forestmap exception: {ex}"); }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_locmap", "pt_locmap [radius] — write the location-protection field PNG (black=protected/no-carve, white=free) to BepInEx/config/ProceduralTerrain/pt_locmap.png", args =>
            {
                try
                {
                    var player = Player.m_localPlayer;
                    if (player == null) { Log.LogWarning("[PT] locmap: no player."); return; }
                    Vector3 center = player.transform.position;
                    float cx = center.x, cz = center.z;
                    float radius = 1000f;
                    if (args.Length >= 2 && float.TryParse(args[1], out float r)) radius = r;

                    // Collect nearby location sites with their protect radius, then sample LocationFactor on a grid. Visual only.
                    var sites = new List<(Vector2 p, float protectR)>();
                    // Only sites closer than 1.5·radius + 500 m are kept, for example 2000 m for
                    // the default radius. Squared distances are compared so no square root is
                    // needed.
                    float keepMargin = radius * 1.5f + 500f; // loose, just to bound work
                    foreach (var le in _locationPositions)
                    {
                        // The first item of each entry is a Vector2 whose y holds the world z
                        // coordinate.
                        float sdx = le.Item1.x - cx, sdz = le.Item1.y - cz;
                        if (sdx * sdx + sdz * sdz >= keepMargin * keepMargin) continue;
                        // The protection radius comes from LocProtectRadius using the site
                        // position and the entry's second value, so the map reflects the same
                        // radius the carving uses.
                        sites.Add((le.Item1, LocProtectRadius(le.Item1, le.Item2)));
                    }

                    int res = 512;
                    float step = (radius * 2f) / res;
                    var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
                    int protPx = 0;
                    for (int py = 0; py < res; py++)
                    {
                        for (int px = 0; px < res; px++)
                        {
                            float wx = cx + (px - res / 2) * step;
                            float wz = cz + (py - res / 2) * step;
                            // LocationFactor is given only the filtered site list. A factor below
                            // 0.999 counts the pixel as protected.
                            float f = LocationFactor(wx, wz, sites);
                            if (f < 0.999f) protPx++;
                            // black = protected (no carve), white = free; red tint where pad≈0 (full no-carve)
                            Color c = f <= 0.001f ? new Color(0.8f, 0.1f, 0.1f) : new Color(f, f, f);
                            tex.SetPixel(px, py, c);
                        }
                    }

                    string path = Path.GetDirectoryName(ConfigPath);
                    File.WriteAllBytes(Path.Combine(path, "pt_locmap.png"), tex.EncodeToPNG());
                    UnityEngine.Object.Destroy(tex);
                    string msg = $"[PT] locmap: {sites.Count} location(s) in range, protectLocations={_protectLocations}, {100f * protPx / (res * res):F0}% of a {radius * 2:F0}m window protected → {path}\\pt_locmap.png";
                    Log.LogInfo(msg); Console.instance?.Print(msg);
                }
                catch (Exception ex) { Log.LogError($"[PT] locmap exception: {ex}"); }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_canalmap", "pt_canalmap [radius] [coastDist] — seed from the real ocean coastline, route canals through the location-corridor graph, and render a PNG (no carving). -> BepInEx/config/ProceduralTerrain/pt_canalmap.png", args =>
            {
                try
                {
                    var player = Player.m_localPlayer; var wg = WorldGenerator.instance;
                    if (player == null || wg == null) { Log.LogWarning("[PT] canalmap: no player/worldgen."); return; }
                    Vector3 c = player.transform.position;
                    float cx = c.x, cz = c.z, range = 1000f, coastDist = 150f;
                    if (args.Length >= 2 && float.TryParse(args[1], out float ra)) range = ra;
                    if (args.Length >= 3 && float.TryParse(args[2], out float ca)) coastDist = ca;

                    // Sites are filtered with the same 1.5·range + 500 m window as pt_locmap, and
                    // each carries its protection radius for the router.
                    var sites = new System.Collections.Generic.List<CanalRouter.Site>();
                    float keep = range * 1.5f + 500f;
                    foreach (var le in _locationPositions)
                    {
                        float sdx = le.Item1.x - cx, sdz = le.Item1.y - cz;
                        if (sdx * sdx + sdz * sdz >= keep * keep) continue;
                        sites.Add(new CanalRouter.Site(le.Item1.x, le.Item1.y, LocProtectRadius(le.Item1, le.Item2)));
                    }

                    // Seed from coarse land cells that have ocean within coastDist.
                    var seeds = new System.Collections.Generic.List<(Vector2 coast, Vector2 water)>();
                    // Seeds come from a grid with BakeSAT spacing over the 2·range square. The
                    // number of cells, and so of ocean searches, grows with (2·range / BakeSAT)².
                    float step = BakeSAT;
                    for (float x = cx - range; x <= cx + range; x += step)
                        for (float z = cz - range; z <= cz + range; z += step)
                        {
                            var biome = wg.GetBiome(x, z);
                            if (biome == Heightmap.Biome.Ocean) continue;                 // start inland
                            // A land cell becomes a seed only when CanalNearestOcean finds water
                            // within coastDist. The cell itself is stored as the coast point and
                            // the found water point as the second value.
                            if (!CanalNearestOcean(wg, x, z, coastDist, out var coast)) continue;
                            seeds.Add((new Vector2(x, z), coast));
                        }

                    // The inland goal is 90% of the window half-width, for example 900 m for the
                    // default range of 1000.
                    var p = new CanalRouter.Params { InlandGoal = range * 0.9f };
                    // The drawing below reads paths[i] for seeds[i] and skips null entries, so it
                    // expects one entry per seed, with null for a seed that was not routed.
                    var paths = CanalRouter.Route(sites, seeds, p, out int routed, out int terminated);

                    // The 640-pixel image covers 2·range. With the default range that is 3.125 m
                    // per pixel.
                    int res = 640;
                    float step3 = (range * 2f) / res;
                    var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
                    var px = new Color[res * res];
                    // Drawing goes into this Color array, starting all white, and is uploaded once
                    // by SetPixels instead of a SetPixel call per pixel.
                    for (int i = 0; i < px.Length; i++) px[i] = Color.white;
                    // ToPx counts from cx − range, and ToPy counts downward from cz + range, so a
                    // larger z gives a smaller row index. Both truncate toward zero.
                    int ToPx(float v) => (int)((v - (cx - range)) / step3);
                    int ToPy(float v) => (int)(((cz + range) - v) / step3);

                    // sites: light halo, then red disc
                    foreach (var s in sites)
                    {
                        // The halo is drawn first so the red disc overwrites its centre. For
                        // example, r = 40 gives a halo of 50/3.125 = 16 px and a disc of 12.8 px.
                        FillDisc(ToPx((float)s.x), ToPy((float)s.z), (float)(s.r + 10f) / step3, new Color(0.93f, 0.93f, 0.93f));
                        FillDisc(ToPx((float)s.x), ToPy((float)s.z), (float)s.r / step3, new Color(0.82f, 0.2f, 0.2f));
                    }
                    // paths: blue polyline
                    foreach (var path in paths)
                        if (path != null)
                            for (int i = 0; i < path.Count - 1; i++)
                                Line(ToPx(path[i].x), ToPy(path[i].y), ToPx(path[i + 1].x), ToPy(path[i + 1].y), 2.2f, new Color(0.0f, 0.35f, 0.8f));
                    // seeds: green if routed, grey otherwise
                    for (int i = 0; i < seeds.Count; i++)
                        FillDisc(ToPx(seeds[i].coast.x), ToPy(seeds[i].coast.y), 3.5f, paths[i] != null ? new Color(0, 0.6f, 0) : new Color(0.6f, 0.6f, 0.6f));

                    // SetPixels only stages the data; Apply uploads it before EncodeToPNG reads
                    // the texture.
                    tex.SetPixels(px); tex.Apply();

                    // This local function writes into the captured px array. It tests every cell
                    // in a square of half-size ceil(rad), skips cells outside the image, and
                    // colours those within rad.
                    void FillDisc(int ax, int ay, float rad, Color col)
                    {
                        int rr = Mathf.CeilToInt(rad);
                        for (int yy = ay - rr; yy <= ay + rr; yy++)
                            for (int xx = ax - rr; xx <= ax + rr; xx++)
                            {
                                if (xx < 0 || yy < 0 || xx >= res || yy >= res) continue;
                                if ((xx - ax) * (float)(xx - ax) + (yy - ay) * (float)(yy - ay) <= rad * rad) px[yy * res + xx] = col;
                            }
                    }

                    // The helper steps Bresenham-style from (x0,y0) to (x1,y1) and stamps a disc
                    // at each visited pixel. It can move x and y in the same step on diagonals,
                    // and it ends exactly on the endpoint.
                    void Line(int x0, int y0, int x1, int y1, float wu, Color col)
                    {
                        // bresenham broad line: stamp a disc every pixel along the segment
                        int dx = Mathf.Abs(x1 - x0), dy = Mathf.Abs(y1 - y0);
                        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1; int err = dx - dy;
                        // The stamp radius is round(wu·1.2) and never less than 1, so even a zero
                        // width draws a line.
                        int rad = Mathf.Max(1, Mathf.RoundToInt(wu * 1.2f));
                        while (true)
                        {
                            FillDisc(x0, y0, rad, col);
                            if (x0 == x1 && y0 == y1) break;
                            int e2 = 2 * err;
                            if (e2 > -dy) { err -= dy; x0 += sx; }
                            if (e2 < dx) { err += dx; y0 += sy; }
                        }
                    }

                    string outDir = Path.GetDirectoryName(ConfigPath);
                    File.WriteAllBytes(Path.Combine(outDir, "pt_canalmap.png"), tex.EncodeToPNG());
                    UnityEngine.Object.Destroy(tex);
                    string msg = $"[PT] canalmap: {sites.Count} sites, {seeds.Count} coast seeds, routed {routed} / terminated {terminated} → {outDir}\\pt_canalmap.png";
                    Log.LogInfo(msg); Console.instance?.Print(msg);
                }
                catch (Exception ex) { Log.LogError($"[PT] canalmap exception: {ex}"); }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_dumplocs", "pt_dumplocs [radius] — write location sites (worldX,worldZ,protectRadius CSV) around the player to BepInEx/config/ProceduralTerrain/pt_locs.csv (for offline canal-path prototyping)", args =>
            {
                try
                {
                    var player = Player.m_localPlayer;
                    if (player == null) { Log.LogWarning("[PT] dumplocs: no player."); return; }
                    Vector3 c = player.transform.position;
                    float cx = c.x, cz = c.z, range = 1000f;
                    if (args.Length >= 2 && float.TryParse(args[1], out float ra)) range = ra;

                    var sb = new System.Text.StringBuilder();
                    // A '#' header records the centre and range so the CSV can be read back with
                    // its context.
                    sb.AppendLine("# worldX,worldZ,protectRadius ; center=" + $"{cx:F1},{cz:F1}" + " range=" + range.ToString("F0") + " fade=10");
                    int n = 0;
                    // The same 1.5·range + 500 m window as pt_locmap is used here, so the dump
                    // contains the sites that map would consider.
                    float keep = range * 1.5f + 500f;
                    foreach (var le in _locationPositions)
                    {
                        float sdx = le.Item1.x - cx, sdz = le.Item1.y - cz;
                        if (sdx * sdx + sdz * sdz >= keep * keep) continue;
                        float r = LocProtectRadius(le.Item1, le.Item2);
                        // The second column is the Vector2 y component, which holds world z.
                        sb.AppendLine($"{le.Item1.x:F2},{le.Item1.y:F2},{r:F2}");
                        n++;
                    }
                    string path = Path.GetDirectoryName(ConfigPath);
                    File.WriteAllText(Path.Combine(path, "pt_locs.csv"), sb.ToString());
                    string msg = $"[PT] dumplocs: wrote {n} site(s) to {path}\\pt_locs.csv (center {cx:F0},{cz:F0})";
                    Log.LogInfo(msg); Console.instance?.Print(msg);
                }
                catch (Exception ex) { Log.LogError($"[PT] dumplocs exception: {ex}"); }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_dumpprefabs", "pt_dumpprefabs — write every ZNetScene prefab name (sorted) to BepInEx/config/ProceduralTerrain/prefab_names.txt", args =>
            {
                try
                {
                    var zns = ZNetScene.instance;
                    if (zns == null) { Console.instance?.Print("[PT] ZNetScene not ready (load a world first)."); return; }
                    // The private m_namedPrefabs field is read by reflection. If it is missing or
                    // not an IDictionary, the names list stays empty and an empty file is still
                    // written.
                    var namedField = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);
                    var names = new List<string>();
                    if (namedField?.GetValue(zns) is System.Collections.IDictionary dict)
                        foreach (var val in dict.Values)
                            if (val is GameObject go) names.Add(go.name);
                    // Sorting ignores letter case, so names that differ only in case end up next
                    // to each other.
                    names.Sort(StringComparer.OrdinalIgnoreCase);
                    Directory.CreateDirectory(PTConfigDir);
                    string outPath = Path.Combine(PTConfigDir, "prefab_names.txt");
                    File.WriteAllLines(outPath, names);
                    string msg = $"[PT] wrote {names.Count} prefab names → {outPath}";
                    Log.LogInfo(msg); Console.instance?.Print(msg);
                }
                catch (Exception ex) { Log.LogError($"[PT] dumpprefabs: {ex}"); }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_vegdump", "pt_vegdump [biome] — write the FULL ZoneSystem vegetation table (every spawn incl. pickables/berries, with biomes + rates) to BepInEx/config/ProceduralTerrain/pt_vegdump.txt. Optional biome filter (e.g. Swamp).", args =>
            {
                try
                {
                    var zs = ZoneSystem.instance;
                    if (zs == null || zs.m_vegetation == null) { Console.instance?.Print("[PT] ZoneSystem/vegetation not ready (load a world)."); return; }
                    // An empty filter keeps every entry. Otherwise the match is a case-insensitive
                    // substring of the biome's ToString, so "swa" matches Swamp.
                    string filter = args.Length >= 2 ? args[1].Trim() : "";
                    // The tab-separated header must list columns in the same order as the
                    // interpolated row below.
                    var lines = new List<string>
                    {
                        "name\tprefab\tkind\tbiome\tenable\tmin\tmax\tgrpMin\tgrpMax\tgrpRadius\tinForest\tforestThr\taltMin\taltMax\ttiltMin\ttiltMax\tscaleMin\tscaleMax\tsnapWater"
                    };
                    int kept = 0;
                    foreach (var v in zs.m_vegetation)
                    {
                        if (v == null) continue;
                        string biome = v.m_biome.ToString();
                        if (filter.Length > 0 && biome.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string pre = v.m_prefab != null ? v.m_prefab.name : "(null)";
                        // The first component found decides the kind: Tree takes precedence over
                        // Pickable, and Pickable over Destructible. A prefab with both TreeBase
                        // and Destructible is listed as Tree.
                        string kind = "Other";
                        if (v.m_prefab != null)
                        {
                            if (v.m_prefab.GetComponentInChildren<TreeBase>() != null) kind = "Tree";
                            else if (v.m_prefab.GetComponentInChildren<Pickable>() != null) kind = "Pickable";
                            else if (v.m_prefab.GetComponentInChildren<Destructible>() != null) kind = "Destructible";
                        }
                        lines.Add($"{v.m_name}\t{pre}\t{kind}\t{biome}\t{v.m_enable}\t{v.m_min:F2}\t{v.m_max:F2}\t{v.m_groupSizeMin}\t{v.m_groupSizeMax}\t{v.m_groupRadius:F0}\t{v.m_inForest}\t[{v.m_forestTresholdMin:F2},{v.m_forestTresholdMax:F2}]\t{v.m_minAltitude:F0}\t{v.m_maxAltitude:F0}\t{v.m_minTilt:F0}\t{v.m_maxTilt:F0}\t{v.m_scaleMin:F2}\t{v.m_scaleMax:F2}\t{v.m_snapToWater}");
                        kept++;
                    }
                    Directory.CreateDirectory(PTConfigDir);
                    string outPath = Path.Combine(PTConfigDir, "pt_vegdump.txt");
                    File.WriteAllLines(outPath, lines);
                    // The message picks "entry" or "entries" from the count and mentions the
                    // filter only when one was given.
                    string msg = $"[PT] vegdump: {kept} vegetation entr{(kept == 1 ? "y" : "ies")}{(filter.Length>0?" matching '"+filter+"'":"")} → {outPath}";
                    Log.LogInfo(msg); Console.instance?.Print(msg);
                }
                catch (Exception ex) { Log.LogError($"[PT] vegdump: {ex}"); }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_bakereload", "pt_bakereload — re-scan and load the bake file without restarting (use after uploading a .bin to a running server), then recarve loaded zones", args =>
            {
                try
                {
                    _bakeLoadAttempted = false; // allow re-scan
                    LoadBakeFile();
                    // The flag is set back to true whatever LoadBakeFile found, so the normal path
                    // does not try to load again on its own.
                    _bakeLoadAttempted = true;
                    _hotReloadPending = true;  // recarve zones already loaded
                    // A null _bakeIndex is read as no bake file, and terrain keeps being carved
                    // live.
                    string msg = "[PT] bakereload: " + (_bakeIndex != null ? _bakeIndex.Count + " zones indexed" : "no bake found — still live-carving") + "; scheduling recarve.";
                    Log.LogInfo(msg); Console.instance?.Print(msg);
                }
                catch (Exception ex) { Log.LogError($"[PT] bakereload: {ex}"); }
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_bake", "pt_bake [radius] — bake terrain SDF for a radius in meters; runs on server (admin only)", args =>
            {
                float radius = _bakeRadius;
                // The radius is parsed with the invariant culture, so "1500.5" works under any
                // locale. Without a valid argument _bakeRadius is used.
                if (args.Length >= 2 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r))
                    radius = r;

                // A connected non-server client only sends the radius to the server through the
                // routed RPC "PTBakeExecute" and returns. With no ZNet, or on the server, the bake
                // runs here.
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    var pkg = new ZPackage();
                    pkg.Write(radius);
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PTBakeExecute", new object[] { pkg });
                    Log.LogInfo("[ProceduralTerrain] Bake request sent to server.");
                    return;
                }

                // The progress counters and stopwatch are reset before the worker starts, so the
                // progress UI begins from zero.
                _bakeInProgress = true;
                _bakeProgressDone = 0;
                _bakeProgressTotal = 0;
                _bakeProgressTimer = System.Diagnostics.Stopwatch.StartNew();
                BakeProgressUI.Show();
                // WriteBakeFile runs on a thread-pool thread. The plain ContinueWith runs whether
                // the task completes or faults, so _bakeInProgress is cleared in both cases.
                System.Threading.Tasks.Task.Run(() => WriteBakeFile(radius))
                    .ContinueWith(_ => { _bakeInProgress = false; });
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_clearbake", "pt_clearbake [filename|server] — delete a local bake file (default: current world); 'server' deletes from server (admin only)", args =>
            {
                // The argument is lowercased, and that includes a filename argument.
                string arg = args.Length >= 2 ? args[1].ToLower() : "";
                if (arg == "server")
                {
                    if (ZNet.instance != null && !ZNet.instance.IsServer())
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PTClearBake", new object[] { new ZPackage() });
                        Log.LogInfo("[ProceduralTerrain] Clear bake request sent to server.");
                        return;
                    }
                    // On the server, or without networking, the RPC handler is called directly
                    // with sender 0.
                    RPC_ClearBake(0L, new ZPackage());
                    return;
                }
                string target;
                // A rooted path is used as given. A relative name is resolved inside PTConfigDir.
                if (arg.Length > 0)
                    target = Path.IsPathRooted(arg) ? arg : Path.Combine(PTConfigDir, arg);
                else
                {
                    // Without an argument the target is the current world's bake, named from the
                    // world seed and the config hash.
                    int seed = WorldSeed();
                    uint cfgHash = ComputeCfgHash();
                    target = BakeFilePath(seed, cfgHash);
                }
                if (File.Exists(target))
                {
                    // The read stream is closed before deleting because it holds an open handle to
                    // the file.
                    CloseBakeStream(); // the stream read path holds a handle — close before delete
                    File.Delete(target);
                    // Full paths are compared so that a relative argument naming the current bake
                    // also drops the in-memory data, and the next load attempt scans again.
                    if (Path.GetFullPath(target) == Path.GetFullPath(BakeFilePath(WorldSeed(), ComputeCfgHash())))
                    {
                        _bakeData = null;       // invalidate in-memory bake
                        _bakeLoadAttempted = false;
                    }
                    Console.instance?.Print("[ProceduralTerrain] Deleted: " + Path.GetFileName(target));
                    Log.LogInfo($"[ProceduralTerrain] Deleted local bake file: {target}");
                    return;
                }
                Console.instance?.Print("[ProceduralTerrain] File not found: " + target);
            }, false, false, false, false, false, false, () =>
            {
                // The six false flags are positional; the final lambda supplies tab completion
                // with "server" plus every local bake file name.
                var opts = new List<string> { "server" };
                // Path.GetFileName strips the directory so the completions can be typed as plain
                // names.
                opts.AddRange(Directory.GetFiles(PTConfigDir, "procedural_terrain_bake_*.bin").Select(Path.GetFileName));
                return opts;
            });

            new Terminal.ConsoleCommand("pt_listbakes", "pt_listbakes [server] — list local bake files with sizes; 'server' queries server list (admin only)", args =>
            {
                // Only a second argument equal to "server", in any letter case, queries the server
                // list.
                bool server = args.Length > 1 && args[1].Equals("server", StringComparison.OrdinalIgnoreCase);
                if (server)
                {
                    // With no ZNet, or on the server itself, the handler runs locally instead of
                    // over RPC.
                    if (ZNet.instance == null || ZNet.instance.IsServer())
                    {
                        RPC_ListBakes(0L, new ZPackage());
                    }
                    else
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PTListBakes", new object[] { new ZPackage() });
                        Console.instance?.Print("[ProceduralTerrain] Querying server bake files…");
                    }
                    return;
                }
                string dir = PTConfigDir;
                var files = Directory.GetFiles(dir, "procedural_terrain_bake_*.bin");
                if (files.Length == 0) { Console.instance?.Print("[ProceduralTerrain] No local bake files found."); return; }
                Console.instance?.Print($"[ProceduralTerrain] {files.Length} bake file(s) in {dir}:");
                foreach (var f in files)
                {
                    // Integer division reports whole MB, so a file under 1 MB shows as 0 MB.
                    long mb = new FileInfo(f).Length / (1024 * 1024);
                    Console.instance?.Print($"  {Path.GetFileName(f)}  ({mb} MB)");
                }
            }, false, false, false, false, false, false, () => new List<string> { "server" });

            new Terminal.ConsoleCommand("pt_loc_probe", "pt_loc_probe [x z] — print nearby locations and location protection factor at world pos (default: player pos)", args =>
            {
                float px, pz;
                // Both coordinates must parse. Otherwise the command falls back to the player
                // position, or stops if there is no player.
                if (args.Length >= 3 && float.TryParse(args[1], out float ax) && float.TryParse(args[2], out float az))
                {
                    px = ax; pz = az;
                }
                else
                {
                    var player = Player.m_localPlayer;
                    if (player == null) { Console.instance?.Print("[PT] No player."); return; }
                    var pos = player.transform.position;
                    px = pos.x; pz = pos.z;
                }
                string hdr = $"[PT] loc_probe at ({px:F1}, {pz:F1})  protectLocations={_protectLocations}  cached={_locationsCached}  total={_locationPositions.Count}";
                Console.instance?.Print(hdr);
                Log.LogInfo(hdr);
                // worstF starts at 1 and is replaced only by lower factors, so it stays at 1 when
                // no location lowers the factor.
                float worstF = 1f;
                (Vector2, float) worstLoc = default;
                foreach (var le in _locationPositions)
                {
                    float factor = LocFactor(le, px, pz);
                    float dist = LocDist(le, px, pz);
                    // The listing radius is the protection radius, at least 10, plus 20 m. For
                    // example extR 5 gives protR 10 and lists the location within 30 m.
                    float protR = Mathf.Max(le.Item2, 10f);
                    if (dist < protR + 10f + 10f)
                    {
                        string line = $"  loc ({le.Item1.x:F0},{le.Item1.y:F0}) extR={le.Item2:F1} dist={dist:F1} factor={factor:F3}";
                        Console.instance?.Print(line); Log.LogInfo(line);
                    }
                    if (factor < worstF) { worstF = factor; worstLoc = le; }
                }
                if (worstF < 1f)
                {
                    string w = $"  worst: loc ({worstLoc.Item1.x:F0},{worstLoc.Item1.y:F0}) extR={worstLoc.Item2:F1} dist={LocDist(worstLoc, px, pz):F1} factor={worstF:F3}";
                    Console.instance?.Print(w); Log.LogInfo(w);
                }
                else { Console.instance?.Print("[PT] No locations nearby."); Log.LogInfo("[PT] No locations nearby."); }
                // The final value is taken over the full location list with no distance filtering,
                // unlike the map commands.
                string final = $"[PT] final LocationFactor = {LocationFactor(px, pz, _locationPositions):F3}";
                Console.instance?.Print(final); Log.LogInfo(final);
            }, onlyServer: false);

            new Terminal.ConsoleCommand("pt_gradmap", "pt_gradmap [zones] [blurRadius] — save height/smooth/gradient PNGs at terrain coarse resolution (4wu/px); zones=half-radius in zones (default 3), blurRadius in wu (default 64)", args =>
            {
                var wg = WorldGenerator.instance;
                if (wg == null) { Console.instance?.Print("[PT] WorldGenerator not ready."); return; }
                var player = Player.m_localPlayer;
                if (player == null) { Console.instance?.Print("[PT] No player."); return; }

                // The defaults are 3 zones and a 64 wu blur. Each value is replaced only when its
                // own argument parses.
                int zones = 3;
                if (args.Length >= 2 && int.TryParse(args[1], out int z)) zones = z;
                float blurRadius = 64f;
                if (args.Length >= 3 && float.TryParse(args[2], out float r)) blurRadius = r;

                // Terrain coarse grid: 4 wu per pixel
                const int spacing = 4;
                // The side length depends on MaxBiomeSlots and the zone count, and the +1 closes
                // the last grid interval.
                int res = (2 * zones + 1) * MaxBiomeSlots + 1;
                Vector3 center = player.transform.position;
                // Integer division res / 2 happens before multiplying by the 4 wu spacing, so the
                // grid is centred on the player to within one cell.
                float x0 = center.x - res / 2 * (float)spacing;
                float z0 = center.z - res / 2 * (float)spacing;

                // Output goes to the BepInEx root folder, not to the config folder used by the
                // other commands.
                string dir = Paths.BepInExRootPath;

                // Raw heights
                var heights = new float[res * res];
                float minH = float.MaxValue, maxH = float.MinValue;
                // The arrays are x-major (index ix·res + iz), and pixels are later written as
                // SetPixel(ix, iz), so x is the image column.
                for (int ix = 0; ix < res; ix++)
                    for (int iz = 0; iz < res; iz++)
                    {
                        float h = GroundHeight(x0 + ix * spacing, z0 + iz * spacing, wg);
                        heights[ix * res + iz] = h;
                        if (h < minH) minH = h;
                        if (h > maxH) maxH = h;
                    }

                // Smoothed fields + gradient magnitude
                var smoothR = new float[res * res];
                var smoothG = new float[res * res];
                var smoothH = new float[res * res];
                var gradMag = new float[res * res];
                // ComputeGradField fills the four caller-owned arrays, each sized res·res, from
                // the world generator with the given blur radius.
                ComputeGradField(wg, x0, z0, res, blurRadius, spacing, smoothR, smoothG, smoothH, gradMag);

                // Save height + smoothed PNGs
                SaveGrayPng(heights, "gradmap_height.png");
                SaveGrayPng(smoothH,  "gradmap_smooth.png");

                // RGB tangent-field PNG: hue = flow angle (atan2(G,R)), V = gradient magnitude
                float globalMaxG = 1e-5f;
                // The maximum starts at 1e-5 so the division below stays finite on perfectly flat
                // terrain.
                foreach (float g in gradMag) if (g > globalMaxG) globalMaxG = g;
                var tf = new Texture2D(res, res, TextureFormat.RGB24, false);
                for (int ix = 0; ix < res; ix++)
                    for (int iz = 0; iz < res; iz++)
                    {
                        int i = ix * res + iz;
                        // Atan2 gives −π..π; dividing by 2π, adding 1 and taking %1 maps it to
                        // 0..1. For example −π/2 gives −0.25 + 1 = 0.75.
                        float hue = (Mathf.Atan2(smoothG[i], smoothR[i]) / (2f * Mathf.PI) + 1f) % 1f;
                        float sat = gradMag[i] / globalMaxG;
                        // HSV → RGB (S=1, V=sat)
                        float h6 = hue * 6f;
                        // h6 picks one of six hue sectors and f6 the fraction within it. For
                        // example, hue 0.75 gives sector 4 and f6 = 0.5, so red = 0.5·V, green = 0
                        // and blue = V.
                        int hi6 = (int)h6 % 6;
                        float f6 = h6 - (int)h6;
                        float p = sat, q = sat * (1f - f6), t = sat * f6;
                        float r2, g2, b2;
                        switch (hi6)
                        {
                            case 0: r2 = p;   g2 = t;   b2 = 0f;  break;
                            case 1: r2 = q;   g2 = p;   b2 = 0f;  break;
                            case 2: r2 = 0f;  g2 = p;   b2 = t;   break;
                            case 3: r2 = 0f;  g2 = q;   b2 = p;   break;
                            case 4: r2 = t;   g2 = 0f;  b2 = p;   break;
                            default: r2 = p;  g2 = 0f;  b2 = q;   break;
                        }
                        tf.SetPixel(ix, iz, new Color(r2, g2, b2));
                    }
                // Apply uploads the SetPixel writes before encoding. The texture is destroyed
                // after it is written, like the other diagnostic textures.
                tf.Apply();
                File.WriteAllBytes(Path.Combine(dir, "gradmap_field.png"), tf.EncodeToPNG());
                UnityEngine.Object.Destroy(tf);

                string msg = $"[PT] saved gradmap_height/smooth/field.png  ({res}x{res}px @ {spacing}wu/px, blur={blurRadius}wu)";
                Console.instance?.Print(msg);
                Log.LogInfo(msg);
            }, onlyServer: false);

            // This line is logged only when both early exits were passed and every command was
            // registered.
            Log.LogInfo("[ProceduralTerrain] Ready.");
        }
    }
}
