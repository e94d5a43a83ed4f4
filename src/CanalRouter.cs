using System;
using System.Collections.Generic;
using System.Linq;

namespace ProceduralTerrain;

/// <summary>
/// Routes a beach's canal from a coastal start toward inland ground over a GRID-FREE graph: nodes are the
/// Voronoi vertices of the scattered sites (plus the query point), edges are their Voronoi edges, and the
/// path search penalises edges that run close to sites (cost = length × (1 + β·crowding)) and drops edges
/// that pass within the boat clearance of a site.
/// </summary>
internal static class CanalRouter
{
    public struct Site { public double x, z, r; public Site(double xx, double zz, double rr) { x = xx; z = zz; r = rr; } }

    internal struct V { public double x, z; public V(double xx, double zz) { x = xx; z = zz; } }

    public class Params
    {
        public double ClearR0 = 40.0;   // clearance below which an edge is penalised
        public double Beta = 6.0;       // weight of the clearance penalty
        public double BoatClear = 10.0; // clearance below which an edge is impassable
        public double InlandGoal = 600.0;
        public double MinProgress = 80.0; // a route must go at least this far inland to be kept
        public int Smooth = 3;          // Chaikin rounds
    }

    /// <summary>One smoothed polyline per seed, or null where no acceptable goal was reachable.</summary>
    public static List<List<UnityEngine.Vector2>> Route(
        List<Site> sites, List<(UnityEngine.Vector2 start, UnityEngine.Vector2 dir)> seeds, Params pr, out int reached, out int terminated)
    {
        reached = 0; terminated = 0;
        var outPaths = new List<List<UnityEngine.Vector2>>();
        // Fewer than three sites cannot form a Delaunay triangle, so every seed is reported as
        // unreachable and counted as terminated.
        if (sites.Count < 3) { foreach (var _ in seeds) outPaths.Add(null); terminated = seeds.Count; return outPaths; }

        var pts = sites.Select(s => new V(s.x, s.z)).ToList();
        var del = Delaunay(pts);
        var (vverts, vedges) = Voronoi(del, pts);

        foreach (var (start, dir) in seeds)
        {
            // The start and direction take the Vector2 y component as world z; the direction is
            // not normalised here, so progress and lateral offset are in metres only for a unit
            // dir.
            var path = RouteOne(vverts, vedges, new V(start.x, start.y), new V(dir.x, dir.y), pr,
                v => GroundClearance(v, sites), (a, b) => EdgeCost(a, b, sites, pr));
            // The output list always has one entry per seed, in seed order, so callers can index
            // it alongside the seeds; reached plus terminated equals the seed count.
            if (path == null) { terminated++; outPaths.Add(null); continue; }
            reached++;
            outPaths.Add(Chaikin(path, pr.Smooth).Select(v => new UnityEngine.Vector2((float)v.x, (float)v.z)).ToList());
        }
        return outPaths;
    }

    /// <summary>Distance from a point to the nearest site's rim (negative inside a site).</summary>
    internal static double GroundClearance(V p, List<Site> sites)
    {
        double best = double.MaxValue;
        for (int i = 0; i < sites.Count; i++)
        {
            var s = sites[i];
            // Subtracting the radius measures to the rim, so a point inside a site gets a negative
            // clearance.
            double d = Math.Sqrt((p.x - s.x) * (p.x - s.x) + (p.z - s.z) * (p.z - s.z)) - s.r;
            if (d < best) best = d;
        }
        return best;
    }

    /// <summary>Edge length scaled up by how much of the edge runs within ClearR0 of a site; an edge that
    /// passes within BoatClear of a site gets a prohibitive cost.</summary>
    internal static double EdgeCost(V a, V b, List<Site> sites, Params pr)
    {
        double len = Dist(a, b);
        if (len < 1e-6) return 0;
        // Samples roughly every 15 units with at least three samples; a 100-unit edge gets 6
        // steps, so 7 samples including both ends.
        int steps = Math.Max(2, (int)(len / 15));
        double crowd = 0;
        for (int k = 0; k <= steps; k++)
        {
            double t = (double)k / steps;
            var p = new V(a.x + (b.x - a.x) * t, a.z + (b.z - a.z) * t);
            double c = GroundClearance(p, sites);
            // One sample under BoatClear makes the whole edge cost 10000 × len, which the caller's
            // 100 × len cutoff treats as impassable.
            if (c < pr.BoatClear) return len * 10000;
            // Crowding per sample is 0 at ClearR0 and 1 at the rim; with ClearR0 = 40, a sample at
            // clearance 20 adds 0.5.
            if (c < pr.ClearR0) crowd += (pr.ClearR0 - c) / pr.ClearR0;
        }
        crowd /= steps + 1;
        // Averaging over samples keeps crowd in [0, 1), so with Beta = 6 a fully crowded edge
        // costs at most about 7 × its length.
        return len * (1 + pr.Beta * crowd);
    }

    /// <summary>
    /// Shortest-path search from the start over the Voronoi graph (the start linked to its nearest vertices).
    /// The goal is the reached node with the best inland progress (capped at InlandGoal), penalised for
    /// lateral offset, overshoot past InlandGoal and path cost.
    /// </summary>
    /// <param name="clearance">Site clearance of a node; goals must keep at least half of ClearR0.</param>
    internal static List<V> RouteOne(
        List<V> vverts, List<(int a, int b)> vedges, V start, V dir, Params pr, Func<V, double> clearance, Func<V, V, double> edgeCost)
    {
        var nodes = new List<V>(vverts);
        // The start is appended after the Voronoi vertices, so its index equals the vertex count
        // and vertex indices from vedges stay valid.
        int qi = nodes.Count;
        nodes.Add(start);
        var adj = new Dictionary<int, List<(int to, double cost)>>();
        void AddEdge(int a, int b)
        {
            double l = Dist(nodes[a], nodes[b]);
            double c = edgeCost(nodes[a], nodes[b]);
            // Every passable edge costs at most (1 + Beta) × length, so this ratio test only
            // rejects the 10000 × length edges.
            if (c > l * 100) return; // edge passes within boat clearance of a site: impassable
            Link(adj, a, b, c); Link(adj, b, a, c);
        }
        foreach (var (a, b) in vedges) AddEdge(a, b);
        // connect the query node to its nearest Voronoi vertices
        foreach (var i in NearestK(nodes, qi, 6)) AddEdge(qi, i);

        var (dist, prv) = Dijkstra(adj, qi);
        // goal: the node with the most inland progress, nudged toward the intended direction
        int goalN = -1; double best = double.NegativeInfinity;
        for (int i = 0; i < nodes.Count; i++)
        {
            // Only nodes that Dijkstra reached have a distance, so unreachable vertices are never
            // chosen as goals.
            if (i == qi || !dist.ContainsKey(i)) continue;
            double wx = nodes[i].x - start.x, wz = nodes[i].z - start.z;
            double prog = wx * dir.x + wz * dir.z;
            // The lateral offset is the cross product with dir, i.e. the distance off the intended
            // line.
            double lat = Math.Abs(wx * -dir.z + wz * dir.x);
            // INLAND-ONLY acceptance: a node without `MinProgress` metres of progress along dir is rejected
            if (prog < pr.MinProgress) continue;
            // the endpoint must keep at least half the land-site clearance
            if (clearance(nodes[i]) < pr.ClearR0 * 0.5) continue;
            double over = Math.Max(0, prog - pr.InlandGoal);
            // Progress beyond InlandGoal earns nothing and is charged 0.6 per metre; e.g. prog
            // 700, lat 50, cost 1000 gives 600 − 15 − 60 − 3 = 522.
            double score = Math.Min(prog, pr.InlandGoal) - 0.3 * lat - 0.6 * over - 0.003 * dist[i];
            if (score > best) { best = score; goalN = i; }
        }
        if (goalN < 0) return null;
        var rev = new List<int>(); int cur = goalN;
        rev.Add(cur);
        // The start has no predecessor, so the walk back ends there and the path always begins at
        // the start.
        while (prv.ContainsKey(cur)) { cur = prv[cur]; rev.Add(cur); }
        rev.Reverse();
        return rev.Select(i => nodes[i]).ToList();
    }

    // ───────────────────────── Delaunay (Bowyer-Watson) + dual Voronoi ─────────────────────────

    internal static List<int[]> Delaunay(List<V> pts)
    {
        var all = new List<V>(pts);
        double minx = all.Min(v => v.x), minz = all.Min(v => v.z), maxx = all.Max(v => v.x), maxz = all.Max(v => v.z);
        // The super-triangle is sized ten times the point spread plus a margin so that every site
        // lies well inside it.
        double d = Math.Max(maxx - minx, maxz - minz) * 10 + 100, mx = (minx + maxx) / 2, mz = (minz + maxz) / 2;
        int n = pts.Count;
        all.Add(new V(mx - d, mz - d)); all.Add(new V(mx + d, mz - d)); all.Add(new V(mx, mz + d));
        var tris = new List<int[]> { new[] { n, n + 1, n + 2 } };
        for (int p = 0; p < n; p++)
        {
            var bad = new List<int[]>();
            foreach (var t in tris) if (InCircum(all[p], all[t[0]], all[t[1]], all[t[2]])) bad.Add(t);
            var edges = new List<(int, int)>();
            foreach (var t in bad)
                for (int i = 0; i < 3; i++)
                {
                    int a = t[i], b = t[(i + 1) % 3];
                    bool shared = false;
                    // A boundary edge of the cavity belongs to exactly one bad triangle; edges
                    // shared by two are interior and get dropped.
                    foreach (var o in bad) if (o != t && HasEdge(o, a, b)) { shared = true; break; }
                    if (!shared) edges.Add((a, b));
                }
            foreach (var t in bad) tris.Remove(t);
            foreach (var (a, b) in edges) tris.Add(new[] { a, b, p });
        }
        // Triangles that touch a super-triangle corner are removed, so only triangles among the
        // real sites remain.
        tris.RemoveAll(t => t[0] >= n || t[1] >= n || t[2] >= n);
        return tris;
    }

    private static bool HasEdge(int[] t, int a, int b)
    {
        for (int i = 0; i < 3; i++) { int x = t[i], y = t[(i + 1) % 3]; if ((x == a && y == b) || (x == b && y == a)) return true; }
        return false;
    }

    private static bool InCircum(V p, V a, V b, V c)
    {
        double ax = a.x - p.x, az = a.z - p.z, bx = b.x - p.x, bz = b.z - p.z, cx = c.x - p.x, cz = c.z - p.z;
        double det = (ax * ax + az * az) * (bx * cz - cx * bz) - (bx * bx + bz * bz) * (ax * cz - cx * az) + (cx * cx + cz * cz) * (ax * bz - bx * az);
        bool ccw = (b.x - a.x) * (c.z - a.z) - (b.z - a.z) * (c.x - a.x) > 0;
        // The determinant sign depends on winding, so it is flipped for clockwise triangles.
        return ccw ? det > 0 : det < 0;
    }

    /// <summary>Dual: a Voronoi vertex per Delaunay triangle (circumcentre) + an edge per shared Delaunay edge.</summary>
    internal static (List<V> verts, List<(int, int)> edges) Voronoi(List<int[]> tris, List<V> pts)
    {
        var verts = new List<V>();
        foreach (var t in tris) verts.Add(Circumcenter(pts[t[0]], pts[t[1]], pts[t[2]]));
        var owner = new Dictionary<(int, int), int>();
        var edges = new List<(int, int)>();
        for (int ti = 0; ti < tris.Count; ti++)
        {
            var t = tris[ti];
            for (int k = 0; k < 3; k++)
            {
                int a = t[k], b = t[(k + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                // Two triangles sharing a Delaunay edge produce one Voronoi edge between their
                // circumcentres; hull edges stay unpaired and produce none.
                if (owner.TryGetValue(key, out int other)) edges.Add((ti, other)); else owner[key] = ti;
            }
        }
        return (verts, edges);
    }

    private static V Circumcenter(V a, V b, V c)
    {
        double d = 2 * (a.x * (b.z - c.z) + b.x * (c.z - a.z) + c.x * (a.z - b.z));
        // Collinear points have no circumcentre, so the centroid is used to keep the vertex
        // finite.
        if (Math.Abs(d) < 1e-9) return new V((a.x + b.x + c.x) / 3, (a.z + b.z + c.z) / 3);
        double a2 = a.x * a.x + a.z * a.z, b2 = b.x * b.x + b.z * b.z, c2 = c.x * c.x + c.z * c.z;
        return new V((a2 * (b.z - c.z) + b2 * (c.z - a.z) + c2 * (a.z - b.z)) / d,
                     (a2 * (c.x - b.x) + b2 * (a.x - c.x) + c2 * (b.x - a.x)) / d);
    }

    private static void Link(Dictionary<int, List<(int to, double cost)>> adj, int a, int b, double c)
    {
        if (!adj.TryGetValue(a, out var l)) adj[a] = l = new List<(int, double)>();
        l.Add((b, c));
    }

    private static IEnumerable<int> NearestK(List<V> nodes, int from, int k) =>
        Enumerable.Range(0, nodes.Count).Where(i => i != from).OrderBy(i => Dist(nodes[from], nodes[i])).Take(k);

    private static (Dictionary<int, double> dist, Dictionary<int, int> prv) Dijkstra(Dictionary<int, List<(int to, double cost)>> adj, int s)
    {
        var dist = new Dictionary<int, double> { [s] = 0 };
        var prv = new Dictionary<int, int>();
        var pq = new SortedSet<(double d, int node)> { (0, s) };
        while (pq.Count > 0)
        {
            var min = pq.Min; pq.Remove(min); int cur = min.node;
            if (!adj.TryGetValue(cur, out var outs)) continue;
            foreach (var (to, c) in outs)
            {
                double nd = min.d + c;
                if (!dist.TryGetValue(to, out double old) || nd < old)
                {
                    // SortedSet has no decrease-key, so the stale entry is removed by its exact
                    // old tuple before the new distance is added.
                    if (dist.ContainsKey(to)) pq.Remove((old, to));
                    dist[to] = nd; prv[to] = cur; pq.Add((nd, to));
                }
            }
        }
        return (dist, prv);
    }

    internal static List<V> Chaikin(List<V> pts, int iters)
    {
        var cur = pts;
        for (int it = 0; it < iters; it++)
        {
            // With fewer than three points there is no corner left to round.
            if (cur.Count < 3) break;
            var n = new List<V> { cur[0] };
            for (int i = 0; i < cur.Count - 1; i++)
            {
                var p = cur[i]; var q = cur[i + 1];
                // Only the first and last input points are copied as-is, so the smoothed path
                // still starts and ends at the routed endpoints.
                n.Add(new V(0.75 * p.x + 0.25 * q.x, 0.75 * p.z + 0.25 * q.z)); // endpoints kept in place (snap)
                n.Add(new V(0.25 * p.x + 0.75 * q.x, 0.25 * p.z + 0.75 * q.z));
            }
            n.Add(cur[cur.Count - 1]);
            cur = n;
        }
        return cur;
    }

    private static double Dist(V a, V b) => Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}
