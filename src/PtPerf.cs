/*
 * Holds process-wide timing totals and a prefetch-carve counter, all of which ResetFrame zeroes.
 * MsSince turns a Stopwatch.GetTimestamp start into elapsed milliseconds, and PrefetchCarve
 * increments atomically so concurrent callers lose no counts.
 */
using System.Diagnostics;
using System.Threading;

namespace ProceduralTerrain;

/// <summary>Per-phase perf counters.</summary>
internal static class PtPerf
{
    internal static double CarveMs, GwMs, SetMs, VegMs, CaveMs;
    internal static int PrefetchCarves;
    internal static long VegT0;

    internal static void PrefetchCarve() => Interlocked.Increment(ref PrefetchCarves);

    internal static double MsSince(long t0) =>
        (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency;

    internal static void ResetFrame()
    {
        CarveMs = 0d;
        GwMs = 0d;
        SetMs = 0d;
        VegMs = 0d;
        CaveMs = 0d;
        PrefetchCarves = 0;
    }
}
