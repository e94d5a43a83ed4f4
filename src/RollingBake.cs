/*
 * Keeps a background bake running around the local player. Tick queues zone origins within
 * RadiusMeters whenever the player has moved MoveStep, and once that queue drains it can expand
 * square fill rings out to FillRadius. Worker threads share _lock and its Monitor pulses; each
 * repeatedly takes the pending zone nearest the last scan position, carves it through
 * Plugin.RollingCarveBlock and buffers the bytes. FlushCarved writes that buffer in batches,
 * triggered by count, age or force. Arm must run before Tick does anything, a changed config hash
 * makes Arm restart the session, and Stop halts the workers, writes what is left and closes the
 * store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace ProceduralTerrain;

/// <summary>Background bake of the zones around the player, carved on worker threads and
/// flushed to disk in batches.</summary>
internal static class RollingBake
{
    internal static bool Enabled = false;
    internal static bool ShowHud = true;
    internal static int ThreadCount = 1;
    internal static float RadiusMeters = 500f;
    internal static float MoveStep = 64f;
    internal static int FlushZones = 40;
    internal static float FlushSeconds = 5f;
    internal static bool Fill = false;
    internal static float FillRadius = 10000f;

    private static volatile bool _running;
    private static Stopwatch _sessionSw;
    private static volatile int _desiredWorkers;
    /// <summary>
    /// Counts live worker threads. SpawnWorker raises it and a leaving worker lowers it by
    /// compare-exchange, so it can lag _desiredWorkers during a resize.
    /// </summary>
    private static int _activeWorkers;
    private static Stopwatch _flushSw;
    private static long _lastFlushMs;
    private static float _lastX = float.NaN;
    private static float _lastZ;
    private static long _carved;
    private static long _flushedTotal;
    /// <summary>
    /// Config hash the session was armed with; Arm compares against it to decide whether a running
    /// bake must restart.
    /// </summary>
    private static uint _openHash;
    private static int _fillRing;
    /// <summary>
    /// int.MinValue marks that no fill anchor exists yet, so the next TickFill anchors at the
    /// player's zone.
    /// </summary>
    private static int _fillAnchorOx = int.MinValue;
    private static int _fillAnchorOz;

    /// <summary>
    /// Keyed by managed thread id: the zone each worker is carving and its start time on
    /// _sessionSw, read by Watchdog and OldestActiveSec.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (int ox, int oz, long startMs)> _active = new();
    private static readonly ConcurrentDictionary<(int, int), bool> _warnedHang = new();
    private static readonly List<Thread> _workers = new();
    private static readonly object _workersLock = new();
    private static readonly object _writeLock = new();
    /// <summary>
    /// Carved bytes waiting for a flush, guarded by _writeLock; FlushCarved swaps in a new list
    /// instead of copying.
    /// </summary>
    private static List<(int ox, int oz, byte[] data, int len)> _carvedBlocks = new();
    private static readonly object _lock = new();
    /// <summary>
    /// Guarded by _lock. Both queueing paths skip zones already in _persisted, and set semantics
    /// keep a zone from being queued twice.
    /// </summary>
    private static readonly HashSet<(int, int)> _pending = new();
    private static readonly HashSet<(int, int)> _persisted = new();

    internal static int Workers => Volatile.Read(ref _activeWorkers);

    /// <summary>
    /// False on a dedicated server and while a bake download is running.
    /// </summary>
    internal static bool Active =>
        Enabled && (ZNet.instance == null || !ZNet.instance.IsDedicated()) && !Plugin._bakeDownloadActive;

    internal static bool IsRunning => _running;

    internal static long SessionPersisted => _flushedTotal;

    internal static long Carved => Interlocked.Read(ref _carved);

    internal static int QueueDepth
    {
        get { lock (_lock) return _pending.Count; }
    }

    internal static double ElapsedSec
    {
        get
        {
            var sw = _sessionSw;
            return sw == null ? 0d : sw.Elapsed.TotalSeconds;
        }
    }

    internal static int ActiveCount => _active.Count;

    internal static double OldestActiveSec
    {
        get
        {
            long now = _sessionSw?.ElapsedMilliseconds ?? 0L;
            long oldest = now;
            foreach (var kv in _active)
                if (kv.Value.startMs < oldest) oldest = kv.Value.startMs;
            return _active.IsEmpty ? 0d : (now - oldest) / 1000d;
        }
    }

    /// <summary>Warns once per zone that has been carving for more than 20 s.</summary>
    internal static void Watchdog()
    {
        if (!_running || _sessionSw == null) return;
        long now = _sessionSw.ElapsedMilliseconds;
        foreach (var kv in _active)
        {
            var (ox, oz, startMs) = kv.Value;
            if (now - startMs > 20000L && _warnedHang.TryAdd((ox, oz), true))
                Plugin.Log.LogWarning($"[PT-rolling] zone ({ox},{oz}) has been carving {(now - startMs) / 1000L}s — likely the hang. Reproduce with: pt_carvezone {ox} {oz}");
        }
    }

    internal static void Arm()
    {
        if (_running)
        {
            // Already running with the same config means nothing to do; a changed hash stops the
            // session so it restarts keyed to the new config.
            if (Plugin.ComputeCfgHash() == _openHash) return;
            Plugin.Log.LogInfo($"[PT-rolling] cfg hash {_openHash:X8}→{Plugin.ComputeCfgHash():X8} — re-keying bake to the new config.");
            Stop();
        }
        if (Player.m_localPlayer == null) return;
        if (!Plugin.RollingBakeOpen()) return;

        _openHash = Plugin.ComputeCfgHash();
        lock (_lock)
        {
            _pending.Clear();
            _persisted.Clear();
            // Seeds _persisted with zones already stored, so they are not queued again.
            foreach (var key in Plugin.RollingPersistedKeys())
                _persisted.Add(key);
        }
        // NaN makes the next Tick enqueue a ring regardless of movement.
        _lastX = float.NaN;
        _carved = 0L;
        _flushedTotal = 0L;
        _fillAnchorOx = int.MinValue;
        _fillRing = 0;
        lock (_writeLock)
            _carvedBlocks.Clear();
        _sessionSw = Stopwatch.StartNew();
        _flushSw = Stopwatch.StartNew();
        _lastFlushMs = 0L;
        _running = true;

        int workers = Mathf.Clamp(ThreadCount, 1, 8);
        _desiredWorkers = workers;
        // Reset to 0 before spawning, since SpawnWorker increments the count once per thread.
        Interlocked.Exchange(ref _activeWorkers, 0);
        lock (_workersLock)
            _workers.Clear();
        for (int i = 0; i < workers; i++)
            SpawnWorker();

        if (ShowHud) BakeProgressUI.Show();
        Plugin.Log.LogInfo($"[PT-rolling] armed: radius={RadiusMeters}m, {workers} worker(s), flush@{FlushZones}z/{FlushSeconds}s, {_persisted.Count} zones already baked.");
    }

    private static void SpawnWorker()
    {
        // Incremented before the thread starts, so ApplyThreadCount's spawn loop sees the new
        // count at once and does not over-spawn.
        Interlocked.Increment(ref _activeWorkers);
        var thread = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "PTRollingBake",
            Priority = System.Threading.ThreadPriority.BelowNormal,
        };
        lock (_workersLock)
            _workers.Add(thread);
        thread.Start();
    }

    internal static void ApplyThreadCount()
    {
        if (!_running) return;
        int wanted = Mathf.Clamp(ThreadCount, 1, 8);
        if (wanted == _desiredWorkers) return;
        int previous = _desiredWorkers;
        _desiredWorkers = wanted;
        // Only growth spawns here. When shrinking, surplus workers see _activeWorkers above
        // _desiredWorkers in WorkerLoop and exit, and PulseAll wakes idle ones so they check
        // promptly.
        while (Volatile.Read(ref _activeWorkers) < wanted)
            SpawnWorker();
        lock (_lock)
            Monitor.PulseAll(_lock);
        Plugin.Log.LogInfo($"[PT-rolling] workers {previous} → {wanted} (live resize).");
    }

    internal static void ForceRescan()
    {
        _lastX = float.NaN;
    }

    internal static void Tick()
    {
        if (!_running) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 pos = player.transform.position;
        // Squared distance avoids a square root: with MoveStep 64, moving 40 on x and 50 on z
        // gives 4100 ≥ 4096, which triggers a rescan.
        if (float.IsNaN(_lastX)
            || (pos.x - _lastX) * (pos.x - _lastX) + (pos.z - _lastZ) * (pos.z - _lastZ) >= MoveStep * MoveStep)
        {
            _lastX = pos.x;
            _lastZ = pos.z;
            EnqueueRing(pos.x, pos.z);
        }
        if (Fill) TickFill(pos.x, pos.z);
    }

    /// <summary>When the ring around the player is done, queues the next square ring of zones
    /// around a fill anchor, out to FillRadius.</summary>
    private static void TickFill(float cx, float cz)
    {
        lock (_lock)
        {
            // Fill waits until the player ring's queue is empty and at most half the workers are
            // busy; with 4 workers, 3 active zones block it but 2 do not.
            if (_pending.Count > 0) return;
        }
        int workers = Volatile.Read(ref _activeWorkers);
        if (ActiveCount * 2 > workers) return;

        float scale = Plugin.ActiveScale();
        var (ox, oz) = Plugin.ZoneOriginFromWorld(cx, cz, scale);
        // Re-anchors at the player's zone when there is no anchor or the player is more than 8192
        // origin units from it, restarting from ring 1.
        if (_fillAnchorOx == int.MinValue || Math.Abs(ox - _fillAnchorOx) > 8192 || Math.Abs(oz - _fillAnchorOz) > 8192)
        {
            _fillAnchorOx = ox;
            _fillAnchorOz = oz;
            _fillRing = 0;
        }
        // Example: FillRadius 10000 at scale 1 gives ceil(156.25) = 157 rings.
        int maxRing = Mathf.CeilToInt(FillRadius / (64f * scale));
        int added = 0;
        // Steps outward past rings whose zones are all baked or pending, stopping at the first
        // ring that adds anything or at maxRing.
        while (_fillRing < maxRing && added == 0)
        {
            _fillRing++;
            int ring = _fillRing;
            lock (_lock)
            {
                // Top and bottom rows include the corners and the side columns skip them, so ring
                // 1 visits 3 + 3 + 1 + 1 = 8 zones.
                for (int k = -ring; k <= ring; k++)
                {
                    added += TryFill(_fillAnchorOx + k * 64, _fillAnchorOz - ring * 64);
                    added += TryFill(_fillAnchorOx + k * 64, _fillAnchorOz + ring * 64);
                }
                for (int m = -ring + 1; m <= ring - 1; m++)
                {
                    added += TryFill(_fillAnchorOx - ring * 64, _fillAnchorOz + m * 64);
                    added += TryFill(_fillAnchorOx + ring * 64, _fillAnchorOz + m * 64);
                }
                if (added > 0) Monitor.PulseAll(_lock);
            }
        }
        if (added > 0)
            Plugin.Log.LogDebug($"[PT-rolling] fill: +{added} zones at ring {_fillRing}");
    }

    /// <summary>
    /// Called only with _lock held, from TickFill.
    /// </summary>
    private static int TryFill(int ox, int oz)
    {
        var key = (ox, oz);
        if (_persisted.Contains(key) || _pending.Contains(key) || ZonePrefetcher.IsFarZone(ox, oz)) return 0;
        _pending.Add(key);
        return 1;
    }

    private static void EnqueueRing(float cx, float cz)
    {
        if (WorldGenerator.instance == null) return;
        float scale = Plugin.ActiveScale();
        float zoneMeters = 64f * scale;
        // Scans a square of radiusZones and keeps origins inside the circle; RadiusMeters 500 at
        // scale 1 gives radiusZones 8, a 17 × 17 candidate grid.
        int radiusZones = Mathf.CeilToInt(RadiusMeters / zoneMeters);
        var (baseOx, baseOz) = Plugin.ZoneOriginFromWorld(cx, cz, scale);
        float radiusSq = RadiusMeters * RadiusMeters;
        lock (_lock)
        {
            for (int dz = -radiusZones; dz <= radiusZones; dz++)
            {
                for (int dx = -radiusZones; dx <= radiusZones; dx++)
                {
                    int ox = baseOx + dx * 64;
                    int oz = baseOz + dz * 64;
                    // Origins are multiplied by scale so they compare in the same world units as
                    // the player position.
                    float ddx = ox * scale - cx;
                    float ddz = oz * scale - cz;
                    if (ddx * ddx + ddz * ddz > radiusSq || ZonePrefetcher.IsFarZone(ox, oz)) continue;
                    var key = (ox, oz);
                    if (!_persisted.Contains(key))
                        _pending.Add(key);
                }
            }
            Monitor.PulseAll(_lock);
        }
    }

    private static void WorkerLoop()
    {
        while (_running)
        {
            // Shrink path: compare-exchange lets exactly as many workers exit as there are
            // surplus, even when several see it at once. The exiting worker force-flushes the
            // shared buffer first.
            if (Volatile.Read(ref _activeWorkers) > _desiredWorkers)
            {
                int current = Volatile.Read(ref _activeWorkers);
                if (current > _desiredWorkers && Interlocked.CompareExchange(ref _activeWorkers, current - 1, current) == current)
                {
                    lock (_workersLock)
                        _workers.Remove(Thread.CurrentThread);
                    FlushCarved(true);
                    return;
                }
            }

            // Take the pending zone closest to the player.
            (int, int) zone = default;
            bool got = false;
            lock (_lock)
            {
                if (_pending.Count > 0)
                {
                    float scale = Plugin.ActiveScale();
                    bool hasPos = !float.IsNaN(_lastX);
                    float best = float.MaxValue;
                    foreach (var key in _pending)
                    {
                        // Without a scan position every distance is 0, so the first zone in set
                        // order is taken.
                        float d2 = hasPos
                            ? (key.Item1 * scale - _lastX) * (key.Item1 * scale - _lastX) + (key.Item2 * scale - _lastZ) * (key.Item2 * scale - _lastZ)
                            : 0f;
                        if (d2 < best)
                        {
                            best = d2;
                            zone = key;
                            got = true;
                            if (!hasPos) break;
                        }
                    }
                    if (got) _pending.Remove(zone);
                }
            }

            if (!got)
            {
                // Idle: force-write whatever is buffered, then sleep up to 1 s or until pulsed by
                // new work, a resize or Stop.
                FlushCarved(true);
                lock (_lock)
                {
                    if (_running && _pending.Count == 0)
                        Monitor.Wait(_lock, 1000);
                }
            }
            else
            {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                _active[threadId] = (zone.Item1, zone.Item2, _sessionSw?.ElapsedMilliseconds ?? 0L);
                try
                {
                    // The zone is marked persisted whether or not a block came back. If carving
                    // throws, the zone is in neither set, so a later EnqueueRing can queue it
                    // again.
                    if (Plugin.RollingCarveBlock(zone.Item1, zone.Item2, out byte[] data, out int len))
                    {
                        lock (_writeLock)
                            _carvedBlocks.Add((zone.Item1, zone.Item2, data, len));
                        Interlocked.Increment(ref _carved);
                    }
                    lock (_lock)
                        _persisted.Add(zone);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[PT-rolling] carve ({zone.Item1},{zone.Item2}) failed: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // Always cleared, so Watchdog and OldestActiveSec stop tracking the zone even
                    // after an exception.
                    _active.TryRemove(threadId, out _);
                }
                FlushCarved(false);
            }
        }
        // Reached once _running clears; writes anything left in the buffer.
        FlushCarved(true);
    }

    private static void FlushCarved(bool force)
    {
        List<(int ox, int oz, byte[] data, int len)> batch = null;
        lock (_writeLock)
        {
            // Flushes when forced, when FlushZones blocks are waiting, or when FlushSeconds have
            // passed since the last flush; with the 5 s default, 5001 ms of waiting qualifies.
            if (_carvedBlocks.Count > 0
                && (force || _carvedBlocks.Count >= FlushZones || _flushSw.ElapsedMilliseconds - _lastFlushMs > FlushSeconds * 1000f))
            {
                batch = _carvedBlocks;
                _carvedBlocks = new List<(int ox, int oz, byte[] data, int len)>();
                _lastFlushMs = _flushSw.ElapsedMilliseconds;
            }
        }
        if (batch == null) return;

        // Written outside _writeLock so workers can keep buffering during the disk write.
        int flushed = Plugin.RollingBakeFlush(batch);
        if (flushed > 0)
        {
            long total = Interlocked.Add(ref _flushedTotal, flushed);
            Plugin.Log.LogInfo($"[PT-rolling] flushed {flushed} zones (carved={Interlocked.Read(ref _carved)}, persisted this session={total}).");
        }
    }

    internal static void RestartForDeletedBake()
    {
        if (!_running) return;
        Stop();
        Arm();
        Plugin.Log.LogInfo("[PT-rolling] re-armed after bake deletion — resuming fresh.");
    }

    internal static void Stop()
    {
        if (!_running) return;
        // Clearing _running and then pulsing lets waiting workers leave their loops; each worker
        // is then joined for up to 4 s.
        _running = false;
        lock (_lock)
            Monitor.PulseAll(_lock);

        List<Thread> threads;
        lock (_workersLock)
        {
            threads = new List<Thread>(_workers);
            _workers.Clear();
        }
        foreach (var thread in threads)
        {
            try { thread?.Join(4000); }
            catch { }
        }
        Interlocked.Exchange(ref _activeWorkers, 0);
        _desiredWorkers = 0;
        FlushCarved(true);
        Plugin.RollingBakeClose();
        lock (_lock)
        {
            _pending.Clear();
            _persisted.Clear();
        }
        Plugin.Log.LogInfo($"[PT-rolling] stopped (persisted {_flushedTotal} zones this session).");
    }
}
