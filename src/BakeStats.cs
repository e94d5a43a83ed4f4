/*
 * Times each terrain zone during a bake and, once the bake ends, writes a JSON sidecar beside the
 * output .bin with timing percentiles, a histogram, subsystem counters and process CPU, GC and
 * memory figures. Begin must run first: it sizes the per-zone arrays, takes GC, CPU and memory
 * baselines and zeroes counters held on Plugin. Record then fills one slot per zone and tracks the
 * peak working set. Write sorts a copy of the timings, builds the JSON by hand through the small
 * Kv, KvHex and Arr helpers, and clears the arrays, so each bake needs a fresh Begin.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace ProceduralTerrain
{
    /// <summary>
    /// Bake instrumentation — the ground-truth feedback loop that every optimization must read.
    /// After every terrain run it serialises a sidecar JSON next to the .bin:
    ///
    ///   per-zone ms array + min/mean/p50/p90/p99/max + 12-bucket histogram
    ///   subsystem counters (pocket-fill zones/voxels, fixpoint hit-cap, fixpoint neighbors)
    ///   run conditions (coarse grid, centre/radius, thread count) for reproducibility —
    ///      a number without its run conditions is not a result
    ///   machine conditions: #CPUcores, process CPU time + average utilization %,
    ///      GC gen0-2 counts, peak working set
    ///
    /// Hard rule:
    ///   • NEVER throws — a stats failure must not abort a 3-hour bake.
    /// </summary>
    internal static class BakeStats
    {
        /// <summary>
        /// Parallel arrays indexed by slot, holding zone origin X, zone origin Z and the zone's
        /// time in ms; they are null outside a Begin/Write pair.
        /// </summary>
        static int[]  _ox, _oz;
        static float[] _ms;
        /// <summary>
        /// Slot count from Begin; Record ignores any slot at or past it.
        /// </summary>
        static int _cap;
        /// <summary>
        /// GC collection counts at Begin, subtracted in Write to give the counts for this bake
        /// only.
        /// </summary>
        static int _gc0, _gc1, _gc2;
        /// <summary>
        /// Process CPU time at Begin; Write takes the difference to get the CPU seconds spent
        /// during the bake.
        /// </summary>
        static TimeSpan _cpuStart;
        static long _memStart;
        /// <summary>
        /// Highest working set seen, seeded at Begin and raised by each Record call; it only grows.
        /// </summary>
        static long _peakWorkingSet;

        /// <summary>Called right BEFORE the bake. Allocates the per-zone arrays, snapshots
        /// the GC/CPU/memory baselines and resets the per-subsystem counters.</summary>
        internal static void Begin(int zoneCapacity)
        {
            // A negative capacity becomes 0, giving empty arrays, so every Record call is ignored
            // and Write reports zero zones.
            _cap = Math.Max(0, zoneCapacity);
            _ox = new int[_cap];
            _oz = new int[_cap];
            _ms = new float[_cap];

            // If one of these calls throws, the fields after it keep whatever they held before.
            try
            {
                _gc0 = GC.CollectionCount(0);
                _gc1 = GC.CollectionCount(1);
                _gc2 = GC.CollectionCount(2);
                var p = Process.GetCurrentProcess();
                _cpuStart = p.TotalProcessorTime;
                _memStart = GC.GetTotalMemory(false);
                _peakWorkingSet = p.WorkingSet64;
            }
            catch { /* diagnostic only — missing CPU/GC counters never fail the bake */ }

            // These counters live on Plugin and are zeroed here so the subsystem figures Write
            // reports cover only this bake; Begin must therefore run before the bake starts.
            Plugin._pocketZonesTotal = 0;
            Plugin._pocketFillZones = 0;
            Plugin._pocketVoxels = 0;
            Plugin._fixpointHitCapCalls = 0;
            Plugin._fixpointNeighborsComputed = 0;
        }

        /// <summary>Stores one zone's timing and samples the working set.</summary>
        internal static void Record(int slot, int ox, int oz, float ms)
        {
            // Out-of-range slots and calls made without Begin are dropped silently rather than
            // throwing.
            if (_ms == null || slot < 0 || slot >= _cap) return;
            _ox[slot] = ox;
            _oz[slot] = oz;
            _ms[slot] = ms;
            long ws = 0;
            // The working set is sampled on every zone; a failed read leaves ws at 0, which never
            // beats the peak.
            try { ws = Process.GetCurrentProcess().WorkingSet64; } catch { /* diagnostic only */ }
            if (ws > _peakWorkingSet) _peakWorkingSet = ws;
        }

        /// <summary>Called once after the bake loop. <paramref name="threads"/> and the run
        /// conditions are written into the sidecar. Releases the per-zone arrays at the end.</summary>
        internal static void Write(string binPath, int seed, uint cfgHash, int zonesCarved,
            int zonesPreserved, double elapsedSec, int threads, int coarseXZ, int coarseY,
            float radius, float centerX, float centerZ, bool crossings, bool cancelled)
        {
            try
            {
                if (_ms == null) return;
                // Only the first n slots are read, so slots are expected to run from 0 to
                // zonesCarved - 1; a count larger than the capacity is clipped to it.
                int n = Math.Min(zonesCarved, _cap);

                // Sort a copy — reading order == bake order is meaningless.
                var t = new float[n];
                // Nearest-rank percentile on the sorted copy: the index is q*(n-1) rounded and
                // clamped to [0, n-1]. With n = 10, p90 gives 8.1 → t[8] and p99 gives 8.91 →
                // t[9], the maximum; with no zones it returns 0. It reads t, so it is only called
                // after the sort.
                float pct(float q)
                {
                    if (n <= 0) return 0f;
                    int idx = Math.Min(n - 1, Math.Max(0, (int)Math.Round(q * (n - 1))));
                    return t[idx];
                }
                Array.Copy(_ms, t, n);
                Array.Sort(t);

                // On an empty run min, max and mean all fall back to 0 rather than reading past
                // the array.
                float min = n > 0 ? t[0] : 0f, max = n > 0 ? t[n - 1] : 0f;
                float sum = 0f; for (int i = 0; i < n; i++) sum += t[i];
                float mean = n > 0 ? sum / n : 0f;

                // 12 buckets: [0,1,2,5,10,20,50,100,200,500,1000,2000,5000,inf) ms
                var buckets = new float[] { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000 };
                // There is one more count than edges: a value goes to the first edge it is below,
                // so 3 ms lands in index 2 (below 5), and anything at or above 5000 ms stays in
                // the last slot.
                var hist = new int[buckets.Length + 1];
                for (int i = 0; i < n; i++)
                {
                    float v = t[i];
                    int b = buckets.Length;
                    for (int k = 0; k < buckets.Length; k++) if (v < buckets[k]) { b = k; break; }
                    hist[b]++;
                }

                // Deltas since Begin; they stay 0 if reading the counters throws.
                int g0 = 0, g1 = 0, g2 = 0; double cpu = 0;
                try
                {
                    g0 = GC.CollectionCount(0) - _gc0;
                    g1 = GC.CollectionCount(1) - _gc1;
                    g2 = GC.CollectionCount(2) - _gc2;
                    cpu = (Process.GetCurrentProcess().TotalProcessorTime - _cpuStart).TotalSeconds;
                }
                catch { /* diagnostic only */ }
                // Utilization is CPU time divided by wall time times cores. For example, 40 CPU
                // seconds over 10 s on 8 cores gives 0.5, and zero elapsed time gives 0.
                double cpuUtil = elapsedSec > 0 ? cpu / (elapsedSec * Math.Max(1, Environment.ProcessorCount)) : 0;

                // Each field is written with its own indent and Comma adds the separator and
                // newline between fields, so the last field of each object is followed by a plain
                // newline instead.
                var sb = new StringBuilder(64 * 1024);
                sb.Append("{\n");
                Kv(sb, "ptVersion", Plugin.Version, 2);
                Comma(sb);
                Kv(sb, "utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), 2);
                Comma(sb);
                // The seed is reinterpreted as unsigned before hex formatting, so -1 is written as
                // FFFFFFFF.
                KvHex(sb, "seed", (uint)seed, 2);
                Comma(sb);
                KvHex(sb, "cfgHash", cfgHash, 2);
                Comma(sb);
                Kv(sb, "cancelled", cancelled, 2);
                Comma(sb);
                // The clipped count n is written, not the zonesCarved argument.
                Kv(sb, "zonesCarved", n, 2);
                Comma(sb);
                Kv(sb, "zonesPreserved", zonesPreserved, 2);
                Comma(sb);
                Kv(sb, "elapsedSec", Math.Round(elapsedSec, 2), 2);
                Comma(sb);
                // Throughput uses the clipped count, e.g. 300 zones in 120 s gives 2.5; zero
                // elapsed time gives 0.
                Kv(sb, "zonesPerSec", Math.Round(elapsedSec > 0 ? n / elapsedSec : 0, 3), 2);
                Comma(sb);
                Kv(sb, "threads", threads, 2);
                Comma(sb);
                Kv(sb, "coarseXZ", coarseXZ, 2);
                Comma(sb);
                Kv(sb, "coarseY", coarseY, 2);
                Comma(sb);
                Kv(sb, "radius", Math.Round(radius, 1), 2);
                Comma(sb);
                Kv(sb, "centerX", Math.Round(centerX, 1), 2);
                Comma(sb);
                Kv(sb, "centerZ", Math.Round(centerZ, 1), 2);
                Comma(sb);
                Kv(sb, "crossings", crossings, 2);
                Comma(sb);
                sb.Append("  \"zoneMs\": {\n");
                Kv(sb, "min", Math.Round(min, 2), 4);
                Comma(sb);
                Kv(sb, "mean", Math.Round(mean, 2), 4);
                Comma(sb);
                Kv(sb, "p50", Math.Round(pct(0.50f), 2), 4);
                Comma(sb);
                Kv(sb, "p90", Math.Round(pct(0.90f), 2), 4);
                Comma(sb);
                Kv(sb, "p99", Math.Round(pct(0.99f), 2), 4);
                Comma(sb);
                Kv(sb, "max", Math.Round(max, 2), 4);
                Comma(sb);
                sb.Append("    \"histEdgesMs\": ");
                Arr(sb, buckets);
                Comma(sb);
                sb.Append("    \"histCounts\": ");
                Arr(sb, hist);
                sb.Append("\n  },\n");
                sb.Append("  \"subsystems\": {\n");
                Kv(sb, "pocketZonesTotal", Plugin._pocketZonesTotal, 4);
                Comma(sb);
                Kv(sb, "pocketFillZones", Plugin._pocketFillZones, 4);
                Comma(sb);
                Kv(sb, "pocketVoxels", Plugin._pocketVoxels, 4);
                Comma(sb);
                Kv(sb, "fixpointHitCapCalls", Plugin._fixpointHitCapCalls, 4);
                Comma(sb);
                Kv(sb, "fixpointNeighborsComputed", Plugin._fixpointNeighborsComputed, 4);
                sb.Append("\n  },\n");
                sb.Append("  \"machine\": {\n");
                Kv(sb, "cores", Environment.ProcessorCount, 4);
                Comma(sb);
                Kv(sb, "cpuSec", Math.Round(cpu, 1), 4);
                Comma(sb);
                Kv(sb, "cpuUtil", Math.Round(cpuUtil, 3), 4);
                Comma(sb);
                Kv(sb, "gc0", g0, 4);
                Comma(sb);
                Kv(sb, "gc1", g1, 4);
                Comma(sb);
                Kv(sb, "gc2", g2, 4);
                Comma(sb);
                // Bytes are divided by 1048576 to give MiB, so 3221225472 bytes is written as
                // 3072.
                Kv(sb, "peakWorkingSetMB", Math.Round(_peakWorkingSet / 1048576.0, 1), 4);
                sb.Append("\n  },\n");
                // Per-zone triples [x, z, ms] are written in slot order, unsorted, from the live
                // arrays rather than the sorted copy.
                sb.Append("  \"zones\": [");
                for (int i = 0; i < n; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('[').Append(_ox[i]).Append(',').Append(_oz[i]).Append(',')
                      .Append(_ms[i].ToString("0.##", CultureInfo.InvariantCulture)).Append(']');
                }
                sb.Append("]\n}\n");

                // The sidecar takes the .bin path with its extension swapped, so a later run with
                // the same path overwrites it.
                var outPath = Path.ChangeExtension(binPath, ".json");
                File.WriteAllText(outPath, sb.ToString());

                Plugin.Log.LogInfo("[ProceduralTerrain] bake stats → " + outPath + " (" + n + " zones, " +
                                   Math.Round(elapsedSec, 1) + "s, p99=" + Math.Round(pct(0.99f), 1) + "ms, cpuUtil=" + Math.Round(cpuUtil, 2) + ")");
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception is not rethrown.
                Plugin.Log.LogWarning("[ProceduralTerrain] bake stats write failed (ignored): " + ex.Message);
            }
            finally
            {
                // Unconditional reset on every exit path so a previous run's per-zone data
                // is never reachable by a later Record() or Write().
                _ox = null; _oz = null; _ms = null; _cap = 0;
            }
        }

        // --- minimal JSON writer (avoids a JSON-library dependency in a BepInEx plugin) ---
        static void Comma(StringBuilder sb) { sb.Append(",\n"); }
        /// <summary>
        /// Each Kv overload writes one "key": value pair with no trailing separator. The numeric
        /// overloads format with the invariant culture, so decimals use a dot whatever the
        /// machine's locale.
        /// </summary>
        static void Kv(StringBuilder sb, string k, string v, int indent = 2)
        { sb.Append(new string(' ', indent)).Append('"').Append(k).Append("\": \"").Append(v).Append('"'); }
        static void Kv(StringBuilder sb, string k, bool v, int indent = 2)
        { sb.Append(new string(' ', indent)).Append('"').Append(k).Append("\": ").Append(v ? "true" : "false"); }
        /// <summary>
        /// int arguments bind to this overload by widening to long.
        /// </summary>
        static void Kv(StringBuilder sb, string k, long v, int indent = 2)
        { sb.Append(new string(' ', indent)).Append('"').Append(k).Append("\": ").Append(v.ToString(CultureInfo.InvariantCulture)); }
        static void Kv(StringBuilder sb, string k, double v, int indent = 2)
        { sb.Append(new string(' ', indent)).Append('"').Append(k).Append("\": ").Append(v.ToString(CultureInfo.InvariantCulture)); }
        /// <summary>Hex-formats a uint (zero-padded to 8) as a JSON string: "seed": "DEADBEEF".</summary>
        static void KvHex(StringBuilder sb, string k, uint v, int indent = 2)
        {
            sb.Append(new string(' ', indent)).Append('"').Append(k).Append("\": \"").Append(v.ToString("X8")).Append('"');
        }
        /// <summary>
        /// Floats are written with up to two decimals and no trailing zeros, so 5 is written as 5
        /// and 0.5 as 0.5.
        /// </summary>
        static void Arr(StringBuilder sb, float[] a)
        {
            sb.Append('[');
            for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(','); sb.Append(a[i].ToString("0.##", CultureInfo.InvariantCulture)); }
            sb.Append(']');
        }
        static void Arr(StringBuilder sb, int[] a)
        {
            sb.Append('[');
            for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(','); sb.Append(a[i]); }
            sb.Append(']');
        }
    }
}
