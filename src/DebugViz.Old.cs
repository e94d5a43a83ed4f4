using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ProceduralTerrain {
    internal static class DebugViz {
        internal static bool Enabled = false;
        internal static bool Occlude = false;
        internal static float Radius = 40f;
        // Per-zone line dumps with a version counter per zone, so only zones
        // whose version changed need their meshes rebuilt.
        private static readonly object _lk = new();
        private static readonly Dictionary<(int, int), List<Poly>> _zones = new();
        private static readonly Dictionary<(int, int), int> _zoneVer = new();

        internal struct Poly { public Vector3[] pts; public Color col; public float width; }

        /// <summary>
        /// Thread-static: each thread has its own current zone, so Line from a thread that never
        /// called BeginZone or SetZone is dropped.
        /// </summary>
        [ThreadStatic] private static (int, int)? _cur;

        internal static void BeginZone(int ox, int oz) {
            var k = (ox, oz);
            lock (_lk) {
                _zones[k] = new List<Poly>(64);   // fresh — old geometry is dropped
                // A missing version reads as 0, so a zone's first version is 1.
                _zoneVer.TryGetValue(k, out int v);
                _zoneVer[k] = v + 1;
                _cur = k;
            }
        }

        // Bind this thread to zone (ox,oz) WITHOUT clearing, so later lines add
        // to the existing dump. Creates the zone if absent.
        internal static void SetZone(int ox, int oz) {
            var k = (ox, oz);
            lock (_lk) {
                if (!_zones.ContainsKey(k)) {
                    _zones[k] = new List<Poly>(64);
                    _zoneVer[k] = (_zoneVer.TryGetValue(k, out int v) ? v : 0) + 1;
                }
                _cur = k;
            }
        }

        internal static void Line(IReadOnlyList<Vector3> pts, Color col, float width) {
            // Points are copied outside the lock so the caller may reuse its list.
            if (pts == null || pts.Count < 2) return;
            var arr = new Vector3[pts.Count];
            for (int i = 0; i < pts.Count; i++) arr[i] = pts[i];
            lock (_lk) {
                // Like AddToZone, this bumps the zone version.
                if (_cur is (int, int) k && _zones.TryGetValue(k, out var list)) {
                    list.Add(new Poly { pts = arr, col = col, width = width });
                    _zoneVer[k] = (_zoneVer.TryGetValue(k, out int v) ? v : 0) + 1;
                }
            }
        }

        // Route a poly into an arbitrary zone, independent of the thread-bound
        // zone. Creates the zone if absent.
        internal static void AddToZone(int ox, int oz, IReadOnlyList<Vector3> pts,
                Color col, float width) {
            if (pts == null || pts.Count < 2) return;
            var arr = new Vector3[pts.Count];
            for (int i = 0; i < pts.Count; i++) arr[i] = pts[i];
            var k = (ox, oz);
            lock (_lk) {
                if (!_zones.TryGetValue(k, out var list)) { list = new List<Poly>(64); _zones[k] = list; }
                list.Add(new Poly { pts = arr, col = col, width = width });
                // The version is bumped on every call, so each added poly marks the zone for
                // rebuild.
                _zoneVer[k] = (_zoneVer.TryGetValue(k, out int v) ? v : 0) + 1;
            }
        }

        internal static void Point(Vector3 p, Color col, float size, float width) {
            // Draws a vertical tick of total height 2 × size through p.
            Line(new[] { p + Vector3.up * size, p - Vector3.up * size }, col, width);
        }

        // Clear all zone dumps: keeps the zone entries but EMPTIES them, and BUMPS
        // each version so every zone's mesh is rebuilt.
        internal static void ClearAll() {
            lock (_lk) {
                // Keys are copied first so the loop can assign into _zones while iterating.
                foreach (var k in new List<(int, int)>(_zones.Keys)) {
                    _zones[k] = new List<Poly>();
                    _zoneVer[k] = (_zoneVer.TryGetValue(k, out int v) ? v : 0) + 1;
                }
            }
        }

        // Pull out only the zones whose `built` version is stale (changed since
        // the mesh was last built) — the caller rebuilds just those meshes.
        internal static List<((int, int) key, int ver, List<Poly> polys)> SnapshotChanged(
                Dictionary<(int, int), int> built) {
            var changed = new List<((int, int), int, List<Poly>)>();
            lock (_lk) {
                foreach (var e in _zoneVer) {
                    // A zone never built reads 0 and versions start at 1, so it always counts as
                    // changed.
                    built.TryGetValue(e.Key, out int bv);
                    if (bv == e.Value) continue;   // mesh already current
                    // Copy under lock — other threads may append.
                    var polys = _zones.TryGetValue(e.Key, out var list)
                        ? new List<Poly>(list) : new List<Poly>();
                    changed.Add((e.Key, e.Value, polys));
                }
            }
            return changed; // caller marks these built = ver once rebuilt
        }
    }
}
