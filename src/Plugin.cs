/*
 * Bakes terrain zones to disk and reads them back. ComputeCfgHash turns the active pipeline,
 * per-biome parameters, cave profiles and global settings into one 32-bit value, and BakeFilePath
 * puts that value and the world seed into the bake file's name. Zones are written through
 * WriteZoneBody into per-thread GZip buffers. LoadBakeFile either decodes a whole v3 file into
 * _bakeData, or keeps a v5/v6 file open and reads only its index into _bakeIndex. TryGetBakeZone
 * then serves zones from RAM or from the stream through a bounded cache. EnsureBakeLoaded runs the
 * load once, and CloseBakeStream releases the stream state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ProceduralTerrain
{
    [BepInPlugin("com.jaldevo.procedural_terrain", "ProceduralTerrain", Version)]
    [BepInDependency("com.bogey.voxheim", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also supplies the version argument of the BepInPlugin attribute on the class.
        /// </summary>
        internal const string Version = "0.0.3";

        // ── ETA tracking for baking ───────────────────────────────────────────────────
        private static int _etaLastN;
        private static float _etaLastSec;
        private static float _etaEmaSecPerZone;
        /// <summary>
        /// Formats whole seconds as minutes and zero-padded seconds: 125.7 truncates to 125 and
        /// gives "2:05", and any negative input gives "0:00".
        /// </summary>
        internal static string FmtMMSS(float seconds)
        {
            // The cast truncates toward zero before the clamp, so -0.5 becomes 0 and 59.9 becomes
            // 59.
            int s = UnityEngine.Mathf.Max(0, (int)seconds);
            return $"{s / 60}:{s % 60:00}";
        }

        // -- zone-bake machinery: cfg hash, bake-file name, zone serialization --
        private const float BakeSAT = 120f;
        private static RiverWeightDel _riverWeightFn;
        private static WorldGenerator _riverWeightWg;
        private static Stream _bakeWriteStream;
        private static List<(int, int, long, int)> _bakeWriteIndex;    // (ox,oz,offset,len)
        /// <summary>
        /// Shared block buffer for TryGetBakeZone; it is only touched under _bakeStreamLock and
        /// grows to the largest block read so far.
        /// </summary>
        private static byte[] _bakeBlkScratch;
        [System.ThreadStatic] internal static bool _rollCapturing;
        [System.ThreadStatic] internal static BakeZone _rollCaptured;
        private static List<(int, int, long, int)> _rollIndex;
        private static long _rollZoneDataEnd;
        /// <summary>
        /// Per-thread output buffer of FillSerMs, so threads serializing zones in parallel never
        /// write into the same stream.
        /// </summary>
        [System.ThreadStatic] private static MemoryStream _serMs;

        internal static FastNoiseLite[] _noisePool;
        [System.ThreadStatic] internal static ModeColCtx[] _modeColCtx;
        internal static FastNoiseLite _warpX;
        internal static FastNoiseLite _warpY;
        internal static FastNoiseLite _warpZ;
        internal static FastNoiseLite _warpX2;
        internal static FastNoiseLite _warpY2;
        internal static FastNoiseLite _warpZ2;
        internal static FastNoiseLite _hmWarpX;
        internal static FastNoiseLite _hmWarpZ;
        internal static FieldInfo _zoneOriginX;
        internal static FieldInfo _zoneOriginZ;

        internal static MethodInfo _skinMethod;
        internal static MethodInfo _unskinMethod;
        internal static FieldInfo _hmapField;

        private const int SuperN = 2;
        private const int MaxBiomeSlots = 16;
        [System.ThreadStatic] private static float[] _biomeFrac;
        [System.ThreadStatic] private static int[] _biomeDist;
        [System.ThreadStatic] private static float[] _oceanDistCells;
        [System.ThreadStatic] private static int[] _biomeBfsQ;
        [System.ThreadStatic] private static float[] _biomeTotW;
        [System.ThreadStatic] private static CaveProfile[] _blendedProfs;
        [System.ThreadStatic] private static float[] _runSDF;
        [System.ThreadStatic] private static float[] _eikScratch;
        [System.ThreadStatic] internal static float[] _composeInH;
        [System.ThreadStatic] internal static float[] _composeInGX;
        [System.ThreadStatic] internal static float[] _composeInGZ;
        [System.ThreadStatic] internal static float[] _composeInGMag;
        [System.ThreadStatic] internal static bool _composeIncoming;
        [System.ThreadStatic] private static float[] _composeHCell;
        internal const float NoModeFloor = -1e9f;
        [System.ThreadStatic] internal static float[] _composeModeFloorY;
        [System.ThreadStatic] private static int[] _sdfBiomeInt;
        [System.ThreadStatic] private static float[] _sdfBiomeW;
        [System.ThreadStatic] private static int[] _sdfBiomeN;
        [System.ThreadStatic] private static float[] _sdfPresentW;
        private const int SdfCacheCap = 1024;
        private const int SurfHCacheCap = 1024;
        private const int ZoneFaceCap = 1024;

        private static bool _ccDumped;
        private static int _ccLogged;
        private static int _inertLiveLogged;
        [System.ThreadStatic] private static float[] _litScratch;
        [System.ThreadStatic] private static int[] _litQueue;
        private static Type _locInstType;
        private static FieldInfo _liLoc, _liPos, _liPlaced, _locByHashField;
        private static FieldInfo _locationInstancesField;
        private static FieldInfo _termCmdField;
        private static bool _placementsResolved;
        private static FieldInfo _scaleField;
        internal static float? _scale;
        internal static string _forcedSeed;
        private static volatile bool _hotReloadPending;
        private static volatile bool _parallelBakeActive;

        internal static string[] _serverCfgLines;
        internal static uint? _serverCfgHash;
        internal static string[] _serverPlacementLines;
        private const int BakeSendWindowBytes = 2 * 1024 * 1024;
        private const int BakeChunkSize = 256 * 1024;
        internal static bool _bakeInProgress;
        internal static CancellationTokenSource _bakeCts;
        internal static int _bakeProgressDone;
        internal static int _bakeProgressTotal;
        internal static System.Diagnostics.Stopwatch _bakeProgressTimer;
        internal static bool _bakeAutoDownload;
        internal static int _bakeChunksExpected;
        internal static int _bakeChunksReceived;
        internal static MemoryStream _bakeDownloadBuffer;
        internal static System.Diagnostics.Stopwatch _bakeDownloadTimer;
        internal static bool _bakeDownloadActive;

        // Loaded bake: either fully in RAM (_bakeData) or streamed from disk through an index.
        internal static Dictionary<(int, int), BakeZone> _bakeData;
        /// <summary>
        /// Maps a zone origin to the file offset and byte length of its compressed block in
        /// _bakeStream; LoadBakeFile fills it only for v5/v6 files.
        /// </summary>
        internal static Dictionary<(int, int), (long, int)> _bakeIndex;
        internal static FileStream _bakeStream;
        /// <summary>
        /// Bound on decoded streamed zones kept in _bakeZoneCache; the 257th distinct zone read
        /// evicts the one read first, and cache hits do not refresh a zone's place.
        /// </summary>
        private const int _bakeCacheCap = 256;

        internal static volatile bool _disableVegetation;
        [ThreadStatic] internal static bool _inVegPlacement;
        internal static bool _locationsCached;
        internal static volatile bool _playerUnderground;
        private const float LOD_UndergroundMargin = 4f;
        [ThreadStatic] internal static int _coarseOverrideXZ;
        [ThreadStatic] internal static int _coarseOverrideY;

        private static int _pollFrame;
        private static long _perfLastTs;
        private static float _mistSweepT;
        private static bool _mistWasHidden;
        private static int _perfGc0;
        private static int _perfGc2;
        private const double PerfHitchMs = 100d;

        // --- sparse voxel block payload ---
        [System.ThreadStatic] private static sbyte[] _sparseScratch;


        [System.ThreadStatic] private static sbyte[] _colVScratch;
        [System.ThreadStatic] private static float[] _colFloatScratch;
        [System.ThreadStatic] private static sbyte[] _rehydrateScratch;

        internal static int _gwTransientFallbacks;
        internal static int _gwExtractorOk;
        internal static int _gwExtractorEmpty;
        internal static int _gwCalls;

        // ---- helpers ----
        [System.ThreadStatic] private static CarveBuffers _cb;
        private const float SurfGridStep = 8f;
        private const int SurfCacheCap = 256 * 1024;
        private const float RiverWaterLevel = 30f;
        private static int _canalDiag;
        internal static int _pocketZonesTotal;
        internal static int _pocketFillZones;
        internal static long _pocketVoxels;
        internal static int _fixpointHitCapCalls;
        internal static int _fixpointNeighborsComputed;
        [ThreadStatic] private static float _mdPeakX, _mdPeakZ;

        // FNV-1a over every field-relevant setting; the server's hash wins when one was received.
        internal static uint ComputeCfgHash()
        {
            // A server-sent hash short-circuits everything below, so the client names and
            // validates bake files with the server's value whatever its local settings are.
            if (_serverCfgHash.HasValue)
                return _serverCfgHash.Value;

            CultureInfo inv = CultureInfo.InvariantCulture;
            // The round-trip "R" format with the invariant culture makes each float's text exact
            // and the same on every locale, so equal settings always hash equally.
            string R(float v) => v.ToString("R", inv);

            var sb = new StringBuilder(4096);
            sb.Append("P:");
            if (_pipeline != null)
            {
                // Modes are appended in pipeline order, so reordering modes alone changes the
                // hash.
                foreach (ModeDefinition mode in _pipeline)
                    sb.Append(mode.Name).Append('/').Append(mode.Blend).Append('/').Append(R(mode.BlendK)).Append(',');
            }
            sb.Append('\n');

            Dictionary<Heightmap.Biome, float[][]> biomeParams = _biomeParams;
            if (biomeParams != null)
            {
                var biomes = new List<Heightmap.Biome>(biomeParams.Keys);
                // Keys are sorted by their integer value because dictionary enumeration order is
                // not guaranteed, and the text must be the same for the same settings.
                biomes.Sort((a, b) => ((int)a).CompareTo((int)b));
                foreach (Heightmap.Biome biome in biomes)
                {
                    sb.Append((int)biome).Append(':');
                    float[][] slots = biomeParams[biome];
                    if (slots != null)
                    {
                        for (int i = 0; i < slots.Length; i++)
                        {
                            sb.Append(i).Append('=');
                            // A null slot writes '~', which keeps it distinct from an empty array
                            // that writes nothing between '=' and ';'.
                            if (slots[i] == null)
                            {
                                sb.Append('~');
                            }
                            else
                            {
                                foreach (float v in slots[i])
                                    sb.Append(R(v)).Append(',');
                            }
                            sb.Append(';');
                        }
                    }
                    // Cave profile values are appended only for biomes that have one, after a '|'
                    // separator.
                    if (_biomeProfiles != null && _biomeProfiles.TryGetValue(biome, out CaveProfile p))
                    {
                        sb.Append('|')
                          .Append(p.blur_passes.ToString("R", inv)).Append(',')
                          .Append(p.perona_k.ToString("R", inv)).Append(',')
                          .Append(p.perona_lambda.ToString("R", inv)).Append(',')
                          .Append(p.floorDepth.ToString("R", inv)).Append(',')
                          .Append(p.floorFade.ToString("R", inv)).Append(',')
                          .Append(p.floorLevel.ToString("R", inv)).Append(',')
                          .Append(p.extendUp.ToString("R", inv)).Append(',')
                          .Append(p.composeSmoothY.ToString("R", inv));
                    }
                    sb.Append('\n');
                }
            }

            // Global carving, blending, river and bake-resolution settings follow in a fixed
            // order; adding or moving one changes every hash and so every bake file name.
            sb.Append("G:")
              .Append(_corridorGraph ? 1 : 0).Append(',')
              .Append(R(_corridorSteiner)).Append(',')
              .Append(R(_corridorClearance)).Append(',')
              .Append(_islandRemoval ? 1 : 0).Append(',')
              .Append(_pocketRemoval ? 1 : 0).Append(',')
              .Append(_overlap).Append(',')
              .Append(R(_fieldDepthLo)).Append(',')
              .Append(R(_biomeBlendRadius)).Append(',')
              .Append(_biomeBlendSmooth ? 1 : 0).Append(',')
              .Append(_transitionBlurPasses).Append(',')
              .Append(_fixpointMaxZones).Append(',')
              .Append(R(_coastFade)).Append(',')
              .Append(R(_coastStrength)).Append(',')
              .Append(R(_riverProtect)).Append(',')
              .Append(R(_riverCore)).Append(',')
              .Append(R(_riverEdge)).Append(',')
              .Append(R(_riverDomeHeight)).Append(',')
              .Append(R(_riverBandFade)).Append(',')
              .Append(_blendMode).Append(',')
              .Append(_composeMode).Append(',')
              .Append(_eikonal ? 1 : 0).Append(',')
              .Append(_bakeCoarseXZ).Append(',')
              .Append(_bakeCoarseY).Append(',')
              .Append(_bakeStep).Append(',')
              .Append(_noiseCount).Append(',')
              .Append(_surfaceFullRes ? 1 : 0).Append(',')
              .Append(_vanillaHeight ? 1 : 0);

            // 32-bit FNV-1a: start from the offset basis, then for each character XOR it in and
            // multiply by the FNV prime, with uint overflow wrapping.
            uint hash = 2166136261u;
            for (int i = 0; i < sb.Length; i++)
                hash = (hash ^ (byte)sb[i]) * 16777619u;
            return hash;
        }

        private static string BakeFilePath(int seed, uint cfgHash)
        {
            // Both values are written as eight hex digits, e.g. seed -1 gives "FFFFFFFF" from its
            // two's-complement bits, so the name always has a fixed width.
            return Path.Combine(PTConfigDir, $"procedural_terrain_bake_{seed:X8}_{cfgHash:X8}.bin");
        }

        internal static string CurrentBakeFileName()
        {
            // Returns the bare file name that LoadBakeFile would look for under the current seed
            // and hash.
            return Path.GetFileName(BakeFilePath(WorldSeed(), ComputeCfgHash()));
        }

        // GZip-serializes one zone into the thread's reusable buffer; returns the compressed length.
        private static int FillSerMs(int ox, int oz, BakeZone z)
        {
            // Created lazily per thread with a 64 KiB starting capacity and then reused;
            // SetLength(0) clears earlier content without giving up the capacity.
            MemoryStream ms = _serMs ?? (_serMs = new MemoryStream(65536));
            ms.SetLength(0L);
            ms.Position = 0L;
            // leaveOpen is true, so disposing the GZipStream writes the compressed trailer while
            // the MemoryStream stays usable; its length is final only after this block ends.
            using (var gz = new GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
            using (var writer = new BinaryWriter(gz))
            {
                WriteZoneBody(writer, ox, oz, z);
            }
            // The bytes stay in _serMs only until this thread serializes another zone, so callers
            // copy them out right away.
            return (int)ms.Length;
        }

        /// <summary>
        /// Copies the compressed block into an array of exactly its length.
        /// </summary>
        private static byte[] SerializeZoneBlock(int ox, int oz, BakeZone z)
        {
            int len = FillSerMs(ox, oz, z);
            byte[] block = new byte[len];
            _serMs.Position = 0L;
            _serMs.Read(block, 0, len);
            return block;
        }

        /// <summary>
        /// The rented array can be longer than len, so callers must use only its first len bytes
        /// and hand it back to ArrayPool&lt;byte&gt;.Shared.
        /// </summary>
        private static byte[] SerializeZoneBlockPooled(int ox, int oz, BakeZone z, out int len)
        {
            len = FillSerMs(ox, oz, z);
            byte[] block = ArrayPool<byte>.Shared.Rent(len);
            _serMs.Position = 0L;
            _serMs.Read(block, 0, len);
            return block;
        }

        private static void LoadBakeFile()
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Any earlier stream and RAM bake are dropped first, so a missing or rejected file
            // leaves no stale bake behind.
            CloseBakeStream();
            _bakeData = null;
            if (wg == null)
            {
                Log.LogWarning("[PT-bakeload] WorldGenerator null — cannot resolve seed; skipping bake load.");
                return;
            }

            int seed = WorldSeed();
            uint cfgHash = ComputeCfgHash();
            string path = BakeFilePath(seed, cfgHash);
            Log.LogInfo($"[PT-bakeload] seed={(uint)seed:X8} cfgHash={cfgHash:X8} → {Path.GetFileName(path)} exists={File.Exists(path)} (serverCfgHash={(_serverCfgHash.HasValue ? _serverCfgHash.Value.ToString("X8") : "none")})");
            if (!File.Exists(path))
            {
                Log.LogWarning("[PT-bakeload] no bake file at " + path + " — will live-carve. (Check the server world's seed/cfg-hash vs the bake filename.)");
                return;
            }

            try
            {
                var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Checks for the two gzip header bytes; the && stops after a non-matching first
                // byte, and the seek below rewinds in both cases.
                bool gzipped = fs.ReadByte() == 0x1F && fs.ReadByte() == 0x8B;
                fs.Seek(0L, SeekOrigin.Begin);

                // Uncompressed files start with the header directly; v5 and v6 are handled here as
                // streamed files, and any other version is read again from byte 0 below.
                if (!gzipped)
                {
                    var header = new BinaryReader(fs, Encoding.UTF8, true);
                    if (header.ReadUInt32() != 0x564F5846u)
                    {
                        Log.LogWarning("[ProceduralTerrain] bake: invalid magic.");
                        fs.Dispose();
                        return;
                    }
                    ushort version = header.ReadUInt16();
                    if (version == 5 || version == 6)
                    {
                        // Streamed format: header, zone blocks, then an index whose offset is the file's last 8 bytes.
                        _bakeFileV6 = version == 6;
                        // The seed is stored as 64 bits and compared with its unsigned 32-bit
                        // value; the cfg hash must match too, or the file belongs to other
                        // settings.
                        if (header.ReadUInt64() != (uint)seed || header.ReadUInt32() != cfgHash)
                        {
                            Log.LogWarning("[ProceduralTerrain] bake: seed/cfg mismatch.");
                            fs.Dispose();
                            return;
                        }
                        int count = (int)header.ReadUInt32();
                        // The last 8 bytes hold the index offset, which is written only when a
                        // bake completes.
                        fs.Seek(-8L, SeekOrigin.End);
                        long indexOff = header.ReadInt64();
                        // A non-positive count, or an offset below 18 or at or past the end, marks
                        // the file as unusable and it is ignored.
                        if (count <= 0 || indexOff < 18L || indexOff >= fs.Length)
                        {
                            Log.LogWarning($"[ProceduralTerrain] bake: incomplete/corrupt (cnt={count}, indexOff={indexOff}) — likely an interrupted bake. Ignoring; rebake.");
                            fs.Dispose();
                            return;
                        }
                        // Each index entry is 20 bytes: origin x and z as ints, block offset as a
                        // long and block length as an int.
                        fs.Seek(indexOff, SeekOrigin.Begin);
                        var index = new Dictionary<(int, int), (long, int)>(count);
                        for (int i = 0; i < count; i++)
                        {
                            int ox = header.ReadInt32();
                            int oz = header.ReadInt32();
                            long off = header.ReadInt64();
                            int len = header.ReadInt32();
                            index[(ox, oz)] = (off, len);
                        }
                        // The FileStream stays open and belongs to these statics until
                        // CloseBakeStream disposes it; no zone is decoded here.
                        _bakeIndex = index;
                        _bakeStream = fs;
                        // No zone is read yet, so the step recorded is the configured one rather
                        // than one taken from the data.
                        _bakeFileStep = _bakeStep;
                        Log.LogInfo($"[ProceduralTerrain] Bake streamed: {count} zones (v{(_bakeFileV6 ? 6 : 5)}), index-only, from {path}");
                        return;
                    }
                    fs.Seek(0L, SeekOrigin.Begin);
                }

                // Disposing the reader also closes the underlying FileStream, so the v3 path holds
                // no open handle once it returns.
                using (Stream input = gzipped ? new GZipStream(fs, CompressionMode.Decompress) : fs)
                using (var reader = new BinaryReader(input))
                {
                    if (reader.ReadUInt32() != 0x564F5846u)
                    {
                        Log.LogWarning("[ProceduralTerrain] bake: invalid magic.");
                        return;
                    }
                    ushort version = reader.ReadUInt16();
                    // Only version 3 is decoded into RAM on this path.
                    if (version != 3)
                    {
                        Log.LogWarning($"[ProceduralTerrain] bake: unsupported version {version} (need v3/v4 — rebake).");
                        return;
                    }
                    if (reader.ReadUInt64() != (uint)seed || reader.ReadUInt32() != cfgHash)
                    {
                        Log.LogWarning("[ProceduralTerrain] bake: seed/cfg mismatch.");
                        return;
                    }
                    int count = (int)reader.ReadUInt32();
                    var zones = new Dictionary<(int, int), BakeZone>(count);
                    // Tracks the largest zone step, starting at 1: zones with steps 2 and 4 give
                    // 4.
                    int maxStep = 1;
                    for (int i = 0; i < count; i++)
                    {
                        BakeZone zone = ReadZoneBody(reader, out int ox, out int oz);
                        zones[(ox, oz)] = zone;
                        if (zone.step > maxStep)
                            maxStep = zone.step;
                    }
                    _bakeData = zones;
                    _bakeFileStep = maxStep;
                    Log.LogInfo($"[ProceduralTerrain] Bake loaded: {count} zones (v3 sparse, RAM) from {path}");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[ProceduralTerrain] bake: load failed: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                // Any exception during the load clears both the RAM and the streamed bake, so
                // later lookups fall back to no bake at all.
                _bakeData = null;
                CloseBakeStream();
            }
        }

        /// <summary>
        /// Reads the layout WriteZoneBody writes: a fixed header, then either crossing lists or
        /// per-column sample runs, chosen by the file-wide _bakeFileV6 flag rather than by a marker
        /// in each zone.
        /// </summary>
        private static BakeZone ReadZoneBody(BinaryReader br, out int eox, out int eoz)
        {
            eox = br.ReadInt32();
            eoz = br.ReadInt32();
            int extLo = br.ReadInt32();
            int bh = br.ReadUInt16();
            int bw = br.ReadUInt16();
            int step = br.ReadUInt16();
            int nsx = br.ReadInt32();
            int nsy = br.ReadInt32();
            int nsz = br.ReadInt32();
            int cOrigin = br.ReadInt32();
            // The zone holds one column for each x,z sample: nsx by nsz.
            int columns = nsx * nsz;

            if (_bakeFileV6)
            {
                // v6 layout: one slope value, then per column a count byte followed by that many
                // 16-bit values in 1/256 units, so a stored 640 reads back as 2.5.
                float crossSlope = br.ReadSingle();
                var nCross = new byte[columns];
                var cross = new List<float>(columns * 2);
                for (int c = 0; c < columns; c++)
                {
                    byte n = br.ReadByte();
                    nCross[c] = n;
                    // Only the low 7 bits count crossings, at most 127; the full byte, high bit
                    // included, is kept in colNCross.
                    int crossings = n & 0x7F;
                    for (int k = 0; k < crossings; k++)
                        cross.Add(br.ReadUInt16() / 256f);
                }
                return new BakeZone
                {
                    extLo = extLo, bh = bh, bw = bw, step = step,
                    nsx = nsx, nsy = nsy, nsz = nsz, cOrigin = cOrigin,
                    colCross = cross.ToArray(), colNCross = nCross, crossSlope = crossSlope
                };
            }

            // Column table per column: start y, run length, and below/above values; colOff is the
            // running sum of lengths, e.g. lengths 3, 0, 5 give offsets 0, 3, 3 into samples.
            var colYLo = new int[columns];
            var colYLen = new int[columns];
            var colBelow = new sbyte[columns];
            var colAbove = new sbyte[columns];
            var colOff = new int[columns];
            int offset = 0;
            for (int c = 0; c < columns; c++)
            {
                colYLo[c] = br.ReadUInt16();
                colYLen[c] = br.ReadUInt16();
                colBelow[c] = br.ReadSByte();
                colAbove[c] = br.ReadSByte();
                colOff[c] = offset;
                offset += colYLen[c];
            }
            int sampleCount = (int)br.ReadUInt32();
            var samples = new sbyte[sampleCount];
            // Block copy reinterprets the raw bytes as signed samples without converting them.
            Buffer.BlockCopy(br.ReadBytes(sampleCount), 0, samples, 0, sampleCount);
            return new BakeZone
            {
                extLo = extLo, bh = bh, bw = bw, step = step,
                nsx = nsx, nsy = nsy, nsz = nsz, cOrigin = cOrigin,
                colYLo = colYLo, colYLen = colYLen, colOff = colOff,
                colBelow = colBelow, colAbove = colAbove, samples = samples
            };
        }

        private static void WriteZoneBody(BinaryWriter bw2, int eox, int eoz, BakeZone z)
        {
            bw2.Write(eox);
            bw2.Write(eoz);
            bw2.Write(z.extLo);
            // Block height, width and step are narrowed to 16 bits, matching the ReadUInt16 calls
            // in ReadZoneBody.
            bw2.Write((ushort)z.bh);
            bw2.Write((ushort)z.bw);
            bw2.Write((ushort)z.step);
            bw2.Write(z.nsx);
            bw2.Write(z.nsy);
            bw2.Write(z.nsz);
            bw2.Write(z.cOrigin);
            int columns = z.nsx * z.nsz;

            // A zone with crossing data is written in the crossing layout, which ReadZoneBody
            // decodes only when _bakeFileV6 is set.
            if (z.colCross != null)
            {
                bw2.Write(z.crossSlope);
                int ci = 0;
                for (int c = 0; c < columns; c++)
                {
                    byte n = z.colNCross[c];
                    bw2.Write(n);
                    int crossings = n & 0x7F;
                    for (int k = 0; k < crossings; k++)
                        bw2.Write((ushort)Math.Max(0, Math.Min(65535, (int)Math.Round(z.colCross[ci++] * 256f))));
                }
                return;
            }

            for (int c = 0; c < columns; c++)
            {
                bw2.Write((ushort)z.colYLo[c]);
                bw2.Write((ushort)z.colYLen[c]);
                bw2.Write(z.colBelow[c]);
                bw2.Write(z.colAbove[c]);
            }
            bw2.Write((uint)z.samples.Length);
            // BinaryWriter has no sbyte-array overload, so the samples are block-copied to bytes
            // with their bit patterns kept.
            var raw = new byte[z.samples.Length];
            Buffer.BlockCopy(z.samples, 0, raw, 0, z.samples.Length);
            bw2.Write(raw);
        }

        internal static bool TryGetBakeZone(int ox, int oz, out BakeZone z)
        {
            // A RAM bake takes precedence; the streamed path is used only when _bakeData is null.
            if (_bakeData != null)
                return _bakeData.TryGetValue((ox, oz), out z);

            z = null;
            if (_bakeIndex == null || _bakeStream == null)
                return false;

            // One lock covers the seek, the read, the shared scratch buffer and the cache, because
            // every streamed lookup shares one file position.
            lock (_bakeStreamLock)
            {
                if (_bakeZoneCache.TryGetValue((ox, oz), out z))
                    return true;
                if (!_bakeIndex.TryGetValue((ox, oz), out (long, int) entry))
                    return false;

                try
                {
                    int len = entry.Item2;
                    // The scratch buffer only grows; it can be shared because it is used only
                    // inside this lock.
                    if (_bakeBlkScratch == null || _bakeBlkScratch.Length < len)
                        _bakeBlkScratch = new byte[len];
                    byte[] buffer = _bakeBlkScratch;
                    _bakeStream.Seek(entry.Item1, SeekOrigin.Begin);
                    int read = 0;
                    // Loops because Stream.Read can return fewer bytes than asked for, and stops
                    // early at end of stream.
                    while (read < len)
                    {
                        int n = _bakeStream.Read(buffer, read, len - read);
                        if (n <= 0)
                            break;
                        read += n;
                    }
                    // Only the first len bytes of the scratch buffer are wrapped, because it can
                    // be larger than this block.
                    using (var ms = new MemoryStream(buffer, 0, len))
                    using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                    using (var reader = new BinaryReader(gz))
                    {
                        // The origin stored inside the block is discarded; the index key
                        // identifies the zone.
                        z = ReadZoneBody(reader, out _, out _);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning($"[ProceduralTerrain] bake stream read ({ox},{oz}) failed: {ex.Message}");
                    z = null;
                    // A failed read is not cached, so the next request for the zone tries the file
                    // again.
                    return false;
                }

                // Cache entries are evicted in the order zones were first read, down to
                // _bakeCacheCap.
                _bakeZoneCache[(ox, oz)] = z;
                _bakeCacheOrder.Enqueue((ox, oz));
                while (_bakeCacheOrder.Count > _bakeCacheCap)
                    _bakeZoneCache.Remove(_bakeCacheOrder.Dequeue());
                return true;
            }
        }

        internal static void CloseBakeStream()
        {
            // Takes the same lock as TryGetBakeZone, so the stream is never disposed while a
            // lookup is seeking or reading; exceptions from Dispose are swallowed and the state is
            // cleared anyway.
            lock (_bakeStreamLock)
            {
                try
                {
                    _bakeStream?.Dispose();
                }
                catch
                {
                }
                _bakeStream = null;
                _bakeIndex = null;
                _bakeZoneCache.Clear();
                _bakeCacheOrder.Clear();
            }
        }

        internal static void EnsureBakeLoaded()
        {
            // Lock-free fast path; the check is repeated under the lock because two threads can
            // both pass it before either sets the flag.
            if (_bakeLoadAttempted)
                return;
            lock (_bakeLoadLock)
            {
                if (_bakeLoadAttempted)
                    return;
                // The flag is set before loading, so a failed or absent load is not retried by
                // later calls.
                _bakeLoadAttempted = true;
                LoadBakeFile();
            }
        }

        /// <summary>
        /// Answers from the RAM dictionary or the stream index alone, so nothing is read or decoded
        /// from disk.
        /// </summary>
        internal static bool IsZoneBaked(int ox, int oz)
        {
            return (_bakeData != null && _bakeData.ContainsKey((ox, oz)))
                || (_bakeIndex != null && _bakeIndex.ContainsKey((ox, oz)));
        }

        /// <summary>
        /// Uniform Catmull-Rom between p1 and p2: t=0 gives p1 and t=1 gives p2; with 0, 0, 1, 1
        /// and t=0.5 it gives 0.5, and the result can overshoot the range of p1 and p2.
        /// </summary>
        private static float CatmullRom(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        private static float InterpTap(float p0, float p1, float p2, float p3, float t)
        {
            // With _bakeTrilinear off the four-tap cubic is used; with it on, only p1 and p2 are
            // blended linearly and p0 and p3 are ignored.
            if (!_bakeTrilinear)
                return CatmullRom(p0, p1, p2, p3, t);
            return p1 + (p2 - p1) * t;
        }

        private static double MsBetween(long a, long b)
        {
            // Converts a Stopwatch tick difference to milliseconds: 25,000 ticks at a frequency of
            // 10,000,000 give 2.5 ms, and b earlier than a gives a negative result.
            return (b - a) * 1000d / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
