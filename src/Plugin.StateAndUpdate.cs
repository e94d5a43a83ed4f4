/*
 * Drives the plugin's per-frame work and holds the static state and helpers that its
 * terrain-carving pipeline shares. Update runs each frame in a fixed order: it logs frame hitches,
 * re-registers missing console commands, runs pending recarves, drives the prefetcher and rolling
 * bake, and updates the underground and mist flags. Every 10th frame, or every 300th once
 * locations are cached, it also checks the config files and reloads, broadcasts and recarves when
 * they change. The rest of the file holds config fields, caches, and routines the carve code
 * calls: a bilinear column sampler, reflection lookups into the Voxheim zone type, 3D blur passes,
 * flood-fill seeding, weighted placement picks, and profile-section parsing that merges overlays
 * from referenced profiles. Most of these routines work on flat float arrays, or on the shared _cb
 * buffers, that the caller sizes and owns.
 */
using BepInEx;
using HarmonyLib;
using Voxheim.Core;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using Biome = Heightmap.Biome;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Bilinear sample at row offset cy across four column bases: it lerps b00→b10 and b01→b11
        /// by fx, then lerps those two by fz. Every base gets the same cy added, so all four
        /// columns must share one y layout. Example: values 0, 10, 20, 30 at fx = fz = 0.5 give
        /// rows 5 and 25, so the result is 15.
        /// </summary>
        internal static float BL3Y(float[] a, int b00, int b10, int b01, int b11, int cy, float fx, float fz)
            => a[b00 + cy] + ((a[b10 + cy] - a[b00 + cy]) * fx) + (((a[b01 + cy] + ((a[b11 + cy] - a[b01 + cy]) * fx)) - (a[b00 + cy] + ((a[b10 + cy] - a[b00 + cy]) * fx))) * fz);

        /// <summary>
        /// Reports whether the console command table still holds "pt_gotoatrium", reading
        /// Terminal's private static "commands" dictionary by reflection. It returns true when the
        /// field is missing, when its value is not an IDictionary, or when the lookup throws. A
        /// failed lookup therefore never makes Update re-register the commands on every frame.
        /// </summary>
        private static bool PtCommandsPresent()
        {
            try
            {
                // The FieldInfo is looked up once and cached in _termCmdField. If the lookup fails
                // it stays null and is retried on the next call.
                if (_termCmdField == null)
                    _termCmdField = typeof(Terminal).GetField("commands", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                // The key is checked with the dictionary's own comparer. A null field or a
                // non-dictionary value falls through to true.
                return (_termCmdField?.GetValue(null) as System.Collections.IDictionary)?.Contains("pt_gotoatrium") ?? true;
            }
            catch { return true; }
        }

        /// <summary>
        /// NoInlining keeps this body apart from its caller, so the Voxheim types it names are
        /// resolved only when this method itself is compiled and run.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterVoxheimGenerator()
        {
            // Hands a new PTGenerator to Voxheim's baseline pipeline. Each call registers a fresh
            // instance.
            VoxelBaselinePipeline.RegisterGenerator(new PTGenerator());
            Log.LogInfo("[ProceduralTerrain] PTGenerator registered with Voxheim.");
        }

        /// <summary>
        /// Per-frame driver. Everything above the poll gate runs every frame. The config and
        /// placement reload checks below it run only on poll frames.
        /// </summary>
        private void Update()
        {
            // Runs only while the bridge is present and at least one of the bake data or the bake
            // index is loaded. It is retried every frame under that condition.
            if (FarLandsBridge.IsPresent && (_bakeData != null || _bakeIndex != null))
                FarLandsBridge.TryRegister();

            // Frame-hitch logging
            long now = Stopwatch.GetTimestamp();
            // The first frame has no previous timestamp (zero), so no frame time is measured until
            // a second frame exists.
            if (_perfLastTs != 0)
            {
                // Converts Stopwatch ticks to milliseconds. Example: 250,000 ticks at a frequency
                // of 10,000,000 gives 25 ms.
                double frameMs = (now - _perfLastTs) * 1000.0 / Stopwatch.Frequency;
                if (frameMs > PerfHitchMs)
                {
                    // The GC counts are deltas against the snapshot taken at the end of the
                    // previous frame. They show how many gen-0 and gen-2 collections fell inside
                    // the slow frame.
                    int gc0 = GC.CollectionCount(0) - _perfGc0;
                    int gc2 = GC.CollectionCount(2) - _perfGc2;
                    // Sums the five main-thread timers recorded this frame, so the hitch line can
                    // compare the plugin's share against the whole frame time.
                    double ptMain = PtPerf.CarveMs + PtPerf.GwMs + PtPerf.SetMs + PtPerf.VegMs + PtPerf.CaveMs;
                    Log.LogInfo(string.Format("[PT-hitch] frame={0:F0}ms  PTmain={1:F1}ms (carve={2:F1} set={3:F1} gw={4:F1} veg={5:F1} cave={6:F1})  prefetch={7}  gc0+{8} gc2+{9}",
                        frameMs, ptMain, PtPerf.CarveMs, PtPerf.SetMs, PtPerf.GwMs, PtPerf.VegMs, PtPerf.CaveMs, PtPerf.PrefetchCarves, gc0, gc2));
                }
            }
            // The timestamp, the GC snapshots and the per-frame timer reset all happen after the
            // check. Each hitch report therefore covers only the frame that just ended.
            _perfLastTs = now;
            _perfGc0 = GC.CollectionCount(0);
            _perfGc2 = GC.CollectionCount(2);
            PtPerf.ResetFrame();

            // Self-heal: this runs only once a console exists and the probe command is gone. It
            // re-registers the whole command set and logs each time it does so.
            if (Console.instance != null && !PtCommandsPresent())
            {
                RegisterConsoleCommands();
                Log.LogInfo("[ProceduralTerrain] (re)registered console commands (self-heal).");
            }

            // The flag is cleared before RecarveAll, so one request triggers exactly one recarve.
            if (_hotReloadPending)
            {
                _hotReloadPending = false;
                RecarveAll();
            }

            if (ZonePrefetcher.Active) ZonePrefetcher.Start();

            // While rolling bake is active, it is armed, ticked and watched every frame in that
            // order. Once it is deactivated but still running, it is stopped.
            if (RollingBake.Active)
            {
                RollingBake.Arm();
                RollingBake.Tick();
                RollingBake.Watchdog();
            }
            else if (RollingBake.IsRunning)
            {
                RollingBake.Stop();
            }
            // F8 only flips the HUD flag. The progress UI is shown on frames where the flag is set
            // and a bake is running.
            if (UnityEngine.Input.GetKeyDown(RollingHudKeyCode))
                RollingBake.ShowHud = !RollingBake.ShowHud;
            if (RollingBake.ShowHud && RollingBake.IsRunning)
                BakeProgressUI.Show();

            // Underground test: more than 4m below the carved surface.
            if (_lodUnderground)
            {
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    var pos = player.transform.position;
                    // Underground means the carved surface is more than LOD_UndergroundMargin
                    // above the player's feet. Example: a surface at y = 30 with the player at y =
                    // 24 gives 6, which exceeds the margin. With no local player, or with the
                    // feature off, the flag is forced false.
                    _playerUnderground = FindCarvedSurfaceY(pos.x, pos.y, pos.z) - pos.y > LOD_UndergroundMargin;
                }
                else _playerUnderground = false;
            }
            else _playerUnderground = false;

            // :hidemist — clear the mist particles once per second.
            if (_hideMist)
            {
                // Accumulates frame time so the particle sweep fires about once per second instead
                // of every frame.
                _mistSweepT += UnityEngine.Time.deltaTime;
                if (_mistSweepT >= 1f)
                {
                    // Resets to zero rather than subtracting one second, so a long frame never
                    // causes catch-up sweeps.
                    _mistSweepT = 0f;
                    var mist = ParticleMist.instance;
                    if (mist != null)
                    {
                        var ps = mist.GetComponent<ParticleSystem>();
                        // Clear(true) also clears child particle systems. A missing mist instance
                        // or missing component is simply skipped.
                        if (ps != null) ps.Clear(true);
                    }
                    // _mistWasHidden makes the ON log fire once per enable, not once per sweep.
                    if (!_mistWasHidden)
                    {
                        Log.LogInfo(string.Format("[ProceduralTerrain] hideMist ON — suppressing ParticleMist (instance={0}).", mist != null));
                        _mistWasHidden = true;
                    }
                }
            }
            else if (_mistWasHidden)
            {
                // Logs the OFF transition once and re-arms the ON log for the next time hideMist
                // is set.
                _mistWasHidden = false;
                Log.LogInfo("[ProceduralTerrain] hideMist OFF — mist re-enabled.");
            }

            // Poll slowly once locations are cached.
            int pollEvery = _locationsCached ? 300 : 10;
            // Poll gate. Until locations are cached, the checks below run every 10th frame;
            // afterwards, every 300th. Every other frame returns here.
            if (++_pollFrame % pollEvery != 0) return;

            // Keeps retrying the location cache on each fast poll until _locationsCached turns
            // true, which also switches polling to the slow rate.
            if (!_locationsCached) BuildLocationCache();

            // A placement-config reload is always broadcast and recarved. The early return skips
            // the main config comparison until the next poll.
            if (WatchPlacementConfigReload())
            {
                BroadcastCfgSyncToPeers();
                RecarveAll();
                return;
            }

            // A missing client config reads as DateTime.MinValue. Deleting a client file that once
            // existed therefore counts as a change and triggers a reload.
            DateTime cfgWrite = File.GetLastWriteTimeUtc(ConfigPath);
            DateTime clientWrite = File.Exists(ClientConfigPath) ? File.GetLastWriteTimeUtc(ClientConfigPath) : DateTime.MinValue;
            // Neither file changed since the last poll, so there is nothing to reload.
            if (cfgWrite == _configLastWrite && clientWrite == _clientConfigLastWrite) return;

            // Only a change to the main config is pushed to peers. A change to the client file
            // alone reloads and recarves locally.
            bool serverCfgChanged = cfgWrite != _configLastWrite;
            _configLastWrite = cfgWrite;
            _clientConfigLastWrite = clientWrite;
            // Both stored write times are updated before the reload, so a reload that throws is
            // not retried on every poll for the same file state.
            LoadBiomeConfig();
            if (serverCfgChanged) BroadcastCfgSyncToPeers();
            RecarveAll();
        }

        /// <summary>KeyCode for toggling the rolling-bake HUD (F8).</summary>
        internal static readonly UnityEngine.KeyCode RollingHudKeyCode = UnityEngine.KeyCode.F8;

        // Client-only keys: a player may change these locally without forcing a
        // server resync.
        internal static readonly System.Collections.Generic.HashSet<string> _clientKeys =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            { "rollingbake", "rollinghud", "rollingthreads", "rollingradius", "rollingmovestep",
              "rollingflushzones", "rollingflushseconds", "rollingfill", "rollingfillradius",
              "bakeautodownload", "prefetch", "prefetchradius", "prefetchthreads",
              // Diagnostic / visualization — client-local.
              "coarsexz", "coarsey",
              "debugviz", "debugvizocclude", "vegviz", "vegvizradius", "vizmode",
              "hidelodmeshes", "hidemist", "lodunderground",
              "bakeradius", "compressbake", "bakevanilla", "bakeformat", "seed" };

        // Native carve modes by name.
        static readonly Dictionary<string, Func<NativeModeDef>> _nativeModes =
            new Dictionary<string, Func<NativeModeDef>>(StringComparer.OrdinalIgnoreCase)
            {
                { "isotropic_formation", () => new IsotropicFormation() },
                { "isotropic_tunnel",    () => new IsotropicTunnel() },
                { "isotropic_strata",    () => new IsotropicStrata() },
                { "surface_blobs",       () => new SurfaceBlobs() },
            };

        /// <summary>
        /// Static counter shared by every caller of this partial class. It starts at zero.
        /// </summary>
        static int _lastFixpointHops = 0;

        // Neighbor face hops: (dx, dz, face index).
        static readonly (int, int, int)[] FaceHops =
        {
            (-1, 0, 1), (1, 0, 0), (0, -1, 3), (0, 1, 2)
        };

        // Eight unit ring directions (axes + diagonals).
        static readonly (float, float)[] _ringDirs =
        {
            (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f),
            (0.7071f, 0.7071f), (0.7071f, -0.7071f), (-0.7071f, 0.7071f), (-0.7071f, -0.7071f)
        };

        /// <summary>
        /// Concurrent cache keyed by an integer pair, paired with a concurrent queue that holds the
        /// same key type.
        /// </summary>
        static readonly ConcurrentDictionary<(int, int), float> _composedSurfCache = new ConcurrentDictionary<(int, int), float>();
        static readonly ConcurrentQueue<(int, int)> _composedSurfOrder = new ConcurrentQueue<(int, int)>();
        /// <summary>
        /// A plain Dictionary, unlike the concurrent caches around it. Any access from more than
        /// one thread needs outside serialization, and _canalRouteLock is the lock object declared
        /// beside it.
        /// </summary>
        static readonly Dictionary<long, List<Vector3>> _canalRouteCache = new Dictionary<long, List<Vector3>>();
        static readonly object _canalRouteLock = new object();
        /// <summary>
        /// Also a plain Dictionary. _carvedAtriumLock beside it is the lock object for it.
        /// </summary>
        static readonly Dictionary<long, Vector3> _carvedAtriums = new Dictionary<long, Vector3>();
        static readonly object _carvedAtriumLock = new object();

        /// <summary>
        /// Grows only: a null or too-short array is replaced by a zeroed one of exactly minLen, and
        /// its old contents are lost. A longer array is kept as is, so callers must bound loops by
        /// minLen, not arr.Length.
        /// </summary>
        internal static void EnsureArr(ref float[] arr, int minLen)
        {
            if (arr == null || arr.Length < minLen) arr = new float[minLen];
        }

        /// <summary>Lazy-alloc the per-pipeline-mode aux smooth-buffer slot.</summary>
        internal static void EnsureAuxSlots(ref CarveBuffers cb, int pipelineIdx, int numAux)
        {
            // The outer aux array must already be sized past pipelineIdx by whoever built the
            // buffers. Otherwise this throws rather than resizing it.
            if (cb.bkModeAux == null || cb.bkModeAux.Length <= pipelineIdx)
                throw new System.InvalidOperationException("bkModeAux not sized");
            // Replaces a missing or too-short slot with a new jagged array. Its inner arrays start
            // null and are left for the caller to fill.
            if (cb.bkModeAux[pipelineIdx] == null || cb.bkModeAux[pipelineIdx].Length < numAux)
                cb.bkModeAux[pipelineIdx] = new float[numAux][];
        }

        /// <summary>
        /// Scans the loaded assemblies for one whose simple name matches exactly, with a
        /// case-sensitive ordinal compare, and returns the first match that defines typeName. It
        /// returns null when no such assembly is loaded or none of them has the type.
        /// </summary>
        internal static System.Type FindType(string typeName, string assemblyName)
        {
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.GetName().Name;
                if (name != assemblyName) continue;
                var t = asm.GetType(typeName);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Resolves the reflection handles on Voxheim's VoxelZone that hot-reload and zone-origin
        /// reads use. If the type itself is missing, every ?. lookup yields null, so each dependent
        /// feature logs its own warning.
        /// </summary>
        private static bool BuildDelegates()
        {
            Type voxelZoneType = FindType("Voxheim.Unity.VoxelZone", "Voxheim");
            _scaleField = voxelZoneType?.GetField("s_scale", BindingFlags.Static | BindingFlags.NonPublic);
            if (_scaleField == null) Log.LogWarning("[ProceduralTerrain] s_scale not found, will assume 1.");

            // Cache MethodInfo for hot-reload (triggered by config file changes)
            _skinMethod = voxelZoneType?.GetMethod("Skin", BindingFlags.Static | BindingFlags.NonPublic);
            // Unskin is looked up as an instance method, while Skin is looked up as a static one.
            // A mismatch in either binding flag leaves that handle null.
            _unskinMethod = voxelZoneType?.GetMethod("Unskin", BindingFlags.Instance | BindingFlags.NonPublic);
            _hmapField = voxelZoneType?.GetField("_hmap", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_skinMethod == null) Log.LogWarning("[ProceduralTerrain] Skin(Heightmap) not found — hot-reload will not work.");
            if (_unskinMethod == null) Log.LogWarning("[ProceduralTerrain] Unskin not found — hot-reload will not work.");
            if (_hmapField == null) Log.LogWarning("[ProceduralTerrain] _hmap field not found — hot-reload will not work.");

            _zoneOriginX = voxelZoneType?.GetField("_originX", BindingFlags.NonPublic | BindingFlags.Instance);
            _zoneOriginZ = voxelZoneType?.GetField("_originZ", BindingFlags.NonPublic | BindingFlags.Instance);
            if (_zoneOriginX == null || _zoneOriginZ == null)
                Log.LogWarning("[ProceduralTerrain] Zone origin fields missing.");
            // Tries the non-public binding first and then the public one, so either visibility of
            // m_locationInstances is accepted.
            _locationInstancesField = typeof(ZoneSystem).GetField("m_locationInstances", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? typeof(ZoneSystem).GetField("m_locationInstances", BindingFlags.Public | BindingFlags.Instance);
            if (_locationInstancesField == null) Log.LogWarning("[ProceduralTerrain] m_locationInstances not found — location protection off.");
            // Always returns true. Missing members only produce warnings, and the code that uses
            // them must null-check the cached handles.
            return true;
        }

        /// <summary>Build a groundwork overlay from the groundwork and vanilla height grids.
        /// A cell is flagged where the groundwork height differs from vanilla; its
        /// target height is the groundwork height.</summary>
        internal static GroundworkOverlay BuildGroundworkOverlay(
            HeightGrid gw, HeightGrid van, int width, float scale, int extLo, int bh)
        {
            // Both grids are read as [lx, lz] and flattened row-major with lx as the row. Example:
            // width 64, lx 2, lz 5 → index 133.
            var did = new bool[width * width];
            // Every cell's target is the groundwork height, flagged or not. A cell is flagged only
            // when it differs from vanilla by more than 0.05: 12.10 against 12.00 is flagged,
            // while 12.03 against 12.00 is not.
            var tgt = new float[width * width];
            for (int lx = 0; lx < width; lx++)
                for (int lz = 0; lz < width; lz++)
                {
                    int i = lx * width + lz;
                    tgt[i] = gw[lx, lz];
                    did[i] = Math.Abs(gw[lx, lz] - van[lx, lz]) > 0.05f;
                }
            return new GroundworkOverlay(width, scale, did, tgt);
        }

        // --- Config ---
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Serializes ETA prediction.
        /// </summary>
        private static readonly object _etaLock = new object();   // serializes ETA prediction
        static readonly object _bakeStreamLock = new object();   // serializes bake stream writes
        static readonly object _bakeLoadLock = new object();     // prevents overlapping background bake-file loads
        /// <summary>
        /// Volatile references, so threads reading these dictionaries see the most recently
        /// assigned instance. They compare keys case-insensitively.
        /// </summary>
        static volatile Dictionary<string, ModeDefinition> _modeDefinitions = new Dictionary<string, ModeDefinition>(StringComparer.OrdinalIgnoreCase);
        static volatile Dictionary<string, TerrainProfile> _namedProfiles = new Dictionary<string, TerrainProfile>(StringComparer.OrdinalIgnoreCase);
        static volatile Dictionary<Biome, CaveProfile> _biomeProfiles = BuildDefaultProfiles();
        /// <summary>
        /// MinValue differs from any real file time, so the first poll always loads the config.
        /// </summary>
        static DateTime _configLastWrite = DateTime.MinValue;
        static DateTime _clientConfigLastWrite = DateTime.MinValue;
        static DateTime _placementCfgLastWrite = DateTime.MinValue;

        // Cave content placement
        internal static bool _caveContent = false;
        internal static List<Placement> _placements = new List<Placement>();
        /// <summary>
        /// Cave content uses separate probability, per-zone cap and minimum spacing values for
        /// objects and for spawners.
        /// </summary>
        internal static float _ccObjectProb = 0.009f;
        internal static int _ccObjectCap = 9;
        internal static float _ccObjectSpacing = 6f;
        internal static float _ccSpawnerProb = 0.012f;
        internal static int _ccSpawnerCap = 8;
        internal static float _ccSpawnerSpacing = 10f;

        // Pipeline defaults (overridden by config at runtime)
        internal static bool _vegetationConform = true;
        internal static float _vegMaxTilt = 30f;
        internal static float _vegSupportRadius = 2.5f;
        /// <summary>
        /// The Eff copies start equal to the configured tilt and radius values above them.
        /// </summary>
        internal static float _vegMaxTiltEff = 30f;
        internal static float _vegSupportRadiusEff = 2.5f;
        internal static bool _compressBake = false;

        // Compiled pipeline (rebuilt when config changes)
        static volatile ModeDefinition[] _pipeline = Array.Empty<ModeDefinition>();
        static volatile Dictionary<Biome, float[][]> _biomeParams
            = new Dictionary<Biome, float[][]>();   // per-biome [pipeMode][paramIdx]

        // Per-biome vegetation overrides: key biome, value (max tilt °, radius m).
        internal static volatile Dictionary<Biome, VegOverride> _vegByBiome
            = new Dictionary<Biome, VegOverride>();

        // Location exclusion data (captured on main thread, read from background threads)
        internal static readonly System.Collections.Generic.List<(Vector2 pos, float r)> _locationPositions = new System.Collections.Generic.List<(Vector2 pos, float r)>();

        // Location exclusion — configured at load time
        internal static bool _protectLocations = true;
        internal static float _locDomeHeight = 0f;              // dome interior above floor (>0 ⇒ dome)
        internal static float _locBandFade = 8f;                // radial fade past LocProtectR for the dome
        internal static float LocProtectR = 10f;                // hard no-op radius around each location center
        internal static float LocFadeR = 20f;                   // soft taper band around each location's boundary
        internal static bool _applyGroundwork = true;
        internal static bool _corridorGraph = false;           // opt-in: carve the unified corridor graph
        internal static float _corridorSteiner = 0f;           // meters per Steiner node along the spine (0 = exactly 2 endpoints)
        internal static float _corridorClearance = 0f;        // m above the floor the spine must clear
        internal static bool _flatPlaneLocations = true;       // exempt flat vanilla locations
        internal static bool _islandRemoval = true;           // remove/wall disconnected interior pockets
        internal static bool _pocketRemoval = true;           // concavity pockets only
        internal static bool _hideLodMeshes = false;           // submerge vanilla LOD meshes + zero their collider
        internal static bool _hideMist = false;                // suppress vanilla ParticleMist
        internal static bool _lodUnderground = true;           // only submerge the LOD mesh where the player is underground
        internal static bool _debugViz = false;                // colored terrain overlay (cell-size debug)
        internal static bool _vegViz = false;                  // colored wireframe billboards over each veg spot
        internal static string _vizMode = "";                 // single-mode isolating viz (debug tool). "" = off.
        /// <summary>
        /// Integer overlap with a default of 4.
        /// </summary>
        internal static int _overlap = 4;
        internal static float _fieldDepthLo = 0f;              // ceiling-depth window: 0 = sky, 4 = exposed cave
        internal static bool _bakeTrilinear = false;           // bake interpolation: false = nearest (fast, default), true = trilinear

        internal static float _biomeBlendRadius = 192f;
        internal static bool _biomeBlendSmooth = true;                 // weight re-blur near biome borders
        internal static int _transitionBlurPasses = 3;                 // border-only blur passes
        internal static int _fixpointMaxZones = 8;                      // fixpoint propagation cap
        internal static float _coastFade = 0f;
        internal static float _coastStrength = 1f;
        internal static float _riverProtect = 0f;                      // stream/ocean floor clearance
        internal static float _riverCore = 1f;                         // fraction of stream width held at full effect
        internal static float _riverEdge = 0f;                         // band past the bank over which the protection fades
        internal static float _riverDomeHeight = 0f;                    // riverbed mound above the dug floor (0 = flat)
        internal static float _riverBandFade = 4f;                      // outward extension past a thin stream's half-width
        internal static int _blendMode = 1;                            // 0 = minimum, 1 = product, 2 = noisy_or, 3 = priority
        internal static int _composeMode = 0;                          // 0 = boolean, 1 = add
        internal static bool _eikonal = false;
        internal static int _coarseXZ = 4;
        internal static int _coarseY = 1;
        /// <summary>
        /// The bake has its own coarse XZ and Y factors, kept apart from the live coarse factors
        /// above.
        /// </summary>
        internal static int _bakeCoarseXZ = 1;
        internal static int _bakeCoarseY = 1;
        internal static bool _surfaceFullRes = true;
        internal static bool _vanillaHeight = true;       // false = drop the vanilla 2D noise

        static float _bakeRadius = 0f;
        static int _bakeStep = 8;                        // 1 = full incremental LOD, 8 = fast

        internal static bool _bakeVanilla = false;                      // log vanilla LOD bakes
        internal static bool _bakeCrossings = false;                    // log LOD crossings

        // Biomes whose elevation is modified by the pipeline.
        internal static HashSet<Biome> _modifiedBiomes = new HashSet<Biome>();

        // Background bake state — keyed by zone (cx, cz).
        static readonly ConcurrentDictionary<(int,int), BakeZone> _bakePending
            = new ConcurrentDictionary<(int,int), BakeZone>();
        /// <summary>
        /// A plain Dictionary paired with a plain Queue of the same keys, while _bakePending beside
        /// it is concurrent.
        /// </summary>
        static readonly Dictionary<(int,int), BakeZone> _bakeZoneCache
            = new Dictionary<(int,int), BakeZone>();
        static readonly Queue<(int,int)> _bakeCacheOrder = new Queue<(int,int)>();
        static int _bakeFileStep = 8;
        internal static bool _bakeFileV6 = false;
        /// <summary>
        /// Stays false until a bake-file load is attempted.
        /// </summary>
        static bool _bakeLoadAttempted = false;

        internal static int _noiseCount = 16;

        // Height / field caches
        internal static readonly ConcurrentDictionary<long, float> _heightCache = new ConcurrentDictionary<long, float>();
        /// <summary>
        /// A concurrent field cache keyed by string, paired with a concurrent queue of the same
        /// string keys.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, ZoneField> _sdfCache = new ConcurrentDictionary<string, ZoneField>();
        static readonly ConcurrentQueue<string> _sdfOrder = new ConcurrentQueue<string>();
        /// <summary>
        /// A ConcurrentDictionary with byte values, used as a concurrent set of zone coordinates.
        /// </summary>
        internal static readonly ConcurrentDictionary<(int, int), byte> _ptHeightmapWritten = new ConcurrentDictionary<(int, int), byte>();
        /// <summary>
        /// The value tuple holds two ints, a float and a float array per zone key, in a plain
        /// Dictionary with a matching key queue.
        /// </summary>
        internal static readonly Dictionary<(int, int), (int, int, float, float[])> _surfHCache = new Dictionary<(int, int), (int, int, float, float[])>();
        internal static readonly Dictionary<string, (HeightGrid, HeightGrid, int)> _groundworkCache = new Dictionary<string, (HeightGrid, HeightGrid, int)>();
        static readonly Queue<(int, int)> _surfHOrder = new Queue<(int, int)>();
        internal static readonly ConcurrentDictionary<(int, int), ZoneFaceCache> _zoneFaceCache = new ConcurrentDictionary<(int, int), ZoneFaceCache>();
        static readonly ConcurrentQueue<(int, int)> _zoneFaceOrder = new ConcurrentQueue<(int, int)>();
        /// <summary>
        /// Preallocated scratch arrays of fixed length, shared by every caller in the process.
        /// </summary>
        static float[] _crTemp1 = new float[388800];
        static float[] _crTemp2 = new float[777600];
        /// <summary>
        /// Stays -1 until something records the main thread's managed id.
        /// </summary>
        internal static int _mainThreadId = -1;
        internal static int _dumpZonesRemaining = 0;

        /// <summary>
        /// Reads a flat, row-major profile grid at cx4 * cw4Early + cz4. Example: cw4Early 16, cx4
        /// 2 and cz4 3 give index 35. The default profile is returned when the grid is null or the
        /// index runs past its end.
        /// </summary>
        private static CaveProfile ProfileAtCell(int cx4, int cz4, int cw4Early)
        {
            if (_blendedProfs == null || cx4 * cw4Early + cz4 >= _blendedProfs.Length)
            {
                return CaveProfile.Default;
            }
            return _blendedProfs[cx4 * cw4Early + cz4];
        }

        /// <summary>
        /// Performs one smoothing pass over a 3D grid laid out as (x * bh + y) * bw + z, where x
        /// and z span bw and y spans bh. The result is left in tmp, and the first pbSz cells of buf
        /// are then set to orig lerped toward tmp by weight. Perona-Malik is chosen when perona_k
        /// &gt; 0; otherwise a separable 5-tap Gaussian is used.
        /// </summary>
        private static void BlurPass(float weight, float[] buf, float[] tmp, float[] orig, int bw, int bh, int extLo, CaveProfile blurProf, int pbSz)
        {
            if (blurProf.perona_k > 0f)
            {
                // For each of the six neighbors, conductance is exp(-d²/k²) times the difference
                // d. Example with k = 2: d = 1 contributes about 0.78, while d = 4 contributes
                // only about 0.07, so sharp edges diffuse far less than gentle slopes.
                float invK2 = 1f / (blurProf.perona_k * blurProf.perona_k);
                float lambda = blurProf.perona_lambda;
                for (int x = 0; x < bw; x++)
                {
                    for (int y = 0; y < bh; y++)
                    {
                        for (int z = 0; z < bw; z++)
                        {
                            int idx = (x * bh + y) * bw + z;
                            float center = buf[idx];
                            float flux = 0f;
                            if (x > 0)
                            {
                                float d = buf[((x - 1) * bh + y) * bw + z] - center;
                                flux += Mathf.Exp(-d * d * invK2) * d;
                            }
                            if (x < bw - 1)
                            {
                                float d = buf[((x + 1) * bh + y) * bw + z] - center;
                                flux += Mathf.Exp(-d * d * invK2) * d;
                            }
                            if (y > 0)
                            {
                                float d = buf[(x * bh + (y - 1)) * bw + z] - center;
                                flux += Mathf.Exp(-d * d * invK2) * d;
                            }
                            if (y < bh - 1)
                            {
                                float d = buf[(x * bh + (y + 1)) * bw + z] - center;
                                flux += Mathf.Exp(-d * d * invK2) * d;
                            }
                            if (z > 0)
                            {
                                float d = buf[(x * bh + y) * bw + (z - 1)] - center;
                                flux += Mathf.Exp(-d * d * invK2) * d;
                            }
                            if (z < bw - 1)
                            {
                                float d = buf[(x * bh + y) * bw + (z + 1)] - center;
                                flux += Mathf.Exp(-d * d * invK2) * d;
                            }
                            // Each output goes to tmp while buf is only read, so every cell sees
                            // its neighbors' values from before the pass, not values already
                            // updated in it.
                            tmp[idx] = center + lambda * flux;
                        }
                    }
                }
            }
            else
            {
                for (int x = 0; x < bw; x++)
                {
                    // The x-interior test is hoisted per slab. Cells within two layers of either x
                    // face are copied unchanged.
                    bool inner = x >= 2 && x <= bw - 3;
                    for (int y = 0; y < bh; y++)
                    {
                        for (int z = 0; z < bw; z++)
                        {
                            int idx = (x * bh + y) * bw + z;
                            // The taps 1, 4, 6, 4, 1 over 16 sum to 1, so a constant field passes
                            // through unchanged.
                            tmp[idx] = inner
                                ? buf[((x - 2) * bh + y) * bw + z] * 0.0625f
                                  + buf[((x - 1) * bh + y) * bw + z] * 0.25f
                                  + buf[idx] * 0.375f
                                  + buf[((x + 1) * bh + y) * bw + z] * 0.25f
                                  + buf[((x + 2) * bh + y) * bw + z] * 0.0625f
                                : buf[idx];
                        }
                    }
                }
                // The z pass runs from tmp back into buf, with the two outermost z layers on each
                // side copied.
                for (int x = 0; x < bw; x++)
                {
                    for (int y = 0; y < bh; y++)
                    {
                        for (int z = 0; z < bw; z++)
                        {
                            int row = (x * bh + y) * bw;
                            int idx = row + z;
                            buf[idx] = z >= 2 && z <= bw - 3
                                ? tmp[row + (z - 2)] * 0.0625f
                                  + tmp[row + (z - 1)] * 0.25f
                                  + tmp[idx] * 0.375f
                                  + tmp[row + (z + 1)] * 0.25f
                                  + tmp[row + (z + 2)] * 0.0625f
                                : tmp[idx];
                        }
                    }
                }
                // The y pass writes to tmp, so both branches end with the blurred field in tmp, as
                // the final lerp expects.
                for (int x = 0; x < bw; x++)
                {
                    for (int y = 0; y < bh; y++)
                    {
                        for (int z = 0; z < bw; z++)
                        {
                            int idx = (x * bh + y) * bw + z;
                            tmp[idx] = y >= 2 && y <= bh - 3
                                ? buf[(x * bh + (y - 2)) * bw + z] * 0.0625f
                                  + buf[(x * bh + (y - 1)) * bw + z] * 0.25f
                                  + buf[idx] * 0.375f
                                  + buf[(x * bh + (y + 1)) * bw + z] * 0.25f
                                  + buf[(x * bh + (y + 2)) * bw + z] * 0.0625f
                                : buf[idx];
                        }
                    }
                }
            }

            // Lerps only the first pbSz cells. Weight 0 restores orig and weight 1 takes the full
            // blur. Example: orig 2, blurred 6 and weight 0.25 give 3.
            for (int i = 0; i < pbSz; i++)
            {
                buf[i] = orig[i] + weight * (tmp[i] - orig[i]);
            }
        }

        /// <summary>
        /// Seeds the shared _cb flood-fill queue from one boundary face. For each neighbor face
        /// cell that is set, it queues our matching cell if that cell is carved (negative) and
        /// unvisited. A null face seeds nothing.
        /// </summary>
        private static void SeedFromNeighborFace(bool[] nFace, int nExtLo, int nBh, int nBw, int ourCx, bool xFace,
            float[] buf, int extLo, int bh, int bw, int strideX, ref int qTail)
        {
            if (nFace == null)
            {
                return;
            }
            for (int c = 0; c < bw; c++)
            {
                for (int y = 0; y < bh; y++)
                {
                    // Shifts rows by the difference of the two extension origins. Example: our
                    // extLo 10 against the neighbor's 8 maps our y = 0 to neighbor row 2. Rows
                    // outside the neighbor's height are skipped.
                    int ny = extLo + y - nExtLo;
                    if (ny < 0 || ny >= nBh)
                    {
                        continue;
                    }
                    int faceIdx = ny * nBw + c;
                    if (faceIdx < nFace.Length && nFace[faceIdx])
                    {
                        // With xFace the face is the x slab at ourCx, using y and c as the inner
                        // coordinates; otherwise c is the x index and ourCx is the innermost
                        // index.
                        int idx = xFace ? ourCx * strideX + y * bw + c : c * strideX + y * bw + ourCx;
                        // Marking the cell visited as it is queued keeps it from being enqueued
                        // twice by another face or by the fill itself.
                        if (buf[idx] < 0f && !_cb.visitedBuf[idx])
                        {
                            _cb.visitedBuf[idx] = true;
                            _cb.islandQueue[qTail++] = idx;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The counterpart seed for the opposite sign: it queues an unvisited cell whose value is
        /// non-negative, with zero counting as non-negative. It shares visitedBuf and islandQueue
        /// with the face seeding.
        /// </summary>
        private static void SeedAirCell(int i, float[] buf, ref int qTail)
        {
            if (!_cb.visitedBuf[i] && buf[i] >= 0f)
            {
                _cb.visitedBuf[i] = true;
                _cb.islandQueue[qTail++] = i;
            }
        }

        /// <summary>
        /// Weighted random choice: entries qualify when they are not floor-only, or the spot is a
        /// floor, and their depth ramp is positive. Each entry weighs Weight × Ramp(depth). The
        /// roll is deterministic for a given world cell, ci and salt. Ramp is evaluated in both
        /// passes, so it must return the same value each time for the two sums to agree.
        /// </summary>
        private static Placement PickPlacement(List<Placement> pool, bool isFloor, float depth, int ix, int iz, int ci, int salt, int ox, int oz)
        {
            float total = 0f;
            for (int i = 0; i < pool.Count; i++)
            {
                Placement p = pool[i];
                if (!p.FloorOnly || isFloor)
                {
                    float ramp = p.Ramp(depth);
                    if (ramp > 0f)
                    {
                        total += p.Weight * ramp;
                    }
                }
            }
            // No entry qualifies, or every qualifying weight is zero, so nothing is placed.
            if (total <= 0f)
            {
                return null;
            }

            // Scales the hash by the total. Example: A has weight 2 and ramp 1, B has weight 1 and
            // ramp 0.5, so the total is 2.5. A roll of 2.2 passes A's cumulative 2 and lands in B,
            // whose cumulative is 2.5.
            float roll = CCRand(ox + ix, oz + iz, ci, salt) * total;
            float acc = 0f;
            for (int i = 0; i < pool.Count; i++)
            {
                Placement p = pool[i];
                if (!p.FloorOnly || isFloor)
                {
                    float ramp = p.Ramp(depth);
                    if (ramp > 0f)
                    {
                        acc += p.Weight * ramp;
                        if (roll < acc)
                        {
                            return p;
                        }
                    }
                }
            }
            // Reached only when the roll is not below the final cumulative weight.
            return null;
        }

        /// <summary>
        /// Parses one profile section into namedProfiles and collects its per-profile parameter
        /// overrides. It then merges in the overrides of every profile named in its "profiles"
        /// keys. Keys written on this section win over inherited ones. Among references, a later
        /// one overwrites an earlier one for the same key, because each value is assigned in list
        /// order. A reference with no recorded overrides is skipped silently.
        /// </summary>
        private static void ParseProfileSection(string profName, List<(string, string)> kvs, ref ConfigParseAccumulator acc)
        {
            // Parse this profile's keys
            var profOverrides = new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
            acc.namedProfiles[profName] = ParseTerrainProfile(profName, kvs, acc.namedProfiles, profOverrides);

            // Keys authored directly on this profile must win over same-named keys
            // flowed in from referenced profiles below.
            var hasExplicitOverlayKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ekv in profOverrides)
                foreach (var pk in ekv.Value.Keys)
                    hasExplicitOverlayKeys.Add(ekv.Key + "\x01" + pk);

            // If this profile references other profiles, flow their overlays in,
            // skipping keys authored directly on this profile.
            foreach (var (key, val) in kvs)
            {
                if (key.Equals("profiles", StringComparison.OrdinalIgnoreCase))
                {
                    var refs = val.Split(',');
                    for (int i = 0; i < refs.Length; i++)
                    {
                        var refName = refs[i].Trim();
                        if (refName.Length == 0) continue;
                        if (!acc.allProfileParamOverrides.TryGetValue(refName, out var refParams)) continue;
                        foreach (var (refProfName, srcVals) in refParams)
                        {
                            if (!profOverrides.TryGetValue(refProfName, out var refVals))
                            {
                                refVals = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                                profOverrides[refProfName] = refVals;
                            }
                            foreach (var (k, v) in srcVals)
                                if (!hasExplicitOverlayKeys.Contains(refProfName + "\x01" + k)) refVals[k] = v;
                        }
                    }
                }
            }
            // A profile with no overrides, its own or inherited, stores nothing. Profiles that
            // reference it then inherit nothing from it.
            if (profOverrides.Count > 0) acc.allProfileParamOverrides[profName] = profOverrides;
        }

        /// <summary>
        /// Returns false on the first referenced name not yet in namedProfiles, so the caller can
        /// defer this section until its references are parsed. Blank entries in the comma list are
        /// ignored. A section with no "profiles" key is always ready.
        /// </summary>
        private static bool ProfileRefsReady(List<(string, string)> kvs, ref ConfigParseAccumulator acc)
        {
            // Check if any referenced profiles are still unparsed
            foreach (var (key, val) in kvs)
            {
                if (key.Equals("profiles", StringComparison.OrdinalIgnoreCase))
                {
                    var refs = val.Split(',');
                    for (int i = 0; i < refs.Length; i++)
                    {
                        var refName = refs[i].Trim();
                        if (refName.Length > 0 && !acc.namedProfiles.ContainsKey(refName))
                            return false;  // forward reference — defer
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A biome missing from the context's profile map falls back to the default profile.
        /// </summary>
        private static CaveProfile ProfileForBiome(Biome biome, ref BakeCtx ctx)
        {
            if (!ctx.profs.TryGetValue(biome, out var p)) return CaveProfile.Default;
            return p;
        }

        /// <summary>
        /// Same flat lookup and fallback as ProfileAtCell, with the row width taken from the fill
        /// context.
        /// </summary>
        private static CaveProfile BlendedProfileAt(int cx4, int cz4, ref FillWithCavesCtx ctx)
        {
            if (_blendedProfs == null || cx4 * ctx.cw4Early + cz4 >= _blendedProfs.Length)
                return CaveProfile.Default;
            return _blendedProfs[cx4 * ctx.cw4Early + cz4];
        }

        /// <summary>Apply one profile-blur pass (Perona-Malik diffusion or separable 5-tap
        /// Gaussian) and lerp the result against the original by weight. The Gaussian
        /// passes leave the 2 boundary layers unblurred.</summary>
        private static void ApplyProfileBlurPass(float weight, ref FillWithCavesCtx ctx, ref FillWithCavesLocalBufs bufs)
        {
            // Perona-Malik diffusion when perona_k > 0, separable Gaussian otherwise.
            if (bufs.blurProf.perona_k > 0f)
            {
                // ProfileBlur — Perona-Malik diffusion at the buffer's inner dims (bw/bh).
                float k2 = 1f / (bufs.blurProf.perona_k * bufs.blurProf.perona_k);
                float lambda = bufs.blurProf.perona_lambda;
                // The index layout is (lx * bh + lz) * bw + ly, the same memory order as BlurPass:
                // the middle axis spans bh and the innermost spans bw. The diffusion result goes
                // to tmp.
                for (int lx = 0; lx < ctx.bw; lx++)
                {
                    for (int lz = 0; lz < ctx.bh; lz++)
                    {
                        for (int ly = 0; ly < ctx.bw; ly++)
                        {
                            int i = (lx * ctx.bh + lz) * ctx.bw + ly;
                            float center = ctx.buf[i];
                            float diff = 0;
                            if (lx > 0) { float d = ctx.buf[((lx - 1) * ctx.bh + lz) * ctx.bw + ly] - center; diff += Mathf.Exp(-(d * d) * k2) * d; }
                            if (lx < ctx.bw - 1) { float d = ctx.buf[((lx + 1) * ctx.bh + lz) * ctx.bw + ly] - center; diff += Mathf.Exp(-(d * d) * k2) * d; }
                            if (lz > 0) { float d = ctx.buf[(lx * ctx.bh + (lz - 1)) * ctx.bw + ly] - center; diff += Mathf.Exp(-(d * d) * k2) * d; }
                            if (lz < ctx.bh - 1) { float d = ctx.buf[(lx * ctx.bh + (lz + 1)) * ctx.bw + ly] - center; diff += Mathf.Exp(-(d * d) * k2) * d; }
                            if (ly > 0) { float d = ctx.buf[(lx * ctx.bh + lz) * ctx.bw + (ly - 1)] - center; diff += Mathf.Exp(-(d * d) * k2) * d; }
                            if (ly < ctx.bw - 1) { float d = ctx.buf[(lx * ctx.bh + lz) * ctx.bw + (ly + 1)] - center; diff += Mathf.Exp(-(d * d) * k2) * d; }
                            // As in BlurPass, each update reads only buf, so neighbors contribute
                            // their values from before the pass.
                            ctx.tmp[i] = center + lambda * diff;
                        }
                    }
                }
            }
            else
            {
                // ProfileBlur — separable 5-tap Gaussian at buffer-inner dims.
                // X direction: buf → tmp
            for (int x = 0; x < ctx.bw; x++)
            {
                // Cells within two layers of either outer-axis face are copied unchanged.
                bool xino = x >= 2 && x <= ctx.bw - 3;
                for (int z = 0; z < ctx.bh; z++) for (int y = 0; y < ctx.bw; y++)
                { int i = (x * ctx.bh + z) * ctx.bw + y;
                    ctx.tmp[i] = xino ? ctx.buf[((x - 2) * ctx.bh + z) * ctx.bw + y]*0.0625f + ctx.buf[((x - 1) * ctx.bh + z) * ctx.bw + y]*0.25f + ctx.buf[i]*0.375f + ctx.buf[((x + 1) * ctx.bh + z) * ctx.bw + y]*0.25f + ctx.buf[((x + 2) * ctx.bh + z) * ctx.bw + y]*0.0625f : ctx.buf[i];
                }
            }
                // Y direction: tmp → buf
            for (int x = 0; x < ctx.bw; x++)
            {
                for (int z = 0; z < ctx.bh; z++) for (int y = 0; y < ctx.bw; y++)
                { int i = (x * ctx.bh + z) * ctx.bw + y;
                    // This pass filters the innermost axis, which spans bw, from tmp back into
                    // buf.
                    ctx.buf[i] = y >= 2 && y <= ctx.bw - 3 ? ctx.tmp[(x * ctx.bh + z) * ctx.bw + (y - 2)]*0.0625f + ctx.tmp[(x * ctx.bh + z) * ctx.bw + (y - 1)]*0.25f + ctx.tmp[i]*0.375f + ctx.tmp[(x * ctx.bh + z) * ctx.bw + (y + 1)]*0.25f + ctx.tmp[(x * ctx.bh + z) * ctx.bw + (y + 2)]*0.0625f : ctx.tmp[i];
                }
            }
                // Z direction: buf → tmp
            for (int x = 0; x < ctx.bw; x++)
            {
                for (int z = 0; z < ctx.bh; z++) for (int y = 0; y < ctx.bw; y++)
                { int i = (x * ctx.bh + z) * ctx.bw + y;
                    // The last pass filters the middle axis, which spans bh, into tmp, so the lerp
                    // below reads the blurred field from tmp in both branches.
                    ctx.tmp[i] = z >= 2 && z <= ctx.bh - 3 ? ctx.buf[(x * ctx.bh + (z - 2)) * ctx.bw + y]*0.0625f + ctx.buf[(x * ctx.bh + (z - 1)) * ctx.bw + y]*0.25f + ctx.buf[i]*0.375f + ctx.buf[(x * ctx.bh + (z + 1)) * ctx.bw + y]*0.25f + ctx.buf[(x * ctx.bh + (z + 2)) * ctx.bw + y]*0.0625f : ctx.buf[i];
                }
            }
            }
            // LERP blend: result = orig + weight * (blurred - orig)
            for (int i = 0; i < bufs.pbSz; i++)
            {
                // The lerp covers bufs.pbSz cells. Weight 0 restores orig and weight 1 keeps the
                // full blur.
                ctx.buf[i] = ctx.orig[i] + weight * (ctx.tmp[i] - ctx.orig[i]);
            }
        }

        /// <summary>Seed the flood-fill queue with carved (negative) cells on our
        /// boundary face wherever the neighbor's face mask is set. Neighbor rows are
        /// offset by the difference of the two extension origins.</summary>
        private static void SeedFromNeighborFace(bool[] nFace, int nExtLo, int nBh, int nBw, int ourCx, bool xFace,
            ref FillWithCavesCtx ctx, ref FillWithCavesQueueTail tail)
        {
            // A neighbor with no recorded face mask contributes no seeds.
            if (nFace == null) return;
            for (int i = 0; i < ctx.bw; i++)
                for (int j = 0; j < ctx.bh; j++)
                {
                    // Converts our row j to the neighbor's row by the difference of the extension
                    // origins. Rows outside the neighbor's height are skipped.
                    int j2 = ctx.extLo + j - nExtLo;
                    if (j2 < 0 || j2 >= nBh) continue;
                    int a2 = j2 * nBw + i;
                    // Guards against a neighbor mask shorter than the computed index, and skips
                    // cells that are not set.
                    if (a2 >= nFace.Length || !nFace[a2]) continue;
                    // With xFace the face sits at x = ourCx, with j as y and i as z. Otherwise i
                    // is x and ourCx is the z index.
                    int ck = xFace ? ourCx * tail.stride_x + j * ctx.bw + i : i * tail.stride_x + j * ctx.bw + ourCx;
                    // Only carved (negative), unvisited cells are queued. The tail counter lives
                    // in the passed struct, so the caller sees how far the queue advanced.
                    if (ctx.buf[ck] < 0 && !_cb.visitedBuf[ck]) { _cb.visitedBuf[ck] = true; _cb.islandQueue[tail.qTail++] = ck; }
                }
        }

        /// <summary>Seed helper for the flood-fill loops: queues an unvisited
        /// non-negative cell.</summary>
        private static void SeedCell(int i, ref FillWithCavesCtx ctx, ref FloodFillQueueTail tail)
        {
            // Queues an unvisited non-negative cell, with zero counting as non-negative, into the
            // shared _cb queue, and marks it visited so it is enqueued only once.
            if (!_cb.visitedBuf[i] && ctx.buf[i] >= 0) { _cb.visitedBuf[i] = true; _cb.islandQueue[tail.qTail++] = i; }
        }
    }
}
