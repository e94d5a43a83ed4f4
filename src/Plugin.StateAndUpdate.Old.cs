/*
 * Holds the plugin's shared static state (configuration switches, caches, locks and scratch
 * buffers) together with the per-frame Update loop and helpers used during carving and cave
 * decoration. Update runs any pending hot reload, starts the prefetcher, works out whether the
 * local player is underground, and then, on a frame interval, polls the config and Lua file
 * timestamps, reloading biome config and recarving everything when either has changed. The helpers
 * cover bilinear column sampling, buffer sizing, reflection lookups into the Voxheim zone type, a
 * 3D smoothing or diffusion pass, and flood-fill seeding through the shared _cb visited buffer and
 * queue. The remaining helpers choose cave placements by weight and check each one before
 * spawning, keeping per-Placement counts and positions in a dictionary the caller supplies so that
 * caps and spacing hold across calls.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MoonSharp.Interpreter;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Voxheim.Core;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        private static readonly object _etaLock = new object();

        private static readonly HashSet<string> _hashExcludedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "coarsexz", "coarsey", "bakeradius", "debugviz", "debugvizocclude", "vegviz", "vegvizradius",
            "hidelodmeshes", "disablevegetation", "applygroundwork", "protectlocations", "flatplanelocations",
            "locdomeheight", "locbandfade", "vegdensity", "vegforestwiden", "veginforest", "vegforestmax",
            "veggroupsize", "veggroupradius", "vegtiltinherit", "vegrandtilt", "vegmaxtilt", "vegconformmaxtilt",
            "vegsupportradius", "vegetationconform", "vegmaxtilt", "seed", "prefetch", "prefetchradius",
            "prefetchthreads", "cavecontent", "lodunderground"
        };

        private static readonly object _bakeStreamLock = new object();
        private static readonly object _bakeLoadLock = new object();

        /// <summary>
        /// Maps a mode name, matched case-insensitively, to a factory; every lookup that invokes
        /// the lambda builds a fresh mode instance rather than sharing one.
        /// </summary>
        private static readonly Dictionary<string, Func<NativeModeDef>> _nativeModes = new Dictionary<string, Func<NativeModeDef>>(StringComparer.OrdinalIgnoreCase)
        {
            { "isotropic_formation", () => new IsotropicFormation() },
            { "isotropic_tunnel", () => new IsotropicTunnel() },
            { "surface_blobs", () => new SurfaceBlobs() }
        };

        private static int _lastFixpointHops = 0;

        /// <summary>
        /// Each entry is (dx, dz, k), where k is the index in this same array of the opposite hop:
        /// entry 0 (-1,0) points to entry 1 (1,0), and entry 2 (0,-1) points to entry 3 (0,1).
        /// </summary>
        private static readonly (int, int, int)[] FaceHops = new (int, int, int)[]
        {
            (-1, 0, 1), (1, 0, 0), (0, -1, 3), (0, 1, 2)
        };

        /// <summary>
        /// Eight horizontal directions: four along the axes and four diagonals, whose 0.7071
        /// components give each a length of about 1.
        /// </summary>
        private static readonly (float, float)[] _ringDirs = new (float, float)[]
        {
            (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f),
            (0.7071f, 0.7071f), (0.7071f, -0.7071f), (-0.7071f, 0.7071f), (-0.7071f, -0.7071f)
        };

        private static readonly ConcurrentDictionary<(int, int), float> _composedSurfCache = new ConcurrentDictionary<(int, int), float>();
        private static readonly ConcurrentQueue<(int, int)> _composedSurfOrder = new ConcurrentQueue<(int, int)>();
        private static readonly Dictionary<long, List<Vector3>> _canalRouteCache = new Dictionary<long, List<Vector3>>();
        private static readonly object _canalRouteLock = new object();

        internal static bool _caveContent = false;
        internal static List<Placement> _placements = new List<Placement>();
        internal static float _ccObjectProb = 0.009f;
        internal static int _ccObjectCap = 9;
        internal static float _ccObjectSpacing = 6f;
        internal static float _ccSpawnerProb = 0.012f;
        internal static int _ccSpawnerCap = 8;
        internal static float _ccSpawnerSpacing = 10f;
        private static DateTime _placementCfgLastWrite = DateTime.MinValue;

        internal static ManualLogSource Log = null;

        internal static bool _vegetationConform = true;
        internal static float _vegMaxTilt = 30f;
        internal static float _vegSupportRadius = 2.5f;
        internal static float _vegMaxTiltEff = 30f;
        internal static float _vegSupportRadiusEff = 2.5f;
        internal static bool _compressBake = false;

        /// <summary>
        /// These fields are volatile, so a thread reading them sees the most recently assigned
        /// dictionary or array reference rather than a cached one.
        /// </summary>
        private static volatile Dictionary<string, ModeDefinition> _modeDefinitions = new Dictionary<string, ModeDefinition>(StringComparer.OrdinalIgnoreCase);
        private static volatile Dictionary<string, TerrainProfile> _namedProfiles = new Dictionary<string, TerrainProfile>(StringComparer.OrdinalIgnoreCase);
        private static volatile Dictionary<Heightmap.Biome, CaveProfile> _biomeProfiles = BuildDefaultProfiles();
        private static DateTime _configLastWrite = DateTime.MinValue;
        private static DateTime _luaLastWrite = DateTime.MinValue;
        private static volatile ModeDefinition[] _pipeline = Array.Empty<ModeDefinition>();
        private static volatile Dictionary<Heightmap.Biome, float[][]> _biomeParams = new Dictionary<Heightmap.Biome, float[][]>();
        internal static volatile Dictionary<Heightmap.Biome, VegOverride> _vegByBiome = new Dictionary<Heightmap.Biome, VegOverride>();

        internal static readonly List<(Vector2, float)> _locationPositions = new List<(Vector2, float)>();
        internal static bool _protectLocations = true;
        internal static float _locDomeHeight = 0f;
        internal static float _locBandFade = 8f;
        internal static bool _applyGroundwork = true;
        internal static bool _flatPlaneLocations = true;
        internal static bool _islandRemoval = true;
        internal static bool _pocketRemoval = true;
        internal static bool _hideLodMeshes = false;
        internal static bool _lodUnderground = true;
        internal static bool _debugViz = false;
        internal static bool _vegViz = false;
        internal static string _vizMode = "";
        internal static int _overlap = 4;
        internal static float _fieldDepthLo = 0f;
        internal static bool _bakeTrilinear = false;
        internal static float _biomeBlendRadius = 192f;
        internal static bool _biomeBlendSmooth = true;
        internal static int _transitionBlurPasses = 3;
        internal static int _fixpointMaxZones = 8;
        internal static float _coastFade = 0f;
        internal static float _coastStrength = 1f;
        internal static float _riverProtect = 0f;
        internal static float _riverCore = 1f;
        internal static float _riverEdge = 0f;
        internal static float _riverDomeHeight = 0f;
        internal static float _riverBandFade = 4f;
        internal static int _blendMode = 1;
        internal static int _composeMode = 0;
        internal static bool _eikonal = false;
        internal static int _coarseXZ = 4;
        internal static int _coarseY = 1;
        internal static int _bakeCoarseXZ = 1;
        internal static int _bakeCoarseY = 1;
        internal static bool _surfaceFullRes = true;
        internal static bool _vanillaHeight = true;
        private static float _bakeRadius = 0f;
        private static int _bakeStep = 8;
        internal static bool _bakeVanilla = false;
        internal static bool _bakeCrossings = false;
        internal static HashSet<Heightmap.Biome> _modifiedBiomes = new HashSet<Heightmap.Biome>();

        private static readonly ConcurrentDictionary<(int, int), BakeZone> _bakePending = new ConcurrentDictionary<(int, int), BakeZone>();
        private static readonly Dictionary<(int, int), BakeZone> _bakeZoneCache = new Dictionary<(int, int), BakeZone>();
        private static readonly Queue<(int, int)> _bakeCacheOrder = new Queue<(int, int)>();
        private static int _bakeFileStep = 8;
        internal static bool _bakeFileV6 = false;
        private static bool _bakeLoadAttempted = false;

        internal static int _noiseCount = 16;
        internal static readonly ConcurrentDictionary<long, float> _heightCache = new ConcurrentDictionary<long, float>();
        internal static readonly ConcurrentDictionary<string, ZoneField> _sdfCache = new ConcurrentDictionary<string, ZoneField>();
        internal static readonly ConcurrentDictionary<string, byte> _groundworkedZones = new ConcurrentDictionary<string, byte>();
        internal static readonly Dictionary<string, (HeightGrid, HeightGrid, int)> _groundworkCache = new Dictionary<string, (HeightGrid, HeightGrid, int)>();
        internal static readonly Dictionary<(int, int), (int, int, float, float[])> _surfHCache = new Dictionary<(int, int), (int, int, float, float[])>();
        internal static readonly ConcurrentDictionary<(int, int), ZoneFaceCache> _zoneFaceCache = new ConcurrentDictionary<(int, int), ZoneFaceCache>();
        private static readonly ConcurrentQueue<(int, int)> _zoneFaceOrder = new ConcurrentQueue<(int, int)>();

        private static float[] _crTemp1 = new float[388800];
        private static float[] _crTemp2 = new float[777600];

        internal static int _mainThreadId = -1;
        internal static int _dumpZonesRemaining = 0;

        /// <summary>
        /// NoInlining stops the JIT from folding this body into its caller, so the Voxheim types it
        /// references are only resolved when this method itself runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterVoxheimGenerator()
        {
            VoxelBaselinePipeline.RegisterGenerator(new PTGenerator());
            Log.LogInfo("[ProceduralTerrain] PTGenerator registered with Voxheim.");
        }

        private void Update()
        {
            // The flag is cleared before RecarveAll so that one request triggers exactly one
            // recarve.
            if (_hotReloadPending)
            {
                _hotReloadPending = false;
                RecarveAll();
            }

            if (ZonePrefetcher.Active)
            {
                ZonePrefetcher.Start();
            }

            // The player counts as underground only when the carved surface above them is more
            // than 4 units higher: surface 30 and player Y 20 gives 10 > 4, so true. When the
            // feature is off or there is no local player, the flag is forced to false.
            if (_lodUnderground)
            {
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    Vector3 pos = player.transform.position;
                    _playerUnderground = FindCarvedSurfaceY(pos.x, pos.y, pos.z) - pos.y > 4f;
                }
                else
                {
                    _playerUnderground = false;
                }
            }
            else
            {
                _playerUnderground = false;
            }

            // The polling below runs every 10 frames until the location cache has been built, then
            // every 300 frames.
            int pollInterval = _locationsCached ? 300 : 10;
            _pollFrame++;
            if (_pollFrame % pollInterval != 0)
            {
                return;
            }

            if (!_locationsCached)
            {
                BuildLocationCache();
            }

            WatchPlacementConfigReload();

            DateTime configWrite = File.GetLastWriteTimeUtc(ConfigPath);
            DateTime luaWrite = LatestLuaWrite();
            // Nothing reloads unless the config file's or the newest Lua file's write time differs
            // from the last recorded value.
            if (configWrite == _configLastWrite && luaWrite == _luaLastWrite)
            {
                return;
            }

            // Both timestamps are recorded before reloading, so the same write is not picked up
            // again on the next poll.
            _configLastWrite = configWrite;
            _luaLastWrite = luaWrite;
            LoadBiomeConfig();
            RecarveAll();
        }

        /// <summary>
        /// Bilinear interpolation at height offset cy across four column bases: with values 0 and
        /// 10 on the near pair, 20 and 30 on the far pair, fx=0.5 and fz=0.25, near=5, far=25, and
        /// the result is 5+20*0.25=10.
        /// </summary>
        internal static float BL3Y(float[] a, int b00, int b10, int b01, int b11, int cy, float fx, float fz)
        {
            float near = a[b00 + cy] + (a[b10 + cy] - a[b00 + cy]) * fx;
            float far = a[b01 + cy] + (a[b11 + cy] - a[b01 + cy]) * fx;
            return near + (far - near) * fz;
        }

        /// <summary>
        /// Allocates only when the array is missing or too short; a longer existing array is reused
        /// as is, with its old contents left in place.
        /// </summary>
        internal static void EnsureArr(ref float[] arr, int minLen)
        {
            if (arr == null || arr.Length < minLen)
            {
                arr = new float[minLen];
            }
        }

        internal static void EnsureAuxSlots(ref CarveBuffers cb, int pipelineIdx, int numAux)
        {
            // The outer per-pipeline array must already be sized by the caller; this method only
            // fills in the slot for pipelineIdx.
            if (cb.bkModeAux == null || cb.bkModeAux.Length <= pipelineIdx)
            {
                throw new InvalidOperationException("bkModeAux not sized");
            }
            // A short or missing slot is replaced by a new array of numAux null entries, so any
            // aux arrays previously held in that slot are dropped.
            if (cb.bkModeAux[pipelineIdx] == null || cb.bkModeAux[pipelineIdx].Length < numAux)
            {
                cb.bkModeAux[pipelineIdx] = new float[numAux][];
            }
        }

        /// <summary>
        /// Returns the type from the first loaded assembly whose simple name equals assemblyName
        /// exactly (case-sensitive) and which contains typeName, or null if no such assembly has
        /// it.
        /// </summary>
        internal static Type FindType(string typeName, string assemblyName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == assemblyName)
                {
                    Type type = assembly.GetType(typeName);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up non-public members of Voxheim's zone type and ZoneSystem through reflection. A
        /// missing member only produces a warning, so the method returns true in every case, and if
        /// the zone type itself is not found, every ?. lookup yields null and each warning fires.
        /// </summary>
        private static bool BuildDelegates()
        {
            Type zoneType = FindType("Voxheim.Unity.VoxelZone", "Voxheim");

            _scaleField = zoneType?.GetField("s_scale", BindingFlags.NonPublic | BindingFlags.Static);
            if (_scaleField == null)
            {
                Log.LogWarning("[ProceduralTerrain] s_scale not found, will assume 1.");
            }

            _skinMethod = zoneType?.GetMethod("Skin", BindingFlags.NonPublic | BindingFlags.Static);
            _unskinMethod = zoneType?.GetMethod("Unskin", BindingFlags.Instance | BindingFlags.NonPublic);
            _hmapField = zoneType?.GetField("_hmap", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_skinMethod == null)
            {
                Log.LogWarning("[ProceduralTerrain] Skin(Heightmap) not found — hot-reload will not work.");
            }
            if (_unskinMethod == null)
            {
                Log.LogWarning("[ProceduralTerrain] Unskin not found — hot-reload will not work.");
            }
            if (_hmapField == null)
            {
                Log.LogWarning("[ProceduralTerrain] _hmap field not found — hot-reload will not work.");
            }

            _zoneOriginX = zoneType?.GetField("_originX", BindingFlags.Instance | BindingFlags.NonPublic);
            _zoneOriginZ = zoneType?.GetField("_originZ", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_zoneOriginX == null || _zoneOriginZ == null)
            {
                Log.LogWarning("[ProceduralTerrain] Zone origin fields missing.");
            }

            // The non-public lookup is tried first, and the public one only when it returns null.
            _locationInstancesField = typeof(ZoneSystem).GetField("m_locationInstances", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? typeof(ZoneSystem).GetField("m_locationInstances", BindingFlags.Instance | BindingFlags.Public);
            if (_locationInstancesField == null)
            {
                Log.LogWarning("[ProceduralTerrain] m_locationInstances not found — location protection off.");
            }

            return true;
        }

        /// <summary>
        /// Flattens the grids x-major (idx = x*width + z) and marks a cell as changed when the
        /// groundwork height differs from vanilla by more than 0.05: 10.1 against 10.0 differs by
        /// 0.1, so it is marked.
        /// </summary>
        internal static GroundworkOverlay BuildGroundworkOverlay(HeightGrid gw, HeightGrid van, int width, float scale, int extLo, int bh)
        {
            bool[] changed = new bool[width * width];
            float[] heights = new float[width * width];
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < width; z++)
                {
                    int idx = x * width + z;
                    heights[idx] = gw[x, z];
                    changed[idx] = Math.Abs(gw[x, z] - van[x, z]) > 0.05f;
                }
            }
            return new GroundworkOverlay(width, scale, changed, heights);
        }

        /// <summary>
        /// Each profile gets its own case-insensitive override map. The parsed profile replaces any
        /// earlier profile with the same name, and the override map is stored only when parsing put
        /// something into it.
        /// </summary>
        private static void AddNamedProfile(string profName, List<(string, string)> kvs,
            Dictionary<string, TerrainProfile> namedProfiles,
            Dictionary<string, Dictionary<string, Dictionary<string, float>>> allProfileParamOverrides)
        {
            var paramOverrides = new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
            namedProfiles[profName] = ParseTerrainProfile(profName, kvs, namedProfiles, paramOverrides);
            if (paramOverrides.Count > 0)
            {
                allProfileParamOverrides[profName] = paramOverrides;
            }
        }

        /// <summary>
        /// Returns false at the first name in a "profiles" value that is not yet in namedProfiles.
        /// Names are trimmed and empty entries are skipped, so "a, ,b" checks only "a" and "b".
        /// </summary>
        private static bool ReferencedProfilesKnown(List<(string, string)> kvs, Dictionary<string, TerrainProfile> namedProfiles)
        {
            foreach ((string key, string value) in kvs)
            {
                if (key.Equals("profiles", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string part in value.Split(',', StringSplitOptions.None))
                    {
                        string name = part.Trim();
                        if (name.Length > 0 && !namedProfiles.ContainsKey(name))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private static CaveProfile ProfileForBiome(Heightmap.Biome biome, Dictionary<Heightmap.Biome, CaveProfile> profs)
        {
            CaveProfile prof;
            if (!profs.TryGetValue(biome, out prof))
            {
                return CaveProfile.Default;
            }
            return prof;
        }

        /// <summary>
        /// The blended profiles form a flat grid indexed cx4*cw4Early + cz4; with cw4Early=5, cx4=2
        /// and cz4=3 the index is 13.
        /// </summary>
        private static CaveProfile BlendedProfileAt(int cx4, int cz4, int cw4Early)
        {
            // When the grid has not been built or the index runs past its end, the default profile
            // is used.
            if (_blendedProfs == null || cx4 * cw4Early + cz4 >= _blendedProfs.Length)
            {
                return CaveProfile.Default;
            }
            return _blendedProfs[cx4 * cw4Early + cz4];
        }

        /// <summary>
        /// Smooths a 3D buffer laid out as idx = (x*bh + y)*bw + z (x outermost, z innermost, x and
        /// z of size bw, y of size bh). Both branches leave the filtered result in tmp, and the
        /// final loop mixes it with orig by weight.
        /// </summary>
        private static void BlurBlend(float weight, float[] buf, float[] tmp, float[] orig, int bw, int bh, CaveProfile blurProf, int pbSz)
        {
            // A positive perona_k selects one explicit Perona-Malik diffusion step, which smooths
            // flat regions while largely preserving sharp steps in the field.
            if (blurProf.perona_k > 0f)
            {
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
                                // Each neighbour difference d is damped by exp(-d²/k²): with k=1,
                                // d=1 contributes about 0.37, while d=3 contributes about 0.0004,
                                // so large jumps barely diffuse. Neighbours outside the buffer are
                                // simply skipped.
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
                            // The step size is lambda times the summed flux, written to tmp so
                            // that every cell reads unmodified buf values.
                            tmp[idx] = center + lambda * flux;
                        }
                    }
                }
            }
            else
            {
                // Otherwise a separable 1-4-6-4-1 binomial kernel (divided by 16) runs along x
                // from buf into tmp, then along z back into buf, then along y into tmp.
                for (int x = 0; x < bw; x++)
                {
                    // Cells within two of either edge on the current axis are copied unchanged
                    // because the five-tap kernel would read outside the buffer there.
                    bool inner = x >= 2 && x <= bw - 3;
                    for (int y = 0; y < bh; y++)
                    {
                        for (int z = 0; z < bw; z++)
                        {
                            int idx = (x * bh + y) * bw + z;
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

            // Linear mix of the first pbSz cells: weight 0 keeps orig, weight 1 takes the filtered
            // value, and orig 2 with tmp 6 at weight 0.25 gives 3.
            for (int i = 0; i < pbSz; i++)
            {
                buf[i] = orig[i] + weight * (tmp[i] - orig[i]);
            }
        }

        /// <summary>
        /// Seeds the flood fill from a neighbouring zone's boundary mask. Each cell flagged on that
        /// face and lying on our matching boundary plane at ourCx is queued if its field value is
        /// negative and it has not been visited yet.
        /// </summary>
        private static void SeedFromNeighborFace(bool[] nFace, int nExtLo, int nBh, int nBw, int ourCx, bool xFace,
            float[] buf, int bw, int bh, int extLo, int strideX, ref int qTail)
        {
            if (nFace == null)
            {
                return;
            }
            for (int c = 0; c < bw; c++)
            {
                for (int y = 0; y < bh; y++)
                {
                    // Aligns vertical indices between the two zones by their lower extents:
                    // extLo=10, nExtLo=8 and y=0 map to ny=2, and rows that fall outside the
                    // neighbour's height are skipped.
                    int ny = extLo + y - nExtLo;
                    if (ny < 0 || ny >= nBh)
                    {
                        continue;
                    }
                    int faceIdx = ny * nBw + c;
                    if (faceIdx < nFace.Length && nFace[faceIdx])
                    {
                        // With xFace, x is fixed at ourCx and c runs along z; otherwise c runs
                        // along x and z is fixed at ourCx.
                        int idx = xFace ? ourCx * strideX + y * bw + c : c * strideX + y * bw + ourCx;
                        // Marking the cell visited as it is queued keeps it from being added
                        // twice, since islandQueue is written at qTail and has no duplicate check
                        // of its own.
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
        /// Queues a cell whose field value is zero or above and that has not been visited, marking
        /// it visited at the same time.
        /// </summary>
        private static void EnqueueOpenCell(int i, float[] buf, ref int qTail)
        {
            if (!_cb.visitedBuf[i] && buf[i] >= 0f)
            {
                _cb.visitedBuf[i] = true;
                _cb.islandQueue[qTail++] = i;
            }
        }

        /// <summary>
        /// Applies the same seeding as SeedFromNeighborFace, with iterateCz choosing whether x is
        /// fixed at ourCx (c along z) or z is fixed (c along x), using the stride stX.
        /// </summary>
        private static void SeedFromNeighborFaceZ(bool[] nFace, int nExtLo, int nBh, int nBw, int ourCx, bool iterateCz,
            float[] buf, int bwZ, int bhZ, int extLo, int stX, ref int qTail)
        {
            if (nFace == null)
            {
                return;
            }
            for (int c = 0; c < bwZ; c++)
            {
                for (int y = 0; y < bhZ; y++)
                {
                    int ny = extLo + y - nExtLo;
                    if (ny < 0 || ny >= nBh)
                    {
                        continue;
                    }
                    int faceIdx = ny * nBw + c;
                    if (faceIdx < nFace.Length && nFace[faceIdx])
                    {
                        int idx = iterateCz ? ourCx * stX + y * bwZ + c : c * stX + y * bwZ + ourCx;
                        if (buf[idx] < 0f && !_cb.visitedBuf[idx])
                        {
                            _cb.visitedBuf[idx] = true;
                            _cb.islandQueue[qTail++] = idx;
                        }
                    }
                }
            }
        }

        private static void EnqueueOpenCellZ(int idx, float[] buf, ref int qTail)
        {
            if (!_cb.visitedBuf[idx] && buf[idx] >= 0f)
            {
                _cb.visitedBuf[idx] = true;
                _cb.islandQueue[qTail++] = idx;
            }
        }

        private static float SurfaceAt(float wx, float wz, WorldGenerator wg)
        {
            return ComposedSurfaceHeight(wx, wz, wg);
        }

        /// <summary>
        /// Creates an empty state the first time a placement is seen, so its count and spacing
        /// points build up across every call that shares the same dictionary.
        /// </summary>
        private static PlaceState GetPlaceState(Placement p, Dictionary<Placement, PlaceState> states)
        {
            PlaceState state;
            if (!states.TryGetValue(p, out state))
            {
                state = new PlaceState();
                states[p] = state;
            }
            return state;
        }

        /// <summary>
        /// Runs a series of rejections from cheapest to most expensive (surface permission, minimum
        /// height, biome edge, cap, floor-only, spacing, floor slope, overhead cover) and spawns
        /// only if all of them pass.
        /// </summary>
        private static bool TryPlaceCave(Placement p, int ix, int iz, int ci, bool isFloor, bool isSurface, float cyY,
            float worldX, float worldZ, float yaw, WorldGenerator wg, Dictionary<Placement, PlaceState> states,
            float[] field, int width, float scale, int ox, int oz, bool ghost, List<GameObject> spawnedObjects)
        {
            if (isSurface && !p.Surface)
            {
                return false;
            }
            if (cyY < p.MinY)
            {
                return false;
            }
            if (p.BiomePure > 0f && wg.GetBiomeArea(new Vector3(worldX, 0f, worldZ)) == Heightmap.BiomeArea.Edge)
            {
                return false;
            }

            // A negative Cap means unlimited.
            int cap = p.Cap < 0 ? int.MaxValue : p.Cap;
            PlaceState state = GetPlaceState(p, states);
            if (state.count >= cap)
            {
                return false;
            }
            if (p.FloorOnly && !isFloor)
            {
                return false;
            }

            // A negative Spacing falls back to the global spacing for the placement's kind.
            float spacing = p.Spacing < 0f
                ? (p.Kind == PlacementKind.Spawner ? _ccSpawnerSpacing : _ccObjectSpacing)
                : p.Spacing;
            Vector3 anchor = new Vector3(worldX, cyY, worldZ);
            if (TooClose(state.pts, anchor, spacing))
            {
                return false;
            }
            // Floor-only objects are rejected when the floor normal's Y component is below
            // MinNormalY, which rules out slopes that are too steep.
            if (p.Kind == PlacementKind.Object && p.FloorOnly && CaveFloorNormal(field, ix, iz, width, cyY, scale).y < p.MinNormalY)
            {
                return false;
            }

            // The cover check samples the surface at the anchor and at four points offset by cover
            // along ±X and ±Z. It needs at least one hit, and the lowest clearance must be at
            // least cover: with cover 8, cave Y 20 and surfaces 35, 30 and 27, the minimum is 7,
            // so the placement is rejected.
            if (p.Cover > 0f)
            {
                float cover = p.Cover;
                float minClearance = float.PositiveInfinity;
                float[] offX = new float[] { 0f, cover, -cover, 0f, 0f };
                float[] offZ = new float[] { 0f, 0f, 0f, cover, -cover };
                int hits = 0;
                for (int s = 0; s < 5; s++)
                {
                    float surfaceY;
                    if (TrySampleSurfaceY(worldX + offX[s], worldZ + offZ[s], out surfaceY))
                    {
                        hits++;
                        float clearance = surfaceY - cyY;
                        if (clearance < minClearance)
                        {
                            minClearance = clearance;
                        }
                    }
                }
                if (hits == 0 || minClearance < cover)
                {
                    return false;
                }
                // Logging is capped at 60 messages through the shared _ccLogged counter.
                if (_ccLogged < 60)
                {
                    _ccLogged++;
                    Log.LogDebug(string.Format("[PT-cover] {0} placed depth-clearance={1:F1}m (cover={2:F0}, hits={3}) at ({4:F0},{5:F0},{6:F0})",
                        p.Name, minClearance, cover, hits, worldX, cyY, worldZ));
                }
            }

            Vector3 position = anchor;
            // Only non-upright objects on a floor follow the floor normal; every other case uses
            // straight up, and that up vector also drives Embed.
            Vector3 normal = isFloor && p.Kind == PlacementKind.Object && !p.Upright
                ? CaveFloorNormal(field, ix, iz, width, cyY, scale)
                : Vector3.up;
            Quaternion rotation;
            // Spawners and upright objects only rotate about Y; floor objects are first tilted to
            // the normal and then yawed, and objects that are not on a floor keep pure yaw.
            if (p.Kind == PlacementKind.Spawner || p.Upright)
            {
                rotation = Quaternion.Euler(0f, yaw, 0f);
            }
            else if (isFloor)
            {
                rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, yaw, 0f);
            }
            else
            {
                rotation = Quaternion.Euler(0f, yaw, 0f);
            }

            if (p.Embed > 0f)
            {
                // Embed pushes the object into the surface against its normal.
                position = anchor - normal * p.Embed;
            }
            // The tilt and its horizontal axis come from CCRand seeded by world cell, cell index
            // and salts 31 and 37, so the same cell always gets the same tilt.
            if (p.RandTilt > 0f)
            {
                float tilt = CCRand(ox + ix, oz + iz, ci, 31) * p.RandTilt;
                float axisAngle = CCRand(ox + ix, oz + iz, ci, 37) * 6.2831855f;
                rotation = Quaternion.AngleAxis(tilt, new Vector3(Mathf.Cos(axisAngle), 0f, Mathf.Sin(axisAngle))) * rotation;
            }
            if (p.Lift != 0f)
            {
                // Lift raises floor placements and lowers ones that are not on a floor, such as
                // ceiling placements.
                position += (isFloor ? Vector3.up : Vector3.down) * p.Lift;
            }

            // A variant is picked deterministically with salt 43, and Math.Min keeps the index in
            // range when the roll times the length reaches Length: with 3 prefabs a roll of 0.999
            // gives index 2.
            var prefab = p.Resolved.Length == 1
                ? p.Resolved[0]
                : p.Resolved[Math.Min(p.Resolved.Length - 1, (int)(CCRand(ox + ix, oz + iz, ci, 43) * p.Resolved.Length))];
            if (!SpawnCave(prefab, position, rotation, ghost, spawnedObjects, p.CreatureHash))
            {
                return false;
            }

            // The cap count and spacing point are recorded only after a successful spawn. The
            // stored point is the original anchor, not the embedded or lifted position.
            state.count++;
            state.pts.Add(anchor);
            return true;
        }

        /// <summary>
        /// Weighted roulette over placements allowed at this spot (not floor-only, or a floor cell)
        /// whose depth ramp is positive, each weighted by Weight*Ramp(depth). Both passes use the
        /// same filter, so the running sum reaches the same total.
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
            // When nothing is eligible, the result is null.
            if (total <= 0f)
            {
                return null;
            }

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
                        // Example: A with weight 1 and ramp 1, and B with weight 2 and ramp 0.5,
                        // give a total of 2. A roll of 1.5 leaves acc at 1 after A, then 2 after
                        // B, so B is chosen.
                        if (roll < acc)
                        {
                            return p;
                        }
                    }
                }
            }
            // This is reached only if the roll is not below the final sum, which returns null
            // instead of a placement.
            return null;
        }
    }
}
