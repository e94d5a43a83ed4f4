/*
 * Producers record polylines into static per-zone lists, keyed by zone origin under a single lock,
 * and bump that zone's version on every change. BeginZone and SetZone set a thread-local current
 * zone that Line and Point write into. AddToZone names its zone explicitly.
 * DebugVizRenderer.Update, on the main thread, asks SnapshotChanged for zones whose version
 * differs from what it last built and rebuilds only those. It then toggles each line by its
 * distance from the camera. Every LineRenderer shares one material, whose depth test follows
 * Occlude each frame.
 */
using System;
using System.Collections.Generic;
using Voxheim;
using UnityEngine;
using HarmonyLib;
using BepInEx;

namespace ProceduralTerrain;

// zone-scoped line store + reconciling renderer. Callers add Polys under an owning
// zone; Update builds one LineRenderer child per line when its zone's version != last
// built, and never rebuilds unchanged zones (a per-frame full rebuild would lag).
// Lines persist until their zone is replaced.
internal static class DebugViz
{
    /// <summary>
    /// When false, Update returns early, but lines keep accumulating in the store.
    /// </summary>
    internal static bool Enabled = false;
    internal static bool Occlude = false;   // LEQUAL depth-test (behind-mountain check)
    internal static float Radius = 40f;      // line-segment cull around camera; 0 = all
    private static readonly object _lk = new();
    private static readonly Dictionary<(int, int), List<Poly>> _zones = new();
    /// <summary>
    /// Versions only go up and start at 1, so a new zone always differs from the renderer's default
    /// of 0.
    /// </summary>
    private static readonly Dictionary<(int, int), int> _zoneVer = new();
    /// <summary>
    /// Each thread has its own current zone, which starts as null.
    /// </summary>
    [ThreadStatic] private static (int, int)? _cur;
    internal struct Poly { public Vector3[] pts; public Color col; public float width; }

    /// <summary>
    /// Discards any lines already stored for the zone, bumps its version and makes it current.
    /// </summary>
    internal static void BeginZone(int ox, int oz)
    { var k = (ox, oz); lock (_lk) { _zones[k] = new List<Poly>(64); _zoneVer.TryGetValue(k, out int v); _zoneVer[k] = v + 1; _cur = k; } }
    /// <summary>
    /// Unlike BeginZone, this keeps existing lines and only creates the zone if it is absent.
    /// </summary>
    internal static void SetZone(int ox, int oz)
    { var k = (ox, oz); lock (_lk) { if (!_zones.ContainsKey(k)) { _zones[k] = new List<Poly>(64); _zoneVer[k] = (_zoneVer.TryGetValue(k, out int v) ? v : 0) + 1; } _cur = k; } }
    internal static void Line(IReadOnlyList<Vector3> pts, Color col, float width)
    {
        if (pts == null || pts.Count < 2) return;
        // The points are copied so that later changes to the caller's list do not alter the stored
        // line.
        var a = new Vector3[pts.Count]; for (int i = 0; i < pts.Count; i++) a[i] = pts[i];
        // Lines are dropped silently when no current zone is set on this thread. Like AddToZone, this bumps the zone version.
        lock (_lk) { if (_cur is (int, int) k && _zones.TryGetValue(k, out var l)) { l.Add(new Poly { pts = a, col = col, width = width }); _zoneVer[k] = (_zoneVer.TryGetValue(k, out int v) ? v : 0) + 1; } }
    }
    /// <summary>
    /// Leaves _cur untouched and creates the zone if needed.
    /// </summary>
    internal static void AddToZone(int ox, int oz, IReadOnlyList<Vector3> pts, Color col, float width)
    {
        if (pts == null || pts.Count < 2) return;
        var a = new Vector3[pts.Count]; for (int i = 0; i < pts.Count; i++) a[i] = pts[i];
        var k = (ox, oz);
        lock (_lk)
        {
            if (!_zones.TryGetValue(k, out var l)) { l = new List<Poly>(64); _zones[k] = l; }
            l.Add(new Poly { pts = a, col = col, width = width });
            _zoneVer[k] = (_zoneVer.TryGetValue(k, out int v) ? v : 0) + 1;
        }
    }
    /// <summary>
    /// Draws a vertical segment of length 2*size centred on p; for example, size 0.5 spans p.y-0.5
    /// to p.y+0.5.
    /// </summary>
    internal static void Point(Vector3 p, Color col, float size, float width)
        => Line(new[] { p + Vector3.up * size, p - Vector3.up * size }, col, width);
    /// <summary>
    /// Keys are kept and versions bumped, so the renderer rebuilds each zone as empty rather than
    /// leaving stale lines.
    /// </summary>
    internal static void ClearAll()
    { lock (_lk) { foreach (var k in new List<(int, int)>(_zones.Keys)) { _zones[k] = new List<Poly>(); _zoneVer[k] = (_zoneVer.TryGetValue(k, out int v) ? v : 0) + 1; } } }

    /// <summary>
    /// built maps each zone to the version last rendered. The lists are copied so the renderer can
    /// iterate them outside the lock. For example, a version of 3 against a built version of 2 is
    /// returned with 3.
    /// </summary>
    internal static List<((int, int), int, List<Poly>)> SnapshotChanged(Dictionary<(int, int), int> built)
    {
        var res = new List<((int, int), int, List<Poly>)>();
        lock (_lk)
        {
            foreach (var kv in _zoneVer)
            {
                if (!built.TryGetValue(kv.Key, out int b)) b = 0;
                if (b != kv.Value)
                {
                    var copy = _zones.TryGetValue(kv.Key, out var l) ? new List<Poly>(l) : new List<Poly>();
                    res.Add((kv.Key, kv.Value, copy));
                }
            }
        }
        return res;
    }
}

/// <summary>
/// Each instance tracks its own built GameObjects and versions, and it does nothing unless attached
/// to an active GameObject.
/// </summary>
internal class DebugVizRenderer : MonoBehaviour
{
    private static Material _mat;
    private readonly Dictionary<(int, int), GameObject> _go = new();
    private readonly Dictionary<(int, int), int> _built = new();

    private static Material Mat()
    {
        if (_mat != null) return _mat;
        _mat = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
        _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        _mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        _mat.SetInt("_ZWrite", 0);
        // Always draws over all geometry; queue 5000 is the highest, so lines draw last.
        _mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        _mat.renderQueue = 5000;
        return _mat;
    }

    private void Update()
    {
        if (!DebugViz.Enabled) return;
        // This is reapplied every enabled frame so toggling Occlude affects lines already built,
        // because they share the material.
        Mat().SetInt("_ZTest", DebugViz.Occlude ? (int)UnityEngine.Rendering.CompareFunction.LessEqual : (int)UnityEngine.Rendering.CompareFunction.Always);
        foreach (var (k, ver, polys) in DebugViz.SnapshotChanged(_built))
        {
            // rebuild this zone's line set
            if (_go.TryGetValue(k, out var old) && old != null) Destroy(old);
            var go = new GameObject($"PTViz_{k.Item1}_{k.Item2}");
            go.transform.position = Vector3.zero;
            int idx = 0;
            foreach (var p in polys)
            {
                var child = new GameObject($"l{idx++}");
                child.transform.SetParent(go.transform, false);
                var lr = child.AddComponent<LineRenderer>();
                lr.material = Mat();
                lr.useWorldSpace = true;
                lr.widthMultiplier = p.width;
                lr.numCapVertices = 2;
                lr.startColor = lr.endColor = p.col;
                lr.positionCount = p.pts.Length;
                lr.SetPositions(p.pts);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
            }
            // Recording the version keeps SnapshotChanged from returning this zone again until it
            // changes.
            _go[k] = go; _built[k] = ver;
        }
        // distance-cull: hide non-nearby line segments so far zones stop rendering on
        // top of distant terrain
        if (DebugViz.Radius > 0f)
        {
            var cam = Utils.GetMainCamera();
            if (cam != null)
            {
                Vector3 ppos = cam.transform.position;
                // This compares squared distances to avoid a square root; a Radius of 40 gives
                // 1600.
                float r2 = DebugViz.Radius * DebugViz.Radius;
                foreach (var kv in _go)
                {
                    if (kv.Value == null) continue;
                    var t = kv.Value.transform;
                    int n = t.childCount;
                    for (int i = 0; i < n; i++)
                    {
                        var ch = t.GetChild(i);
                        var lr = ch.GetComponent<LineRenderer>();
                        if (lr == null || lr.positionCount == 0) continue;
                        bool near = false;
                        // A line stays visible if any vertex is within the radius; a long segment
                        // passing the camera with both ends far away is hidden.
                        for (int j = 0; j < lr.positionCount; j++)
                            if ((lr.GetPosition(j) - ppos).sqrMagnitude <= r2) { near = true; break; }
                        // SetActive is called only when the state actually changes.
                        if (ch.gameObject.activeSelf != near) ch.gameObject.SetActive(near);
                    }
                }
            }
        }
    }
}
