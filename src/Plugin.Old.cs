/*
 * Locates, loads, reads and writes the terrain bake file, and holds the shared static state for
 * baking, downloading and progress. The file name comes from the world seed and a config hash.
 * LoadBakeFile either reads every zone into `_bakeData` (gzipped or v3 files) or keeps only an
 * offset index and an open stream (v5/v6 files). TryGetBakeZone then serves zones from memory, or
 * from the stream under a lock through a bounded cache, and EnsureBakeLoaded makes the load run
 * once. WriteZoneBody and ReadZoneBody share one per-zone layout, and the `[ThreadStatic]` fields
 * give each worker thread its own scratch arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ProceduralTerrain
{
    [BepInPlugin("com.jaldevo.procedural_terrain", "ProceduralTerrain", "0.0.1")]
    [BepInDependency("com.bogey.voxheim", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        // ETA tracking state
        private static int _etaLastN;
        private static float _etaLastSec;
        private static float _etaEmaSecPerZone;

        // Bake scratch buffers.
        private static byte[]       _bakeBlkScratch;
        private static Stream       _bakeWriteStream;
        /// <summary>
        /// Holds the same fields as an index entry read back in LoadBakeFile: zone origin, byte
        /// offset and block length.
        /// </summary>
        private static List<(int ox, int oz, long offset, int length)> _bakeWriteIndex;
        private const float BakeSAT = 120f;

        private static RiverWeightDel _riverWeightFn;
        private static WorldGenerator _riverWeightWg;

        /// <summary>
        /// ThreadStatic fields take no initializer, so each thread starts with null or default
        /// values and must allocate its own buffers on first use.
        /// </summary>
        [ThreadStatic] private static CarveBuffers _cb;
        [ThreadStatic] private static float _mdPeakX;
        [ThreadStatic] private static float _mdPeakZ;

        private const float SurfGridStep = 8f;
        private const int SurfCacheCap = 262144;
        private const float RiverWaterLevel = 30f;
        private static int _canalDiag;
        private static bool _ccDumped;
        private static int _ccLogged;

        private const float LocFadeR = 10f;
        private static Type _locInstType;
        private static FieldInfo _liLoc;
        private static FieldInfo _liPos;
        private static FieldInfo _liPlaced;
        private static FieldInfo _locByHashField;
        /// <summary>
        /// 2097152 bytes is 2 MiB, which is eight chunks of BakeChunkSize.
        /// </summary>
        private const int BakeSendWindowBytes = 2097152;
        private static bool _placementsResolved;

        private static FieldInfo _scaleField;
        internal static float? _scale;

        internal static volatile bool _disableVegetation;

        [ThreadStatic] internal static bool _inVegPlacement;

        internal static string _forcedSeed;
        private static volatile bool _hotReloadPending;
        internal static bool   _locationsCached;

        internal static volatile bool _playerUnderground;
        private const float LOD_UndergroundMargin = 4f;

        // Bake download state
        internal static bool        _bakeDownloadActive;
        internal static int         _bakeChunksExpected;
        internal static int         _bakeChunksReceived;
        internal static MemoryStream _bakeDownloadBuffer;
        internal static System.Diagnostics.Stopwatch _bakeDownloadTimer;
        /// <summary>
        /// 256 * 1024 = 262144 bytes per chunk.
        /// </summary>
        private const int BakeChunkSize = 256 * 1024; // 256 KB

        // Bake-in-progress state
        internal static bool _bakeInProgress;
        internal static int _bakeProgressDone, _bakeProgressTotal;
        internal static System.Diagnostics.Stopwatch _bakeProgressTimer;

        // Bake data per zone - either loaded fully into memory, or an index into the
        // open bake file whose zones are read on demand through a bounded cache.
        internal static Dictionary<(int ox, int oz), BakeZone> _bakeData;
        internal static Dictionary<(int ox, int oz), (long offset, int length)> _bakeIndex;
        internal static FileStream _bakeStream;
        /// <summary>
        /// Caps the streamed-zone cache at 256 decoded zones. Eviction is first-in-first-out: a
        /// cache hit does not re-enqueue its key, so a zone that is often used is still dropped 256
        /// insertions after it was loaded.
        /// </summary>
        private const int _bakeCacheCap = 256;
        internal const float LocProtectR = 10f;

        internal static MethodInfo _skinMethod;
        internal static MethodInfo _unskinMethod;
        internal static FieldInfo _hmapField;

        internal static FastNoiseLite[] _noisePool;
        [ThreadStatic] internal static ModeColCtx[] _modeColCtx;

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

        private const int SuperN = 2;
        private const int MaxBiomeSlots = 16;

        /// <summary>
        /// Each thread gets its own copy of these arrays, starting as null, so parallel workers
        /// never share scratch memory.
        /// </summary>
        [ThreadStatic] private static float[] _biomeFrac;
        [ThreadStatic] private static int[] _biomeDist;
        [ThreadStatic] private static float[] _oceanDistCells;
        [ThreadStatic] private static int[] _biomeBfsQ;
        [ThreadStatic] private static float[] _biomeTotW;
        [ThreadStatic] private static CaveProfile[] _blendedProfs;
        [ThreadStatic] private static float[] _runSDF;
        [ThreadStatic] private static float[] _eikScratch;
        [ThreadStatic] internal static float[] _composeInH;
        [ThreadStatic] internal static float[] _composeInGX;
        [ThreadStatic] internal static float[] _composeInGZ;
        [ThreadStatic] internal static float[] _composeInGMag;
        [ThreadStatic] internal static bool _composeIncoming;
        [ThreadStatic] private static float[] _composeHCell;
        [ThreadStatic] private static float[] _composeFloorY;
        [ThreadStatic] private static int[] _sdfBiomeInt;
        [ThreadStatic] private static float[] _sdfBiomeW;
        [ThreadStatic] private static int[] _sdfBiomeN;
        [ThreadStatic] private static float[] _sdfPresentW;
        [ThreadStatic] private static sbyte[] _sparseScratch;
        [ThreadStatic] private static sbyte[] _colVScratch;
        [ThreadStatic] private static float[] _colFloatScratch;
        [ThreadStatic] private static sbyte[] _rehydrateScratch;

        internal static int _gwTransientFallbacks;
        internal static int _gwExtractorOk;
        internal static int _gwExtractorEmpty;
        internal static int _gwCalls;

        private const int ZoneFaceCap = 1024;
        private static volatile bool _parallelBakeActive;
        private static FieldInfo _locationInstancesField;

        private static int _pollFrame;
        internal static string[] _serverCfgLines;
        internal static uint? _serverCfgHash;

        internal static string FmtMMSS(float seconds)
        {
            // Negative input is clamped to zero, fractions are truncated and minutes are not
            // wrapped into hours. For example, 125.9 gives "2:05" and 3725 gives "62:05".
            int s = Mathf.Max(0, (int)seconds);
            return string.Format("{0}:{1:00}", s / 60, s % 60);
        }

        // FNV-1a over the config file's lines, skipping excluded keys.
        // A hash received from the server takes precedence.
        internal static uint ComputeCfgHash()
        {
            // A hash received from the server replaces the local computation, so the bake file
            // name and the header check use the server's value.
            if (_serverCfgHash.HasValue)
                return _serverCfgHash.Value;

            string path = ConfigPath;
            // With no config file the hash is 0, which appears as 00000000 in the bake file name.
            if (!File.Exists(path))
                return 0u;

            // 2166136261 and 16777619 are the standard 32-bit FNV offset basis and FNV prime.
            uint hash = 2166136261u;
            foreach (string line in File.ReadAllLines(path))
            {
                // Only lines with '=' after the first character can be excluded. The key is
                // trimmed and lowercased before the lookup, while lines without '=' are always
                // hashed.
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    if (_hashExcludedKeys.Contains(key))
                        continue;
                }
                // Each char is cut to its low byte, so a non-ASCII character adds only its lowest
                // 8 bits. Hashed lines are taken verbatim, whitespace included.
                for (int i = 0; i < line.Length; i++)
                    hash = (hash ^ (byte)line[i]) * 16777619u;
                // Mixing a newline byte after each line keeps line boundaries significant, so
                // lines "ab","c" hash differently from "a","bc".
                hash = (hash ^ 10u) * 16777619u;
            }
            return hash;
        }

        private static string BakeFilePath(int seed, uint cfgHash)
        {
            // X8 prints the int seed as two's-complement hex, so seed -1 becomes FFFFFFFF.
            return Path.Combine(PTConfigDir, string.Format("procedural_terrain_bake_{0:X8}_{1:X8}.bin", seed, cfgHash));
        }

        private static byte[] SerializeZoneBlock(int ox, int oz, BakeZone z)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream alive after the gzip stream is disposed.
                // Disposing it first writes the gzip trailer, which is why ToArray comes after the
                // inner using block ends.
                using (GZipStream gz = new GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                using (BinaryWriter bw = new BinaryWriter(gz))
                {
                    WriteZoneBody(bw, ox, oz, z);
                }
                return ms.ToArray();
            }
        }

        private static void LoadBakeFile()
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Both the in-memory table and the streamed index are cleared first, so an early
            // return or a failed load leaves no stale bake data.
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
            Log.LogInfo(string.Format("[PT-bakeload] seed={0:X8} cfgHash={1:X8} → {2} exists={3} (serverCfgHash={4})",
                (uint)seed, cfgHash, Path.GetFileName(path), File.Exists(path),
                _serverCfgHash.HasValue ? _serverCfgHash.Value.ToString("X8") : "none"));
            if (!File.Exists(path))
            {
                Log.LogWarning("[PT-bakeload] no bake file at " + path + " — will live-carve. (Check the server world's seed/cfg-hash vs the bake filename.)");
                return;
            }

            try
            {
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // 1F 8B is the gzip header. If the first byte differs, the second is not read, and
                // the seek rewinds in either case.
                bool gzipped = fs.ReadByte() == 0x1F && fs.ReadByte() == 0x8B;
                fs.Seek(0L, SeekOrigin.Begin);

                if (!gzipped)
                {
                    // leaveOpen is true so this reader does not close fs, which may be handed over
                    // as the streamed bake stream.
                    BinaryReader hdr = new BinaryReader(fs, Encoding.UTF8, true);
                    if (hdr.ReadUInt32() != 0x564F5846u)
                    {
                        Log.LogWarning("[ProceduralTerrain] bake: invalid magic.");
                        fs.Dispose();
                        return;
                    }
                    ushort version = hdr.ReadUInt16();
                    // Versions 5 and 6 are uncompressed containers whose zones are separate gzip
                    // blocks, so only the header and the index are read here.
                    if (version == 5 || version == 6)
                    {
                        // Streamed format: per-zone gzip blocks + trailing index.
                        _bakeFileV6 = version == 6;
                        // The seed is stored as 64 bits and compared with the zero-extended 32-bit
                        // seed, so seed -1 must read back as 0x00000000FFFFFFFF. If the seed does
                        // not match, the config hash is not read.
                        if (hdr.ReadUInt64() != (uint)seed || hdr.ReadUInt32() != cfgHash)
                        {
                            Log.LogWarning("[ProceduralTerrain] bake: seed/cfg mismatch.");
                            fs.Dispose();
                            return;
                        }
                        int count = (int)hdr.ReadUInt32();
                        // The header is 18 bytes (magic 4, version 2, seed 8, config hash 4),
                        // followed by the count. The file's last 8 bytes hold the index offset, so
                        // an offset below 18 would point into the header.
                        fs.Seek(-8L, SeekOrigin.End);
                        long indexOffset = hdr.ReadInt64();
                        // A bake that was cut off has no valid trailer, which shows up as a zero
                        // count or an offset outside the file.
                        if (count <= 0 || indexOffset < 18L || indexOffset >= fs.Length)
                        {
                            Log.LogWarning(string.Format("[ProceduralTerrain] bake: incomplete/corrupt (cnt={0}, indexOff={1}) — likely an interrupted bake. Ignoring; rebake.", count, indexOffset));
                            fs.Dispose();
                            return;
                        }
                        fs.Seek(indexOffset, SeekOrigin.Begin);
                        // Each index entry is 20 bytes: two int32 origins, an int64 offset and an
                        // int32 length. A duplicate origin overwrites the earlier entry.
                        var index = new Dictionary<(int ox, int oz), (long offset, int length)>(count);
                        for (int n = 0; n < count; n++)
                        {
                            int ox = hdr.ReadInt32();
                            int oz = hdr.ReadInt32();
                            long offset = hdr.ReadInt64();
                            int length = hdr.ReadInt32();
                            index[(ox, oz)] = (offset, length);
                        }
                        _bakeIndex = index;
                        // The open stream is kept and later closed by CloseBakeStream. Zone blocks
                        // are read from it on demand.
                        _bakeStream = fs;
                        // No zone has been read yet, so the file step comes from _bakeStep rather
                        // than from zone data.
                        _bakeFileStep = _bakeStep;
                        Log.LogInfo(string.Format("[ProceduralTerrain] Bake streamed: {0} zones (v{1}), index-only, from {2}", count, _bakeFileV6 ? 6 : 5, path));
                        return;
                    }
                    // Any other uncompressed version rewinds so that the full-read path below
                    // re-reads the header.
                    fs.Seek(0L, SeekOrigin.Begin);
                }

                // In this path gzip wraps the whole file. Disposing the outer stream also disposes
                // fs.
                Stream src = gzipped ? new GZipStream(fs, CompressionMode.Decompress) : (Stream)fs;
                using (Stream s = src)
                using (BinaryReader br = new BinaryReader(s))
                {
                    if (br.ReadUInt32() != 0x564F5846u)
                    {
                        Log.LogWarning("[ProceduralTerrain] bake: invalid magic.");
                        return;
                    }
                    ushort version = br.ReadUInt16();
                    // Only version 3 is accepted on the full-read path.
                    if (version != 3)
                    {
                        Log.LogWarning(string.Format("[ProceduralTerrain] bake: unsupported version {0} (need v3/v4 — rebake).", version));
                        return;
                    }
                    if (br.ReadUInt64() != (uint)seed || br.ReadUInt32() != cfgHash)
                    {
                        Log.LogWarning("[ProceduralTerrain] bake: seed/cfg mismatch.");
                        return;
                    }
                    int count = (int)br.ReadUInt32();
                    var data = new Dictionary<(int ox, int oz), BakeZone>(count);
                    // Starting at 1 keeps the file step at least 1 when there are no zones or all
                    // steps are zero.
                    int maxStep = 1;
                    for (int n = 0; n < count; n++)
                    {
                        BakeZone zone = ReadZoneBody(br, out int ox, out int oz);
                        data[(ox, oz)] = zone;
                        if (zone.step > maxStep)
                            maxStep = zone.step;
                    }
                    _bakeData = data;
                    _bakeFileStep = maxStep;
                    Log.LogInfo(string.Format("[ProceduralTerrain] Bake loaded: {0} zones (v3 sparse, RAM) from {1}", count, path));
                }
            }
            catch (Exception ex)
            {
                // Any parse or I/O exception resets both storage forms, so callers fall back to
                // the state with no bake data.
                Log.LogWarning("[ProceduralTerrain] bake: load failed: " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
                _bakeData = null;
                CloseBakeStream();
            }
        }

        private static BakeZone ReadZoneBody(BinaryReader br, out int eox, out int eoz)
        {
            // The block's own origin is returned through out parameters. The streamed reader
            // discards it and relies on the index key.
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
            int cols = nsx * nsz;

            // The layout is chosen by the file-level _bakeFileV6 flag, not by anything stored in
            // the block itself.
            if (_bakeFileV6)
            {
                float crossSlope = br.ReadSingle();
                byte[] nCross = new byte[cols];
                List<float> cross = new List<float>(cols * 2);
                for (int c = 0; c < cols; c++)
                {
                    byte n = br.ReadByte();
                    nCross[c] = n;
                    // The low 7 bits give this column's value count (0–127), and the whole byte is
                    // kept in nCross. Values are 8.8 fixed point, so a raw 640 becomes 2.5.
                    for (int k = 0, cnt = n & 127; k < cnt; k++)
                        cross.Add(br.ReadUInt16() / 256f);
                }
                return new BakeZone
                {
                    extLo = extLo, bh = bh, bw = bw, step = step,
                    nsx = nsx, nsy = nsy, nsz = nsz, cOrigin = cOrigin,
                    colCross = cross.ToArray(), colNCross = nCross, crossSlope = crossSlope
                };
            }

            // Each v3 column has a ushort start and length plus two sbytes, and its samples are
            // packed one after another.
            int[] yLo = new int[cols];
            int[] yLen = new int[cols];
            sbyte[] below = new sbyte[cols];
            sbyte[] above = new sbyte[cols];
            int[] off = new int[cols];
            int total = 0;
            for (int c = 0; c < cols; c++)
            {
                yLo[c] = br.ReadUInt16();
                yLen[c] = br.ReadUInt16();
                below[c] = br.ReadSByte();
                above[c] = br.ReadSByte();
                // off is a running prefix sum. Lengths 3, 5 and 2 give offsets 0, 3 and 8, with a
                // total of 10.
                off[c] = total;
                total += yLen[c];
            }
            int sampleCount = (int)br.ReadUInt32();
            sbyte[] samples = new sbyte[sampleCount];
            // BlockCopy reinterprets the bytes as sbyte, so 0xFF becomes -1. A short read makes
            // BlockCopy throw, and both callers catch that.
            Buffer.BlockCopy(br.ReadBytes(sampleCount), 0, samples, 0, sampleCount);
            return new BakeZone
            {
                extLo = extLo, bh = bh, bw = bw, step = step,
                nsx = nsx, nsy = nsy, nsz = nsz, cOrigin = cOrigin,
                colYLo = yLo, colYLen = yLen, colOff = off,
                colBelow = below, colAbove = above, samples = samples
            };
        }

        private static void WriteZoneBody(BinaryWriter bw2, int eox, int eoz, BakeZone z)
        {
            bw2.Write(eox);
            bw2.Write(eoz);
            bw2.Write(z.extLo);
            bw2.Write((ushort)z.bh);
            bw2.Write((ushort)z.bw);
            bw2.Write((ushort)z.step);
            bw2.Write(z.nsx);
            bw2.Write(z.nsy);
            bw2.Write(z.nsz);
            bw2.Write(z.cOrigin);
            int cols = z.nsx * z.nsz;

            // The writer picks the layout from whether this zone has colCross. The reader picks it
            // from the file version, so every zone in one file must use the same layout.
            if (z.colCross != null)
            {
                bw2.Write(z.crossSlope);
                int ci = 0;
                for (int c = 0; c < cols; c++)
                {
                    byte n = z.colNCross[c];
                    bw2.Write(n);
                    for (int k = 0, cnt = n & 127; k < cnt; k++)
                        bw2.Write((ushort)Math.Max(0, Math.Min(65535, (int)Math.Round((double)(z.colCross[ci++] * 256f)))));
                }
                return;
            }

            for (int c = 0; c < cols; c++)
            {
                // The ushort casts truncate any value outside 0..65535.
                bw2.Write((ushort)z.colYLo[c]);
                bw2.Write((ushort)z.colYLen[c]);
                bw2.Write(z.colBelow[c]);
                bw2.Write(z.colAbove[c]);
            }
            bw2.Write((uint)z.samples.Length);
            // The sbyte samples are copied into a byte array byte for byte, so that they can be
            // written as raw bytes.
            byte[] raw = new byte[z.samples.Length];
            Buffer.BlockCopy(z.samples, 0, raw, 0, z.samples.Length);
            bw2.Write(raw);
        }

        internal static bool TryGetBakeZone(int ox, int oz, out BakeZone z)
        {
            // When zones were loaded into memory, lookups use the dictionary directly, without the
            // lock or the cache.
            if (_bakeData != null)
                return _bakeData.TryGetValue((ox, oz), out z);

            z = null;
            if (_bakeIndex == null || _bakeStream == null)
                return false;

            // The lock serializes the seek and read on the shared stream, the shared scratch
            // buffer and the cache updates.
            lock (_bakeStreamLock)
            {
                if (_bakeZoneCache.TryGetValue((ox, oz), out z))
                    return true;
                if (!_bakeIndex.TryGetValue((ox, oz), out var entry))
                    return false;

                try
                {
                    // The scratch buffer only grows and is reused for every later read.
                    if (_bakeBlkScratch == null || _bakeBlkScratch.Length < entry.length)
                        _bakeBlkScratch = new byte[entry.length];
                    byte[] buf = _bakeBlkScratch;
                    _bakeStream.Seek(entry.offset, SeekOrigin.Begin);
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the block is complete or the stream ends.
                    while (read < entry.length)
                    {
                        int got = _bakeStream.Read(buf, read, entry.length - read);
                        if (got <= 0)
                            break;
                        read += got;
                    }
                    // The MemoryStream covers only the first `length` bytes, since the scratch
                    // buffer may be larger from an earlier block.
                    using (MemoryStream ms = new MemoryStream(buf, 0, entry.length))
                    using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
                    using (BinaryReader br = new BinaryReader(gz))
                    {
                        z = ReadZoneBody(br, out _, out _);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning(string.Format("[ProceduralTerrain] bake stream read ({0},{1}) failed: {2}", ox, oz, ex.Message));
                    z = null;
                    return false;
                }

                // Only successful reads are cached, so a zone that failed is retried on the next
                // call.
                _bakeZoneCache[(ox, oz)] = z;
                _bakeCacheOrder.Enqueue((ox, oz));
                while (_bakeCacheOrder.Count > _bakeCacheCap)
                    _bakeZoneCache.Remove(_bakeCacheOrder.Dequeue());
                return true;
            }
        }

        internal static void CloseBakeStream()
        {
            lock (_bakeStreamLock)
            {
                try
                {
                    // Errors from Dispose are ignored so that the fields and the cache are still
                    // reset. _bakeData is left untouched.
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
            // The check is done twice: a fast check without the lock, then a second check under
            // it. The flag is set before loading, so a failed load is not retried, and concurrent
            // callers wait on the lock until the first load ends.
            if (_bakeLoadAttempted)
                return;
            lock (_bakeLoadLock)
            {
                if (_bakeLoadAttempted)
                    return;
                _bakeLoadAttempted = true;
                LoadBakeFile();
            }
        }

        internal static bool IsZoneBaked(int ox, int oz)
        {
            // Only the in-memory keys or index keys are checked. No block is read, so a zone can
            // count as baked yet still fail in TryGetBakeZone.
            return (_bakeData != null && _bakeData.ContainsKey((ox, oz)))
                || (_bakeIndex != null && _bakeIndex.ContainsKey((ox, oz)));
        }

        private static float CatmullRom(float p0, float p1, float p2, float p3, float t)
        {
            // Uniform Catmull-Rom spline between p1 (t=0) and p2 (t=1), which can overshoot the
            // range of the inputs. For example, points 0, 1, 2, 3 at t=0.5 give 0.5 × (2 + 1 + 0 +
            // 0) = 1.5.
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        private static float InterpTap(float p0, float p1, float p2, float p3, float t)
        {
            // When _bakeTrilinear is set, only p1 and p2 are used in a plain linear blend. For
            // example, p1=2, p2=6 and t=0.25 give 3.
            if (!_bakeTrilinear)
                return CatmullRom(p0, p1, p2, p3, t);
            return p1 + (p2 - p1) * t;
        }

        private static double MsBetween(long a, long b)
        {
            // Converts a Stopwatch tick difference to milliseconds. With a frequency of 10,000,000
            // ticks per second, 25,000 ticks give 2.5 ms. If b is earlier than a, the result is
            // negative.
            return (b - a) * 1000d / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
