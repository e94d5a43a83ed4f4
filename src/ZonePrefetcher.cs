using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading;

namespace ProceduralTerrain
{
    /// <summary>
    /// Background carving of zones ahead of the player. Requested zones are
    /// queued (deduplicated) and carved by a small pool of worker threads, so
    /// PTGenerator.Generate finds them in the SDF cache. Zones beyond
    /// WorldZoneLimit are not queued.
    /// </summary>
    internal static class ZonePrefetcher
    {
        /// <summary>
        /// Off by default; Request is then a no-op.
        /// </summary>
        internal static bool Enabled = false;
        internal static int RadiusZones = 4;
        const int ZoneW = 64;
        /// <summary>
        /// Auto example: 8 logical CPUs give 3 workers, and 2 CPUs give 1.
        /// </summary>
        internal static int ThreadCount = 0;        // 0 = auto: clamp(logical-cpu - 2, 1, 3)
        /// <summary>
        /// Compared against zone origins, on each axis separately.
        /// </summary>
        internal const int WorldZoneLimit = 20000;
        internal static int FarZonesSkipped;               // diagnostic counter

        static Thread[] _workers;
        /// <summary>
        /// Volatile so workers blocked or looping see Stop without taking the lock.
        /// </summary>
        static volatile bool _running;

        // Single queue with dedup (HashSet). Workers dequeue a zone, carve it,
        // and the result lands in the SDF cache.
        static readonly object _lock = new object();
        static readonly Queue<(int, int)> _queue = new Queue<(int, int)>();
        static readonly HashSet<(int, int)> _queued = new HashSet<(int, int)>();
        /// <summary>
        /// Holds zones currently being carved, so a repeat Request cannot queue them twice; entries
        /// are removed in the worker's finally.
        /// </summary>
        static readonly HashSet<(int, int)> _inFlight = new HashSet<(int, int)>();
        static long _carved;
        static long _failed;
        static int _lastLogCarved;

        /// <summary>
        /// Never active on a dedicated server.
        /// </summary>
        internal static bool Active =>
            Enabled && (ZNet.instance == null || !ZNet.instance.IsDedicated());

        internal static bool IsFarZone(int ox, int oz) =>
            Math.Abs(ox) > WorldZoneLimit || Math.Abs(oz) > WorldZoneLimit;

        internal static void Start()
        {
            // A second Start is ignored until Stop clears _running.
            if (_running) return;
            _running = true;
            // Spawn min(3, cpu-2) threads, at least one.
            int n = ThreadCount > 0 ? ThreadCount : Math.Max(1, Math.Min(3,
                Environment.ProcessorCount - 2));
            _workers = new Thread[n];
            for (int i = 0; i < n; i++)
            {
                var t = new Thread(WorkerLoop) { IsBackground = true,
                    Name = $"PTPrefetch{i}", Priority = ThreadPriority.BelowNormal };
                _workers[i] = t;
                t.Start();
            }
            Plugin.Log.LogInfo($"[PT-prefetch] started {n} worker(s), radius={RadiusZones} zones.");
        }

        internal static void Stop()
        {
            // Stop does not join the workers, so a carve already running still finishes.
            _running = false;
            lock (_lock)
            {
                // Wakes every waiting worker so it re-checks _running and exits.
                Monitor.PulseAll(_lock);
            }
            lock (_lock)
            {
                _queue.Clear();
                _queued.Clear();
            }
        }

        internal static bool IsReady(int ox, int oz)
        {
            string key = $"{ox},{oz}";
            return Plugin._sdfCache.ContainsKey(key);
        }

        internal static void Request(int ox, int oz)
        {
            if (!Active) return;
            if (IsFarZone(ox, oz)) return;
            // Skip zones already cached.
            string key = $"{ox},{oz}";
            // This check is made outside the lock, so the worker re-checks the cache before
            // carving.
            if (Plugin._sdfCache.ContainsKey(key)) return;
            var p = (ox, oz);
            lock (_lock)
            {
                if (_queued.Contains(p) || _inFlight.Contains(p)) return;
                _queued.Add(p);
                _queue.Enqueue(p);
                // Wakes one worker per queued zone.
                Monitor.Pulse(_lock);
            }
        }

        // Each worker dequeues one zone at a time, skips it if it is already in
        // flight or cached, computes its Y bounds and carves it. Progress is
        // logged every 25 carves.
        static void WorkerLoop()
        {
            while (_running)
            {
                (int, int) zone;
                lock (_lock)
                {
                    while (_running && _queue.Count == 0) Monitor.Wait(_lock);
                    if (!_running) break;
                    zone = _queue.Dequeue();
                    _queued.Remove(zone);
                    // The zone was already removed from _queued, so skipping it here lets it be
                    // requested again later.
                    if (_inFlight.Contains(zone) || Plugin._sdfCache.ContainsKey($"{zone.Item1},{zone.Item2}")) continue;
                    _inFlight.Add(zone);
                }

                try
                {
                    var wgP = WorldGenerator.instance;
                    if (wgP != null)
                    {
                        Plugin.EnsureBakeLoaded();
                        float s = Plugin.ActiveScale();
                        var (yLo, yHi) = Plugin.ComputeYBoundsPublic(zone.Item1, zone.Item2, ZoneW, s, wgP);
                        // Always uses a 64-wide zone at the active scale, with no height grid
                        // supplied.
                        Plugin.Carve(null, zone.Item1, zone.Item2, ZoneW,
                                     yLo, yHi, 0f, null, int.MinValue);
                        // Counted only when a WorldGenerator exists; otherwise the zone is neither
                        // carved nor counted as failed.
                        Interlocked.Increment(ref _carved);
                        PtPerf.PrefetchCarve();
                    }
                }
                catch (Exception e)
                {
                    Interlocked.Increment(ref _failed);
                    Plugin.Log.LogWarning($"[PT-prefetch] carve ({zone.Item1},{zone.Item2}) failed: " +
                        $"{e.GetType().Name}: {e.Message}");
                }
                finally
                {
                    lock (_lock) _inFlight.Remove(zone);
                }

                // Diagnostic: log every 25 carves
                long cnt = Interlocked.Read(ref _carved);
                if (cnt - _lastLogCarved >= 25)
                {
                    _lastLogCarved = (int)cnt;
                    int qSize, inFlight;
                    lock (_lock) { qSize = _queue.Count; inFlight = _inFlight.Count; }
                    Plugin.Log.LogDebug($"[PT-prefetch] carved={cnt} failed={Interlocked.Read(ref _failed)} queue={qSize} inflight={inFlight} cache={Plugin._sdfCache.Count}");
                }
            }
        }

        // Convert zone coordinates → zone origin.
        internal static (int, int) ZoneOrigin(int zx, int zz) =>
            Plugin.ZoneOriginFromWorld(zx * (float)ZoneW, zz * (float)ZoneW, Plugin.ActiveScale());
    }
}
